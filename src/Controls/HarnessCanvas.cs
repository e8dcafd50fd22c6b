/*
 * Handles pointer-driven cable editing on the harness canvas: drawing a new cable from a connector
 * port, node or point on a segment to a port, node, free end, segment or empty space, snapping a
 * connector's cable exit to geometry read from its image, and holding the state of rotate, resize,
 * curve, exit, length and surface drags. Cable drawing runs StartCableDrawing, then
 * UpdateCablePreview on each move, then CompleteCableDrawing or CancelCableDrawing, with the
 * _draw* and _branch* fields carrying the gesture between calls. HitCablePort is shared by hover,
 * preview and completion. AlignSelectedCableExit and CompleteCableDrawing invoke
 * BeforeProjectChange before they change the project.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ValmeLix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control
{
    private HarnessNode? _rotateNode;
    private IPointer? _rotationPointer;
    private double _rotationStartAngle = double.NaN;
    private double _rotationStartValue;
    private HarnessSegment? _curveDrag;
    private int _curveHandle;
    private IPointer? _curvePointer;
    private double?[]? _curveOriginal;
    private List<HarnessCurvePoint>? _curvePointsOriginal;
    /// <summary>
    /// Cleared by CancelExitDrag together with the exit-drag fields.
    /// </summary>
    private bool _dragEdited;
    private HarnessNode? _drawOrigin;
    private HarnessCableAttachment? _drawAttachment;
    private Point _previewPosition;
    /// <summary>
    /// When set, the cable being drawn starts on this segment at _branchFraction rather than at
    /// _drawOrigin, and CompleteCableDrawing resolves it to a node through BranchNode.
    /// </summary>
    private HarnessSegment? _branchSource;
    /// <summary>
    /// World-space start point of the cable being drawn. CompleteCableDrawing measures the new
    /// segment's length from it.
    /// </summary>
    private Point _branchAttach;
    private double _branchFraction;
    private bool _drawing;
    private CablePort? _hoverPort;
    private IPointer? _drawPointer;
    private Point _drawPressedPosition;
    private bool _drawClickMode;
    public bool IsDrawingCable => _drawing;
    private HarnessNode? _dragNode;
    private HarnessNode? _dragLabel;
    private HarnessNode? _anchorEditing;
    private HarnessNode? _exitDragNode;
    private HarnessSegment? _exitDragSegment;
    private bool _exitDragFrom;
    private HarnessCableAttachment? _exitAttachmentOriginal;
    private IPointer? _exitPointer;
    private double _exitOriginalX;
    private double _exitOriginalY;
    private Point _lastPointer;
    private bool _panning;
    private HarnessSegment? _lengthDragSegment;
    private IPointer? _lengthDragPointer;
    private double _lengthOriginalPosition;
    private bool _printMode;
    private const double ResizeFramePadding = 9.0 + 2.0;
    private HarnessNode? _resizeNode;
    private IPointer? _resizePointer;
    private double _resizeScale;
    private double _resizeX;
    private double _resizeY;
    private double _resizeOffsetX;
    private double _resizeOffsetY;
    private Point _resizePressed;
    private Point _resizeFixed;
    private Vector _resizeHalf;
    private double _resizeCos;
    private double _resizeSin;
    private HarnessSegment? _surfaceDragSegment;
    private HarnessSurfaceItem? _surfaceDragItem;
    private IPointer? _surfacePointer;
    private double _surfaceOriginalPosition;
    public EditorTool Tool { get; set; }
    public object? Selected { get; private set; }
    public bool IsRotating => _rotateNode != null;
    public bool IsEditingCurve => _curveDrag != null;
    public bool IsMovingCableExit => _exitDragNode != null;
    /// <summary>
    /// Switches to the Select tool and marks the node whose cable exit is being edited, then
    /// redraws.
    /// </summary>
    public void BeginCableExitSelection(HarnessNode node)
    {
        SetTool(EditorTool.Select);
        _anchorEditing = node;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns false if the selection is not a graphic node with a loaded image, if no asset file
    /// exists, or if ConnectorExitGeometry.Find finds no exit. Otherwise it returns true, including
    /// when everything was already aligned.
    /// </summary>
    public bool AlignSelectedCableExit()
    {
        if (Selected is not HarnessNode node || !IsGraphic(node) || LoadConnectorImage(node.ConnectorVisualKey) is null) return false;
        string path = ConnectorLibraryWindow.ColorAssetPath(node.ConnectorVisualKey);
        // Falls back to the plain asset when the color asset file is missing.
        if (!File.Exists(path)) path = ConnectorLibraryWindow.AssetPath(node.ConnectorVisualKey);
        if (!File.Exists(path)) return false;
        if (ConnectorExitGeometry.Find(path, node.CableExitX, node.CableExitY) is not { } exit) return false;

        // Each segment end on this node keeps its control handle's length but is turned to the
        // exit direction. For example, a handle of (3, 4) has length 5, so with direction (1, 0)
        // it becomes (5, 0).
        var connected = new List<(HarnessSegment Segment, bool From, double DirectionX, double DirectionY)>();
        foreach (var segment in Project.Segments.Where(s => s.FromId == node.Id || s.ToId == node.Id))
        {
            bool from = segment.FromId == node.Id;
            double? length = from ? segment.ControlFromX : segment.ControlToX;
            double? height = from ? segment.ControlFromY : segment.ControlToY;
            // Ends with no control offset are left out and stay unchanged.
            if (length is null || height is null) continue;
            double distance = Math.Sqrt(length.Value * length.Value + height.Value * height.Value);
            connected.Add((segment, from, exit.DirectionX * distance, exit.DirectionY * distance));
        }

        // A summed absolute difference above 1e-9 counts as a change. This keeps an
        // already-aligned connector from raising BeforeProjectChange.
        bool exitChanged = Math.Abs(node.CableExitX - exit.X) + Math.Abs(node.CableExitY - exit.Y) > 0.000000001;
        bool pathChanged = connected.Any(item =>
            Math.Abs((item.From ? item.Segment.ControlFromX : item.Segment.ControlToX)!.Value - item.DirectionX) +
            Math.Abs((item.From ? item.Segment.ControlFromY : item.Segment.ControlToY)!.Value - item.DirectionY) > 0.000000001);
        if (!exitChanged && !pathChanged) return true;

        BeforeProjectChange?.Invoke();
        node.CableExitX = exit.X;
        node.CableExitY = exit.Y;
        foreach (var item in connected)
        {
            if (item.From)
            {
                item.Segment.ControlFromX = item.DirectionX;
                item.Segment.ControlFromY = item.DirectionY;
            }
            else
            {
                item.Segment.ControlToX = item.DirectionX;
                item.Segment.ControlToY = item.DirectionY;
            }
        }
        InvalidateVisual();
        NotifyCurveChanged();
        return true;
    }

    /// <summary>
    /// Attachment X and Y are fractions of the connector size. On a 40-wide connector, X = 0.5
    /// gives a local offset of 20 from the center, which LocalVectorToScreen then maps to screen
    /// space.
    /// </summary>
    private Point AttachmentPosition(HarnessNode node, HarnessCableAttachment attachment)
    {
        var (width, height) = ConnectorSize(node);
        var offset = LocalVectorToScreen(node, new Vector(attachment.X * width, attachment.Y * height));
        return NodeScreenPosition(node) + offset;
    }

    private Point SegmentAnchor(HarnessSegment segment, bool from)
    {
        // First throws if no node has the segment's end id.
        var node = Project.Nodes.First(n => n.Id == (from ? segment.FromId : segment.ToId));
        var attachment = from ? segment.FromAttachment : segment.ToAttachment;
        // Attachments apply only to graphic nodes. Other nodes use their anchor.
        return IsGraphic(node) && attachment is not null ? AttachmentPosition(node, attachment) : Anchor(node);
    }

    /// <summary>
    /// Places the control point `length` along the attachment direction from `origin`. Non-graphic
    /// nodes and ends without an attachment get `fallback`.
    /// </summary>
    private Point AttachmentControl(HarnessNode node, HarnessCableAttachment? attachment, Point origin, Point fallback, double length)
    {
        if (!IsGraphic(node) || attachment is null) return fallback;
        var direction = LocalVectorToScreen(node, new Vector(attachment.DirectionX, attachment.DirectionY));
        return origin + direction * length;
    }

    /// <summary>
    /// Position is in screen coordinates, built from NodeScreenPosition.
    /// </summary>
    private sealed record CablePort(HarnessNode Node, HarnessCableAttachment Attachment, Point Position);

    /// <summary>
    /// Returns the closest port. `threshold` starts at 8 and shrinks to each accepted distance, so
    /// later candidates must be strictly closer. Nodes are scanned in reverse order, so on an exact
    /// tie the node later in Project.Nodes wins.
    /// </summary>
    private CablePort? HitCablePort(Point position)
    {
        CablePort? best = null;
        double threshold = 8.0;
        foreach (var node in Project.Nodes.AsEnumerable().Reverse().Where(IsGraphic))
        {
            var center = NodeScreenPosition(node);
            // Ignores points too near the center: min(10, a quarter of the smaller side). For a
            // 60x30 connector that is 7.5.
            if (Distance(center, position) < Math.Min(10.0, Math.Min(ConnectorSize(node).Width, ConnectorSize(node).Height) * 0.25)) continue;
            // Ignores points beyond half the diagonal plus 14. For a 60x80 connector that is 50 +
            // 14 = 64.
            if (Distance(center, position) > Math.Sqrt(ConnectorSize(node).Width * ConnectorSize(node).Width + ConnectorSize(node).Height * ConnectorSize(node).Height) / 2 + 14) continue;
            var size = ConnectorSize(node);
            Point Map(HarnessCableAttachment attachment) =>
                center + LocalVectorToScreen(node, new Vector(attachment.X * size.Width, attachment.Y * size.Height));

            // A per-connector limit: min(8, 0.2 times the smaller side). For 60x30 it is 6, so
            // small connectors need a closer pointer.
            double connectorThreshold = Math.Min(8.0, Math.Min(size.Width, size.Height) * 0.2);
            if (LoadConnectorImage(node.ConnectorVisualKey) is not null)
            {
                string imagePath = ConnectorLibraryWindow.ColorAssetPath(node.ConnectorVisualKey);
                if (!File.Exists(imagePath)) imagePath = ConnectorLibraryWindow.AssetPath(node.ConnectorVisualKey);
                // This one visual key falls back to a bundled image under the application
                // directory.
                if (!File.Exists(imagePath) && node.ConnectorVisualKey == "TE_1-2303812-1")
                    imagePath = Path.Combine(AppContext.BaseDirectory, "ConnectorAssets", "1-2303812-1", "SIDE.png");
                // Ports come from the image through ConnectorPortGeometry.Read. The distance tests
                // below choose the nearest one.
                foreach (var attachment in ConnectorPortGeometry.Read(imagePath))
                {
                    var pos = Map(attachment);
                    double distance = Distance(pos, position);
                    if (distance < threshold && distance < connectorThreshold)
                    {
                        best = new CablePort(node, attachment, pos);
                        threshold = distance;
                    }
                }
            }
            else
            {
                // Connectors without an image get four edge ports that follow the pointer's
                // clamped local position. With exit (0.2, -0.1), the left port is at (-0.5, -0.1)
                // and points in -X.
                var exit = ExitAtPointer(node, position);
                foreach (var attachment in new[] {
                    new HarnessCableAttachment { X = -0.5, Y = exit.Y, DirectionX = -1 },
                    new HarnessCableAttachment { X = 0.5, Y = exit.Y, DirectionX = 1 },
                    new HarnessCableAttachment { X = exit.X, Y = -0.5, DirectionY = -1 },
                    new HarnessCableAttachment { X = exit.X, Y = 0.5, DirectionY = 1 }})
                {
                    var pos = Map(attachment);
                    double distance = Distance(pos, position);
                    if (distance < threshold && distance < connectorThreshold) { best = new CablePort(node, attachment, pos); threshold = distance; }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Hover is tracked only with the Select or Harness tool, or while drawing.
    /// </summary>
    private void UpdateCableHover(Point position)
    {
        var previous = _hoverPort;
        _hoverPort = Tool is EditorTool.Select or EditorTool.Harness || _drawing ? HitCablePort(position) : null;
        // With the Select tool and no cable being drawn, a curve handle or rotation handle under
        // the pointer takes priority over a port.
        if (_hoverPort is not null && !_drawing && Tool == EditorTool.Select && (HitCurveHandle(position) != 0 || HitRotationHandle(position)))
            _hoverPort = null;
        // Redraws only when the result differs from the previous one by record equality.
        if (_hoverPort != previous) InvalidateVisual();
    }

    /// <summary>
    /// Starts drawing from a node, at the port's position if one was hit and at the node anchor
    /// otherwise. Capturing the pointer keeps move and release events coming to this control.
    /// </summary>
    private void StartCableDrawing(HarnessNode node, CablePort? port, Point position, IPointer pointer)
    {
        _drawOrigin = node;
        _drawAttachment = port?.Attachment.Copy();
        // Clears any branch source, so the new cable starts at the node.
        _branchSource = null;
        var point = port?.Position ?? Anchor(node);
        _branchAttach = ToWorld(point);
        _previewPosition = _branchAttach;
        _drawing = true;
        _drawClickMode = false;
        _drawPressedPosition = position;
        _drawPointer = pointer;
        pointer.Capture(this);
        InvalidateVisual();
    }

    /// <summary>
    /// The preview target is chosen in this order: a hovered port's node, a node under the pointer,
    /// a nearby free end, a point on the nearest segment other than the branch source, and finally
    /// the raw pointer position.
    /// </summary>
    private void UpdateCablePreview(Point position)
    {
        UpdateCableHover(position);
        var target = _hoverPort?.Node ?? HitNode(position) ?? NearbyFreeEnd(position, _drawOrigin);
        if (target is not null)
            _previewPosition = ToWorld(_hoverPort?.Position ?? Anchor(target));
        else
        {
            var hit = NearestSegment(position);
            _previewPosition = hit.Segment is not null && hit.Segment != _branchSource ? hit.Point : ToWorld(position);
        }
        Cursor = new Cursor(StandardCursorType.Cross);
        InvalidateVisual();
    }

    /// <summary>
    /// Also called after a successful completion. State is cleared before the pointer capture is
    /// released.
    /// </summary>
    private void CancelCableDrawing()
    {
        var pointer = _drawPointer;
        _drawPointer = null;
        _drawing = false;
        _drawOrigin = null;
        _drawAttachment = null;
        _branchSource = null;
        _drawClickMode = false;
        _hoverPort = null;
        pointer?.Capture(null);
        Cursor = DefaultCursor;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns false without changing anything for these cases: an end on the start node, a length
    /// of 18 world units or less, an existing direct segment between the two nodes in either
    /// direction, or no start at all. For example, ends 12 units apart are rejected.
    /// </summary>
    private bool CompleteCableDrawing(Point release)
    {
        var endPort = HitCablePort(release);
        HarnessNode? target = endPort?.Node ?? HitNode(release) ?? NearbyFreeEnd(release, _drawOrigin);
        // Looks for a segment only when no node was hit.
        var hit = target is not null ? default : NearestSegment(release);
        // A hit on the segment the cable branches from is ignored.
        if (hit.Segment == _branchSource) hit = default;
        if (target == _drawOrigin && target is not null) return false;
        var point = target is not null ? ToWorld(endPort?.Position ?? Anchor(target)) : hit.Segment is not null ? hit.Point : ToWorld(release);
        // Both points are in world coordinates. The length becomes LengthMm, rounded with a
        // minimum of 1, so 42.6 becomes 43.
        double length = Distance(_branchAttach, point);
        if (length <= 18) return false;
        if (_drawOrigin is not null && target is not null && Project.Segments.Any(s =>
            (s.FromId == _drawOrigin.Id && s.ToId == target.Id) || (s.ToId == _drawOrigin.Id && s.FromId == target.Id))) return false;
        if (_drawOrigin is null && _branchSource is null) return false;
        // A segment hit within 3.5% of an end reuses that end's node, so it gets the same
        // self-loop and duplicate checks as a node hit.
        string? hitEndId = hit.Segment is null ? null : hit.Fraction <= 0.035 ? hit.Segment.FromId : hit.Fraction >= 0.965 ? hit.Segment.ToId : null;
        // This is null when branching from the middle of a segment, because a new node will be
        // split in there.
        string? startId = _drawOrigin?.Id ?? (_branchFraction <= 0.035 ? _branchSource!.FromId : _branchFraction >= 0.965 ? _branchSource!.ToId : null);
        if (hitEndId is not null && (hitEndId == startId || Project.Segments.Any(s =>
            (s.FromId == startId && s.ToId == hitEndId) || (s.ToId == startId && s.FromId == hitEndId)))) return false;
        // A branch start that lands on an end node is checked against the target node for
        // self-loops and duplicates.
        if (_branchSource is not null && target is not null)
        {
            string? existingNodeId = _branchFraction <= 0.035 ? _branchSource.FromId : _branchFraction >= 0.965 ? _branchSource.ToId : null;
            if (existingNodeId == target.Id || (existingNodeId is not null && Project.Segments.Any(s =>
                (s.FromId == existingNodeId && s.ToId == target.Id) || (s.ToId == existingNodeId && s.FromId == target.Id)))) return false;
        }
        // From here on the project is changed.
        BeforeProjectChange?.Invoke();
        var startNode = _drawOrigin;
        var start = _drawAttachment?.Copy();
        // A branch start resolves to an end node or a new split node. It inherits an attachment
        // only when it reuses an end.
        if (_branchSource is not null) { startNode = BranchNode(_branchSource, _branchFraction); if (_branchFraction <= 0.035) start = _branchSource.FromAttachment?.Copy(); else if (_branchFraction >= 0.965) start = _branchSource.ToAttachment?.Copy(); }
        if (startNode is null) return false;
        var end = endPort?.Attachment.Copy();
        // An end on a segment becomes a node the same way, inheriting the end attachment within
        // 3.5% of either end.
        if (hit.Segment is not null)
        {
            target = BranchNode(hit.Segment, hit.Fraction);
            if (hit.Fraction <= 0.035) end = hit.Segment.FromAttachment?.Copy();
            else if (hit.Fraction >= 0.965) end = hit.Segment.ToAttachment?.Copy();
        }
        // With no target, a junction is created at the release point and named from the node
        // count. With 4 nodes it is END5.
        var endNode = target ?? new HarnessNode { Name = $"END{Project.Nodes.Count + 1}", Kind = NodeKind.Junction, X = point.X, Y = point.Y };
        if (target is null) Project.Nodes.Add(endNode);
        // The segment type depends on whether either end came from an existing segment.
        var segment = new HarnessSegment
        {
            FromId = startNode.Id,
            ToId = endNode.Id,
            FromAttachment = start,
            ToAttachment = end,
            LengthMm = Math.Max(1, Math.Round(length)),
            SegmentType = _branchSource is not null || hit.Segment is not null ? "Diramazione" : "Automatico",
            PathStyle = "Curvo"
        };
        Project.Segments.Add(segment);
        SetSelection(segment);
        NotifyProjectChanged();
        // Resets the gesture and releases the pointer after the selection and the change notice.
        CancelCableDrawing();
        return true;
    }

    /// <summary>
    /// Within 3.5% of an end, the existing end node is reused; otherwise the segment is split. For
    /// example, 0.02 gives the From node and 0.5 splits the segment at its middle.
    /// </summary>
    private HarnessNode BranchNode(HarnessSegment segment, double fraction)
    {
        if (fraction <= 0.035) return Project.Nodes.First(n => n.Id == segment.FromId);
        if (fraction >= 0.965) return Project.Nodes.First(n => n.Id == segment.ToId);
        return SplitSegment(segment, fraction);
    }

    /// <summary>
    /// While drawing, draws a dashed line from the start (attachment, anchor, or branch point
    /// mapped to the screen) to the preview point. A hovered port is highlighted whether or not a
    /// cable is being drawn.
    /// </summary>
    private void DrawCableGesture(DrawingContext ctx)
    {
        var blue = new SolidColorBrush(Color.Parse("#2F83FF"));
        if (_drawing)
        {
            var start = _drawOrigin is not null ? _drawAttachment is not null ? AttachmentPosition(_drawOrigin, _drawAttachment) : Anchor(_drawOrigin) : ToScreen(_branchAttach.X, _branchAttach.Y);
            var end = ToScreen(_previewPosition.X, _previewPosition.Y);
            ctx.DrawLine(new Pen(blue, 1.5, new DashStyle(new[] { 5D, 4D }, 0)), start, end);
            ctx.DrawEllipse(blue, new Pen(Brushes.White, 2), start, 6, 6);
            ctx.DrawEllipse(null, new Pen(blue, 1.5), end, 7, 7);
            DrawLabel(ctx, "Clicca per agganciare • Esc annulla", end + new Vector(12, -24), Color.Parse("#287EA0"), 12);
        }
        if (_hoverPort is not null)
        {
            ctx.DrawEllipse(blue, new Pen(Brushes.White, 2.5), _hoverPort.Position, 7, 7);
            // The start prompt is shown only when no cable is being drawn.
            if (!_drawing) DrawLabel(ctx, "Clicca per iniziare il cavo", _hoverPort.Position + new Vector(12, -24), Color.Parse("#287EA0"), 12);
        }
    }

    public event Action<object?>? SelectionChanged;
    public event Action<HarnessNode>? RotationChanged;
    public event Action<HarnessNode>? ConnectorDoubleClicked;
    public event Action<HarnessNode>? ConnectorContextRequested;
    public event Action? ProjectChanged;
    /// <summary>
    /// Invoked before the shown methods change the project.
    /// </summary>
    public event Action? BeforeProjectChange;
    /// <summary>
    /// Works only with the Select tool. Candidates are the selected node or both ends of a selected
    /// segment, graphic only. The nearest anchor must be within 9 pixels.
    /// </summary>
    private HarnessNode? HitCableExit(Point position)
    {
        if (Tool != EditorTool.Select) return null;
        var singleNode = Selected as HarnessNode;
        var connectedNodes = (singleNode is not null ? new[] { singleNode }
            : Selected is HarnessSegment selectedSegment ? Project.Nodes.Where(node => node.Id == selectedSegment.FromId || node.Id == selectedSegment.ToId)
            : Array.Empty<HarnessNode>()).Where(IsGraphic);
        var node = connectedNodes.OrderBy(n => Distance(Anchor(n), position)).FirstOrDefault();
        if (node is null || Distance(Anchor(node), position) > 9) return null;
        if (Selected is HarnessSegment selected)
        {
            int handle = HitCurveHandle(position);
            if (handle > 0)
            {
                double hx, hy;
                // Handles 1 and 2 are the curve's C1 and C2. From 3 on, each curve point has three
                // handles: base, in, out. Handle 7 gives point (7-3)/3 = 1 and part (7-3)%3 = 1,
                // its In handle.
                if (handle <= 2) { var points = SegmentCurve(selected); var handlePoint = handle == 1 ? points.C1 : points.C2; hx = handlePoint.X; hy = handlePoint.Y; }
                else { var point = selected.CurvePoints[(handle - 3) / 3]; int part = (handle - 3) % 3; hx = point.X + (part == 1 ? point.InX : part == 2 ? point.OutX : 0); hy = point.Y + (part == 1 ? point.InY : part == 2 ? point.OutY : 0); }
                // A curve handle closer than the anchor wins, so no exit is returned.
                if (Distance(ToScreen(hx, hy), position) < Distance(Anchor(node), position)) return null;
            }
        }
        return node;
    }
    /// <summary>
    /// Returns the pointer as a fraction of the connector size in local space, clamped to ±0.5. On
    /// a 40-wide connector, 30 to the right gives 0.75, clamped to 0.5. Max(…, 1) avoids division
    /// by zero.
    /// </summary>
    private (double X, double Y) ExitAtPointer(HarnessNode node, Point position)
    {
        var point = ScreenVectorToLocal(node, position - NodeScreenPosition(node));
        var size = ConnectorSize(node);
        return (Math.Clamp(point.X / Math.Max(size.Width, 1), -0.5, 0.5), Math.Clamp(point.Y / Math.Max(size.Height, 1), -0.5, 0.5));
    }

    /// <summary>
    /// Does nothing when no exit drag is active. With `restore`, it puts back the segment end's
    /// attachment if a segment was being dragged, otherwise the node's exit. Without `restore`, the
    /// edits are kept and only the gesture ends.
    /// </summary>
    private void CancelExitDrag(bool restore = true)
    {
        if (_exitDragNode is null) return;
        if (restore)
        {
            if (_exitDragSegment is not null)
            {
                if (_exitDragFrom) _exitDragSegment.FromAttachment = _exitAttachmentOriginal?.Copy();
                else _exitDragSegment.ToAttachment = _exitAttachmentOriginal?.Copy();
            }
            else { _exitDragNode.CableExitX = _exitOriginalX; _exitDragNode.CableExitY = _exitOriginalY; }
        }
        var pointer = _exitPointer;
        _exitDragNode = null;
        _exitPointer = null;
        _exitDragSegment = null;
        _exitAttachmentOriginal = null;
        _dragEdited = false;
        pointer?.Capture(null);
        Cursor = DefaultCursor;
        InvalidateVisual();
    }

    /// <summary>
    /// Clears the whole port-geometry cache, then removes and disposes the cached image for this
    /// key.
    /// </summary>
    public static void InvalidateConnectorImage(string key)
    {
        ConnectorPortGeometry.ClearCache();
        if (ConnectorImages.Remove(key, out var image)) image.Dispose();
    }
}
