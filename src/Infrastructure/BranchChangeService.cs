/*
 * Handles a branch change for one implementation in two parts: HTTP calls that create a change
 * request and validate its code, and edits to the implementation's config.json. The HTTP client's
 * base URL comes from an assembly metadata entry. ClearBranch removes the branch keys and can
 * leave a hand-off key holding the previous branch id. On the next start,
 * ReuseDatabaseIfRequestedAsync reads that key, asks LegacySnapshotService to reuse that branch's
 * database, and then removes the key. Every config read and write uses ConfigPath and the layout
 * {"confs":[{"key":…,"value":…}]}.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using pelvelia.Models;

namespace pelvelia.Infrastructure;

internal static class BranchChangeService
{
    /// <summary>
    /// Carries the previous branch id from ClearBranch to the next ReuseDatabaseIfRequestedAsync,
    /// which removes it whatever the outcome.
    /// </summary>
    internal const string ReuseFromKey = "launcher.branch.reuse.from";
    /// <summary>
    /// ClearBranch removes these keys so the configuration no longer names a branch or its
    /// database.
    /// </summary>
    private static readonly string[] BranchKeys =
        ["branch", "branch.name", "postgres.database"];
    private static readonly string MellaTecPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mellatec");

    private static HttpClient CreateClient()
    {
        var baseUrl = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(x => x.Key == "SocioApiBaseUrl")?.Value
            ?? throw new InvalidOperationException("Falta la configuración SocioApiBaseUrl.");
        // The base address gets exactly one trailing slash, so relative paths such as
        // "branch-change/requests" are appended after its last segment instead of replacing it.
        // Each call builds a new client with a 20-second timeout, and the caller disposes it.
        return new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Returns the request id from the response. It throws on a failing HTTP status or when the
    /// body has no "id", so it never actually returns null. The device id is sent as null when no
    /// stored device state loads.
    /// </summary>
    public static async Task<string?> RequestAsync(Implementation implementation, string? requesterName, string description)
    {
        using var client = CreateClient();
        var deviceId = RustDeskDeviceStateStore.Load()?.DeviceId;
        using var response = await client.PostAsJsonAsync("branch-change/requests", new
        {
            enterprise = implementation.Ienterprisename,
            computerName = Environment.MachineName,
            rustDeskId = deviceId,
            requesterName,
            description
        });
        response.EnsureSuccessStatusCode();
        var node = await response.Content.ReadFromJsonAsync<JsonObject>();
        return node?["id"]?.GetValue<string>() ?? throw new InvalidDataException("Socio devolvió una solicitud vacía.");
    }

    /// <summary>
    /// Maps the response: 429 gives TooManyAttempts and 400 gives Invalid. Any other failing status
    /// throws. A success with "valid": true gives Valid, and any other success body, including one
    /// without "valid", gives Pending.
    /// </summary>
    public static async Task<BranchChangeCodeResult> ValidateAsync(string requestId, string code)
    {
        using var client = CreateClient();
        using var response = await client.PostAsJsonAsync("branch-change/requests/" + requestId + "/validate", new { code });
        if (response.StatusCode == HttpStatusCode.TooManyRequests) return BranchChangeCodeResult.TooManyAttempts;
        if (response.StatusCode == HttpStatusCode.BadRequest) return BranchChangeCodeResult.Invalid;
        response.EnsureSuccessStatusCode();
        var node = await response.Content.ReadFromJsonAsync<JsonObject>();
        return node?["valid"]?.GetValue<bool>() == true ? BranchChangeCodeResult.Valid : BranchChangeCodeResult.Pending;
    }

    /// <summary>
    /// Returns 0 when no local database is found, so callers treat any value of 0 or less as "no
    /// branch".
    /// </summary>
    public static int CurrentBranch(Implementation implementation) =>
        LegacySnapshotService.TryGetLocalDatabase(implementation, out var id, out _) ? id : 0;

    /// <summary>
    /// Example: the current branch is 7 and keepDatabase is true, so the branch keys are dropped
    /// and reuse.from = "7" is appended. If the branch is 0 or keepDatabase is false, the keys are
    /// only removed. An older reuse key is always dropped first, so at most one remains.
    /// </summary>
    public static void ClearBranch(Implementation implementation, bool keepDatabase)
    {
        var previous = CurrentBranch(implementation);
        (string Key, string Value)[] handoff = keepDatabase && previous > 0
            ? [(ReuseFromKey, previous.ToString())]
            : [];
        RewriteConfig(implementation,
            key => BranchKeys.Contains(key) || key == ReuseFromKey, handoff);
    }

    public static async Task<string?> ReuseDatabaseIfRequestedAsync(Implementation implementation)
    {
        var previousValue = ReadConfigValue(implementation, ReuseFromKey);
        if (previousValue == null) return null;
        try
        {
            // Returns null for a value that is not an integer or is 0 or negative; otherwise it
            // returns whatever ReuseBranchDatabaseAsync returns.
            if (!int.TryParse(previousValue, out var previousBranch) || previousBranch <= 0) return null;
            return await LegacySnapshotService.ReuseBranchDatabaseAsync(implementation, previousBranch);
        }
        finally
        {
            // Sea cual sea el resultado (reutilización o reinstalación), la
            // marca no debe sobrevivir al arranque.
            try { RewriteConfig(implementation, key => key == ReuseFromKey); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    /// <summary>
    /// Returns the value of the first confs entry whose key matches name. It returns null when the
    /// file is missing, can't be read, isn't valid JSON, has no confs array or has no match.
    /// </summary>
    internal static string? ReadConfigValue(Implementation implementation, string name)
    {
        var configPath = ConfigPath(implementation);
        if (!File.Exists(configPath)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            if (!document.RootElement.TryGetProperty("confs", out var confs) || confs.ValueKind != JsonValueKind.Array)
                return null;
            foreach (var item in confs.EnumerateArray())
            {
                if (item.TryGetProperty("key", out var key) && key.GetString() == name
                    && item.TryGetProperty("value", out var value)) return value.GetString();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return null;
    }

    internal static string ConfigPath(Implementation implementation) =>
        Path.Combine(MellaTecPath, implementation.Name, "config.json");

    /// <summary>
    /// Replaces or adds the keys in one RewriteConfig; unlike it, a missing config.json throws.
    /// </summary>
    internal static void WriteConfigValues(Implementation implementation, params (string Key, string Value)[] values)
    {
        if (!File.Exists(ConfigPath(implementation)))
            throw new FileNotFoundException("La implementación no tiene config.json.", ConfigPath(implementation));
        // Replaces each key by dropping its existing entries and appending the new pair, so
        // updated keys move to the end of the array.
        RewriteConfig(implementation, key => values.Any(entry => entry.Key == key), values);
    }

    /// <summary>
    /// Writes a root object that holds only the confs array, so any other top-level property of the
    /// file is not written back. Kept entries are copied unchanged and in their original order.
    /// </summary>
    private static void RewriteConfig(
        Implementation implementation,
        Func<string, bool> drop,
        params (string Key, string Value)[] append)
    {
        var configPath = ConfigPath(implementation);
        // A missing file is a silent no-op here; WriteConfigValues checks for the file itself so
        // that it can throw.
        if (!File.Exists(configPath)) return;
        using var stream = new MemoryStream();
        // The whole file is read and parsed before anything is written, so overwriting the same
        // path at the end does not conflict with the read.
        using (var document = JsonDocument.Parse(File.ReadAllText(configPath)))
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("confs");
            if (document.RootElement.TryGetProperty("confs", out var confs) && confs.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in confs.EnumerateArray())
                {
                    // Entries without a "key" property are always kept.
                    if (item.TryGetProperty("key", out var key) && drop(key.GetString()!)) continue;
                    item.WriteTo(writer);
                }
            }
            foreach (var entry in append)
            {
                writer.WriteStartObject(); writer.WriteString("key", entry.Key); writer.WriteString("value", entry.Value); writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer is disposed, and so flushed, when its using block ends, so the stream holds
        // the complete JSON before ToArray.
        File.WriteAllBytes(configPath, stream.ToArray());
    }
}
