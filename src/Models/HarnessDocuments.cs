/*
 * Builds the per-connector construction sheet, the bill of materials and the CSV export for a
 * harness project, all as static functions over a HarnessProject. Sheet walks each connector pin's
 * wires and follows them through splices breadth-first to produce branch rows. Materials groups
 * nodes, wires, segments and surface items into priced-out categories with quantities. WireRows
 * and MaterialRows turn those row lists into header-plus-data string rows, which Csv then joins
 * into quoted, semicolon-separated text. The shared helpers (name matching, cut length, AWG
 * lookup, number formatting) keep every view using the same trimming and case-insensitive rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValmeLix.Models;

public static class HarnessDocuments
{
    /// <summary>
    /// Trims both sides and compares ignoring case, so " J1" and "j1" match; two nulls also match.
    /// </summary>
    static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    static string Key(string? s) => (s ?? "").Trim().ToUpperInvariant();
    static bool Valid(double v) => double.IsFinite(v) && v >= 0;
    /// <summary>
    /// Treats blank codes, and codes containing any of the three placeholder phrases in any case,
    /// as not yet assigned.
    /// </summary>
    static bool MissingCode(string? s) => string.IsNullOrWhiteSpace(s) || Key(s).Contains("DA DEFINIRE") || Key(s).Contains("DA VERIFICARE") || Key(s).Contains("DA COMPILARE");
    /// <summary>
    /// Uses Italian formatting with up to four decimals and no thousands separator, so 1.5 becomes
    /// "1,5" and 1234.56789 becomes "1234,5679".
    /// </summary>
    public static string Number(double value) => value.ToString("0.####", CultureInfo.GetCultureInfo("it-IT"));
    /// <summary>
    /// Drops blank entries and keeps the first of case-insensitive duplicates, so ["J1", "", "j1",
    /// "J2"] becomes "J1, J2".
    /// </summary>
    public static string References(IEnumerable<string> values) => string.Join(", ", values.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase));
    public static double? CutLength(HarnessProject p, HarnessWire w)
    {
        // Returns null when the analysed length is missing, negative, NaN or infinite, so callers
        // can tell an unknown length from a zero one.
        var a = HarnessAnalysis.Length(p, w); if (a is not { } v || !Valid(v)) return null;
        // Rounds up to the next 10 mm: 123.4 gives 130, 120 stays 120 and 0 stays 0.
        return Math.Ceiling(v / 10) * 10;
    }
    /// <summary>
    /// Matches only connector nodes by trimmed, case-insensitive name and takes the first one. It
    /// returns null when there is no such node or no pin with that number.
    /// </summary>
    public static ConnectorPin? PinAt(HarnessProject p, string name, int pin)
        => p.Nodes.FirstOrDefault(n => n.Kind == NodeKind.Connector && Same(n.Name, name))?.Pins.FirstOrDefault(x => x.Number == pin);
    public static string Awg(HarnessProject p, HarnessWire w, ConnectorPin? preferred = null)
    {
        // The gauge is chosen by priority: first the caller's preferred pin, then the pin at the
        // wire's From end, then the pin at its To end. The first non-blank AWG value wins.
        if (new[] { preferred?.Awg, PinAt(p, w.FromConnector, w.FromPin)?.Awg, PinAt(p, w.ToConnector, w.ToPin)?.Awg }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) is { } s) return s.Trim();
        if (!double.IsFinite(w.SectionMm2) || w.SectionMm2 <= 0) return "N/D";
        // Applies the standard AWG area formula, area = 0.012668 × 92^((36−g)/19.5) mm², for
        // gauges 0–40 and picks the one with the smallest log-ratio distance. For 1.0 mm², gauge
        // 17 (about 1.04) beats gauge 18 (about 0.82), so the result is "≈ 17".
        var g = Enumerable.Range(0, 41).MinBy(g => Math.Abs(Math.Log(w.SectionMm2 / (0.012668 * Math.Pow(92.0, (36 - g) / 19.5)))));
        // The "≈" prefix marks an estimate from the cross-section, as opposed to a value copied
        // from pin metadata.
        return "≈ " + g;
    }
    public static string Material(HarnessProject p, HarnessWire w)
        => new[] { PinAt(p, w.FromConnector, w.FromPin)?.Material, PinAt(p, w.ToConnector, w.ToPin)?.Material }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "DA DEFINIRE";
    public static string FunctionGroup(string function)
    {
        // Dots, underscores, spaces and hyphens are removed first, so "Sensor_Gnd" and "SENSOR
        // GND" both become "SENSORGND".
        var u = Key(function).Replace(".", "").Replace("_", "").Replace(" ", "").Replace("-", "");
        // The exact ground names are checked before the prefix and substring tests, so the order
        // of these checks decides the group. A name such as "CAN_5V" falls into the data-network
        // group, not the supply group.
        if (u is "SGND" or "SENSORGND" or "SENSORGROUND") return "Masse sensori";
        if (u is "PWGND" or "POWERGND" or "PGND") return "Masse potenza";
        if (u is "GND" or "GROUND" or "MASSA") return "Masse";
        if (u.StartsWith("INJ")) return "Iniettori";
        if (u.StartsWith("CAN")) return "Reti dati";
        if (u.Contains("VREF") || u.Contains("5V") || u.Contains("12V")) return "Riferimenti / alimentazioni";
        return "Segnali / altro";
    }
    // Viste derivate per spina: le vie posizionali, ciascuna vista una sola volta,
    // con la connessione elettrica propria.
    public static List<HarnessSheetRow> Sheet(HarnessProject p, HarnessNode connector, bool onlyUsed)
    {
        // A wire belongs to this connector if either end names it.
        var wires = p.Wires.Where(w => Same(w.FromConnector, connector.Name) || Same(w.ToConnector, connector.Name)).ToList();
        // Every positional pin 1..PinCount (clamped to 0–256) is listed, plus any pin number used
        // by a wire even outside that range. The list is deduplicated and sorted.
        var pins = Enumerable.Range(1, Math.Clamp(connector.PinCount, 0, 256)).Concat(wires.Select(w => Same(w.FromConnector, connector.Name) ? w.FromPin : w.ToPin)).Distinct().Order().ToList();
        // Electrical nodes are grouped by normalized name. The local Node function returns null
        // when a name is unknown or shared by several nodes, so an ambiguous name is never treated
        // as a splice.
        var nodes = p.Nodes.Where(n => n.IsElectrical).GroupBy(n => Key(n.Name)).ToDictionary(g => g.Key, g => g.ToList());
        HarnessNode? Node(string? name) => nodes.TryGetValue(Key(name), out var matches) && matches.Count == 1 ? matches[0] : null;
        var rows = new List<HarnessSheetRow>();
        foreach (var pinNo in pins)
        {
            var metadataPin = connector.Pins.FirstOrDefault(x => x.Number == pinNo);
            // Sorting wires by Id makes the row order repeatable between runs.
            var origins = wires.Where(w => (Same(w.FromConnector, connector.Name) ? w.FromPin : w.ToPin) == pinNo).OrderBy(w => w.Id).ToList();
            // A pin with no wire still gets a depth-0 row, but only when onlyUsed is false.
            if (origins.Count == 0) { if (!onlyUsed) rows.Add(new(pinNo, 0, "", null, connector, metadataPin, "", 0)); continue; }
            foreach (var origin in origins)
            {
                // When the wire's From end is this connector, the far end is the To side;
                // otherwise it is the From side.
                var local = Same(origin.FromConnector, connector.Name); var other = local ? origin.ToConnector : origin.FromConnector; var otherPinNo = local ? origin.ToPin : origin.FromPin;
                rows.Add(new(pinNo, 0, "", origin, connector, metadataPin, other, otherPinNo));
                // The visited set starts anew for each origin wire. A wire reachable from two pins
                // is therefore listed under both, but only once under each.
                var visited = new HashSet<HarnessWire> { origin };
                // Only a far end that resolves uniquely to a splice starts the walk, at one hop. A
                // far end that is a connector or an unknown node ends the branch at depth 0.
                var queue = new Queue<(string Node, int Hops)>(); if (Node(other)?.Kind == NodeKind.Splice) queue.Enqueue((other, 1));
                // attraversamento esplicito: mai ricorsione,
                // e ogni filo è visitato una sola volta
                while (queue.Count > 0)
                {
                    var (via, hops) = queue.Dequeue();
                    foreach (var item in p.Wires.Where(w => Same(w.FromConnector, via) || Same(w.ToConnector, via)).OrderBy(w => w.Id))
                        if (visited.Add(item))
                        {
                            bool itemLocal = Same(item.FromConnector, via);
                            string itemOther = itemLocal ? item.ToConnector : item.FromConnector;
                            int itemPin = itemLocal ? item.ToPin : item.FromPin;
                            var itemNode = Node(itemOther);
                            // Each branch row records the splice it came through and its hop
                            // count. The destination pin metadata is looked up on the resolved far
                            // node, if any.
                            rows.Add(new(pinNo, hops, via, item, itemNode, itemNode?.Pins.FirstOrDefault(x => x.Number == itemPin), itemOther, itemPin));
                            // Continuing only through splices means that connectors and terminals
                            // end a branch.
                            if (itemNode?.Kind == NodeKind.Splice) queue.Enqueue((itemOther, hops + 1));
                        }
                }
            }
        }
        return rows;
    }
    public static List<HarnessMaterialRow> Materials(HarnessProject p)
    {
        // Cut lengths are computed once per wire, so the grouped sums below and the missing-length
        // count use the same values.
        var rows = new List<HarnessMaterialRow>(); var cuts = p.Wires.ToDictionary(w => w, w => CutLength(p, w));
        foreach (var g in p.Nodes.Where(n => n.Kind == NodeKind.Connector).GroupBy(n => (Key(n.ConnectorPart), n.PinCount)))
        { var n = g.First(); bool m = MissingCode(n.ConnectorPart); rows.Add(new("Spine", m ? "DA DEFINIRE" : n.ConnectorPart, $"Connettore · {n.PinCount} vie", g.Count(), "pz", References(g.Select(n => n.Name)), m, m ? "Associare il codice parte alla spina nel Pinout Editor." : "")); }
        foreach (var g in p.Nodes.Where(n => n.Kind == NodeKind.Accessory).GroupBy(n => (Key(n.ConnectorPart), Key(n.PartCategory))))
        { var n = g.First(); bool m = MissingCode(n.ConnectorPart); rows.Add(new("Accessori", m ? "DA DEFINIRE" : n.ConnectorPart, string.IsNullOrWhiteSpace(n.PartCategory) ? "Soffietto / adattatore" : ComponentCatalogItem.CategoryName(n.PartCategory), g.Count(), "pz", References(g.Select(n => n.Name)), m, "")); }
        // Wires are grouped by color, section, effective material and effective AWG. Two wires
        // with the same color and section but different pin metadata therefore get separate rows.
        foreach (var g in p.Wires.GroupBy(w => (Key(w.Color), w.SectionMm2, Key(Material(p, w)), Key(Awg(p, w)))))
        {
            var w = g.First(); int missing = g.Count(x => cuts[x] is null); bool review = missing > 0 || !double.IsFinite(g.Key.SectionMm2) || g.Key.SectionMm2 <= 0 || string.IsNullOrWhiteSpace(w.Color) || MissingCode(Material(p, w));
            // Metres are given only when every cut is known, for example 130 + 250 mm = 0,38 m. If
            // any cut is unknown the quantity is null, and the detail gives the known partial sum.
            rows.Add(new("Fili", "", $"{w.Color} · AWG {Awg(p, w)} / {Number(w.SectionMm2)} mm² · {Material(p, w)}", missing == 0 ? g.Sum(w => cuts[w]!.Value) / 1000 : null, "m", References(g.Select(w => w.Id)), review, $"{g.Count()} spezzoni; somma dei tagli singoli arrotondati ai 10 mm superiori." + (missing == 0 ? "" : $" {missing} lunghezze da definire. Parziale noto: {Number(g.Sum(w => cuts[w] ?? 0) / 1000)} m.")));
        }
        foreach (var g in p.Segments.Where(s => !string.IsNullOrWhiteSpace(s.Sleeve)).GroupBy(s => Key(s.Sleeve)))
        {
            // One invalid or negative segment length makes the whole sleeve quantity null and
            // flags the row.
            var s = g.First(); bool valid = g.All(s => Valid(s.LengthMm));
            rows.Add(new("Guaine", s.Sleeve!, "Copertura del fascio", valid ? g.Sum(s => s.LengthMm) / 1000 : null, "m", References(g.Select(s => s.Id)), !valid || MissingCode(s.Sleeve), "Lunghezze assegnate ai tratti; scorta di acquisto non inclusa."));
        }
        var surface = p.Segments.SelectMany(s => s.SurfaceItems.Select(i => (Seg: s, Item: i))).ToList();
        foreach (var g in surface.Where(x => x.Item.Kind == "Label").GroupBy(x => (Key(x.Item.Part), Key(x.Item.Color), x.Item.HeightMm)))
        { var i = g.First().Item; bool m = MissingCode(i.Part); rows.Add(new("Etichette", m ? "PERSONALIZZATA" : i.Part, $"Etichetta {i.Color} · altezza {Number(i.HeightMm)} mm", g.Count(), "pz", References(g.Select(x => x.Seg.Id + ": " + x.Item.Text)), m, m ? "Etichetta personalizzata: associare il materiale da acquistare." : "")); }
        foreach (var g in surface.Where(x => x.Item.Kind == "Heat Shrink").GroupBy(x => (Key(x.Item.Part), Key(x.Item.Color))))
        { var i = g.First().Item; bool valid = g.All(x => Valid(x.Item.LengthMm)); rows.Add(new("Guaine", MissingCode(i.Part) ? "DA DEFINIRE" : i.Part, "Spezzone termorestringente · " + i.Color, g.Count(), "pz", References(g.Select(x => x.Seg.Id)), !valid || MissingCode(i.Part), valid ? Number(g.Sum(x => x.Item.LengthMm)) + " mm complessivi." : "Lunghezza degli spezzoni da definire.")); }
        // Splices and terminals are never merged, because the node kind is part of the grouping
        // key.
        foreach (var g in p.Nodes.Where(n => n.Kind is NodeKind.Splice or NodeKind.Terminal).GroupBy(n => (n.Kind, Key(n.HardwareSpec), Key(n.ConnectorPart))))
        { var n = g.First(); bool m = MissingCode(n.ConnectorPart); rows.Add(new("Giunzioni e terminali", m ? "DA DEFINIRE" : n.ConnectorPart, (n.Kind == NodeKind.Splice ? "Giunzione" : "Terminale") + " · " + n.HardwareSpec, g.Count(), "pz", References(g.Select(n => n.Name)), m, m ? "La specifica descrittiva non sostituisce un codice articolo verificato." : "")); }
        // These two rows are added once if any connector exists, always with a null quantity and
        // flagged for completion, since no contact count is derived.
        if (p.Nodes.Any(n => n.Kind == NodeKind.Connector))
        {
            rows.Add(new("Contatti e tenute", "DA DEFINIRE", "Contatti per le spine", null, "pz", "Ricambi da associare ai connettori", true, "Tipo e quantità non calcolabili senza l'associazione dei ricambi. Nessuna quantità presunta."));
            rows.Add(new("Contatti e tenute", "DA DEFINIRE", "Guarnizioni e tappi", null, "pz", "Ricambi da associare ai connettori", true, "Verificare cavità utilizzate, tenute e tappi richiesti dalle singole spine."));
        }
        string[] order = { "Spine", "Accessori", "Fili", "Guaine", "Etichette", "Giunzioni e terminali", "Contatti e tenute" };
        // Categories sort by their position in the fixed order, then by code and then by
        // description.
        return rows.OrderBy(r => Array.IndexOf(order, r.Category)).ThenBy(r => r.Code).ThenBy(r => r.Description).ToList();
    }
    /// <summary>The CSV rows of one connector's construction sheet, with the given (visible) rows.</summary>
    public static List<IEnumerable<string>> WireRows(HarnessProject p, string connectorId, List<HarnessSheetRow> rows, bool centimeters = false)
    {
        // First throws if no node has this Id, so callers must pass an existing connector id.
        var n = p.Nodes.First(x => x.Id == connectorId);
        var data = new List<IEnumerable<string>>
        {
            new[] { "FC QUAMERIA", p.Name, p.ProjectCode, p.Revision },
            new[] { "CONNETTORE", n.Name, "CODICE", n.ConnectorPart, "VIE", n.PinCount.ToString() },
            new[] { "PIN", "FUNZIONE", "NOTE", "PIN_DESTINAZIONE", "SPINA_GIUNZIONE", centimeters ? "TAGLIO_CM" : "TAGLIO_MM", "AWG", "SEZIONE_MM2", "COLORE", "ID_FILO", "GIUNZIONE_ORIGINE" }
        };
        // Branch rows (Depth > 0) show a branch marker instead of a pin number. Destination pin 0
        // is left blank.
        data.AddRange(rows.Select(r => new[] {
            r.Depth > 0 ? "RAMO" : r.Pin.ToString(), r.Function, r.Notes, r.DestinationPin > 0 ? r.DestinationPin.ToString() : "", r.Destination,
            r.Wire != null && CutLength(p, r.Wire) is { } cut ? Number(cut / (centimeters ? 10 : 1)) : r.Wire == null ? "" : "DA DEFINIRE",
            r.Wire == null ? "" : Awg(p, r.Wire, r.MetadataPin),
            r.Wire == null ? "" : Number(r.Wire.SectionMm2),
            r.Wire?.Color ?? "",
            r.Wire?.Id ?? "",
            r.Via
        }));
        return data;
    }
    /// <summary>The CSV rows of the bill of materials, with the given (visible) rows.</summary>
    public static List<IEnumerable<string>> MaterialRows(HarnessProject p, List<HarnessMaterialRow> rows)
    {
        var data = new List<IEnumerable<string>>
        {
            new[] { "FC QUAMERIA", p.Name, p.ProjectCode, p.Revision },
            new[] { "CATEGORIA", "CODICE", "DESCRIZIONE", "QUANTITA", "UNITA", "RIFERIMENTI", "STATO", "DETTAGLIO" }
        };
        data.AddRange(rows.Select(m => new[] {
            m.Category,m.Code,m.Description,m.Quantity is { } q ? Number(q) : "DA DEFINIRE",m.Unit,m.References,
            m.Missing?"DA COMPLETARE":"",m.Detail
        }));
        return data;
    }
    public static string Csv(IEnumerable<IEnumerable<string>> rows)
        => string.Join("\r\n", rows.Select(row => string.Join(";", row.Select(value => "\"" + SafeCell(value).Replace("\"", "\"\"") + "\""))))+"\r\n";
    // Formule in testa alla cella: CSV-injection
    static string SafeCell(string value)
    {
        // Null becomes empty. Leading whitespace is skipped only for the test; the returned value
        // keeps it.
        value ??= ""; var trimmed = value.TrimStart();
        // Only the first non-space character is tested, so "-5" becomes "'-5" and "a-b" is left as
        // it is.
        return trimmed.Length > 0 && "=+-@".Contains(trimmed[0]) ? "'" + value : value;
    }
}
