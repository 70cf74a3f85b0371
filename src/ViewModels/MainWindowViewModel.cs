using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using pelvelia.Infrastructure;
using pelvelia.Models;

namespace pelvelia.ViewModels;

/// <summary>
/// The added implementations, persisted as JSON under ~/.mellatec and read back at start.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private static readonly string ListPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mellatec", "implementations.json");

    public ObservableCollection<Implementation> Implementations { get; }

    [ObservableProperty] private Implementation? _selectedImplementation;
    [ObservableProperty] private string _statusText = string.Empty;

    public MainWindowViewModel()
    {
        Implementations = new(File.Exists(ListPath)
            ? JsonSerializer.Deserialize<List<Implementation>>(File.ReadAllText(ListPath)) ?? []
            : []);
    }

    public void Add(Implementation implementation)
    {
        Implementations.Add(implementation);
        Save();
        SelectedImplementation = implementation;
    }

    public void Remove(Implementation implementation)
    {
        Implementations.Remove(implementation);
        Save();
    }

    /// <summary>
    /// Writes the connection into config.json, then marks the implementation as external PostgreSQL;
    /// a failure throws before anything changes in the list.
    /// </summary>
    internal void SaveConnection(Implementation implementation, ManualPostgresConnection connection)
    {
        LegacyDatabaseConfiguration.Save(implementation, connection);
        implementation.DatabaseMode = DatabaseMode.ExternalPostgres;
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ListPath)!);
        File.WriteAllText(ListPath, JsonSerializer.Serialize(Implementations));
    }
}
