/*
 * Drives AddImplementationViewModel through its search command and checks the status text, the
 * result cards and what selecting one does. Each test awaits SearchCommand after setting Iname,
 * and the selected environment decides which services are asked.
 */
using pelvelia.Models;
using pelvelia.ViewModels;
using Xunit;

namespace pelvelia.Tests;

public class AddImplementationTests
{
    [Fact]
    public async Task NameFoundByBothServicesListsTwoCardsAndSelectingOneCloses()
    {
        // The padded name shows that surrounding spaces do not stop a match. Both services answer
        // for it, giving two cards.
        var viewModel = new AddImplementationViewModel { Iname = " demo " };
        await viewModel.SearchCommand.ExecuteAsync(null);

        Assert.Equal("Se encontraron 2 implementaciones.", viewModel.StatusText);
        // Card order and colour follow the source: the real-time card comes first, then the
        // synchronized one.
        Assert.Equal(["Tiempo Real", "Sincronizado"], viewModel.SearchResults.Select(item => item.SourceLabel));
        Assert.Equal(["#168AAD", "#D97706"], viewModel.SearchResults.Select(item => item.AccentColor));
        Assert.Equal("Demo Sincronizado S.A.", viewModel.SearchResults[1].Ienterprisename);
        Assert.Equal(DatabaseMode.SystemPostgres, viewModel.SearchResults[1].DatabaseMode);

        var closed = false;
        viewModel.RequestClose += () => closed = true;
        // SelectResult both sets Result and raises RequestClose, so the handler has to be attached
        // before the call to see the event.
        viewModel.SelectResult(viewModel.SearchResults[1]);
        Assert.True(closed);
        // The synchronized source maps to the legacy ERP app type.
        Assert.Equal(AppType.MellatecErpLegacy, viewModel.Result!.AppType);
    }

    [Fact]
    public async Task DevSelectorAsksOnlyTheDevServices()
    {
        var viewModel = new AddImplementationViewModel();
        viewModel.ToggleEnvironmentSelector();
        Assert.True(viewModel.ShowEnvironmentSelector);
        viewModel.SelectedEnvironment = "DEV";
        viewModel.Iname = "Demo";
        await viewModel.SearchCommand.ExecuteAsync(null);

        var found = Assert.Single(viewModel.SearchResults);
        Assert.Equal("Demo Pruebas S.A.", found.Ienterprisename);
        Assert.True(found.IsDemo);
        // The DEV data says "NoDb", a legacy name.
        Assert.Equal(DatabaseMode.NoDatabase, found.DatabaseMode);

        // Closing the selector resets the environment to PROD and clears the DEV results found
        // earlier.
        viewModel.ToggleEnvironmentSelector();
        Assert.Equal("PROD", viewModel.SelectedEnvironment);
        Assert.Empty(viewModel.SearchResults);
    }

    [Fact]
    public async Task EmptyAndUnknownNamesGiveTheirMessages()
    {
        // A whitespace-only name is refused before any search. The same view model is then reused
        // for an unknown name.
        var viewModel = new AddImplementationViewModel { Iname = "  " };
        await viewModel.SearchCommand.ExecuteAsync(null);
        Assert.Equal("Ingrese el nombre de la empresa.", viewModel.StatusText);

        viewModel.Iname = "NoExiste";
        await viewModel.SearchCommand.ExecuteAsync(null);
        Assert.Equal("No se encontraron implementaciones.", viewModel.StatusText);
        Assert.Empty(viewModel.SearchResults);
    }
}
