using System;
using Avalonia.Controls;
using Avalonia.Input;
using pelvelia.ViewModels;

namespace pelvelia.Views;

public partial class RemoteSupportDialog : Window
{
    public RemoteSupportDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enfoca el campo del token al abrir.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        TokenTextBox.Focus(NavigationMethod.Unspecified);

        // El ViewModel pide cerrar la ventana.
        if (DataContext is RemoteSupportViewModel vm)
        {
            // Subscribes only if DataContext is already a RemoteSupportViewModel when the window
            // opens; a view model assigned later never gets this close handler.
            vm.RequestClose += () => Close();
        }
    }
}
