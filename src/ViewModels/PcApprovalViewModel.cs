/*
 * Drives the dialog in which this PC waits for approval. StartPollingAsync checks once at once,
 * then repeats the check after a 30-second wait while pending or a 10-minute wait while revoked.
 * Each check asks the credential service for a token; an issued token sets Result, stops polling
 * and raises RequestClose. The user can also submit an 8-digit code, which enrolls the PC and
 * requests a token at once when the state comes back APPROVED. IsBusy guards the shared path, so a
 * poll and a code submission don't run the token request at the same time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using pelvelia.Infrastructure;
using pelvelia.Models;

namespace pelvelia.ViewModels;

/// <summary>
/// Espera de aprobación de esta PC. Un administrador de Socio aprueba la
/// huella mostrada y el launcher detecta la aprobación solo: sondea
/// el token con el cuadro abierto. También se aprueba ingresando el
/// código de instalación.
/// </summary>
public partial class PcApprovalViewModel : ViewModelBase
{
    private static readonly TimeSpan PendingPollInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RevokedPollInterval = TimeSpan.FromMinutes(10);

    private readonly Implementation _implementation;
    private readonly PcCredentialService _credentials;
    /// <summary>
    /// Shared by the polling loop, StopPolling and Cancel. It is never reset, so after cancellation
    /// this instance can't poll again.
    /// </summary>
    private readonly CancellationTokenSource _polling = new();

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// A change to IsRevoked also raises notifications for the heading, the explanation and
    /// CanUseCode, which are all derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(Explanation), nameof(CanUseCode))]
    private bool _isRevoked;

    /// <summary>Sucursal 1 = personal de Solnenia: sus PCs se aprueban desde
    /// Socio y se detectan solas, igual que las demás; lo único distinto son
    /// los textos y que no admite código de instalación.</summary>
    public bool IsSolneniaBranch => _credentials.BranchId == 1;

    /// <summary>
    /// False when access is revoked or the PC is on branch 1; in both cases code entry is not
    /// offered.
    /// </summary>
    public bool CanUseCode => !IsRevoked && !IsSolneniaBranch;

    public event Action? RequestClose;

    public string EnterpriseName => _implementation.Ienterprisename;

    public string Fingerprint { get; }

    public string Heading => IsRevoked
        ? "El acceso de esta PC fue revocado"
        : "Esta PC espera la aprobación de Solnenia";

    public string Explanation => IsRevoked
        ? "Solnenia revocó el acceso de esta PC al servidor. Comuníquese con Solnenia si cree que es un error; esta ventana seguirá verificando periódicamente."
        : IsSolneniaBranch
            ? "Esta PC entra como sucursal 1 (personal de Solnenia): pida que la aprueben en Socio como PC de Solnenia, comparando la huella. Los códigos de instalación no sirven para la sucursal 1. La aprobación se detecta automáticamente."
            : "Pida a un administrador que apruebe esta PC en el panel de Socio comparando la huella, o ingrese un código de instalación. La aprobación se detecta automáticamente.";

    /// <summary>
    /// Set to true only when a token is issued. The caller can read it after RequestClose; after
    /// Cancel it stays false.
    /// </summary>
    public bool Result { get; private set; }

    internal PcApprovalViewModel(Implementation implementation, PcCredentialService credentials, bool revoked)
    {
        _implementation = implementation;
        _credentials = credentials;
        _isRevoked = revoked;
        Fingerprint = credentials.Fingerprint;
        // The backing field is set directly, so no change notification is raised during
        // construction. A revoked PC starts with empty status text.
        StatusText = revoked ? string.Empty : "Esperando aprobación...";
    }

    /// <summary>
    /// Consulta el token con intervalo corto mientras esta PC espera aprobación
    /// y uno largo si fue revocada.
    /// </summary>
    public async Task StartPollingAsync()
    {
        var token = _polling.Token;
        await CheckAsync();
        // The wait is chosen on each pass, so a state change seen by the last check takes effect
        // at the next wait.
        while (!token.IsCancellationRequested && !Result)
        {
            try
            {
                await Task.Delay(IsRevoked ? RevokedPollInterval : PendingPollInterval, token);
            }
            catch (TaskCanceledException)
            {
                // Cancellation during the wait ends the loop without a final check.
                break;
            }

            await CheckAsync();
        }
    }

    public void StopPolling() => _polling.Cancel();

    [RelayCommand]
    private Task RetryAsync() => CheckAsync();

    [RelayCommand]
    private async Task SubmitCodeAsync()
    {
        var digits = new string(Code.Where(char.IsDigit).ToArray());
        if (digits.Length != 8)
        {
            StatusText = "Ingrese el código de instalación de 8 dígitos (####-####).";
            return;
        }

        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = "Validando código...";
        try
        {
            var result = await _credentials.EnrollAsync(digits[..4] + "-" + digits[4..]);
            if (result.Status == PcEnrollStatus.Enrolled)
            {
                // States are compared as exact uppercase strings. Any other state means the code
                // was accepted but approval is still waiting.
                if (result.State == "APPROVED")
                {
                    Code = string.Empty;
                    // An exception from the token request here reaches the catch below and is
                    // shown with the code-validation prefix.
                    await RequestTokenAsync();
                }
                else if (result.State == "REVOKED")
                {
                    IsRevoked = true;
                    StatusText = string.Empty;
                }
                else
                {
                    StatusText = "Código recibido. Esperando aprobación...";
                }
            }
            else
            {
                StatusText = result.Message ?? "No se pudo validar el código. Intente de nuevo.";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = "No se pudo validar el código: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        StopPolling();
        RequestClose?.Invoke();
    }

    private async Task CheckAsync()
    {
        // A retry or poll that arrives while another request is running, or after approval,
        // returns silently with no status change.
        if (IsBusy || Result)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await RequestTokenAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = "No se pudo verificar la aprobación: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RequestTokenAsync()
    {
        var result = await _credentials.RequestTokenAsync();
        switch (result.Status)
        {
            case PcTokenStatus.Issued:
                // Result is set before StopPolling, so the polling loop also ends through its
                // !Result condition.
                Result = true;
                StopPolling();
                RequestClose?.Invoke();
                break;
            case PcTokenStatus.Revoked:
                IsRevoked = true;
                // Shows only hours and minutes, which is enough given the 10-minute revoked
                // interval.
                StatusText = $"Última verificación: {DateTime.Now:HH:mm}.";
                break;
            case PcTokenStatus.Pending:
                // Clearing the flag moves a PC whose access was restored back to the pending texts
                // and the 30-second interval.
                IsRevoked = false;
                // La hora se actualiza en cada sondeo para que el usuario vea
                // que la detección sigue funcionando aunque no haya cambios.
                StatusText = $"Esperando aprobación... (última verificación: {DateTime.Now:HH:mm:ss})";
                break;
            // Any other status keeps polling at the current interval and shows the service's
            // message or a generic one.
            default:
                StatusText = (result.Message ?? "No se pudo verificar la aprobación.")
                    + " Se reintentará automáticamente.";
                break;
        }
    }
}
