/*
 * Drives the headless main window through the pin sheet, materials, print composer and wiring
 * exports, then reads the screen, the CSV files and the PDF that come out. Open saves a variant of
 * the sample project, starts MainWindow on that file with its storage provider swapped for Picker,
 * waits until the project name shows and selects a tab. Every export goes through Export: it sets
 * the static Picker.Next, triggers the command and runs the dispatcher until the chosen file has
 * content. Until is the common wait. It pumps the UI loop with its timers in short slices and
 * fails the test if the condition never holds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Reflection;
using ValmeLix.Models;
using UglyToad.PdfPig;

namespace ValmeLix.Tests;

/// <summary>Tab 03 and 04, their CSV exports, the PDF composer and its preset buttons, the wiring CSV.</summary>
public class DocumentJobTests
{
    /// <summary>Sample plus pin functions on A, a terminal T1, a cut that rounds up (W001: 455 → 460 mm)
    /// and a splice named in another case ("s").</summary>
    static HarnessProject Project()
    {
        var p = Sample.Project();
        var a = p.Nodes.First(n => n.Name == "A");
        a.Pins.Add(new ConnectorPin { Number = 1, Function = "CAN_H", Awg = "20" });
        a.Pins.Add(new ConnectorPin { Number = 2, Function = "GND" });
        p.Nodes.Add(new HarnessNode { Name = "T1", Kind = NodeKind.Terminal, X = 600, Y = 300, HardwareSpec = "Capocorda M6" });
        // The sample's W001 route is 300 mm (AJ + JB; the route test in the layout file resolves
        // it to 300), so 155 mm of reserve gives the 455 mm that the wiring CSV prints.
        p.Wires[0].ExtraLengthMm = 155;
        // Lower-case on purpose: the sheet has to match this end to the splice node whatever the
        // case of its name.
        p.Wires[1].ToConnector = "s";
        return p;
    }

    /// <summary>
    /// The change runs before Sample.Save, so the variant is already on disk when the window loads
    /// it.
    /// </summary>
    static MainWindow Open(int tab, Action<HarnessProject>? change = null)
    {
        var project = Project(); change?.Invoke(project);
        // Reflection writes a private field; if that field were not found, the null-forgiving call
        // would throw and the test would fail at startup.
        var window = new MainWindow { StartupProjectPath = Sample.Save(project) };
        // The window's pickers are the stand-in below (TopLevel keeps its provider in this field).
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, DispatchProxy.Create<IStorageProvider, Picker>());
        // The project file opens asynchronously, so the project name appearing anywhere in the
        // window is the signal that loading has finished.
        window.Show(); Until(() => TestApp.Texts(window).Contains("Prova"));
        // SelectedIndex counts from zero: Open(2) selects the tab that the class summary calls 03.
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = tab; TestApp.Pump();
        return window;
    }

    /// <summary>A named control; the tab's folded options ("Opzioni scheda / distinta") are opened first.</summary>
    static T Get<T>(Visual root, string name) where T : Visual
    {
        // ToList takes a snapshot before any Expander is opened, because opening one adds content
        // to the visual tree. Pump runs after each one so the content exists before Find searches
        // for it.
        foreach (var fold in root.GetVisualDescendants().OfType<Expander>().Where(e => e.Name is "SheetOptions" or "MaterialOptions" && !e.IsExpanded).ToList()) { fold.IsExpanded = true; TestApp.Pump(); }
        return TestApp.Find<T>(root, name);
    }
    /// <summary>
    /// The click is raised as a routed event, with no pointer input. The pump then lets any work
    /// the handler queued on the dispatcher run.
    /// </summary>
    static void Click(Button button) { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); TestApp.Pump(); }
    static Button Named(Visual root, string name) => Get<Button>(root, name);
    /// <summary>
    /// Only buttons whose Content is a plain string can match; First throws when no button carries
    /// the text.
    /// </summary>
    static Button ButtonText(Visual root, string text) => root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);
    /// <summary>Runs the dispatcher, its timers too (the composer's preview waits on one), until done.</summary>
    static void Until(Func<bool> done)
    {
        // At most 250 slices of 20 ms, about five seconds. MainLoop runs until its token cancels,
        // so posted work and timers both get their turn, unlike a single pump.
        for (var i = 0; i < 250 && !done(); i++) { using var slice = new CancellationTokenSource(20); Dispatcher.UIThread.MainLoop(slice.Token); }
        Assert.True(done());
    }
    /// <summary>
    /// Last takes the most recently opened window of that type; the extra pump lets it finish its
    /// layout before the caller searches it.
    /// </summary>
    static T Owned<T>(Window window) where T : Window { Until(() => window.OwnedWindows.OfType<T>().Any()); var w = window.OwnedWindows.OfType<T>().Last(); TestApp.Pump(); return w; }

    /// <summary>The visible rows of a table: each cell carries its row as DataContext.</summary>
    static List<T> Rows<T>(Visual root, string table) => Get<Grid>(root, table).Children.Select(c => c.DataContext).OfType<T>().Distinct().ToList();
    /// <summary>
    /// Every text in the grid, headers included, so a value can be checked without knowing its
    /// column.
    /// </summary>
    static List<string> Cells(Visual root, string table) => TestApp.Texts(Get<Grid>(root, table)).ToList();

    /// <summary>Runs an export whose picker is answered with a fresh path; returns that path.</summary>
    static string Export(Action start, string name)
    {
        // Each export gets its own new temp folder, so a file left by an earlier run can't satisfy
        // the wait.
        var path = Path.Combine(Directory.CreateTempSubdirectory("valmelix-docs").FullName, name);
        // Picker creates an empty file as soon as it answers, so existence alone proves nothing;
        // the wait also needs Length > 0, which only the export's own write provides.
        Picker.Next = path; start(); Until(() => File.Exists(path) && new FileInfo(path).Length > 0); TestApp.Pump();
        return path;
    }

    [AvaloniaFact]
    public void SheetShowsTheChosenConnectorWithUnitsFiltersGroupsAndLegend()
    {
        // Tab index 2 opens on the first connector, A.
        var window = Open(2);
        var cells = Cells(window, "SheetTable");
        // No name loses its underscore to an access key (CAN_H shown as CANH).
        Assert.DoesNotContain(Get<Grid>(window, "SheetTable").GetVisualDescendants().OfType<Avalonia.Controls.Primitives.AccessText>(), t => t.AccessKey != '\0');
        // A: cut lengths rounded up to 10 mm, the splice "s" recognised by name, the branch row.
        Assert.Contains("CAN_H", cells); Assert.Contains("460", cells); Assert.Contains("220", cells); Assert.Contains("180", cells);
        // The splice row and the branch row come from W002/W003 reaching the node spelled "s" in
        // Project(), while the node itself is named "S".
        Assert.Contains("GIUNZIONE", cells); Assert.Contains("↳ s · W003", cells);
        // The row is found through the Border's DataContext. Its Background must be a solid brush,
        // or the cast throws.
        var canRow = Get<Grid>(window, "SheetTable").Children.OfType<Border>().First(b => (b.DataContext as HarnessSheetRow)?.Wire?.Id == "W001");
        Assert.Equal(Color.Parse("#DCE5FC"), ((ISolidColorBrush)canRow.Background!).Color);
        Assert.Contains("Reti dati", TestApp.Texts(window)); Assert.Contains("Masse", TestApp.Texts(window));

        // Index 0 switches to centimetres: W001's cut of 460 mm shows as 46 under a "Taglio cm"
        // header.
        Get<ComboBox>(window, "SheetUnits").SelectedIndex = 0; TestApp.Pump();
        Assert.Contains("Taglio cm", Cells(window, "SheetTable")); Assert.Contains("46", Cells(window, "SheetTable"));
        // The lower-case "w003" still finds W003, so the search ignores case.
        Get<TextBox>(window, "SheetSearch").Text = "w003"; TestApp.Pump();
        Assert.Equal(["W003"], Rows<HarnessSheetRow>(window, "SheetTable").Select(r => r.Wire.Id));
        // The search is cleared so that the connector and used-pin filters below start from every
        // row.
        Get<TextBox>(window, "SheetSearch").Text = ""; TestApp.Pump();

        // Index 1 is connector B. In this project only B's pin 1 carries a wire, so "only used"
        // leaves the single row [1].
        Get<ComboBox>(window, "SheetConnector").SelectedIndex = 1; TestApp.Pump();
        Assert.Contains("B", TestApp.Texts(window));
        Assert.Equal([1, 2], Rows<HarnessSheetRow>(window, "SheetTable").Select(r => r.Pin));
        Get<CheckBox>(window, "SheetOnlyUsed").IsChecked = true; TestApp.Pump();
        Assert.Equal([1], Rows<HarnessSheetRow>(window, "SheetTable").Select(r => r.Pin));
        window.Close();
    }

    [AvaloniaFact]
    public void SheetCsvHoldsTheVisibleRows()
    {
        var window = Open(2);
        // The search narrows A's rows to the GND pin before the export.
        Get<TextBox>(window, "SheetSearch").Text = "GND"; TestApp.Pump();
        var lines = File.ReadAllLines(Export(() => Click(Named(window, "SheetExport")), "scheda.csv"));
        // Only the filtered pin row is written, after the file's header lines; lines[1] is the
        // connector block and lines[3] the GND row.
        Assert.Equal(4, lines.Length);
        Assert.Equal("\"CONNETTORE\";\"A\";\"CODICE\";\"P-A\";\"VIE\";\"2\"", lines[1]);
        // Pin 2 of A: the wire goes to the splice "s", with a cut of 220 mm.
        Assert.StartsWith("\"2\";\"GND\";\"\";\"\";\"s\";\"220\";", lines[3]);
        Assert.Contains("\"W002\"", lines[3]);
        // Picker finds the path already there and writes nothing to it. The export's own write
        // then fails, and the window reports the error in its status line.
        Picker.Next = "/proc/version"; Click(Named(window, "SheetExport"));   // a place that can't be written
        Until(() => TestApp.Status(window).StartsWith("Errore esportazione: "));
        window.Close();
    }

    [AvaloniaFact]
    public void AllowanceChangesTheProjectReserveAndWhenTickedEveryWire()
    {
        var window = Open(2);
        // Opens the allowance dialog, sets the value and the single "every wire" checkbox, and
        // saves. The dialog is the window's only owned window.
        void Allowance(decimal mm, bool all)
        {
            Click(Named(window, "SheetAllowance"));
            var dialog = window.OwnedWindows.Single();
            Get<NumericUpDown>(dialog, "WorkingAllowance").Value = mm;
            dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = all;
            Click(Named(dialog, "SaveWorkingAllowance"));
        }
        // Unticked, the new project value leaves W001's own 155 mm reserve in place, so its cut
        // stays 460.
        Allowance(250, false);
        Assert.Contains("460", Cells(window, "SheetTable"));
        Click(Named(window, "SheetAllowance"));
        // Reopening the dialog shows 250, so the saved value was kept.
        Assert.Equal(250, Get<NumericUpDown>(window.OwnedWindows.Single(), "WorkingAllowance").Value);
        Click(Named(window.OwnedWindows.Single(), "CancelWorkingAllowance"));
        // Ticked, the value replaces every wire's reserve, W001's 155 mm included.
        Allowance(200, true);
        // W001 300 + 200, W002 120 + 200.
        Assert.Contains("500", Cells(window, "SheetTable")); Assert.Contains("320", Cells(window, "SheetTable"));
        window.Close();
    }

    [AvaloniaFact]
    public void EditPinoutOpensThePinoutOfTheChosenConnector()
    {
        var window = Open(2);
        // Index 2 is connector C, and the pinout editor opens on whichever connector is selected,
        // not on A.
        Get<ComboBox>(window, "SheetConnector").SelectedIndex = 2; TestApp.Pump();
        Click(Named(window, "SheetEditPinout"));
        var pinout = Owned<PinoutWindow>(window);
        Assert.EndsWith("PINOUT EDITOR - C", pinout.Title);
        pinout.Close(); window.Close();
    }

    [AvaloniaFact]
    public void MaterialsFilterAndShowWhereARowIsUsed()
    {
        var window = Open(3);
        // T1 appears as its kind followed by its HardwareSpec text.
        Assert.Contains("Terminale · Capocorda M6", Cells(window, "MaterialTable"));
        // The category filter is chosen by its display string.
        Get<ComboBox>(window, "MaterialCategory").SelectedItem = "Giunzioni e terminali"; TestApp.Pump();
        // Only the splice S and the terminal T1 fall in that category.
        Assert.Equal(["S", "T1"], Rows<HarnessMaterialRow>(window, "MaterialTable").Select(m => m.References));
        Get<TextBox>(window, "MaterialSearch").Text = "capocorda"; TestApp.Pump();
        // The lower-case "capocorda" matches "Capocorda M6", so this search also ignores case.
        var row = Assert.Single(Rows<HarnessMaterialRow>(window, "MaterialTable"));
        // Pressing the article opens the detail panel, which names the nodes that use the part.
        Click(Get<Button>(window, "MaterialArticle"));
        Assert.True(Get<Border>(window, "MaterialDetail").IsVisible);
        Assert.Contains("Usato in: T1", TestApp.Texts(Get<Border>(window, "MaterialDetail")));
        // Filters are reset so that "only missing" is judged alone; every row left must be
        // Missing, and P-A, which has a part code, is gone.
        Get<TextBox>(window, "MaterialSearch").Text = ""; Get<ComboBox>(window, "MaterialCategory").SelectedIndex = 0;
        Get<CheckBox>(window, "MaterialOnlyMissing").IsChecked = true; TestApp.Pump();
        Assert.All(Rows<HarnessMaterialRow>(window, "MaterialTable"), m => Assert.True(m.Missing));
        Assert.DoesNotContain("P-A", Cells(window, "MaterialTable"));
        window.Close();
    }

    [AvaloniaFact]
    public void MaterialCsvHoldsTheVisibleRows()
    {
        var window = Open(3);
        // With only "Spine" shown, the CSV must hold the project header, the column header and
        // exactly the three connector rows, in this order.
        Get<ComboBox>(window, "MaterialCategory").SelectedItem = "Spine"; TestApp.Pump();
        var lines = File.ReadAllLines(Export(() => Click(Named(window, "MaterialExport")), "distinta.csv"));
        Assert.Equal(["\"FC QUAMERIA\";\"Prova\";\"PR-1\";\"REV.00\"", "\"CATEGORIA\";\"CODICE\";\"DESCRIZIONE\";\"QUANTITA\";\"UNITA\";\"RIFERIMENTI\";\"STATO\";\"DETTAGLIO\"",
            "\"Spine\";\"P-A\";\"Connettore · 2 vie\";\"1\";\"pz\";\"A\";\"\";\"\"", "\"Spine\";\"P-B\";\"Connettore · 2 vie\";\"1\";\"pz\";\"B\";\"\";\"\"",
            "\"Spine\";\"P-C\";\"Connettore · 2 vie\";\"1\";\"pz\";\"C\";\"\";\"\""], lines);
        window.Close();
    }

    /// <summary>
    /// The preview is drawn after a dispatcher timer, so the composer counts as ready only once its
    /// status text starts with "Questa pagina".
    /// </summary>
    static PrintComposerWindow Composer(MainWindow window, Action open)
    {
        open(); var composer = Owned<PrintComposerWindow>(window);
        Until(() => Get<TextBlock>(composer, "PrintPreviewStatus").Text?.StartsWith("Questa pagina") == true);
        return composer;
    }
    /// <summary>
    /// Each entry reads "number. title" followed by a newline and the paper and orientation.
    /// </summary>
    static List<string> PageList(PrintComposerWindow composer) => Get<ListBox>(composer, "PrintPages").Items.Cast<string>().ToList();
    static void ComposeMenu(MainWindow window) => ExportMenu(window, "Componi PDF…");
    /// <summary>A command of the header's "Esporta ▾" flyout.</summary>
    static void ExportMenu(MainWindow window, string header)
        => ((MenuFlyout)Named(window, "StudioExport").Flyout!).Items.OfType<MenuItem>().First(m => m.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public void ComposerWritesEveryKindOfPageAndTheProjectKeepsTheChoice()
    {
        // The composer is reached from the header menu, so the starting tab doesn't matter.
        var window = Open(0);
        var composer = Composer(window, () => ComposeMenu(window));
        // By default all four page kinds are listed, each with its own orientation.
        Assert.Equal(["1. Disegno del cablaggio\nA4 orizzontale", "2. Schede spine\nA4 verticale", "3. Distinta materiali\nA4 verticale", "4. Schema elettrico\nA4 orizzontale"], PageList(composer));
        // The pinout page on A3 landscape, 8 pt, only connector C, all pins, millimetres.
        Get<ListBox>(composer, "PrintPages").SelectedIndex = 1; TestApp.Pump();
        // Index 1 is A3 for paper and landscape for orientation. These choices apply to the
        // selected page, the pin sheets.
        Get<ComboBox>(composer, "PrintPaper").SelectedIndex = 1; Get<ComboBox>(composer, "PrintOrientation").SelectedIndex = 1;
        Get<ComboBox>(composer, "PrintFont").SelectedIndex = 0; Get<ComboBox>(composer, "PrintUnits").SelectedIndex = 1;
        Get<CheckBox>(composer, "PrintOnlyUsed").IsChecked = false;
        // Unticking the first two connector boxes leaves only C on the pinout page.
        foreach (var check in composer.GetVisualDescendants().OfType<CheckBox>().Where(c => c.Name?.StartsWith("PrintConnector_") == true).Take(2)) check.IsChecked = false;
        TestApp.Pump();
        // The confirm button goes through the same save picker as the CSV exports.
        var pdf = Export(() => Click(Named(composer, "PrintConfirm")), "stampa.pdf");

        using var document = PdfDocument.Open(pdf);
        var pages = document.GetPages().ToList();
        Assert.Equal(4, pages.Count);
        // A3 landscape is 420 × 297 mm; at 72 pt per inch that is 1190.55 × 841.89 pt, which round
        // to 1191 × 842.
        Assert.Equal((1191, 842), ((int)Math.Round(pages[1].Width), (int)Math.Round(pages[1].Height)));
        string Words(int i) => string.Join(" ", pages[i].GetWords().Select(w => w.Text));
        // Pages 1 and 4 share the same title block, read back as one string of words.
        Assert.All(new[] { 0, 3 }, i => Assert.Contains("PROGETTO Prova PR-1 IMPIANTO TAVOLA", Words(i)));
        Assert.Contains("Disegno del cablaggio", Words(0)); Assert.Contains("1 / 4", Words(0)); Assert.Contains("REV.00", Words(0));
        // Only C's table is printed, in millimetres, with unused pins included; A's heading must
        // not appear.
        Assert.Contains("Tagli in mm | Tutti i pin", Words(1)); Assert.Contains("P-C | 2 vie", Words(1)); Assert.DoesNotContain("P-A | 2 vie", Words(1));
        Assert.Contains("Da S A / 2", Words(1)); Assert.Contains("[W002]", Words(1)); Assert.Contains("NON ASSEGNATO", Words(1));
        Assert.Contains("DISTINTA MATERIALI", Words(2)); Assert.Contains("Capocorda M6", Words(2)); Assert.Contains("Pagina 3 / 4", Words(2));
        Assert.Contains("Schema elettrico", Words(3)); Assert.All(new[] { "A", "B", "C", "S", "W001", "W002", "W003" }, w => Assert.Contains(w, pages[3].GetWords().Select(x => x.Text)));
        // The main window reports the result, page count included.
        Assert.StartsWith("PDF esportato · 4 pagine", TestApp.Texts(window).First(t => t.StartsWith("PDF esportato")));

        // Reopening the composer shows A3 landscape for the pin sheets, so the choice was stored
        // with the project.
        composer = Composer(window, () => ComposeMenu(window));
        Assert.Equal("2. Schede spine\nA3 orizzontale", PageList(composer)[1]);
        composer.Close(); window.Close();
    }

    [AvaloniaFact]
    public void ComposerRefusesNoPageOrAPinoutPageWithoutConnectors()
    {
        var window = Open(0);
        var composer = Composer(window, () => ComposeMenu(window));
        var confirm = Named(composer, "PrintConfirm"); var status = Get<TextBlock>(composer, "PrintPreviewStatus");
        // The pinout page is selected before "Nessuna", so the button clears that page's connector
        // list.
        Get<ListBox>(composer, "PrintPages").SelectedIndex = 1; TestApp.Pump();
        Click(ButtonText(composer, "Nessuna"));
        // Switching pages makes the composer check again; the error names the pinout page even
        // though another page is selected.
        Get<ListBox>(composer, "PrintPages").SelectedIndex = 0; TestApp.Pump();
        Until(() => status.Text?.EndsWith("Seleziona le spine per la pagina «Schede spine».") == true);
        Assert.False(confirm.IsEnabled);
        // Each page has to be selected before its "enabled" box refers to it.
        for (var i = 0; i < 4; i++) { Get<ListBox>(composer, "PrintPages").SelectedIndex = i; TestApp.Pump(); Get<CheckBox>(composer, "PrintPageEnabled").IsChecked = false; }
        Until(() => status.Text?.EndsWith("Attiva almeno una pagina.") == true);
        Assert.False(confirm.IsEnabled);
        composer.Close(); window.Close();
    }

    [AvaloniaFact]
    public void PresetButtonsOpenTheComposerWithTheirPages()
    {
        // From the pin-sheet tab, the preset is a single pinout page for the connector on show, A.
        var window = Open(2);
        var composer = Composer(window, () => Click(Named(window, "SheetExportPdf")));
        Assert.Equal(["1. Pinout A\nA4 verticale"], PageList(composer));
        composer.Close();
        // Each preset button lives on its own tab, so the tab is switched before the button is
        // looked up.
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 3; TestApp.Pump();
        composer = Composer(window, () => Click(Named(window, "MaterialExportPdf")));
        Assert.Equal(["1. Distinta materiali\nA4 verticale"], PageList(composer));
        composer.Close();
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 1; TestApp.Pump();
        composer = Composer(window, () => Click(Named(window, "DiagramExportPdf")));
        Assert.Equal(["1. Schema elettrico\nA4 orizzontale"], PageList(composer));
        composer.Close(); window.Close();
    }

    [AvaloniaFact]
    public void WiringCsvHasOneRowPerWireWithLengthOrNdAndRoute()
    {
        // W004 ends on the terminal, which no segment reaches: its length cannot be known.
        var window = Open(0, p => p.Wires.Add(new HarnessWire { Id = "W004", FromConnector = "B", FromPin = 2, ToConnector = "T1", Color = "Blu", ExtraLengthMm = 100 }));
        // One header line plus the four wires W001–W004.
        var csv = Export(() => ExportMenu(window, "Esporta CSV"), "wiring.csv");
        var lines = File.ReadAllLines(csv);
        Assert.Equal(5, lines.Length);
        // W001: reserve 155, length 455 (the 300 mm route plus 155), automatic route AJ > JB.
        Assert.StartsWith("W001;A;1;B;1;Rosso;", lines[1]); Assert.EndsWith(";155;455;Automatico;AJ > JB;Percorso automatico univoco", lines[1]);
        Assert.Contains(";220;", lines[2]);
        // With no route to T1, W004 keeps its 100 mm reserve, while its length is N/D and its
        // route is empty.
        Assert.StartsWith("W004;B;2;T1;0;Blu;", lines[4]); Assert.Contains(";100;N/D;Automatico;;Percorso mancante", lines[4]);
        window.Close();
    }

    /// <summary>A save picker that hands over the path the test chose (Next), as the file dialog would;
    /// the file it returns is Avalonia's own local file. IStorageProvider is not implementable: a proxy.</summary>
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// This static value is shared by every test and read once per save picker. A test sets it
        /// just before the command that opens the picker.
        /// </summary>
        public static string? Next;
        /// <summary>
        /// Looks up a type with this name in either Avalonia assembly and creates it with a
        /// non-public constructor allowed; First throws if neither assembly has the type.
        /// </summary>
        static readonly IStorageProvider Files = (IStorageProvider)Activator.CreateInstance(new[] { typeof(TopLevel).Assembly, typeof(Visual).Assembly }.Select(a => a.GetTypes().FirstOrDefault(t => t.Name == "NoopStorageProvider")).First(t => t != null)!, true)!;
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every member except the save picker is forwarded unchanged to the built-in provider.
            if (method!.Name != nameof(IStorageProvider.SaveFilePickerAsync)) return method.Invoke(Files, args);
            // Next is cleared as soon as it is read, so a second picker with no new path returns
            // null, as a cancelled dialog would.
            var path = Next; Next = null;
            if (path == null) return Task.FromResult<IStorageFile?>(null);
            // An empty file is created first, so the path names an existing file before the
            // provider is asked for it.
            if (!File.Exists(path)) File.WriteAllBytes(path, []);
            return Files.TryGetFileFromPathAsync(new Uri(path));
        }
    }
}
