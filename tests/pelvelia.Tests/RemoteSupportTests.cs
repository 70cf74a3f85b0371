/*
 * Tests remote-support enrolment through RemoteSupportViewModel and the RustDeskRemoteAgent
 * command loop. EnrolAsync issues a code from the admin service, installs with it and returns the
 * saved device state, and the agent tests build on it before queuing commands for that device.
 * RunAgentUntilConfirmedAsync runs the agent in the background and polls the device record until
 * the command has a result or the agent ends. Assertions compare the tool's state files under the
 * test home with the saved state and with the device record the server holds.
 */
using System.Text.Json.Nodes;
using pelvelia.Infrastructure;
using pelvelia.ViewModels;
using Xunit;

namespace pelvelia.Tests;

public class RemoteSupportTests
{
    /// <summary>
    /// Path of a file the remote tool keeps under the test home's .config folder.
    /// </summary>
    private static string StandInState(string file) => Path.Combine(TestSetup.Home, ".config", "rustdesk-stand-in", file);

    /// <summary>
    /// Enrols this PC through the dialog's view model with a code that Socio issued; returns the device state.
    /// </summary>
    internal static async Task<RustDeskDeviceState> EnrolAsync()
    {
        // The code is issued by the admin endpoint, so enrolment goes through the same path a
        // user's code would.
        var viewModel = new RemoteSupportViewModel { Token = (string)(await StandIn.PostAsync("socio/admin/remote-support/codes"))["code"]! };
        await viewModel.InstallCommand.ExecuteAsync(null);
        // StatusText serves as the assert message, so a failed install shows its reason.
        Assert.True(viewModel.Result, viewModel.StatusText);
        return RustDeskDeviceStateStore.Load()!;
    }

    [Fact]
    public async Task GoodCodeInstallsRustDeskAndSavesTheDevice()
    {
        var state = await EnrolAsync();
        Assert.NotNull(RustDeskInstaller.InstalledExecutable);
        Assert.Equal(File.ReadAllText(StandInState("id")).Trim(), state.RustDeskId);
        // device.json is written with owner read and write permissions only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(TestSetup.MellaTec, "remote-support", "device.json")));
        var device = await StandIn.GetAsync($"socio/admin/remote-support/devices/{state.DeviceId}");
        Assert.Equal(state.RustDeskId, (string?)device["rustDeskId"]);
    }

    [Theory]
    [InlineData("1234567")]
    [InlineData("1234 5678")]
    public async Task MalformedCodesGiveTheFormatMessage(string token)
    {
        var viewModel = new RemoteSupportViewModel { Token = token };
        await viewModel.InstallCommand.ExecuteAsync(null);
        Assert.Equal("Ingrese exactamente los 8 números generados en Mellatec Socio.", viewModel.StatusText);
    }

    [Fact]
    public async Task UsedCodeGivesTheErrorTextAndLogsTheCause()
    {
        var code = (string)(await StandIn.PostAsync("socio/admin/remote-support/codes"))["code"]!;
        // The first install uses up the code, so a second attempt with the same code fails.
        await new RemoteSupportViewModel { Token = code }.InstallCommand.ExecuteAsync(null);
        var again = new RemoteSupportViewModel { Token = code };
        await again.InstallCommand.ExecuteAsync(null);
        Assert.False(again.Result);
        Assert.Equal("El código ingresado parece estar equivocado o bien hay problemas con tu conexión.", again.StatusText);
        // The user sees a generic message, while the log keeps the exception type behind it.
        Assert.Contains("[UI] System.Net.Http.HttpRequestException", File.ReadAllText(Path.Combine(TestSetup.MellaTec, "remote-support.log")));
    }
}

public class RemoteSupportAgentTests
{
    private static string Password => File.ReadAllText(Path.Combine(TestSetup.Home, ".config", "rustdesk-stand-in", "password")).Trim();

    /// <summary>
    /// Queues a command for the device and returns the id the server gave it.
    /// </summary>
    private static async Task<string> QueueAsync(RustDeskDeviceState state, object command) =>
        (string)(await StandIn.PostAsync($"socio/admin/remote-support/devices/{state.DeviceId}/commands", command))["id"]!;

