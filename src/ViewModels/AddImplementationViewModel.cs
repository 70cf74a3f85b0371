/*
 * Looks up a company's implementation on two services at once, tagging hits from one as
 * AppType.MellatecErp and the other as AppType.MellatecErpLegacy, for either the DEV or PROD
 * environment. SearchAsync checks the session-wide LauncherConnectivity flag and the input, runs
 * both SearchSourceAsync calls concurrently over one HttpClient, then folds their outcomes into
 * SearchResults and StatusText. The chosen entry is handed back by setting Result and raising
 * RequestClose. Changing the environment or toggling its selector wipes earlier results, so
 * results from different environments never appear together.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using pelvelia.Models;

namespace pelvelia.ViewModels;

public partial class AddImplementationViewModel : ViewModelBase
{
    public ObservableCollection<Implementation> SearchResults { get; } = new();

    [ObservableProperty] private string _iname = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showEnvironmentSelector;
    [ObservableProperty] private string _selectedEnvironment = "PROD";  // DEV or PROD
    [ObservableProperty] private Implementation? _selectedResult;

    public Implementation? Result { get; private set; }

    public event System.Action? RequestClose;

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Once any caller marks the session offline, searching stays blocked for the rest of the
        // session.
        if (LauncherConnectivity.IsOffline)
        {
            StatusText = "No se pueden buscar implementaciones mientras no haya conexión a internet.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Iname))
        {
            StatusText = "Ingrese el nombre de la empresa.";
            return;
        }

        IsBusy = true;
        SearchResults.Clear();
        SelectedResult = null;
        StatusText = "Buscando en Tiempo Real y Sincronizado...";

        try
        {
            // A timeout surfaces as an exception inside SearchSourceAsync, so it counts as that
            // source failing.
            using var client = new HttpClient { Timeout = System.TimeSpan.FromSeconds(12) };

            var encodedIname = System.Uri.EscapeDataString(Iname.Trim());
            // Only "DEV" fills the {0} placeholder, turning "app{0}" into "app-dev"; PROD or any
            // other value leaves it empty.
            string envSuffix = SelectedEnvironment == "DEV" ? "-dev" : "";
            
            var mellatecUrl = string.Format(SearchBaseUrl("RealTimeSearchBaseUrl", "https://app{0}.vendor.example"), envSuffix) + $"/check-implementation?iname={encodedIname}";
            var erpUrl = string.Format(SearchBaseUrl("SyncSearchBaseUrl", "https://erp{0}.vendor.example"), envSuffix) + $"/check-implementation?iname={encodedIname}";

            var tasks = new[]
            {
                SearchSourceAsync(client, mellatecUrl, AppType.MellatecErp),
                SearchSourceAsync(client, erpUrl, AppType.MellatecErpLegacy)
            };

            // SearchSourceAsync catches its own exceptions, so WhenAll yields one tuple per source
            // in the order of tasks.
            var results = await Task.WhenAll(tasks);

            int failures = 0;
            foreach (var res in results)
            {
                if (res.Impl != null) SearchResults.Add(res.Impl);
                if (res.Failed) failures++;
            }

            // The session is marked offline only when both sources threw; a non-success HTTP
            // status does not count as a failure, so a server that answers with an error keeps the
            // app online.
            if (failures == results.Length)
            {
                LauncherConnectivity.MarkOffline();
                StatusText = LauncherConnectivity.OfflineMessage;
            }
            else if (SearchResults.Count == 0)
                StatusText = failures > 0
                    ? "Sin coincidencias; uno o más servicios no respondieron."
                    : "No se encontraron implementaciones.";
            else if (failures > 0)
                StatusText = "Resultados parciales: uno de los servicios no respondió.";
            else
                StatusText = SearchResults.Count == 1 ? "Se encontró 1 implementación." : $"Se encontraron {SearchResults.Count} implementaciones.";
        }
        catch (System.Exception ex)
        {
            StatusText = "Error de conexión: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Failed is true only when the request, the read or deserialization throws; a non-success
    /// status or a null JSON result returns (null, false) and reads as no match.
    /// </summary>
    private async Task<(Implementation? Impl, bool Failed)> SearchSourceAsync(HttpClient client, string url, AppType appType)
    {
        System.Console.WriteLine($"[API CALL] GET {url}");
        try
        {
            using var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return (null, false);

            var json = await response.Content.ReadAsStringAsync();
            var impl = JsonSerializer.Deserialize<Implementation>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (impl == null)
                return (null, false);

            // AppType and Environment are set here from the caller and the current selection,
            // overriding anything in the JSON.
            impl.AppType = appType;
            impl.Environment = SelectedEnvironment;
            return (impl, false);
        }
        catch (System.Exception)
        {
            return (null, true);
        }
    }

    /// <summary>
    /// A search service's address from the assembly metadata; {0} stands for the environment suffix.
    /// </summary>
    private static string SearchBaseUrl(string name, string fallback) =>
        (Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == name)?.Value ?? fallback).TrimEnd('/');

    /// <summary>
    /// Result is set before RequestClose is raised, so a listener reading Result sees the chosen
    /// entry.
    /// </summary>
    public void SelectResult(Implementation implementation)
    {
        Result = implementation;
        RequestClose?.Invoke();
    }

    public void ToggleEnvironmentSelector()
    {
        // Hiding the selector forces PROD, and results are cleared in every case.
        ShowEnvironmentSelector = !ShowEnvironmentSelector;
        if (!ShowEnvironmentSelector)
        {
            // Reset to PROD when closing
            SelectedEnvironment = "PROD";
        }
        // Clear search results when toggling environment selector
        ClearSearch();
    }

    private void ClearSearch()
    {
        SearchResults.Clear();
        SelectedResult = null;
        StatusText = "";
    }

    /// <summary>
    /// Runs only when the value actually changes, so setting PROD when it is already PROD triggers
    /// no second clear.
    /// </summary>
    partial void OnSelectedEnvironmentChanged(string value)
    {
        // Clear search results when environment changes
        ClearSearch();
    }

    [RelayCommand]
    private void Cancel()
    {
        // A null Result tells the listener that nothing was chosen.
        Result = null;
        RequestClose?.Invoke();
    }
}
