using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static System.Environment;
using static System.StringComparer;

namespace pelvelia.Infrastructure;

/// <summary>
/// Detecta Avast o AVG instalado en esta PC y la interfaz con la que el usuario
/// administra su antivirus, para guiarlo a agregar una excepción sobre
/// <see cref="ExclusionPath"/>.
/// </summary>
/// <param name="ProductName">"Avast" o "AVG" según el directorio de instalación que se encontró.</param>
/// <param name="UserInterfacePath">Ejecutable de la interfaz del usuario (AvastUI.exe o AVGUI.exe), o null si solo se encontró el directorio.</param>
public sealed record AvastInstallation(string ProductName, string? UserInterfacePath)
{
    /// <summary>
    /// Shared with the launcher's own install folder; ExclusionPath and BinDirectory are derived
    /// from it.
    /// </summary>
    private static readonly string MellaTecDirectory = Path.Combine(GetFolderPath(SpecialFolder.UserProfile), ".mellatec");
    private static readonly string AcknowledgedMarker = Path.Combine(MellaTecDirectory, "avast-guide.acknowledged");

    /// <summary>
    /// Excepción que debe agregarse: la carpeta completa, con "*" final.
    /// El texto va al portapapeles para pegarlo tal cual en el campo de ruta del diálogo.
    /// </summary>
    public static string ExclusionPath => Path.Combine(MellaTecDirectory, "*");

    /// <summary>
    /// Carpeta de los ejecutables del launcher.
    /// </summary>
    public static string BinDirectory => Path.Combine(MellaTecDirectory, "bin");

    /// <summary>
    /// Busca la carpeta de instalación de Avast o AVG y su interfaz. Null si
    /// ninguno de los dos antivirus está instalado o si no es Windows.
    /// </summary>
    public static AvastInstallation? Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // On a 32-bit process both folders can resolve to the same path, and empty entries are
        // dropped; Distinct avoids scanning one root twice.
        var programFilesRoots = new[]
            {
                GetFolderPath(SpecialFolder.ProgramFiles),
                GetFolderPath(SpecialFolder.ProgramFilesX86)
            }
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(OrdinalIgnoreCase)
            .ToList();

        // Avast is tried before AVG, so with both installed only Avast is reported.
        var candidates = new (string SoftwareDirectory, string ProductName, string UserInterfaceFileName)[]
        {
            ("Avast Software", "Avast", "AvastUI.exe"),
            ("AVG", "AVG", "AVGUI.exe")
        };

        foreach (var (softwareDirectory, productName, userInterface) in candidates)
        {
            foreach (var root in programFilesRoots)
            {
                var productRoot = Path.Combine(root, softwareDirectory);
                if (!Directory.Exists(productRoot))
                {
                    continue;
                }

                string? userInterfacePath = null;
                try
                {
                    // Takes the first version subfolder holding the UI executable; enumeration
                    // order is not sorted, so with several matches any one may win.
                    userInterfacePath = Directory.EnumerateDirectories(productRoot)
                        .Select(directory => Path.Combine(directory, userInterface))
                        .FirstOrDefault(File.Exists);
                }
                catch
                {
                    // Directorio presente pero sin permiso de lectura: igual se
                    // reporta como instalado, aunque sin poder abrir la interfaz.
                }

                // An empty product folder is treated as leftover of an uninstall and not reported;
                // this enumeration is outside the try, so an access error here propagates.
                if (userInterfacePath != null
                    || Directory.EnumerateFileSystemEntries(productRoot).Any())
                {
                    return new AvastInstallation(productName, userInterfacePath);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The guide shows on first run and again whenever the desktop shortcut was removed, even after
    /// it was acknowledged.
    /// </summary>
    public static bool ShouldShowAutomatically()
        => !File.Exists(AcknowledgedMarker) || File.Exists(DesktopShortcut.RemovedFlag);

    /// <summary>
    /// Deja la marca de que el guía ya se mostró.
    /// </summary>
    public static void MarkShown()
    {
        try
        {
            Directory.CreateDirectory(MellaTecDirectory);
            // Only the existence of the marker matters; the timestamp is informational.
            File.WriteAllText(AcknowledgedMarker, DateTimeOffset.Now.ToString("O"));
            // Al marcar el guía como visto se descarta también la marca de
            // acceso directo eliminado.
            File.Delete(DesktopShortcut.RemovedFlag);
        }
        catch
        {
            // Marca decorativa: si no se puede escribir, el cuadro solo vuelve a asomar.
        }
    }

    /// <summary>
    /// Does nothing when only the directory was found.
    /// </summary>
    public void OpenUserInterface()
    {
        if (UserInterfacePath == null)
        {
            return;
        }

        // UseShellExecute para que Windows abra la interfaz como una aplicación propia.
        Process.Start(new ProcessStartInfo(UserInterfacePath) { UseShellExecute = true });
    }
}
