/*
 * A control that draws a wiring diagram scene and turns left-button pointer gestures into edits.
 * The scene has boxes for nodes, traces for wires, and a label per wire. Gestures can select wires
 * or nodes, drag boxes, wire segments and labels, insert bends, and connect two free pins. SetSize
 * rebuilds the cached wire geometry and label rectangles, so it must run after any change to Scene
 * or to the saved label positions. Each committed edit calls the beforeEdit callback, applies the
 * change, saves the scene into the project, calls changed and then SetSize. Layout changes rebuild
 * through DiagramScene.Build and are refused when more wires end up unrouted than in the current
 * scene.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ValmeLix.Models;
using static ValmeLix.DiagramScene;

namespace ValmeLix;
/// <summary>Rendering vettoriale e gestione puntatore del diagramma elettrico.</summary>
internal sealed class WiringDiagramCanvas : Control
{
    private readonly HarnessProject _project;
    /// <summary>
    /// Invoked just before an edit is applied to the project or scene, ahead of the mutation
    /// itself.
    /// </summary>
    private readonly Action _beforeEdit;
    /// <summary>
    /// Invoked after the scene has been saved into the project and before SetSize refreshes the
    /// caches.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Rebuilds replace the whole scene, while ApplyRoute replaces the point list of a single trace
    /// in place.
    /// </summary>
    public DiagramScene Scene { get; private set; }
    /// <summary>
    /// SelectedId and SelectedNodeId are kept exclusive: Select clears the node and SelectNode
    /// clears the wire.
    /// </summary>
    public string? SelectedId { get; private set; }
    public string? SelectedNodeId { get; private set; }
    /// <summary>
    /// When set while a wire is selected, the other wires are neither drawn nor hit-tested, and
    /// their labels cannot be grabbed.
    /// </summary>
    public bool OnlySelected { get; set; }
    /// <summary>
    /// Mirrors project.DiagramShowAllPins; only ShowAllPins changes both together, and its value is
    /// passed to every Build.
    /// </summary>
    public bool AllPins { get; set; }
    /// <summary>
    /// One-shot flag: the next wire click inserts a bend instead of starting a segment drag, then
    /// the flag resets.
    /// </summary>
    public bool BendMode { get; set; }
    public event Action<string>? Status;
    public event Action? SelectionChanged;
    public event Action? SceneChanged;
    public event Action<HarnessNode>? ConnectorActivated;
    /// <summary>
    /// Arguments are start node, start pin, end node and end pin; raised only after
    /// ValidateConnection reports no error.
    /// </summary>
    public event Action<HarnessNode, int, HarnessNode, int>? ConnectionRequested;
    public bool ShowCodes { get; set; } = true;
    /// <summary>
    /// Used here only to turn screen-sized hit tolerances into diagram units, for example 7 / Zoom
    /// for wires.
    /// </summary>
    public double Zoom { get; set; } = 1;
    private static readonly IBrush Ink = B("#223441");
    private static readonly IBrush Muted = B("#71808D");
    private static readonly IBrush Blue = B("#086DE0");
    /// <summary>
    /// Cache keyed by text, size, brush and weight; nothing removes entries, so it keeps one per
    /// distinct combination.
    /// </summary>
    private readonly Dictionary<string, FormattedText> _text = [];
    private readonly Dictionary<string, Rect> _labels = [];
    /// <summary>
    /// Holds one entry per wire whose trace has at least two points; DrawWire indexes it directly,
    /// so SetSize must have run for the current traces.
    /// </summary>
    private readonly Dictionary<string, StreamGeometry> _paths = [];
    /// <summary>
    /// Start pin of a pending connection; while set, the pointer draws a rubber band instead of
    /// dragging.
    /// </summary>
    private PinHit? _linkStart;
    private Point _linkCursor;
    /// <summary>
    /// True while the button that started the connection is still held, which tells drag-to-connect
    /// apart from click-then-click.
    /// </summary>
    private bool _linkPressed;
    /// <summary>
    /// Index of the dragged wire segment, or -1 when no segment drag is active.
    /// </summary>
    private int _segment = -1;
    /// <summary>
    /// Pressed sets at most one of the three drag targets per gesture, because it returns right
    /// after setting one.
    /// </summary>
    private DiagramBox? _dragBox;
    private DiagramTrace? _dragWire;
    private DiagramTrace? _dragLabel;
    /// <summary>
    /// Press position, used for the drag threshold and as the origin of the box offset.
    /// </summary>
    private Point _press;
    /// <summary>
    /// Snapped candidate top-left corner of the dragged box; it is committed only on release.
    /// </summary>
    private Point _previewBox;
    /// <summary>
    /// Becomes true once the pointer has moved 4 / Zoom away from the press; until then a release
    /// commits nothing.
    /// </summary>
    private bool _moved;
    /// <summary>
    /// Copy of the dragged trace's points with the moved segment applied, drawn as the preview.
    /// </summary>
    private List<Point>? _previewRoute;
    /// <summary>
    /// Label position along the wire while a label is dragged, as a fraction of the wire's
    /// horizontal length.
    /// </summary>
    private double? _previewFraction;
    public WiringDiagramCanvas(HarnessProject project, DiagramScene scene, Action beforeEdit, Action changed)
    {
        _project = project;
        Scene = scene;
        _beforeEdit = beforeEdit;
        _changed = changed;
        AllPins = project.DiagramShowAllPins;
        Focusable = true;
        ClipToBounds = true;
        // Scene must already be assigned here, because SetSize reads its size and traces.
        SetSize();
        PointerPressed += Pressed;
        PointerMoved += Moved;
        PointerReleased += Released;
        // A connection started by a click has already cleared _linkPressed, so losing capture
        // cancels only a connection being dragged.
        PointerCaptureLost += (_, _) =>
        {
            if (_linkPressed) CancelConnection();
            CancelGesture();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Escape clears the pending connection, any drag and the selection together.
            CancelConnection(); CancelGesture(); Select(null); e.Handled = true;
        };
    }
    static double Distance(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    private FormattedText Text(string s, double size, IBrush brush, bool bold = false)
    {
        // The brush's string form is part of the key, so distinct brush objects that format the
        // same share one entry.
        var key = s + "|" + size + "|" + brush + "|" + bold;
        return _text.TryGetValue(key, out var f) ? f : _text[key] =
            new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI", weight: bold ? FontWeight.SemiBold : FontWeight.Normal), size, brush);
    }
    private void Label(DrawingContext c, string s, Point p, double size, IBrush brush, bool bold = false) => c.DrawText(Text(s, size, brush, bold), p);
    /// <summary>
    /// An id that matches no trace, including null, leaves no wire selected, so Select(null) clears
    /// both kinds of selection.
    /// </summary>
    public void Select(string? id)
    {
        SelectedNodeId = null;
        SelectedId = Scene.Traces.Any(t => t.Wire.Id == id) ? id : null;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }
    /// <summary>
    /// The id is not checked against the scene; DrawBox simply highlights no box if none matches.
    /// </summary>
    public void SelectNode(string? id)
    {
        SelectedId = null;
        SelectedNodeId = id;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }
    public string SelectionDescription()
    {
        // A selected wire takes priority over a node when the status text is built; with neither
        // selected, a usage hint is returned.
        var wire = Scene.Traces.FirstOrDefault(t => t.Wire.Id == SelectedId)?.Wire;
        var node = Scene.Boxes.FirstOrDefault(b => b.Node.Id == SelectedNodeId)?.Node;
        if (wire is not null) return $"{wire.Id}    {wire.FromConnector} / {wire.FromPin}   →   {wire.ToConnector} / {wire.ToPin}    |    {wire.Color} · {wire.SectionMm2:0.##} mm²    {wire.Notes}";
        if (node is not null) return $"{node.Name} · {node.ConnectorPart} · {node.PinCount} vie. Doppio clic: configura pin e collegamenti.";
        return "Clicca un filo per seguirlo. Doppio clic su una spina: configuratore.";
    }
    /// <summary>
    /// The first pass places every label at its saved fraction, or at DefaultFraction when none is
    /// saved. The second pass tries candidate fractions in order for wires without a saved
    /// position. It takes the first rectangle that avoids the earlier labels, each grown by 3, and
    /// every box. Saved labels are never moved but still join the occupied list, so labels placed
    /// later avoid them.
    /// </summary>
    private void SetSize()
    {
        Width = Scene.Width;
        Height = Scene.Height;
        _paths.Clear();
        _labels.Clear();
        foreach (var t in Scene.Traces.Where(t => t.Points.Count > 1))
        {
            _paths[t.Wire.Id] = Geometry(t.Points);
            _labels[t.Wire.Id] = LabelRect(t, _project.DiagramLabels?.GetValueOrDefault(t.Wire.Id)?.X ?? DefaultFraction(t));
        }
        var occupied = new List<Rect>();
        foreach (var t in Scene.Traces.Where(t => t.Points.Count > 1))
        {
            if (_project.DiagramLabels?.ContainsKey(t.Wire.Id) != true)
                foreach (var f in new[] { DefaultFraction(t), .25, .75, .12, .88, .5, .35, .65 })
                {
                    var r = LabelRect(t, f);
                    // If no candidate fits, the label keeps the rectangle computed in the first
                    // pass.
                    if (occupied.All(p => !p.Inflate(3).Intersects(r)) && Scene.Boxes.All(b => !b.Bounds.Intersects(r))) { _labels[t.Wire.Id] = r; break; }
                }
            // Earlier traces in Scene.Traces claim space first, so trace order decides which
            // labels get moved.
            occupied.Add(_labels[t.Wire.Id]);
        }
        // The scene size may have changed, so layout is invalidated as well as the drawing.
        InvalidateMeasure();
        InvalidateVisual();
        SceneChanged?.Invoke();
    }
    /// <summary>
    /// Builds an open, unfilled polyline; the list needs at least one point, because points[0]
    /// starts the figure.
    /// </summary>
    private static StreamGeometry Geometry(IReadOnlyList<Point> points)
    {
        var g = new StreamGeometry();
        using var ctx = g.Open();
        ctx.BeginFigure(points[0], false);
        for (var i = 1; i < points.Count; i++) ctx.LineTo(points[i]);
        ctx.EndFigure(false);
        return g;
    }
    /// <summary>
    /// Drawing order sets the stacking: background and title first, then unselected wires, then
    /// boxes over them, then the selected wire with its end markers, then the previews.
    /// </summary>
    public override void Render(DrawingContext c)
    {
        base.Render(c);
        c.FillRectangle(Brushes.White, new Rect(Bounds.Size));
        Label(c, "FC QUAMERIA  /  WIRING DIAGRAM", new(36, 24), 19, Ink, true);
        Label(c, _project.Name + "  ·  " + _project.Revision, new(36, 52), 13, Muted);
        foreach (var t in Scene.Traces.Where(t => t.Wire.Id != SelectedId && t.Points.Count > 1))
        {
            // With OnlySelected and a selection, every unselected wire is skipped; otherwise they
            // are dimmed to 0.23 opacity whenever something is selected.
            if (OnlySelected && SelectedId != null) continue;
            using (c.PushOpacity(SelectedId == null ? 1 : .23)) DrawWire(c, t, false);
        }
        foreach (var b in Scene.Boxes) DrawBox(c, b);
        var selected = Scene.Traces.FirstOrDefault(t => t.Wire.Id == SelectedId && t.Points.Count > 1);
        if (selected is not null)
        {
            DrawWire(c, selected, true);
            foreach (var e in new[] { selected.Start, selected.End })
            {
                c.DrawEllipse(Brushes.White, new Pen(Blue, 2), e, 6, 6);
                c.DrawEllipse(Blue, null, e, 2.5, 2.5);
            }
        }
        // Box-drag preview: a dashed rectangle at the candidate position, outlined according to
        // CanPlace, and dashed lines from each port to where it would move.
        if (_dragBox is not null && _moved)
        {
            var r = new Rect(_previewBox, _dragBox.Bounds.Size);
            c.DrawRectangle(B("#DDEEFF66"), new Pen(Scene.CanPlace(_dragBox, _previewBox) ? Blue : Brushes.Red, 2, DashStyle.Dash), r);
            var delta = _previewBox - _dragBox.Bounds.Position;
            foreach (var p in _dragBox.Ports.Values) c.DrawLine(new Pen(Blue, 1, DashStyle.Dash), p, p + delta);
        }
        // Segment-drag preview, drawn over everything but the connection rubber band.
        if (_previewRoute is { Count: > 1 }) c.DrawGeometry(null, new Pen(B("#ED7B20"), 3, DashStyle.Dash), Geometry(_previewRoute));
        // The rubber band is an elbow through the mid x. From (100,50) to (300,150) q is 200,
        // giving (100,50), (200,50), (200,150), (300,150). It snaps to a pin within hit range.
        if (_linkStart is { } link)
        {
            var hit = HitPin(_linkCursor);
            var end = hit?.Point ?? _linkCursor;
            var q = (link.Point.X + end.X) / 2;
            Point[] route = [link.Point, new(q, link.Point.Y), new(q, end.Y), end];
            c.DrawGeometry(null, new Pen(Blue, 2.5, DashStyle.Dash), Geometry(route));
            c.DrawEllipse(Blue, new Pen(Brushes.White, 2), link.Point, 6, 6);
            if (hit != null) c.DrawEllipse(Brushes.White, new Pen(Blue, 2), hit.Point, 7, 7);
        }
    }
    private void DrawWire(DrawingContext c, DiagramTrace t, bool selected)
    {
        var g = _paths[t.Wire.Id];
        // The selected wire gets a wide halo under its white casing.
        if (selected) c.DrawGeometry(null, new Pen(B("#B5DBFF"), 9, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), g);
        // The white casing is wider than the coloured stroke, so a wire drawn later visibly cuts
        // across one drawn earlier.
        c.DrawGeometry(null, new Pen(Brushes.White, selected ? 6 : 4.5, lineJoin: PenLineJoin.Round), g);
        c.DrawGeometry(null, new Pen(selected ? Blue : WireBrush(t.Wire.Color), selected ? 3.5 : 1.8, lineJoin: PenLineJoin.Round), g);
        if (!ShowCodes && !selected) return;
        // While its label is being dragged, the trace draws it at the preview fraction instead of
        // the cached rectangle.
        var r = _previewFraction is { } f && _dragLabel == t ? LabelRect(t, f) : _labels[t.Wire.Id];
        c.DrawRectangle(selected ? B("#EAF4FF") : Brushes.White, selected ? new Pen(Blue, .8) : null, r, 3, 3);
        Label(c, WireLabelText(t.Wire), r.Position + new Vector(4, 1), 12, selected ? Blue : Ink, selected);
    }

    private void DrawBox(DrawingContext c, DiagramBox box)
    {
        var b = box.Bounds;
        // A box is highlighted when its node is selected or when the selected wire starts or ends
        // on it.
        var selected = box.Node.Id == SelectedNodeId || Scene.Traces.Any(t => t.Wire.Id == SelectedId && (t.From == box || t.To == box));
        if (box.Junction)
        {
            c.DrawRectangle(B("#EDF1F5"), new Pen(selected ? Blue : Muted, selected ? 2 : 1), b, 5, 5);
            // A junction is drawn as a vertical bar from its first to its last row, with each port
            // joined to it by a short stub.
            c.DrawLine(new Pen(Ink, 5), new(b.Center.X, box.RowY(0)), new(b.Center.X, box.RowY(box.Pins.Count - 1)));
            foreach (var p in box.Ports.Values) { c.DrawLine(new Pen(Ink, 2), p, new(b.Center.X, p.Y)); c.DrawEllipse(Ink, null, p, 3, 3); }
            Label(c, box.Node.Name, new(b.X - 5, b.Y - 22), 13, selected ? Blue : Ink, true);
            return;
        }
        c.DrawRectangle(Brushes.White, new Pen(selected ? Blue : B("#BCCAD5"), selected ? 2 : 1), b, 6, 6);
        // The header band is 43 high, which matches the 44-high grab zone Pressed uses to start a
        // box drag.
        c.DrawRectangle(box.Master ? B("#243B4E") : B("#E9EFF4"), null, new Rect(b.X + 1, b.Y + 1, b.Width - 2, 43), 5, 5);
        Label(c, box.Node.Name, new(b.X + 12, b.Y + 4), 16, box.Master ? Brushes.White : Ink, true);
        var part = box.Node.ConnectorPart;
        // A part text over 30 characters is cut to 28 characters plus an ellipsis.
        if (part.Length > 30) part = part[..28] + "…";
        Label(c, part, new(b.X + 12, b.Y + 25), 11, box.Master ? B("#C5D7E6") : Muted);
        for (var i = 0; i < box.Pins.Count; i++)
        {
            var pin = box.Pins[i]; var y = box.RowY(i);
            var trace = Scene.Traces.FirstOrDefault(t => t.Wire.Id == SelectedId && (t.From == box || t.To == box));
            // The hot row is the pin at this box's end of the selected wire; if both ends are on
            // this box, the From pin is used.
            var hot = trace != null && (trace.From == box ? trace.Wire.FromPin : trace.Wire.ToPin) == pin;
            if (hot) c.FillRectangle(B("#E1EFFF"), new Rect(b.X + 1, y - 11, b.Width - 2, 22));
            var function = box.Node.Pins.FirstOrDefault(p => p.Number == pin)?.Function ?? "";
            // These two placeholder function texts are shown as empty.
            if (function is "NON UTILIZZATO" or "NON ASSEGNATO") function = "";
            if (function.Length > 22) function = function[..20] + "…";
            // A pin number of zero or less is drawn as a dot; master boxes put the number on the
            // right and the function on the left.
            Label(c, pin > 0 ? pin.ToString() : "●", new(box.Master ? b.Right - 34 : b.Left + 10, y - 9), 13, hot ? Blue : Ink, true);
            Label(c, function, new(box.Master ? b.Left + 10 : b.Left + 40, y - 8), 11, Muted);
            if (box.Node.Kind == NodeKind.Connector)
            {
                var occupied = DiagramAuthoring.OccupyingWire(_project, box.Node, pin) is not null;
                // A pin already used by a wire gets a filled grey marker; a free pin gets an open,
                // blue-outlined one.
                c.DrawEllipse(occupied ? B("#CBD5DF") : Brushes.White, new Pen(occupied ? Muted : Blue, 1.2), box.PinPoint(i), 4, 4);
            }
        }
        foreach (var port in box.Ports.Values) c.DrawEllipse(Brushes.White, new Pen(Muted), port, 3, 3);
    }
    /// <summary>
    /// Each call parses the colour and creates a new brush.
    /// </summary>
    public static IBrush WireBrush(string name) => B(WireColorHex(name));
    /// <summary>
    /// Lowercases the name and tests substrings in a fixed order, so the first match wins. A name
    /// containing both "verd" and "blu" gets the "verd" value. A name that matches nothing gets the
    /// final fallback value.
    /// </summary>
    internal static string WireColorHex(string name)
    {
        var n = name.ToLowerInvariant();
        return n.Contains("ross") ? "#CF3434" : n.Contains("verd") ? "#288653" : n.Contains("blu") || n.Contains("azzurr") ? "#3277BC" :
            n.Contains("giall") ? "#AF8700" : n.Contains("aranc") ? "#D57624" : n.Contains("viol") ? "#8557AD" : n.Contains("marr") ? "#986940" :
            n.Contains("bianc") || n.Contains("grig") ? "#7B8792" : "#263542";
    }
    /// <summary>
    /// Measures only the horizontal segments and walks the clamped fraction along them. For (0,0),
    /// (100,0), (100,50), (300,50) the total is 300. A fraction of 0.5 gives a target of 150, the
    /// first segment uses 100, and the point is (150,50). With no horizontal segment it returns
    /// points[0].
    /// </summary>
    internal static Point LabelPoint(IReadOnlyList<Point> points, double fraction)
    {
        var total = points.Zip(points.Skip(1)).Where(p => p.First.Y == p.Second.Y).Sum(p => Math.Abs(p.Second.X - p.First.X));
        var target = Math.Clamp(fraction, 0, 1) * total;
        for (var i = 1; i < points.Count; i++)
        {
            var a = points[i - 1]; var b = points[i];
            if (a.Y != b.Y) continue;
            var len = Math.Abs(b.X - a.X);
            if (target <= len) return new(a.X + Math.Sign(b.X - a.X) * target, a.Y);
            target -= len;
        }
        return points[0];
    }
    private Rect LabelRect(DiagramTrace t, double fraction)
    {
        var p = LabelPoint(t.Points, fraction);
        var w = Text(WireLabelText(t.Wire), 12, Ink, true).Width;
        // The rectangle is centred on the point, padded by 4 on each side and 18 high, and ends 2
        // above the wire.
        return new(p.X - w / 2 - 4, p.Y - 20, w + 8, 18);
    }
    internal static string WireLabelText(HarnessWire wire)
    {
        // Runs of whitespace in the notes collapse to single spaces; null or blank notes leave
        // just the id.
        var text = string.Join(' ', (wire.Notes ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length == 0 ? wire.Id : wire.Id + " · " + text;
    }

    /// <summary>
    /// Returns the centre of the longest horizontal run as a fraction of all horizontal length, and
    /// ties keep the earlier run. Runs of 100 then 200 give a centre at 200 of 300, so about 0.667.
    /// With no horizontal run the result is 0.5.
    /// </summary>
    internal static double DefaultFraction(DiagramTrace t)
    {
        double total = 0, best = 0, center = 0;
        foreach (var (a, b) in t.Points.Zip(t.Points.Skip(1)))
        {
            if (a.Y != b.Y) continue;
            var len = Math.Abs(b.X - a.X);
            if (len > best) { best = len; center = total + len / 2; }
            total += len;
        }
        return total > 0 ? center / total : .5;
    }

    /// <summary>
    /// Inverse of LabelPoint: it projects p onto the nearest horizontal segment and adds the
    /// horizontal length before that segment. The strict comparison keeps the earlier segment when
    /// two are equally close.
    /// </summary>
    private static double FractionAt(DiagramTrace t, Point p)
    {
        var total = t.Points.Zip(t.Points.Skip(1)).Where(l => l.First.Y == l.Second.Y).Sum(l => Math.Abs(l.Second.X - l.First.X));
        double acc = 0, best = double.MaxValue, result = .5;
        foreach (var (a, b) in t.Points.Zip(t.Points.Skip(1)))
        {
            if (a.Y != b.Y) continue;
            var x = Math.Clamp(p.X, Math.Min(a.X, b.X), Math.Max(a.X, b.X));
            var d = Math.Pow(p.X - x, 2) + Math.Pow(p.Y - a.Y, 2);
            if (d < best) { best = d; result = total > 0 ? (acc + Math.Abs(x - a.X)) / total : .5; }
            acc += Math.Abs(b.X - a.X);
        }
        return result;
    }
    public (DiagramTrace? Trace, int Index) HitWire(Point p)
    {
        // Index is the segment's starting point index; -1 with a null trace means nothing lay
        // within the tolerance.
        var min = 7 / Zoom; DiagramTrace? trace = null; var index = -1;
        // Selezionati per ultimi: sopra un filo accanto c'è quello letto.
        foreach (var t in Scene.Traces.OrderBy(t => t.Wire.Id == SelectedId ? 1 : 0))
        {
            if (OnlySelected && SelectedId != null && t.Wire.Id != SelectedId) continue;
            for (var i = 0; i < t.Points.Count - 1; i++)
            {
                var a = t.Points[i]; var b = t.Points[i + 1];
                // Segments are treated as axis-aligned: any segment that is not horizontal is
                // measured as vertical at a.X.
                var d = a.Y == b.Y ? Distance(p, new(Math.Clamp(p.X, Math.Min(a.X, b.X), Math.Max(a.X, b.X)), a.Y))
                                   : Distance(p, new(a.X, Math.Clamp(p.Y, Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y))));
                // Using <= lets a later candidate win a tie, which is what makes the ordering
                // above effective.
                if (d <= min) { min = d; trace = t; index = i; }
            }
        }
        return (trace, index);
    }
    public PinHit? HitPin(Point p)
    {
        PinHit? result = null;
        // The tolerance never falls below 9 diagram units, however far the view is zoomed in.
        var min = Math.Max(9 / Zoom, 9);
        // Only connector boxes offer pins for connections; the closest pin wins and ties go to the
        // later one.
        foreach (var b in Scene.Boxes.Where(b => b.Node.Kind == NodeKind.Connector))
            for (var i = 0; i < b.Pins.Count; i++)
                if (Distance(p, b.PinPoint(i)) <= min) { min = Distance(p, b.PinPoint(i)); result = new(b.Node, b.Pins[i], b.PinPoint(i)); }
        return result;
    }

    public void CancelConnection()
    {
        _linkStart = null;
        _linkPressed = false;
        InvalidateVisual();
    }
    private void FinishConnection(PinHit hit)
    {
        if (_linkStart is not { } start) return;
        // Pending state is cleared before validation, so a rejected attempt also ends the rubber
        // band.
        CancelConnection();
        if (DiagramAuthoring.ValidateConnection(_project, start.Node.Id, start.Pin, hit.Node.Id, hit.Pin) is { } error) { Status?.Invoke(error); return; }
        ConnectionRequested?.Invoke(start.Node, start.Pin, hit.Node, hit.Pin);
    }

    public void ShowAllPins(bool value)
    {
        if (AllPins == value) return;
        // Current box positions are kept, so only the routes and visible pins change.
        var current = Scene.Boxes.ToDictionary(b => b.Node.Id, b => b.Bounds.Position);
        var built = DiagramScene.Build(_project, value, current);
        // If the first build leaves more wires unrouted, it is retried with routes reset before
        // the change is refused.
        if (built.Unrouted > Scene.Unrouted) built = DiagramScene.Build(_project, value, current, true);
        if (built.Unrouted > Scene.Unrouted) { Status?.Invoke("Non c'è spazio per questa vista: sposta prima le spine."); return; }
        CancelConnection();
        _beforeEdit();
        AllPins = value;
        _project.DiagramShowAllPins = value;
        Scene = built;
        Scene.Save(_project);
        _changed();
        SetSize();
        Status?.Invoke(value ? "Pin liberi visibili. Trascina da un punto blu a un altro, oppure clicca i due pin. Esc annulla." : "Vista compatta: visibili soltanto i pin collegati.");
    }
    /// <summary>
    /// Handles a press in order of precedence. A double-click on a connector body away from pins
    /// opens the configurator. Then come pin hits, cancelling a pending connection, box header
    /// drags, box body selection, label drags and wire hits. Empty space clears the selection.
    /// </summary>
    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        var p = e.GetPosition(this);
        _press = p; _moved = false;
        // LastOrDefault picks the topmost box, since boxes are drawn in list order.
        if (e.ClickCount == 2 && Scene.Boxes.LastOrDefault(b => b.Node.Kind == NodeKind.Connector && b.Bounds.Contains(p)) is { } connectorBox && HitPin(p) is null)
        {
            CancelConnection(); CancelGesture(); SelectNode(connectorBox.Node.Id); ConnectorActivated?.Invoke(connectorBox.Node); e.Handled = true; return;
        }
        if (HitPin(p) is { } pinHit)
        {
            // Second click of a click-then-click connection; with no connection pending, an
            // occupied pin shows its wire instead of starting one.
            if (_linkStart is not null) FinishConnection(pinHit);
            else if (DiagramAuthoring.OccupyingWire(_project, pinHit.Node, pinHit.Pin) is { } occupied)
            {
                Select(occupied.Id); Status?.Invoke($"{pinHit.Node.Name}/{pinHit.Pin} è già collegato dal filo {occupied.Id}.");
            }
            else
            {
                _linkStart = pinHit; _linkCursor = p; _linkPressed = true;
                e.Pointer.Capture(this);
                Status?.Invoke($"Partenza {pinHit.Node.Name}/{pinHit.Pin}: trascina o clicca il pin di arrivo. Esc annulla.");
            }
            InvalidateVisual(); e.Handled = true; return;
        }
        if (_linkStart is not null) { CancelConnection(); e.Handled = true; return; }
        // Only the 44-high header starts a box drag, while a junction can be grabbed anywhere
        // within its bounds grown by 4.
        _dragBox = Scene.Boxes.LastOrDefault(b => (b.Junction ? b.Bounds.Inflate(4) : new Rect(b.Bounds.X, b.Bounds.Y, b.Bounds.Width, 44)).Contains(p));
        if (_dragBox is not null) { SelectNode(_dragBox.Node.Id); _previewBox = _dragBox.Bounds.Position; e.Pointer.Capture(this); e.Handled = true; return; }
        var box = Scene.Boxes.LastOrDefault(b => b.Bounds.Contains(p));
        if (box is not null) { SelectNode(box.Node.Id); e.Handled = true; return; }
        _dragLabel = Scene.Traces.LastOrDefault(t =>
            (ShowCodes || t.Wire.Id == SelectedId) && _labels.TryGetValue(t.Wire.Id, out var r) && r.Contains(p) &&
            (!OnlySelected || SelectedId == null || t.Wire.Id == SelectedId));
        if (_dragLabel is not null) { Select(_dragLabel.Wire.Id); e.Pointer.Capture(this); e.Handled = true; return; }
        (var tr, var idx) = HitWire(p);
        Select(tr?.Wire.Id);
        if (tr is not null)
        {
            if (BendMode) { InsertBend(tr, idx, p); BendMode = false; }
            else if (idx > 0 && idx < tr.Points.Count - 2) { _dragWire = tr; _segment = idx; e.Pointer.Capture(this); }
        }
        e.Handled = true;
    }
    private void Moved(object? sender, PointerEventArgs e)
    {
        if (_linkStart is not null) { _linkCursor = e.GetPosition(this); InvalidateVisual(); e.Handled = true; return; }
        if (_dragBox is null && _dragWire is null && _dragLabel is null) return;
        var p = e.GetPosition(this);
        if (!_moved && Distance(p, _press) < 4 / Zoom) return;
        _moved = true;
        // Box positions are snapped, with x kept at Pitch or more and y at 96 or more.
        if (_dragBox is not null) _previewBox = new Point(Snap(Math.Max(Pitch, _dragBox.Bounds.X + p.X - _press.X)), Snap(Math.Max(96, _dragBox.Bounds.Y + p.Y - _press.Y)));
        if (_dragWire is not null)
        {
            _previewRoute = _dragWire.Points.ToList();
            // A horizontal segment moves both of its endpoints in Y, a vertical one in X; the
            // neighbouring segments share those points and stretch to follow.
            var i = _segment; var h = _previewRoute[i].Y == _previewRoute[i + 1].Y;
            var v = Snap(h ? p.Y : p.X);
            _previewRoute[i] = h ? new Point(_previewRoute[i].X, v) : new Point(v, _previewRoute[i].Y);
            _previewRoute[i + 1] = h ? new Point(_previewRoute[i + 1].X, v) : new Point(v, _previewRoute[i + 1].Y);
        }
        if (_dragLabel is not null) _previewFraction = FractionAt(_dragLabel, p);
        InvalidateVisual(); e.Handled = true;
    }
    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        if (_linkStart is not null && _linkPressed)
        {
            var p = e.GetPosition(this);
            var moved = Distance(p, _press) >= 4 / Zoom;  // distinguere clic e trascinamento
            _linkPressed = false;
            e.Pointer.Capture(null);
            // A plain click leaves the connection pending with _linkPressed cleared, waiting for a
            // second pin click.
            if (moved && HitPin(p) is { } dropped) FinishConnection(dropped);
            e.Handled = true; return;
        }
        if (_dragBox is null && _dragWire is null && _dragLabel is null) return;
        if (_moved)
        {
            if (_dragBox is not null) MoveBox(_dragBox.Node.Id, _previewBox);
            if (_dragWire is not null && _previewRoute is not null) ApplyRoute(_dragWire, _previewRoute);
            // The fraction is stored as X, which SetSize reads back when placing the label.
            if (_dragLabel is not null && _previewFraction is { } f) { _beforeEdit(); _project.DiagramLabels ??= []; _project.DiagramLabels[_dragLabel.Wire.Id] = new(f, 0); _changed(); SetSize(); }
        }
        CancelGesture();
        e.Pointer.Capture(null);
        e.Handled = true;
    }
    /// <summary>
    /// Does not touch the pending connection; callers cancel that separately with CancelConnection.
    /// </summary>
    private void CancelGesture() { _dragBox = null; _dragWire = null; _dragLabel = null; _segment = -1; _moved = false; _previewRoute = null; _previewFraction = null; InvalidateVisual(); }
    public bool MoveBox(string nodeId, Point position)
    {
        // First throws when nodeId matches no box.
        var box = Scene.Boxes.First(b => b.Node.Id == nodeId);
        position = new(Snap(position.X), Snap(position.Y));
        if (position == box.Bounds.Position) return false;
        // The snapped position is first checked against the other boxes, then every route is
        // rebuilt with the remaining boxes left where they are.
        if (!Scene.CanPlace(box, position)) { Status?.Invoke("Spostamento annullato: lascia spazio tra le spine."); return false; }
        var current = Scene.Boxes.ToDictionary(b => b.Node.Id, b => b.Bounds.Position);
        current[nodeId] = position;
        var built = DiagramScene.Build(_project, AllPins, current);
        // A worse build is retried once with routes reset, and the move is refused if it is still
        // worse.
        if (built.Unrouted > Scene.Unrouted) built = DiagramScene.Build(_project, AllPins, current, true);
        if (built.Unrouted > Scene.Unrouted) { Status?.Invoke("Qui non c'è spazio per tutti i fili. Sposta la spina un po' più lontano."); return false; }
        _beforeEdit(); Scene = built; Scene.Save(_project); _changed(); SetSize();
        Status?.Invoke(box.Node.Name + " spostato. Percorsi aggiornati senza tratti sovrapposti.");
        return true;
    }
    public bool ApplyRoute(DiagramTrace wire, List<Point> route)
    {
        // Simplifying happens before validation and the equality check, so a drag that only adds
        // collinear points changes nothing.
        route = DiagramScene.Simplify(route);
        if (!Scene.ValidEdit(wire, route)) { Status?.Invoke("Percorso mantenuto: lo spostamento sovrapporrebbe fili o attraverserebbe una spina."); return false; }
        if (wire.Points.SequenceEqual(route)) return false;
        // The trace's point list is replaced in place, then SetSize refreshes its geometry and
        // label.
        _beforeEdit(); wire.Points = route; Scene.Save(_project); _changed(); SetSize(); Status?.Invoke("Percorso aggiornato.");
        return true;
    }
    private void InsertBend(DiagramTrace t, int index, Point p)
    {
        var a = t.Points[index]; var b = t.Points[index + 1]; var horizontal = a.Y == b.Y;
        // Segments shorter than 60 are refused, because the 24 margins below would leave no room.
        if (Distance(b, a) < 60) { Status?.Invoke("Scegli un tratto più lungo per aggiungere una deviazione."); return; }
        var value = Snap(horizontal ? p.X : p.Y);
        var lo = (horizontal ? Math.Min(a.X, b.X) : Math.Min(a.Y, b.Y)) + 24;
        var hi = (horizontal ? Math.Max(a.X, b.X) : Math.Max(a.Y, b.Y)) - 24;
        value = Math.Clamp(value, lo, hi);
        // The detour is 24 wide and centred on the clamped value. On a horizontal segment at y
        // 100, a value of 100 with offset 36 inserts (88,100), (88,136), (112,136), (112,100).
        var direction = horizontal ? Math.Sign(b.X - a.X) : Math.Sign(b.Y - a.Y);
        var left = horizontal ? new Point(value - direction * 12, a.Y) : new Point(a.X, value - direction * 12);
        var right = horizontal ? new Point(value + direction * 12, a.Y) : new Point(a.X, value + direction * 12);
        // Offsets alternate sides at growing distances, and the first route that passes ValidEdit
        // is applied.
        foreach (var offset in new[] { 36, -36, 60, -60, 84, -84 })
        {
            var mid = horizontal ? new Vector(0, offset) : new Vector(offset, 0);
            var route = t.Points.Take(index + 1).Concat([left, left + mid, right + mid, right]).Concat(t.Points.Skip(index + 1)).ToList();
            if (Scene.ValidEdit(t, route)) { ApplyRoute(t, route); return; }
        }
        Status?.Invoke("Nessuna corsia libera qui: scegli un altro tratto.");
    }
    public void Rebuild(bool resetRoutes = false)
    {
        // Passing null positions lets Build lay out the boxes itself; the result is refused if
        // more wires are unrouted.
        var built = DiagramScene.Build(_project, AllPins, null, resetRoutes);
        if (built.Unrouted > Scene.Unrouted) { Status?.Invoke("Instradamento precedente mantenuto: nessun miglioramento."); return; }
        _beforeEdit();
        Scene = built;
        Scene.Save(_project);
        _changed();
        SetSize();
        Status?.Invoke("Corsie ricalcolate. Incroci senza punto = fili separati.");
    }
    /// <summary>
    /// Point is the pin's drawn position, used as the start and end of the rubber band.
    /// </summary>
    public sealed record PinHit(HarnessNode Node, int Pin, Point Point);
}
