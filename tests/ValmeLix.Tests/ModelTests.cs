/*
 * Exercise the harness model's pure logic against the shared sample project: route resolution and
 * splitting in HarnessRouting, lengths and validation in HarnessAnalysis, cut lengths, sheets,
 * materials and CSV in HarnessDocuments, and multi-section handling in HarnessWorkbook. Each test
 * builds a fresh sample, so edits made in one test never reach another. The expected numbers all
 * follow from the sample's segment lengths and reserves, so changing the sample shifts them
 * together.
 */
using System.Text.Json;
using ValmeLix.Models;

namespace ValmeLix.Tests;

public class RoutingTests
{
    [Fact]
    public void AutomaticRouteIsTheUniquePathAndASecondPathIsRefused()
    {
        // The first sample wire resolves automatically over AJ then JB, 300 mm in all.
        var p = Sample.Project(); var w = p.Wires[0];
        var route = HarnessRouting.Resolve(p, w);
        Assert.True(route.IsValid);
        Assert.Equal(new[] { "AJ", "JB" }, route.SegmentIds);
        Assert.Equal(300, route.LengthMm);
        // A direct 50 mm segment from Nodes[0] to Nodes[2] gives the wire a second path, so
        // automatic routing refuses to pick one rather than taking the shorter.
        p.Segments.Add(new HarnessSegment { FromId = p.Nodes[0].Id, ToId = p.Nodes[2].Id, LengthMm = 50 });
        var twoPaths = HarnessRouting.Resolve(p, w);
        Assert.False(twoPaths.IsValid);
        Assert.Contains("non univoco", twoPaths.Message);
    }

    [Fact]
    public void ManualRouteMustChainFromOriginToDestination()
    {
        var p = Sample.Project(); var w = p.Wires[0];
        w.RouteMode = "Manuale"; w.RouteSegmentIds = ["AJ", "JB"];
        Assert.True(HarnessRouting.Resolve(p, w).IsValid);
        // A manual route must be listed in travel order and must end at the wire's destination:
        // the reversed list breaks the chain, and JC leaves the junction toward another node.
        w.RouteSegmentIds = ["JB", "AJ"];
        Assert.False(HarnessRouting.Resolve(p, w).IsValid);
        w.RouteSegmentIds = ["AJ", "JC"];
        Assert.False(HarnessRouting.Resolve(p, w).IsValid);
    }

    [Fact]
    public void PreserveSplitKeepsManualRoutesInTravelOrder()
    {
        var p = Sample.Project();
        var forward = p.Wires[0]; forward.RouteMode = "Manuale"; forward.RouteSegmentIds = ["AJ", "JB"];
        var backward = new HarnessWire { Id = "W009", FromConnector = "B", FromPin = 2, ToConnector = "A", ToPin = 2, RouteMode = "Manuale", RouteSegmentIds = ["JB", "AJ"] };
        p.Wires.Add(backward);
        // Split AJ as the canvas does: the old id keeps the half from A.
        var aj = p.Segments[0]; var oldTo = aj.ToId; var mid = new HarnessNode { Name = "J2" }; p.Nodes.Add(mid);
        // AJ keeps its id and the 40 mm half next to its start node, while the 60 mm half takes
        // over the old far end, so the halves sum to AJ's former length and the route still totals
        // 300 mm.
        aj.ToId = mid.Id; aj.LengthMm = 40;
        var half = new HarnessSegment { Id = "NEW", FromId = mid.Id, ToId = oldTo, LengthMm = 60 }; p.Segments.Add(half);
        // PreserveSplit gets the kept id, the new id, the start node and the old end node, so it
        // can put NEW after AJ for wires travelling away from the start and before AJ for wires
        // travelling toward it, as the two assertions show.
        HarnessRouting.PreserveSplit(p, "AJ", "NEW", p.Nodes[0].Id, oldTo);
        Assert.Equal(new[] { "AJ", "NEW", "JB" }, forward.RouteSegmentIds);
        Assert.Equal(new[] { "JB", "NEW", "AJ" }, backward.RouteSegmentIds);
        Assert.Equal(300, HarnessRouting.Resolve(p, forward).LengthMm);
        Assert.True(HarnessRouting.Resolve(p, backward).IsValid);
    }
}

