/*
 * Builds the wiring-diagram page for a HarnessProject: a toolbar, a wire picker with display
 * toggles, a zoomable scrolling canvas and a status line. View state for each project (the built
 * scene, the wire and connector selection, a one-shot focus target, zoom and scroll offset) is
 * kept in a Session tied to the project. Calling Create again restores that state instead of
 * starting fresh. The scene is rebuilt only when a JSON signature of the diagram data changes.
 * FocusConnector and SelectWire only write into the session, so they take effect when Create next
 * builds the page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ValmeLix.Models;

namespace ValmeLix;

internal static class WiringDiagramView
{
    /// <summary>
    /// The table is keyed by object identity and holds its projects weakly, so a project's Session
    /// can be collected along with the project.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HarnessProject, Session> Sessions = new();

    private sealed class Session
    {
        public DiagramScene? Scene;
        public string? Selected;
        public string? SelectedNode;
        public string? FocusNode;
        public string Signature = "";
        public double Scale = 0.8;
        public Vector Offset;
    }

    /// <summary>
    /// Only electrical nodes and the listed fields are serialized, so edits to anything else leave
    /// the signature equal and the cached scene is reused.
    /// </summary>
    private static string Signature(HarnessProject p) => System.Text.Json.JsonSerializer.Serialize(new
    {
        p.MasterConnectorId,
        Nodes = p.Nodes.Where(n => n.IsElectrical).Select(n => new { n.Id, n.Name, n.Kind, n.PinCount, n.ConnectorPart, n.Pins }),
        p.Wires, p.DiagramConnectors, p.DiagramSplices, p.DiagramRoutes, p.DiagramLabels, p.DiagramShowAllPins
    });

    /// <summary>
    /// FocusNode is a one-shot request; the attach handler in Create scrolls to it once and then
    /// clears it.
    /// </summary>
    internal static void FocusConnector(HarnessProject project, string id)
    {
        var session = Sessions.GetOrCreateValue(project);
        session.Selected = null;
        session.SelectedNode = id;
        session.FocusNode = id;
    }

    /// <summary>
    /// Clears the node selection but leaves any pending FocusNode untouched.
    /// </summary>
    internal static void SelectWire(HarnessProject project, string id)
    {
        var session = Sessions.GetOrCreateValue(project);
        session.Selected = id;
        session.SelectedNode = null;
    }

    internal static Control Create(HarnessProject project, Action addWire, Action openWireList,
        Action beforeEdit, Action? addConnector = null, Action<HarnessNode>? editConnector = null,
        Action<HarnessNode, int, HarnessNode, int>? connectPins = null, Action? exportPdf = null)
    {
        var session = Sessions.GetOrCreateValue(project);
        var signature = Signature(project);
        // The scene is reused when nothing relevant changed, so in-canvas edits and routes survive
        // re-creation of the page.
        if (session.Scene == null || session.Signature != signature)
        {
            session.Scene = DiagramScene.Build(project, project.DiagramShowAllPins);
            session.Signature = signature;
        }

        var root = new Grid { Margin = new Thickness(12), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
        void Row(Control c, int r) { Grid.SetRow(c, r); root.Children.Add(c); }
        Row(new TextBlock { Text = "02  |  WIRING DIAGRAM", FontSize = 21, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 8) }, 0);
        var tools = new WrapPanel { Orientation = Orientation.Horizontal };
        Button Button(string title, Action click)
        {
            var b = new Button { Content = title, Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 7, 6) };
            b.Click += (_, _) => click();
            tools.Children.Add(b);
            return b;
        }
        var status = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#526879")), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) };
        // Declared before assignment so the scene-updated callback can refer to the canvas. That
        // callback adopts the canvas scene and refreshes the signature, so the next Create does
        // not rebuild over those edits.
        WiringDiagramCanvas? drawing = null;
        drawing = new WiringDiagramCanvas(project, session.Scene, beforeEdit, () =>
        {
            session.Scene = drawing!.Scene;
            session.Signature = Signature(project);
        });
        drawing.Status += value => status.Text = value;
        if (addConnector != null)
            Button("+ SPINA", addConnector);
        if (editConnector != null)
        {
            drawing.ConnectorActivated += editConnector;
            Button("CONFIGURA SPINA", () =>
            {
                // Only a node of kind Connector counts; a selected splice or other node falls
                // through to the hint.
                var connector = project.Nodes.FirstOrDefault(n => n.Id == drawing.SelectedNodeId && n.Kind == NodeKind.Connector);
                if (connector != null) editConnector(connector);
                else status.Text = "Seleziona una spina oppure fai doppio clic sul suo riquadro.";
            });
        }
        if (connectPins != null)
            drawing.ConnectionRequested += connectPins;
        Button("+ FILO", addWire);
        Button("COLLEGA PIN", () => drawing.ShowAllPins(true));
        Button("+ DEVIAZIONE 90°", () =>
        {
            drawing.BendMode = !drawing.BendMode;
            status.Text = drawing.BendMode ? "Clicca un tratto libero del filo per inserire una deviazione." : "Deviazione disattivata.";
        });
        Button("RICALCOLA CORSIE", () => drawing.Rebuild(true));
        if (exportPdf != null)
            Button("PDF SCHEMA", exportPdf).Name = "DiagramExportPdf";
        Row(tools, 1);
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("190,Auto,Auto,*"), Margin = new Thickness(0, 0, 0, 6) };
        // Index 0 is the "all wires" entry, so picker index k > 0 maps to ids[k], and index 0
        // selects nothing. The list is taken from the scene's traces at this point.
        var ids = new[] { "Tutti i fili" }.Concat(drawing.Scene.Traces.Select(t => t.Wire.Id)).ToArray();
        var picker = new ComboBox { ItemsSource = ids, SelectedIndex = 0, MinWidth = 180, MaxDropDownHeight = 340 };
        // Guards against echo: when the canvas selection moves the picker, the picker's
        // SelectionChanged must not call Select again.
        var syncing = false;
        actions.Children.Add(picker);
        var only = new CheckBox { Content = "Solo selezionato", Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(only, 1);
        actions.Children.Add(only);
        var codes = new CheckBox { Content = "Codici fili", IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(codes, 2);
        actions.Children.Add(codes);
        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#075EB6")) };
        Grid.SetColumn(detail, 3); actions.Children.Add(detail);
        Row(actions, 2);
        syncing = false;
        picker.SelectionChanged += (_, _) => { if (!syncing) drawing.Select(picker.SelectedIndex > 0 ? ids[picker.SelectedIndex] : null); };
        drawing.SelectionChanged += () =>
        {
            session.Selected = drawing.SelectedId;
            session.SelectedNode = drawing.SelectedNodeId;
            detail.Text = drawing.SelectionDescription();
            syncing = true;
            // IndexOf gives -1 for a null or unlisted wire id, which Max turns into the
            // placeholder entry.
            picker.SelectedIndex = Math.Max(0, Array.IndexOf(ids, drawing.SelectedId));
            syncing = false;
        };
        only.IsCheckedChanged += (_, _) => { drawing.OnlySelected = only.IsChecked == true; drawing.InvalidateVisual(); };
        codes.IsCheckedChanged += (_, _) => { drawing.ShowCodes = codes.IsChecked == true; drawing.InvalidateVisual(); };
        // Copied first because Select can raise SelectionChanged, whose handler overwrites
        // session.SelectedNode.
        var selectedNode = session.SelectedNode;
        drawing.Select(session.Selected);
        if (selectedNode != null) drawing.SelectNode(selectedNode);
        // With Fill, the explicit Width and Height set by ApplyZoom are what scale the canvas on
        // screen.
        var viewbox = new Viewbox { Child = drawing, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        var viewport = new ScrollViewer { Content = viewbox, Background = Brushes.White, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        var view = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var zoomTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 0, 0, 5) };
        var zoomLabel = new TextBlock { MinWidth = 55, VerticalAlignment = VerticalAlignment.Center };
        var scale = session.Scale;
        // Clamps to 0.1–3 and stores the result in the session. For example, 2.8 × 1.2 = 3.36
        // becomes 3. The viewbox is sized to the canvas size times the scale, and 0.8 is shown as
        // "80%".
        void ApplyZoom(double value)
        {
            scale = Math.Clamp(value, 0.1, 3);
            session.Scale = scale;
            drawing.Zoom = scale;
            viewbox.Width = drawing.Width * scale;
            viewbox.Height = drawing.Height * scale;
            zoomLabel.Text = $"{scale * 100:0}%";
        }
        void ZoomButton(string title, Action click)
        {
            var b = new Button { Content = title, Padding = new Thickness(9, 4) };
            b.Click += (_, _) => click();
            zoomTools.Children.Add(b);
        }
        // Each step is a factor of 1.2, so from 100% the minus button gives about 83%.
        ZoomButton("−", () => ApplyZoom(scale / 1.2));
        zoomTools.Children.Add(zoomLabel);
        ZoomButton("+", () => ApplyZoom(scale * 1.2));
        ZoomButton("100%", () => ApplyZoom(1));
        // Fits the canvas width into the viewport width less 18. For example, a 1018-wide viewport
        // and a 2000-wide canvas give 0.5, then scroll back to the left edge.
        ZoomButton("LARGHEZZA", () => { ApplyZoom((viewport.Bounds.Width - 18) / drawing.Width); viewport.Offset = new Vector(0, viewport.Offset.Y); });
        ZoomButton("TUTTO", () => { ApplyZoom(Math.Min((viewport.Bounds.Width - 18) / drawing.Width, (viewport.Bounds.Height - 18) / drawing.Height)); viewport.Offset = new Vector(); });
        ZoomButton("CENTRA FILO", () =>
        {
            // Needs a selected wire whose trace has at least two points, or the button does
            // nothing.
            var trace = drawing.Scene.Traces.FirstOrDefault(t => t.Wire.Id == drawing.SelectedId && t.Points.Count > 1);
            if (trace == null) return;
            var minX = trace.Points.Min(p => p.X); var minY = trace.Points.Min(p => p.Y);
            var width = trace.Points.Max(p => p.X) - minX; var height = trace.Points.Max(p => p.Y) - minY;
            // Each extent is floored at 100 and the zoom is capped at 1.2. With a 900×600 viewport
            // and a 300×20 trace, the candidates are min(800/300, 500/100) ≈ 2.67, which is capped
            // to 1.2.
            ApplyZoom(Math.Min(1.2, Math.Min((viewport.Bounds.Width - 100) / Math.Max(100, width), (viewport.Bounds.Height - 100) / Math.Max(100, height))));
            // Laid out first, so the scroll extent has the new size; scale is already the new value.
            viewport.UpdateLayout();
            // Puts the trace's top-left corner 50 pixels inside the view, never scrolling past
            // zero.
            viewport.Offset = new Vector(Math.Max(0, minX * scale - 50), Math.Max(0, minY * scale - 50));
        });
        var freePins = new CheckBox { Content = "Pin liberi", IsChecked = project.DiagramShowAllPins, VerticalAlignment = VerticalAlignment.Center };
        // The box is written back from drawing.AllPins, so it shows the state the canvas actually
        // accepted.
        freePins.IsCheckedChanged += (_, _) => { drawing.ShowAllPins(freePins.IsChecked == true); freePins.IsChecked = drawing.AllPins; };
        zoomTools.Children.Add(freePins);
        zoomTools.Children.Add(new TextBlock { Text = "CTRL + rotellina: zoom  ·  tasto destro: trascina il foglio", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        StudioTheme.ArrangeDiagramTools(tools, zoomTools);
        view.Children.Add(zoomTools);
        var border = new Border { Child = viewport, BorderBrush = new SolidColorBrush(Color.Parse("#CCD6E0")), BorderThickness = new Thickness(1), MinHeight = 80 };
        Grid.SetRow(border, 1); view.Children.Add(border);
        Row(view, 3);
        // Shows a start hint while the project has no connector. Otherwise it shows routed wires
        // as traces minus unrouted over the project's wire count.
        void UpdateStatus()
        {
            status.Text = project.Nodes.All(n => n.Kind != NodeKind.Connector)
                ? "Inizia con + SPINA: il componente comparirà anche nella pagina 01. Doppio clic per configurarlo; COLLEGA PIN per tracciare i fili."
                : $"{drawing.Scene.Traces.Count - drawing.Scene.Unrouted}/{project.Wires.Count} fili tracciati · {drawing.Scene.Invalid} non validi · {drawing.Scene.Unrouted} senza corsia. Doppio clic: pinout. Pin blu: collega. Incroci senza punto = fili separati.";
        }
        Row(status, 4);
        // A scene change can change the canvas size, so the zoom is reapplied to resize the
        // viewbox at the current scale.
        drawing.SceneChanged += () =>
        {
            ApplyZoom(scale);
            freePins.IsChecked = drawing.AllPins;
            UpdateStatus();
        };
        ApplyZoom(scale); UpdateStatus();
        // Posted so it runs after layout, when viewport.Bounds is known. A pending focus node is
        // centred horizontally with its top 60 pixels below the view edge. Without one, the saved
        // scroll offset is restored.
        viewport.AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (session.FocusNode != null)
            {
                var box = drawing.Scene.Boxes.FirstOrDefault(b => b.Node.Id == session.FocusNode);
                if (box != null)
                {
                    viewport.Offset = new Vector(Math.Max(0, box.Bounds.Center.X * scale - viewport.Bounds.Width / 2), Math.Max(0, box.Bounds.Y * scale - 60));
                    session.FocusNode = null;
                    return;
                }
            }
            viewport.Offset = session.Offset;
        });
        // Every scroll is saved so a rebuilt page can return to the same place.
        viewport.ScrollChanged += (_, _) => session.Offset = viewport.Offset;
        // Registered with handledEventsToo so Ctrl+wheel zooms even when a child handled the
        // wheel. The content point under the pointer stays fixed. For example, offset 100, pointer
        // 200 and scale 1→1.15 give (100 + 200) × 1.15 − 200 = 145.
        root.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
            e.Handled = true;
            var point = e.GetPosition(viewport);
            var oldScale = scale;
            var oldOffset = viewport.Offset;
            ApplyZoom(scale * Math.Pow(1.15, e.Delta.Y));
            viewport.Offset = new Vector(Math.Max(0, (oldOffset.X + point.X) * scale / oldScale - point.X), Math.Max(0, (oldOffset.Y + point.Y) * scale / oldScale - point.Y));
        }, RoutingStrategies.Bubble, true);
        // Drag state shared by the press, move, release and capture-lost handlers below.
        var pan = false; var panStart = new Point(); var offsetStart = new Vector();
        viewport.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Only the right button starts a drag. Capturing the pointer keeps move events
            // arriving while the pointer is outside the viewport.
            if (!e.GetCurrentPoint(viewport).Properties.IsRightButtonPressed) return;
            pan = true; panStart = e.GetPosition(viewport); offsetStart = viewport.Offset;
            e.Pointer.Capture(viewport); e.Handled = true;
        }, RoutingStrategies.Bubble);
        viewport.PointerMoved += (_, e) =>
        {
            if (!pan) return;
            var point = e.GetPosition(viewport);
            // The offset moves opposite to the pointer's travel since the press, clamped so it
            // never goes below zero.
            viewport.Offset = new Vector(Math.Max(0, offsetStart.X + panStart.X - point.X), Math.Max(0, offsetStart.Y + panStart.Y - point.Y));
            e.Handled = true;
        };
        viewport.PointerReleased += (_, e) => { if (!pan) return; pan = false; e.Pointer.Capture(null); e.Handled = true; };
        // Ends the drag if capture is taken away without a release event.
        viewport.PointerCaptureLost += (_, _) => pan = false;
        return root;
    }
}
