/*
 * Checks MigrationViewModel and how MainWindowViewModel.SaveConnection and
 * LegacyDatabaseConfiguration.TryRead read and write config.json. The view model either edits a
 * manual PostgreSQL connection or, for a ManagedPostgres implementation, offers migration sources.
 * Config() returns a new dictionary on each call, so one test's edits never reach another. Values
 * written by SaveConnection are the ones the next dialog shows.
 */
using pelvelia.Infrastructure;
using pelvelia.Models;
using pelvelia.ViewModels;
using Xunit;

namespace pelvelia.Tests;

public class MigrationTests
{
    /// <summary>
    /// The token key is outside the connection, which lets the first test check that saving keeps
    /// unrelated entries.
    /// </summary>
    private static Dictionary<string, string> Config() => new()
    {
        ["postgres.host"] = "db.local", ["postgres.port"] = "5433", ["postgres.database"] = "demo_s2",
        ["postgres.user"] = "erp", ["postgres.password"] = "secreto", ["branch"] = "2", ["token"] = "legacy",
    };

    [Fact]
    public void DialogIsFilledFromConfigAndASavedConnectionFillsItNextTime()
    {
        var implementation = TestSetup.NewImplementation("Migra", Config());
        var viewModel = new MigrationViewModel(implementation);
        Assert.True(viewModel.IsManualConfiguration);
        Assert.False(viewModel.ShowMigrationOptions);
        // All six fields, branch included, come straight from config.json.
        Assert.Equal(("db.local", "5433", "demo_s2", "erp", "secreto", "2"),
            (viewModel.Host, viewModel.Port, viewModel.Database, viewModel.User, viewModel.Password, viewModel.Branch));

        // The padded host shows that it is trimmed before being saved.
        viewModel.Host = " nuevo.host ";
        viewModel.Port = "6543";
        viewModel.Branch = "4";
        viewModel.ConfirmCommand.Execute(null);
        var list = new MainWindowViewModel();
        // SaveConnection writes the new values, keeps the token and marks the implementation
        // ExternalPostgres.
        list.SaveConnection(implementation, viewModel.Result!.ManualConnection!);

        Assert.Equal(DatabaseMode.ExternalPostgres, implementation.DatabaseMode);
        var config = TestSetup.ReadConfig(implementation);
        Assert.Equal(("nuevo.host", "6543", "4", "legacy"), (config["postgres.host"], config["postgres.port"], config["branch"], config["token"]));
        var next = new MigrationViewModel(implementation);
        Assert.Equal(("nuevo.host", "6543", "4"), (next.Host, next.Port, next.Branch));
        Assert.False(next.ShowMigrationOptions);
    }

    /// <summary>
    /// Port 0, port 70000 (beyond the 65535 limit), branch 0 and a non-numeric branch all fail the
    /// same check, leaving Result null.
    /// </summary>
    [Theory]
    [InlineData("0", "1")]
    [InlineData("70000", "1")]
    [InlineData("5432", "0")]
    [InlineData("5432", "abc")]
    public void BadPortOrBranchGivesTheValidationMessage(string port, string branch)
    {
        var viewModel = new MigrationViewModel(TestSetup.NewImplementation("Valida", Config())) { Port = port, Branch = branch };
        viewModel.ConfirmCommand.Execute(null);
        Assert.Null(viewModel.Result);
        Assert.Equal("Complete host, puerto, base, usuario, contraseña y una sucursal válida.", viewModel.ValidationMessage);
    }

    [Fact]
    public void MigrationModeOffersTheSourcesAndNeedsTheExactName()
    {
        var implementation = TestSetup.NewImplementation("Fuente", Config());
        implementation.DatabaseMode = DatabaseMode.ManagedPostgres;
        var viewModel = new MigrationViewModel(implementation);
        Assert.True(viewModel.ShowMigrationOptions);

        var asked = false;
        viewModel.RequestFile = () => asked = true;
        viewModel.SelectFileCommand.Execute(null);
        Assert.True(asked);
        // A lower-cased name fails, so the match is exact. Surrounding spaces are trimmed, as the
        // next step shows.
        viewModel.Confirmation = implementation.Name.ToLowerInvariant();
        viewModel.ConfirmCommand.Execute(null);
        Assert.Equal($"Escriba exactamente {implementation.Name} para continuar.", viewModel.ValidationMessage);

        viewModel.Confirmation = $" {implementation.Name} ";
        viewModel.ConfirmCommand.Execute(null);
        // Once the name matches, the file source still lacks a chosen file, so the message moves
        // on to that.
        Assert.Equal("Seleccione el archivo SQL.", viewModel.ValidationMessage);

        // The server source needs no file, so confirmation succeeds and the result carries no
        // manual connection.
        viewModel.SelectServerCommand.Execute(null);
        viewModel.ConfirmCommand.Execute(null);
        Assert.Equal(MigrationSource.ServerSnapshot, viewModel.Result!.Source);
        Assert.Null(viewModel.Result.ManualConnection);
    }

    [Fact]
    public void ConfigurationProblemsAreReportedAndNothingChanges()
    {
        var missing = TestSetup.NewImplementation("SinConfig");
        // TryRead reports a missing config.json through its error text. SaveConnection instead
        // throws and leaves DatabaseMode unset.
        Assert.False(LegacyDatabaseConfiguration.TryRead(missing, out _, out var error));
        Assert.Equal("La implementación no tiene config.json.", error);
        var connection = new ManualPostgresConnection("h", 5432, "d", "u", "p", 1);
        Assert.Throws<FileNotFoundException>(() => new MainWindowViewModel().SaveConnection(missing, connection));
        Assert.Null(missing.DatabaseMode);

        var config = Config();
        config["postgres.port"] = "cinco";
        Assert.False(LegacyDatabaseConfiguration.TryRead(TestSetup.NewImplementation("Puerto", config), out _, out error));
        Assert.Equal("postgres.port y branch deben ser números.", error);
        // The port is still non-numeric, yet the message changes to the missing user, so missing
        // keys are reported before bad numbers.
        config.Remove("postgres.user");
        Assert.False(LegacyDatabaseConfiguration.TryRead(TestSetup.NewImplementation("Usuario", config), out _, out error));
        Assert.Equal("Falta postgres.user en config.json.", error);
    }
}
