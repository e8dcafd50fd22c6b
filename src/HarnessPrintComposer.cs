/*
 * Turns a harness project's enabled print pages into one PDF, or renders a single page as a PNG
 * preview, using SkiaSharp. Section maps each page kind to a section object that reports its size
 * and page count and draws itself. Create sums every section's page count first so that each page
 * footer can show its place in the whole document, then draws the sections in order and disposes
 * all of them at the end. DrawingSection fills the drawing area and adds a frame, a title block
 * and a legend.
 */
using SkiaSharp;
using ValmeLix.Models;

namespace ValmeLix;

public sealed record HarnessPrintPreview(byte[] Png, int Pages);

public static class HarnessPrintComposer {
  /// <summary>
  /// The paper format is checked before the kind, so a bad format is reported even for an unknown
  /// kind. Drawing pages need the caller's layout snapshot, while Wiring pages are built from the
  /// project alone.
  /// </summary>
  internal static IHarnessPrintSection Section(HarnessProject p, HarnessPrintPage page, HarnessLayoutSnapshot? drawing, DateTimeOffset date) => page.PaperFormat is not ("A4" or "A3") ? throw new InvalidOperationException("Scegli il formato A4 oppure A3.") : page.Kind switch { "Drawing" => new DrawingSection(p, page, drawing ?? throw new InvalidOperationException("Disegno non disponibile."), date), "Wiring" => new DrawingSection(p, page, date), "Pinout" => new HarnessPinoutPdf(p, page, date), "Materials" => HarnessPdfExporter.MaterialsSection(p, page.PaperFormat, page.Portrait, date), _ => throw new InvalidOperationException("Tipo di pagina non riconosciuto.") };

  public static HarnessPdfResult Create(HarnessProject project, IReadOnlyList<HarnessPrintPage> pages, HarnessLayoutSnapshot? drawing = null, DateTimeOffset? exportedAt = null) {
    // Disabled pages are dropped here, and with none left nothing is created.
    var enabled = pages.Where(p => p.Enabled).ToList(); if (enabled.Count == 0) throw new InvalidOperationException("Attiva almeno una pagina da stampare.");
    var date = exportedAt ?? DateTimeOffset.Now; var sections = new List<IHarnessPrintSection>();
    try {
      // Sections are created before any drawing so that the total page count is known in advance;
      // if one throws, the finally block still disposes those already built.
      foreach (var page in enabled) sections.Add(Section(project, page, drawing, date));
      var total = sections.Sum(s => s.PageCount); using var mem = new MemoryStream();
      var meta = SKDocumentPdfMetadata.Default; meta.Title = $"{project.Name} - {project.HarnessName}"; meta.Author = "FC QUAMERIA"; meta.Creator = "FC QUAMERIA Harness Designer"; meta.Creation = date.DateTime; meta.Modified = date.DateTime;
      // Close must run before mem.ToArray so that the PDF is complete in the buffer.
      using (var doc = SKDocument.CreatePdf(mem, meta) ?? throw new InvalidOperationException("Motore PDF non disponibile.")) {
        // index runs across all sections, so numbering continues from one section to the next, for
        // example 1 / 3, 2 / 3, 3 / 3 for a one-page drawing followed by a two-page pinout.
        var index = 0; foreach (var s in sections) for (var i = 0; i < s.PageCount; i++) { var c = doc.BeginPage(s.Width, s.Height); s.Draw(c, i, ++index, total); doc.EndPage(); }
        doc.Close();
      }
      // Besides the bytes and page total, this counts each connector once even if several pinout
      // pages list it, and counts materials only when a Materials page is enabled.
      return new(mem.ToArray(), total, enabled.Where(p => p.Kind == "Pinout").SelectMany(p => p.ConnectorIds).Distinct().Count(),
        enabled.Any(p => p.Kind == "Materials") ? HarnessDocuments.Materials(project).Count : 0);
    } finally { foreach (var s in sections) s.Dispose(); }
  }

