/*
 * Drives a two-step dialog for moving this installation to another branch. The request step sends
 * the requester's name and a description through BranchChangeService, and the code step validates
 * a 4-digit code against the returned request id. IsCodeStep switches between the steps, and
 * ConfirmAsync needs the id that only a successful RequestAsync stores. The view reads Result once
 * RequestClose fires.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using pelvelia.Infrastructure;
using pelvelia.Models;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace pelvelia.ViewModels;

// ViewModel del cambio de sucursal: pide permiso con nombre y motivo y valida
// el código de 4 dígitos que entrega un encargado.
public partial class BranchChangeViewModel : ViewModelBase
{
    private readonly Implementation _implementation;
    /// <summary>
    /// Set only by a successful RequestAsync, and ConfirmAsync refuses to validate while it is
    /// null.
    /// </summary>
    private string? _requestId;

    [ObservableProperty] private string _requesterName = string.Empty;
    [ObservableProperty] private string _description;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _keepDatabase = true;
    /// <summary>
    /// Changing it also raises change notification for IsRequestStep, its negation, so the view can
    /// toggle both panels.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRequestStep))]
    private bool _isCodeStep;

    public bool IsRequestStep => !IsCodeStep;

    public string EnterpriseName => _implementation.Ienterprisename;
    /// <summary>
    /// Stays false unless a code validates and the branch is cleared, so Cancel reports no change.
    /// </summary>
    public bool Result { get; private set; }
    public event Action? RequestClose;

    internal BranchChangeViewModel(Implementation implementation)
    {
        _implementation = implementation;
        int current = BranchChangeService.CurrentBranch(implementation);
        // Prefills the text when CurrentBranch returns a positive number, leaving the user to type
        // the target; for example 3 gives "De la sucursal 3 a la sucursal ".
        _description = current > 0 ? $"De la sucursal {current} a la sucursal " : "A la sucursal ";
    }

    [RelayCommand]
    private async Task RequestAsync()
    {
        if (string.IsNullOrWhiteSpace(RequesterName) || string.IsNullOrWhiteSpace(Description))
        {
            StatusText = "Ingrese su nombre y describa el cambio de sucursal.";
            return;
        }
        IsBusy = true;
        StatusText = "Enviando solicitud...";
        try
        {
            // On a network failure or timeout the id and the step stay unchanged, so the user can
            // simply retry.
            _requestId = await BranchChangeService.RequestAsync(_implementation, RequesterName.Trim(), Description.Trim());
            IsCodeStep = true;
            StatusText = "Solicitud enviada. Pida el código de 4 dígitos a un encargado; vence en 5 minutos.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText = "No se pudo enviar la solicitud. Verifique su conexión e intente de nuevo.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Keeps only the digits, so "12-34" becomes "1234" and passes, while "12 3" becomes "123"
        // and is rejected.
        string code = new string(Code.Where(char.IsDigit).ToArray());
        if (code.Length != 4 || _requestId == null)
        {
            StatusText = "Ingrese los 4 dígitos del código.";
            return;
        }
        IsBusy = true;
        StatusText = "Validando código...";
        try
        {
            switch (await BranchChangeService.ValidateAsync(_requestId, code))
            {
                case BranchChangeCodeResult.Valid:
                    // The branch is cleared before Result is set. If writing the configuration
                    // throws, the IO/JSON catch below reports that the code was accepted, and the
                    // dialog stays open with Result false.
                    BranchChangeService.ClearBranch(_implementation, KeepDatabase);
                    Result = true;
                    RequestClose?.Invoke();
                    break;
                case BranchChangeCodeResult.TooManyAttempts:
                    StatusText = "Demasiados intentos. Espere un minuto e intente de nuevo.";
                    break;
                default:
                    StatusText = "Código incorrecto o vencido. Si venció, cierre este diálogo y haga una nueva solicitud.";
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText = "No se pudo validar el código. Verifique su conexión e intente de nuevo.";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException)
        {
            StatusText = $"El código es válido, pero no se pudo actualizar la configuración: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();
}
