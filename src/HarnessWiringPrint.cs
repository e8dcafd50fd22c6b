/*
 * Renders a wiring diagram scene onto a SkiaSharp canvas. The constructor builds the scene from
 * the project, places one label per drawable trace, and computes overall bounds covering boxes,
 * labels, junction names and trace extents. Draw then scales those bounds into a target rectangle
 * and paints traces, labels and boxes in that order. One shared SKPaint is reconfigured by Fill,
 * Stroke and Set before every draw or measurement, so text widths are only right after Set has
 * chosen the size and weight. Dispose releases the paint and both typefaces.
 */
using Avalonia;
using ValmeLix.Models;
using SkiaSharp;

namespace ValmeLix;

internal sealed class HarnessWiringPrint : IDisposable
{
    private static readonly SKColor Ink = SKColor.Parse("#223441");
    private static readonly SKColor Muted = SKColor.Parse("#71808D");
    private readonly DiagramScene scene; private readonly Rect bounds; private readonly Dictionary<string, Rect> labels = new();
    private readonly SKTypeface regular = SKTypeface.FromFamilyName("Segoe UI"); private readonly SKTypeface bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold); private readonly SKPaint paint = new() { IsAntialias = true };
    /// <summary>
    /// The warning form appears when invalid plus unrouted is above zero, and it reports both
    /// counts.
    /// </summary>
    public string Legend => scene.Invalid + scene.Unrouted > 0 ? $"ATTENZIONE: {scene.Invalid} fili non validi, {scene.Unrouted} senza corsia" : "Incroci senza punto = fili separati";
    public HarnessWiringPrint(HarnessProject project)
    {
        // reserved holds the label rectangles placed so far, so each later label can avoid the
        // earlier ones.
        scene = DiagramScene.Build(project, project.DiagramShowAllPins); var reserved = new List<Rect>();
        foreach (var t in scene.Traces.Where(t => t.Points.Count > 1))
        {
            // A stored label entry supplies the fraction through its X; otherwise the canvas
            // default is used. This first candidate is kept when the wire has a stored entry or no
            // alternative fits.
            var fraction = project.DiagramLabels?.GetValueOrDefault(t.Wire.Id)?.X ?? WiringDiagramCanvas.DefaultFraction(t); Rect label = Candidate(fraction, t);
            // Only labels without a stored entry are moved: the fractions are tried in order, and
            // the first candidate that stays 3 units clear of every reserved label and overlaps no
            // box wins.
            if (project.DiagramLabels?.ContainsKey(t.Wire.Id) != true)
                foreach (var tentative in new[] { fraction, .25, .75, .12, .88, .5, .35, .65 }) { var r = Candidate(tentative, t); if (reserved.All(p => !p.Inflate(3).Intersects(r)) && scene.Boxes.All(b => !b.Bounds.Intersects(r))) { label = r; break; } }
            // A repeated wire id overwrites the earlier label here, but both rectangles stay in
            // reserved.
            labels[t.Wire.Id] = label; reserved.Add(label);
        }
        var all = scene.Boxes.Select(b => b.Bounds).Concat(labels.Values).ToList();
        // Set(13, true) makes MeasureText use the bold 13 size that DrawBox uses for junction
        // names, so the reserved area (5 left, 22 up, 20 tall) matches the drawn name.
        foreach (var b in scene.Boxes.Where(b => b.Junction)) { Set(13, true); all.Add(new Rect(b.Bounds.X - 5, b.Bounds.Y - 22, paint.MeasureText(b.Node.Name), 20)); }
        foreach (var t in scene.Traces.Where(t => t.Points.Count > 1))
            all.Add(new Rect(new Point(t.Points.Min(p => p.X), t.Points.Min(p => p.Y)), new Point(t.Points.Max(p => p.X), t.Points.Max(p => p.Y))));
        // An empty scene gets a 1x1 rectangle so the scale in Draw never divides by zero;
        // otherwise the union is padded by 16 on every side.
        bounds = all.Count == 0 ? new Rect(0, 0, 1, 1) : new Rect(new Point(all.Min(r => r.Left), all.Min(r => r.Top)), new Point(all.Max(r => r.Right), all.Max(r => r.Bottom))).Inflate(16);
    }
    /// <summary>
    /// Fits the diagram bounds into the area, centred, then draws the traces in their wire
    /// colours, the wire labels and the boxes, in the order the screen uses.
    /// </summary>
    public void Draw(SKCanvas c, SKRect area)
    {
        // The smaller ratio keeps the whole diagram inside the area: bounds 400x200 in an 800x800
        // area give min(2, 4) = 2.
        var scale = (float)Math.Min(area.Width / bounds.Width, area.Height / bounds.Height);
        c.Save();
        // With that scale the drawing is 800x400, so it starts 200 above MidY and 400 left of
        // MidX, which centres it.
        c.Translate(area.MidX - (float)(bounds.Width * scale) / 2, area.MidY - (float)(bounds.Height * scale) / 2);
        // Shifting by the negative bounds origin maps the bounds' top-left corner onto that
        // centred offset.
        c.Scale(scale); c.Translate(-(float)bounds.X, -(float)bounds.Y);
        foreach (var t in scene.Traces.Where(t => t.Points.Count > 1))
        {
            using var path = new SKPath(); path.MoveTo(P(t.Points[0])); foreach (var p in t.Points.Skip(1)) path.LineTo(P(p));
            // The wider white stroke under each coloured line leaves a gap where later traces
            // cross earlier ones, so crossings without a dot read as separate wires.
            Stroke(SKColors.White, 4.5f); c.DrawPath(path, paint);
            Stroke(WireColor(t.Wire.Color), 1.8f); c.DrawPath(path, paint);
        }
        foreach (var (id, r) in labels)
        {
            // First finds a trace for every key, since the constructor only adds labels for ids
            // taken from traces.
            var wire = scene.Traces.First(t => t.Wire.Id == id).Wire;
            Fill(SKColors.White); c.DrawRoundRect(R(r), 3, 3, paint);
            Text(c, WiringDiagramCanvas.WireLabelText(wire), (float)r.X + 4, (float)r.Y + 1, 12, Ink, true);
        }
        // Boxes are drawn last so they cover the trace ends that reach their ports.
        foreach (var box in scene.Boxes) DrawBox(c, box);
        c.Restore();
    }
    /// <summary>
    /// Junction boxes draw a thick bar across the pin rows, a stub and dot from each port to that
    /// bar and their name above the box, then return; other boxes draw a header band, one row per
    /// pin and port circles.
    /// </summary>
    private void DrawBox(SKCanvas c, DiagramBox box)
    {
        var a = box.Bounds;
        Fill(box.Junction ? SKColor.Parse("#EDF1F5") : SKColors.White); c.DrawRoundRect(R(a), box.Junction ? 5 : 6, box.Junction ? 5 : 6, paint);
        Stroke(box.Junction ? Muted : SKColor.Parse("#BCCAD5"), 1); c.DrawRoundRect(R(a), 6, 6, paint);
        if (box.Junction)
        {
            Stroke(Ink, 5); c.DrawLine((float)a.Center.X, (float)box.RowY(0), (float)a.Center.X, (float)box.RowY(box.Pins.Count - 1), paint);
            foreach (var p in box.Ports.Values) { Stroke(Ink, 2); c.DrawLine(P(p), new((float)a.Center.X, (float)p.Y), paint); Fill(Ink); c.DrawCircle(P(p), 3, paint); }
            Text(c, box.Node.Name, (float)a.X - 5, (float)a.Y - 22, 13, Ink, true); return;
        }
        // The header band is 43 high and inset by 1; master boxes get a dark header with light
        // text.
        Fill(SKColor.Parse(box.Master ? "#243B4E" : "#E9EFF4")); c.DrawRoundRect(SKRect.Create((float)a.X + 1, (float)a.Y + 1, (float)a.Width - 2, 43), 5, 5, paint);
        Text(c, Fit(box.Node.Name, (float)a.Width - 24, 16, true), (float)a.X + 12, (float)a.Y + 4, 16, box.Master ? SKColors.White : Ink, true);
        Text(c, Fit(box.Node.ConnectorPart, (float)a.Width - 24, 11), (float)a.X + 12, (float)a.Y + 25, 11, box.Master ? SKColor.Parse("#C5D7E6") : Muted);
        for (var i = 0; i < box.Pins.Count; i++)
        {
            // A pin missing from the node's list, or one of the two placeholder functions, shows
            // no function text.
            var pin = box.Pins[i]; float y = (float)box.RowY(i); var fn = box.Node.Pins.FirstOrDefault(p => p.Number == pin)?.Function ?? ""; if (fn is "NON UTILIZZATO" or "NON ASSEGNATO") fn = "";
            // Pin numbers of 0 or below are shown as a dot; master boxes put the number at the
            // right edge and the function at the left, other boxes the reverse.
            Text(c, pin > 0 ? pin.ToString() : "●", (float)(box.Master ? a.Right - 34 : a.Left + 10), y - 9, 13, Ink, true);
            Text(c, Fit(fn, (float)a.Width - 58, 11), (float)(box.Master ? a.Left + 10 : a.Left + 40), y - 8, 11, Muted);
            if (box.Node.Kind == NodeKind.Connector) { Fill(SKColors.White); c.DrawCircle(P(box.PinPoint(i)), 4, paint); Stroke(Muted, 1.2f); c.DrawCircle(P(box.PinPoint(i)), 4, paint); }
        }
        foreach (var p in box.Ports.Values) { Fill(SKColors.White); c.DrawCircle(P(p), 3, paint); Stroke(Muted, 1); c.DrawCircle(P(p), 3, paint); }
    }
    private static SKPoint P(Point p) => new((float)p.X, (float)p.Y); private static SKRect R(Rect r) => new((float)r.Left, (float)r.Top, (float)r.Right, (float)r.Bottom);
    private void Fill(SKColor color) { paint.Style = SKPaintStyle.Fill; paint.Color = color; }
    private void Stroke(SKColor color, float width) { paint.Style = SKPaintStyle.Stroke; paint.Color = color; paint.StrokeWidth = width; paint.StrokeJoin = SKStrokeJoin.Round; }
    private void Set(float size, bool strong = false) { paint.Typeface = strong ? bold : regular; paint.TextSize = size; paint.Style = SKPaintStyle.Fill; }
    /// <summary>
    /// FontMetrics.Top is negative (above the baseline), so subtracting it places the text's top at
    /// the given y.
    /// </summary>
    private void Text(SKCanvas c, string text, float x, float top, float size, SKColor color, bool strong = false) { Set(size, strong); paint.Color = color; c.DrawText(text, x, top - paint.FontMetrics.Top, paint); }
    private string Fit(string value, float width, float size, bool strong = false)
    {
        // Text that fits is returned unchanged; otherwise runes are added one at a time while the
        // text plus "..." still fits, e.g. "Connector" in a narrow box may become "Conn...". Runes
        // keep surrogate pairs whole.
        Set(size, strong); if (paint.MeasureText(value) <= width) return value; var s = "";
        foreach (var r in value.EnumerateRunes()) { if (paint.MeasureText(s + r + "...") > width) break; s += r; }
        return s + "...";
    }
    /// <summary>
    /// The rectangle is 18 high, centred on the label point, with its bottom 2 above it and 4 of
    /// padding each side of the bold 12 text, matching the offsets Draw uses for label text.
    /// </summary>
    private Rect Candidate(double fraction, DiagramTrace t) { var p = WiringDiagramCanvas.LabelPoint(t.Points, fraction); Set(12, true); var w = paint.MeasureText(WiringDiagramCanvas.WireLabelText(t.Wire)); return new Rect(p.X - w / 2 - 4, p.Y - 20, w + 8, 18); }
    private static SKColor WireColor(string name) => SKColor.Parse(WiringDiagramCanvas.WireColorHex(name));
    public void Dispose() { paint.Dispose(); regular.Dispose(); bold.Dispose(); }
}
