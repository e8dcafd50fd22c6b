using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValmeLix;
using ValmeLix.Models;

[assembly: AvaloniaTestApplication(typeof(ValmeLix.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValmeLix.Tests;

/// <summary>Starts the program's App headless, with the data folder in a temporary place.</summary>
public static class TestApp
{
    public static readonly string DataHome = Directory.CreateTempSubdirectory("valmelix-data").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1,localhost");
        // Window tests don't look for updates at start; the update tests turn it on.
        new UpdatePreferences { Automatic = false }.Save();
        MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => Shown = menu);
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>The context menu opened last (the canvas opens its menus without keeping them).</summary>
    public static ContextMenu? Shown;

    /// <summary>Runs queued UI work, including what awaited handlers posted.</summary>
    public static void Pump(int rounds = 10)
    {
        for (int i = 0; i < rounds; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(25); }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Shows the main window and waits until the start project, if any, is loaded.</summary>
    public static MainWindow Open(string? path = null)
    {
        var window = new MainWindow { StartupProjectPath = path }; window.Show(); Pump();
        for (int i = 0; i < 200 && path != null && Field<string?>(window, "_filePath") == null; i++) Pump(1);
        return window;
    }

    /// <summary>Waits until the status bar starts with one of the texts: saving and opening a file end after an await.</summary>
    public static void UntilStatus(MainWindow window, params string[] starts)
    {
        for (int i = 0; i < 200 && !starts.Any(Status(window).StartsWith); i++) Pump(1);
    }

    public static T Find<T>(Visual root, string name) where T : Visual
        => root.GetVisualDescendants().OfType<T>().First(c => (c as Avalonia.Controls.Control)?.Name == name);

    public static void Click(Visual root, string content)
    {
        var button = root.GetVisualDescendants().OfType<Button>().First(b => b.Name == content || b.Content as string == content);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump();
    }

    /// <summary>Clicks a menu command by the start of its header, as the menu does.</summary>
    public static void Menu(Window window, string header)
    {
        var item = window.GetLogicalDescendants().OfType<MenuItem>().First(m => (m.Header as string)?.StartsWith(header) == true);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); Pump();
    }

    /// <summary>The window's private field, for state the UI does not show.</summary>
    public static T Field<T>(MainWindow window, string name)
        => (T)typeof(MainWindow).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;

    public static string Status(MainWindow window) => Field<TextBlock>(window, "_status").Text ?? "";

    public static IEnumerable<string> Texts(Visual root)
        => root.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text ?? "");
}

/// <summary>
/// A small harness: connectors A and B joined through junction J, connector C on a branch, and
/// splice S. W001 runs A1→B1, W002 A2→S and W003 S→C1.
/// </summary>
public static class Sample
{
    public static HarnessProject Project()
    {
        var p = new HarnessProject { Name = "Prova", ProjectCode = "PR-1", WorkingAllowanceMm = 100 };
        HarnessNode Add(string name, NodeKind kind, int pins, double x) { var n = new HarnessNode { Name = name, Kind = kind, PinCount = pins, X = x, Y = 200, ConnectorPart = kind == NodeKind.Connector ? "P-" + name : "" }; p.Nodes.Add(n); return n; }
        var a = Add("A", NodeKind.Connector, 2, 100); var j = Add("J1", NodeKind.Junction, 0, 300);
        var b = Add("B", NodeKind.Connector, 2, 500); var c = Add("C", NodeKind.Connector, 2, 300); c.Y = 400;
        Add("S", NodeKind.Splice, 0, 200);
        p.Segments.Add(new HarnessSegment { Id = "AJ", FromId = a.Id, ToId = j.Id, LengthMm = 100 });
        p.Segments.Add(new HarnessSegment { Id = "JB", FromId = j.Id, ToId = b.Id, LengthMm = 200 });
        p.Segments.Add(new HarnessSegment { Id = "JC", FromId = j.Id, ToId = c.Id, LengthMm = 300 });
        p.Wires.Add(new HarnessWire { Id = "W001", FromConnector = "A", FromPin = 1, ToConnector = "B", ToPin = 1, Color = "Rosso", ExtraLengthMm = 150 });
        p.Wires.Add(new HarnessWire { Id = "W002", FromConnector = "A", FromPin = 2, ToConnector = "S", ToPin = 0, Color = "Nero", SpliceDistanceMm = 120, ExtraLengthMm = 100 });
        p.Wires.Add(new HarnessWire { Id = "W003", FromConnector = "S", FromPin = 0, ToConnector = "C", ToPin = 1, Color = "Nero", SpliceDistanceMm = 80, ExtraLengthMm = 100 });
        return p;
    }

    public static string Save(HarnessProject project)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("valmelix-project").FullName, "prova.fcmh");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(project));
        return path;
    }
}
