using Avalonia.Controls;
using Avalonia.Interactivity;

namespace pelvelia.Views;

/// <summary>
/// Diálogo de error genérico para mostrar fallos durante la migración.
/// </summary>
public partial class ErrorDialog : Window
{
    public ErrorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named text controls exist before the three
    /// texts are assigned.
    /// </summary>
    public ErrorDialog(string title, string message, string details)
        : this()
    {
        ErrorTitle.Text = title;
        ErrorMessage.Text = message;
        ErrorDetails.Text = details;
    }

    /// <summary>
    /// Wired from the markup's Click; the button's IsCancel also lets Escape close.
    /// </summary>
    private void Close_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
