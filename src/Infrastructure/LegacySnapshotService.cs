using System.Text.RegularExpressions;
using pelvelia.Models;

namespace pelvelia.Infrastructure;

/// <summary>
/// The local PostgreSQL database of the synchronised system, one per branch.
/// </summary>
internal static class LegacySnapshotService
{
    private const string DatabaseKey = "postgres.database";

    public static bool TryGetLocalDatabase(Implementation implementation, out int branchId, out string database)
    {
        database = BranchChangeService.ReadConfigValue(implementation, DatabaseKey) ?? string.Empty;
        return int.TryParse(BranchChangeService.ReadConfigValue(implementation, "branch"), out branchId)
            && branchId > 0 && database.Length > 0;
    }

    /// <summary>
    /// Points config.json back at the database that the previous branch used; null when there is no config.json.
    /// </summary>
    public static Task<string?> ReuseBranchDatabaseAsync(Implementation implementation, int previousBranch)
    {
        if (!File.Exists(BranchChangeService.ConfigPath(implementation))) return Task.FromResult<string?>(null);
        var database = LocalDatabaseName(implementation, previousBranch);
        BranchChangeService.WriteConfigValues(implementation, (DatabaseKey, database));
        return Task.FromResult<string?>(database);
    }

    /// <summary>
    /// The rule: the implementation's name in lower case, every character other than a-z, 0-9 and _
    /// replaced by _, then _s and the branch id. "Casa Central", branch 3 → casa_central_s3.
    /// </summary>
    internal static string LocalDatabaseName(Implementation implementation, int branchId) =>
        Regex.Replace(implementation.Name.ToLowerInvariant(), "[^a-z0-9_]", "_") + "_s" + branchId;
}
