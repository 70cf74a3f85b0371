/*
 * Backs a dialog with two modes: migrating an implementation to managed PostgreSQL from one of
 * three sources, or saving an external PostgreSQL connection by hand. The Select commands set
 * Source and IsManualConfiguration, and their change notifications refresh the derived flags and
 * texts the view binds to. Confirm validates the inputs of the active mode, builds a
 * MigrationDialogResult and raises RequestClose. Result stays null on Cancel or on failed
 * validation.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using pelvelia.Infrastructure;
using pelvelia.Models;

namespace pelvelia.ViewModels;

internal partial class MigrationViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemSelected), nameof(IsFileSelected), nameof(IsServerSelected), nameof(HasSqlFile), nameof(SourceLabel))]
    private MigrationSource _source;

    /// <summary>
    /// Manual mode hides the migration options and swaps the button and heading texts, so every
    /// derived property that reads this flag is notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemSelected), nameof(IsFileSelected), nameof(IsServerSelected), nameof(HasSqlFile), nameof(ShowMigrationOptions), nameof(ConfirmButtonText), nameof(DialogHeading), nameof(DialogTitle), nameof(DialogSubtitle))]
    private bool _isManualConfiguration;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSqlFile))]
    private string? _sqlFile;

    public MigrationViewModel(Implementation implementation)
    {
        ImplementationName = implementation.Name;
        // A DatabaseMode left at its default value disables migration and forces manual mode, and
        // an external PostgreSQL mode forces manual mode as well.
        CanMigrate = implementation.DatabaseMode != default;
        IsManualConfiguration = !CanMigrate || implementation.DatabaseMode == DatabaseMode.ExternalPostgres;
        // Prefills the connection fields when the existing configuration can be read; otherwise
        // they keep their initial values, such as port 5432.
        if (LegacyDatabaseConfiguration.TryRead(implementation, out var profile, out _))
        {
            Host = profile.Host;
            Port = profile.Port.ToString();
            Database = profile.Database;
            User = profile.User;
            Password = profile.Password;
            Branch = profile.Branch.ToString();
        }
    }

    public string ImplementationName { get; }
    public bool CanMigrate { get; }
    public bool ShowMigrationOptions => CanMigrate && !IsManualConfiguration;
    public string ConfirmButtonText => IsManualConfiguration ? "Guardar conexión" : "Iniciar migración";
    public string DialogHeading => ShowMigrationOptions ? "Migrar a PostgreSQL administrado" : "Configurar conexión PostgreSQL";
    public string DialogTitle => ShowMigrationOptions ? "Migrar implementación" : "Configurar implementación";
    public string DialogSubtitle => ShowMigrationOptions ?
        "La aplicación debe estar cerrada y sin transacciones pendientes." :
        "Cierre la aplicación antes de cambiar su conexión.";
    /// <summary>
    /// All three selection flags are false in manual mode, so no source appears chosen while the
    /// connection form is shown.
    /// </summary>
    public bool IsSystemSelected => !IsManualConfiguration && Source == MigrationSource.SystemPostgres;
    public bool IsFileSelected => !IsManualConfiguration && Source == MigrationSource.SqlFile;
    public bool IsServerSelected => !IsManualConfiguration && Source == MigrationSource.ServerSnapshot;
    public string SourceLabel => Source switch
    {
        MigrationSource.SqlFile => "Archivo .sql",
        MigrationSource.ServerSnapshot => "Copia desde el servidor",
        _ => "Base PostgreSQL instalada"
    };
    public bool HasSqlFile => IsFileSelected && !string.IsNullOrWhiteSpace(SqlFile);
    public Action? RequestFile { get; set; }
    public Action? RequestClose { get; set; }
    public MigrationDialogResult? Result { get; private set; }
    [ObservableProperty]
    private string _confirmation = "";
    [ObservableProperty]
    private string _validationMessage = "";
    [ObservableProperty]
    private string _host = "";
    [ObservableProperty]
    private string _port = "5432";
    [ObservableProperty]
    private string _database = "";
    [ObservableProperty]
    private string _user = "";
    [ObservableProperty]
    private string _password = "";
    [ObservableProperty]
    private string _branch = "";

    [RelayCommand]
    private void SelectSystem()
    {
        IsManualConfiguration = false;
        Source = MigrationSource.SystemPostgres;
    }

    [RelayCommand]
    private void SelectFile()
    {
        IsManualConfiguration = false;
        Source = MigrationSource.SqlFile;
        // Choosing the file is left to whatever RequestFile the view assigned. Source is already
        // SqlFile even if no file gets picked, which Confirm then rejects.
        RequestFile?.Invoke();
    }

    [RelayCommand]
    private void SelectServer()
    {
        IsManualConfiguration = false;
        Source = MigrationSource.ServerSnapshot;
    }

    [RelayCommand]
    private void SelectManual() => IsManualConfiguration = true;

    [RelayCommand]
    private void Confirm()
    {
        if (IsManualConfiguration)
        {
            // The port is parsed first so that port is assigned for the range check. For example,
            // "70000" parses but fails the 1 to 65535 range, and the branch must parse to at least
            // 1.
            var validPort = int.TryParse(Port, out var port);
            if (string.IsNullOrWhiteSpace(Host) || string.IsNullOrWhiteSpace(Database) || string.IsNullOrWhiteSpace(User) ||
                string.IsNullOrWhiteSpace(Password) || !validPort || port is < 1 or > 65535 ||
                !int.TryParse(Branch, out var branch) || branch < 1)
            {
                ValidationMessage = "Complete host, puerto, base, usuario, contraseña y una sucursal válida.";
                return;
            }

            // Text fields are trimmed except the password, which is kept exactly as typed. Source
            // and SqlFile are carried along unchanged.
            Result = new MigrationDialogResult(
                Source,
                SqlFile,
                Confirmation,
                new ManualPostgresConnection(Host.Trim(), port, Database.Trim(), User.Trim(), Password, branch));
            RequestClose?.Invoke();
            return;
        }

        // The trimmed confirmation must match the name by case-sensitive ordinal comparison, so
        // "demo" fails against "Demo". The untrimmed text is what goes into the result.
        if (!string.Equals(Confirmation.Trim(), ImplementationName, StringComparison.Ordinal))
        {
            ValidationMessage = $"Escriba exactamente {ImplementationName} para continuar.";
            return;
        }

        if (Source == MigrationSource.SqlFile && string.IsNullOrWhiteSpace(SqlFile))
        {
            ValidationMessage = "Seleccione el archivo SQL.";
            return;
        }

        // ManualConnection is null on this path and is set only on the manual path.
        Result = new MigrationDialogResult(Source, SqlFile, Confirmation, null);
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();
}
