/*
 * Checks when the antivirus exclusion guide appears by itself and what its dialog shows. The first
 * test works through AvastInstallation on two marker files, the acknowledgement file and
 * DesktopShortcut.RemovedFlag. The second test builds AvastGuideDialog in a headless Avalonia
 * session and reads its named controls.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using pelvelia.Infrastructure;
using pelvelia.Views;
using Xunit;

namespace pelvelia.Tests;

public class AvastGuideTests
{
    [Fact]
    public void GuideShowsUntilMarkedAndAgainOnceTheShortcutWasRemoved()
    {
        Directory.CreateDirectory(TestSetup.MellaTec);
        // Deleting the acknowledgement file makes the test start from a never-shown state,
        // whatever earlier runs left behind.
        File.Delete(Path.Combine(TestSetup.MellaTec, "avast-guide.acknowledged"));
        Assert.True(AvastInstallation.ShouldShowAutomatically());
        AvastInstallation.MarkShown();
        Assert.False(AvastInstallation.ShouldShowAutomatically());

        // The removed-shortcut flag brings the guide back even after it was acknowledged, and
        // MarkShown deletes that flag, as the next asserts show.
        File.WriteAllText(DesktopShortcut.RemovedFlag, "");
        Assert.True(AvastInstallation.ShouldShowAutomatically());
        AvastInstallation.MarkShown();
        Assert.False(File.Exists(DesktopShortcut.RemovedFlag));
        // No installation is detected in the test environment.
        Assert.Null(AvastInstallation.Detect());
    }

    [Fact]
    public async Task DialogNamesTheProductAndBothPaths()
    {
        // Dialogs need the Avalonia dispatcher, so every construction and control lookup runs
        // inside session.Dispatch.
        using var session = HeadlessUnitTestSession.StartNew(typeof(App));
        await session.Dispatch(() =>
        {
            var dialog = new AvastGuideDialog(new AvastInstallation("AVG", null), shortcutRemoved: true);
            string Text(string name) => dialog.FindControl<TextBlock>(name)!.Text!;
            Assert.Equal("Excepciones de AVG", Text("TitleText"));
            Assert.Contains("probablemente por AVG", Text("RemovedText"));
            Assert.True(dialog.FindControl<Border>("RemovedNotice")!.IsVisible);
            Assert.Equal(AvastInstallation.ExclusionPath, dialog.FindControl<TextBox>("ExclusionPathText")!.Text);
            Assert.Equal(AvastInstallation.BinDirectory, dialog.FindControl<TextBox>("ApplicationsPathText")!.Text);
            // With a null executable path the open button is hidden. The next dialog passes a path
            // and the button is shown with the product name.
            Assert.False(dialog.FindControl<Button>("OpenButton")!.IsVisible);

            var avast = new AvastGuideDialog(new AvastInstallation("Avast", "/opt/AvastUI.exe"), shortcutRemoved: false);
            Assert.Equal("Abrir Avast", avast.FindControl<Button>("OpenButton")!.Content);
            Assert.True(avast.FindControl<Button>("OpenButton")!.IsVisible);
            Assert.False(avast.FindControl<Border>("RemovedNotice")!.IsVisible);
        }, CancellationToken.None);
    }
}
