/*
 * Draws the harness editor canvas and supplies the geometry its hit tests use. Render draws in
 * layers, each over the last: background, then the grid (screen mode only), then cable surfaces,
 * then length labels, then nodes by kind, then the Bezier handles of a selected curved segment,
 * and finally the gesture preview and a header panel. Render empties _lengthLabelLayouts, and
 * DrawDimension fills it again on every pass. LabelRect and RotationHandle feed both the drawing
 * code and HitLabel or HitRotationHandle, so what is drawn and what is clickable share one set of
 * screen coordinates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ValmeLix.Models;
using System;
using System.Linq;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control {
    public override void Render(DrawingContext ctx) {
        base.Render(ctx);
        // Emptied first so the dictionary only holds layouts for segments drawn in this pass.
        _lengthLabelLayouts.Clear();
        ctx.FillRectangle(_printMode ? Paper : StudioTheme.Paper, new Rect(Bounds.Size));
        if (!_printMode) DrawGrid(ctx);

        // A segment whose FromId or ToId matches no node is skipped in both loops. Two separate
        // loops put every length label above every cable surface.
        foreach (var segment in Project.Segments) {
            if (!Project.Nodes.Any(n => n.Id == segment.FromId) || !Project.Nodes.Any(n => n.Id == segment.ToId)) continue;
            DrawCableSurface(ctx, segment, SegmentPath(segment), ReferenceEquals(segment, Selected));
        }
        foreach (var segment in Project.Segments) {
            if (!Project.Nodes.Any(n => n.Id == segment.FromId) || !Project.Nodes.Any(n => n.Id == segment.ToId)) continue;
            DrawDimension(ctx, segment);
        }

        // A node that is not graphic and is a Splice matches none of the three branches, so this
        // loop draws nothing for it.
        foreach (var node in Project.Nodes) {
            Point p = NodeScreenPosition(node);
            if (IsGraphic(node)) DrawConnector(ctx, node, p);
            else if (node.Kind == NodeKind.Terminal) DrawElectricalPoint(ctx, node, p);
            else if (node.Kind != NodeKind.Splice) DrawJunction(ctx, node, p);
        }

        // Handles appear only in the Select tool, for a segment whose PathStyle is not "Lineare"
        // and whose end nodes both exist. Spans[0] and Spans[^1] need the path to have at least
        // one span.
        if (Tool == EditorTool.Select && Selected is HarnessSegment selected &&
            selected.PathStyle != "Lineare" &&
            Project.Nodes.Any(n => n.Id == selected.FromId) &&
            Project.Nodes.Any(n => n.Id == selected.ToId)) {
            var selectedPath = SegmentPath(selected);
            var handleBrush = new SolidColorBrush(Color.Parse("#2F83FF"));
            var handlePen = new Pen(handleBrush, 1.2, new DashStyle(new double[] { 4, 4 }, 0));
            var firstSpan = selectedPath.Spans[0];
            var lastSpan = selectedPath.Spans[^1];
            ctx.DrawLine(handlePen, firstSpan.A, firstSpan.C1);
            ctx.DrawLine(handlePen, lastSpan.B, lastSpan.C2);
            // The two outer endpoints get radius 5 dots, and the outer control points C1 and C2
            // get larger radius 8 dots.
            foreach (var endpoint in new[] { firstSpan.A, lastSpan.B }) {
                ctx.DrawEllipse(handleBrush, new Pen(Brushes.White, 2), endpoint, 5, 5);
            }
            foreach (var outer in new[] { firstSpan.C1, lastSpan.C2 }) {
                ctx.DrawEllipse(handleBrush, new Pen(Brushes.White, 2.5), outer, 8, 8);
            }
            // A path of n spans has n-1 interior joints. Each joint is the B of span i and links
            // to that span's C2 and to the next span's C1. For example, 3 spans give 2 joints with
            // 4 tangent handles.
            for (var spanIndex = 0; spanIndex < selectedPath.Spans.Count - 1; spanIndex++) {
                var spanJunction = selectedPath.Spans[spanIndex].B;
                var leftHandle = selectedPath.Spans[spanIndex].C2;
                var rightHandle = selectedPath.Spans[spanIndex + 1].C1;
                ctx.DrawLine(handlePen, spanJunction, leftHandle);
                ctx.DrawLine(handlePen, spanJunction, rightHandle);
                ctx.DrawEllipse(handleBrush, new Pen(Brushes.White, 2), leftHandle, 6, 6);
                ctx.DrawEllipse(handleBrush, new Pen(Brushes.White, 2), rightHandle, 6, 6);
                ctx.DrawEllipse(Brushes.White, new Pen(handleBrush, 2.5), spanJunction, 7, 7);
            }
        }
        if (!_printMode) DrawCableGesture(ctx);
        // The header panel is drawn only when the canvas is wider than 260. Its width is min(370,
        // width - 32), so a width of 300 gives 268.
        if (!_printMode && Bounds.Width > 260) {
            ctx.FillRectangle(StudioTheme.Chrome, new Rect(16, 16, Math.Min(370, Bounds.Width - 32), 48));
            ctx.DrawRectangle(null, new Pen(StudioTheme.Line), new Rect(16, 16, Math.Min(370, Bounds.Width - 32), 48));
            DrawLabel(ctx, "LAYOUT CABLAGGIO", new Point(28, 23), StudioTheme.Ink.Color, 12);
            // The zoom is shown as a whole percent, so a _zoom of 1.25 reads "ZOOM 125%".
            DrawLabel(ctx, $"SPINE A COLORI  •  {Tool}  •  ZOOM {_zoom * 100:0}%  •  DESTRO: PAN", new Point(28, 43), StudioTheme.Muted.Color, 10);
        }
    }

    private void DrawGrid(DrawingContext ctx) {
        // The spacing is in screen pixels. Below 10 px the grid is skipped, so a far zoom-out does
        // not fill the canvas with lines.
        double spacing = StudioTheme.GridSize * _zoom;
        if (spacing < 10) return;
        var minor = new Pen(new SolidColorBrush(Color.Parse("#D3D9E1")), 0.65);
        var major = new Pen(new SolidColorBrush(Color.Parse("#CBD3DD")), 0.85);
        int i = 0;
        // Starting at offset modulo spacing keeps the lines moving with the pan. Every fourth
        // line, counted from the first line drawn, uses the darker major pen.
        for (double x = _offset.X % spacing; x < Bounds.Width; x += spacing, i++)
            ctx.DrawLine(i % 4 == 0 ? major : minor, new Point(x, 0), new Point(x, Bounds.Height));
        i = 0;
        for (double y = _offset.Y % spacing; y < Bounds.Height; y += spacing, i++)
            ctx.DrawLine(i % 4 == 0 ? major : minor, new Point(0, y), new Point(Bounds.Width, y));
    }

    /// <summary>
    /// Explicit SegmentType values map to fixed widths. Otherwise the width is inferred. The
    /// segment is a branch end if either end is a Connector touched by exactly one segment. Either
    /// end having 16 or more pins then gives 11, and a smaller branch end gives 3.2. Anything that
    /// is not a branch end gives 8. For example, a lone segment into a 20-pin connector gives 11,
    /// and into a 4-pin connector gives 3.2.
    /// </summary>
    private double EstimateDisplayDiameter(HarnessSegment segment) {
        if (segment.SegmentType == "Tronco principale") return 11;
        if (segment.SegmentType == "Tronco secondario") return 7;
        if (segment.SegmentType == "Diramazione") return 3.2;
        if (segment.SegmentType == "Filo singolo") return 1.5;
        var from = Project.Nodes.FirstOrDefault(n => n.Id == segment.FromId);
        var to = Project.Nodes.FirstOrDefault(n => n.Id == segment.ToId);
        bool branchEnd = (from?.Kind == NodeKind.Connector && Project.Segments.Count(x => x.FromId == from.Id || x.ToId == from.Id) == 1)
            || (to?.Kind == NodeKind.Connector && Project.Segments.Count(x => x.FromId == to.Id || x.ToId == to.Id) == 1);
        if ((branchEnd && (from?.PinCount ?? 0) >= 16) || (branchEnd && (to?.PinCount ?? 0) >= 16)) return 11;
        if (!branchEnd) return 8;
        return 3.2;
    }

    private Rect LabelRect(HarnessNode n)
    {
        var p = NodeScreenPosition(n);
        var (_, height) = ConnectorSize(n);
        string text = n.Name.ToUpperInvariant();
        // This uses the same width rule as DrawTag: 7 px per character, at most 26 characters,
        // plus 16 padding, and never below 46. "X1" gives 30, which is raised to 46, so the
        // clickable box matches the drawn tag.
        double width = Math.Max(46, Math.Min(26, text.Length) * 7 + 16);
        // The box sits 18 px below the connector's bottom edge. Only the user's label offsets
        // scale with zoom.
        return new Rect(p.X + n.LabelOffsetX * _zoom, p.Y + height / 2 + 18 + n.LabelOffsetY * _zoom, width, 21);
    }

    private HarnessNode? HitLabel(Point point)
    {
        // LastOrDefault returns the node drawn last, so the label on top wins where labels
        // overlap.
        return Project.Nodes.LastOrDefault(n => IsGraphic(n) && LabelRect(n).Contains(point));
    }

    private (Point Position, Vector Tangent, Vector Normal, FormattedText Text, double OffsetDistance) DimensionLayout(HarnessPath curve, double length, double thickness) =>
        DimensionLayoutAt(curve, length, thickness, 0.5);

    /// <summary>
    /// position is a fraction of the arc length, where 0.5 is the midpoint. The tangent is flipped
    /// to point right, or up when vertical, so the text never renders upside down. The normal is
    /// flipped to point up on screen, or right for a vertical cable, so the label always sits on a
    /// predictable side.
    /// </summary>
    private (Point Position, Vector Tangent, Vector Normal, FormattedText Text, double OffsetDistance) DimensionLayoutAt(
        HarnessPath curve,
        double length,
        double thickness,
        double position)
    {
        var analysis = new HarnessArc(curve);
        double distance = analysis.Length * position;
        var tangent = analysis.Tangent(distance);
        if (tangent.X < 0 || (Math.Abs(tangent.X) < 0.001 && tangent.Y < 0)) tangent = -tangent;
        var normal = new Vector(-tangent.Y, tangent.X);
        if (normal.Y > 0 || (Math.Abs(normal.Y) < 0.001 && normal.X < 0)) normal = -normal;
        // "Rosso" matches regardless of case and selects red. Any other value gives the dark ink
        // color.
        string lengthColor = string.Equals(Project.LayoutLengthColor, "Rosso", StringComparison.OrdinalIgnoreCase)
            ? "#BF3030"
            : "#1B222C";
        // The length keeps up to two decimals, so 125.5 reads "125.5 mm".
        var label = new FormattedText($"{length:0.##} mm", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Bahnschrift", FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal),
            14 * _zoom, new SolidColorBrush(Color.Parse(lengthColor)));
        // Half the cable thickness plus a 6 px zoomed gap plus half the text height keeps the text
        // clear of the cable edge.
        double offset = thickness / 2 + 6 * _zoom + label.Height / 2;
        return (analysis.At(distance) + normal * offset, tangent, normal, label, offset);
    }

    private void DrawDimension(DrawingContext ctx, HarnessSegment segment) {
        var layout = LengthLabelLayout(segment);
        // The layout is stored under the segment instance, replacing any earlier entry for the
        // same segment.
        _lengthLabelLayouts[segment] = layout;
        double angle = Math.Atan2(layout.Tangent.Y, layout.Tangent.X);
        // The rotation is applied before the translation, and the text is drawn centered on the
        // origin, so it turns about its own center at the label position.
        using var _ = ctx.PushTransform(Matrix.CreateRotation(angle) * Matrix.CreateTranslation(layout.Position.X, layout.Position.Y));
        ctx.DrawText(layout.Text, new Point(-layout.Text.Width / 2, -layout.Text.Height / 2));
    }

    private void DrawTag(DrawingContext ctx, string label, Point origin, bool orange) {
        // Labels are cut to 26 characters, which matches the cap used by LabelRect.
        if (label.Length > 26) label = label[..26];
        int width = Math.Max(46, label.Length * 7 + 16);
        ctx.FillRectangle(orange ? Orange : new SolidColorBrush(Color.Parse("#FFE15C")), new Rect(origin, new Size(width, 21)));
        DrawLabel(ctx, label, new Point(origin.X + 8, origin.Y + 3), Color.Parse("#232B30"), 11);
    }

    private void DrawJunction(DrawingContext ctx, HarnessNode n, Point p)
    {
        bool selected = ReferenceEquals(n, Selected);
        // Unselected junctions are shown only in the Harness, Branch and Connector tools.
        if (!selected && Tool != EditorTool.Harness && Tool != EditorTool.Branch && Tool != EditorTool.Connector) return;
        var stroke = selected ? Orange : new SolidColorBrush(Color.Parse("#5B7685"));
        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#151515")), new Pen(stroke, 2), p, 5.5, 5.5);
        if (selected) DrawLabel(ctx, n.Name, new Point(p.X + 10, p.Y + 9), Color.Parse("#D76814"), 11);
    }

    private void DrawElectricalPoint(DrawingContext ctx, HarnessNode n, Point p)
    {
        bool selected = ReferenceEquals(n, Selected);
        var fill = n.Kind == NodeKind.Splice
            ? new SolidColorBrush(Color.Parse("#FF7900"))
            : new SolidColorBrush(Color.Parse("#F5F5F5"));
        var pen = new Pen(new SolidColorBrush(Color.Parse("#152432")), selected ? 3 : 1.8);
        // Splices are drawn as orange radius 7 dots and terminals as light radius 10 dots.
        // Selection only thickens the outline from 1.8 to 3.
        if (n.Kind == NodeKind.Splice) ctx.DrawEllipse(fill, pen, p, 7, 7);
        else ctx.DrawEllipse(fill, pen, p, 10, 10);
        DrawLabel(ctx, n.Name + (n.Kind == NodeKind.Splice ? " / SPLICE" : " / TERM"), new Point(p.X + 15, p.Y - 7),
            Color.Parse("#1D2B39"), 11);
    }

    private void DrawConnector(DrawingContext ctx, HarnessNode n, Point p)
    {
        bool selected = ReferenceEquals(n, Selected);
        bool large = n.PinCount >= 16;
        var (w, h) = ConnectorSize(n);
        var r = new Rect(p.X - w / 2, p.Y - h / 2, w, h);
        var stroke = new Pen(selected ? Orange : new SolidColorBrush(Color.Parse("#242D36")), selected ? 3 : 1.5);
        double angle = n.RotationDeg * Math.PI / 180;
        // The matrix moves the node to the origin, flips it, rotates it, and moves it back. Flip
        // and rotation therefore both pivot on the node's screen position.
        using (ctx.PushTransform(
            Matrix.CreateTranslation(-p.X, -p.Y) *
            Matrix.CreateScale(n.FlipHorizontal ? -1 : 1, n.FlipVertical ? -1 : 1) *
            Matrix.CreateRotation(angle) *
            Matrix.CreateTranslation(p.X, p.Y)))
        {
            var visual = LoadConnectorImage(n.ConnectorVisualKey);
            if (visual != null) {
                double imageWidth = visual.PixelSize.Width, imageHeight = visual.PixelSize.Height;
                double visualWidth = w, visualHeight = h;
                var visualRect = new Rect(p.X - visualWidth / 2, p.Y - visualHeight / 2, visualWidth, visualHeight);
                // The whole image is stretched to the ConnectorSize box, whatever its pixel aspect
                // ratio.
                ctx.DrawImage(visual, new Rect(0, 0, imageWidth, imageHeight), visualRect);
            }
            else {
                ctx.FillRectangle(new SolidColorBrush(Color.Parse("#252F38")), new Rect(r.X - 10, p.Y - h * .33, 11, h * .66));
                ctx.FillRectangle(new SolidColorBrush(Color.Parse("#626F79")), r);
                ctx.DrawRectangle(null, stroke, r);
                ctx.FillRectangle(new SolidColorBrush(Color.Parse("#384650")), new Rect(r.Right - 10, r.Y + 3, 9, h - 6));
                ctx.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#A8B4BB")), 2), new Point(r.X + 5, r.Y + 5), new Point(r.Right - 13, r.Y + 5));
                // The pin grid uses 6 columns when PinCount is 16 or more, 3 for 5 to 15 pins, and
                // 2 otherwise, with rows rounded up. For example, 10 pins give 3 columns and 4
                // rows. The spacing is capped at 9 by 10 px, and the grid is centered 3 px left of
                // the node.
                int pinCount = Math.Clamp(n.PinCount, 1, 24);
                int cols = large ? 6 : pinCount > 4 ? 3 : 2;
                int rows = (pinCount + cols - 1) / cols;
                double dx = Math.Min(9, (w - 25) / Math.Max(1, cols));
                double dy = Math.Min(10, (h - 13) / Math.Max(1, rows));
                for (int i = 0; i < pinCount; i++)
                {
                    double x = p.X - (cols - 1) * dx / 2 + (i % cols) * dx - 3;
                    double y = p.Y - (rows - 1) * dy / 2 + i / cols * dy;
                    ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#1B2730")), new Pen(Brushes.LightGray, .7), new Point(x, y), 2.6, 2.6);
                }
            }
        }
        // The green anchor dot is shown only for a selected node whose image loads.
        if (selected && IsGraphic(n) && LoadConnectorImage(n.ConnectorVisualKey) != null)
        {
            var anchor = Anchor(n);
            ctx.DrawEllipse(Brushes.LimeGreen, new Pen(Brushes.White, 2),
                anchor, 6, 6);
        }
        // The tag and caption are drawn outside the transform, so they stay upright and unflipped.
        var tag = LabelRect(n);
        DrawTag(ctx, n.Name.ToUpperInvariant(), tag.Position, selected);
        DrawLabel(ctx, n.Kind == NodeKind.Accessory ? ComponentCatalogItem.CategoryName(n.PartCategory) + " · " + n.ConnectorPart : $"{n.PinCount} WAY  ·  {n.ConnectorPart}", new Point(tag.X, tag.Bottom + 5), Color.Parse("#576B78"), 10);
        if (selected && Tool == EditorTool.Select) DrawRotationHandle(ctx, n);
        if (selected && Tool == EditorTool.Select) DrawResizeFrame(ctx, n);
    }

    private Point RotationHandle(HarnessNode node)
    {
        var center = NodeScreenPosition(node);
        double a = node.RotationDeg * Math.PI / 180;
        double r = ConnectorSize(node).Height / 2 + 32;
        // At 0° the handle sits straight above the center, and it moves clockwise on screen as the
        // angle grows. At 90° it is to the right, at a distance of half the height plus 32.
        return new Point(center.X + Math.Sin(a) * r, center.Y - Math.Cos(a) * r);
    }

    private bool HitRotationHandle(Point position)
    {
        if (Tool != EditorTool.Select) return false;
        // The hit radius of 14 is larger than the drawn radius of 10, which makes the handle
        // easier to grab.
        return Selected is HarnessNode n && IsGraphic(n) && Distance(RotationHandle(n), position) <= 14;
    }

    private void DrawRotationHandle(DrawingContext ctx, HarnessNode node)
    {
        var center = NodeScreenPosition(node);
        var handle = RotationHandle(node);
        double length = Distance(center, handle);
        // The line starts 32 px back from the handle toward the center, which is the connector's
        // rotated top edge, so the stem spans only the gap above the body.
        var start = new Point(center.X + (handle.X - center.X) * (length - 32) / length, center.Y + (handle.Y - center.Y) * (length - 32) / length);
        ctx.DrawLine(new Pen(Orange, 1.5), start, handle);
        ctx.DrawEllipse(Brushes.White, new Pen(Orange, 2), handle, 10, 10);
        DrawLabel(ctx, "↻", new Point(handle.X - 7, handle.Y - 10), Color.Parse("#C95700"), 16);
        DrawLabel(ctx, $"{node.RotationDeg:0.#}°", new Point(handle.X + 15, handle.Y - 9), Color.Parse("#A94F09"), 12);
    }

    /// <summary>
    /// Maps any angle into [0, 360). For example, -30 gives 330 and 720 gives 0.
    /// </summary>
    private static double NormalizeAngle(double degrees) => ((degrees % 360) + 360) % 360;
}
