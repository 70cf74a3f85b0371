using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using pelvelia.ViewModels;
using pelvelia.Views;

namespace pelvelia;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null, and MainWindow needs an array because OnOpened passes it to
            // GetUpdaterProcessId.
            desktop.MainWindow = new MainWindow(desktop.Args ?? []) { DataContext = new MainWindowViewModel() };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
