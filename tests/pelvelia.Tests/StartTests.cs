/*
 * Checks what survives a restart, with each new MainWindowViewModel acting as one: entries saved
 * by Add and Remove, a saved list holding legacy database mode names, and a quick exit of the
 * RustDesk agent entry point when no device state is stored.
 */
using System.Diagnostics;
using pelvelia.Infrastructure;
using pelvelia.Models;
using pelvelia.ViewModels;
using Xunit;

namespace pelvelia.Tests;

public class StartTests
{
    [Fact]
    public void AddedImplementationIsListedAfterRestartAndDeleteRemovesIt()
    {
        var implementation = TestSetup.NewImplementation("Lista");
        implementation.DatabaseMode = DatabaseMode.SystemPostgres;
        implementation.IsReady = true;
        new MainWindowViewModel().Add(implementation);

        var restarted = new MainWindowViewModel();
        var listed = Assert.Single(restarted.Implementations, item => item.Name == implementation.Name);
        Assert.Equal(DatabaseMode.SystemPostgres, listed.DatabaseMode);
        Assert.Equal("Sincronizado", listed.SourceLabel);
        // IsReady was set true before Add but must read false after reload, so readiness is not
        // carried across a restart.
        Assert.False(listed.IsReady);

        restarted.Remove(listed);
        Assert.DoesNotContain(new MainWindowViewModel().Implementations, item => item.Name == implementation.Name);
    }

    [Fact]
    public void SavedListWithLegacyDatabaseModeNamesLoadsAsNoDatabase()
    {
        Directory.CreateDirectory(TestSetup.MellaTec);
        var path = Path.Combine(TestSetup.MellaTec, "implementations.json");
        // Both Online and None must load as NoDatabase, while C's null mode must stay null.
        File.WriteAllText(path, """[{"Iname":"A","DatabaseMode":"Online"},{"Iname":"B","DatabaseMode":"None"},{"Iname":"C","DatabaseMode":null}]""");
        try
        {
            var modes = new MainWindowViewModel().Implementations.Select(item => item.DatabaseMode).ToArray();
            Assert.Equal(new DatabaseMode?[] { DatabaseMode.NoDatabase, DatabaseMode.NoDatabase, null }, modes);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AgentWithoutDeviceStateReturnsAtOnce()
    {
        // Any device state left by other tests is removed first, since the agent must find none.
        if (RustDeskDeviceStateStore.Load() is not null) RustDeskDeviceStateStore.Delete();
        var watch = Stopwatch.StartNew();
        Assert.Equal(0, Program.Main(["--rustdesk-agent"]));
        // Five seconds bounds a run that should return at once.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }
}
