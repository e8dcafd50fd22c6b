/*
 * Renders a harness project to a PDF with SkiaSharp. Optional wiring-layout pages drawn by
 * HarnessLayoutPdf come first, then one paginated pinout table per selected connector, then an
 * optional materials table. Renderer turns project data into RawRow cells. Paginate wraps each
 * cell to its column width and splits tall rows into PlacedRow chunks across Page objects, and
 * DrawPage paints each Page. PrepareTables must run before any page is drawn: Create calls it
 * itself, and MaterialsSection calls it before handing the renderer out. All measuring and drawing
 * share one SKPaint, so each helper sets the paint fields it depends on.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ValmeLix.Models;
using SkiaSharp;

namespace ValmeLix;

public static class HarnessPdfExporter
{
    /// <summary>
    /// Builds a renderer with a fixed set of options, no layout snapshot and the requested
    /// orientation, prepares its tables at once, and returns it as a print section. The caller then
    /// owns the renderer and must dispose it.
    /// </summary>
    internal static IHarnessPrintSection MaterialsSection(
        HarnessProject project, string format, bool portrait, DateTimeOffset date)
    {
        var renderer = new Renderer(project, new HarnessPdfOptions(false, true, null, true, true, false, format), date, null, portrait);
        // If preparation throws, the renderer is disposed before rethrowing so its typefaces and
        // paint are released, since the caller never receives it.
        try { renderer.PrepareTables(); return renderer; }
        catch { renderer.Dispose(); throw; }
    }

    /// <summary>
    /// Checks the options before any rendering. At least one section must be on, the paper must be
    /// "A4" or "A3", and a layout snapshot is required when the layout is included. The export time
    /// defaults to now.
    /// </summary>
    public static HarnessPdfResult Create(
        HarnessProject project,
        HarnessPdfOptions options,
        DateTimeOffset? exportedAt = null,
        HarnessLayoutSnapshot? layout = null)
    {
        if (!options.IncludeLayout && !options.IncludeSheets && !options.IncludeMaterials)
            throw new InvalidOperationException("Seleziona almeno una sezione del documento.");
        if (options.PaperFormat is not ("A4" or "A3"))
            throw new InvalidOperationException("Formato carta non valido.");
        if (options.IncludeLayout && layout is null)
            throw new InvalidOperationException("Disegno del cablaggio non disponibile.");

        // The renderer is disposed after Create returns, which releases the shared paint and
        // typefaces used for every page.
        using var renderer = new Renderer(project, options, exportedAt ?? DateTimeOffset.Now, layout);
        return renderer.Create();
    }

    /// <summary>
    /// Holds the page geometry, fonts and prepared pages for one export, and can also act as a
    /// print section whose pages are drawn one at a time through the interface.
    /// </summary>
    private sealed class Renderer : IHarnessPrintSection, IDisposable
    {
        private sealed record Columns(string[] Headers, float[] Widths);
        /// <summary>
        /// One output page of a table section. Y is the next free vertical position while rows are
        /// placed, and it marks where the table's left border ends when drawn. SectionPage counts
        /// pages within one Paginate call, starting at 1.
        /// </summary>
        private sealed class Page
        {
            public required string Title;
            public required string Subtitle;
            public required string FooterNote;
            public required Columns Columns;
            public bool Materials;
            public int SectionPage;
            /// <summary>
            /// New pages start right under the column header band: HeaderY 101 plus HeaderHeight 20
            /// gives 121.
            /// </summary>
            public float Y = BodyTop;
            public List<PlacedRow> Rows = [];
        }
        private sealed record RawRow(string[] Cells, string Group = "", string Color = "", bool Missing = false, string Category = "");
        /// <summary>
        /// A placed row is a slice of one logical row. Lines holds, per column, the wrapped lines
        /// that fit on this page. Category rows carry their text in Lines[0][0].
        /// </summary>
        private sealed record PlacedRow(float Y, float Height, string[][] Lines, string Group, string Color, bool Missing, bool Category = false);

        private readonly float Width;
        private readonly float Height;
        float IHarnessPrintSection.Width => Width;
        float IHarnessPrintSection.Height => Height;
        int IHarnessPrintSection.PageCount => pages.Count;
        void IHarnessPrintSection.Draw(SKCanvas c, int index, int number, int total) => DrawPage(c, pages[index], number, total);
        private readonly float TableWidth;
        private readonly float BodyBottom;
        private readonly HarnessProject project;
        private readonly HarnessPdfOptions options;
        private readonly DateTimeOffset date;
        private readonly HarnessLayoutSnapshot? layout;
        private readonly SKTypeface regular = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal);
        private readonly SKTypeface bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
        private readonly SKTypeface brand = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.BoldItalic);
        private readonly SKPaint paint = new() { IsAntialias = true };
        private readonly List<Page> pages = [];
        private int connectorCount;
        private int materialCount;
        /// <summary>
        /// Keeps PrepareTables from appending the same pages twice when it is reached both through
        /// MaterialsSection and later through Create.
        /// </summary>
        private bool prepared;

        private const float Margin = 28f;
        private const float HeaderY = 101f;
        private const float HeaderHeight = 20f;
        private const float BodyTop = 121f;
        private const float LineHeight = 10f;
        private const float Padding = 1.5f;

        private static readonly SKColor Navy = SKColor.Parse("#1B2631");
        private static readonly SKColor Orange = SKColor.Parse("#F47B13");
        private static readonly SKColor Ink = SKColor.Parse("#172630");
        private static readonly SKColor Muted = SKColor.Parse("#536472");
        private static readonly SKColor Border = SKColor.Parse("#C8D0D8");
        private static readonly SKColor Amber = SKColor.Parse("#A54E00");

        /// <summary>
        /// Sizes are in PDF points (1/72 inch), landscape by default: A4 is 841.89 × 595.28 and A3
        /// is 1190.55 × 841.89. Portrait swaps them. The table spans the width between 28-point
        /// margins, and BodyBottom leaves 62 points at the foot for the footer note and page line.
        /// </summary>
        public Renderer(HarnessProject p, HarnessPdfOptions o, DateTimeOffset d, HarnessLayoutSnapshot? l, bool portrait = false)
        {
            project = p;
            options = o;
            date = d;
            layout = l;
            Width = o.PaperFormat == "A3" ? 1190.55f : 841.89f;
            Height = o.PaperFormat == "A3" ? 841.89f : 595.28f;
            if (portrait) (Width, Height) = (Height, Width);
            TableWidth = Width - Margin * 2;
            BodyBottom = Height - 62f;
        }

        /// <summary>
        /// Builds the pinout pages and then the materials pages, in that order, appending them to
        /// pages and recording the counts reported in the result.
        /// </summary>
        public void PrepareTables()
        {
            if (prepared) return;
            prepared = true;
            if (options.IncludeSheets)
            {
                // With a connector id set, only that connector is kept. The master connector is
                // ordered first, then the rest by name.
                var connectors = project.Nodes.Where(n => n.Kind == NodeKind.Connector && (options.ConnectorId == null || n.Id == options.ConnectorId))
                    .OrderBy(n => n.Id == project.MasterConnectorId ? 0 : 1).ThenBy(n => n.Name).ToList();
                if (options.ConnectorId != null && connectors.Count == 0)
                    throw new InvalidOperationException("La spina selezionata non è più presente nel progetto.");
                // Cut lengths are computed once per wire and reused by every sheet row that refers
                // to that wire.
                var cuts = project.Wires.ToDictionary(w => w, w => HarnessDocuments.CutLength(project, w));
                foreach (var connector in connectors)
                {
                    var sheet = HarnessDocuments.Sheet(project, connector, options.OnlyUsedPins);
                    // Seven columns have fixed widths summing to 693 points, and the colour column
                    // takes the rest. On landscape A4 that is 785.89 − 693 = 92.89.
                    var columns = new Columns(
                        ["PIN", "FUNZIONE / FILO", "NOTE", "PIN DEST.", "SPINA / GIUNZIONE", options.Centimeters ? "Taglio cm" : "Taglio mm", "AWG / mm²", "COLORE FILO"],
                        [30, 96, 210, 60, 135, 64, 98, TableWidth - 693]);
                    var raw = sheet.Select(r =>
                    {
                        var w = r.Wire;
                        // Rows with Depth above zero are branches reached through another point.
                        // They show ">" instead of a pin number and a note beginning with their
                        // Via point.
                        var notes = r.Depth > 0 ? "Da " + r.Via + (string.IsNullOrWhiteSpace(r.Notes) ? "" : " - " + r.Notes) : r.Notes;
                        // The destination is "-" without a wire, the pin number when it is above
                        // zero, "GIUNZIONE" when the destination name matches a splice node
                        // ignoring case, and "MASSA / TERM." otherwise.
                        var dest = w is null ? "-" : r.DestinationPin > 0 ? "PIN " + r.DestinationPin :
                            project.Nodes.Any(n => n.Kind == NodeKind.Splice && n.Name.Equals(r.Destination, StringComparison.OrdinalIgnoreCase)) ? "GIUNZIONE" : "MASSA / TERM.";
                        // A missing cut length prints "DA DEFINIRE", which DrawPage colours amber.
                        // With centimetres the millimetre value is divided by 10, so 1250 prints
                        // as 125.
                        return new RawRow([r.Depth > 0 ? ">" : r.Pin.ToString(), r.Function + (w is null ? "" : " [" + w.Id + "]"), notes,
                            dest, r.Destination, w is null ? "-" : cuts[w] is { } cut ? HarnessDocuments.Number(cut / (options.Centimeters ? 10 : 1)) : "DA DEFINIRE",
                            w is null ? "-" : HarnessDocuments.Awg(project, w, r.MetadataPin) + " / " + HarnessDocuments.Number(w.SectionMm2), w?.Color ?? "-"],
                            r.Group, w?.Color ?? "");
                    }).ToList();
                    Paginate(connector.Name, $"Codice: {(string.IsNullOrWhiteSpace(connector.ConnectorPart) ? "DA COMPILARE" : connector.ConnectorPart)}  |  {connector.PinCount} vie  |  {sheet.Count(r => r.Wire is not null)} collegamenti", columns, raw, false,
                        "Tagli comprensivi della scorta, arrotondati ai 10 mm superiori. > Ramo della giunzione indicata. ≈ AWG stimato se non specificato nel pinout.");
                    connectorCount++;
                }
            }
            if (options.IncludeMaterials)
            {
                var materials = HarnessDocuments.Materials(project);
                materialCount = materials.Count;
                // The narrower widths apply only when the page is under 700 points wide, which
                // happens only on portrait A4. There the last column gets 539.28 − 410 = 129.28
                // points.
                var columns = new Columns(["ARTICOLO / SPECIFICA", "DESCRIZIONE", "QUANTITÀ", "RIFERIMENTI"],
                    Width < 700
                        ? [150, 195, 65, TableWidth - 410]
                        : [225, 260, 70, TableWidth - 555]);
                // Rows without a code are built from their description via WireArticle and
                // WireDescription. Coded rows show the description with the compacted detail on a
                // second line. Missing rows get a second "DA COMPLETARE" line in the first column.
                var raw = materials.Select(m => new RawRow([(string.IsNullOrWhiteSpace(m.Code) ? WireArticle(m) : m.Code) + (m.Missing ? "\nDA COMPLETARE" : ""),
                    (string.IsNullOrWhiteSpace(m.Code) ? WireDescription(m) : m.Description + (string.IsNullOrWhiteSpace(CompactDetail(m)) ? "" : "\n" + CompactDetail(m))),
                    m.Quantity is { } q ? HarnessDocuments.Number(q) + " " + m.Unit : "DA DEFINIRE", m.References], Missing: m.Missing, Category: m.Category)).ToList();
                Paginate("DISTINTA MATERIALI", $"{materials.Count} voci raggruppate  |  {materials.Count(m => m.Missing)} da completare", columns, raw, true,
                    "Fili: somma dei tagli singoli, ogni filo contato una volta. Guaine: lunghezze dei tratti, senza scorta di acquisto. Quantità non determinabili: DA DEFINIRE.");
            }
        }

        /// <summary>
        /// Layout pages are numbered first and table pages continue from them, so every page shows
        /// its position out of the combined total.
        /// </summary>
        public HarnessPdfResult Create()
        {
            PrepareTables();
            using var wiring = options.IncludeLayout ? new HarnessLayoutPdf(project, options, layout!, date) : null;
            var layoutPages = wiring?.Pages ?? 0;
            var total = layoutPages + pages.Count;
            // Fails when nothing would be written, for example a project with no connectors and
            // only sheets selected.
            if (total == 0)
                throw new InvalidOperationException("Nessuna spina da esportare. Inserisci un componente o includi la distinta materiali.");
            using var stream = new MemoryStream();
            var metadata = SKDocumentPdfMetadata.Default;
            metadata.Title = project.Name + " - Cablaggio, pinout e materiali";
            metadata.Author = "FC QUAMERIA";
            metadata.Creator = "FC QUAMERIA Harness Designer";
            metadata.Subject = "Schede di cablaggio e distinta materiali";
            // Creation and modified dates take the DateTime part of the export time, without its
            // offset.
            metadata.Creation = date.DateTime;
            metadata.Modified = date.DateTime;
            using var document = SKDocument.CreatePdf(stream, metadata) ?? throw new InvalidOperationException("Motore PDF non disponibile.");
            for (var i = 0; i < layoutPages; i++)
            {
                var canvas = document.BeginPage(wiring!.Width, wiring.Height);
                wiring.Draw(canvas, i, i + 1, total);
                document.EndPage();
            }
            for (var i = 0; i < pages.Count; i++)
            {
                var canvas = document.BeginPage(Width, Height);
                DrawPage(canvas, pages[i], i + 1 + layoutPages, total);
                document.EndPage();
            }
            // The document is closed before the stream is copied so that the finished PDF bytes
            // are in the stream.
            document.Close();
            // The connector count is the larger of the sheets written here and the connectors
            // reported by the layout pages.
            return new HarnessPdfResult(stream.ToArray(), total, Math.Max(connectorCount, wiring?.Connectors ?? 0), materialCount);
        }

        /// <summary>
        /// Shortens material details for the table. For missing rows, three known long sentences
        /// are replaced by short ones. For the "Fili" category only the text before the first ';'
        /// is kept. For "Guaine" rows whose detail starts with the given phrase, the result is
        /// empty, so no extra line is added.
        /// </summary>
        private static string CompactDetail(HarnessMaterialRow row)
        {
            if (row.Missing)
                return row.Detail
                    .Replace("La specifica descrittiva non sostituisce un codice articolo verificato.", "Codice articolo da verificare.")
                    .Replace("Tipo e quantità non calcolabili senza l'associazione dei ricambi. Nessuna quantità presunta.", "Tipo e quantità da associare ai ricambi.")
                    .Replace("Verificare cavità utilizzate, tenute e tappi richiesti dalle singole spine.", "Verificare cavità, tenute e tappi per spina.");
            if (row.Category == "Fili") return row.Detail.Split(';')[0];
            if (row.Category == "Guaine" && row.Detail.StartsWith("Lunghezze assegnate ai tratti", StringComparison.OrdinalIgnoreCase)) return "";
            return row.Detail;
        }
        /// <summary>
        /// For the "Fili" category the article is the description up to its last " · ": "A · B · C"
        /// gives "A · B". Without a separator the whole description is used.
        /// </summary>
        private static string WireArticle(HarnessMaterialRow row)
        {
            if (row.Category != "Fili") return row.Description;
            var split = row.Description.LastIndexOf(" · ", StringComparison.Ordinal);
            return split < 0 ? row.Description : row.Description[..split];
        }

        /// <summary>
        /// Mirrors WireArticle. The text after the last " · " (the +3 skips the separator) is
        /// joined to the compacted detail, so "A · B" gives "B · detail".
        /// </summary>
        private static string WireDescription(HarnessMaterialRow row)
        {
            if (row.Category != "Fili") return CompactDetail(row);
            var split = row.Description.LastIndexOf(" · ", StringComparison.Ordinal);
            return split < 0 ? CompactDetail(row) : row.Description[(split + 3)..] + " · " + CompactDetail(row);
        }

        /// <summary>
        /// Places rows top to bottom, opening a new page whenever the next chunk does not fit above
        /// BodyBottom. A row taller than the remaining space is split across pages instead of moved
        /// whole.
        /// </summary>
        private void Paginate(string title, string subtitle, Columns columns, List<RawRow> raw, bool materials, string footer)
        {
            int sectionPage = 0;
            // Each new page gets the section's title, subtitle, columns and footer. When a
            // category is active, a "(segue)" header repeats it at the top.
            Page NewPage(string category = "")
            {
                var page = new Page { Title = title, Subtitle = subtitle, Columns = columns, Materials = materials, SectionPage = ++sectionPage, FooterNote = footer };
                pages.Add(page);
                if (category.Length > 0) AddCategory(page, category + " (segue)");
                return page;
            }
            var current = NewPage();
            string categoryText = "";
            // An empty table still gets one placeholder row, message in the first cell and blanks
            // elsewhere, so each section prints at least one row under its header.
            if (raw.Count == 0) raw.Add(new([materials ? "Nessun materiale presente." : "Nessun pin utilizzato con le opzioni selezionate.", .. Enumerable.Repeat("", columns.Headers.Length - 1)]));
            foreach (var item in raw)
            {
                // In the materials table a category header is inserted whenever the category
                // changes between consecutive rows.
                if (materials && item.Category != categoryText)
                {
                    // Moves to a new page first if the 16-point header plus one 13-point text line
                    // would cross BodyBottom, so a header is not left alone at a page foot.
                    if (current.Y + 16 + Padding * 2 + LineHeight > BodyBottom) current = NewPage();
                    categoryText = item.Category;
                    if (categoryText.Length > 0) AddCategory(current, categoryText);
                }
                // Text width is the column width minus padding on both sides, and minus 12 more in
                // the last column when a colour swatch is drawn there. Bold columns are measured
                // bold, matching how DrawPage draws them.
                var wrapped = item.Cells.Select((t, i) => Wrap(t, columns.Widths[i] - Padding * 2 - (item.Color.Length > 0 && i == columns.Widths.Length - 1 ? 12 : 0), 8.5f, i == 0 || (!materials && i == 1))).ToArray();
                var rows = Math.Max(1, wrapped.Max(x => x.Length));
                for (var offset = 0; offset < rows;)
                {
                    // On a fresh landscape A4 page this gives floor((533.28 − 121 − 3) / 10) = 40
                    // lines.
                    var fit = (int)Math.Floor((BodyBottom - current.Y - Padding * 2) / LineHeight);
                    // A new page is started when fewer than two lines fit, or none when only one
                    // line remains. A row therefore never starts with a single line at a page foot
                    // unless it has only one line.
                    if (fit < Math.Min(2, rows - offset)) { current = NewPage(categoryText); fit = (int)Math.Floor((BodyBottom - current.Y - Padding * 2) / LineHeight); }
                    var take = Math.Min(rows - offset, fit);
                    // Reached only when even a fresh page cannot hold the chunk, meaning the page
                    // is too short for the table.
                    if (take <= 0) throw new InvalidOperationException("Spazio pagina insufficiente per la tabella PDF.");
                    var lines = wrapped.Select(cell => offset < cell.Length ? cell.Skip(offset).Take(take).ToArray() : cell.Take(take).ToArray()).ToArray();
                    var height = Padding * 2 + take * LineHeight;
                    current.Rows.Add(new(current.Y, height, lines, item.Group, item.Color, item.Missing));
                    current.Y += height;
                    offset += take;
                    // The rest of a split row continues on a new page, under a repeated category
                    // header when one is active.
                    if (offset < rows) current = NewPage(categoryText);
                }
            }
        }

        /// <summary>
        /// Category headers are fixed 16-point bands, drawn as navy bars by DrawPage.
        /// </summary>
        private static void AddCategory(Page page, string text)
        {
            page.Rows.Add(new PlacedRow(page.Y, 16, [[text]], "", "", false, true));
            page.Y += 16;
        }

        /// <summary>
        /// Greedy word wrap using the shared paint set to the given size and weight. Explicit line
        /// breaks are kept, and blank source lines stay as empty lines. A word wider than the
        /// column is broken between text elements, so combined characters are not split.
        /// </summary>
        private string[] Wrap(string text, float width, float size, bool strong = false)
        {
            SetPaint(size, Ink, strong);
            var result = new List<string>();
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var current = "";
                foreach (var word in Regex.Split(raw.Trim(), @"\s+").Where(w => w.Length > 0))
                {
                    var candidate = current.Length == 0 ? word : current + " " + word;
                    if (paint.MeasureText(candidate) <= width) current = candidate;
                    else
                    {
                        if (current.Length > 0) { result.Add(current); current = ""; }
                        if (paint.MeasureText(word) <= width) current = word;
                        else
                        {
                            var chars = StringInfo.GetTextElementEnumerator(word);
                            while (chars.MoveNext())
                            {
                                var next = (string)chars.Current;
                                if (current.Length > 0 && paint.MeasureText(current + next) > width) { result.Add(current); current = next; }
                                else current += next;
                            }
                        }
                    }
                }
                // Each source line adds its last partial line, so a text with n line breaks yields
                // at least n + 1 lines.
                result.Add(current);
            }
            return result.Count > 0 ? result.ToArray() : [""];
        }

        /// <summary>
        /// Resets every paint field that other helpers change, so text drawing and measuring do not
        /// inherit a stroke style or width left behind by a previous call.
        /// </summary>
        private void SetPaint(float size, SKColor color, bool strong = false)
        {
            paint.Typeface = strong ? bold : regular;
            paint.TextSize = size;
            paint.Color = color;
            paint.Style = SKPaintStyle.Fill;
            paint.StrokeWidth = 1;
        }

        private void Text(SKCanvas c, string text, float x, float baseline, float size = 8.5f, SKColor? color = null, bool strong = false)
        {
            SetPaint(size, color ?? Ink, strong);
            c.DrawText(text, x, baseline, paint);
        }

        private void Rect(SKCanvas c, float x, float y, float width, float height, SKColor color)
        {
            paint.Style = SKPaintStyle.Fill;
            paint.Color = color;
            c.DrawRect(x, y, width, height, paint);
        }

        /// <summary>
        /// Restores the fill style afterwards because Rect and text drawing share the same paint.
        /// </summary>
        private void Line(SKCanvas c, float x, float y, float endX, float endY, SKColor color, float stroke = .45f)
        {
            paint.Color = color;
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = stroke;
            c.DrawLine(x, y, endX, endY, paint);
            paint.Style = SKPaintStyle.Fill;
        }

        /// <summary>
        /// Truncates with "..." to fit the width, stopping at whole text elements. If not even one
        /// element plus "..." fits, only "..." is returned.
        /// </summary>
        private string Short(string text, float width, float size, bool strong = false)
        {
            SetPaint(size, Ink, strong);
            if (paint.MeasureText(text) <= width) return text;
            var result = "";
            var chars = StringInfo.GetTextElementEnumerator(text);
            while (chars.MoveNext())
            {
                var current = (string)chars.Current;
                if (paint.MeasureText(result + current + "...") > width) break;
                result += current;
            }
            return result + "...";
        }

        /// <summary>
        /// Background tint for pinout rows by group name. Unknown groups are white.
        /// </summary>
        private static SKColor GroupColor(string group) => SKColor.Parse(group switch
        {
            "Masse sensori" or "Masse" => "#E7DBF8",
            "Masse potenza" => "#CDEBDA",
            "Iniettori" => "#D1ECF6",
            "Riferimenti / alimentazioni" => "#FFE7B0",
            "Reti dati" => "#E0E8FA",
            _ => "#FFFFFF"
        });

        /// <summary>
        /// Draws one table page in a fixed order. First the title band and project block, then the
        /// subtitle, column headers and rows, then the table borders, footer note, footer line and
        /// page number.
        /// </summary>
        private void DrawPage(SKCanvas c, Page page, int pageNumber, int total)
        {
            c.Clear(SKColors.White);
            Rect(c, Margin, 18, TableWidth, 27, Navy);
            SetPaint(21, Orange, true);
            // SetPaint selects the bold face, so the bold-italic brand face is set after it.
            paint.Typeface = brand;
            c.DrawText("FC", 37, 39, paint);
            Text(c, "QUAMERIA", 76, 36, 10, SKColors.White, true);
            // Materials pages ignore the page title. Continuation pages of a section get
            // "(segue)".
            var pageTitle = (page.Materials ? "DISTINTA MATERIALI" : "PINOUT - " + page.Title) + (page.SectionPage > 1 ? " (segue)" : "");
            Text(c, Short(pageTitle, TableWidth - 200, 12, true), 228, 36, 12, SKColors.White, true);
            Rect(c, Margin, 53, TableWidth, 29, SKColor.Parse("#F1F4F7"));
            Text(c, "PROGETTO", 38, 63, 6.8f, Muted, true);
            Text(c, Short(project.Name + (project.HarnessName.Length > 0 ? " | " + project.HarnessName : ""), TableWidth - 330, 10, true), 38, 76, 10, Ink, true);
            // The code, revision and date fields sit at fixed offsets measured back 305 points
            // from the table's right edge.
            var meta = Margin + TableWidth - 305;
            Text(c, "CODICE", meta, 63, 6.8f, Muted, true);
            Text(c, Short(string.IsNullOrWhiteSpace(project.ProjectCode) ? "DA COMPILARE" : project.ProjectCode, 145, 9), meta, 76, 9);
            Text(c, "REVISIONE", meta + 160, 63, 6.8f, Muted, true);
            Text(c, Short(project.Revision, 60, 9), meta + 160, 76, 9);
            Text(c, "DATA", meta + 230, 63, 6.8f, Muted, true);
            Text(c, date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), meta + 230, 76, 9);
            Text(c, Short(page.Subtitle, TableWidth, 9), Margin, 95, 9, Muted);
            var x = Margin;
            for (var i = 0; i < page.Columns.Headers.Length; i++)
            {
                Rect(c, x, HeaderY, page.Columns.Widths[i], HeaderHeight, page.Materials ? SKColor.Parse("#E7EDF2") : SKColor.Parse("#FFC323"));
                Text(c, page.Columns.Headers[i], x + Padding, HeaderY + 15, 7.5f, Ink, true);
                x += page.Columns.Widths[i];
            }
            foreach (var row in page.Rows)
            {
                if (row.Category)
                {
                    Rect(c, Margin, row.Y, TableWidth, row.Height, Navy);
                    Text(c, row.Lines[0][0], Margin + 8, row.Y + 11, 8.5f, SKColors.White, true);
                    continue;
                }
                // Pinout rows are tinted by group, while materials rows stay white.
                Rect(c, Margin, row.Y, TableWidth, row.Height, page.Materials ? SKColors.White : GroupColor(row.Group));
                x = Margin;
                for (var col = 0; col < page.Columns.Widths.Length; col++)
                {
                    var textX = x + Padding;
                    if (!page.Materials && col == page.Columns.Widths.Length - 1 && row.Color.Length > 0) { Swatch(c, row.Color, textX, row.Y + 3); textX += 12; }
                    for (var line = 0; line < row.Lines[col].Length; line++)
                    {
                        var value = row.Lines[col][line];
                        // Any line containing "DA DEFINIRE" or "DA COMPLETARE" is drawn amber to
                        // flag data still to be filled in.
                        var tone = value.Contains("DA DEFINIRE") || value.Contains("DA COMPLETARE") ? Amber : Ink;
                        var strong = col == 0 || (!page.Materials && col == 1);
                        // The first baseline sits 8 points below the top padding, and each further
                        // line is 10 points lower.
                        Text(c, value, textX, row.Y + Padding + 8 + line * LineHeight, 8.5f, tone, strong);
                    }
                    Line(c, x + page.Columns.Widths[col], row.Y, x + page.Columns.Widths[col], row.Y + row.Height, Border);
                    x += page.Columns.Widths[col];
                }
                Line(c, Margin, row.Y + row.Height, Margin + TableWidth, row.Y + row.Height, Border);
            }
            // The left border runs from the header top down to page.Y, the bottom of the last
            // placed row. Each row draws its own right-hand column lines and bottom line.
            Line(c, Margin, HeaderY, Margin, page.Y, Border);
            Line(c, Margin, HeaderY, Margin + TableWidth, HeaderY, Border);
            var footer = Wrap(page.FooterNote, TableWidth, 7, false);
            // At most two wrapped lines of the footer note are printed.
            for (var i = 0; i < Math.Min(2, footer.Length); i++) Text(c, footer[i], Margin, Height - 48 + i * 9, 7, Muted);
            Line(c, Margin, Height - 29, Margin + TableWidth, Height - 29, Orange, 1.1f);
            Text(c, "FC QUAMERIA  |  Harness Designer", Margin, Height - 17, 8, Muted, true);
            Text(c, Short(project.ProjectCode + "  /  " + project.Revision, Math.Min(290, TableWidth - 410), 8), Margin + 280, Height - 17, 8, Muted);
            var label = $"Pagina {pageNumber} / {total}";
            // The label is measured with the same size and face that Text uses next, so the
            // right-aligned page number ends exactly at the table edge.
            SetPaint(8, Muted, false);
            Text(c, label, Margin + TableWidth - paint.MeasureText(label), Height - 17, 8, Muted);
        }

        /// <summary>
        /// Draws a 7-point colour square. For a value like "ROSSO/NERO" the second colour covers
        /// the right half, and any part after a second '/' is ignored. Names are matched trimmed
        /// and case-insensitively, and unknown names get grey.
        /// </summary>
        private void Swatch(SKCanvas c, string color, float x, float y)
        {
            static SKColor Color(string name) => name.Trim().ToUpperInvariant() switch
            {
                "NERO" => SKColor.Parse("#161B22"), "BIANCO" => SKColors.White, "ROSSO" => SKColor.Parse("#D73535"),
                "BLU" => SKColor.Parse("#2862BE"), "VERDE" => SKColor.Parse("#2A9452"), "GIALLO" => SKColor.Parse("#F1D12B"),
                "ARANCIONE" => SKColor.Parse("#ED862D"), "VIOLA" => SKColor.Parse("#925AB5"), "MARRONE" => SKColor.Parse("#8E6342"),
                "ROSA" => SKColor.Parse("#E5A0C2"), _ => SKColor.Parse("#8C969F")
            };
            var colors = color.Split('/');
            Rect(c, x, y, 7, 7, Color(colors[0]));
            if (colors.Length > 1) Rect(c, x + 3.5f, y, 3.5f, 7, Color(colors[1]));
            paint.Color = Muted; paint.Style = SKPaintStyle.Stroke; paint.StrokeWidth = .4f;
            c.DrawRect(x, y, 7, 7, paint);
            paint.Style = SKPaintStyle.Fill;
        }

        /// <summary>
        /// Releases the shared paint and the three typefaces created with the renderer.
        /// </summary>
        public void Dispose()
        {
            paint.Dispose(); regular.Dispose(); bold.Dispose(); brand.Dispose();
        }
    }
}