  public static HarnessPrintPreview Preview(HarnessProject project, HarnessPrintPage page, int index = 0, HarnessLayoutSnapshot? drawing = null) {
    // An out-of-range index is clamped, so asking for page 5 of a three-page section renders the
    // third page.
    using var section = Section(project, page, drawing, DateTimeOffset.Now); index = Math.Clamp(index, 0, section.PageCount - 1);
    const float previewScale = 1.6f;
    // Sizes are rounded up: an A4 portrait page at 595.28 x 841.89 becomes a 953 x 1348 pixel
    // image.
    using var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(section.Width * previewScale), (int)Math.Ceiling(section.Height * previewScale)));
    var canvas = surface.Canvas; canvas.Clear(SKColors.White); canvas.Scale(previewScale);
    // The preview numbers pages only within this one section.
    section.Draw(canvas, index, index + 1, section.PageCount);
    using var image = surface.Snapshot(); using var data = image.Encode(SKEncodedImageFormat.Png, 100);
    return new(data.ToArray(), section.PageCount);
  }

  private sealed class DrawingSection : IHarnessPrintSection {
    private readonly SKImage? image;
    private readonly HarnessWiringPrint? wiring;
    private readonly HarnessProject project;
    private readonly HarnessPrintPage page;
    private readonly DateTimeOffset date;
    private readonly SKTypeface regular = SKTypeface.FromFamilyName("Segoe UI"); private readonly SKTypeface bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold); private readonly SKTypeface brand = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.BoldItalic);
    private readonly SKPaint paint = new() { IsAntialias = true };
    /// <summary>
    /// Sizes are in PDF points; landscape swaps them, so A4 becomes 841.89 x 595.28.
    /// </summary>
    private DrawingSection(HarnessProject p, HarnessPrintPage page, DateTimeOffset date, bool electrical) { project = p; this.page = page; this.date = date; Width = page.PaperFormat == "A3" ? 841.89f : 595.28f; Height = page.PaperFormat == "A3" ? 1190.55f : 841.89f; if (!page.Portrait) (Width, Height) = (Height, Width); }
    public DrawingSection(HarnessProject p, HarnessPrintPage page, HarnessLayoutSnapshot drawing, DateTimeOffset date) : this(p, page, date, false) => image = SKImage.FromEncodedData(drawing.Png) ?? throw new InvalidDataException("Disegno non leggibile.");
    public DrawingSection(HarnessProject p, HarnessPrintPage page, DateTimeOffset date) : this(p, page, date, true) => wiring = new(p);
    public float Width { get; } public float Height { get; } public int PageCount => 1;
    public void Draw(SKCanvas c, int index, int number, int total) {
      // The area's bottom edge sits at Height - 116, just above the title block, which starts at
      // Height - 107.
      c.Clear(SKColors.White); var area = new SKRect(32f, 32, Width - (22 + 10), Height - (22 + 94));
      if (wiring is not null) wiring.Draw(c, area); else if (image is not null) {
        // The image is scaled by the tighter ratio and centred. A 1000 x 500 image in an A4
        // portrait area 531.28 wide and 693.89 tall gets a scale of 0.531 and comes out about 531
        // x 266.
        var scale = Math.Min(area.Width / image.Width, area.Height / image.Height); var r = SKRect.Create(area.MidX - image.Width * scale / 2, area.MidY - image.Height * scale / 2, image.Width * scale, image.Height * scale);
        paint.Style = SKPaintStyle.Fill; paint.Color = SKColors.White; paint.FilterQuality = SKFilterQuality.High; c.DrawImage(image, r, paint);
      }
      paint.Style = SKPaintStyle.Stroke; paint.Color = SKColor.Parse("#20262B"); paint.StrokeWidth = 0.65f;
      c.DrawRect(new(22, 22, Width - 22, Height - 22), paint);
      // The title block is at most 350 wide. On A4 portrait tb = 350, its left edge b = 223.28 and
      // its top is 734.89.
      const float x = 22f; const float y = 22f; var tb = Math.Min(350f, Width - x * 2 - 95); var b = Width - x - tb; var top = Height - y - 85f;
      Line(c, b, top, Width - x, top); Line(c, b, top, b, Height - y); Line(c, b, top + 34, Width - x, top + 34); Line(c, b, top + 61, Width - x, top + 61); Line(c, b + tb * .58f, top + 34, b + tb * .58f, top + 61);
      // These fractions of tb set where the bottom row splits into the author, date, revision and
      // page cells used below.
      var cells = new[] { 0f, tb * .30f, tb * .56f, tb * .75f, tb }; for (var i = 1; i < cells.Length - 1; i++) Line(c, b + cells[i], top + 61, b + cells[i], Height - y);
      Text(c, "PROGETTO", b + 5, top + 8, 6, SKColors.DimGray); Text(c, Short(project.Name, tb - 10, 10, true), b + 5, top + 20, 10, SKColors.Black, true); Text(c, Short(project.ProjectCode, tb - 10, 7), b + 5, top + 30, 7, SKColors.DimGray);
      Cell(c, "IMPIANTO", project.HarnessName, b, top + 34, tb * .58f); Cell(c, "TAVOLA", page.Title, b + tb * .58f, top + 34, tb * .42f); Cell(c, "AUTORE", string.IsNullOrWhiteSpace(project.DrawingAuthor) ? "-" : project.DrawingAuthor, b, top + 61, tb * .30f);
      Cell(c, "DATA", date.ToString("dd/MM/yyyy"), b + tb * .30f, top + 61, tb * .26f); Cell(c, "REV.", project.Revision, b + tb * .56f, top + 61, tb * .19f); Cell(c, "PAGINA", $"{number} / {total}", b + tb * .75f, top + 61, tb * .25f);
      // Without a wiring legend, a fixed note says the drawing is not to scale.
      paint.Typeface = brand; paint.TextSize = 22; paint.Color = SKColor.Parse("#F47B13"); paint.Style = SKPaintStyle.Fill; c.DrawText("FC", 31, Height - y - 26, paint); Text(c, "QUAMERIA", 31, Height - y - 13, 8, SKColors.Black, true); Text(c, wiring?.Legend ?? "Schema non in scala - quote in mm", 31, Height - y - 3, 6, SKColors.DimGray);
    }
    private void Cell(SKCanvas c, string label, string value, float x, float y, float w) { Text(c, label, x + 4, y + 8, 6, SKColors.DimGray); Text(c, Short(value, w - 8, 8, true), x + 4, y + 20, 8, SKColors.Black, true); }
    /// <summary>
    /// The paint goes back to Fill after the line so that text drawn next is not stroked.
    /// </summary>
    private void Line(SKCanvas c, float x, float y, float a, float b) { paint.Style = SKPaintStyle.Stroke; paint.Color = SKColors.Black; paint.StrokeWidth = .5f; c.DrawLine(x, y, a, b, paint); paint.Style = SKPaintStyle.Fill; }
    private void Set(float size, bool strong = false) { paint.Typeface = strong ? bold : regular; paint.TextSize = size; paint.Style = SKPaintStyle.Fill; }
    /// <summary>
    /// Runes are added one at a time while the text plus "..." still fits. If even one rune does
    /// not fit, only "..." is returned.
    /// </summary>
    private string Short(string value, float width, float size, bool strong = false) { Set(size, strong); if (paint.MeasureText(value) <= width) return value; var s = ""; foreach (var r in value.EnumerateRunes()) { if (paint.MeasureText(s + r + "...") > width) break; s += r; } return s + "..."; }
    private void Text(SKCanvas c, string value, float x, float y, float size, SKColor color, bool strong = false) { Set(size, strong); paint.Color = color; c.DrawText(value, x, y, paint); }
    /// <summary>
    /// The section owns its image, wiring print, paint and typefaces, and frees them all here.
    /// </summary>
    public void Dispose() { image?.Dispose(); wiring?.Dispose(); paint.Dispose(); regular.Dispose(); bold.Dispose(); brand.Dispose(); }
  }
}
