/*
 * Adds catalog connectors and accessories to the project, sizes their pictures on screen, and
 * builds and edits the cubic Bézier paths drawn for cable segments. State is shared through
 * Project.Nodes, Selected, _zoom and _offset, and through the _curve* fields of an in-progress
 * curve drag. Every edit fires BeforeProjectChange before changing the model and then
 * NotifyProjectChanged or NotifyCurveChanged afterwards. The geometry runs Anchor → Curve →
 * SegmentCurve → SegmentPath. StoreControl, ApplyPath and MoveCurveHandle run the other way,
 * storing screen positions as world or node-local offsets so the shape survives zoom and pan.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValmeLix.Models;
using System.Text.Json;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control
{
    /// <summary>The first CONn (or other prefix) that no point uses, ignoring case.</summary>
    string FreeConnectorName(string prefix = "CON")
    {
        // Counts up from 1 until no node name matches, so with "CON1" and "con2" present the
        // result is "CON3". Each candidate rescans every node.
        var number = 1;
        while (Project.Nodes.Any(n => string.Equals(n.Name, $"{prefix}{number}", StringComparison.OrdinalIgnoreCase))) number++;
        return $"{prefix}{number}";
    }

    public void AddCatalogConnector(string key, string part, int pinCount)
    {
        // A new connector always lands at world (260, 230) and is not placed relative to the
        // current selection.
        var node = new HarnessNode { Name = FreeConnectorName(), Kind = NodeKind.Connector, ConnectorVisualKey = key, ConnectorPart = part, PinCount = pinCount, X = 260, Y = 230 };
        // The cable exit comes from the library defaults for this key. Anchor later clamps it to
        // ±0.5 of the picture box.
        var defaults = ConnectorLibraryWindow.GetAnchorDefaults(key);
        node.CableExitX = defaults.X;
        node.CableExitY = defaults.Y;
        // This fires before the node is added, so a handler sees the project as it was before the
        // change.
        BeforeProjectChange?.Invoke();
        Project.Nodes.Add(node);
        SetSelection(node);
        NotifyProjectChanged();
    }

    /// <summary>
    /// Swaps the visual, part and pin count of a selected connector in place, keeping its Id, name
    /// and position. Any other selection, or none, adds a new connector instead.
    /// </summary>
    public void ApplyCatalogToSelected(string key, string part, int pinCount)
    {
        if (Selected is HarnessNode node && node.Kind == NodeKind.Connector)
        {
            BeforeProjectChange?.Invoke();
            // The exit anchor is reset to the new key's defaults because the old one was set for a
            // different picture.
            node.ConnectorVisualKey = key; node.ConnectorPart = part; node.PinCount = pinCount;
            var defaults = ConnectorLibraryWindow.GetAnchorDefaults(key);
            node.CableExitX = defaults.X;
            node.CableExitY = defaults.Y;
            SetSelection(node);
            NotifyProjectChanged();
        }
        else AddCatalogConnector(key, part, pinCount);
    }

    public void AddCatalogAccessory(string key, string part, string category)
    {
        // Without a selection the accessory starts at (190, 230), which is 70 left of the default
        // spot.
        var selected = Selected as HarnessNode;
        var node = new HarnessNode { Name = FreeConnectorName("ACC"), Kind = NodeKind.Accessory,
            ConnectorVisualKey = key, ConnectorPart = part, PartCategory = category, PinCount = 0,
            FrontVisible = false, X = (selected?.X ?? 260) - 70, Y = selected?.Y ?? 230 };
        // An accessory attached to a connector, accessory or branch point takes its position and
        // rotation with zero offset. Otherwise it sits 70 left of the selection or at the default spot.
        if (selected != null && selected.Kind is NodeKind.Connector or NodeKind.Accessory or NodeKind.Junction)
        {
            // Zero offsets make the accessory coincide with the node it is attached to.
            node.AttachedNodeId = selected.Id;
            node.AccessoryOffsetX = 0;
            node.AccessoryOffsetY = 0;
            node.X = selected.X;
            node.Y = selected.Y;
            node.RotationDeg = selected.RotationDeg;
        }
        // The tool is switched to Select so that the new accessory is the active selection.
        BeforeProjectChange?.Invoke();
        Project.Nodes.Add(node); SetTool(EditorTool.Select); SetSelection(node); NotifyProjectChanged();
    }

    /// <summary>
    /// Only connectors and accessories are drawn as pictures. Every other kind is anchored at its
    /// plain node position.
    /// </summary>
    private static bool IsGraphic(HarnessNode node) => node.Kind is NodeKind.Connector or NodeKind.Accessory;
    /// <summary>
    /// Loaded bitmaps are cached by key. A failed load is not cached, so it is retried on every
    /// call. Local assets prefer the colour render over the plain asset.
    /// </summary>
    private static Bitmap? LoadConnectorImage(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        if (ConnectorImages.TryGetValue(key, out var cached)) return cached;
        if (ConnectorLibraryWindow.IsLocalAsset(key))
        {
            var color = ConnectorLibraryWindow.ColorAssetPath(key);
            var path = File.Exists(color) ? color : ConnectorLibraryWindow.AssetPath(key);
            if (!File.Exists(path)) return null;
            try
            {
                var image = new Bitmap(path);
                ConnectorImages[key] = image;
                return image;
            }
            catch { return null; }
        }
        // Outside the local library, only this one key has a bundled picture.
        if (key != "TE_1-2303812-1") return null;
        var filePath = Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "1-2303812-1", "SIDE.png");
        if (!File.Exists(filePath)) return null;
        try { var image = new Bitmap(filePath); ConnectorImages[key] = image; return image; }
        catch { return null; }
    }
    /// <summary>
    /// Returns the picture's size in screen pixels. Without a picture it uses a fixed box of 55×36,
    /// or 80×58 at 16 or more pins, times zoom and clamped scale. With 20 pins, scale 1 and zoom 2
    /// this gives 160×116.
    /// </summary>
    private (double Width, double Height) ConnectorSize(HarnessNode n)
    {
        var image = LoadConnectorImage(n.ConnectorVisualKey);
        if (image == null) { var legacy = _zoom * Math.Clamp(n.ConnectorScale, 0.25, 6); return ((n.PinCount >= 16 ? 80 : 55) * legacy, (n.PinCount >= 16 ? 58 : 36) * legacy); }
        // Clamping the pixel size to at least 1 keeps the later aspect and fit ratios from
        // dividing by zero.
        var pixelW = Math.Max(1, image.PixelSize.Width);
        var pixelH = Math.Max(1, image.PixelSize.Height);
        double width = 0, height = 0;
        // Model millimetres from info.json are projected for the chosen view (default 2), and an
        // odd layoutTurns swaps width and height. A colour image that is not render version 1 is
        // resized instead. With imageWidthMm it takes that width and the pixel aspect. Without it,
        // the longer model side maps to the longer pixel side: a 40×20 mm view on an 800×600 px
        // image gives 0.05 mm/px, so 40×30. Any failure keeps whatever was set so far.
        try { var infoPath = Path.Combine(ConnectorLibraryWindow.Root, n.ConnectorVisualKey, "info.json"); if (File.Exists(infoPath)) { using var doc = JsonDocument.Parse(File.ReadAllText(infoPath)); var root = doc.RootElement; if (root.TryGetProperty("modelWidthMm", out var w) && root.TryGetProperty("modelHeightMm", out var h) && root.TryGetProperty("modelDepthMm", out var depth)) { var model = (Width: w.GetDouble(), Height: h.GetDouble(), Depth: depth.GetDouble()); var view = root.TryGetProperty("view", out var viewProperty) ? viewProperty.GetInt32() : 2; (width, height) = Stl2DRenderer.ViewDimensions(model, view); if (root.TryGetProperty("layoutTurns", out var turns) && turns.GetInt32() % 2 != 0) (width, height) = (height, width); } var colorRendered = root.TryGetProperty("colorRenderVersion", out var version) && version.GetInt32() == 1; if (File.Exists(ConnectorLibraryWindow.ColorAssetPath(n.ConnectorVisualKey)) && !colorRendered) { var imageWidth = root.TryGetProperty("imageWidthMm", out var imageWidthValue) ? imageWidthValue.GetDouble() : 0; if (imageWidth > 0) { width = imageWidth; height = imageWidth * pixelH / pixelW; } else if (width > 0 && height > 0) { var pixelScale = Math.Max(width, height) / Math.Max(pixelW, pixelH); width = pixelW * pixelScale; height = pixelH * pixelScale; } } } } catch { }
        // The unit scale defaults to 1 and is clamped to 0.001–1000.
        var unitScale = 1.0; try { var infoPath = Path.Combine(ConnectorLibraryWindow.Root, n.ConnectorVisualKey, "info.json"); if (File.Exists(infoPath)) { using var doc = JsonDocument.Parse(File.ReadAllText(infoPath)); if (doc.RootElement.TryGetProperty("modelUnitScale", out var s)) unitScale = Math.Clamp(s.GetDouble(), .001, 1000); } } catch { }
        // imageWidthMm is already in millimetres, so the model unit scale must not apply to it. A
        // colour render (version 1) is sized from the model, so it keeps the scale. A missing file
        // just throws here and is ignored.
        try { using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ConnectorLibraryWindow.Root, n.ConnectorVisualKey, "info.json"))); if (File.Exists(ConnectorLibraryWindow.ColorAssetPath(n.ConnectorVisualKey)) && doc.RootElement.TryGetProperty("imageWidthMm", out var iw) && iw.GetDouble() > 0 && !(doc.RootElement.TryGetProperty("colorRenderVersion", out var rv) && rv.GetInt32() == 1)) unitScale = 1.0; } catch { }
        // Width and height are still zero if info.json gave no usable size, and scaling keeps them
        // at zero.
        width *= unitScale;
        height *= unitScale;
        var absoluteScale = Math.Clamp(n.ConnectorScale, .25, 6);
        // Sizes count as real only between 1 and 300 mm on both axes. Each millimetre becomes 2.5
        // px at zoom 1, so 40×30 mm at scale 1 draws as 100×75.
        var calibrated = width >= 1 && height >= 1 && width <= 300 && height <= 300;
        if (calibrated) return (width * 2.5 * _zoom * absoluteScale, height * 2.5 * _zoom * absoluteScale);
        // Without usable dimensions, fit the picture to a 90 mm span.
        var factor = 90 * _zoom * absoluteScale / Math.Max(pixelW, pixelH);
        return (pixelW * factor, pixelH * factor);
    }

    public void ClearSelection() { SetSelection(null); }
    public void SelectConnector(HarnessNode n) { SetTool(EditorTool.Select); SetSelection(n); }
    public HarnessProject Project { get; set; } = HarnessProject.Empty();
    /// <summary>
    /// _zoom is screen pixels per world unit, and _offset is the screen position of the world
    /// origin.
    /// </summary>
    private double _zoom = 1;
    private Vector _offset = new(40, 40);
    /// <summary>
    /// Caches label layouts by segment instance. SetProject clears it because its keys belong to
    /// the old project.
    /// </summary>
    private readonly Dictionary<HarnessSegment, (Point Point, Vector Axis, Vector Normal, FormattedText Text, double OffsetDistance)> _lengthLabelLayouts = new();

    /// <summary>
    /// Making the control focusable lets it receive keyboard input.
    /// </summary>
    public HarnessCanvas() { ClipToBounds = true; Focusable = true; }

    /// <summary>
    /// The cancellations pass false, leaving old objects unrestored, because the whole project is
    /// replaced right after.
    /// </summary>
    public void SetProject(HarnessProject project)
    {
        CancelCableDrawing();
        CancelLengthLabelDrag(false);
        _lengthLabelLayouts.Clear();
        CancelConnectorResize(false);
        CancelSurfaceDrag(false);
        CancelExitDrag(false);
        _anchorEditing = null;
        CancelCurveDrag(false);
        CancelRotation(false);
        Project = project; _drawing = false; _drawOrigin = null; _branchSource = null; SetSelection(null); InvalidateVisual();
    }
    /// <summary>
    /// Unlike SetProject, the cancellations pass true, so a half-finished gesture is rolled back on
    /// the project that stays current.
    /// </summary>
    public void SetTool(EditorTool tool)
    {
        // Cancel any in-flight canvas gesture before switching tool. This avoids
        // selecting a tool while accidentally dragging/resizing another object.
        CancelLengthLabelDrag(true);
        CancelConnectorResize(true);
        CancelSurfaceDrag(true);
        CancelCableDrawing();
        CancelExitDrag(true);
        _anchorEditing = null;
        CancelCurveDrag(true);
        CancelRotation(true);
        Tool = tool; _hoverPort = null; InvalidateVisual();
    }

    /// <summary>
    /// ToScreen and ToWorld are inverses. At zoom 2 and offset (40, 40), world (10, 5) maps to
    /// screen (60, 50) and back.
    /// </summary>
    private Point ToScreen(double x, double y) => new((x * _zoom) + _offset.X, (y * _zoom) + _offset.Y);
    private Point ToWorld(Point p) => new((p.X - _offset.X) / _zoom, (p.Y - _offset.Y) / _zoom);
    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// The anchor is the screen point where a cable meets the node. For a picture it is the cable
    /// exit fraction of the picture box, and clamping keeps it inside the box.
    /// </summary>
    private Point Anchor(HarnessNode n)
    { if (!IsGraphic(n)) return NodeScreenPosition(n);
      var (cw, ch) = ConnectorSize(n);
      // Built-in connectors use the device axis; complete photos expose an
      // adjustable anchor because their barrel may not lie on either axis.
      double localX, localY;
      // With no picture the anchor sits 10·zoom beyond the left edge: a 55 px box at zoom 1 gives
      // localX = -37.5.
      if (LoadConnectorImage(n.ConnectorVisualKey) == null) { localX = -cw / 2 - 10 * _zoom; localY = 0; }
      else { localX = Math.Clamp(n.CableExitX, -.5, .5) * cw; localY = Math.Clamp(n.CableExitY, -.5, .5) * ch; }
      return NodeScreenPosition(n) + LocalVectorToScreen(n, new Vector(localX, localY)); }
    /// <summary>
    /// Returns cubic Bézier points. "Lineare" puts each control on its endpoint, which draws a
    /// straight line. Otherwise the pull is 43% of the horizontal gap, capped at 145·zoom and zero
    /// under 20·zoom. At zoom 1 with X from 0 to 200, the pull is 86, so c1 = (86, pa.Y) and c2 =
    /// (114, pb.Y).
    /// </summary>
    private (Point A, Point C1, Point C2, Point B) Curve(HarnessNode a, HarnessNode b, string style = "Curvo")
    { var pa = Anchor(a);
      var pb = Anchor(b);
      if (style == "Lineare") return (pa, pa, pb, pb);
      var horizontal = pb.X - pa.X;
      var force = Math.Min(Math.Abs(horizontal) * .43, 145 * _zoom);
      if (Math.Abs(horizontal) < 20 * _zoom) force = 0;
      // Without manual handles the line uses the same outward exit direction
      // at both ends.  This keeps the two branches concave on opposite sides
      // unless the user defines a different pair of exits explicitly.
      var c1 = new Point(pa.X + Math.Sign(horizontal) * force, pa.Y);
      var c2 = new Point(pb.X - Math.Sign(horizontal) * force, pb.Y);
      var handleLength = Math.Min(Distance(pa, pb) * .4, 145 * _zoom);
      // Picks the dominant axis of the exit fraction, with X winning ties, and points the handle
      // that way for handleLength, which is 40% of the chord capped at 145·zoom.
      Point Outward(HarnessNode node, Point origin)
      { double dx = 0, dy = 0;
        if (Math.Abs(node.CableExitX) >= Math.Abs(node.CableExitY)) dx = node.CableExitX > 0 ? 1 : -1; else dy = node.CableExitY > 0 ? 1 : -1;
        return origin + LocalVectorToScreen(node, new Vector(dx, dy)) * handleLength; }
      // Photo anchors define the cable exit. STL connectors keep the legacy
      // automatic handle, so adding photos cannot bend existing projects.
      if (IsGraphic(a) && LoadConnectorImage(a.ConnectorVisualKey) != null) c1 = Outward(a, pa);
      if (IsGraphic(b) && LoadConnectorImage(b.ConnectorVisualKey) != null) c2 = Outward(b, pb);
      return (pa, c1, c2, pb); }

    /// <summary>
    /// First throws if an end node is missing, which is why HitCurveHandle checks both ends first.
    /// The endpoints come from SegmentAnchor, and AttachmentControl may replace the automatic
    /// controls.
    /// </summary>
    private (Point A, Point C1, Point C2, Point B) SegmentCurve(HarnessSegment segment)
    { var from = Project.Nodes.First(n => n.Id == segment.FromId); var to = Project.Nodes.First(n => n.Id == segment.ToId);
      var automatic = Curve(from, to, segment.PathStyle);
      var a = SegmentAnchor(segment, true); var b = SegmentAnchor(segment, false);
      var force = Math.Min(Distance(a, b) * .4, 145 * _zoom);
      automatic = (a, AttachmentControl(from, segment.FromAttachment, a, automatic.C1, force),
          AttachmentControl(to, segment.ToAttachment, b, automatic.C2, force), b);
      // A linear path returns here, so stored manual controls never apply to it.
      if (segment.PathStyle == "Lineare") return (a, a, b, b);
      Point Control(HarnessNode n, Point p, Point c, double? ox, double? oy)
      { if (ox is double x && oy is double y) return p + LocalVectorToScreen(n, new Vector(x, y)) * _zoom;
        return automatic.A == a ? c : (n.Id == segment.FromId ? automatic.C1 : automatic.C2); }
      return (automatic.A, Control(from, automatic.A, automatic.C1, segment.ControlFromX, segment.ControlFromY),
          Control(to, automatic.B, automatic.C2, segment.ControlToX, segment.ControlToY), automatic.B); }
    /// <summary>
    /// Reverses Control: the offset from the anchor is divided by zoom and mapped into node-local
    /// space, so a stored handle follows later zoom and node rotation. Handle 1 is the From end,
    /// and any other value is the To end.
    /// </summary>
    private void StoreControl(HarnessSegment segment, int handle, Point position)
    { var node = Project.Nodes.First(n => n.Id == (handle == 1 ? segment.FromId : segment.ToId));
      var p = SegmentAnchor(segment, handle == 1);
      var local = ScreenVectorToLocal(node, (position - p) / _zoom);
      var x = local.X;
      var y = local.Y;
      if (handle == 1) { segment.ControlFromX = x; segment.ControlFromY = y; }
      else { segment.ControlToX = x; segment.ControlToY = y; } }
    /// <summary>
    /// Hit codes are 0 for none, 1 and 2 for the end controls, and 3+3i, 4+3i and 5+3i for bend
    /// point i, its in handle and its out handle. The second point uses 6, 7 and 8.
    /// </summary>
    private int HitCurveHandle(Point position)
    { if (Tool != EditorTool.Select || Selected is not HarnessSegment segment || segment.PathStyle == "Lineare" ||
          !Project.Nodes.Any(n => n.Id == segment.FromId) || !Project.Nodes.Any(n => n.Id == segment.ToId)) return 0;
      // Bend points are tested before the end controls, so a point lying over a control wins the
      // hit. The point's own handles are tested last with the larger 11 px radius.
      for (var i = 0; i < segment.CurvePoints.Count; i++)
          if (Distance(position, ToScreen(segment.CurvePoints[i].X, segment.CurvePoints[i].Y)) <= 10) return 3 + i * 3;
      var curve = SegmentCurve(segment);
      if (Distance(position, curve.C1) <= 13) return 1;
      if (Distance(position, curve.C2) <= 13) return 2;
      for (var i = 0; i < segment.CurvePoints.Count; i++)
      { var p = segment.CurvePoints[i];
        if (Distance(position, ToScreen(p.X + p.InX, p.Y + p.InY)) <= 11) return 4 + i * 3;
        if (Distance(position, ToScreen(p.X + p.OutX, p.Y + p.OutY)) <= 11) return 5 + i * 3; }
      return 0; }
    /// <summary>
    /// With n bend points there are n+1 spans. Each joins the previous point's out handle to the
    /// next point's in handle. Handles are stored as world offsets from their point.
    /// </summary>
    private HarnessPath SegmentPath(HarnessSegment segment)
    { var curve = SegmentCurve(segment);
      if (segment.PathStyle == "Lineare" || segment.CurvePoints.Count == 0) return new HarnessPath(new[] { new HarnessCurveSpan(curve.A, curve.C1, curve.C2, curve.B) });
      var spans = new List<HarnessCurveSpan>(); var a = curve.A; var out1 = curve.C1;
      foreach (var p in segment.CurvePoints)
      { var pos = ToScreen(p.X, p.Y); spans.Add(new HarnessCurveSpan(a, out1, ToScreen(p.X + p.InX, p.Y + p.InY), pos)); a = pos; out1 = ToScreen(p.X + p.OutX, p.Y + p.OutY); }
      spans.Add(new HarnessCurveSpan(a, out1, curve.C2, curve.B));
      return new HarnessPath(spans); }
    /// <summary>
    /// Reverses SegmentPath. The outer controls become end controls, and each inner join becomes a
    /// bend point with world-unit handles. It needs at least one span, because spans[0] on an empty
    /// list throws.
    /// </summary>
    private void ApplyPath(HarnessSegment segment, List<HarnessCurveSpan> spans)
    { StoreControl(segment, 1, spans[0].C1); StoreControl(segment, 2, spans[^1].C2);
      var points = new List<HarnessCurvePoint>();
      for (var i = 0; i < spans.Count - 1; i++)
      { var p = ToWorld(spans[i].B); var incoming = (spans[i].C2 - spans[i].B) / _zoom; var outgoing = (spans[i + 1].C1 - spans[i + 1].A) / _zoom;
        points.Add(new HarnessCurvePoint { X = p.X, Y = p.Y, InX = incoming.X, InY = incoming.Y, OutX = outgoing.X, OutY = outgoing.Y }); }
      segment.CurvePoints = points; }
    /// <summary>
    /// Fractions within 0.3% of either end, and spots within 10 px of an existing point, are
    /// ignored. Splitting and rebuilding through ApplyPath keeps the existing points and turns the
    /// split spot into a new one.
    /// </summary>
    private void InsertCurvePoint(HarnessSegment segment, double fraction)
    { if (segment.PathStyle == "Lineare" || fraction <= .003 || fraction >= .997) return;
      var path = SegmentPath(segment); var where = path.At(fraction);
      if (segment.CurvePoints.Any(p => Distance(where, ToScreen(p.X, p.Y)) < 10)) return;
      var halves = path.Split(fraction); BeforeProjectChange?.Invoke(); ApplyPath(segment, halves.Head.Concat(halves.Tail).ToList());
      InvalidateVisual(); NotifyCurveChanged(); }
    public void AddSelectedCurvePoint()
    { if (Selected is not HarnessSegment segment || segment.PathStyle == "Lineare") return;
      var spans = SegmentPath(segment).Spans;
      // The span with the longest control polygon stands in for the longest span. With 3 spans and
      // index 1 chosen, the fraction is 1.5/3 = 0.5.
      var index = Enumerable.Range(0, spans.Count).MaxBy(i => Distance(spans[i].A, spans[i].C1) + Distance(spans[i].C1, spans[i].C2) + Distance(spans[i].C2, spans[i].B));
      InsertCurvePoint(segment, (index + .5) / spans.Count); }
    /// <summary>
    /// The index is a CurvePoints position, as decoded from a hit code by (code - 3) / 3.
    /// </summary>
    private void RemoveCurvePoint(HarnessSegment segment, int index)
    { BeforeProjectChange?.Invoke(); segment.CurvePoints.RemoveAt(index); InvalidateVisual(); NotifyCurveChanged(); }
    /// <summary>
    /// Handles are offsets from their point, so moving the point (local 0) carries them along.
    /// Unless independent, the opposite handle is mirrored and keeps its own length. With out (0,
    /// 10) and in dragged to (3, 4), out becomes (-6, -8). Handles shorter than 0.001 skip
    /// mirroring to avoid dividing by zero.
    /// </summary>
    private void MoveCurveHandle(HarnessSegment segment, int handle, Point position, bool independent)
    { if (handle <= 2) { StoreControl(segment, handle, position); return; }
      var index = (handle - 3) / 3; var local = (handle - 3) % 3; var point = segment.CurvePoints[index]; var world = ToWorld(position);
      if (local == 0) { point.X = world.X; point.Y = world.Y; return; }
      var handlePosition = new Vector(world.X - point.X, world.Y - point.Y);
      var oppositeLength = new Vector(local == 1 ? point.OutX : point.InX, local == 1 ? point.OutY : point.InY).Length;
      if (local == 1) { point.InX = handlePosition.X; point.InY = handlePosition.Y; }
      else { point.OutX = handlePosition.X; point.OutY = handlePosition.Y; }
      if (!independent && handlePosition.Length > .001)
      { var opposite = -handlePosition / handlePosition.Length * oppositeLength;
        if (local == 1) { point.OutX = opposite.X; point.OutY = opposite.Y; }
        else { point.InX = opposite.X; point.InY = opposite.Y; } } }
    /// <summary>
    /// Posting to the UI dispatcher runs the listeners after the current handler returns instead of
    /// in the middle of the edit.
    /// </summary>
    private void NotifyCurveChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(() => { ProjectChanged?.Invoke(); SelectionChanged?.Invoke(Selected); });
    /// <summary>
    /// The drag is cancelled with restore first, and then clearing every manual value lets
    /// SegmentCurve fall back to automatic controls.
    /// </summary>
    public void ResetSelectedCurve()
    { CancelCurveDrag();
      if (Selected is not HarnessSegment segment || !segment.HasManualCurve) return;
      BeforeProjectChange?.Invoke(); segment.ControlFromX = segment.ControlFromY = segment.ControlToX = segment.ControlToY = null;
      segment.CurvePoints.Clear(); InvalidateVisual(); NotifyCurveChanged(); }

    /// <summary>
    /// The saved controls are restored in the order FromX, FromY, ToX, ToY. The pointer is kept in
    /// a local before the fields are cleared so its capture can still be released.
    /// </summary>
    private void CancelCurveDrag(bool restore = true)
    { if (_curveDrag == null) return; if (restore && _curveOriginal != null)
      { _curveDrag.ControlFromX = _curveOriginal[0]; _curveDrag.ControlFromY = _curveOriginal[1];
        _curveDrag.ControlToX = _curveOriginal[2]; _curveDrag.ControlToY = _curveOriginal[3];
        if (_curvePointsOriginal != null) _curveDrag.CurvePoints = _curvePointsOriginal; } var pointer = _curvePointer;
      _curveDrag = null; _curvePointer = null; _curveOriginal = null; _curvePointsOriginal = null; _dragEdited = false;
      pointer?.Capture(null); Cursor = DefaultCursor; InvalidateVisual();
    }
}
