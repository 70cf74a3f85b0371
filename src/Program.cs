using Avalonia;
using pelvelia.Infrastructure;

namespace pelvelia;

internal static class Program
{
    /// <summary>
    /// --rustdesk-agent runs the remote-support agent to its end (the scheduled task starts the
    /// launcher so); anything else starts the window with the arguments.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--rustdesk-agent"))
        {
            RustDeskRemoteAgent.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
            return 0;
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
