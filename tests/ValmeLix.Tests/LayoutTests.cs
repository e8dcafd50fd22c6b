/*
 * Tests the layout editor of tab 01 by sending simulated mouse and key input to a headless
 * MainWindow, then checking the project model it edits. Studio saves a project, opens the window
 * on it, waits for the asynchronous load and converts world coordinates to window points through
 * the canvas. Every gesture helper pumps the dispatcher before returning. Assertions read
 * Canvas.Project, the instance loaded from the file, so node and segment objects must be fetched
 * from it after the window opens. Call and plain reflection reach private MainWindow and
 * HarnessCanvas methods for catalogue steps that have no simple input path.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using SkiaSharp;
using ValmeLix.Controls;
using ValmeLix.Models;

namespace ValmeLix.Tests;

/// <summary>Layout drawing jobs of tab 01, driven through the real MainWindow and canvas.</summary>
public class LayoutTests
{
    /// <summary>The main window on the sample project; the canvas draws world (x, y) at (x+40, y+40).</summary>
    sealed class Studio
    {
        public readonly MainWindow Window;
        public readonly HarnessCanvas Canvas;
        /// <summary>
        /// P is read from the canvas each time, so it always returns the loaded project, never the
        /// object passed to the constructor.
        /// </summary>
        public HarnessProject P => Canvas.Project;
        public Studio(HarnessProject? project = null)
        {
            var path = Sample.Save(project ?? Sample.Project());
            Window = new MainWindow { StartupProjectPath = path }; Window.Show(); TestApp.Pump();
            Canvas = Window.GetVisualDescendants().OfType<HarnessCanvas>().First();
            // Up to 50 one-step pumps, until the loaded project's name replaces the startup one.
            for (int i = 0; i < 50 && Canvas.Project.Name != "Prova"; i++) TestApp.Pump(1);   // the file opens asynchronously
            // A press far away ends any click sequence of an earlier test, so no first click counts as a double-click.
            Window.MouseDown(new Point(1, 1), MouseButton.Middle); Window.MouseUp(new Point(1, 1), MouseButton.Middle);
        }
        /// <summary>
        /// For example, world (100, 200) is canvas point (140, 240), which is then mapped into
        /// window coordinates; Value throws if the canvas isn't in the window's tree.
        /// </summary>
        public Point At(double x, double y) => Canvas.TranslatePoint(new Point(x + 40, y + 40), Window)!.Value;
        public void Click(double x, double y) { Window.MouseDown(At(x, y), MouseButton.Left); Window.MouseUp(At(x, y), MouseButton.Left); TestApp.Pump(); }
        /// <summary>
        /// Four moves between press and release, e.g. 500,200 → 600,300 passes 525,225, 550,250,
        /// 575,275 and 600,300, so drag thresholds and hover see a real path.
        /// </summary>
        public void Drag(double x0, double y0, double x1, double y1, MouseButton button = MouseButton.Left)
        {
            Window.MouseDown(At(x0, y0), button);
            for (int i = 1; i <= 4; i++) Window.MouseMove(At(x0 + (x1 - x0) * i / 4, y0 + (y1 - y0) * i / 4));
            Window.MouseUp(At(x1, y1), button); TestApp.Pump();
        }
        /// <summary>
        /// Shown is cleared first, so Menu only sees a menu opened by this click.
        /// </summary>
        public void RightClick(double x, double y) { TestApp.Shown = null; Window.MouseDown(At(x, y), MouseButton.Right); Window.MouseUp(At(x, y), MouseButton.Right); TestApp.Pump(); }
        public HarnessNode Node(string name) => P.Nodes.First(n => n.Name == name);
        public HarnessSegment Seg(string id) => P.Segments.First(s => s.Id == id);
        public bool Says(string text) => TestApp.Texts(Window).Any(t => t.Contains(text));
        public static void Press(Avalonia.Controls.Button b) { b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); TestApp.Pump(); }
        public Avalonia.Controls.Button Button(string startsWith) => Window.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().First(b => b.Content?.ToString()?.StartsWith(startsWith) == true);
        /// <summary>
        /// The item must match the header exactly; the menu is closed after the click so it can't
        /// catch later input.
        /// </summary>
        public void Menu(string header) { var item = TestApp.Shown!.Items.OfType<MenuItem>().First(m => (string?)m.Header == header); item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); TestApp.Shown.Close(); TestApp.Pump(); }
        /// <summary>
        /// Relies on the order of the logical tree: the control after the label, counting only
        /// TextBlocks and TextBoxes, must be its TextBox.
        /// </summary>
        public TextBox FieldAfter(string label)
        {
            var all = Window.GetLogicalDescendants().OfType<Control>().Where(c => c is TextBlock or TextBox).ToList();
            return (TextBox)all[all.FindIndex(c => c is TextBlock t && t.Text == label) + 1];
        }
        /// <summary>
        /// The fields commit on losing focus, so that event is raised after the text is set.
        /// </summary>
        public static void Commit(TextBox box, string text) { box.Text = text; box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent)); TestApp.Pump(); }
        public T Logical<T>(string name) where T : Control => Window.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);
        public Window Dialog() { TestApp.Pump(); return Window.OwnedWindows.Last(); }
        /// <summary>
        /// Tool buttons are named "StudioTool" followed by the enum member's name.
        /// </summary>
        public void Tool(EditorTool tool) => Press(TestApp.Find<Avalonia.Controls.Button>(Window, "StudioTool" + tool));
        /// <summary>
        /// Reaches private instance methods by name; any exception they throw comes back wrapped in
        /// a TargetInvocationException.
        /// </summary>
        public object? Call(string method, params object?[] args) => typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Window, args);
    }

    [AvaloniaFact]
    public void L2_SegmentsDrawnToAFreeEndAndFromAPortToAConnector_ShortAndDuplicateRefused()
    {
        var s = new Studio();
        s.Tool(EditorTool.Harness);
        s.Drag(500, 200, 600, 300);                       // B → empty spot: new free end
        var free = s.P.Segments.Last();
        var end = s.P.Nodes.Single(n => n.Id == free.ToId);
        Assert.Equal((NodeKind.Junction, s.Node("B").Id, 170.0), (end.Kind, free.FromId, free.LengthMm));
        // The count is taken so that both refused drags can be shown to leave the segment list
        // unchanged.
        int count = s.P.Segments.Count;
        s.Drag(500, 200, 450, 200);                       // too short
        s.Drag(500, 200, 300, 200);                       // B–J1 already joined
        Assert.Equal(count, s.P.Segments.Count);
        // An empty click clears the selection, so the next press starts a port drag, not a move.
        s.Tool(EditorTool.Select);
        s.Click(700, 50);
        // B is drawn from 472.5 to 527.5, so this press is on its right edge. The edge maps to an
        // attachment X of 0.5, as the exit test below maps x = 145 on a 90-wide connector centred
        // at 100.
        s.Drag(527.5, 200, 300, 400);                     // B's right port → C
        var port = s.P.Segments.Last();
        Assert.Equal((s.Node("B").Id, s.Node("C").Id, 0.5), (port.FromId, port.ToId, port.FromAttachment!.X));
        // Once B has moved, the drag ends on the B end of J1–B. This must still count as B, and
        // C–B already exists.
        s.Node("B").X = 800; s.Tool(EditorTool.Harness); count = s.P.Segments.Count;
        s.Drag(300, 400, 762, 200);                       // C → the B end of J1–B: C–B already joined
        Assert.Equal(count, s.P.Segments.Count);
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L3_BranchSplitsTheSegmentAndKeepsAManualRoute()
    {
        var project = Sample.Project();
        // W001 is pinned to a manual route, so the split has to rewrite its list of segments.
        var w = project.Wires[0]; w.RouteMode = "Manuale"; w.RouteSegmentIds = ["AJ", "JB"];
        var s = new Studio(project);
        s.Tool(EditorTool.Branch);
        // The branch starts on JB (J1 at 300, B at 500) and is pulled downward.
        s.Drag(380, 200, 380, 320);
        var jb = s.Seg("JB");
        var tail = s.P.Segments.Single(x => x.FromId == jb.ToId && x.ToId == s.Node("B").Id);
        // JB keeps its id and its first part; together with the new tail it still adds up to the
        // original 200 mm.
        Assert.Equal(200, jb.LengthMm + tail.LengthMm);
        Assert.True(jb.LengthMm is > 0 and < 200);
        Assert.Equal(["AJ", "JB", tail.Id], s.P.Wires[0].RouteSegmentIds);
        var route = HarnessRouting.Resolve(s.P, s.P.Wires[0]);
        // AJ's 100 mm plus the two parts of JB give the unchanged 300 mm.
        Assert.True(route.IsValid); Assert.Equal(300, route.LengthMm);
        Assert.Contains(s.P.Segments, x => x.FromId == jb.ToId && x.SegmentType == "Diramazione");
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L4_QuickConnectorConvertsAFreeEndAndIsPlacedOnEmptyGround()
    {
        var project = Sample.Project();
        var end = new HarnessNode { Name = "END9", Kind = NodeKind.Junction, X = 600, Y = 300 };
        // Nodes[2] is the start of BE, so END9 is a free end hanging off that node.
        project.Nodes.Add(end); project.Segments.Add(new HarnessSegment { Id = "BE", FromId = project.Nodes[2].Id, ToId = end.Id, LengthMm = 90 });
        // The window loads its own copy of the project, so END9 is fetched again from it.
        var s = new Studio(project); end = s.P.Nodes.First(n => n.Id == end.Id);
        s.Window.GetLogicalDescendants().OfType<MenuItem>().First(m => (m.Header as string)?.StartsWith("Connettore rapido") == true).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        s.Click(600, 300);                                 // right on the free end
        // The free end becomes a two-pin connector, named with the first free CON number.
        Assert.Equal((NodeKind.Connector, "CON1", 2), (end.Kind, end.Name, end.PinCount));
        s.Click(100, 200);                                 // an existing connector stays as it is
        Assert.Equal(("A", "P-A"), (s.Node("A").Name, s.Node("A").ConnectorPart));
        // The new connector lands at (700, 100), not at the clicked (703, 97).
        s.Click(703, 97);
        Assert.Equal((700.0, 100.0, "CON2"), (s.P.Nodes.Last().X, s.P.Nodes.Last().Y, s.P.Nodes.Last().Name));
        // Delete acts on the selection, which is the CON2 just placed.
        s.Window.KeyPress(Key.Delete, RawInputModifiers.None); TestApp.Pump();
        s.Click(703, 297);                                 // the deleted CON2's name is free again
        // The new connector takes the CON2 name that the deletion freed.
        Assert.Equal(["CON1", "CON2"], s.P.Nodes.Where(n => n.Name.StartsWith("CON")).Select(n => n.Name));
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L6_RotateResizeAndFlipWithHandlesKeysAndFields()
    {
        var s = new Studio(); var a = s.Node("A");
        // The handles only exist on a selected connector.
        s.Click(100, 200);
        s.Drag(100 + 27.5 + 11, 200, 100 + 27.5 + 11 + 38.5, 200);   // right resize handle, in Select
        // The drag starts on the right handle, 11 px outside A's 27.5 half-width, and ends 38.5 px
        // further out; the scale becomes 1.7.
        Assert.Equal(1.7, a.ConnectorScale, 3);
        // The rotation handle sits 32 px above the scaled top edge: at scale 1.7, 200 − 36·1.7/2 −
        // 32 = 137.4.
        double top = 200 - 36 * a.ConnectorScale / 2 - 32;
        // Dragged from above the centre to the right of it, the handle turns A by exactly 90°.
        s.Drag(a.X, top, a.X + 80, a.Y);                  // rotation handle a quarter turn
        Assert.Equal(90, a.RotationDeg, 3);
        s.Window.KeyPress(Key.R, RawInputModifiers.None); TestApp.Pump();
        s.Window.KeyPress(Key.R, RawInputModifiers.Alt); TestApp.Pump();
        // Starting at 90°, R and Alt+R together add 16°; Shift+R then takes 15° away, leaving 91°.
        Assert.Equal(106, a.RotationDeg, 3);
        s.Window.KeyPress(Key.R, RawInputModifiers.Shift); TestApp.Pump();
        Assert.Equal(91, a.RotationDeg, 3);
        // A negative angle typed in the field is stored as 360 − 45 = 315.
        Studio.Commit(s.FieldAfter("Rotazione [gradi]"), "-45");
        Assert.Equal(315, a.RotationDeg);
        Studio.Press(s.Button("↔ Ribalta orizzontale"));
        Assert.True(a.FlipHorizontal);
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L7_CurvePointAddedDraggedRemovedAndCurveReset()
    {
        var s = new Studio(); var jb = s.Seg("JB");
        s.Click(440, 200);                                 // selects
        // A second click on an already selected segment adds a curve point instead of selecting it
        // again.
        s.Click(420, 200);                                 // second click adds a point
        var point = Assert.Single(jb.CurvePoints);
        s.Drag(point.X + 6, point.Y, point.X + 6, point.Y - 60);   // grabbed off-centre: not a double-click
        // The 60 px upward drag moves the point to y = 140.
        Assert.Equal(140, point.Y, 0);
        Assert.True(jb.HasManualCurve);
        // Two clicks on the same spot, in quick succession, form a double-click, which removes the
        // point.
        s.Click(point.X, point.Y); s.Window.MouseDown(s.At(point.X, point.Y), MouseButton.Left); s.Window.MouseUp(s.At(point.X, point.Y), MouseButton.Left); TestApp.Pump();
        Assert.Empty(jb.CurvePoints);
        // Resetting the curve clears the manual flag even when no points are left.
        Studio.Press(s.Button("Ripristina curva automatica"));
        Assert.False(jb.HasManualCurve);
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L8_CableExitSetByClickDraggedAndSavedToTheLibrary()
    {
        // The folder is written into the real library root so that "save to library" can be read
        // back through GetAnchorDefaults.
        var folder = Path.Combine(ConnectorLibraryWindow.Root, "IMG_LAYTEST"); Directory.CreateDirectory(folder);
        using (var bitmap = new SKBitmap(100, 50)) { bitmap.Erase(SKColors.DarkGray); using var png = File.Create(Path.Combine(folder, "SIDE.png")); bitmap.Encode(png, SKEncodedImageFormat.Png, 100); }
        File.WriteAllText(Path.Combine(folder, "info.json"), "{\"exitX\":-0.5,\"exitY\":0}");
        // The node starts with its exit on the left edge (−0.5), matching info.json.
        var project = Sample.Project(); project.Nodes[0].ConnectorVisualKey = "IMG_LAYTEST"; project.Nodes[0].CableExitX = -0.5;
        var s = new Studio(project); var a = s.Node("A");
        s.Click(100, 200);                                 // drawn 90×45
        Studio.Press(s.Button("IMPOSTA USCITA CAVI"));
        // 145 is A's centre 100 plus half of the 90 px width, so the click sets the right edge: X
        // 0.5, Y 0.
        s.Click(145, 200);
        Assert.Equal((0.5, 0.0), (a.CableExitX, a.CableExitY));
        // 222.5 is 200 plus half of the 45 px height, so the centre of the bottom edge gives (0,
        // 0.5).
        s.Drag(145, 200, 100, 222.5);                      // the green exit point, dragged to the bottom edge
        Assert.Equal((0.0, 0.5), (a.CableExitX, a.CableExitY));
        Studio.Press(s.Button("Salva uscita nella libreria"));
        Assert.Equal((0.0, 0.5), ConnectorLibraryWindow.GetAnchorDefaults("IMG_LAYTEST"));
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L9_LengthLabelDraggedAlongAndLengthSetByFieldAndMenu()
    {
        var s = new Studio(); var jb = s.Seg("JB");
        // Selecting JB first makes its length label draggable.
        s.Click(440, 200);
        // The label is dragged from near JB's start to x = 440, well toward the B end.
        s.Drag(381, 183, 440, 183);
        Assert.InRange(jb.LengthLabelPosition, 0.75, 0.95);
        // A comma decimal is accepted: "250,5" is stored as 250.5.
        Studio.Commit(s.FieldAfter("Lunghezza reale [mm]"), "250,5");
        Assert.Equal(250.5, jb.LengthMm);
        // Right-clicking on JB opens its context menu; Menu then picks the item.
        s.RightClick(330, 200);
        s.Menu("Imposta lunghezza");
        var dialog = s.Dialog();
        TestApp.Find<NumericUpDown>(dialog, "CableLength").Value = 320;
        Studio.Press(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Applica")); 
        Assert.Equal(320, jb.LengthMm);
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L10_CatalogueCoveringMarkedAtThePitchThenRemoved()
    {
        var project = Sample.Project(); project.Segments[1].LengthMm = 600;
        var s = new Studio(project); var jb = s.Seg("JB");
        s.Click(440, 200);
        // The catalogue step is called directly through reflection, with the segment and a
        // catalogue item.
        s.Call("ApplyCovering", jb, new ComponentCatalogItem { Key = "COV1", Part = "DR-25 1/2", Manufacturer = "TE", Category = "Covering" });
        Assert.Equal(("DR-25 1/2", "COV1"), (jb.Sleeve, jb.SleeveCatalogKey));
        // The value only lands once the field loses focus, so that event is raised by hand after
        // setting it.
        foreach (var (name, value) in new[] { ("SleevePrintRepeatCm", 10m), ("SleevePrintMultiplier", 0.5m) })
        {   // a typed value lands when the field is left
            var field = s.Logical<NumericUpDown>(name); field.Value = value; field.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent)); TestApp.Pump();
        }
        // A 10 cm repeat with a multiplier of 0.5 gives marks every 200 mm.
        Assert.Equal(200, SleevePrinting.PitchMm(jb));
        var arc = new HarnessArc(s.Canvas.SurfacePath(jb));
        // The private method returns centre and width pairs along the drawn arc, for the given
        // marking text and a size of 5.0.
        var marks = (System.Collections.IList)typeof(HarnessCanvas).GetMethod("SleeveMarkingPositions", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(s.Canvas, [jb, arc, SleeveMarking.TextFor(jb.Sleeve), 5.0])!;
        var centres = marks.Cast<(double Center, double Width)>().Select(m => m.Center).ToList();
        Assert.Equal(3, centres.Count);                     // at 100, 300 and 500 of the 600 mm
        // Marks are placed in real millimetres and then scaled to the drawing: each gap equals arc
        // length × 200/600.
        Assert.All(centres.Zip(centres.Skip(1)), p => Assert.Equal(arc.Length * 200 / 600, p.Second - p.First, 6));
        s.RightClick(330, 200);
        s.Menu("Rimuovi copertura");
        Assert.Equal("", jb.Sleeve);
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L11_LabelAndHeatShrinkAppliedMovedEditedAndRemoved()
    {
        var s = new Studio(); var jb = s.Seg("JB");
        s.Click(440, 200);
        // The label button works on the selected JB.
        Studio.Press(s.Button("Aggiungi etichetta bianca / gialla"));
        var dialog = s.Dialog();
        TestApp.Find<TextBox>(dialog, "SurfaceText").Text = "IAT";
        Studio.Press(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Applica"));
        var label = Assert.Single(jb.SurfaceItems);
        // A new label defaults to kind "Label" and colour "Giallo".
        Assert.Equal(("Label", "IAT", "Giallo"), (label.Kind, label.Text, label.Color));
        // A heat shrink from the catalogue is placed at a canvas point; null means a new item
        // rather than an edit.
        _ = s.Call("EditSurfaceItem", jb, null, new ComponentCatalogItem { Key = "HS1", Part = "RNF-100 3/16", Category = "Heat Shrink", Description = "Black heat shrink" }, new Point(300 + 40 + 40, 240));
        Studio.Press(s.Dialog().GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Applica"));
        var shrink = jb.SurfaceItems.Last();
        Assert.Equal(("Heat Shrink", "RNF-100 3/16", "Nero"), (shrink.Kind, shrink.Part, shrink.Color));
        Assert.InRange(shrink.Position, 0.1, 0.4);
        // JB is drawn from J1 at 300 to B's left edge at 462.5, so its middle is 381.25.
        double x = 300 + (462.5 - 300) * 0.5;              // the label in the middle of JB, dragged along
        // With nothing selected there is no curve handle on JB, so the press lands on the label
        // itself.
        s.Click(700, 50);                                  // unselected: no curve handle over the label
        s.Drag(x, 200, x + 50, 200);
        Assert.InRange(jb.SurfaceItems[0].Position, 0.7, 0.95);
        // The list button's caption shows the label's colour and text.
        Studio.Press(s.Button("Etichetta Giallo: IAT"));
        dialog = s.Dialog();
        TestApp.Find<TextBox>(dialog, "SurfaceText").Text = "BOOST";
        Studio.Press(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Applica"));
        // Editing changes the text in place and keeps the item's Id.
        Assert.Equal(("BOOST", label.Id), (jb.SurfaceItems[0].Text, jb.SurfaceItems[0].Id));
        // The label's drawn x is taken from its stored position, so the right-click hits it
        // wherever the drag left it.
        var at = 300 + (462.5 - 300) * jb.SurfaceItems[0].Position;
        s.RightClick(at, 200);
        s.Menu("Rimuovi etichetta");
        Assert.Equal([shrink.Id], jb.SurfaceItems.Select(i => i.Id));
        // No assertion follows. The window only has to redraw a J1–B that is about 12 px long
        // before it closes.
        s.Node("B").X = 340; s.Click(700, 50);              // J1–B is now about 12 px long on screen
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L12_AccessoryAttachedToAConnectorFollowsItAndStandsForItInRoutes()
    {
        var project = Sample.Project(); project.Wires[2].FromConnector = "A";   // W003 runs A → C
        var s = new Studio(project); var c = s.Node("C");
        // The accessory attaches to whichever node is selected, here C.
        s.Click(300, 400);
        s.Canvas.AddCatalogAccessory("BOOT1", "202K121", "Boot");
        var boot = s.P.Nodes.Last();
        Assert.Equal((NodeKind.Accessory, c.Id, "Boot"), (boot.Kind, boot.AttachedNodeId, boot.PartCategory));
        Assert.Same(boot, s.Canvas.Selected);
        // The boot is drawn on top of C, so the drag moves only the boot, leaving an offset of (0,
        // 60) from C.
        s.Drag(300, 400, 300, 460);                        // the boot, on top, is moved off the connector
        Assert.Equal((0.0, 60.0), (boot.AccessoryOffsetX, boot.AccessoryOffsetY));
        // The press at (310, 395) is on C but off the boot, which now sits 60 px lower.
        s.Drag(310, 395, 200, 300);                        // the connector moves; the boot goes with it
        Assert.Equal((200.0, 300.0), (c.X, c.Y));
        // The boot follows C: (200, 300) plus its (0, 60) offset is (200, 360).
        s.Click(200, 360);
        Assert.Same(boot, s.Canvas.Selected);
        s.P.Segments.Single(x => x.Id == "JC").ToId = boot.Id;  // a segment ending on the boot reaches C
        Assert.True(HarnessRouting.Resolve(s.P, s.P.Wires[2]).IsValid);
        // J1 sits at (300, 200); its menu offers the boot item.
        s.RightClick(300, 200);                            // a branch point offers a boot
        Assert.Contains(TestApp.Shown!.Items.OfType<MenuItem>(), m => (string?)m.Header == "Applica soffietto / giunto");
        TestApp.Shown.Close();
        s.P.Segments.RemoveAll(x => x.Id != "AJ");          // J1 is left with AJ alone
        // With only AJ left, J1 is selected and the new accessory attaches to J1.
        s.Click(300, 200); s.Canvas.AddCatalogAccessory("BOOT2", "202K121", "Boot");
        var joint = s.P.Nodes.Last();
        Assert.Equal(s.Node("J1").Id, joint.AttachedNodeId);
        // (200, 200) is the middle of AJ. Deleting the segment also deletes J1, which nothing else
        // uses.
        s.Click(200, 200); s.Window.KeyPress(Key.Delete, RawInputModifiers.None); TestApp.Pump();   // AJ goes, and J1 with it
        Assert.DoesNotContain(s.P.Nodes, n => n.Name == "J1");
        // The accessory is detached but stays where J1 was, at (300, 200).
        Assert.Equal(("", 300.0, 200.0), (joint.AttachedNodeId, joint.X, joint.Y));
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L14_CopyPasteDuplicateAndDeleteRefusedForAConnectedPoint()
    {
        var s = new Studio(); int nodes = s.P.Nodes.Count;
        s.Click(300, 400);
        // Paste places the copy 35 px right and 35 px down from C at (300, 400), with a new Id and
        // the first free CON name.
        s.Window.KeyPress(Key.C, RawInputModifiers.Control); s.Window.KeyPress(Key.V, RawInputModifiers.Control); TestApp.Pump();
        var pasted = s.P.Nodes.Last();
        Assert.Equal(("CON1", 335.0, 435.0), (pasted.Name, pasted.X, pasted.Y));
        Assert.NotEqual(s.Node("C").Id, pasted.Id);
        s.RightClick(335, 435);
        s.Menu("Duplica");
        Assert.Equal("CON2", s.P.Nodes.Last().Name);
        // Delete removes the selected duplicate, leaving only the pasted node.
        s.Window.KeyPress(Key.Delete, RawInputModifiers.None); TestApp.Pump();
        Assert.Equal(nodes + 1, s.P.Nodes.Count);
        s.Click(100, 200);
        // A has segments, so the delete is refused and A stays.
        s.Window.KeyPress(Key.Delete, RawInputModifiers.None); TestApp.Pump();
        Assert.Contains(s.P.Nodes, n => n.Name == "A");
        Assert.True(s.Says("Punto collegato"));
        s.Window.Close();
    }

    [AvaloniaFact]
    public void L16_WiresThroughASegment_ReserveEdited_ManualRouteChosenAndItsLengthShown()
    {
        // Gauge and voltage class are set before loading, to check that the wire table's combos
        // keep them.
        var p = Sample.Project(); p.Wires[0].WireGauge = 22; p.Wires[0].WireVoltageClass = "SENSE";
        var s = new Studio(p); var w = s.P.Wires[0];
        s.Click(440, 200);
        // JB is selected, so the table lists the wires running through it.
        Studio.Press(TestApp.Find<Button>(s.Window, "SegmentPhysicalWires"));
        var table = s.Dialog();
        Assert.Equal("SOLTABEX | Fili nel tratto", table.Title);
        Assert.Single(table.GetVisualDescendants().OfType<Button>(), b => b.Name == "EditPhysicalWireRoute");
        s.Window.MouseMove(new Point(-50, -50)); table.MouseMove(new Point(300, 300));   // the pointer is on the table, off the main window
        // Focuses the inner TextBox of the first NumericUpDown, selects its text and types each
        // digit as text input.
        void Type(string digits) { var box = table.GetVisualDescendants().OfType<NumericUpDown>().First().GetVisualDescendants().OfType<TextBox>().First(); box.Focus(); box.SelectAll(); foreach (var digit in digits) table.KeyTextInput(digit.ToString()); }
        // Tab moves the focus away, and leaving the field commits the typed value.
        Type("225"); table.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null); TestApp.Pump();
        Assert.Equal(225, w.ExtraLengthMm);   // typed, then left: stored whole
        Type("250");
        var up = table.GetVisualDescendants().OfType<RepeatButton>().First(b => b.Name == "PART_IncreaseButton");
        var arrow = up.TranslatePoint(new Point(up.Bounds.Width / 2, up.Bounds.Height / 2), table)!.Value;
        // 250 is committed first, and the increase arrow then steps it to 275.
        table.MouseDown(arrow, MouseButton.Left); table.MouseUp(arrow, MouseButton.Left); TestApp.Pump();   // the arrow, pressed while typing, commits at once
        Assert.Single(table.GetVisualDescendants().OfType<NumericUpDown>());
        Assert.Equal((275.0, 22, "SENSE"), (w.ExtraLengthMm, w.WireGauge, w.WireVoltageClass));   // the row's combos show and keep them
        var colour = table.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == "Rosso");
        Studio.Commit(colour, "Blu");
        var gauge = table.GetVisualDescendants().OfType<ComboBox>().First(c => c.Text == "AWG 22");
        // "AWG x" can't be parsed, so the gauge stays 22.
        gauge.Text = "AWG x"; gauge.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent)); TestApp.Pump();   // not a number: the gauge stays
        Assert.Equal(("Blu", 22), (w.Color, w.WireGauge));
        Studio.Press(table.GetVisualDescendants().OfType<Button>().First(b => b.Name == "EditPhysicalWireRoute"));
        var route = s.Dialog();
        TestApp.Find<ComboBox>(route, "WireRouteMode").SelectedItem = "Manuale";
        var available = TestApp.Find<ListBox>(route, "AvailableRouteSegments");
        foreach (var id in new[] { "AJ", "JB" })
        {
            // Entries are picked by their display text: "A →" for AJ and "J1 → B" for JB.
            available.SelectedItem = available.ItemsSource!.Cast<object>().First(e => e.ToString()!.StartsWith(id == "AJ" ? "A →" : "J1 → B"));
            Studio.Press(TestApp.Find<Button>(route, "AppendRouteSegment"));
        }
        // The manual route of 300 mm plus the 275 mm reserve gives the 575 mm reported after
        // applying.
        Assert.Contains("percorso 300 mm + riserva 275 mm", TestApp.Find<TextBlock>(route, "RouteStatus").Text);
        Studio.Press(TestApp.Find<Button>(route, "ApplyWireRoute"));
        Assert.Equal("Manuale", w.RouteMode); Assert.Equal(["AJ", "JB"], w.RouteSegmentIds);
        Assert.True(s.Says("Percorso W001 aggiornato: 575 mm"));
        table.Close(); s.Window.Close();
    }

    [AvaloniaFact]
    public void L17_LayupSavedOnMotorsportRefusedOnClassic()
    {
        var project = Sample.Project(); project.BuildMode = HarnessBuildMode.Motorsport;
        var s = new Studio(project);
        void Open() => s.Window.GetLogicalDescendants().OfType<MenuItem>().First(m => (string?)m.Header == "Costruzione Motorsport").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Open(); var layup = s.Dialog();
        Assert.IsType<LayupWindow>(layup);
        // TextBoxes inside ComboBoxes are left out, so the indexes count only the dialog's own
        // fields; boxes[0] is the run length.
        var boxes = layup.GetVisualDescendants().OfType<TextBox>().Where(t => t.FindAncestorOfType<ComboBox>() == null).ToList();
        boxes[0].Text = "1500";
        Studio.Press(layup.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Salva nel progetto"));
        Assert.Equal(1500, s.P.Layup.RunLengthMm);
        Assert.Contains(TestApp.Texts(layup), t => t.StartsWith("MOTORSPORT") && t.Contains("salvate nel progetto"));
        // A quantity field gets "2,5", and saving is refused because the quantity must be a whole
        // number.
        boxes[2].Text = "2,5";
        Studio.Press(layup.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Salva nel progetto"));
        Assert.Contains(TestApp.Texts(layup), t => t.StartsWith("ERRORE: Quantità intera"));
        layup.Close(); s.Window.Close();

        project = Sample.Project(); project.BuildMode = HarnessBuildMode.Classic;
        // In a Classic project the menu opens no dialog; it only writes a status message.
        s = new Studio(project); Open(); TestApp.Pump();
        Assert.Empty(s.Window.OwnedWindows);
        Assert.True(s.Says("solo per progetti MOTORSPORT"));
        s.Window.Close();
    }
}
