/*
 * Draws each cable segment and the items placed on its surface, and handles hit-testing, dragging,
 * branching and the viewport for the canvas. DrawCableSurface draws either a dashed line for an
 * unsleeved segment or a shaded tube. It asks SleeveMarkingPositions where repeated sleeve text
 * may go, avoiding surface bands, and then lays each glyph along the curve with DrawTextOnArc.
 * Margins, fonts and hit tolerances are scaled by the shared _zoom field, which together with
 * _offset forms the viewport that GetViewport and SetViewport exchange.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ValmeLix.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control
{
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor DefaultCursor = new(StandardCursorType.Arrow);
    private static readonly Dictionary<string, Bitmap> ConnectorImages = new();
    private static readonly IBrush Paper = new SolidColorBrush(Color.Parse("#FEFEFD"));
    private static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#303945"));
    private static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#287EA0"));
    private static readonly IBrush Orange = new SolidColorBrush(Color.Parse("#F87917"));
    /// <summary>
    /// Eight step pairs for the corners and edge midpoints, ordered clockwise from the top-left
    /// with Y pointing down.
    /// </summary>
    private static readonly (int X, int Y)[] ResizeDirections =
    [
        (-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0)
    ];

    /// <summary>
    /// Measures text as the sum of per-rune widths. If it is too wide, the font is first scaled by
    /// available/width (80 wide in 40 halves the font). The method gives up below 2.4, and
    /// otherwise trims runes behind an ellipsis.
    /// </summary>
    private void DrawTextOnArc(DrawingContext ctx, HarnessArc arc, string text, double center, double font, Color color, double available, bool bold = false, bool sleevePrint = false, string? fontFamily = null, bool italic = false)
    {
        if (string.IsNullOrWhiteSpace(text) || available < 4 || arc.Length < 4) return;
        var brush = new SolidColorBrush(color);
        double Measure(string value) => value.EnumerateRunes().Sum(r => SurfaceText(r.ToString(), font, brush, bold, sleevePrint, fontFamily, italic).WidthIncludingTrailingWhitespace);
        var width = Measure(text); if (width > available) { font *= available / width; width = Measure(text); }
        if (font < 2.4) return;
        var trimmed = false;
        // Each trial is measured with "…" appended, so the final text fits including the ellipsis.
        while (width > available && text.EnumerateRunes().Count() > 1) { text = string.Concat(text.EnumerateRunes().SkipLast(1).Select(r => r.ToString())); width = Measure(text + "…"); trimmed = true; }
        if (width > available) return;
        if (trimmed) text += "…";
        // When the tangent points left, or straight up, glyphs are laid right-to-left with a
        // reversed direction so the text never reads upside down.
        var forward = arc.Tangent(center); var upright = forward.X < 0 || (Math.Abs(forward.X) < .001 && forward.Y < 0);
        // Math.Max keeps the upper bound at least the lower one, because Math.Clamp throws when
        // min exceeds max on arcs shorter than the text.
        center = Math.Clamp(center, width / 2, Math.Max(width / 2, arc.Length - width / 2));
        var cursor = center + (upright ? width / 2 : -width / 2);
        foreach (var rune in text.EnumerateRunes())
        {
            var glyph = rune.ToString(); var layout = SurfaceText(glyph, font, brush, bold, sleevePrint, fontFamily, italic); var advance = layout.WidthIncludingTrailingWhitespace;
            // Each glyph is rotated to the local tangent and centred on its own arc point, so text
            // bends with the curve.
            var glyphCenter = cursor + (upright ? -1 : 1) * advance / 2; var point = arc.At(glyphCenter);
            var direction = arc.Tangent(glyphCenter) * (upright ? -1 : 1); var angle = Math.Atan2(direction.Y, direction.X);
            using (ctx.PushTransform(Matrix.CreateRotation(angle) * Matrix.CreateTranslation(point.X, point.Y))) ctx.DrawText(layout, new Point(-advance / 2, -layout.Height / 2));
            cursor += (upright ? -1 : 1) * advance;
        }
    }

    /// <summary>
    /// Free regions start as the arc minus a 12*zoom margin at each end. Every surface band, padded
    /// by 5*zoom, is cut out of each region, leaving at most two pieces of it.
    /// </summary>
    private List<(double Center, double Width)> SleeveMarkingPositions(HarnessSegment segment, HarnessArc arc, string text, double font)
    {
        var edgeMargin = 12 * _zoom;
        var regions = new List<(double Start, double End)> { (edgeMargin, Math.Max(edgeMargin, arc.Length - edgeMargin)) };
        foreach (var surface in segment.SurfaceItems)
        {
            var band = SurfaceBand(segment, surface, arc);
            var blocked_start = band.Start - 5 * _zoom;
            var blocked_end = band.End + 5 * _zoom;
            var next = new List<(double Start, double End)>();
            foreach (var region in regions)
            {
                if (blocked_end <= region.Start || blocked_start >= region.End) { next.Add(region); continue; }
                if (blocked_start > region.Start) next.Add((region.Start, blocked_start));
                if (blocked_end < region.End) next.Add((blocked_end, region.End));
            }
            regions = next;
        }
        var width = text.EnumerateRunes().Sum(r => SurfaceText(r.ToString(), font, Brushes.White, false, true).WidthIncludingTrailingWhitespace);
        var markings = new List<(double Center, double Width)>();
        // A zero, negative or non-finite length yields no markings, which avoids dividing by it
        // below.
        if (segment.LengthMm <= 0 || !double.IsFinite(segment.LengthMm) || arc.Length <= 0) return markings;
        var pitchMm = SleevePrinting.PitchMm(segment);
        // Converts the millimetre pitch to arc units: a 500 px arc for 1000 mm with a 50 mm pitch
        // gives 25 px.
        var pitch = arc.Length * pitchMm / segment.LengthMm;
        // A marking takes as many pitch steps as its width plus an 8*zoom gap needs: 60 px of text
        // at 25 px pitch takes ceil(68/25)=3 steps. The second bound keeps a segment to about 200
        // markings.
        var requiredSlots = Math.Max(1, Math.Ceiling((width + 8 * _zoom) / Math.Max(.000000001, pitch)));
        requiredSlots = Math.Max(requiredSlots, Math.Ceiling(segment.LengthMm / pitchMm / 200));
        var phase = SleevePrinting.Phase(segment);
        // Offset of the first marking from the segment start. Adding pitchMm keeps the C#
        // remainder non-negative for phases below one and a half pitches: pitch 50 and phase 10
        // give (25-10+50)%50=15.
        var first = (pitchMm / 2 - phase + pitchMm) % pitchMm;
        var slot = pitchMm * requiredSlots;
        for (double t = first; t <= segment.LengthMm; t += slot)
        {
            var position = t / segment.LengthMm * arc.Length;
            // Only markings that fit wholly inside one free region are kept; others leave a gap
            // instead of shifting. The extra .1 stops DrawTextOnArc from shrinking the text over
            // rounding.
            if (regions.Any(region => position - width / 2 >= region.Start && position + width / 2 <= region.End))
                markings.Add((position, width + .1));
        }
        return markings;
    }

    /// <summary>
    /// Fakes a round tube with 28 strokes over the same geometry, each narrower than the last
    /// (radius 1 down to 1/28), so the centre is painted last. Coloured tubes go from 62% of the
    /// colour at the edge to full colour along a circular profile. Black tubes get a Gaussian
    /// highlight between 3 and 51.
    /// </summary>
    private static void DrawRoundedTube(DrawingContext ctx, Geometry geometry, double thickness, Color color, bool blackTube)
    {
        const int lightDisks = 28;
        for (int i = 0; i < lightDisks; i++)
        {
            var radius = 1 - i / (double)lightDisks;
            var light = Math.Exp(-2 * Math.Pow(radius / .62, 2));
            byte Channel(byte component) => (byte)Math.Clamp(Math.Round(blackTube
                ? 3 + 48 * light
                : component * (.62 + .38 * Math.Sqrt(Math.Max(0, 1 - radius * radius)))), 0, 255);
            var tone = Color.FromRgb(Channel(color.R), Channel(color.G), Channel(color.B));
            ctx.DrawGeometry(null, new Pen(new SolidColorBrush(tone), thickness * radius, null, PenLineCap.Flat, PenLineJoin.Miter, 10), geometry);
        }
    }

    private void DrawCableSurface(DrawingContext ctx, HarnessSegment segment, HarnessPath path, bool active)
    {
        var geometry = path.Geometry();
        // An unsleeved segment is shown as a dashed line, orange when active.
        if (string.IsNullOrWhiteSpace(segment.Sleeve))
        {
            ctx.DrawGeometry(null, new Pen(active ? Orange : new SolidColorBrush(Color.Parse("#D35858")), 2.6, new DashStyle([4, 3], 0), PenLineCap.Flat, PenLineJoin.Miter, 10), geometry);
        }
        else
        {
            var thickness = SegmentThickness(segment);
            // The wider orange halo is drawn first so the tube covers all of it but a 1.5-unit rim
            // on each side.
            if (active) ctx.DrawGeometry(null, new Pen(Orange, thickness + 3, null, PenLineCap.Flat, PenLineJoin.Miter, 10), geometry);
            DrawRoundedTube(ctx, geometry, thickness, Colors.Black, true);
            var sleeveArc = new HarnessArc(path);
            var marking = SleeveMarking.TextFor(segment.Sleeve);
            var yellowPrint = segment.SleevePrintColor is "Giallo" or "Yellow";
            var printColor = yellowPrint ? Color.Parse("#D8DF58") : Color.Parse("#E9E9E3");
            // Marking text is capped at 12*zoom and at 44% of the tube thickness.
            var markingFont = Math.Min(12 * _zoom, thickness * .44);
            foreach (var marking_position in SleeveMarkingPositions(segment, sleeveArc, marking, markingFont))
                DrawTextOnArc(ctx, sleeveArc, marking, marking_position.Center, markingFont, printColor, marking_position.Width, sleevePrint: true);
        }
        if (segment.SurfaceItems.Count == 0) return;
        var arc = new HarnessArc(path);
        foreach (var surface in segment.SurfaceItems)
        {
            var band = SurfaceBand(segment, surface, arc);
            var region = arc.Slice(band.Start, band.End);
            var dark = surface.Color is "Nero" or "Blue" or "Black" or "Brown" or "Viola" or "Blu" or "Marrone" or "Violet";
            // A translucent black stroke 1.5*zoom wider than the band serves as its outline
            // shadow.
            ctx.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), band.Thickness + 1.5 * _zoom, null, PenLineCap.Flat, PenLineJoin.Miter, 10), region);
            DrawRoundedTube(ctx, region, band.Thickness, SurfaceColor(surface.Color), surface.Color is "Nero" or "Black");
            // Heat-shrink items show their part; bold, italic and font family are honoured only
            // for labels. Available width leaves 7*zoom of padding.
            string text = surface.Kind == "Heat Shrink" ? surface.Part : surface.Text;
            DrawTextOnArc(ctx, arc, text, (band.Start + band.End) / 2, band.TextSize, dark ? Colors.White : Color.Parse("#20221D"), Math.Max(0, band.End - band.Start - 7 * _zoom), surface.Kind == "Label" && surface.FontBold, false, surface.Kind == "Label" ? surface.FontFamily : null, surface.Kind == "Label" && surface.FontItalic);
        }
    }


    /// <summary>
    /// Segments and items are searched in reverse drawing order so the topmost hit wins. The
    /// along-arc distance must fall within the band ±3 and the perpendicular distance within half
    /// its thickness plus 3.
    /// </summary>
    private (HarnessSegment Segment, HarnessSurfaceItem Item)? HitSurfaceItem(Point position)
    {
        foreach (var segment in Project.Segments.AsEnumerable().Reverse())
        {
            if (segment.SurfaceItems.Count == 0) continue;
            var path = SegmentPath(segment);
            var nearest = path.Nearest(position);
            var arc = new HarnessArc(path);
            var distance = arc.DistanceAtFraction(nearest.Fraction);
            foreach (var surface in segment.SurfaceItems.AsEnumerable().Reverse())
            {
                var band = SurfaceBand(segment, surface, arc);
                if (distance < band.Start - 3 || distance > band.End + 3) continue;
                if (nearest.Distance <= band.Thickness / 2 + 3) return (segment, surface);
            }
        }
        return null;
    }

    private void CancelSurfaceDrag(bool restore = true)
    {
        // Passing restore=false keeps the dragged position. The pointer is saved before the fields
        // are cleared and released afterwards.
        if (_surfaceDragItem is null) return;
        if (restore) _surfaceDragItem.Position = _surfaceOriginalPosition;
        var pointer = _surfacePointer; _surfaceDragItem = null; _surfaceDragSegment = null; _surfacePointer = null; _dragEdited = false;
        pointer?.Capture(null);
        InvalidateVisual();
    }

    public void AddBranchPoint(HarnessSegment segment, Point position)
    {
        var (_, fraction, _) = SegmentPath(segment).Nearest(position);
        // Positions within 3.5% of either end are ignored, so no split leaves a tiny piece.
        if (fraction <= .035 || fraction >= .965) return;
        // BeforeProjectChange runs before the split mutates the project, then selection and change
        // notification follow.
        BeforeProjectChange?.Invoke();
        var node = SplitSegment(segment, fraction);
        SetSelection(node);
        NotifyProjectChanged();
    }

    /// <summary>
    /// Accessory nodes sit at an offset from their attached node; if that node is not found, the
    /// accessory's own coordinates are used.
    /// </summary>
    private Point NodeScreenPosition(HarnessNode node) =>
        node.Kind == NodeKind.Accessory &&
        Project.Nodes.FirstOrDefault(n => n.Id == node.AttachedNodeId) is { } attached
            ? ToScreen(attached.X + node.AccessoryOffsetX, attached.Y + node.AccessoryOffsetY)
            : ToScreen(node.X, node.Y);

    private static Vector LocalVectorToScreen(HarnessNode node, Vector local)
    {
        // Non-graphic nodes pass vectors through unchanged. Graphic ones are flipped first, then
        // rotated by RotationDeg.
        if (!IsGraphic(node)) return local;
        var x = local.X * (node.FlipHorizontal ? -1 : 1);
        var y = local.Y * (node.FlipVertical ? -1 : 1);
        var rad = node.RotationDeg * Math.PI / 180;
        return new(x * Math.Cos(rad) - y * Math.Sin(rad), x * Math.Sin(rad) + y * Math.Cos(rad));
    }

    private static Vector ScreenVectorToLocal(HarnessNode node, Vector screen)
    {
        // Exact inverse of LocalVectorToScreen: it rotates by the negative angle, then applies the
        // flips, each of which undoes itself.
        if (!IsGraphic(node)) return screen;
        var rad = node.RotationDeg * Math.PI / 180;
        return new((screen.X * Math.Cos(rad) + screen.Y * Math.Sin(rad)) * (node.FlipHorizontal ? -1 : 1), (-screen.X * Math.Sin(rad) + screen.Y * Math.Cos(rad)) * (node.FlipVertical ? -1 : 1));
    }

public HarnessViewport GetViewport() => new() { Zoom = _zoom, OffsetX = _offset.X, OffsetY = _offset.Y };

public void SetViewport(HarnessViewport? view)
{
    // Zoom is clamped to 0.35–3.5. A null or non-finite value resets zoom to 1 and offset to
    // (40,40), and the two offsets are checked together.
    _zoom = view is not null && double.IsFinite(view.Zoom) ? Math.Clamp(view.Zoom, .35, 3.5) : 1;
    _offset = view is not null && double.IsFinite(view.OffsetX) && double.IsFinite(view.OffsetY) ? new(view.OffsetX, view.OffsetY) : new(40, 40);
    InvalidateVisual();
}
}
