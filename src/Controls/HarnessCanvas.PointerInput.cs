/*
 * Handles mouse and pen input on the harness canvas. A press runs hit tests in a fixed priority
 * order for the button and the active tool, and picks one interaction: panning, resizing, dragging
 * a label, surface item, cable exit, curve handle, rotation, node or text label, or drawing a
 * cable or branch. The chosen interaction is kept in fields, together with the captured pointer
 * and any original values. Moves apply whichever interaction is active, and otherwise update the
 * hover state and cursor. Release finishes the interaction, clears its fields and raises change
 * events. _dragEdited is shared by all drags, so BeforeProjectChange fires at most once per drag,
 * just before the first real change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ValmeLix.Models;
using SkiaSharp;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control
{
    /// <summary>
    /// The order of the checks below is the priority order. Anything tested earlier wins when
    /// several hit areas overlap the pointer.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Takes keyboard focus, so key events after a click reach the canvas.
        Focus();
        var point = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;

        // Il tasto destro apre il menu contestuale dell'oggetto sotto il puntatore;
        // sul vuoto avvia il panning della canvas.
        if (properties.IsRightButtonPressed)
        {
            // While a cable is being drawn, a right click only cancels the drawing. No context
            // menu opens.
            if (_drawing)
            {
                CancelCableDrawing();
                e.Handled = true;
                return;
            }

            // Surface items are tested before nodes and segments, so an item on a cable gets its
            // own menu rather than the cable's.
            if (HitSurfaceItem(point) is { } hitItem)
            {
                SetSelection(hitItem.Segment);
                SurfaceContextRequested?.Invoke(hitItem.Segment, hitItem.Item, point);
                e.Handled = true;
                return;
            }

            var contextNode = HitNode(point);
            // Other node kinds fall through to the segment test and then to panning.
            if (contextNode?.Kind is NodeKind.Connector or NodeKind.Junction or NodeKind.Accessory)
            {
                SetSelection(contextNode);
                ConnectorContextRequested?.Invoke(contextNode);
                e.Handled = true;
                return;
            }

            if (HitSegment(point) is { } contextSegment)
            {
                SetSelection(contextSegment);
                SegmentContextRequested?.Invoke(contextSegment, point);
                e.Handled = true;
                return;
            }

            // Capturing the pointer keeps move events coming even outside the control. The
            // catch-all branch of OnPointerReleased clears _panning and releases the capture.
            _panning = true;
            _lastPointer = point;
            e.Pointer.Capture(this);
            return;
        }

        // Middle and other buttons do nothing.
        if (!properties.IsLeftButtonPressed)
        {
            return;
        }

        // In click mode, a drawing is still active when the next left press arrives, and that
        // press ends the cable at the pointer.
        if (_drawing)
        {
            CompleteCableDrawing(point);
            e.Handled = true;
            return;
        }

        // Le maniglie di ridimensionamento dei connettori hanno priorità su cavi, etichette e trascinamenti.
        var resizeHandle = _anchorEditing == null ? HitResizeHandle(point) : -1;
        if (resizeHandle >= 0 && Selected is HarnessNode resizeNode)
        {
            StartConnectorResize(resizeNode, resizeHandle, point, e.Pointer);
            e.Handled = true;
            return;
        }

        if (Tool == EditorTool.Select)
        {
            var labelSegment = HitLengthLabel(point);
            // The label drag starts only when no curve handle, rotation handle, cable exit or node
            // is under the pointer. Those targets are tested later, but they still take precedence
            // over a label they overlap.
            if (labelSegment != null && HitCurveHandle(point) == 0 && !HitRotationHandle(point) &&
                HitCableExit(point) == null && HitNode(point) == null)
            {
                _lengthDragSegment = labelSegment;
                _lengthOriginalPosition = labelSegment.LengthLabelPosition;
                _lengthDragPointer = e.Pointer;
                // Each drag starts unedited, so the first move that really changes something
                // raises BeforeProjectChange once.
                _dragEdited = false;
                SetSelection(labelSegment);
                e.Pointer.Capture(this);
                Cursor = HandCursor;
                e.Handled = true;
                return;
            }
        }

        // Clic su un elemento di superficie del cavo: lo si trascina lungo il percorso.
        if (Tool == EditorTool.Select)
        {
            var lineHandle = HitCurveHandle(point);
            // A curve handle on top of a surface item wins. The item is grabbed only when no
            // handle is hit.
            if (lineHandle == 0 && HitSurfaceItem(point) is { } surfaceItem)
            {
                _surfaceDragSegment = surfaceItem.Segment;
                _surfaceDragItem = surfaceItem.Item;
                _surfacePointer = e.Pointer;
                _surfaceOriginalPosition = surfaceItem.Item.Position;
                _dragEdited = false;
                SetSelection(surfaceItem.Segment);
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }

        // In anchor-editing mode, the next left click sets the cable exit. The mode ends on this
        // click even when the click misses the connector.
        if (_anchorEditing is { } anchorNode)
        {
            // Sostituisce la scelta automatica del punto di uscita del cavo
            // con l’ancoraggio appena indicato.
            _anchorEditing = null;
            var center = NodeScreenPosition(anchorNode);
            var (anchorSize, anchorHeight) = ConnectorSize(anchorNode);
            var local = ScreenVectorToLocal(
                anchorNode,
                new Vector(point.X - center.X, point.Y - center.Y));
            // The 8-pixel margin accepts clicks just outside the body, and the clamp pulls them
            // onto the edge. Example: a connector 40 wide and a local X of 28 gives 28/40 = 0.7,
            // which is clamped to 0.5.
            if (Math.Abs(local.X) <= anchorSize / 2 + 8 && Math.Abs(local.Y) <= anchorHeight / 2 + 8)
            {
                BeforeProjectChange?.Invoke();
                // Math.Max(…, 1) keeps a zero-sized connector from dividing by zero. Exits are
                // stored as fractions of the size, from -0.5 to 0.5.
                anchorNode.CableExitX = Math.Clamp(local.X / Math.Max(anchorSize, 1), -0.5, .5);
                anchorNode.CableExitY = Math.Clamp(local.Y / Math.Max(anchorHeight, 1), -0.5, .5);
                SetSelection(anchorNode);
                NotifyProjectChanged();
            }
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        var exitNode = HitCableExit(point);
        if (exitNode != null)
        {
            _exitDragNode = exitNode;
            _exitPointer = e.Pointer;
            _exitOriginalX = exitNode.CableExitX;
            _exitOriginalY = exitNode.CableExitY;
            _dragEdited = false;
            // The drag edits the selected segment's own attachment only if that segment has one at
            // the end on this node. Otherwise _exitDragSegment is null and the node's default exit
            // is moved.
            _exitDragSegment = Selected as HarnessSegment is { } selectedSegment &&
                (selectedSegment.FromId == exitNode.Id ? selectedSegment.FromAttachment : selectedSegment.ToAttachment) != null
                ? selectedSegment
                : null;
            // When no segment is involved, the null-conditional comparison is false.
            _exitDragFrom = _exitDragSegment?.FromId == exitNode.Id;
            _exitAttachmentOriginal = _exitDragFrom ? _exitDragSegment?.FromAttachment?.Copy() : _exitDragSegment?.ToAttachment?.Copy();
            // When a segment's attachment is being moved, the selection stays on that segment.
            if (_exitDragSegment == null) SetSelection(exitNode);
            Cursor = HandCursor;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }

        var curveHandle = HitCurveHandle(point);
        if (curveHandle != 0 && Selected is HarnessSegment curveSegment)
        {
            // Handles numbered 3, 6, 9… stand for curve point (handle - 3) / 3. For example,
            // handle 6 is point 1. A double click on one of them removes that point instead of
            // dragging it.
            if (curveHandle >= 3 && (curveHandle - 3) % 3 == 0 && e.ClickCount >= 2)
            {
                RemoveCurvePoint(curveSegment, (curveHandle - 3) / 3);
                e.Handled = true;
                return;
            }

            _curveDrag = curveSegment;
            _curveHandle = curveHandle;
            _curvePointer = e.Pointer;
            // The four control coordinates and copies of the curve points are kept, together with
            // the pointer, while the handle is dragged.
            _curveOriginal =
            [
                curveSegment.ControlFromX,
                curveSegment.ControlFromY,
                curveSegment.ControlToX,
                curveSegment.ControlToY
            ];
            _curvePointsOriginal = curveSegment.CurvePoints.Select(p => p.Copy()).ToList();
            _dragEdited = false;
            _lastPointer = point;
            Cursor = HandCursor;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }

        if (HitRotationHandle(point) && Selected is HarnessNode rotationNode)
        {
            _rotateNode = rotationNode;
            _rotationPointer = e.Pointer;
            var center = NodeScreenPosition(rotationNode);
            // The pointer's starting angle around the node centre, in degrees. Moves rotate by the
            // change from this angle, so grabbing the handle does not make the node jump.
            _rotationStartAngle = Math.Atan2(point.Y - center.Y, point.X - center.X) * 180 / Math.PI;
            _rotationStartValue = rotationNode.RotationDeg;
            _dragEdited = false;
            Cursor = HandCursor;
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }

        var node = HitNode(point);
        // Cable ports start a new cable in both Select and Harness tools, ahead of labels and node
        // dragging.
        if (Tool is EditorTool.Select or EditorTool.Harness)
        {
            var port = HitCablePort(point);
            if (port != null)
            {
                StartCableDrawing(port.Node, port, point, e.Pointer);
                e.Handled = true;
                return;
            }
        }

        // Only a single click grabs a text label. A double click falls through to the connector
        // and segment handling below.
        if (Tool == EditorTool.Select && e.ClickCount == 1)
        {
            var textNode = HitLabel(point);
            if (textNode != null)
            {
                _dragLabel = textNode;
                _dragEdited = false;
                _lastPointer = point;
                SetSelection(textNode);
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }

        if (Tool == EditorTool.Select)
        {
            // The first click of the double click already set _dragNode and captured the pointer.
            // Both are undone here. The event is posted, so the edit dialog opens after this input
            // event has finished.
            if (node?.Kind == NodeKind.Connector && e.ClickCount >= 2)
            {
                // Un doppio clic serve a modificare il connettore: lo trascinamento sospeso
                // del primo clic non deve muoverlo mentre la finestra di modifica si apre.
                e.Pointer.Capture(null);
                _dragNode = null;
                _drawing = false;
                SetSelection(node);
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => ConnectorDoubleClicked?.Invoke(node));
                e.Handled = true;
                return;
            }
            var segment = node == null ? HitSegment(point) : null;
            // A single click on a segment that is already selected adds a curve point at the
            // nearest position on its path, unless the segment's style is "Lineare".
            if (segment != null && Selected == segment && e.ClickCount == 1 && segment.PathStyle != "Lineare")
            {
                InsertCurvePoint(segment, SegmentPath(segment).Nearest(point).Fraction);
                e.Handled = true;
                return;
            }
            // With no node hit, _dragNode is null and nothing is captured. The selection becomes
            // the segment that was hit, or null on empty space, which clears it.
            _dragNode = node;
            _dragEdited = false;
            SetSelection((object?)node ?? segment);
            if (node != null)
            {
                _lastPointer = point;
                e.Pointer.Capture(this);
            }
        }
        else if (Tool == EditorTool.Connector)
        {
            // Only a junction with at most one attached segment, a free end, is converted.
            if (node != null && node.Kind == NodeKind.Junction && Project.Segments.Count(s => s.FromId == node.Id || s.ToId == node.Id) <= 1)
            {
                BeforeProjectChange?.Invoke();
                ConvertFreeEndToConnector(node);
                SetSelection(node);
                NotifyProjectChanged();
            }
            else if (node == null)
            {
                // A click on empty space near a free end converts that end rather than placing a
                // new connector beside it.
                if (NearbyFreeEnd(point) is { } freeEnd)
                {
                    BeforeProjectChange?.Invoke();
                    ConvertFreeEndToConnector(freeEnd);
                    SetSelection(freeEnd);
                    NotifyProjectChanged();
                    e.Handled = true;
                    return;
                }
                var world = ToWorld(point);
                // The name is the first free CONn, and the position is snapped to the grid.
                var n = new HarnessNode { Name = FreeConnectorName(), Kind = NodeKind.Connector, X = Snap(world.X), Y = Snap(world.Y), PinCount = 2, ConnectorPart = "Modello da definire" };
                BeforeProjectChange?.Invoke();
                Project.Nodes.Add(n);
                SetSelection(n);
                NotifyProjectChanged();
            }
        }
        else if (Tool == EditorTool.Harness)
        {
            // The Harness tool draws only from a node. Clicks on empty space are ignored.
            if (node == null) return;
            StartCableDrawing(node, null, point, e.Pointer);
        }
        else if (Tool == EditorTool.Branch)
        {
            // The Branch tool starts from the nearest point on the nearest segment. _drawOrigin is
            // null, which marks this drawing as a branch rather than a cable from a node.
            var (segment, onPath, fraction) = NearestSegment(point);
            if (segment == null) return;
            _branchSource = segment;
            _branchAttach = onPath;
            _branchFraction = fraction;
            _drawOrigin = null;
            _drawAttachment = null;
            _drawClickMode = false;
            // The press position is kept so the release can tell a click (6 pixels or less) from a
            // drag.
            _drawPressedPosition = point;
            _drawPointer = e.Pointer;
            _previewPosition = onPath;
            _drawing = true;
            e.Pointer.Capture(this);
        }

        InvalidateVisual();
    }

    /// <summary>
    /// The branches are checked in a fixed order and only the first active interaction is applied.
    /// When none is active, the hover port and cursor are updated.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (_resizeNode != null)
        {
            MoveConnectorResize(point);
            e.Handled = true;
            return;
        }
        if (_lengthDragSegment != null)
        {
            MoveLengthLabel(point);
            e.Handled = true;
            return;
        }
        if (_surfaceDragItem is { } surfaceItem && _surfaceDragSegment is { } surfaceSegment)
        {
            var path = SegmentPath(surfaceSegment);
            var arc = new HarnessArc(path);
            // The path fraction is converted to a share of arc length, so Position is proportional
            // to the distance along the cable. Example: a distance of 50 on a 200-long arc gives
            // 0.25. The tiny minimum avoids dividing by zero on a zero-length path.
            var fraction = arc.DistanceAtFraction(path.Nearest(point).Fraction) / Math.Max(.000000001, arc.Length);
            // Movements too small to change the position return early, so jitter takes no
            // snapshot.
            if (Math.Abs(fraction - surfaceItem.Position) < .0001) return;
            if (!_dragEdited)
            {
                BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            surfaceItem.Position = fraction;
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (_exitDragNode != null)
        {
            var (x, y) = ExitAtPointer(_exitDragNode, point);
            var attachment = _exitDragFrom ? _exitDragSegment?.FromAttachment : _exitDragSegment?.ToAttachment;
            // The sum of the X and Y changes is compared against the segment's attachment if there
            // is one, or else against the node's default exit.
            if (Math.Abs(x - (attachment?.X ?? _exitDragNode.CableExitX)) + Math.Abs(y - (attachment?.Y ?? _exitDragNode.CableExitY)) < .0001) return;
            if (!_dragEdited)
            {
                BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            if (attachment is not null)
            {
                attachment.X = x;
                attachment.Y = y;
                // Sopra una flangia dello stesso connettore l'uscita ne adotta anche la direzione.
                if (HitCablePort(point) is { } flangePort && flangePort.Node == _exitDragNode)
                {
                    attachment.DirectionX = flangePort.Attachment.DirectionX;
                    attachment.DirectionY = flangePort.Attachment.DirectionY;
                }
            }
            else
            {
                _exitDragNode.CableExitX = x;
                _exitDragNode.CableExitY = y;
            }
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_curveDrag != null)
        {
            if (Distance(point, _lastPointer) < .01) return;
            if (!_dragEdited)
            {
                BeforeProjectChange?.Invoke();
                _dragEdited = true;
                // On the first real move, the curve's current control points C1 and C2 are written
                // into the segment, so the handle moves from the shape being drawn.
                var oldControl = SegmentCurve(_curveDrag);
                StoreControl(_curveDrag, 1, oldControl.C1);
                StoreControl(_curveDrag, 2, oldControl.C2);
            }
            // Holding Alt is passed through to MoveCurveHandle as a flag.
            MoveCurveHandle(_curveDrag, _curveHandle, point, e.KeyModifiers.HasFlag(KeyModifiers.Alt));
            _lastPointer = point;
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_rotateNode != null)
        {
            var center = NodeScreenPosition(_rotateNode);
            // Within 10 pixels of the centre the angle changes too sharply to be useful, so those
            // moves are ignored.
            if (Distance(point, center) < 10) return;
            var angle = Math.Atan2(point.Y - center.Y, point.X - center.X) * 180 / Math.PI;
            // Example: a starting value of 30° grabbed at 90° with the pointer now at 135° gives
            // 75°. With Shift, 73° becomes round(4.87) × 15 = 75°.
            var value = NormalizeAngle(_rotationStartValue + angle - _rotationStartAngle);
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) value = NormalizeAngle(Math.Round(value / 15) * 15);
            if (Math.Abs(value - _rotateNode.RotationDeg) < .001) return;
            if (!_dragEdited)
            {
                BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            _rotateNode.RotationDeg = value;
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_panning)
        {
            // Panning changes only the view offset in screen pixels. It takes no project snapshot.
            _offset += point - _lastPointer;
            _lastPointer = point;
            InvalidateVisual();
        }
        else if (_drawing)
        {
            UpdateCablePreview(point);
        }
        else if (_dragLabel != null)
        {
            var delta = point - _lastPointer;
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < .01) return;
            if (!_dragEdited)
            {
                BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            // Dividing by zoom stores the offset in world units. At zoom 2, a 10-pixel move adds
            // 5.
            _dragLabel.LabelOffsetX += delta.X / _zoom;
            _dragLabel.LabelOffsetY += delta.Y / _zoom;
            _lastPointer = point;
            InvalidateVisual();
        }
        else if (_dragNode != null)
        {
            var world = ToWorld(point);
            // Positions snap to the grid. Moves that stay in the same grid cell return early.
            var newX = Snap(world.X);
            var newY = Snap(world.Y);
            if (newX == _dragNode.X && newY == _dragNode.Y) return;
            if (!_dragEdited)
            {
                BeforeProjectChange?.Invoke();
                _dragEdited = true;
            }
            _dragNode.X = newX;
            _dragNode.Y = newY;
            // An accessory stores its position relative to the node it is attached to. That offset
            // is recomputed from the snapped position.
            if (_dragNode.Kind == NodeKind.Accessory)
            {
                var owner = Project.Nodes.FirstOrDefault(n => n.Id == _dragNode.AttachedNodeId);
                if (owner != null)
                {
                    _dragNode.AccessoryOffsetX = newX - owner.X;
                    _dragNode.AccessoryOffsetY = newY - owner.Y;
                }
            }
            _lastPointer = point;
            InvalidateVisual();
        }
        else
        {
            // Over a resize handle of the selected node, port hover is cleared and a resize cursor
            // is shown.
            var resizeHandle = HitResizeHandle(point);
            if (resizeHandle >= 0 && Selected is HarnessNode selectedResizeNode)
            {
                _hoverPort = null;
                Cursor = ResizeCursor(selectedResizeNode, resizeHandle);
                InvalidateVisual();
                return;
            }
            UpdateCableHover(point);
            // The cursor is a cross over a cable port, a hand over any draggable handle or label,
            // and the default elsewhere.
            Cursor = _hoverPort != null
                    ? new Cursor(StandardCursorType.Cross)
                    : ((Tool == EditorTool.Select && HitLengthLabel(point) != null) || HitCableExit(point) != null || HitRotationHandle(point) || HitCurveHandle(point) != 0)
                        ? HandCursor
                        : DefaultCursor;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_lengthDragSegment != null)
        {
            // The edited flag is read before cancelling the drag, because the drag state it
            // belongs to is cleared there.
            var changedLabel = _dragEdited;
            CancelLengthLabelDrag(false);
            if (changedLabel) NotifyProjectChanged();
            e.Handled = true;
            return;
        }
        if (_resizeNode != null)
        {
            CompleteConnectorResize();
            e.Handled = true;
            return;
        }
        if (_surfaceDragItem != null)
        {
            var changedSurfaceItem = _dragEdited;
            var segment = _surfaceDragSegment;
            var item = _surfaceDragItem;
            CancelSurfaceDrag(restore: false);
            e.Pointer.Capture(null);
            // A surface-item press without any movement opens the item's context menu on release.
            // A real drag only reports the curve change.
            if (changedSurfaceItem) NotifyCurveChanged();
            else if (segment != null) SurfaceContextRequested?.Invoke(segment, item, e.GetPosition(this));
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (_exitDragNode != null)
        {
            // These values are copied to locals because the fields are cleared just below.
            var exitWasEdited = _dragEdited;
            var exitDraggedNode = _exitDragNode;
            var originalAttachment = (_exitDragFrom ? _exitDragSegment?.FromAttachment : _exitDragSegment?.ToAttachment)?.Copy();
            _exitDragNode = null;
            _exitPointer = null;
            _exitDragSegment = null;
            _exitAttachmentOriginal = null;
            _dragEdited = false;
            e.Pointer.Capture(null);
            Cursor = DefaultCursor;
            if (exitWasEdited)
            {
                NotifyCurveChanged();
            }
            else
            {
                // Un semplice clic sull'uscita, senza trascinamento, non sposta il punto
                // del cavo esistente: avvia il disegno di un nuovo cavo da quell'uscita.
                var exitPoint = e.GetPosition(this);
                var releasePort = HitCablePort(exitPoint);
                // If the release lands on a port of the same node, that port is used. Otherwise a
                // port is built from the original attachment, or from the node's default exit when
                // it had none.
                if (releasePort?.Node != exitDraggedNode)
                {
                    originalAttachment ??= new HarnessCableAttachment { X = exitDraggedNode.CableExitX, Y = exitDraggedNode.CableExitY };
                    // With no direction set, the dominant axis of the exit gives one. Example: X =
                    // 0.5, Y = -0.2 gives (1, 0). X = 0.1, Y = -0.4 gives (0, -1).
                    if (originalAttachment.DirectionX == 0 && originalAttachment.DirectionY == 0)
                    {
                        if (Math.Abs(originalAttachment.X) >= Math.Abs(originalAttachment.Y)) originalAttachment.DirectionX = originalAttachment.X >= 0 ? 1 : -1;
                        else originalAttachment.DirectionY = originalAttachment.Y >= 0 ? 1 : -1;
                    }
                    releasePort = new CablePort(exitDraggedNode, originalAttachment, AttachmentPosition(exitDraggedNode, originalAttachment));
                }

                StartCableDrawing(exitDraggedNode, releasePort, exitPoint, e.Pointer);
                // The new cable starts in click mode without capture. It ends on the next left
                // press.
                _drawClickMode = true;
                _drawPointer = null;
                e.Pointer.Capture(null);
            }
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_curveDrag != null)
        {
            var wasEdited = _dragEdited;
            _curveDrag = null;
            _curvePointer = null;
            _curveOriginal = null;
            _curvePointsOriginal = null;
            _dragEdited = false;
            e.Pointer.Capture(null);
            Cursor = HitCurveHandle(e.GetPosition(this)) != 0 ? HandCursor : DefaultCursor;
            if (wasEdited) NotifyCurveChanged();
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_rotateNode != null)
        {
            var rotated = _rotateNode;
            _rotateNode = null;
            _rotationPointer = null;
            // ProjectChanged is raised only if the node really turned. RotationChanged is raised
            // even after a plain click on the handle.
            if (_dragEdited) ProjectChanged?.Invoke();
            RotationChanged?.Invoke(rotated);
            _dragEdited = false;
            e.Pointer.Capture(null);
            Cursor = HitRotationHandle(e.GetPosition(this)) ? HandCursor : DefaultCursor;
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_drawing)
        {
            var point = e.GetPosition(this);
            // A release within 6 pixels of the press counts as a click rather than a drag.
            if (!_drawClickMode && Distance(point, _drawPressedPosition) <= 6)
            {
                // Un clic senza trascinamento passa alla modalità a clic:
                // il cavo si conclude con il clic successivo.
                _drawClickMode = true;
                _drawPointer = null;
                e.Pointer.Capture(null);
                e.Handled = true;
                InvalidateVisual();
                return;
            }
            if (_drawClickMode) { e.Handled = true; return; }   // un nuovo clic conclude il cavo
            // In drag mode, the release ends the cable. If it cannot be completed, the drawing is
            // cancelled.
            if (!CompleteCableDrawing(point)) CancelCableDrawing();
            e.Handled = true;
        }
        else
        {
            // Only a connector that was actually moved is offered a free end to attach to.
            if (_dragNode?.Kind == NodeKind.Connector && _dragEdited)
            {
                AttachConnectorToFreeEnd(_dragNode);
            }
            // The catch-all branch ends node and label drags and panning, and clears any leftover
            // drawing state.
            _drawing = false;
            _drawOrigin = null;
            _branchSource = null;
            if (_dragNode != null || _dragLabel != null)
            {
                // ProjectChanged is raised only when the node or label drag changed something.
                if (_dragEdited) ProjectChanged?.Invoke();
            }
            _dragLabel = null;
            _dragNode = null;
            _panning = false;
            e.Pointer.Capture(null);
            InvalidateVisual();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Clearing the hover port stops a port highlight from staying drawn after the pointer
        // leaves.
        _hoverPort = null;
        InvalidateVisual();
    }
}
