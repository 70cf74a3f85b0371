using System;
using Avalonia.Controls;
using pelvelia.ViewModels;

namespace pelvelia.Views;

public partial class PcApprovalDialog : Window
{
    public PcApprovalDialog()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // DataContext must be set before the window opens; otherwise no close handler or polling
        // is wired.
        if (DataContext is not PcApprovalViewModel viewModel)
        {
            return;
        }

        // Cerrar el diálogo cuando el ViewModel lo pida
        viewModel.RequestClose += () => Close();

        // Detener el polling al cerrar la ventana, por cualquier vía
        Closed += (_, _) => viewModel.StopPolling();

        // Foco en el campo de código
        if (!viewModel.IsRevoked)
        {
            CodeTextBox.Focus();
        }

        // Not awaited, so OnOpened returns at once while polling runs.
        viewModel.StartPollingAsync();
    }
}
