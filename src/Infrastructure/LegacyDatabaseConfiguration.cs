using pelvelia.Models;
using pelvelia.ViewModels;

namespace pelvelia.Infrastructure;

/// <summary>
/// The PostgreSQL connection and branch stored in the implementation's config.json.
/// </summary>
internal static class LegacyDatabaseConfiguration
{
    private const string HostKey = "postgres.host";
    private const string PortKey = "postgres.port";
    private const string DatabaseKey = "postgres.database";
    private const string UserKey = "postgres.user";
    private const string PasswordKey = "postgres.password";
    private const string BranchKey = "branch";

    public static bool TryRead(Implementation implementation, out ManualPostgresConnection profile, out string error)
    {
        // Set only to satisfy the out rule; callers may use profile only when TryRead returns
        // true.
        profile = null!;
        // Checked first so that a missing file gets its own message instead of "Falta
        // postgres.host".
        if (!File.Exists(BranchChangeService.ConfigPath(implementation)))
        {
            error = "La implementación no tiene config.json.";
            return false;
        }

        var values = new Dictionary<string, string>();
        // Keys are read in this order, and only the first missing one is reported. An empty value
        // passes this check and fails later only if it is the port or the branch.
        foreach (var key in new[] { HostKey, PortKey, DatabaseKey, UserKey, PasswordKey, BranchKey })
        {
            var value = BranchChangeService.ReadConfigValue(implementation, key);
            if (value is null)
            {
                error = $"Falta {key} en config.json.";
                return false;
            }
            values[key] = value;
        }

        // int.TryParse accepts surrounding whitespace and a leading sign, so a branch of "-1" is
        // accepted.
        if (!int.TryParse(values[PortKey], out var port) || !int.TryParse(values[BranchKey], out var branch))
        {
            error = $"{PortKey} y {BranchKey} deben ser números.";
            return false;
        }

        profile = new ManualPostgresConnection(values[HostKey], port, values[DatabaseKey], values[UserKey], values[PasswordKey], branch);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Writes the six keys; a missing config.json, an IO or a JSON error throws and leaves the file as it was.
    /// </summary>
    public static void Save(Implementation implementation, ManualPostgresConnection connection) =>
        BranchChangeService.WriteConfigValues(implementation,
            (HostKey, connection.Host),
            (PortKey, connection.Port.ToString()),
            (DatabaseKey, connection.Database),
            (UserKey, connection.User),
            (PasswordKey, connection.Password),
            (BranchKey, connection.Branch.ToString()));
}
