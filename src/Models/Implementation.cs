/*
 * Holds one installation's settings as an observable model that the UI can bind to, serialized to
 * JSON. Fields marked JsonIgnore, including every computed display property, are left out of the
 * JSON. The computed properties derive from Environment or AppType when read. A change to
 * Environment also raises change notifications for IsDemo and EnvironmentLabel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace pelvelia.Models;

public partial class Implementation : ObservableObject
{
    /// <summary>
    /// Name only mirrors Iname, so the JSON stores the value once, under the iname field.
    /// </summary>
    [JsonIgnore]
    public string Name => Iname;

    [ObservableProperty]
    private string _iname = string.Empty;

    [ObservableProperty]
    private string _ienterprisename = string.Empty;

    [ObservableProperty]
    private string _icity = string.Empty;

    [ObservableProperty]
    private AppType _appType = AppType.MellatecErp;

    /// <summary>
    /// Only the exact string "DEV" makes IsDemo true, so "dev" or "PROD" both give an empty
    /// EnvironmentLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDemo))]
    [NotifyPropertyChangedFor(nameof(EnvironmentLabel))]
    private string _environment = "PROD";

    /// <summary>
    /// Null when no database mode is set. Read as a string, so the legacy names None, NoDb and Online
    /// load as NoDatabase.
    /// </summary>
    [ObservableProperty]
    [property: JsonConverter(typeof(JsonStringEnumConverter<DatabaseMode>))]
    private DatabaseMode? _databaseMode;

    /// <summary>
    /// IsReady is runtime state and is not written to JSON, so it is false after every load.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _isReady;

    [JsonIgnore]
    public bool IsDemo => Environment == "DEV";

    [JsonIgnore]
    public string EnvironmentLabel => IsDemo ? "DEMO" : string.Empty;

    /// <summary>
    /// Every AppType other than MellatecErpLegacy gets the real-time labels and colours.
    /// </summary>
    [JsonIgnore]
    public bool IsLegacy => AppType == AppType.MellatecErpLegacy;

    /// <summary>
    /// For example, AppType MellatecErpLegacy gives "Sincronizado" and any other value gives
    /// "Tiempo Real".
    /// </summary>
    [JsonIgnore]
    public string SourceLabel => IsLegacy ? "Sincronizado" : "Tiempo Real";

    [JsonIgnore]
    public string SourceDescription => IsLegacy
        ? "Java 8 · PostgreSQL local"
        : "Java 21 · Tiempo real";

    [JsonIgnore]
    public string AccentColor => IsLegacy ? "#D97706" : "#168AAD";

    [JsonIgnore]
    public string BadgeBackground => IsLegacy ? "#FFF3E0" : "#E8F4F8";

    /// <summary>
    /// Gives System.Text.Json a public parameterless constructor, leaving empty strings,
    /// MellatecErp, PROD and a null DatabaseMode.
    /// </summary>
    public Implementation() { }

    public Implementation(string iname, string ienterprisename, string icity, AppType appType, string environment)
    {
        // Assigning through the generated properties raises a change notification for each value;
        // DatabaseMode stays null.
        Iname = iname;
        Ienterprisename = ienterprisename;
        Icity = icity;
        AppType = appType;
        Environment = environment;
    }
}
