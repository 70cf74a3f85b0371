/*
 * Immutable records carrying the migration dialog's outcome: the source, an optional SQL file, the
 * typed confirmation and, in manual mode, the PostgreSQL connection.
 */
using pelvelia.Models;

namespace pelvelia.ViewModels;

internal sealed record ManualPostgresConnection(string Host, int Port, string Database, string User, string Password, int Branch);

internal sealed record MigrationDialogResult(
    MigrationSource Source,
    string? SqlFile,
    string Confirmation,
    ManualPostgresConnection? ManualConnection = null);
