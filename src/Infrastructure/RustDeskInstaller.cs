using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace pelvelia.Infrastructure;

/// <summary>
/// Installs RustDesk when absent and enrols this PC for remote support with an 8-digit Socio code.
/// </summary>
internal static class RustDeskInstaller
{
    /// <summary>
    /// On Windows only the Program Files location counts. Elsewhere the first PATH entry that holds
    /// a file named rustdesk wins, and whether it is executable is not checked.
    /// </summary>
    public static string? InstalledExecutable
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
                return File.Exists(path) ? path : null;
            }
            return (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(directory => Path.Combine(directory, "rustdesk"))
                .FirstOrDefault(File.Exists);
        }
    }

    /// <summary>
    /// Null when RustDesk does not answer --version within 10 seconds.
    /// </summary>
    public static string? GetVersion(string executable)
    {
        using var process = StartReading(executable, "--version");
        if (!process.WaitForExit(10000)) return null;
        var version = process.StandardOutput.ReadToEnd().Trim();
        return process.ExitCode == 0 && version.Length > 0 ? version : null;
    }

    public static async Task<string> GetIdAsync(string executable)
    {
        using var process = StartReading(executable, "--get-id");
        // Output is read to the end before waiting, so the child cannot block on a full output
        // pipe.
        var id = (await process.StandardOutput.ReadToEndAsync()).Trim();
        await process.WaitForExitAsync();
        return process.ExitCode == 0 && id.Length > 0 ? id : throw new InvalidOperationException("RustDesk no entregó su identificador.");
    }

    /// <summary>
    /// Runs RustDesk as administrator on Windows (UAC prompt); elsewhere as the current user.
    /// </summary>
    public static async Task RunElevatedAsync(string executable, string arguments)
    {
        var startInfo = new ProcessStartInfo(executable, arguments);
        if (OperatingSystem.IsWindows())
        {
            // The "runas" verb needs UseShellExecute, which rules out redirecting output, so the
            // exit code is the only result.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        }
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("No se pudo iniciar RustDesk.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException($"RustDesk terminó con el código {process.ExitCode}.");
    }

    public static async Task EnrollAsync(string code, IProgress<string> progress)
    {
        // The base address ends in exactly one slash, so "remote-support/enroll" is appended to
        // its path rather than replacing the last segment.
        using var socio = new HttpClient { BaseAddress = new Uri(RustDeskRemoteAgent.Metadata("SocioApiBaseUrl").TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        var executable = InstalledExecutable;
        if (executable is null)
        {
            progress.Report("Descargando RustDesk...");
            var installer = await DownloadInstallerAsync();
            try
            {
                progress.Report("Instalando RustDesk...");
                await RunElevatedAsync(installer, "--silent-install");
            }
            finally
            {
                // The downloaded installer is deleted whether or not the install succeeds.
                File.Delete(installer);
            }
            // Looked up again because a zero exit code alone does not prove the executable is
            // where InstalledExecutable looks.
            executable = InstalledExecutable ?? throw new InvalidOperationException("RustDesk no quedó instalado.");
        }

        progress.Report("Vinculando este equipo con Socio...");
        var rustDeskId = await GetIdAsync(executable);
        using var response = await socio.PostAsJsonAsync("remote-support/enroll", new
        {
            code,
            rustDeskId,
            computerName = Environment.MachineName,
            launcherVersion = RustDeskRemoteAgent.LauncherVersion
        });
        response.EnsureSuccessStatusCode();
        var node = await response.Content.ReadFromJsonAsync<JsonObject>();
        var deviceId = node?["deviceId"]?.GetValue<string>();
        var deviceToken = node?["deviceToken"]?.GetValue<string>();
        // Device state is stored only when both values are present.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(deviceToken))
            throw new InvalidDataException("Socio no devolvió el dispositivo registrado.");
        RustDeskDeviceStateStore.Save(new RustDeskDeviceState { DeviceId = deviceId, DeviceToken = deviceToken, RustDeskId = rustDeskId });

        if (OperatingSystem.IsWindows())
        {
            progress.Report("Registrando el agente de soporte remoto...");
            await RustDeskRemoteAgent.InstallScheduledAgentAsync();
        }
        RustDeskRemoteAgent.Start();
        progress.Report("Gestión remota configurada.");
    }

    private static async Task<string> DownloadInstallerAsync()
    {
        var fileName = OperatingSystem.IsWindows() ? "rustdesk.exe" : "rustdesk";
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // A new GUID per download keeps leftover or concurrent downloads from colliding in the
        // temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"mellatec-{Guid.NewGuid():N}-{fileName}");
        // Both streams are closed before the file mode is set and the path is returned, so the
        // file is complete when it runs.
        await using (var source = await client.GetStreamAsync(BootstrapMaintenance.GetDownloadBaseUrl() + "/rustdesk/" + fileName))
        await using (var destination = File.Create(path))
            await source.CopyToAsync(destination);
        // Without the execute bit the file could not be started on Unix. User read, write and
        // execute (0700) keep it to the current user.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static Process StartReading(string executable, string arguments) =>
        Process.Start(new ProcessStartInfo(executable, arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })
        ?? throw new InvalidOperationException("No se pudo iniciar RustDesk.");
}
