/*
 * Declares database mode, application type and migration source choices.
 */
namespace pelvelia.Models;

public enum DatabaseMode
{
    ManagedPostgres,
    SystemPostgres,
    ExternalPostgres,
    NoDatabase,
    // Legacy names that map to NoDatabase.
    None = NoDatabase,
    /// <summary>
    /// These aliases share NoDatabase's value, so ToString may return any of these names.
    /// </summary>
    NoDb = NoDatabase,
    Online = NoDatabase,
}

public enum AppType
{
    MellatecErp,
    MellatecErpLegacy,
}

public enum MigrationSource
{
    SystemPostgres,
    SqlFile,
    ServerSnapshot,
}
