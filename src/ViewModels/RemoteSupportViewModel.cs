/*
 * Checks an eight-digit code typed by the user and passes it to RustDeskInstaller.EnrollAsync,
 * showing each progress message in StatusText. IsBusy is true while enrollment runs. On success
 * Result becomes true and RequestClose fires. Cancel fires RequestClose without changing Result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using pelvelia.Infrastructure;

namespace pelvelia.ViewModels;

public partial class RemoteSupportViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _token = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public bool Result { get; private set; }

    public event Action? RequestClose;

    [RelayCommand]
    private async Task InstallAsync()
    {
        string digitsOnly = new(Token.Where(char.IsDigit).ToArray());
        // Both tests are needed: "1234 5678" has eight digits but fails because of the space.
        if (digitsOnly.Length != 8 || Token.Any(character => !char.IsDigit(character)))
        {
            StatusText = "Ingrese exactamente los 8 números generados en Mellatec Socio.";
            return;
        }

        IsBusy = true;
        StatusText = "Preparando gestión remota...";

        try
        {
            // Progress captures the current synchronization context, so installer messages update
            // StatusText on the context the command started on.
            var progress = new Progress<string>(message => StatusText = message);
            await RustDeskInstaller.EnrollAsync(digitsOnly, progress);
            Result = true;
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            // The full exception goes to the diagnostics log, while the user sees only a generic
            // message.
            RemoteSupportDiagnostics.LogException("UI", ex);
            // Do not leak internal messages, URLs, API keys, tokens, or raw stack traces.
            StatusText = "El código ingresado parece estar equivocado o bien hay problemas con tu conexión.";
        }
        finally
        {
            // Runs after both success and failure, so the busy state never stays on.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();
}
