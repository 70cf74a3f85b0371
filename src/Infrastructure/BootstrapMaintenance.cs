/*
 * Brings a locally installed updater executable up to date from a remote release listing, then
 * makes sure a desktop shortcut points to it. RunAsync first waits for a given process to exit so
 * the files it holds can be replaced. It then reads a manifest for the current architecture and
 * downloads each listed file whose size or SHA-1 differs, verifying every download before moving
 * it into place. Failures inside the update steps are appended to a log file rather than returned
 * to the caller.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace pelvelia.Infrastructure;

internal static class BootstrapMaintenance
{
    public const string UpdaterProcessArgumentPrefix = "--updater-pid=";
    private static readonly string MellaTecDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mellatec");
    private static readonly string BinDirectory = Path.Combine(MellaTecDirectory, "bin");
    private static readonly string UpdaterPath = Path.Combine(BinDirectory, "mellatec-updater.exe");

    public static int? GetUpdaterProcessId(string[] args)
    {
        // Only the first argument with the prefix counts, matched case-insensitively;
        // "--UPDATER-PID=1234" gives 1234, and a non-numeric remainder gives null.
        string? argument = args.FirstOrDefault(value =>
            value.StartsWith(UpdaterProcessArgumentPrefix, StringComparison.OrdinalIgnoreCase));
        return argument is not null && int.TryParse(argument[UpdaterProcessArgumentPrefix.Length..], out int processId)
            ? processId
            : null;
    }

    public static async Task RunAsync(int? updaterProcessId, IProgress<string>? progress = null)
    {
        try
        {
            await WaitForUpdaterExitAsync(updaterProcessId);
            Directory.CreateDirectory(BinDirectory);
            await UpdateUpdaterAsync(progress);
            if (File.Exists(UpdaterPath))
                DesktopShortcut.Ensure(UpdaterPath);
        }
        catch (Exception exception)
        {
            // The directory is created again because the failure may have happened before the bin
            // folder, and so its parent, existed.
            Directory.CreateDirectory(MellaTecDirectory);
            await File.AppendAllTextAsync(Path.Combine(MellaTecDirectory, "launcher-bootstrap.log"),
                $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
        }
    }

    private static async Task WaitForUpdaterExitAsync(int? processId)
    {
        // Waiting on this process's own id would just run into the timeout, so that case returns
        // at once like a missing id.
        if (processId is null || processId == Environment.ProcessId) return;
        try
        {
            using Process updater = Process.GetProcessById(processId.Value);
            // GetProcessById throws ArgumentException when no such process is running; a
            // TimeoutException after 15 seconds is not caught here and ends up in RunAsync's log.
            await updater.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch (ArgumentException)
        {
            // Already exited.
        }
    }

    private static async Task UpdateUpdaterAsync(IProgress<string>? progress)
    {
        string downloadBaseUrl = GetDownloadBaseUrl();
        // Any architecture other than x86 or x64 throws, which aborts the update.
        string runtime = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "win-x86",
            Architecture.X64 => "win-x64",
            _ => throw new PlatformNotSupportedException(
                "MellaTec solo soporta Windows x86 y x64.")
        };
        string releaseUrl = downloadBaseUrl + "/mellatec-updater/" + runtime;
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(20) };
        IReadOnlyList<ReleaseFile> files = ReleaseManifest.Parse(await client.GetStringAsync(releaseUrl + "/list.txt"));

        foreach (ReleaseFile file in files)
        {
            string localPath = Path.GetFullPath(Path.Combine(BinDirectory, file.RelativePath));
            // The trailing separator stops a sibling folder such as "bin2" from passing the prefix
            // test; an entry like "..\x" resolves outside bin and aborts every remaining file.
            if (!localPath.StartsWith(Path.GetFullPath(BinDirectory) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(
                "El manifiesto contiene una ruta fuera de la carpeta bin.");
            // Up-to-date files are skipped, so progress is reported only when something is
            // downloaded.
            if (IsCurrent(localPath, file)) continue;
            progress?.Report("Actualizando sistema ...");
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // Including the process id keeps two running instances from writing the same temporary
            // file.
            string temporaryPath = localPath + $".{Environment.ProcessId}.download";
            try
            {
                await using (Stream source = await client.GetStreamAsync(releaseUrl + "/" +
                    file.RelativePath.Replace('\\', '/')))
                await using (FileStream destination = new(temporaryPath, FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, useAsync: true))
                    await source.CopyToAsync(destination);
                // Checking the temporary copy first means a truncated or mismatched download never
                // replaces a working file.
                if (!IsCurrent(temporaryPath, file))
                    throw new InvalidDataException("La descarga de " + file.RelativePath +
                        " no coincide con list.txt.");
                File.Move(temporaryPath, localPath, overwrite: true);
            }
            finally
            {
                // This removes the temporary file after a failed download or check; after a
                // successful move it no longer exists.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    private static bool IsCurrent(string path, ReleaseFile file)
    {
        // The size comparison is a cheap test that avoids hashing files that already differ.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using SHA1 sha1 = SHA1.Create();
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(sha1.ComputeHash(stream))
            .Equals(file.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    internal static string GetDownloadBaseUrl()
    {
        string? configured = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "DownloadBaseUrl")?.Value;
        // An assembly metadata entry overrides the built-in address; trimming trailing slashes
        // keeps later concatenation from producing double slashes.
        return (configured ?? "https://download.solnenia.com/mellatec").TrimEnd('/');
    }
}
