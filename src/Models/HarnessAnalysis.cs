/*
 * Works out wire lengths and checks the consistency of a harness project. Length finds each wire's
 * end points by trimmed, case-insensitive name among electrical nodes. Splice-ended wires take
 * their length from a distance entered by hand, and all other wires take it from
 * HarnessRouting.Resolve. Analyze and Validate both go through Length, and Validate collects
 * messages instead of stopping at the first one. The records at the end are row shapes with
 * derived text for display and search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValmeLix.Models;
public static class HarnessAnalysis
{
    /// <summary>
    /// Returns null instead of throwing whenever the length cannot be fixed: an invalid extra
    /// length, an end name that is missing or shared by several nodes, a splice without a usable
    /// distance, or an invalid route.
    /// </summary>
    public static double? Length(HarnessProject project, HarnessWire wire)
    {
        if (!double.IsFinite(wire.ExtraLengthMm) || wire.ExtraLengthMm < 0) return null;
        var from = project.Nodes.Where(n => n.IsElectrical && n.Name.Equals((wire.FromConnector ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        var to = project.Nodes.Where(n => n.IsElectrical && n.Name.Equals((wire.ToConnector ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (from.Count != 1 || to.Count != 1) return null;

        if (from[0].Kind == NodeKind.Splice || to[0].Kind == NodeKind.Splice)
        {
            // Two splices joined directly are rejected, because the hand-entered distance is
            // measured from a connector.
            if (from[0].Kind != NodeKind.Connector && to[0].Kind != NodeKind.Connector) return null;
            if (!wire.SpliceDistanceMm.HasValue || !double.IsFinite(wire.SpliceDistanceMm.Value) || wire.SpliceDistanceMm.Value < 0) return null;
            // Routing is skipped entirely for splice wires, so their length does not depend on the
            // segment graph.
            return wire.SpliceDistanceMm.Value + wire.ExtraLengthMm;
        }

        var route = HarnessRouting.Resolve(project, wire);
        return route.IsValid && double.IsFinite(route.LengthMm + wire.ExtraLengthMm) ? route.LengthMm + wire.ExtraLengthMm : null;
    }
    /// <summary>The route and measured length of every wire.</summary>
    public static HarnessAnalysisReport Analyze(HarnessProject project)
    {
        var report = new HarnessAnalysisReport();
        // Resolve runs here and again inside Length, so each wire is routed twice.
        foreach (var wire in project.Wires) report.Routes.Add(new(wire, HarnessRouting.Resolve(project, wire), Length(project, wire)));
        return report;
    }
    /// <summary>Sum of the segments' real lengths, skipping invalid ones.</summary>
    public static double TotalMeasuredLength(HarnessProject project) => project.Segments.Where(s => double.IsFinite(s.LengthMm) && s.LengthMm > 0).Sum(s => s.LengthMm);
    public static List<string> Validate(HarnessProject project)
    {
        var errors = new List<string>();
        foreach (var wire in project.Wires)
        {
            var fromNodes = project.Nodes.Where(n => n.IsElectrical && n.Name.Equals((wire.FromConnector ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            var toNodes = project.Nodes.Where(n => n.IsElectrical && n.Name.Equals((wire.ToConnector ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (fromNodes.Count != 1 || toNodes.Count != 1) { errors.Add(wire.Id + ": origine o destinazione non univoca/inesistente."); continue; }
            // Pins on connectors must lie in 1..PinCount, so pin 0 on a connector is out of range.
            if ((fromNodes[0].Kind == NodeKind.Connector && (wire.FromPin < 1 || wire.FromPin > fromNodes[0].PinCount)) || (toNodes[0].Kind == NodeKind.Connector && (wire.ToPin < 1 || wire.ToPin > toNodes[0].PinCount))) errors.Add(wire.Id + ": pin fuori intervallo.");
            if ((fromNodes[0].Kind != NodeKind.Connector && wire.FromPin != 0) || (toNodes[0].Kind != NodeKind.Connector && wire.ToPin != 0)) errors.Add(wire.Id + ": terminali e splice devono avere PIN 0 (non e' una cavita').");
            if ((fromNodes[0].Kind == NodeKind.Splice || toNodes[0].Kind == NodeKind.Splice) && (!wire.SpliceDistanceMm.HasValue || !double.IsFinite(wire.SpliceDistanceMm.Value) || wire.SpliceDistanceMm.Value < 0)) errors.Add(wire.Id + ": distanza SPLICE non impostata nel Pinout Editor.");
            if (!double.IsFinite(wire.SectionMm2) || wire.SectionMm2 <= 0 || !double.IsFinite(wire.ExtraLengthMm) || wire.ExtraLengthMm < 0) errors.Add(wire.Id + ": sezione o riserva non valida.");
            // The hint depends on the end type: splice wires point to the distance setting, and
            // other wires reuse the routing message.
            if (!Length(project, wire).HasValue) errors.Add(wire.Id + ": lunghezza non determinabile. " + (fromNodes[0].Kind == NodeKind.Splice || toNodes[0].Kind == NodeKind.Splice ? "Imposta la distanza SPLICE nel Pinout Editor." : HarnessRouting.Resolve(project, wire).Message));
        }
        // Only wires leaving a connector are grouped, keyed by upper-cased name and pin. Pin 0 is
        // ignored, so several wires at pin 0 raise no warning here.
        foreach (var entry in project.Wires.Where(w => project.Nodes.Any(n => n.Kind == NodeKind.Connector && n.Name.Equals((w.FromConnector ?? "").Trim(), StringComparison.OrdinalIgnoreCase))).GroupBy(w => ((w.FromConnector ?? "").Trim().ToUpperInvariant(), w.FromPin)))
            if (entry.Key.Item2 > 0 && entry.Count() > 1) errors.Add($"Cavità {entry.Key.Item1}/{entry.Key.Item2}: {entry.Count()} fili in partenza; verificare eventuale giunta.");
        // Each node of a duplicated name adds the same message, and Distinct below collapses them
        // into one.
        foreach (var node in project.Nodes.Where(n => n.IsElectrical))
            if (project.Nodes.Count(x => x.IsElectrical && x.Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase)) > 1) errors.Add("Nome punto elettrico duplicato: " + node.Name + ".");
        return errors.Distinct().ToList();
    }
}
public sealed record HarnessWireRoute(HarnessWire Wire, HarnessRoute Route, double? Length);
public sealed class HarnessAnalysisReport
{
    public List<HarnessWireRoute> Routes { get; } = new();
}
public sealed record HarnessSheetRow(int Pin, int Depth, string Via, HarnessWire Wire, HarnessNode MetadataNode, ConnectorPin MetadataPin, string Destination, int DestinationPin)
{
    /// <summary>
    /// Pin metadata wins. If there is none, the text shows whether a wire still lacks a function or
    /// the pin is simply unused.
    /// </summary>
    public string Function => MetadataPin?.Function ?? (Wire != null ? "DA COMPILARE" : "NON ASSEGNATO");
    /// <summary>
    /// Wire notes take priority unless they are blank, and then the pin notes or an empty string
    /// are used.
    /// </summary>
    public string Notes => string.IsNullOrWhiteSpace(Wire?.Notes) ? (MetadataPin?.Notes ?? "") : Wire.Notes;
    public string Group => HarnessDocuments.FunctionGroup(Function);
    public string SearchText => $"{Pin} {Via} {Wire?.Id} {Function} {Notes} {Destination} {DestinationPin} {Wire?.Color}";
}
public sealed record HarnessMaterialRow(string Category, string Code, string Description, double? Quantity, string Unit, string References, bool Missing, string Detail)
{
    public string SearchText => $"{Category} {Code} {Description} {References} {Detail}";
}
