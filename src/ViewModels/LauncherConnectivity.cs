using System.Threading;

namespace pelvelia.ViewModels;

/// <summary>
/// Session-wide connectivity flag. Once marked offline, it stays offline
/// for the rest of the session.
/// </summary>
internal static class LauncherConnectivity
{
    /// <summary>
    /// This is an int rather than a bool so Interlocked can set it. 1 means offline, and nothing
    /// resets it.
    /// </summary>
    private static int _isOffline;

    public const string OfflineMessage = "Modo sin conexión — se usarán los archivos instalados.";

    public static bool IsOffline => Volatile.Read(ref _isOffline) == 1;

    public static void MarkOffline()
    {
        Interlocked.Exchange(ref _isOffline, 1);
    }
}
