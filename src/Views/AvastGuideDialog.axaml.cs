/*
 * Shows a guide for adding antivirus exceptions. The constructor that takes an installation fills
 * every text from the product name and the static paths. The copy buttons put a path on the
 * clipboard and report the result in StatusText. The open button launches the product's interface.
 * The parameterless constructor only loads the layout, so _installation stays null and the
 * messages use generic wording.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using pelvelia.Infrastructure;
using System.Threading.Tasks;

namespace pelvelia.Views;

public partial class AvastGuideDialog : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used, which is why every handler reads it with
    /// the null-conditional operator.
    /// </summary>
    private readonly AvastInstallation? _installation;

    // Required by Avalonia's XAML loader; do not remove the parameterless constructor.
    public AvastGuideDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the named controls exist before their texts are assigned.
    /// </summary>
    internal AvastGuideDialog(AvastInstallation installation, bool shortcutRemoved) : this()
    {
        _installation = installation;
        var name = installation.ProductName;

        TitleText.Text = $"Excepciones de {name}";
        SubtitleText.Text =
            $"{name} puede borrar el acceso directo de MellaTec del escritorio o bloquear sus archivos. " +
            "Agrega estas excepciones una sola vez para evitarlo.";

        RemovedNotice.IsVisible = shortcutRemoved;
        RemovedText.Text =
            $"El acceso directo «MellaTec ERP» fue borrado del escritorio, probablemente por {name}. " +
            "MellaTec lo volvió a crear.";

        Step1Text.Text = $"Abre {name} y entra a Menú › Configuración › General › Excepciones.";
        ExclusionPathText.Text = AvastInstallation.ExclusionPath;
        ApplicationsPathText.Text = AvastInstallation.BinDirectory;
        OpenButton.Content = $"Abrir {name}";
        // Hidden when no interface path is known, so users can't trigger Open_OnClick for an
        // installation that has nothing to open.
        OpenButton.IsVisible = installation.UserInterfacePath is not null;
    }

    private async void CopyExclusion_OnClick(object? sender, RoutedEventArgs e) =>
        await CopyAsync(AvastInstallation.ExclusionPath);

    private async void CopyApplications_OnClick(object? sender, RoutedEventArgs e) =>
        await CopyAsync(AvastInstallation.BinDirectory);

    private async Task CopyAsync(string text)
    {
        try
        {
            // A missing clipboard is turned into an exception so it ends in the same red failure
            // message as a failed copy.
            var clipboard = Clipboard ?? throw new InvalidOperationException();
            await clipboard.SetTextAsync(text);
            StatusText.Foreground = Avalonia.Media.Brushes.SeaGreen;
            StatusText.Text = $"Ruta copiada. Pégala en {_installation?.ProductName ?? "el antivirus"}.";
        }
        catch
        {
            StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
            StatusText.Text = "No se pudo copiar. Selecciona la ruta y cópiala con Ctrl+C.";
        }
    }

    private void Open_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // With a null installation nothing happens and no status is shown.
            _installation?.OpenUserInterface();
        }
        catch
        {
            StatusText.Foreground = Avalonia.Media.Brushes.Firebrick;
            StatusText.Text = $"No se pudo abrir {_installation?.ProductName}. Ábrelo desde el ícono junto al reloj.";
        }
    }

    private void Close_OnClick(object? sender, RoutedEventArgs e) => Close();
}