public class AnalysisTests
{
    [Fact]
    public void LengthIsRoutePlusReserveOrSpliceDistancePlusReserve()
    {
        var p = Sample.Project();
        // With a 300 mm route, W001's 450 mm adds 150 mm of reserve; W002 is measured from its
        // splice distance instead, and once that distance is null its length is null rather than
        // zero.
        Assert.Equal(450, HarnessAnalysis.Length(p, p.Wires[0]));
        Assert.Equal(220, HarnessAnalysis.Length(p, p.Wires[1]));
        p.Wires[1].SpliceDistanceMm = null;
        Assert.Null(HarnessAnalysis.Length(p, p.Wires[1]));
        // Analyze reports the same per-wire length that Length computes.
        var report = HarnessAnalysis.Analyze(p);
        Assert.Equal(450, report.Routes.Single(r => r.Wire.Id == "W001").Length);
        Assert.Equal(600, HarnessAnalysis.TotalMeasuredLength(p));
    }

    [Fact]
    public void ValidateReportsPinOutOfRangeAndDuplicateNames()
    {
        var p = Sample.Project();
        Assert.Empty(HarnessAnalysis.Validate(p));
        p.Wires[0].ToPin = 9;
        // "c" clashes with the existing point C although the case differs, so the duplicate-name
        // check ignores case.
        p.Nodes.Add(new HarnessNode { Name = "c", Kind = NodeKind.Terminal });
        var issues = HarnessAnalysis.Validate(p);
        Assert.Contains("W001: pin fuori intervallo.", issues);
        Assert.Contains(issues, m => m.StartsWith("Nome punto elettrico duplicato"));
    }
}

public class DocumentTests
{
    [Fact]
    public void CutLengthRoundsUpToTenMillimetres()
    {
        var p = Sample.Project(); p.Wires[0].ExtraLengthMm = 151;
        // 300 mm of route plus 151 mm is 451 mm, which rounds up to 460; with 150 mm the sum is
        // already a multiple of ten and stays 450.
        Assert.Equal(460, HarnessDocuments.CutLength(p, p.Wires[0]));
        p.Wires[0].ExtraLengthMm = 150;
        Assert.Equal(450, HarnessDocuments.CutLength(p, p.Wires[0]));
    }

    [Fact]
    public void SheetWalksThroughASpliceAndItsCsvRowsHoldIt()
    {
        var p = Sample.Project(); var a = p.Nodes[0];
        var rows = HarnessDocuments.Sheet(p, a, true);
        // The sheet for A follows the wire through splice S, one level deep, to pin 1 of C.
        Assert.Contains(rows, r => r.Depth == 1 && r.Via == "S" && r.Destination == "C" && r.DestinationPin == 1);
        var csv = HarnessDocuments.Csv(HarnessDocuments.WireRows(p, a.Id, rows));
        Assert.Contains("\"RAMO\"", csv);
        // The CSV rows hold the branch header, a DA COMPILARE placeholder, pin 1 of B and the 450
        // mm length; passing true to WireRows adds a TAGLIO_CM column.
        Assert.Contains("\"1\";\"DA COMPILARE\";\"\";\"1\";\"B\";\"450\"", csv);
        Assert.Contains("\"TAGLIO_CM\"", HarnessDocuments.Csv(HarnessDocuments.WireRows(p, a.Id, rows, true)));
    }

