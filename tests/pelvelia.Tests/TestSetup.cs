using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using pelvelia.Infrastructure;
using pelvelia.Models;
using Xunit;

// Every test shares one temporary HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelvelia.Tests;

internal static class TestSetup
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pelvelia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any of the program's types is touched: their paths are static readonly fields read from HOME.
    /// The RustDesk stand-in installs itself into ~/.local/bin, so that folder is put on PATH.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Home, ".local", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string MellaTec => Path.Combine(Home, ".mellatec");

    /// <summary>
    /// An implementation of its own, with a hand-made config.json (null: no file).
    /// </summary>
    public static Implementation NewImplementation(string prefix, Dictionary<string, string>? config = null)
    {
        var name = prefix + "-" + Guid.NewGuid().ToString("N")[..8];
        var implementation = new Implementation(name, name + " S.A.", "Asunción", AppType.MellatecErpLegacy, "PROD");
        if (config is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BranchChangeService.ConfigPath(implementation))!);
            File.WriteAllText(BranchChangeService.ConfigPath(implementation),
                new JsonObject { ["confs"] = new JsonArray(config.Select(pair => (JsonNode)new JsonObject { ["key"] = pair.Key, ["value"] = pair.Value }).ToArray()) }.ToJsonString());
        }
        return implementation;
    }

    public static Dictionary<string, string?> ReadConfig(Implementation implementation) =>
        JsonNode.Parse(File.ReadAllText(BranchChangeService.ConfigPath(implementation)))!["confs"]!.AsArray()
            .ToDictionary(item => (string)item!["key"]!, item => (string?)item!["value"]);

    public static string RepositoryFile(params string[] parts)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "pelvelia.slnx"))) directory = directory.Parent!;
        return Path.Combine([directory.FullName, .. parts]);
    }
}

/// <summary>
/// The admin side of the stand-in server: what a person at Socio or the download server does.
/// </summary>
internal static class StandIn
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("https://localhost:5443/") };

    public static async Task<JsonNode> PostAsync(string path, object? body = null)
    {
        using var response = await Http.PostAsJsonAsync(path, body ?? new { });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    public static async Task<JsonNode> GetAsync(string path) => (await Http.GetFromJsonAsync<JsonNode>(path))!;

    public static async Task SendAsync(HttpMethod method, string path, string text = "")
    {
        using var response = await Http.SendAsync(new HttpRequestMessage(method, path) { Content = new StringContent(text) });
        response.EnsureSuccessStatusCode();
    }
}
