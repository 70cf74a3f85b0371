/*
 * Runs the branch-change flow of BranchChangeViewModel against the admin endpoints: a request is
 * sent, an admin approval produces a code, and confirming that code rewrites the implementation's
 * config. SendRequestAsync and ApproveAsync hold the shared steps. The tests then check what
 * ConfirmCommand leaves in config and how BranchChangeService hands a kept database to the next
 * start.
 */
using pelvelia.Infrastructure;
using pelvelia.ViewModels;
using Xunit;

namespace pelvelia.Tests;

public class BranchChangeTests
{
    /// <summary>
    /// Finds the new request among all listed requests by enterprise name, with Single. Each test
    /// therefore needs an implementation with its own name.
    /// </summary>
    private static async Task<(BranchChangeViewModel ViewModel, string RequestId)> SendRequestAsync(pelvelia.Models.Implementation implementation)
    {
        var viewModel = new BranchChangeViewModel(implementation) { RequesterName = "Ana" };
        await viewModel.RequestCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsCodeStep);
        var requests = (await StandIn.GetAsync("socio/admin/branch-change/requests")).AsArray();
        return (viewModel, (string)requests.Single(item => (string?)item!["enterprise"] == implementation.Ienterprisename)!["id"]!);
    }

    private static async Task<string> ApproveAsync(string requestId) =>
        (string)(await StandIn.PostAsync($"socio/admin/branch-change/requests/{requestId}/approve"))["code"]!;

    [Fact]
    public async Task ApprovedCodeClearsTheBranchAndTheNextStartReusesItsDatabase()
    {
        // Branch 3 has a name and a database of its own, so the test can check which keys survive
        // confirmation.
        var implementation = TestSetup.NewImplementation("Sucursal", new() { ["branch"] = "3", ["branch.name"] = "Centro", ["postgres.database"] = "otra", ["postgres.host"] = "localhost" });
        // A blank description with no requester name is refused before any request is sent.
        var empty = new BranchChangeViewModel(implementation) { Description = " " };
        await empty.RequestCommand.ExecuteAsync(null);
        Assert.Equal("Ingrese su nombre y describa el cambio de sucursal.", empty.StatusText);

        var (viewModel, requestId) = await SendRequestAsync(implementation);
        // The description is prefilled with the current branch number, and the target branch is
        // left blank.
        Assert.Equal("De la sucursal 3 a la sucursal ", viewModel.Description);
        viewModel.Code = "1234";
        await viewModel.ConfirmCommand.ExecuteAsync(null);
        // A code the server never issued gets the message that also covers expiry.
        Assert.Equal("Código incorrecto o vencido. Si venció, cierre este diálogo y haga una nueva solicitud.", viewModel.StatusText);

        var code = await ApproveAsync(requestId);
        // A dash inserted in the middle of the approved code still confirms it.
        viewModel.Code = code[..2] + "-" + code[2..];
        await viewModel.ConfirmCommand.ExecuteAsync(null);
        Assert.True(viewModel.Result);
        // Confirming removes branch, branch.name and postgres.database, keeps the host, and writes
        // ReuseFromKey with the old branch 3.
        Assert.Equal(new Dictionary<string, string?> { ["postgres.host"] = "localhost", [BranchChangeService.ReuseFromKey] = "3" }, TestSetup.ReadConfig(implementation));

        // The next start uses the handoff. It returns the local name for branch 3, writes it as
        // postgres.database (the lower-cased name, dashes as underscores, plus _s3) and drops
        // ReuseFromKey, so a second call returns null.
        Assert.Equal(LegacySnapshotService.LocalDatabaseName(implementation, 3), await BranchChangeService.ReuseDatabaseIfRequestedAsync(implementation));
        Assert.Equal(new Dictionary<string, string?> { ["postgres.host"] = "localhost", ["postgres.database"] = implementation.Name.ToLowerInvariant().Replace('-', '_') + "_s3" }, TestSetup.ReadConfig(implementation));
        Assert.Null(await BranchChangeService.ReuseDatabaseIfRequestedAsync(implementation));
    }

    [Fact]
    public async Task WithoutKeepingTheDatabaseNoHandoffIsWritten()
    {
        var implementation = TestSetup.NewImplementation("SinBase", new() { ["branch"] = "2", ["postgres.database"] = "x" });
        var (viewModel, requestId) = await SendRequestAsync(implementation);
        // With KeepDatabase off, confirmation writes no reuse entry. This config held only branch
        // and database, so it ends up empty.
        viewModel.KeepDatabase = false;
        viewModel.Code = await ApproveAsync(requestId);
        await viewModel.ConfirmCommand.ExecuteAsync(null);
        Assert.True(viewModel.Result);
        Assert.Empty(TestSetup.ReadConfig(implementation));
    }

    [Fact]
    public async Task RepeatedWrongCodesAreRefused()
    {
        var implementation = TestSetup.NewImplementation("Intentos", new() { ["branch"] = "2", ["postgres.database"] = "x" });
        var (viewModel, requestId) = await SendRequestAsync(implementation);
        var code = await ApproveAsync(requestId);
        // Picks a code that is sure to differ from the issued one.
        viewModel.Code = code == "0000" ? "1111" : "0000";
        // After three wrong tries even the correct code is refused with the too-many-attempts
        // message, and branch stays 2.
        for (var attempt = 0; attempt < 3; attempt++) await viewModel.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Código incorrecto o vencido. Si venció, cierre este diálogo y haga una nueva solicitud.", viewModel.StatusText);

        viewModel.Code = code;
        await viewModel.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Demasiados intentos. Espere un minuto e intente de nuevo.", viewModel.StatusText);
        Assert.False(viewModel.Result);
        Assert.Equal("2", TestSetup.ReadConfig(implementation)["branch"]);
    }
}
