/*
 * Window that shows an item name and records in IsConfirmed which handler closed it, so callers
 * read the result after closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace pelvelia.Views;

public partial class ConfirmationDialog : Window
{
    /// <summary>
    /// Stays false if the window closes without either click handler running.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    public ConfirmationDialog()
    {
        InitializeComponent();
    }

    public ConfirmationDialog(string itemName) : this()
    {
        var itemNameText = this.FindControl<TextBlock>("ItemNameText");
        // FindControl returns null when the loaded markup has no control with that name, and the
        // name is then not shown.
        if (itemNameText != null)
        {
            itemNameText.Text = itemName;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }
}
