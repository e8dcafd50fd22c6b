/*
 * Implements the canvas's wheel zoom, the cleanup that runs when pointer capture is lost, and
 * resetting a connector's name tag. It also handles dragging a segment's length label, resizing
 * connectors with handles, rendering the harness into an offscreen bitmap, and laying out surface
 * bands. Each drag follows the same pattern: a Start method records the original values and
 * captures the pointer. The Move method fires BeforeProjectChange once, on the first real change,
 * and sets the shared _dragEdited flag. Completing or cancelling clears the drag fields and
 * releases capture; an edit is then reported through ProjectChanged or CurveChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ValmeLix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control
{
    /// <summary>
    /// Zooms by a factor of 1.1 per wheel notch, keeping the world point under the cursor fixed.
    /// 0.9090909… is 1/1.1, so one notch up and one down return to the same zoom unless the
    /// 0.35–3.5 clamp intervened.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // While any drag or edit gesture is active, the wheel is swallowed. Resizing stores
        // screen-space points such as _resizePressed and _resizeFixed, and a zoom change partway
        // through would invalidate them.
        if (IsRotating || IsEditingCurve || IsMovingCableExit || IsMovingSurfaceItem || IsResizingConnector || IsMovingLengthAnnotation)
        {
            e.Handled = true;
            return;
        }
        Point position = e.GetPosition(this);
        Point point = ToWorld(position);
        _zoom = Math.Clamp(_zoom * ((e.Delta.Y > 0.0) ? 1.1 : 0.9090909090909091), 0.35, 3.5);
        // The offset is solved from position = world × zoom + offset. The world point found before
        // the zoom change therefore lands back on the cursor.
        _offset = new Vector(position.X - point.X * _zoom, position.Y - point.Y * _zoom);
        _hoverPort = null;
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Ends whichever gesture was in progress without restoring its original values. Edits made
    /// before capture was lost are kept, and a change event is raised only when the gesture
    /// actually edited something.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_lengthDragSegment != null)
        {
            // Read before cancelling, because CancelLengthLabelDrag resets _dragEdited to false.
            bool dragEdited = _dragEdited;
            CancelLengthLabelDrag(restore: false);
            if (dragEdited)
            {
                NotifyProjectChanged();
            }
        }
        if (_resizeNode != null)
        {
            CompleteConnectorResize();
        }
        if (_surfaceDragItem != null)
        {
            bool surfaceEdited = _dragEdited;
            CancelSurfaceDrag(false);
            if (surfaceEdited)
            {
                NotifyProjectChanged();
            }
        }
        if (_drawing && _drawPointer != null)
        {
            CancelCableDrawing();
        }
        // A moved cable exit reports a curve change rather than a general project change. The
        // rotation branch below also differs: it invokes ProjectChanged directly instead of
        // posting it.
        if (_exitDragNode != null)
        {
            bool exitEdited = _dragEdited;
            CancelExitDrag(false);
            if (exitEdited)
            {
                NotifyCurveChanged();
            }
        }
        if (_curveDrag != null)
        {
            bool curveEdited = _dragEdited;
            CancelCurveDrag(false);
            if (curveEdited)
            {
                NotifyProjectChanged();
            }
        }
        if (_dragNode != null || _dragLabel != null)
        {
            bool nodeEdited = _dragEdited;
            _dragNode = null;
            _dragLabel = null;
            _dragEdited = false;
            if (nodeEdited)
            {
                NotifyProjectChanged();
            }
            InvalidateVisual();
        }
        if (_rotateNode != null)
        {
            HarnessNode rotatedNode = _rotateNode;
            _rotateNode = null;
            _rotationPointer = null;
            if (_dragEdited)
            {
                this.ProjectChanged?.Invoke();
            }

            // RotationChanged is raised for the rotated node whether or not the rotation actually
            // changed.
            this.RotationChanged?.Invoke(rotatedNode);
            _dragEdited = false;
            base.Cursor = DefaultCursor;
            InvalidateVisual();
        }
    }

    /// <summary>Puts a connector's name tag back in its place, as one undo step.</summary>
    public void ResetConnectorLabel(HarnessNode node)
    {
        // A tag that is already in place returns early, so no empty undo step is recorded.
        if (node.LabelOffsetX == 0 && node.LabelOffsetY == 0) return;
        BeforeProjectChange?.Invoke();
        ClearLabelOffset(node);
        NotifyProjectChanged();
    }

    /// <summary>Zeroes the name tag offset; the caller has already recorded the undo step.</summary>
    public void ClearLabelOffset(HarnessNode node)
    {
        node.LabelOffsetX = 0; node.LabelOffsetY = 0;
        InvalidateVisual();
    }

    private void NotifyProjectChanged()
    {
        // Posting to the UI dispatcher means listeners run after the current input handler has
        // finished updating the canvas fields.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            this.ProjectChanged?.Invoke();
        }, default);
    }

    private void SetSelection(object value)
    {
        Selected = value;
        InvalidateVisual();
        // Raised later at Background priority. If SetSelection(A) is followed by SetSelection(B)
        // before the posts run, A's callback finds Selected != A and stays silent, so only B is
        // reported.
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            if (Selected == value)
            {
                SelectionChanged?.Invoke(value);
            }
        }, DispatcherPriority.Background);
    }

    public bool IsMovingLengthAnnotation => _lengthDragSegment is not null;

    private static double LengthLabelPosition(HarnessSegment segment) =>
        double.IsFinite(segment.LengthLabelPosition) ? Math.Clamp(segment.LengthLabelPosition, 0, 1) : 0.5;

    private (Point Position, Vector Tangent, Vector Normal, FormattedText Text, double OffsetDistance) LengthLabelLayout(HarnessSegment segment) =>
        DimensionLayoutAt(SegmentPath(segment), segment.LengthMm, string.IsNullOrWhiteSpace(segment.Sleeve) ? 2.6 : SegmentThickness(segment), LengthLabelPosition(segment));

    private HarnessSegment HitLengthLabel(Point position)
    {
        // Walks the segments from last to first, so where labels overlap the later segment in the
        // list wins. Segments with no cached layout in _lengthLabelLayouts are skipped.
        foreach (HarnessSegment segment in Project.Segments.AsEnumerable().Reverse())
        {
            if (!_lengthLabelLayouts.TryGetValue(segment, out var layout))
            {
                continue;
            }
            var (anchor, textAxis, crossAxis, text, _) = layout;
            Point delta = position - anchor;
            // The offset from the label's anchor is projected onto the text direction and its
            // normal. The hit test is therefore a box rotated with the label: at zoom 2, a 40-wide
            // label accepts points up to 20 + 6 = 26 along the text.
            double alongText = delta.X * textAxis.X + delta.Y * textAxis.Y;
            double acrossText = delta.X * crossAxis.X + delta.Y * crossAxis.Y;
            double tolerance = 3.0 * _zoom;
            if (Math.Abs(alongText) <= text.Width / 2.0 + tolerance && Math.Abs(acrossText) <= text.Height / 2.0 + tolerance)
            {
                return segment;
            }
        }
        return null;
    }

    private void MoveLengthLabel(Point position)
    {
        HarnessSegment lengthDragSegment = _lengthDragSegment;
        if (lengthDragSegment == null)
        {
            return;
        }
        HarnessPath harnessPath = SegmentPath(lengthDragSegment);
        HarnessArc harnessArc = new HarnessArc(harnessPath);
        // Nearest returns the path's parameter fraction, which HarnessArc converts to a share of
        // true arc length; the label position is therefore proportional to distance along the
        // cable. The 1e-9 floor avoids dividing by zero on a zero-length path.
        double fraction = harnessArc.DistanceAtFraction(harnessPath.Nearest(position).Fraction) / Math.Max(1E-09, harnessArc.Length);
        fraction = Math.Clamp(fraction, 0.0, 1.0);
        // Moves under 0.0001 are ignored, so jitter neither records an undo step nor redraws.
        if (Math.Abs(fraction - LengthLabelPosition(lengthDragSegment)) >= 0.0001)
        {
            if (!_dragEdited)
            {
                this.BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            lengthDragSegment.LengthLabelPosition = fraction;
            InvalidateVisual();
        }
    }

    private void CancelLengthLabelDrag(bool restore = true)
    {
        if (_lengthDragSegment != null)
        {
            if (restore)
            {
                _lengthDragSegment.LengthLabelPosition = _lengthOriginalPosition;
            }
            // The pointer is kept in a local and released only after the drag fields are cleared.
            // If releasing capture raises OnPointerCaptureLost, that handler then finds no drag in
            // progress.
            IPointer lengthDragPointer = _lengthDragPointer;
            _lengthDragSegment = null;
            _lengthDragPointer = null;
            _dragEdited = false;
            lengthDragPointer?.Capture(null);
            base.Cursor = DefaultCursor;
            InvalidateVisual();
        }
    }

    public static HarnessLayoutSnapshot CaptureForPdf(HarnessProject project)
    {
        // VerifyAccess throws off the UI thread. A fresh canvas at zoom 1 and offset 0 then makes
        // the screen positions gathered below equal the positions laid out by SetProject.
        global::Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        HarnessCanvas harnessCanvas = new HarnessCanvas
        {
            _printMode = true,
            _zoom = 1.0,
            _offset = new Vector(0.0, 0.0)
        };
        harnessCanvas.SetProject(project);
        List<Point> bounds = new List<Point>();
        Dictionary<string, (Point Center, double Width, double Height)> nodeBounds = new Dictionary<string, (Point, double, double)>();
        // Splices are left out of the bounds and out of the returned node map. Nodes with a
        // non-finite position are skipped entirely.
        foreach (HarnessNode node in project.Nodes.Where((HarnessNode n) => n.Kind != NodeKind.Splice))
        {
            Point screen = harnessCanvas.NodeScreenPosition(node);
            if (!double.IsFinite(screen.X) || !double.IsFinite(screen.Y))
            {
                continue;
            }
            double width;
            double height;
            if (IsGraphic(node))
            {
                (width, height) = harnessCanvas.ConnectorSize(node);
            }
            else
            {
                height = (width = 24.0);
            }
            double angle = node.RotationDeg * Math.PI / 180.0;
            // Axis-aligned box of the rotated node: a 100 × 40 connector at 90° yields 40 × 100.
            double rotatedWidth = Math.Abs(width * Math.Cos(angle)) + Math.Abs(height * Math.Sin(angle));
            double rotatedHeight = Math.Abs(width * Math.Sin(angle)) + Math.Abs(height * Math.Cos(angle));
            nodeBounds[node.Id] = (screen, rotatedWidth, rotatedHeight);
            // The margins are uneven, with 45 above and left, 70 to the right and 95 below, so
            // decorations drawn around the node stay inside the image.
            bounds.Add(new Point(screen.X - rotatedWidth / 2.0 - 45.0, screen.Y - rotatedHeight / 2.0 - 45.0));
            bounds.Add(new Point(screen.X + rotatedWidth / 2.0 + 70.0, screen.Y + rotatedHeight / 2.0 + 95.0));
            if (IsGraphic(node))
            {
                // For graphic nodes, a box around the offset name tag (from −20 to +230
                // horizontally and −20 to +90 vertically) is also included.
                bounds.Add(new Point(screen.X + node.LabelOffsetX - 20.0, screen.Y + node.LabelOffsetY - 20.0));
                bounds.Add(new Point(screen.X + node.LabelOffsetX + 230.0, screen.Y + node.LabelOffsetY + 90.0));
            }
        }
        foreach (HarnessSegment segment in project.Segments)
        {
            // Only segments whose two end nodes both exist contribute. Each span's endpoints and
            // both control points are added, and a Bézier curve lies within the hull of these four
            // points.
            if (!project.Nodes.Any((HarnessNode n) => n.Id == segment.FromId) || !project.Nodes.Any((HarnessNode n) => n.Id == segment.ToId))
            {
                continue;
            }
            foreach (HarnessCurveSpan span in harnessCanvas.SegmentPath(segment).Spans)
            {
                bounds.AddRange(new Point[4] { span.A, span.C1, span.C2, span.B });
            }
        }
        bounds = bounds.Where((Point p) => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList();
        // With no finite points, the area defaults to 900 × 500 from the origin. Any area is at
        // least 300 × 200, with a 40-unit margin on every side.
        double left = ((bounds.Count > 0) ? (bounds.Min((Point p) => p.X) - 40.0) : 0.0);
        double top = ((bounds.Count > 0) ? (bounds.Min((Point p) => p.Y) - 40.0) : 0.0);
        double widthWorld = Math.Max(300.0, (bounds.Count > 0) ? (bounds.Max((Point p) => p.X) - left + 40.0) : 900.0);
        double heightWorld = Math.Max(200.0, (bounds.Count > 0) ? (bounds.Max((Point p) => p.Y) - top + 40.0) : 500.0);
        // Shifting by −left, −top puts the top-left of the bounds at bitmap pixel (0, 0).
        harnessCanvas._offset = new Vector(0.0 - left, 0.0 - top);
        harnessCanvas.Measure(new Size(widthWorld, heightWorld));
        harnessCanvas.Arrange(new Rect(0.0, 0.0, widthWorld, heightWorld));
        // The scale is capped at 3, at 6000 pixels on the longest side and at 18 million pixels in
        // total. A 2000 × 1000 area gives min(3, 3, 3) = 3, i.e. a 6000 × 3000 bitmap.
        double scale = Math.Min(3.0, Math.Min(6000.0 / Math.Max(widthWorld, heightWorld), Math.Sqrt(1.8E+07 / (widthWorld * heightWorld))));
        // Each side is rounded up and kept at least 1 pixel. The DPI of 96 × scale makes one
        // layout unit cover scale pixels.
        RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(new global::Avalonia.PixelSize(Math.Max(1, (int)Math.Ceiling(widthWorld * scale)), Math.Max(1, (int)Math.Ceiling(heightWorld * scale))), new Vector(96.0 * scale, 96.0 * scale));
        try
        {
            renderTargetBitmap.Render(harnessCanvas);
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                renderTargetBitmap.Save(memoryStream);
                // Node centres and boxes are normalised to fractions of the image: a centre at
                // left + widthWorld / 2 gives X = 0.5. If two nodes share an Id, the later one's
                // bounds overwrite the earlier entry in nodeBounds.
                Dictionary<string, HarnessPrintNode> nodes = nodeBounds.ToDictionary((KeyValuePair<string, (Point Center, double Width, double Height)> pair) => pair.Key, (KeyValuePair<string, (Point Center, double Width, double Height)> pair) => new HarnessPrintNode(pair.Key, project.Nodes.First((HarnessNode n) => n.Id == pair.Key).Name, (float)((pair.Value.Center.X - left) / widthWorld), (float)((pair.Value.Center.Y - top) / heightWorld), (float)((pair.Value.Center.X - left - pair.Value.Width / 2.0) / widthWorld), (float)((pair.Value.Center.Y - top - pair.Value.Height / 2.0) / heightWorld), (float)((pair.Value.Center.X - left + pair.Value.Width / 2.0) / widthWorld), (float)((pair.Value.Center.Y - top + pair.Value.Height / 2.0) / heightWorld)));
                return new HarnessLayoutSnapshot(memoryStream.ToArray(), nodes);
            }
            finally
            {
                memoryStream?.Dispose();
            }
        }
        finally
        {
            renderTargetBitmap?.Dispose();
        }
    }

    public bool IsResizingConnector => _resizeNode is not null;

    /// <summary>
    /// Handle position: a direction from ResizeDirections scales the half-size plus
    /// ResizeFramePadding, and the result is rotated by the node's rotation about its centre.
    /// </summary>
    private Point ResizeHandle(HarnessNode node, int index)
    {
        Point center = NodeScreenPosition(node);
        var (width, height) = ConnectorSize(node);
        var (dirX, dirY) = ResizeDirections[index];
        double localX = dirX * (width / 2.0 + ResizeFramePadding);
        double localY = dirY * (height / 2.0 + ResizeFramePadding);
        double angle = node.RotationDeg * Math.PI / 180.0;
        return center + new Vector(localX * Math.Cos(angle) - localY * Math.Sin(angle), localX * Math.Sin(angle) + localY * Math.Cos(angle));
    }

    private int HitResizeHandle(Point position)
    {
        // Handles exist only with the Select tool and a selected graphic node. Otherwise −1 means
        // no handle was hit.
        if (Tool != EditorTool.Select || !(Selected is HarnessNode node) || !IsGraphic(node))
        {
            return -1;
        }
        for (int i = 0; i < ResizeDirections.Length; i++)
        {
            Point point = ResizeHandle(node, i);
            // The test is an unrotated 12 × 12 square around each handle; the first matching index
            // wins.
            if (Math.Abs(position.X - point.X) <= 6.0 && Math.Abs(position.Y - point.Y) <= 6.0)
            {
                return i;
            }
        }
        return -1;
    }

    private Cursor ResizeCursor(HarnessNode node, int index)
    {
        var (a, b) = ResizeDirections[index];
        // The handle's screen angle is split into 45° steps, taken modulo 4 because opposite
        // handles share a cursor. Direction (1, 0) at 0° gives 0 (west–east), and (1, 1) gives
        // 45°, i.e. 1. C# % can be negative, hence the correction.
        int octant = (int)Math.Round((node.RotationDeg + Math.Atan2(b, a) * 180.0 / Math.PI) / 45.0) % 4;
        if (octant < 0)
        {
            octant += 4;
        }
        return new Cursor(octant switch
        {
            0 => StandardCursorType.SizeWestEast, 
            1 => StandardCursorType.TopLeftCorner, 
            2 => StandardCursorType.SizeNorthSouth, 
            _ => StandardCursorType.TopRightCorner, 
        });
    }

    /// <summary>
    /// The frame joins handles 0, 2, 4 and 6 in a closed loop. A 7 × 7 white square is then drawn
    /// on every handle.
    /// </summary>
    private void DrawResizeFrame(DrawingContext ctx, HarnessNode node)
    {
        Avalonia.Media.Pen pen = new Avalonia.Media.Pen(new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2F83FF")), 1.2);
        (int, int)[] edges = new(int, int)[4]
        {
            (0, 2),
            (2, 4),
            (4, 6),
            (6, 0)
        };
        for (int i = 0; i < edges.Length; i++)
        {
            (int, int) edge = edges[i];
            ctx.DrawLine(pen, ResizeHandle(node, edge.Item1), ResizeHandle(node, edge.Item2));
        }
        for (int j = 0; j < ResizeDirections.Length; j++)
        {
            Point point = ResizeHandle(node, j);
            ctx.DrawRectangle(Avalonia.Media.Brushes.White, pen, new Avalonia.Rect(point.X - 3.5, point.Y - 3.5, 7.0, 7.0));
        }
    }

    private void StartConnectorResize(HarnessNode node, int handle, Point position, IPointer pointer)
    {
        _resizeNode = node;
        _resizePointer = pointer;
        // The original scale, position and accessory offsets are kept so that
        // CancelConnectorResize can restore them.
        _resizeScale = node.ConnectorScale;
        _resizeX = node.X;
        _resizeY = node.Y;
        _resizeOffsetX = node.AccessoryOffsetX;
        _resizeOffsetY = node.AccessoryOffsetY;
        _resizePressed = position;
        _dragEdited = false;
        var (width, height) = ConnectorSize(node);
        var (dirX, dirY) = ResizeDirections[handle];
        // _resizeHalf runs from the centre to the grabbed handle, without padding. _resizeFixed is
        // the opposite point, which stays put while dragging: for width 100, handle (1, 0) and 0°
        // rotation, it is the centre minus (50, 0).
        _resizeHalf = new Vector(dirX * width / 2.0, dirY * height / 2.0);
        double angle = node.RotationDeg * Math.PI / 180.0;
        _resizeCos = Math.Cos(angle);
        _resizeSin = Math.Sin(angle);
        Vector rotatedHalf = new Vector(_resizeHalf.X * _resizeCos - _resizeHalf.Y * _resizeSin, _resizeHalf.X * _resizeSin + _resizeHalf.Y * _resizeCos);
        _resizeFixed = NodeScreenPosition(node) - rotatedHalf;
        _hoverPort = null;
        base.Cursor = ResizeCursor(node, handle);
        pointer.Capture(this);
    }

    private void MoveConnectorResize(Point position)
    {
        if (_resizeNode == null)
        {
            return;
        }
        double x = position.X - _resizePressed.X;
        double y = position.Y - _resizePressed.Y;
        // The pointer delta is rotated back into the connector's unrotated frame using the inverse
        // of the rotation stored at start.
        Vector local = new Vector(x * _resizeCos + y * _resizeSin, (0.0 - x) * _resizeSin + y * _resizeCos);
        Vector span = _resizeHalf * 2.0;
        // The drag is projected onto the full handle span. For a span of (100, 0), dragging +50
        // along x gives factor 1 + 5000 / 10000 = 1.5.
        double factor = 1.0 + (local.X * span.X + local.Y * span.Y) / Math.Max(1E-09, span.X * span.X + span.Y * span.Y);
        double scale = Math.Clamp(_resizeScale * factor, 0.25, 6.0);
        // The factor is recomputed from the clamped scale, so the centre stops moving once the
        // 0.25–6 limit is reached.
        factor = scale / Math.Max(0.25, _resizeScale);
        // The new centre is the fixed point plus the rotated half-vector scaled by the factor. The
        // opposite side therefore stays anchored.
        Point center = _resizeFixed + new Vector((_resizeHalf.X * _resizeCos - _resizeHalf.Y * _resizeSin) * factor, (_resizeHalf.X * _resizeSin + _resizeHalf.Y * _resizeCos) * factor);
        Point world = ToWorld(center);
        if (Math.Abs(scale - _resizeNode.ConnectorScale) + Math.Abs(world.X - _resizeNode.X) + Math.Abs(world.Y - _resizeNode.Y) >= 1E-08)
        {
            if (!_dragEdited)
            {
                this.BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            _resizeNode.ConnectorScale = scale;
            _resizeNode.X = world.X;
            _resizeNode.Y = world.Y;
            // An accessory's offset from its attached node is updated so that it keeps its new
            // place relative to that node. A missing parent leaves the offset as it was.
            if (_resizeNode.Kind == NodeKind.Accessory)
            {
                HarnessNode parent = Project.Nodes.FirstOrDefault((HarnessNode n) => n.Id == _resizeNode.AttachedNodeId);
                if (parent != null)
                {
                    _resizeNode.AccessoryOffsetX = world.X - parent.X;
                    _resizeNode.AccessoryOffsetY = world.Y - parent.Y;
                }
            }
            InvalidateVisual();
        }
    }

    private void CancelConnectorResize(bool restore = true)
    {
        if (_resizeNode != null)
        {
            if (restore)
            {
                _resizeNode.ConnectorScale = _resizeScale;
                _resizeNode.X = _resizeX;
                _resizeNode.Y = _resizeY;
                _resizeNode.AccessoryOffsetX = _resizeOffsetX;
                _resizeNode.AccessoryOffsetY = _resizeOffsetY;
            }
            IPointer resizePointer = _resizePointer;
            _resizeNode = null;
            _resizePointer = null;
            _dragEdited = false;
            resizePointer?.Capture(null);
            base.Cursor = DefaultCursor;
            InvalidateVisual();
        }
    }

    private void CompleteConnectorResize()
    {
        // Read first, because the cancel call resets _dragEdited. The resized values are kept, and
        // a curve change is reported only when something changed.
        bool dragEdited = _dragEdited;
        CancelConnectorResize(restore: false);
        if (dragEdited)
        {
            NotifyCurveChanged();
        }
    }

    public event Action<HarnessSegment, Point> SegmentContextRequested;

    public event Action<HarnessSegment, HarnessSurfaceItem, Point> SurfaceContextRequested;

    public bool IsMovingSurfaceItem => _surfaceDragItem is not null;

    internal HarnessPath SurfacePath(HarnessSegment segment) => SegmentPath(segment);

    private double SegmentThickness(HarnessSegment segment)
    {
        // The cable diameter, or an estimate when none is set, is replaced by a sleeve's display
        // or nominal diameter when a sleeve is present. It is then widened by 1.35 and clamped to
        // 1.2–135 before zooming, so 4 mm gives 5.4 × zoom.
        double diameter = ((segment.DiameterMm > 0.0) ? segment.DiameterMm : EstimateDisplayDiameter(segment));
        if (!string.IsNullOrWhiteSpace(segment.Sleeve))
        {
            diameter = ((segment.SleeveDisplayDiameterMm > 0.0) ? segment.SleeveDisplayDiameterMm : (CoveringDimensions.NominalDiameterMm(segment.Sleeve) ?? diameter));
        }
        return Math.Clamp(diameter * 1.35, 1.2, 135.0) * _zoom;
    }

    /// <summary>
    /// Italian or English colour names are matched case-insensitively; any other value falls back
    /// to the yellow default.
    /// </summary>
    private static Color SurfaceColor(string value) => value.ToLowerInvariant() switch
    {
        "bianco" or "white" => Color.Parse("#FAFAF6"),
        "blu" or "blue" => Color.Parse("#2777D7"),
        "verde" or "green" => Color.Parse("#249955"),
        "rosso" or "red" => Color.Parse("#D83E35"),
        "black" or "nero" => Color.Parse("#202020"),
        "brown" or "marrone" => Color.Parse("#7D4C34"),
        "violet" or "viola" => Color.Parse("#8854B6"),
        "grigio" or "gray" => Color.Parse("#888C90"),
        "orange" or "arancione" => Color.Parse("#F48732"),
        _ => Color.Parse("#FFE15C"),
    };

    /// <summary>
    /// Sleeve print always uses Arial. Otherwise the given font family is used, or Segoe UI when
    /// none is given.
    /// </summary>
    private static FormattedText SurfaceText(
        string value,
        double size,
        IBrush brush,
        bool bold = false,
        bool sleevePrint = false,
        string fontFamily = null,
        bool italic = false) =>
        new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(
            sleevePrint ? "Arial" : string.IsNullOrWhiteSpace(fontFamily) ? "Segoe UI" : fontFamily, italic ? FontStyle.Italic : FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal), size, brush);

    private (double Start, double End, double Thickness, double TextSize) SurfaceBand(HarnessSegment segment, HarnessSurfaceItem item, HarnessArc arc)
    {
        // Heat shrink sits 2 × zoom thicker than the cable. Other items are at least 3 × zoom
        // thicker, and at least their height × 1.6 clamped to 12–32 and zoomed.
        double thickness = ((item.Kind == "Heat Shrink") ? (SegmentThickness(segment) + 2.0 * _zoom) : Math.Max(SegmentThickness(segment) + 3.0 * _zoom, Math.Clamp(item.HeightMm * 1.6, 12.0, 32.0) * _zoom));
        double textSize = Math.Min(12.0 * _zoom, thickness * ((item.Kind == "Label") ? 0.62 : 0.44));
        // Heat shrink length follows its share of the segment length, at least 0.5%. Other items
        // are as long as their text plus 10 × zoom of padding.
        double length = ((item.Kind == "Heat Shrink") ? (arc.Length * Math.Clamp(item.LengthMm / Math.Max(1.0, segment.LengthMm), 0.005, 1.0)) : (SurfaceText(item.Text, textSize, Avalonia.Media.Brushes.Black, item.FontBold, sleevePrint: false, item.FontFamily, item.FontItalic).Width + 10.0 * _zoom));
        // On an arc shorter than about 20 zoomed units the upper bound wins over the lower one.
        length = Math.Min(Math.Max(length, Math.Min(12.0 * _zoom, arc.Length)), Math.Max(1.0, arc.Length - 8.0 * _zoom));
        // The band is centred on the item's position and kept inside the arc. With arc 200, length
        // 40 and position 0.5, the band runs from 80 to 120; at position 0 its start clamps to 0.
        double start = Math.Clamp(Math.Clamp(item.Position, 0.0, 1.0) * arc.Length - length / 2.0, 0.0, Math.Max(0.0, arc.Length - length));
        return (Start: start, End: start + length, Thickness: thickness, TextSize: textSize);
    }
}
