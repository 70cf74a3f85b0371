/*
 * Exercises BootstrapMaintenance.RunAsync, which waits for an updater process, copies the files
 * listed in a served manifest into bin and keeps the desktop shortcut. It also covers the
 * ReleaseManifest parser and the updater-id argument reader. The test that replaces the served
 * list.txt deletes its copy in a finally block, so later runs read the normal manifest again.
 * Copied files are compared byte for byte with the ones under the repository's stubs folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using pelvelia.Infrastructure;
using Xunit;

namespace pelvelia.Tests;

public class BootstrapMaintenanceTests
{
    /// <summary>
    /// Server path of the manifest, overwritten with PUT and removed with DELETE.
    /// </summary>
    private const string ListPath = "download/admin/mellatec-updater/win-x64/list.txt";
    private static string Bin(string file) => Path.Combine(TestSetup.MellaTec, "bin", file);
    private static string Shortcut => Path.Combine(TestSetup.Home, "Desktop", "MellaTec ERP.desktop");
    private static string Log => Path.Combine(TestSetup.MellaTec, "launcher-bootstrap.log");

    [Fact]
    public async Task FilesLandInBinOnceAndADeletedShortcutIsMadeAgainWithTheFlag()
    {
        // A one-second sleep process plays the updater. RunAsync must not return before it exits,
        // which the elapsed-time check confirms.
        using var updater = Process.Start("sleep", "1");
        var watch = Stopwatch.StartNew();
        await BootstrapMaintenance.RunAsync(updater.Id);
        Assert.True(updater.HasExited && watch.Elapsed > TimeSpan.FromMilliseconds(800));
        foreach (var file in new[] { "mellatec-updater.exe", "docs/notes.txt" })
            Assert.Equal(File.ReadAllBytes(TestSetup.RepositoryFile("stubs", "StandIn", "updater", "win-x64", file)), File.ReadAllBytes(Bin(file)));
        Assert.Contains(Bin("mellatec-updater.exe"), File.ReadAllText(Shortcut));

        // Keeping the write time lets the second run prove that an unchanged file is not copied
        // again.
        var written = File.GetLastWriteTimeUtc(Bin("mellatec-updater.exe"));
        File.Delete(Shortcut);
        File.Delete(DesktopShortcut.RemovedFlag);
        // A null updater id skips the wait. With the shortcut deleted, the run creates it again
        // and sets RemovedFlag.
        await BootstrapMaintenance.RunAsync(null);
        Assert.Equal(written, File.GetLastWriteTimeUtc(Bin("mellatec-updater.exe")));
        Assert.True(File.Exists(Shortcut));
        Assert.True(File.Exists(DesktopShortcut.RemovedFlag));
    }

    [Fact]
    public async Task MismatchedDownloadIsNotKeptAndAPathOutsideBinIsRefused()
    {
        var content = "otro contenido"u8.ToArray();
        // A first run makes sure bin holds the served files before the manifest is replaced.
        await BootstrapMaintenance.RunAsync(null);
        try
        {
            // The line format is path|size|SHA-1 hex. This entry describes other bytes than the
            // ones served for docs/notes.txt, so the check fails, the old file stays and no
            // .download temporary is left.
            await StandIn.SendAsync(HttpMethod.Put, ListPath, $"docs/notes.txt|{content.Length}|{Convert.ToHexString(SHA1.HashData(content))}\n");
            await BootstrapMaintenance.RunAsync(null);
            Assert.Contains("La descarga de docs/notes.txt no coincide con list.txt.", File.ReadAllText(Log));
            Assert.NotEqual(content, File.ReadAllBytes(Bin("docs/notes.txt")));
            Assert.Empty(Directory.GetFiles(Bin("docs"), "*.download"));

            // A path starting with ../ would land outside bin, so the whole manifest is refused
            // and nothing is written next to bin.
            await StandIn.SendAsync(HttpMethod.Put, ListPath, $"../fuera.txt|1|{new string('0', 40)}\n");
            await BootstrapMaintenance.RunAsync(null);
            Assert.Contains("El manifiesto contiene una ruta fuera de la carpeta bin.", File.ReadAllText(Log));
            Assert.False(File.Exists(Path.Combine(TestSetup.MellaTec, "fuera.txt")));
        }
        finally
        {
            await StandIn.SendAsync(HttpMethod.Delete, ListPath);
        }
    }

    /// <summary>
    /// Each bad line follows a valid first line, so the throw comes from it: a missing hash, a
    /// non-numeric size, a hash that is not 40 hex digits, and a blank path.
    /// </summary>
    [Theory]
    [InlineData("a.exe|12")]
    [InlineData("a.exe|doce|0123456789012345678901234567890123456789")]
    [InlineData("a.exe|12|xyz")]
    [InlineData(" |12|0123456789012345678901234567890123456789")]
    public void BadManifestLineThrows(string line)
    {
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.Parse("b.exe|1|0123456789012345678901234567890123456789\n" + line));
    }

    [Fact]
    public void ManifestReadsOneFileALineAndSkipsBlankLines()
    {
        // CRLF endings and empty lines are accepted, and the hash keeps the letter case it was
        // written in.
        var files = ReleaseManifest.Parse("bin/a.exe|12|0123456789abcdef0123456789ABCDEF01234567\r\n\r\nb.txt|0|0000000000000000000000000000000000000000\n");
        Assert.Equal([new ReleaseFile("bin/a.exe", 12, "0123456789abcdef0123456789ABCDEF01234567"), new ReleaseFile("b.txt", 0, new string('0', 40))], files);
    }

    [Fact]
    public void UpdaterIdComesFromItsArgument()
    {
        // The argument name is matched regardless of case. A value that is not a number gives null
        // rather than an error.
        Assert.Equal(42, BootstrapMaintenance.GetUpdaterProcessId(["--x", "--UPDATER-PID=42"]));
        Assert.Null(BootstrapMaintenance.GetUpdaterProcessId(["--updater-pid=abc"]));
    }
}
