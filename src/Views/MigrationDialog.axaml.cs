/*
 * Wires a MigrationViewModel to this window when it opens, giving it delegates to close the dialog
 * and to pick one .sql backup file.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using pelvelia.ViewModels;
using System.Linq;

namespace pelvelia.Views;

public partial class MigrationDialog : Window
{
    public MigrationDialog()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Delegates are assigned only if DataContext is already a MigrationViewModel when the
        // window opens.
        if (DataContext is MigrationViewModel vm)
        {
            vm.RequestClose = Close;
            vm.RequestFile = async () =>
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Seleccione el respaldo SQL",
                    AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType("Respaldo PostgreSQL") { Patterns = ["*.sql"] }]
                });
                // A cancelled picker or a file without a local path leaves SqlFile null.
                vm.SqlFile = files.FirstOrDefault()?.TryGetLocalPath();
            };
        }
    }
}
