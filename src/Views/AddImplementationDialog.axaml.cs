/*
 * Avalonia dialog code-behind that passes user input to an AddImplementationViewModel held in
 * DataContext. Ctrl+Shift+Enter toggles the environment selector, a chosen list result is handed
 * to the view model, and opening the window focuses the identifier box and closes the window when
 * the view model raises RequestClose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using pelvelia.Models;
using pelvelia.ViewModels;

namespace pelvelia.Views;

public partial class AddImplementationDialog : Window
{
    public AddImplementationDialog()
    {
        InitializeComponent();
        KeyDown += OnDialogKeyDown;
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        // The modifiers must match exactly, so Ctrl+Alt+Shift+Enter does not toggle.
        if (e.Key == Key.Enter && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            if (DataContext is AddImplementationViewModel vm)
            {
                vm.ToggleEnvironmentSelector();
                e.Handled = true;
            }
        }
    }

    private void ResultsList_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Deselection leaves AddedItems empty, so clearing the list never reaches SelectResult,
        // and only the first added item counts.
        if (e.AddedItems.Count > 0 &&
            e.AddedItems[0] is Implementation selection &&
            DataContext is AddImplementationViewModel vm)
        {
            vm.SelectResult(selection);
        }
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        IdentifierTextBox?.Focus();

        if (DataContext is AddImplementationViewModel vm)
        {
            // Wiring happens only when the window opens, so a DataContext assigned afterwards gets
            // no close handler.
            vm.RequestClose += () => Close();
        }
    }
}
