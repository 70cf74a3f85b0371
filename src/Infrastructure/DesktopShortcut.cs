namespace pelvelia.Infrastructure;

/// <summary>
/// The «MellaTec ERP» desktop shortcut: a .lnk on Windows, a .desktop file elsewhere.
/// </summary>
internal static class DesktopShortcut
{
    private const string ShortcutName = "MellaTec ERP";
    private static readonly string MellaTecDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mellatec");
    /// <summary>
    /// Remembers that this launcher made the shortcut, so a missing one can be told from one never made.
    /// </summary>
    private static readonly string CreatedMarker = Path.Combine(MellaTecDirectory, "desktop-shortcut.created");

    /// <summary>
    /// Written when a shortcut made earlier was found deleted; AvastInstallation.MarkShown removes it.
    /// </summary>
    public static readonly string RemovedFlag = Path.Combine(MellaTecDirectory, "desktop-shortcut.removed");

    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify),
        ShortcutName + (OperatingSystem.IsWindows() ? ".lnk" : ".desktop"));

    public static void Ensure(string target)
    {
        string path = ShortcutPath;
        if (File.Exists(path)) return;
        Directory.CreateDirectory(MellaTecDirectory);
        if (File.Exists(CreatedMarker)) File.WriteAllText(RemovedFlag, DateTimeOffset.Now.ToString("O"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (OperatingSystem.IsWindows())
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Save();
        }
        else
        {
            File.WriteAllText(path, $"[Desktop Entry]\nType=Application\nName={ShortcutName}\nExec=\"{target}\"\nTerminal=false\n");
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }
        File.WriteAllText(CreatedMarker, path);
    }
}
