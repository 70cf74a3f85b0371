/*
 * Runs a background agent that keeps a device registered with a remote-support API and applies
 * credential commands to the installed executable exposed by RustDeskInstaller. A Windows
 * scheduled task starts the launcher with --rustdesk-agent at logon. RunAsync then loops: it
 * reloads the saved device state, sends a heartbeat, fetches at most one command, executes it,
 * records the result and confirms it. Each command's result is stored in the state's Results map
 * before confirming, so a repeated command id is only re-confirmed and never re-run. A successful
 * revocation deletes the state and the scheduled task, which ends the loop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace pelvelia.Infrastructure;

internal static class RustDeskRemoteAgent
{
    private const string ScheduledTaskName = "Solnenia MellaTec Remote Support";
    /// <summary>
    /// Indexed by consecutive failures and capped at the last entry: the first failure waits 30 s,
    /// the second 1 min, and the fifth and every later one 15 min, each with jitter applied.
    /// </summary>
    private static readonly TimeSpan[] Backoff = [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15)];

    public static string LauncherVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Only triggers an already registered task when a saved device state exists; it does not wait
    /// for the task or check its result.
    /// </summary>
    public static void Start()
    {
        if (!OperatingSystem.IsWindows() || RustDeskDeviceStateStore.Load() is null) return;
        Process.Start(new ProcessStartInfo("schtasks.exe", $"/Run /TN \"{ScheduledTaskName}\"") { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// The "runas" verb, which needs UseShellExecute, asks Windows for elevation. /SC ONLOGON with
    /// /RL HIGHEST runs the agent at each logon with full rights, and /F overwrites an existing
    /// task with the same name. A nonzero schtasks exit code throws.
    /// </summary>
    internal static async Task InstallScheduledAgentAsync()
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("No se pudo determinar la ruta del launcher.");
        var startInfo = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        foreach (var argument in new[] { "/Create", "/TN", ScheduledTaskName, "/SC", "ONLOGON", "/RL", "HIGHEST", "/TR", $"\"{executable}\" --rustdesk-agent", "/F" }) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("No se pudo registrar el agente de soporte remoto.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException("Windows no pudo registrar el agente de soporte remoto.");
    }

    internal static async Task RunAsync(CancellationToken cancellationToken)
    {
        // The lock is held for the whole loop and released on dispose, so only one agent per user
        // runs at a time; a second instance returns at once.
        using var agentLock = TryAcquireAgentLock();
        if (agentLock is null) return;
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            // State is reloaded on every pass, so a revocation or a deleted state file is noticed
            // before the next request.
            var state = RustDeskDeviceStateStore.Load();
            if (state is null || state.Status == "REVOKED" || string.IsNullOrWhiteSpace(state.DeviceToken)) return;
            try
            {
                using var client = CreateClient(state.DeviceToken);
                await SendHeartbeatAsync(client, state, cancellationToken);
                if (!await PollOnceAsync(client, state, cancellationToken)) return;
                failures = 0;
                await Task.Delay(WithJitter(TimeSpan.FromSeconds(30)), cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or JsonException)
            {
                // The index is read before the increment. With failures at 0 the delay is 30 s,
                // and from 4 upward it stays at 15 min. Exception types outside the filter, such
                // as InvalidOperationException from CreateClient, leave RunAsync.
                var delay = Backoff[Math.Min(failures, Backoff.Length - 1)];
                failures++;
                await Task.Delay(WithJitter(delay), cancellationToken);
            }
        }
    }

    private static HttpClient CreateClient(string token)
    {
        var baseUrl = new Uri(Metadata("SocioApiBaseUrl").TrimEnd('/') + "/");
        if (baseUrl.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("SocioApiBaseUrl debe usar HTTPS.");
        return new HttpClient { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(30), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
    }

    private static async Task SendHeartbeatAsync(HttpClient client, RustDeskDeviceState state, CancellationToken cancellationToken)
    {
        var executable = RustDeskInstaller.InstalledExecutable;
        // rustDeskVersion is sent as null when no installed executable is found.
        // LastSuccessfulContact is saved only after a success status.
        using var response = await client.PostAsJsonAsync($"remote-support/devices/{state.DeviceId}/heartbeat", new { launcherVersion = LauncherVersion, rustDeskVersion = executable is null ? null : RustDeskInstaller.GetVersion(executable), agentEnabled = state.AccessEnabled }, cancellationToken);
        response.EnsureSuccessStatusCode();
        state.LastSuccessfulContact = DateTimeOffset.UtcNow;
        RustDeskDeviceStateStore.Save(state);
    }

    private static async Task<bool> PollOnceAsync(HttpClient client, RustDeskDeviceState state, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync("remote-support/device/commands/next", cancellationToken);
        // 204 means there is no pending command, and the loop continues.
        if (response.StatusCode == HttpStatusCode.NoContent) return true;
        response.EnsureSuccessStatusCode();
        var command = await response.Content.ReadFromJsonAsync<RustDeskCommand>(cancellationToken) ?? throw new JsonException("Socio devolvió una orden vacía.");
        // A command id already in Results is confirmed again with the stored result and not
        // executed a second time.
        if (state.Results.TryGetValue(command.Id, out var previous)) return await ConfirmAsync(client, state, command.Id, previous, command.Type, cancellationToken);
        var result = await ExecuteAsync(command, state);
        // The result is saved before confirming so a crash or network failure between execution
        // and confirmation leaves a record that the Results check above will find on the next poll.
        state.Results[command.Id] = result;
        RustDeskDeviceStateStore.Save(state);
        return await ConfirmAsync(client, state, command.Id, result, command.Type, cancellationToken);
    }

    private static async Task<RustDeskCommandResult> ExecuteAsync(RustDeskCommand command, RustDeskDeviceState state)
    {
        // Checks run in order: missing payload, blank id or unknown JSON fields, expiry, then a
        // missing executable. Each produces a FAILED result instead of throwing, so it is still
        // confirmed to the server.
        if (command.Payload is null) return Failed("INVALID_COMMAND", "El tipo o payload de la orden no es válido.");
        if (string.IsNullOrWhiteSpace(command.Id) || command.UnknownFields?.Count > 0 || command.Payload.UnknownFields?.Count > 0) return Failed("INVALID_COMMAND", "La orden contiene campos no admitidos.");
        if (command.ExpiresAt <= DateTimeOffset.UtcNow) return Failed("COMMAND_EXPIRED", "La orden está vencida.");
        var executable = RustDeskInstaller.InstalledExecutable;
        if (executable is null) return Failed("RUSTDESK_NOT_FOUND", "RustDesk no está instalado.");
        try
        {
            switch (command.Type)
            {
                // Rotation requires a non-blank password. It succeeds only if the identity
                // reported afterwards equals the stored RustDeskId.
                case "ROTATE_CREDENTIAL" when !string.IsNullOrWhiteSpace(command.Payload.Password):
                    await RetryRustDeskAsync(executable, $"--password {QuoteArgument(command.Payload.Password)}");
                    var id = await RustDeskInstaller.GetIdAsync(executable);
                    return id == state.RustDeskId ? Succeeded(id) : Failed("RUSTDESK_CONFIG_VERIFICATION_FAILED", "RustDesk devolvió una identidad inesperada.");
                // Revocation requires the payload to carry no password. It sets a random 32-byte
                // value, 44 Base64 characters, that is never stored, and wipes the bytes
                // afterwards. AccessEnabled is persisted when PollOnceAsync saves the state.
                case "REVOKE_ACCESS" when command.Payload.Password is null:
                    var invalidPassword = RandomNumberGenerator.GetBytes(32);
                    try { await RetryRustDeskAsync(executable, $"--password \"{Convert.ToBase64String(invalidPassword)}\""); } finally { CryptographicOperations.ZeroMemory(invalidPassword); }
                    state.AccessEnabled = false;
                    return Succeeded(state.RustDeskId);
                default:
                    return Failed("INVALID_COMMAND", "El tipo o payload de la orden no es válido.");
            }
        }
        catch (UnauthorizedAccessException) { return Failed("PERMISSION_DENIED", "RustDesk rechazó los permisos requeridos."); }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException) { return Failed("RUSTDESK_CONFIG_UPDATE_FAILED", Sanitize(exception.Message)); }
    }

    /// <summary>
    /// Follows the Windows command-line quoting rules: backslashes before a quote are doubled and
    /// the quote is escaped, so a\"b becomes a\\\"b. Trailing backslashes are doubled so they
    /// cannot escape the closing quote, so c:\ becomes "c:\\".
    /// </summary>
    private static string QuoteArgument(string value) => "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";

    private static async Task RetryRustDeskAsync(string executable, string arguments)
    {
        Exception? lastError = null;
        // Three attempts, waiting 2 s after the first failure and 4 s after the second, with no
        // wait after the last. The final error is wrapped as the inner exception.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try { await RustDeskInstaller.RunElevatedAsync(executable, arguments); return; }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                lastError = exception;
                if (attempt < 2) await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)));
            }
        }
        throw new InvalidOperationException("RustDesk no pudo aplicar la configuración.", lastError);
    }

    private static async Task<bool> ConfirmAsync(HttpClient client, RustDeskDeviceState state, string commandId, RustDeskCommandResult result, string commandType, CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync($"remote-support/device/commands/{Uri.EscapeDataString(commandId)}/result", result, cancellationToken);
        response.EnsureSuccessStatusCode();
        state.LastSuccessfulContact = DateTimeOffset.UtcNow;
        // Only a successful revocation that the server has confirmed removes the state file and
        // the scheduled task; false tells RunAsync to stop. In every other case the contact time
        // is saved.
        if (commandType == "REVOKE_ACCESS" && result.Status == "SUCCEEDED")
        {
            state.Status = "REVOKED";
            state.DeviceToken = "";
            RustDeskDeviceStateStore.Delete();
            DisableAutoStart();
            return false;
        }
        RustDeskDeviceStateStore.Save(state);
        return true;
    }

    private static RustDeskCommandResult Succeeded(string rustDeskId) => new() { Status = "SUCCEEDED", CompletedAt = DateTimeOffset.UtcNow, RustDeskId = rustDeskId };
    private static RustDeskCommandResult Failed(string code, string message) => new() { Status = "FAILED", CompletedAt = DateTimeOffset.UtcNow, ErrorCode = code, ErrorMessage = message };
    /// <summary>
    /// Cuts exception text to its first 300 characters before it is sent to the server.
    /// </summary>
    private static string Sanitize(string message) => message.Length > 300 ? message[..300] : message;

    private static FileStream? TryAcquireAgentLock()
    {
        // The user name in the file name gives each account its own lock. FileShare.None makes a
        // second open fail with IOException, which is read as "already running".
        var path = Path.Combine(Path.GetTempPath(), "mellatec-rustdesk-agent-" + Environment.UserName + ".lock");
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    private static void DisableAutoStart()
    {
        if (!OperatingSystem.IsWindows()) return;
        var startInfo = new ProcessStartInfo("schtasks.exe", $"/Delete /TN \"{ScheduledTaskName}\" /F") { UseShellExecute = false, CreateNoWindow = true };
        Process.Start(startInfo)?.WaitForExit(10000);
    }

    /// <summary>
    /// Scales the value by a random factor in [0.9, 1.1), so 30 s becomes between 27 and 33 s.
    /// </summary>
    private static TimeSpan WithJitter(TimeSpan value) => TimeSpan.FromMilliseconds(value.TotalMilliseconds * (0.9 + Random.Shared.NextDouble() * 0.2));

    /// <summary>
    /// Reads an AssemblyMetadata entry by key. If the key is absent, this throws
    /// InvalidOperationException, which RunAsync does not catch.
    /// </summary>
    internal static string Metadata(string name) => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == name)?.Value ?? throw new InvalidOperationException($"Falta la configuración {name}.");

    /// <summary>
    /// JsonExtensionData collects any properties not mapped here, and ExecuteAsync rejects a
    /// command that has any. An explicit JSON null payload replaces the default instance, which is
    /// why ExecuteAsync checks Payload for null.
    /// </summary>
    private sealed class RustDeskCommand
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("payload")] public RustDeskPayload Payload { get; set; } = new();
        [JsonPropertyName("createdAt")] public DateTimeOffset CreatedAt { get; set; }
        [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? UnknownFields { get; set; }
    }

    /// <summary>
    /// Password is absent for revocation and required for rotation. Extra properties land in
    /// UnknownFields and cause the command to be refused.
    /// </summary>
    private sealed class RustDeskPayload
    {
        [JsonPropertyName("password")] public string? Password { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? UnknownFields { get; set; }
    }
}
