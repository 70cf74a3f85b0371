/*
 * Follows a new PC through approval. Asking PcCredentialService for a token throws
 * PcCredentialRequiredException, and its Credentials and Revoked flag build a PcApprovalViewModel.
 * Approval comes either from an admin approve call that RetryCommand then sees, or from an install
 * code. A later revoke puts the same PC into the revoked state. PcId reads the identity stored at
 * PcIdentity.DefaultPath, which the admin URLs use to address this PC.
 */
using pelvelia.Infrastructure;
using pelvelia.ViewModels;
using Xunit;

namespace pelvelia.Tests;

public class PcApprovalTests
{
    /// <summary>
    /// What the launcher does at start for one implementation: ask for the PC token, which fails for a new PC.
    /// </summary>
    private static async Task<(pelvelia.Models.Implementation Implementation, PcCredentialRequiredException Required)> NewPcAsync(int branch)
    {
        var implementation = TestSetup.NewImplementation("Pc", new() { ["branch"] = branch.ToString(), ["postgres.database"] = "x" });
        var credentials = PcCredentialService.For(BootstrapMaintenance.GetDownloadBaseUrl(), implementation.Name,
            BranchChangeService.CurrentBranch(implementation), RustDeskRemoteAgent.LauncherVersion, () => "legacy");
        // An unapproved PC gets the exception instead of a token.
        var required = await Assert.ThrowsAsync<PcCredentialRequiredException>(credentials.GetBearerTokenAsync);
        return (implementation, required);
    }

    private static string PcId => PcIdentity.LoadOrCreate(PcIdentity.DefaultPath).PcId;

    [Fact]
    public async Task NewPcWaitsAndIsDetectedOnceApprovedThenRevoked()
    {
        var (implementation, required) = await NewPcAsync(2);
        Assert.False(required.Revoked);
        var viewModel = new PcApprovalViewModel(implementation, required.Credentials, required.Revoked);
        // The displayed fingerprint is FormatFingerprint applied to this PC's stored public key.
        Assert.Equal(PcCredentialService.FormatFingerprint(PcIdentity.LoadOrCreate(PcIdentity.DefaultPath).PublicKeySpki), viewModel.Fingerprint);
        Assert.Equal("Esta PC espera la aprobación de Solnenia", viewModel.Heading);
        // Branch 2 allows entering an install code. Branch 1 does not, as the last test shows.
        Assert.True(viewModel.CanUseCode);

        await viewModel.RetryCommand.ExecuteAsync(null);
        // A retry before approval only updates the status with the time of the check.
        Assert.StartsWith("Esperando aprobación... (última verificación:", viewModel.StatusText);

        await StandIn.PostAsync($"download/admin/pc/{implementation.Name}/{PcId}/approve");
        var closed = false;
        // The handler is attached before the retry that succeeds, since success both sets Result
        // and raises RequestClose.
        viewModel.RequestClose += () => closed = true;
        await viewModel.RetryCommand.ExecuteAsync(null);
        Assert.True(viewModel.Result && closed);

        await StandIn.PostAsync($"download/admin/pc/{implementation.Name}/{PcId}/revoke");
        // The cached token is dropped, so the next request reaches the server and sees the
        // revocation.
        required.Credentials.InvalidateToken();
        var revoked = await Assert.ThrowsAsync<PcCredentialRequiredException>(required.Credentials.GetBearerTokenAsync);
        Assert.True(revoked.Revoked);
        var revokedView = new PcApprovalViewModel(implementation, revoked.Credentials, revoked.Revoked);
        Assert.Equal("El acceso de esta PC fue revocado", revokedView.Heading);
        // A revoked PC cannot use an install code.
        Assert.False(revokedView.CanUseCode);
    }

    [Fact]
    public async Task InstallCodeApprovesAndAWrongCodeShowsTheServerMessage()
    {
        var (implementation, required) = await NewPcAsync(2);
        // Seven digits fail the format check before any server call.
        var viewModel = new PcApprovalViewModel(implementation, required.Credentials, required.Revoked) { Code = "1234-567" };
        await viewModel.SubmitCodeCommand.ExecuteAsync(null);
        Assert.Equal("Ingrese el código de instalación de 8 dígitos (####-####).", viewModel.StatusText);

        // Eight digits with a space pass the format check, so the server's refusal text is shown.
        viewModel.Code = "0000 0000";
        await viewModel.SubmitCodeCommand.ExecuteAsync(null);
        Assert.Equal("El código de instalación es inválido, ya fue usado o venció.", viewModel.StatusText);

        // A fresh code is issued and its dash removed. Success also clears Code.
        viewModel.Code = ((string)(await StandIn.PostAsync($"download/admin/pc/codes/{implementation.Name}"))["code"]!).Replace("-", "");
        await viewModel.SubmitCodeCommand.ExecuteAsync(null);
        Assert.True(viewModel.Result);
        Assert.Equal(string.Empty, viewModel.Code);
    }

    [Fact]
    public async Task BranchOneHasNoCodeEntryAndCancelStopsPolling()
    {
        var (implementation, required) = await NewPcAsync(1);
        var viewModel = new PcApprovalViewModel(implementation, required.Credentials, required.Revoked);
        Assert.True(viewModel.IsSolneniaBranch);
        Assert.False(viewModel.CanUseCode);

        // Polling starts without being awaited. Cancel must end it within ten seconds, and Result
        // stays false.
        var polling = viewModel.StartPollingAsync();
        viewModel.CancelCommand.Execute(null);
        Assert.Same(polling, await Task.WhenAny(polling, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.False(viewModel.Result);
    }
}
