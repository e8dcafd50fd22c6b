/*
 * Lays out a harness project as landscape PDF pages. The constructor picks the connector nodes and
 * calls Plan, which turns each connector's pinout rows into word-wrapped cells, measures them and
 * packs them as cards onto sheets, splitting tall tables into numbered parts. Draw then renders
 * one page per call: with the overview on, index 0 shows the whole diagram with each connector's
 * page references, and every other index shows one sheet, with the diagram cropped around its
 * connectors and linked to their cards by blue leader lines. All drawing goes through one shared
 * SKPaint, so each helper sets the style, color and font it needs before use. The caller must
 * dispose the instance to free the image, paint and typefaces.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ValmeLix.Models;
using SkiaSharp;

namespace ValmeLix;

// Documento vettoriale a pagine: fissa i salti di pagina e riporta in ogni pagina
// le tabelle dei connettori che cadono nell'area della stampa.
internal sealed class HarnessLayoutPdf : IDisposable
{
    /// <summary>
    /// One table row: seven cell texts in the column order of widths, plus the group used for row
    /// shading, the raw wire color for the swatch, and the wire, which is null for unused pins or
    /// the placeholder row.
    /// </summary>
    private sealed record Row(string[] Cells, string Group, string Color, HarnessWire? Wire);
    /// <summary>
    /// A row as placed on a card: the wrapped lines of each cell, possibly only a slice of them
    /// when the row is split across pages, and the height reserved for it.
    /// </summary>
    private sealed record DrawRow(string[][] Lines, float Height, Row Source);
    /// <summary>
    /// A connector table block on a sheet. Y is its top and Bottom the end of its last row. Part
    /// counts from 1, and later parts print as continuations.
    /// </summary>
    private sealed class Card
    {
        public required HarnessNode Node;
        public float Y, Bottom;
        public int Part;
        public List<DrawRow> Rows = [];
    }
    /// <summary>
    /// A page of cards. Y is the next free vertical position; it starts at Top and moves down past
    /// each card's bottom plus a 4-point gap.
    /// </summary>
    private sealed class Sheet
    {
        public List<Card> Cards = [];
        public float Y = Top;
    }
    /// <summary>
    /// Sizes are in PDF points. CardHeading plus ColHeading gives the 36 points of heading that
    /// Plan adds to every table height.
    /// </summary>
    private const float M = 22, Top = 105, Font = 8, LineHeight = 9.2f, Pad = 1.3f, CardHeading = 21, ColHeading = 15;
    private static readonly SKColor Navy = SKColor.Parse("#1B2631"), Orange = SKColor.Parse("#F47B13"), Ink = SKColor.Parse("#172630"), Muted = SKColor.Parse("#566977"), Line = SKColor.Parse("#CCD5DD"), Blue = SKColor.Parse("#477D9F");
    private readonly SKTypeface regular = SKTypeface.FromFamilyName("Segoe UI"), bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
    private readonly SKPaint paint = new() { IsAntialias = true };
    private readonly HarnessProject project;
    private readonly HarnessPdfOptions options;
    private readonly HarnessLayoutSnapshot snapshot;
    private readonly DateTimeOffset date;
    private readonly SKImage image;
    private readonly List<Sheet> sheets = [];
    private readonly List<HarnessNode> connectors;
    private readonly float tableX, tableWidth, diagramWidth, bottom;
    private readonly float[] widths;
    public float Width { get; }
    public float Height { get; }
    public int Connectors => connectors.Count;
    private bool Overview => options.ConnectorId == null;
    public int Pages => sheets.Count + (Overview ? 1 : 0);

    public HarnessLayoutPdf(HarnessProject p, HarnessPdfOptions o, HarnessLayoutSnapshot s, DateTimeOffset d)
    {
        project = p; options = o; snapshot = s; date = d;
        // Landscape A3 or, for any other format value, landscape A4, in points.
        Width = o.PaperFormat == "A3" ? 1190.55f : 841.89f; Height = o.PaperFormat == "A3" ? 841.89f : 595.28f;
        image = SKImage.FromEncodedData(s.Png) ?? throw new InvalidDataException("Immagine del cablaggio non leggibile.");
        // The table fills the width to the right of the diagram column plus a 15-point gap. On A4
        // that makes tableX 227 and tableWidth 592.89.
        diagramWidth = o.PaperFormat == "A3" ? 375 : 190; tableX = M + diagramWidth + ColHeading; tableWidth = Width - M - tableX; bottom = Height - 47f;
        // The fixed columns add up to 415, so the notes column takes the rest and the widths sum
        // to tableWidth. On A4 the notes get 177.89 points.
        widths = [25, 90, tableWidth - 415, 110, 70, 70, 50];
        // The master connector comes first, then connectors by their vertical position in the
        // snapshot (0 when absent), then by name.
        connectors = [.. p.Nodes.Where(n => n.Kind == NodeKind.Connector && (o.ConnectorId == null || n.Id == o.ConnectorId)).OrderBy(n => n.Id == p.MasterConnectorId ? 0 : 1).ThenBy(n => s.Nodes.TryGetValue(n.Id, out var pn) ? pn.Y : 0).ThenBy(n => n.Name)];
        // A connector that was asked for but not found is an error, not an empty document.
        // On failure the image, paint and typefaces are released here, as no caller can dispose.
        if (o.ConnectorId != null && connectors.Count == 0) { Dispose(); throw new InvalidOperationException("La spina selezionata non è presente nel progetto."); }
        try { Plan(); } catch { Dispose(); throw; }
    }
    private string Number(double n) => HarnessDocuments.Number(n);

    /// <summary>
    /// Appends the sheet, so sheet order, and with it page order, follows creation order.
    /// </summary>
    private Sheet NewSheet() { var sheet = new Sheet(); sheets.Add(sheet); return sheet; }
    /// <summary>
    /// Measures every connector table and packs the tables onto sheets. A table that fits one page
    /// is placed best-fit: it goes to the existing sheet with enough free height that is left with
    /// the least spare room, or to a new sheet. A taller table starts on a new sheet and flows over
    /// further new sheets as numbered parts.
    /// </summary>
    private void Plan()
    {
        // Cut lengths are computed once per wire. A null length prints as DA DEFINIRE.
        var cuts = project.Wires.ToDictionary(w => w, w => HarnessDocuments.CutLength(project, w));
        var prepared = connectors.Select(node =>
        {
            var sheetRows = HarnessDocuments.Sheet(project, node, options.OnlyUsedPins).Select(r =>
            {
                var w = r.Wire;
                // The destination pin is appended only when it is positive, so a destination with
                // pin 4 reads "X / 4".
                var destination = r.Destination + (r.DestinationPin > 0 ? " / " + r.DestinationPin : "");
                var comment = r.Depth > 0 ? "Da " + r.Via + " - " + r.Notes : r.Notes;
                // Branch rows with Depth above 0 show > instead of a pin number. The cut length is
                // divided by 10 when centimeters are chosen, so 1230 is passed to Number as 123.
                return new Row([r.Depth > 0 ? ">" : r.Pin.ToString(), r.Function + (w == null ? "" : $" [{w.Id}]"), comment, destination, w == null ? "-" : $"{HarnessDocuments.Awg(project, w, r.MetadataPin)} / {Number(w.SectionMm2)}", w?.Color ?? "-", w == null ? "-" : cuts[w] is double m ? Number(m / (options.Centimeters ? 10 : 1)) : "DA DEFINIRE"], r.Group, w?.Color ?? "", w);
            }).ToList();
            // A connector with no rows still gets one placeholder row, so its card is drawn.
            if (sheetRows.Count == 0) sheetRows.Add(new Row(["-", "Nessun pin utilizzato", "", "", "", "", ""], "", "", null));
            // Each cell is wrapped to its column width less 2.6 points of padding. The color
            // column loses another 11 points when a swatch will be drawn. The first two columns
            // are measured in bold, because DrawCard draws them in bold.
            var wrapped = sheetRows.Select(r => new { Row = r, Lines = r.Cells.Select((text, i) => Wrap(text, widths[i] - 2.6f - (i == 5 && r.Color.Length > 0 ? 11 : 0), i < 2)).ToArray() }).ToList();
            // Each row takes 2.6 points plus 9.2 per line of its tallest cell, so a row whose
            // notes wrap to 3 lines takes 30.2 points. The card adds 36 for its headings.
            return new { Node = node, Prepared = wrapped, Height = 36 + wrapped.Sum(r => 2.6f + Math.Max(1, r.Lines.Max(c => c.Length)) * LineHeight) };
        }).OrderBy(g => g.Node.Id == project.MasterConnectorId ? 0 : 1).ThenByDescending(g => g.Height).ToList();
        Sheet? current = null;
        foreach (var group in prepared)
        {
            var node = group.Node; var rows = group.Prepared;
            // Example on A4: bottom is 548.28, so a page holds 443.28 points, and a 200-point
            // table goes to the sheet whose free space is closest above 200.
            if (group.Height <= bottom - Top) current = sheets.Where(s => bottom - s.Y >= group.Height).OrderBy(s => bottom - s.Y - group.Height).FirstOrDefault() ?? NewSheet();
            else current = null;
            int next = 0, offset = 0, part = 0;
            while (next < rows.Count)
            {
                // A new card needs room for its headings and up to three one-line rows (36 + 3 ×
                // 11.8 = 71.4 points); with less room a new sheet is started.
                float minimum = 36 + Math.Min(3, rows.Count - next) * (2.6f + LineHeight);
                if (current == null || bottom - current.Y < minimum) current = NewSheet();
                var card = new Card { Node = node, Y = current.Y, Part = ++part };
                float y = card.Y + CardHeading + ColHeading;
                while (next < rows.Count)
                {
                    var lines = rows[next];
                    // offset counts the lines of the current row already drawn on an earlier part,
                    // so only the remaining lines are measured.
                    int remaining = Math.Max(1, lines.Lines.Max(c => c.Length)) - offset;
                    float height = 2.6f + remaining * LineHeight;
                    if (height <= bottom - y)
                    {
                        // The row fits, so what remains of it is added and the following row
                        // starts again from offset 0.
                        card.Rows.Add(new([.. lines.Lines.Select(c => offset < c.Length ? c.Skip(offset).ToArray() : c)], height, lines.Row)); y += height; next++; offset = 0; continue;
                    }
                    // Una riga diventa troppo alta soltanto in fondo alla pagina: si sposta sulla
                    // pagina successiva anziché essere divisa a cavallo del salto di pagina.
                    // Tuttavia, quando la riga è più alta dell'intera pagina, si continua sulla
                    // pagina successiva: altrimenti il progetto non potrebbe mai essere stampato.
                    float restart = bottom - Top - CardHeading - ColHeading;
                    // restart is the row space of an empty page. A row that fits there ends this
                    // card, so the row moves whole to the next part.
                    if (height <= restart) break;
                    // Otherwise as many whole lines as fit below y are drawn. For example, 100
                    // free points give floor(97.4 / 9.2) = 10 lines; fewer than 2 ends the card
                    // instead.
                    int take = (int)Math.Floor((bottom - y - 2.6f) / LineHeight);
                    if (take < 2) break;
                    var drawnLines = lines.Lines.Select(c => offset < c.Length ? c.Skip(offset).Take(take).ToArray() : c.Take(take).ToArray()).ToArray();
                    float drawnHeight = 2.6f + take * LineHeight;
                    card.Rows.Add(new(drawnLines, drawnHeight, lines.Row));
                    y += drawnHeight; offset += take;
                    break;
                }
                // An empty card means the first row did not fit. On a sheet that already had
                // content, a fresh sheet is tried and the part number is reused. On an empty sheet
                // the row can never fit, so layout stops with an error.
                if (card.Rows.Count == 0)
                {
                    if (current.Y == Top) throw new InvalidOperationException($"Riga PDF non impaginabile: {node.Name}, riga {next}, larghezza {tableWidth}, righe {rows[next].Lines.Max(c => c.Length)}.");
                    current = NewSheet(); part--; continue;
                }
                // A 4-point gap separates stacked cards. When rows are left over, clearing current
                // forces the next part onto a new sheet.
                card.Bottom = y; current.Cards.Add(card); current.Y = y + 4;
                if (next < rows.Count) current = null;
            }
        }
        // A single-connector document keeps at least one detail page.
        if (!Overview && sheets.Count == 0) NewSheet();
    }

    /// <summary>
    /// Renders the page at index into the canvas; pageNumber and totalPages are only printed in the
    /// footer. With the overview on, detail sheet i is index i + 1.
    /// </summary>
    public void Draw(SKCanvas c, int index, int pageNumber, int totalPages)
    {
        bool overview = Overview && index == 0;
        Header(c, overview ? "CABLAGGIO - VISTA GENERALE" : "CABLAGGIO E PINOUT", pageNumber, totalPages);
        if (overview) { DrawOverview(c); return; }
        var sheet = sheets[index - (Overview ? 1 : 0)];
        var ids = sheet.Cards.Select(card => card.Node.Id);
        // The diagram is cropped around the connectors whose cards are on this sheet.
        var crop = DetailCrop(ids);
        var diagram = new SKRect(M, 117, M + diagramWidth, bottom - 10);
        // Node positions are mapped into the rectangle actually drawn, not the reserved area, so
        // the leader lines land on the image.
        var imageArea = DrawImage(c, crop, diagram);
        Text(c, "DETTAGLIO DELLA PAGINA 01", M, 104, 7, Muted, true);
        var tags = new List<SKRect>();
        foreach (var card in sheet.Cards)
        {
            if (snapshot.Nodes.TryGetValue(card.Node.Id, out var node))
            {
                // Each leader runs from the node on the image horizontally to x = tableX − 9, then
                // vertically to the card's heading at card.Y + 11, then to the table edge.
                // Connectors missing from the snapshot get a card but no leader or tag.
                SKPoint p = Map(node.X, node.Y, crop, imageArea), join = new SKPoint(tableX - 3, card.Y + 11);
                var elbow = new SKPoint(tableX - 9, p.Y);
                Stroke(c, p, elbow, Blue, .65f); Stroke(c, elbow, new(tableX - 9, join.Y), Blue, .65f); Stroke(c, new(tableX - 9, join.Y), join, Blue, .65f);
                paint.Color = Blue; paint.Style = SKPaintStyle.Stroke; paint.StrokeWidth = .8f; c.DrawCircle(p, 4, paint); paint.Style = SKPaintStyle.Fill;
                var p2 = Map(node.X, node.Bottom, crop, imageArea);
                // tags collects the labels already placed, so DrawTag can move later labels off
                // earlier ones.
                DrawTag(c, card.Node.Name, p2.X + 4, p2.Y + ColHeading, new SKRect(M, Top, M + diagramWidth, bottom), tags);
            }
            DrawCard(c, card);
        }
        Text(c, "Linee blu: riferimenti alle tabelle", M, bottom + 1, 6.5f, Muted);
    }
    // Vista del progetto intero: il disegno compare una sola volta e ciascun connettore riporta
    // il suo riferimento a tavole che possono anche impaginarsi su più fogli consecutive.
    private void DrawOverview(SKCanvas c)
    {
        Text(c, "Disegno della pagina 01 e riferimenti alle tavole di dettaglio", M, 97, 9, Muted);
        var diagram = new SKRect(M, 110, Width - M, bottom - 4);
        var area = DrawImage(c, new(0, 0, 1, 1), diagram);
        var tags = new List<SKRect>();
        if (connectors.Count == 0) Text(c, "Nessuna spina presente nel progetto", 30, 128, 10, Muted);
        foreach (var node in connectors)
        {
            if (!snapshot.Nodes.TryGetValue(node.Id, out var n)) continue;
            // Sheet i is listed as page i + 2 because the overview occupies page 1. Only the first
            // and last pages appear in the label.
            var references = sheets.Select((sheet, i) => (sheet, i)).Where(x => x.sheet.Cards.Any(card => card.Node.Id == node.Id)).Select(x => x.i + 2).ToList();
            string tables = references.Count > 1 ? $"ff. {references.First()}-{references.Last()}" : references.Count == 1 ? $"f. {references[0]}" : "";
            var p = Map(n.X, n.Bottom, new(0, 0, 1, 1), area);
            DrawTag(c, node.Name + " - " + tables, p.X + 5, p.Y + ColHeading, diagram, tags);
        }
    }
    /// <summary>
    /// Returns a crop in image fractions (0 to 1) around the nodes' bounds. It is padded by 30% of
    /// the width and 25% of the height, at least 0.085 per side, and clamped to the image. For
    /// bounds from 0.40 to 0.50, padX is 0.085 and the crop spans 0.315 to 0.585. With no known
    /// node the crop is the full image.
    /// </summary>
    private SKRect DetailCrop(IEnumerable<string> ids)
    {
        var nodes = ids.Distinct().Where(snapshot.Nodes.ContainsKey).Select(id => snapshot.Nodes[id]).ToList();
        if (nodes.Count == 0) return new(0, 0, 1, 1);
        float left = nodes.Min(n => n.Left), right = nodes.Max(n => n.Right), top = nodes.Min(n => n.Top), bottom = nodes.Max(n => n.Bottom);
        float padX = Math.Max(.085f, (right - left) * .3f), padY = Math.Max(.085f, (bottom - top) * .25f);
        return new(Math.Max(0, left - padX), Math.Max(0, top - padY), Math.Min(1, right + padX), Math.Min(1, bottom + padY));
    }
    // Il disegno non viene schiacciato: la pagina mostra l'immagine senza deformarla, così le
    // linee diagonali restano diagonali e i legami tra disegno e tabella non si invertono.
    private SKRect DrawImage(SKCanvas c, SKRect crop, SKRect area)
    {
        var source = new SKRect(crop.Left * image.Width, crop.Top * image.Height, crop.Right * image.Width, crop.Bottom * image.Height);
        // The image is scaled uniformly by the tighter axis and centered: an 800×400 source in a
        // 190×600 area scales by 0.2375 to 190×95.
        float scale = Math.Min(area.Width / source.Width, area.Height / source.Height);
        var target = SKRect.Create(area.MidX - source.Width * scale / 2, area.MidY - source.Height * scale / 2, source.Width * scale, source.Height * scale);
        paint.Color = SKColors.White; paint.Style = SKPaintStyle.Fill; paint.FilterQuality = SKFilterQuality.High;
        c.DrawImage(image, source, target, paint);
        return target;
    }
    /// <summary>
    /// Maps a point in image fractions through the crop into page coordinates. With a crop from 0.2
    /// to 0.6 and a target 190 wide starting at 22, x = 0.4 lands at 22 + 0.5 × 190 = 117.
    /// </summary>
    private static SKPoint Map(float x, float y, SKRect crop, SKRect target)
        => new(target.Left + (x - crop.Left) / crop.Width * target.Width, target.Top + (y - crop.Top) / crop.Height * target.Height);
    /// <summary>
    /// Draws a label clamped inside area. If it overlaps a rectangle in used, it moves down 15
    /// points at a time, wrapping to the top, for up to 20 tries; after that it is drawn where it
    /// stands. Every drawn label is added to used.
    /// </summary>
    private void DrawTag(SKCanvas c, string value, float x, float y, SKRect area, List<SKRect> used)
    {
        Set(8, Ink, true);
        // Set must run first so MeasureText uses the bold 8-point font the label is drawn with.
        float width = Math.Min(paint.MeasureText(value) + 8, area.Width), height = 14;
        x = Math.Clamp(x, area.Left, area.Right - width); y = Math.Clamp(y, area.Top, area.Bottom - height);
        var rect = SKRect.Create(x, y, width, height);
        for (int attempt = 0; attempt < 20 && used.Any(r => SKRect.Intersect(r, rect).Width > 0 && SKRect.Intersect(r, rect).Height > 0); attempt++)
        {
            y += ColHeading; if (y + height > area.Bottom) y = area.Top; rect = SKRect.Create(x, y, width, height);
        }
        Fill(c, rect, SKColor.Parse("#FFF1CC")); Text(c, Short(value, width - 8, 8, true), x + 4, y + 10, 8, Ink, true); used.Add(rect);
    }
    /// <summary>
    /// Draws one card from card.Y: a shaded heading with the connector name, marked (segue) on
    /// later parts, with its part and pin count. Below come the yellow column headings, then each
    /// row with group shading, an optional color swatch and cell grid lines.
    /// </summary>
    private void DrawCard(SKCanvas c, Card card)
    {
        Fill(c, new(tableX, card.Y, Width - M, card.Y + CardHeading), SKColor.Parse("#F0F3F6"));
        Text(c, Short(card.Node.Name + (card.Part > 1 ? " (segue)" : ""), tableWidth - 10, 9, true), tableX + 5, card.Y + 9, 9, Ink, true);
        string tag = card.Node.ConnectorPart + " | " + card.Node.PinCount + " vie";
        Text(c, Short(tag, tableWidth - 10, 7, false), tableX + 5, card.Y + 19, 7, Muted);
        float y = card.Y + CardHeading, x = tableX;
        string[] labels = ["PIN", "FUNZIONE / FILO", "NOTE", "DESTINAZIONE / PIN", "AWG / mm²", "COLORE", (options.Centimeters ? "Taglio cm" : "Taglio mm")];
        for (int i = 0; i < widths.Length; i++) { Fill(c, new(x, y, x + widths[i], y + ColHeading), SKColor.Parse("#FFC323")); Text(c, labels[i], x + Pad, y + 11, 6.7f, Ink, true); x += widths[i]; }
        y += ColHeading;
        foreach (var row in card.Rows)
        {
            Fill(c, new(tableX, y, Width - M, y + row.Height), GroupColor(row.Source.Group));
            x = tableX;
            for (int i = 0; i < widths.Length; i++)
            {
                float px = x + Pad;
                if (i == 5 && row.Source.Color.Length > 0) { Swatch(c, row.Source.Color, px, y + 3); px += 11; }
                for (int line = 0; line < row.Lines[i].Length; line++)
                    Text(c, row.Lines[i][line], px, y + Pad + 7.4f + line * LineHeight, Font, row.Lines[i][line].Contains("DA DEFINIRE") ? SKColor.Parse("#A54E00") : Ink, i < 2);
                Stroke(c, new(x, y), new(x, y + row.Height), Line, .35f);
                x += widths[i];
            }
            Stroke(c, new(Width - M, y), new(Width - M, y + row.Height), Line, .35f);
            y += row.Height;
            Stroke(c, new(tableX, y), new(Width - M, y), Line, .35f);
        }
    }
    /// <summary>
    /// Clears the page and draws the shared frame: title band, project band, date and paper format,
    /// footer legend and page counter. Draw calls it before any other drawing on every page.
    /// </summary>
    private void Header(SKCanvas c, string title, int number, int total)
    {
        c.Clear(SKColors.White); Fill(c, new(M, 18, Width - M, 45), Navy);
        Text(c, "ZENTRA CAVI", 31, 36, 12, Orange, true); Text(c, Short(title, 250, 11, true), Width - M - 260, 36, 11, SKColors.White, true);
        Fill(c, new(M, 53, Width - M, 82), SKColor.Parse("#F1F4F7"));
        Text(c, Short(project.Name + (project.HarnessName.Length > 0 ? " | " + project.HarnessName : ""), Width - 44 - 160, 10, true), 30, 65, 10, Ink, true);
        Text(c, Short(project.ProjectCode + " | " + project.Revision, Width - 44 - 160, 8), 30, 77, 8, Muted);
        Text(c, date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " | " + options.PaperFormat, Width - M - 125, 71, 8, Muted);
        Stroke(c, new(M, Height - 29), new(Width - M, Height - 29), Orange, 1);
        Text(c, "Schema non in scala | Quote in mm | > Ramo splice | Tagli con scorta arrotondati a 10 mm | ≈ AWG stimato", M, Height - 17, 7, Muted);
        // The page counter is right-aligned by measuring it at 7 points first.
        string p = $"Pagina {number} / {total}"; Set(7, Muted); Text(c, p, Width - M - paint.MeasureText(p), Height - 17, 7, Muted);
    }
    /// <summary>
    /// Breaks text into lines no wider than width, with the measuring font set first. Explicit
    /// newlines are kept and words are joined greedily. A word wider than the cell is broken rune
    /// by rune, so surrogate pairs stay whole. Every source line yields at least one entry, so null
    /// or empty text gives one blank line and each row has height for at least one line.
    /// </summary>
    private string[] Wrap(string value, float width, bool strong)
    {
        Set(Font, Ink, strong); var result = new List<string>();
        foreach (var original in (value ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string current = "";
            foreach (var word in Regex.Split(original.Trim(), @"\s+"))
            {
                if (word.Length == 0) continue;
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (paint.MeasureText(candidate) <= width) current = candidate;
                else
                {
                    if (current.Length > 0) { result.Add(current); current = ""; }
                    // Le sigle senza spazi (ULM, LBM…) non hanno punti di spezzatura naturali e
                    // avrebbero debordato dalla cella, sovrapponendosi alla colonna successiva.
                    foreach (var rune in word.EnumerateRunes())
                    {
                        string next = rune.ToString();
                        if (current.Length > 0 && paint.MeasureText(current + next) > width) { result.Add(current); current = ""; }
                        current += next;
                    }
                }
            }
            result.Add(current);
        }
        return [.. result];
    }
    private string Short(string value, float width, float size, bool strong = false)
    {
        // Returns the text unchanged if it fits. Otherwise it returns the longest rune prefix that
        // fits with ... appended; if not even one rune fits, only ... remains.
        Set(size, Ink, strong); if (paint.MeasureText(value) <= width) return value; string r = "";
        foreach (var rune in value.EnumerateRunes()) { if (paint.MeasureText(r + rune.ToString() + "...") > width) break; r += rune.ToString(); }
        return r + "...";
    }
    /// <summary>
    /// Every helper goes through the shared paint, so Set resets the style and stroke width left by
    /// earlier calls.
    /// </summary>
    private void Set(float size, SKColor color, bool strong = false) { paint.Typeface = strong ? bold : regular; paint.TextSize = size; paint.Color = color; paint.Style = SKPaintStyle.Fill; paint.StrokeWidth = 1; }
    private void Text(SKCanvas c, string text, float x, float baseline, float size, SKColor color, bool strong = false) { Set(size, color, strong); c.DrawText(text, x, baseline, paint); }
    private void Fill(SKCanvas c, SKRect rect, SKColor color) { paint.Style = SKPaintStyle.Fill; paint.Color = color; c.DrawRect(rect, paint); }
    /// <summary>
    /// Stroke restores the fill style, which Fill and the text helpers expect.
    /// </summary>
    private void Stroke(SKCanvas c, SKPoint a, SKPoint b, SKColor color, float width) { paint.Style = SKPaintStyle.Stroke; paint.Color = color; paint.StrokeWidth = width; c.DrawLine(a, b, paint); paint.Style = SKPaintStyle.Fill; }
    /// <summary>
    /// Shades rows by group name; unknown groups are white.
    /// </summary>
    private static SKColor GroupColor(string group) => group switch { "Masse sensori" or "Masse" => SKColor.Parse("#E7DBF8"), "Masse potenza" => SKColor.Parse("#CDEBDA"), "Iniettori" => SKColor.Parse("#D1ECF6"), "Riferimenti / alimentazioni" => SKColor.Parse("#FFE7B0"), "Reti dati" => SKColor.Parse("#E0E8FA"), _ => SKColors.White };
    /// <summary>
    /// Draws a 7-point color square. A value like A/B shows the first color on the left half and
    /// the second on the right. Unrecognized names become gray, and only the top and bottom edges
    /// are outlined.
    /// </summary>
    private void Swatch(SKCanvas c, string value, float x, float y)
    {
        SKColor Color(string s) => s.Trim().ToUpperInvariant() switch { "BIANCO" => SKColors.White, "NERO" => SKColors.Black, "ROSSO" => SKColors.Red, "BLU" => SKColors.Blue, "VERDE" => SKColors.Green, "GIALLO" => SKColors.Yellow, "ARANCIONE" => SKColors.Orange, "VIOLA" => SKColors.Purple, "MARRONE" => SKColors.Brown, "ROSA" => SKColors.Pink, _ => SKColors.Gray };
        var parts = value.Split('/');
        Fill(c, new(x, y, x + 7, y + 7), Color(parts[0])); if (parts.Length > 1) Fill(c, new(x + 3.5f, y, x + 7, y + 7), Color(parts[1]));
        Stroke(c, new(x, y), new(x + 7, y), Muted, .4f); Stroke(c, new(x, y + 7), new(x + 7, y + 7), Muted, .4f);
    }
    /// <summary>
    /// Releases the decoded image, the shared paint and both typefaces. The constructor also calls
    /// it when it fails after loading the image.
    /// </summary>
    public void Dispose() { image.Dispose(); paint.Dispose(); regular.Dispose(); bold.Dispose(); }
}
