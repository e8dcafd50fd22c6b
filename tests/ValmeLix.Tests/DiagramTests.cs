/*
 * Exercises the wiring-diagram tab and the pinout editor end to end by opening a real main window
 * headlessly, feeding it synthetic mouse input and button clicks, and then checking both the
 * canvas scene and the project held inside the window. Every test starts from Open, which saves a
 * sample project to a file, waits for it to load and switches to the diagram tab. The helpers
 * locate controls by their visible text or by their order in the logical tree, so renaming a
 * caption or reordering controls breaks them. Each UI action is followed by TestApp.Pump so that
 * queued work settles before anything is asserted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix.Tests;

/// <summary>
/// Tab 02 (wiring diagram) and the pinout editor, driven through the real main window. In the
/// sample, A is the master box at (72,120) with pins on its right edge at y 180, 204…; B sits at
/// (1056,120) and C at (1848,120), pins on their left edges; S is a splice.
/// </summary>
public class DiagramTests
{
    static MainWindow Open(HarnessProject? project = null, string? path = null)
    {
        // When no path is given, the project (the sample one by default) is written to a file
        // first, so loading always goes through the same file path the application uses.
        var window = new MainWindow { Width = 1600, Height = 1000, StartupProjectPath = path ?? Sample.Save(project ?? Sample.Project()) };
        window.Show();
        // The project file is read asynchronously after the window opens.
        for (int i = 0; i < 100 && !TestApp.Texts(window).Contains("Prova"); i++) TestApp.Pump(1);
        // Index 1 is the diagram tab; every test relies on landing there.
        Tabs(window).SelectedIndex = 1; TestApp.Pump();
        return window;
    }
    static TabControl Tabs(Window w) => w.GetVisualDescendants().OfType<TabControl>().First();
    static WiringDiagramCanvas Canvas(Window w) => w.GetVisualDescendants().OfType<WiringDiagramCanvas>().First();
    // Read only for the assertions: the window keeps its project private.
    static HarnessProject Project(MainWindow w) => (HarnessProject)typeof(MainWindow).GetField("_project", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!;
    static HarnessNode Node(MainWindow w, string name) => Project(w).Nodes.First(n => n.Name == name);
    static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();
    static void Click(ILogical root, string text)
    {
        // Raising the click event directly skips hit testing, so the button only has to exist in
        // the logical tree; First throws if no button carries exactly that text.
        All<Button>(root).First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); TestApp.Pump();
    }
    static void Menu(Window w, string header)
    {
        All<MenuItem>(w).First(m => m.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); TestApp.Pump();
    }
    static string Texts(Window w) => string.Join("|", TestApp.Texts(w));
    /// <summary>
    /// Searching only inside the diagram tab's content avoids matching same-caption buttons
    /// elsewhere in the window.
    /// </summary>
    static ILogical Diagram(Window w) => (ILogical)((TabItem)Tabs(w).Items[1]!).Content!;
    /// <summary>
    /// The most recently opened owned window is taken to be the dialog the previous action opened.
    /// </summary>
    static Window Dialog(Window owner) => owner.OwnedWindows.Last();
    /// <summary>
    /// Test coordinates are canvas coordinates, translated to window coordinates on every call, so
    /// they follow the canvas wherever scrolling or layout has moved it.
    /// </summary>
    static Point At(Window w, double x, double y) => Canvas(w).TranslatePoint(new Point(x, y), w)!.Value;
    /// <summary>
    /// Pressing, moving through the midpoint and then to the end, all with the left-button
    /// modifier, gives the canvas move events between press and release, so the gesture arrives as
    /// a drag rather than a tap.
    /// </summary>
    static void Drag(Window w, double x1, double y1, double x2, double y2)
    {
        w.MouseDown(At(w, x1, y1), MouseButton.Left);
        w.MouseMove(At(w, (x1 + x2) / 2, (y1 + y2) / 2), RawInputModifiers.LeftMouseButton);
        w.MouseMove(At(w, x2, y2), RawInputModifiers.LeftMouseButton);
        w.MouseUp(At(w, x2, y2), MouseButton.Left); TestApp.Pump();
    }
    static void Tap(Window w, double x, double y) { w.MouseDown(At(w, x, y), MouseButton.Left); w.MouseUp(At(w, x, y), MouseButton.Left); TestApp.Pump(); }
    /// <summary>
    /// Two taps in quick succession make a double-click; the pinout editor must then be the newest
    /// owned window or IsType fails.
    /// </summary>
    static PinoutWindow Pinout(MainWindow w, double x, double y) { Tap(w, x, y); Tap(w, x, y); return Assert.IsType<PinoutWindow>(Dialog(w)); }
    /// <summary>A pinout row's combos (function, colour, AWG, material, destination, pin) and text boxes (splice distance, notes).</summary>
    static (ComboBox[] Combos, TextBox[] Texts) Row(PinoutWindow pw, int pin) => (All<ComboBox>(pw).Skip((pin - 1) * 6).Take(6).ToArray(), All<TextBox>(pw).Skip(3 + (pin - 1) * 2).Take(2).ToArray());
    /// <summary>
    /// Matching the name plus a trailing space keeps "S" from also matching entries such as
    /// "SPL001".
    /// </summary>
    static void Destination(ComboBox d, string name) => d.SelectedItem = d.Items.Cast<object>().First(o => o!.ToString()!.StartsWith(name + " "));
    static List<DiagramPoint> Route(MainWindow w, string id) => Project(w).DiagramRoutes![id];

    [AvaloniaFact]
    public void DiagramShowsBoxesTracesAndCountsAndZoomsAndPans() // D1, D2
    {
        var w = Open(); var c = Canvas(w);
        Assert.Equal(["A", "B", "C", "S"], c.Scene.Boxes.Select(b => b.Node.Name).Order());
        Assert.All(c.Scene.Traces, t => Assert.True(t.Points.Count > 1 && DiagramScene.Orthogonal(t.Points)));
        Assert.Contains("3/3 fili tracciati · 0 non validi · 0 senza corsia", Texts(w));
        // Zoom steps by a factor of 1.2: "+" turns the starting 0.8 into 0.96, and two "−" clicks
        // give 0.96 / 1.2 / 1.2 = 0.8 / 1.2.
        Click(Diagram(w), "+"); Assert.Equal(0.96, c.Zoom, 3);
        Click(Diagram(w), "−"); Click(Diagram(w), "−"); Assert.Equal(0.8 / 1.2, c.Zoom, 3);
        Click(Diagram(w), "100%"); Assert.Equal(1, c.Zoom);
        // Ctrl plus the wheel zooms rather than scrolls, taking zoom from 1 to 1.15.
        w.MouseWheel(At(w, 600, 400), new Vector(0, 1), RawInputModifiers.Control); TestApp.Pump();
        Assert.Equal(1.15, c.Zoom, 3);
        var viewport = c.FindAncestorOfType<ScrollViewer>()!;
        var start = viewport.Offset;
        // Dragging with the right button from (900,500) up and left to (700,400) pans the view,
        // which increases both scroll offsets.
        w.MouseDown(At(w, 900, 500), MouseButton.Right);
        w.MouseMove(At(w, 700, 400), RawInputModifiers.RightMouseButton);
        w.MouseUp(At(w, 700, 400), MouseButton.Right); TestApp.Pump();
        Assert.True(viewport.Offset.X > start.X && viewport.Offset.Y > start.Y);
        // Fitting everything has to bring zoom below 0.7 so that the whole scene width fits inside
        // the viewport.
        Click(Diagram(w), "TUTTO"); Assert.True(c.Zoom < 0.7);
        Assert.True(c.Scene.Width * c.Zoom <= viewport.Bounds.Width);
        c.Select("W003"); Click(Diagram(w), "CENTRA FILO"); Assert.Equal(1.2, c.Zoom, 3);
        // Fitting the width leaves an 18-pixel margin within the viewport width.
        Click(Diagram(w), "LARGHEZZA"); Assert.Equal(viewport.Bounds.Width - 18, c.Scene.Width * c.Zoom, 1);
    }

    [AvaloniaFact]
    public void AWireIsSelectedByClickOrListAndAConnectorByClick() // D3
    {
        var w = Open(); var c = Canvas(w);
        var picker = All<ComboBox>(w).First(b => b.Items.Contains("Tutti i fili"));
        // (700,180) lies on W001's trace at the height of A's first pin, between A and B; a canvas
        // selection also has to update the wire picker.
        Tap(w, 700, 180);
        Assert.Equal("W001", c.SelectedId); Assert.Equal("W001", picker.SelectedItem);
        Assert.Contains("W001    A / 1   →   B / 1", Texts(w));
        All<CheckBox>(w).First(b => b.Content as string == "Solo selezionato").IsChecked = true; TestApp.Pump();
        Assert.True(c.OnlySelected);
        Tap(w, 1200, 288); // W003 is hidden while only W001 shows, so the click selects nothing
        Assert.Null(c.SelectedId);
        picker.SelectedItem = "W003"; TestApp.Pump();
        Assert.Equal("W003", c.SelectedId);
        // Hiding wire codes must not affect the connector pick that follows.
        All<CheckBox>(w).First(b => b.Content as string == "Codici fili").IsChecked = false; TestApp.Pump();
        Assert.False(c.ShowCodes);
        // A tap inside B's box selects the connector and clears the wire selection, and the info
        // line shows the name, part and pin count.
        Tap(w, 1150, 190);
        Assert.Equal(Node(w, "B").Id, c.SelectedNodeId); Assert.Null(c.SelectedId);
        Assert.Contains("B · P-B · 2 vie", Texts(w));
    }

    [AvaloniaFact]
    public void MovedBoxesDraggedTracesAndLabelsAreSavedAndComeBack() // D4, D5, D6
    {
        var path = Sample.Save(Sample.Project());
        var w = Open(path: path); var c = Canvas(w); var b = Node(w, "B");
        // The drag moves B's header down by 370, yet the expected position is 492 rather than 490,
        // so the canvas adjusts the drop position.
        Drag(w, 1100, 130, 1100, 500); // B's header strip
        Assert.Equal(new Point(1056, 492), c.Scene.Boxes.First(x => x.Node == b).Bounds.Position);
        Assert.Contains("B spostato", Texts(w));
        // The vertical segment grabbed at x 348 is dropped at 500 and settles at 504, while both
        // ends keep their x values of 324 and 696.
        Drag(w, 348, 240, 500, 240); // W002's middle (vertical) segment
        Assert.Equal([324, 504, 504, 696], Route(w, "W002").Select(p => p.X));
        var label = c.Scene.Traces.First(t => t.Wire.Id == "W003");
        // The stored label value is a fraction along the trace and not a coordinate, so the check
        // maps it back through LabelPoint to confirm it now lands at x 900.
        var before = WiringDiagramCanvas.LabelPoint(label.Points, WiringDiagramCanvas.DefaultFraction(label));
        Drag(w, before.X, before.Y - 10, 900, before.Y - 10);
        Assert.Equal(900, WiringDiagramCanvas.LabelPoint(label.Points, Project(w).DiagramLabels!["W003"].X).X, 0);

        // Waits for either status message so that a failed save shows up as an assertion failure
        // rather than a hang.
        Click(w, "Salva"); TestApp.UntilStatus(w, "Salvato: ", "Errore salvataggio");
        Assert.Contains("Salvato: " + path, Texts(w)); w.Close();
        // A second window loads the same file, which proves the moved box, the route and the label
        // came from disk.
        var again = Open(path: path); var c2 = Canvas(again);
        Assert.Equal(new Point(1056, 492), c2.Scene.Boxes.First(x => x.Node.Name == "B").Bounds.Position);
        Assert.Equal([324, 504, 504, 696], c2.Scene.Traces.First(t => t.Wire.Id == "W002").Points.Select(p => p.X));
        Assert.Equal(Project(w).DiagramLabels!["W003"].X, Project(again).DiagramLabels!["W003"].X);
    }

    [AvaloniaFact]
    public void BoxMoveWithoutRoomIsRefusedAndTracesTakeDetoursAndLanesAreRecalculated() // D4, D5
    {
        var w = Open(); var c = Canvas(w);
        // Dropping B on top of A is refused, and B must stay at its starting position.
        Drag(w, 1100, 130, 150, 150); // onto A
        Assert.Contains("Spostamento annullato: lascia spazio tra le spine.", Texts(w));
        Assert.Equal(new Point(1056, 120), c.Scene.Boxes.First(x => x.Node.Name == "B").Bounds.Position);
        Click(Diagram(w), "+ DEVIAZIONE 90°"); Assert.True(c.BendMode);
        // Bend mode applies to a single click: tapping W001 adds a detour that gives its route six
        // points and then turns the mode off.
        Tap(w, 700, 180);
        Assert.Equal(6, Route(w, "W001").Count); Assert.False(c.BendMode);
        // Recalculating lanes throws away the detour and leaves a two-point route, because A/1 and
        // B/1 share the height 180.
        Click(Diagram(w), "RICALCOLA CORSIE");
        Assert.Equal(2, Route(w, "W001").Count);
        Assert.Contains("Corsie ricalcolate", Texts(w));
    }

    [AvaloniaFact]
    public void ConnectPinsShowsAllPinsAndFreePinsTogglesBack() // D7
    {
        var w = Open(); var c = Canvas(w);
        // By default only connected pins are drawn, so B shows just pin 1 out of its two.
        Assert.Equal([1], c.Scene.Boxes.First(b => b.Node.Name == "B").Pins);
        Click(Diagram(w), "COLLEGA PIN");
        Assert.True(Project(w).DiagramShowAllPins);
        Assert.Equal([1, 2], Canvas(w).Scene.Boxes.First(b => b.Node.Name == "B").Pins);
        var free = All<CheckBox>(w).First(b => b.Content as string == "Pin liberi");
        Assert.True(free.IsChecked);
        // The checkbox and the project flag stay in step, and turning it off hides B's free pin
        // again.
        free.IsChecked = false; TestApp.Pump();
        Assert.False(Project(w).DiagramShowAllPins);
        Assert.Equal([1], Canvas(w).Scene.Boxes.First(b => b.Node.Name == "B").Pins);
    }

    [AvaloniaFact]
    public void AWireDrawnPinToPinIsCreatedAndEachConnectionCheckRefuses() // D8
    {
        // The extra pin counts create the free pins A/3, A/4, B/2 and B/3, and showing all pins
        // makes them visible and draggable.
        var p = Sample.Project(); p.Nodes.First(n => n.Name == "A").PinCount = 4; p.Nodes.First(n => n.Name == "B").PinCount = 3; p.DiagramShowAllPins = true;
        var w = Open(p); Click(Diagram(w), "TUTTO");
        // Pins are 24 apart, so y 204 is pin 2 on the left edges of B (x 1056) and C (x 1848).
        Drag(w, 1056, 204, 1848, 204); // B/2 → C/2
        var dialog = Dialog(w); Assert.IsType<DiagramWireWindow>(dialog);
        Click(dialog, "CREA FILO");
        // The new wire gets the next free code after W001 to W003.
        var wire = Project(w).Wires.Single(x => x.Id == "W004");
        Assert.Equal(("B", 2, "C", 2), (wire.FromConnector, wire.FromPin, wire.ToConnector, wire.ToPin));
        // Both ends' pin records are updated to point at each other.
        Assert.Equal("C", Node(w, "B").Pins.Single(x => x.Number == 2).Destination);
        Assert.Equal(2, Node(w, "C").Pins.Single(x => x.Number == 2).DestinationPin);
        Assert.Contains(Canvas(w).Scene.Traces, t => t.Wire == wire && t.Points.Count > 1);

        // y 228 and 252 are A/3 and A/4 on A's right edge at x 324, both on the same connector.
        Drag(w, 324, 228, 324, 252); // A/3 → A/4
        Assert.Contains("Collega due spine diverse.", Texts(w));
        Drag(w, 324, 228, 1056, 180); // A/3 → B/1, taken by W001
        Assert.Contains("B/1 è già occupato dal filo W001. Scegli un pin libero.", Texts(w));
        // The dialog opened by this button starts with no ends chosen, so creating straight away
        // is refused.
        Click(Diagram(w), "+ FILO");
        dialog = Dialog(w);
        Click(dialog, "CREA FILO");
        Assert.Contains("Scegli due spine del progetto.", Texts(dialog));
        var combos = All<ComboBox>(dialog).ToList(); // from, from pin, to, to pin
        combos[0].SelectedIndex = 0; combos[1].SelectedItem = 3; combos[2].SelectedIndex = 1; TestApp.Pump();
        Assert.Equal([3], combos[3].Items.Cast<int>()); // B/1 and B/2 are taken, so not offered
        combos[3].SelectedItem = 3;
        // An empty wire section is refused, and the wire count stays at 4.
        All<NumericUpDown>(dialog).First().Value = null;
        Click(dialog, "CREA FILO");
        Assert.Contains("Imposta la sezione del filo.", Texts(dialog));
        Assert.Equal(4, Project(w).Wires.Count);
        dialog.Close(); TestApp.Pump();
    }

    [AvaloniaFact]
    public void AddConnectorTakesTheConnectorChosenInTheCatalogue() // D9
    {
        var w = Open();
        Click(Diagram(w), "+ SPINA");
        // Closing the catalogue dialog with an item as its result counts as picking it; the new
        // connector takes the default name CON1 and switches the diagram to show all pins.
        Dialog(w).Close(new ComponentCatalogItem { Key = "TEST_KEY", Part = "P-NUOVA", Category = "Connector", Pins = 6 }); TestApp.Pump();
        var node = Node(w, "CON1");
        Assert.Equal((NodeKind.Connector, 6, "P-NUOVA"), (node.Kind, node.PinCount, node.ConnectorPart));
        Assert.True(Project(w).DiagramShowAllPins);
        Assert.Equal(6, Canvas(w).Scene.Boxes.First(b => b.Node == node).Pins.Count);
        Click(Diagram(w), "+ SPINA");
        // A catalogue part with zero pins is refused and no node is added.
        Dialog(w).Close(new ComponentCatalogItem { Key = "TEST_KEY", Part = "P-X", Category = "Connector", Pins = 0 }); TestApp.Pump();
        Assert.Contains("Inserimento spina: Numero di vie non definito per questa spina.", Texts(w));
        Assert.DoesNotContain(Project(w).Nodes, n => n.ConnectorPart == "P-X");
    }

    [AvaloniaFact]
    public void AddWireAddsABlankWireWithTheProjectAllowance() // D12
    {
        // The project's working allowance becomes the extra length of every wire added blank.
        var p = Sample.Project(); p.WorkingAllowanceMm = 250;
        var w = Open(p);
        Menu(w, "Aggiungi filo");
        var wire = Project(w).Wires.Last();
        Assert.Equal(("W004", "", "", 250.0), (wire.Id, wire.FromConnector, wire.ToConnector, wire.ExtraLengthMm));
        var list = Dialog(w);                              // the wire list opens to give the new wire its ends
        Assert.Equal("SOLTABEX | Percorsi dei fili", list.Title);
        // The row for the new wire is taken to be the last dock panel holding exactly two text
        // boxes; the edit is committed only once focus leaves the second box.
        var ends = list.GetVisualDescendants().OfType<DockPanel>().Last(d => d.Children.OfType<TextBox>().Count() == 2).Children.OfType<TextBox>().ToList();
        ends[0].Text = "A"; ends[1].Text = "C"; ends[1].RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent)); TestApp.Pump();
        Assert.Equal(("A", "C"), (wire.FromConnector, wire.ToConnector));
        list.Close();
    }

    [AvaloniaFact]
    public void PinoutEditorOpensFromEachEntry() // D10
    {
        var w = Open();
        var pw = Pinout(w, 1150, 190); // double-click on B's box
        Assert.EndsWith("PINOUT EDITOR - B", pw.Title); pw.Close(); TestApp.Pump();
        // Fitting everything first brings C into view so it can be tapped and then configured
        // through the selection button.
        Click(Diagram(w), "TUTTO"); Tap(w, 1900, 190); // C's box
        Click(Diagram(w), "CONFIGURA SPINA");
        Assert.EndsWith("PINOUT EDITOR - C", Dialog(w).Title); Dialog(w).Close(); TestApp.Pump();
        Tabs(w).SelectedIndex = 0; TestApp.Pump();
        var layout = w.GetVisualDescendants().OfType<HarnessCanvas>().First(); var a = Node(w, "A");
        var view = layout.GetViewport();
        // A layout point maps to the screen as node coordinate times zoom plus offset, and that
        // result is then translated from the layout canvas to the window.
        var point = layout.TranslatePoint(new Point(a.X * view.Zoom + view.OffsetX, a.Y * view.Zoom + view.OffsetY), w)!.Value;
        w.MouseDown(point, MouseButton.Left); w.MouseUp(point, MouseButton.Left); TestApp.Pump();
        Click(w, "MODIFICA PINOUT (2 vie)");
        Assert.EndsWith("PINOUT EDITOR - A", Dialog(w).Title); Dialog(w).Close(); TestApp.Pump();
        w.MouseDown(point, MouseButton.Right); w.MouseUp(point, MouseButton.Right); TestApp.Pump();
        // The right-click opens a context menu that TestApp.Shown records, and its item must open
        // the same editor.
        TestApp.Shown!.Items.OfType<MenuItem>().First(m => m.Header as string == "Modifica pinout").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); TestApp.Pump();
        Assert.EndsWith("PINOUT EDITOR - A", Dialog(w).Title); Dialog(w).Close(); TestApp.Pump();
    }

    [AvaloniaFact]
    public void PinoutSaveRebuildsTheWiresAndMirrorsThemOnTheFarConnector() // D10
    {
        var w = Open(); var pw = Pinout(w, 1150, 190);
        // Choosing the custom entry opens a naming dialog, and confirming it must not leave a
        // second dialog behind.
        Row(pw, 2).Combos[0].SelectedItem = "PERSONALIZZA…"; TestApp.Pump();
        var custom = Dialog(pw); All<TextBox>(custom).First().Text = "IGN1"; Click(custom, "Conferma");
        Assert.Empty(pw.OwnedWindows); // one dialog only
        // The third text box holds the pin count; rebuilding with 3 pins gives 3 rows of 6 combos,
        // that is 18.
        All<TextBox>(pw).ElementAt(2).Text = "3"; Click(pw, "Aggiorna vie");
        Assert.Equal(18, All<ComboBox>(pw).Count());
        var (two, twoText) = Row(pw, 2);
        Assert.Equal("IGN1", two[0].SelectedItem); // kept through the rebuild of the rows
        two[1].SelectedItem = "Verde"; two[2].SelectedItem = "18"; two[3].SelectedItem = "Rame nudo";
        Destination(two[4], "C"); two[5].SelectedItem = 2; twoText[1].Text = "accensione";
        var (three, threeText) = Row(pw, 3);
        three[0].SelectedItem = "GND"; Destination(three[4], "S");
        // Choosing a splice as the destination sets the destination pin to 0 on its own.
        Assert.Equal(0, three[5].SelectedItem);
        Click(pw, "SALVA PINOUT");
        // Splice destinations need a distance, so the first save is refused.
        Assert.Contains("Pin 3: inserisci la DISTANZA SPLICE in mm (>= 0).", Texts(pw));
        // The comma decimal "12,5" is accepted and stored as 12.5.
        threeText[0].Text = "12,5"; Click(pw, "SALVA PINOUT");
        Assert.DoesNotContain(pw, w.OwnedWindows);
        var p = Project(w); var b = Node(w, "B");
        Assert.Equal(3, b.PinCount);
        var kept = p.Wires.Single(x => x.Id == "W001");
        // Rebuilding the wires from the pinout keeps W001 unchanged, including its 150 mm extra
        // length.
        Assert.Equal(("A", 1, "B", 1, 150.0), (kept.FromConnector, kept.FromPin, kept.ToConnector, kept.ToPin, kept.ExtraLengthMm));
        var toC = p.Wires.Single(x => x.FromConnector == "B" && x.FromPin == 2);
        Assert.Equal(("C", 2, "Verde", "accensione"), (toC.ToConnector, toC.ToPin, toC.Color, toC.Notes));
        // AWG 18 is turned into its cross-section of about 0.823 mm².
        Assert.Equal(0.8229, toC.SectionMm2, 3); // AWG 18
        var mirrored = Node(w, "C").Pins.Single(x => x.Number == 2);
        // Saving copies the function and wire attributes onto the far connector's matching pin,
        // C/2.
        Assert.Equal(("B", 2, "IGN1", "Verde", "18", "Rame nudo"), (mirrored.Destination, mirrored.DestinationPin, mirrored.Function, mirrored.Color, mirrored.Awg, mirrored.Material));
        var toS = p.Wires.Single(x => x.FromConnector == "B" && x.FromPin == 3);
        Assert.Equal(("S", 0, 12.5), (toS.ToConnector, toS.ToPin, toS.SpliceDistanceMm));
        // C/2 is changed behind the editor's back, and saving B again without edits must not
        // overwrite it.
        mirrored.Function = "CAN H";                    // C/2 gets a function of its own
        var again = Pinout(w, 1150, 190); Click(again, "SALVA PINOUT");
        Assert.DoesNotContain(again, w.OwnedWindows);
        Assert.Equal("CAN H", Node(w, "C").Pins.Single(x => x.Number == 2).Function);
    }

    [AvaloniaFact]
    public void PinoutSaveRefusesEachFaultAndLeavesTheProjectAsItWas() // D10
    {
        var w = Open(); var pw = Pinout(w, 1150, 190);
        var boxes = All<TextBox>(pw).ToArray();
        // A pin count of 0 falls outside the allowed range of 1 to 256.
        boxes[2].Text = "0"; Click(pw, "Aggiorna vie");
        Assert.Contains("Numero vie: da 1 a 256.", Texts(pw));
        // A lower-case "a" is refused with the identifier message while a connector named A
        // exists.
        boxes[0].Text = "a"; Click(pw, "SALVA PINOUT");
        Assert.Contains("Identificativo obbligatorio e univoco.", Texts(pw));
        boxes[0].Text = "B";
        var (two, _) = Row(pw, 2);
        // Each save attempt below fixes the previous fault and triggers the next check in turn.
        Destination(two[4], "C"); Click(pw, "SALVA PINOUT");
        Assert.Contains("Pin 2: scegli una FUNZIONE prima di assegnare la destinazione.", Texts(pw));
        two[0].SelectedItem = "GND"; Click(pw, "SALVA PINOUT");
        Assert.Contains("Pin 2: scegli anche il pin di destinazione.", Texts(pw));
        two[5].SelectedItem = 1; Click(pw, "SALVA PINOUT");
        // C/1 already belongs to W003, so the conflict check uses the whole project and not just
        // this connector.
        Assert.Contains("CONFLITTO: C/1 è già occupato dal filo W003.", Texts(pw));
        // Pin 1 of B already goes to A/1 through W001, so a second pin on B cannot use it.
        Destination(two[4], "A"); two[5].SelectedItem = 1; Click(pw, "SALVA PINOUT");
        Assert.Contains("Pin 2: la destinazione A/1 è già usata in questa spina.", Texts(pw));
        // After every refusal the editor stays open, and the wires and pin count stay as they
        // were.
        Assert.Contains(pw, w.OwnedWindows);
        Assert.Equal(3, Project(w).Wires.Count); Assert.Equal(2, Node(w, "B").PinCount);
        pw.Close(); TestApp.Pump();
    }

    [AvaloniaFact]
    public void TerminalsAndSplicesAreCreatedUsedAsDestinationsAndDeletedOnlyWhenFree() // D11
    {
        // T9 is linked to the first node by a segment, so it counts as in use even though no wire
        // touches it.
        var p = Sample.Project(); var t9 = new HarnessNode { Name = "T9", Kind = NodeKind.Terminal, X = 50, Y = 300 }; p.Nodes.Add(t9);
        p.Segments.Add(new HarnessSegment { FromId = p.Nodes[0].Id, ToId = t9.Id, LengthMm = 50 });
        var w = Open(p);
        Menu(w, "Nuova giunzione SPLICE"); Click(Dialog(w), "CREA PUNTO");
        Assert.Equal(NodeKind.Splice, Node(w, "SPL001").Kind);
        Menu(w, "Nuovo terminale esterno / massa");
        // "spl001" clashes with SPL001, so names are compared without regard to case.
        All<TextBox>(Dialog(w)).First().Text = "spl001"; Click(Dialog(w), "CREA PUNTO");
        Assert.Contains("Nome vuoto o gia' utilizzato: punto NON creato.", Texts(w));
        // Creating without typing a name uses the default GND_ENGINE.
        Menu(w, "Nuovo terminale esterno / massa"); Click(Dialog(w), "CREA PUNTO");
        Assert.Equal(NodeKind.Terminal, Node(w, "GND_ENGINE").Kind);

        var pw = Pinout(w, 1150, 190);
        // A name made only of spaces counts as empty.
        Click(pw, "+ MASSA / TERMINALE"); All<TextBox>(Dialog(pw)).First().Text = " "; Click(Dialog(pw), "CREA");
        Assert.Contains("Nome vuoto o gia' utilizzato: punto non creato.", Texts(pw));
        Click(pw, "+ MASSA / TERMINALE"); Click(Dialog(pw), "CREA");
        Assert.Equal(NodeKind.Terminal, Node(w, "TERM001").Kind);
        var (two, _) = Row(pw, 2);
        two[0].SelectedItem = "GND"; Destination(two[4], "TERM001");
        // A terminal destination sets the pin to 0, as a splice does.
        Assert.Equal(0, two[5].SelectedItem);
        Click(pw, "SALVA PINOUT");
        Assert.Contains(Project(w).Wires, x => x.FromConnector == "B" && x.FromPin == 2 && x.ToConnector == "TERM001" && x.ToPin == 0);

        Menu(w, "Gestisci terminali e splice");
        var dialog = Dialog(w); var list = All<ListBox>(dialog).First();
        // S is used by wires, T9 by a segment and TERM001 by the wire just saved, so each deletion
        // is refused and the node stays.
        foreach (var used in new[] { "S", "T9", "TERM001" })
        {
            list.SelectedItem = list.Items.Cast<string>().First(x => x.StartsWith(used + " ")); Click(dialog, "ELIMINA SELEZIONATO");
            Assert.Contains("Punto collegato: elimina prima i fili e i tratti che lo usano.", Texts(w));
            Assert.Contains(Project(w).Nodes, n => n.Name == used);
        }
        // SPL001 has no wires and no segments, so it is the only entry that gets deleted.
        list.SelectedItem = list.Items.Cast<string>().First(x => x.StartsWith("SPL001 ")); Click(dialog, "ELIMINA SELEZIONATO");
        Assert.DoesNotContain(Project(w).Nodes, n => n.Name == "SPL001");
        Click(dialog, "CHIUDI");
    }
}
