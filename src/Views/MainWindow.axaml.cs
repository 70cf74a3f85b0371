using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using pelvelia.Infrastructure;
using pelvelia.Models;
using pelvelia.ViewModels;

namespace pelvelia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The config.json key that holds the implementation's own (legacy) server token.
    /// </summary>
    private const string LegacyTokenKey = "token";

    private readonly string[] _args;

    // Required by Avalonia's XAML loader.
    public MainWindow() : this([])
    {
    }

    public MainWindow(string[] args)
    {
        _args = args;
        InitializeComponent();
    }

    /// <summary>
    /// Throws if DataContext is not a MainWindowViewModel; App sets it when it creates the window.
    /// </summary>
    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    /// <summary>
    /// async void, so an exception that escapes is caught by no caller. Steps run strictly in
    /// order: maintenance, the remote agent, the Avast guide, database reuse, then PC tokens.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ViewModel.StatusText = "Verificando actualizaciones...";
        await BootstrapMaintenance.RunAsync(BootstrapMaintenance.GetUpdaterProcessId(_args),
            new Progress<string>(message => ViewModel.StatusText = message));
        ViewModel.StatusText = string.Empty;
        RustDeskRemoteAgent.Start();

        if (AvastInstallation.Detect() is { } installation && AvastInstallation.ShouldShowAutomatically())
        {
            await new AvastGuideDialog(installation, File.Exists(DesktopShortcut.RemovedFlag)).ShowDialog(this);
            AvastInstallation.MarkShown();
        }

        // ToList takes a snapshot, so the collection may change while dialogs are awaited.
        foreach (var implementation in ViewModel.Implementations.ToList())
        {
            try
            {
                await BranchChangeService.ReuseDatabaseIfRequestedAsync(implementation);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Each failure overwrites StatusText, so only the last one stays visible, and the
                // loop goes on with the next implementation.
                ViewModel.StatusText = $"{implementation.Name}: no se pudo reutilizar la base de la sucursal anterior: {ex.Message}";
            }
        }

        // Runs after every database reuse has finished, one implementation at a time, so approval
        // dialogs never overlap.
        foreach (var implementation in ViewModel.Implementations.ToList())
            await EnsurePcTokenAsync(implementation);
    }

    private async Task EnsurePcTokenAsync(Implementation implementation)
    {
        // The legacy token is read only when the delegate is called, and a missing key gives an
        // empty string.
        var credentials = PcCredentialService.For(
            BootstrapMaintenance.GetDownloadBaseUrl(),
            implementation.Name,
            BranchChangeService.CurrentBranch(implementation),
            RustDeskRemoteAgent.LauncherVersion,
            () => BranchChangeService.ReadConfigValue(implementation, LegacyTokenKey) ?? string.Empty);
        try
        {
            await credentials.GetBearerTokenAsync();
            // On InvalidOperationException IsReady is left as it was, and only the status line
            // reports the failure.
            implementation.IsReady = true;
        }
        catch (PcCredentialRequiredException ex)
        {
            var viewModel = new PcApprovalViewModel(implementation, ex.Credentials, ex.Revoked);
            await new PcApprovalDialog { DataContext = viewModel }.ShowDialog(this);
            // Readiness follows the approval dialog's result.
            implementation.IsReady = viewModel.Result;
        }
        catch (InvalidOperationException ex)
        {
            ViewModel.StatusText = $"{implementation.Name}: {ex.Message}";
        }
    }

    private async void Add_OnClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = new AddImplementationViewModel();
        await new AddImplementationDialog { DataContext = viewModel }.ShowDialog(this);
        // Result is null when the dialog closes without a selection, and then nothing is added.
        if (viewModel.Result is { } implementation) ViewModel.Add(implementation);
    }

    private async void Delete_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedImplementation is not { } implementation) return;
        var dialog = new ConfirmationDialog(implementation.Name);
        await dialog.ShowDialog(this);
        if (dialog.IsConfirmed) ViewModel.Remove(implementation);
    }

    private async void Migration_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedImplementation is not { } implementation) return;
        var viewModel = new MigrationViewModel(implementation);
        await new MigrationDialog { DataContext = viewModel }.ShowDialog(this);
        if (viewModel.Result is not { } result) return;
        // Without a manual connection only the chosen source is reported and nothing is written.
        if (result.ManualConnection is null)
        {
            ViewModel.StatusText = $"{implementation.Name}: fuente de migración confirmada: {viewModel.SourceLabel}.";
            return;
        }
        try
        {
            ViewModel.SaveConnection(implementation, result.ManualConnection);
            ViewModel.StatusText = $"{implementation.Name}: conexión PostgreSQL guardada.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            await new ErrorDialog("No se pudo guardar la conexión", ex.Message, ex.ToString()).ShowDialog(this);
        }
    }

    private async void BranchChange_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedImplementation is not { } implementation) return;
        var viewModel = new BranchChangeViewModel(implementation);
        await new BranchChangeDialog { DataContext = viewModel }.ShowDialog(this);
        if (viewModel.Result) ViewModel.StatusText = $"{implementation.Name}: sucursal liberada; elija la nueva al abrir el sistema.";
    }

    private async void RemoteSupport_OnClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = new RemoteSupportViewModel();
        await new RemoteSupportDialog { DataContext = viewModel }.ShowDialog(this);
        if (viewModel.Result) ViewModel.StatusText = "Gestión remota vinculada.";
    }
}
