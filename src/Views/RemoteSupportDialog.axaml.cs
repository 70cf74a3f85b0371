using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using pelvelia.ViewModels;

namespace pelvelia.Views;

public partial class RemoteSupportDialog : Window
{
    /// <summary>
    /// Filled by InitializeComponent from the XAML element named TokenTextBox; null when the window
    /// has no name scope.
    /// </summary>
    internal TextBox? TokenTextBox;

    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        TokenTextBox = nameScope is not null ? (global::Avalonia.Controls.TextBox?)nameScope.Find("TokenTextBox") : null;
    }
}