    [Fact]
    public void MaterialsGroupAndFlagMissingCodes()
    {
        // Clearing B's part code makes its row show DA DEFINIRE and set Missing, and wires of the
        // same colour merge into one row listing both ids.
        var p = Sample.Project(); p.Nodes[2].ConnectorPart = "";
        p.Nodes.Add(new HarnessNode { Name = "GND", Kind = NodeKind.Terminal, HardwareSpec = "M6" });
        var rows = HarnessDocuments.Materials(p);
        Assert.Contains(rows, r => r.Category == "Spine" && r.Code == "DA DEFINIRE" && r.Missing && r.References == "B");
        Assert.Contains(rows, r => r.Category == "Fili" && r.Description.StartsWith("Nero") && r.References == "W002, W003" && r.Quantity == 0.4);
        Assert.Contains(rows, r => r.Category == "Giunzioni e terminali" && r.Description == "Terminale · M6");
        // MaterialRows writes only the rows it is given, so filtering to one category keeps the
        // wire rows out of the CSV.
        var csv = HarnessDocuments.Csv(HarnessDocuments.MaterialRows(p, rows.Where(r => r.Category == "Spine").ToList()));
        Assert.Contains("\"Spine\";\"DA DEFINIRE\"", csv);
        Assert.DoesNotContain("\"Fili\"", csv);
    }

    [Fact]
    public void CsvQuotesAndGuardsFormulas()
    {
        // A cell starting with "=" or with a space before "-" gets a leading apostrophe, embedded
        // quotes are doubled, cells are joined by ';' and each row ends with CRLF.
        Assert.Equal("\"'=1+1\";\"a\"\"b\";\" -x\"\r\n".Replace("\" -x", "\"' -x"), HarnessDocuments.Csv([["=1+1", "a\"b", " -x"]]));
    }
}

public class WorkbookTests
{
    [Fact]
    public void NamesMustBePresentShortAndUnique()
    {
        var doc = Sample.Project(); HarnessWorkbook.Normalize(doc);
        // Blank and 51-character names are refused while exactly 50 passes; after Add, a case-only
        // variant of an existing name is refused unless the id passed is that section's own, as
        // when renaming it.
        Assert.NotNull(HarnessWorkbook.ValidateName(doc, "  ", null));
        Assert.NotNull(HarnessWorkbook.ValidateName(doc, new string('x', 51), null));
        HarnessWorkbook.Add(doc, "Motore", doc);
        Assert.NotNull(HarnessWorkbook.ValidateName(doc, "MOTORE", null));
        Assert.Null(HarnessWorkbook.ValidateName(doc, "MOTORE", doc.Harnesses[0].HarnessId));
        Assert.Null(HarnessWorkbook.ValidateName(doc, new string('x', 50), null));
    }

    [Fact]
    public void TwoSectionsSurviveAJsonRoundTrip()
    {
        var doc = Sample.Project(); HarnessWorkbook.Normalize(doc);
        var second = HarnessWorkbook.Add(doc, "Abitacolo", doc);
        second.Nodes.Add(new HarnessNode { Name = "X", Kind = NodeKind.Connector, PinCount = 3 });
        doc.ActiveHarnessId = second.HarnessId;
        doc.Segments[0].CurvePoints.Add(new HarnessCurvePoint { X = 1, Y = 2, InX = 3 });
        doc.Segments[0].SurfaceItems.Add(new HarnessSurfaceItem { Text = "ECU" });
        doc.DiagramConnectors = new() { [doc.Nodes[0].Id] = new DiagramPoint(10, 20) };
        // Reading the JSON back must keep the second section, the active section id, curve points,
        // surface items and diagram positions, and matching the two serialisations shows nothing
        // else changed.
        var back = JsonSerializer.Deserialize<HarnessProject>(JsonSerializer.Serialize(doc))!;
        HarnessWorkbook.Normalize(back);
        // The document itself is the first section and added sections follow in Harnesses, so its
        // name comes first and node X sits in Harnesses[0].
        Assert.Equal(new[] { doc.HarnessName, "Abitacolo" }, HarnessWorkbook.Sections(back).Select(s => s.HarnessName));
        Assert.Equal(second.HarnessId, back.ActiveHarnessId);
        Assert.Equal("X", back.Harnesses[0].Nodes[0].Name);
        Assert.Equal(JsonSerializer.Serialize(doc), JsonSerializer.Serialize(back));
    }
}