    /// <summary>
    /// Runs the agent until Socio holds a result for the command, then stops it; returns the device as Socio sees it.
    /// </summary>
    private static async Task<JsonNode> RunAgentUntilConfirmedAsync(RustDeskDeviceState state, string commandId)
    {
        using var stop = new CancellationTokenSource();
        var agent = RustDeskRemoteAgent.RunAsync(stop.Token);
        // Up to 100 polls, 200 ms apart (about 20 seconds), before giving up.
        for (var wait = 0; wait < 100; wait++)
        {
            var device = await StandIn.GetAsync($"socio/admin/remote-support/devices/{state.DeviceId}");
            // Also stops when the agent ends on its own, so it does not wait out the full time.
            // Awaiting the agent then surfaces any exception it ended with.
            if (device["commands"]!.AsArray().Any(command => (string?)command!["id"] == commandId && command["result"] is not null) || agent.IsCompleted)
            {
                stop.Cancel();
                await agent;
                return device;
            }
            await Task.Delay(200);
        }
        stop.Cancel();
        throw new TimeoutException("El agente no confirmó la orden.");
    }

    private static JsonNode Command(JsonNode device, string id) => device["commands"]!.AsArray().Single(command => (string?)command!["id"] == id)!;

    [Fact]
    public async Task RotateSetsThePasswordAndIsConfirmedOnceEvenWhenAskedAgain()
    {
        var state = await RemoteSupportTests.EnrolAsync();
        // The password contains quotes, to check that it reaches the tool unchanged.
        var rotate = await QueueAsync(state, new { type = "ROTATE_CREDENTIAL", password = "clave \"uno\"" });
        var device = await RunAgentUntilConfirmedAsync(state, rotate);
        Assert.Equal("clave \"uno\"", Password);
        Assert.NotNull(device["lastHeartbeat"]);
        Assert.Equal("SUCCEEDED", (string?)Command(device, rotate)["result"]!["status"]);
        Assert.Equal(state.RustDeskId, (string?)Command(device, rotate)["result"]!["rustDeskId"]);

        // A command already executed (its result saved, the confirmation lost) is only confirmed again.
        var second = await QueueAsync(state, new { type = "ROTATE_CREDENTIAL", password = "dos" });
        // A result already saved for the second command makes the agent only confirm it. The
        // password stays the first one, and exactly one confirmation is recorded.
        var saved = RustDeskDeviceStateStore.Load()!;
        saved.Results[second] = new RustDeskCommandResult { Status = "SUCCEEDED", CompletedAt = DateTimeOffset.UtcNow, RustDeskId = state.RustDeskId };
        RustDeskDeviceStateStore.Save(saved);
        device = await RunAgentUntilConfirmedAsync(state, second);
        Assert.Equal("clave \"uno\"", Password);
        Assert.Equal(1, (int)Command(device, second)["confirmations"]!);
    }

    [Fact]
    public async Task ExpiredCommandIsReportedAndRevokeEndsTheAgent()
    {
        var state = await RemoteSupportTests.EnrolAsync();
        // A negative lifetime queues a command that has already expired, and the agent reports
        // COMMAND_EXPIRED instead of running it.
        var expired = await QueueAsync(state, new { type = "ROTATE_CREDENTIAL", password = "tarde", expiresInSeconds = -1 });
        var device = await RunAgentUntilConfirmedAsync(state, expired);
        Assert.Equal("COMMAND_EXPIRED", (string?)Command(device, expired)["result"]!["errorCode"]);

        var revoke = await QueueAsync(state, new { type = "REVOKE_ACCESS" });
        // Without cancellation the agent has to stop by itself after the revoke command, within 20
        // seconds, having reported success and deleted the saved state.
        var agent = RustDeskRemoteAgent.RunAsync(CancellationToken.None);
        Assert.Same(agent, await Task.WhenAny(agent, Task.Delay(TimeSpan.FromSeconds(20))));
        device = await StandIn.GetAsync($"socio/admin/remote-support/devices/{state.DeviceId}");
        Assert.Equal("SUCCEEDED", (string?)Command(device, revoke)["result"]!["status"]);
        Assert.True((bool)device["revoked"]!);
        Assert.Null(RustDeskDeviceStateStore.Load());
    }
}
