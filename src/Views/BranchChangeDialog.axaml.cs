/*
 * Once the dialog opens, its view model is wired up so that it can close the window, and entering
 * the code step moves keyboard focus to the code text box.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using pelvelia.ViewModels;

namespace pelvelia.Views;

public partial class BranchChangeDialog : Window
{
    public BranchChangeDialog()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Handlers attach only if this view model is the DataContext when the window opens, so a
        // DataContext set later gets no handlers.
        if (DataContext is not BranchChangeViewModel viewModel)
        {
            return;
        }

        viewModel.RequestClose += () => Close();
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(BranchChangeViewModel.IsCodeStep) && viewModel.IsCodeStep)
            {
                CodeTextBox.Focus();
            }
        };
    }
}
