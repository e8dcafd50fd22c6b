/*
 * Check application start: an empty window shows the start page with four numbered tabs, a project
 * path from the command line opens that project instead, and an unhandled error is appended to the
 * crash log under the test data home.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;

namespace ValmeLix.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnTheStartPageWithFourTabs()
    {
        var window = new MainWindow(); window.Show(); TestApp.Pump();
        Assert.Contains("NUOVO PROGETTO", TestApp.Texts(window));
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First().Items.OfType<TabItem>()
            .Select(t => TestApp.Texts((Avalonia.Visual)t.Header!).First()[..2]);
        Assert.Equal(new[] { "01", "02", "03", "04" }, tabs);
        window.Close();
    }

    [AvaloniaFact]
    public void AProjectPathOpensThatProject()
    {
        var path = Sample.Save(Sample.Project());
        // FromArguments turns the command-line list into the path the window opens.
        var window = TestApp.Open(ProjectFiles.FromArguments([path]));
        Assert.Contains("Prova", TestApp.Texts(window));
        Assert.DoesNotContain("NUOVO PROGETTO", TestApp.Texts(window));
        window.Close();
    }

    [Fact]
    public void AnUnhandledErrorIsAppendedToCrashLog()
    {
        TestApp.BuildAvaloniaApp();
        Program.LogCrash("UnhandledException", new InvalidOperationException("prova crash"));
        Assert.Contains("prova crash", File.ReadAllText(Path.Combine(TestApp.DataHome, "ValmeLix", "crash.log")));
    }
}
