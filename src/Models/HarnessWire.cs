/*
 * Holds the stored data of one wire between two connector pins, including the route it takes over
 * the segments. HarnessRoute is the result HarnessRouting returns for such a route.
 */
namespace ValmeLix.Models;

public sealed class HarnessWire
{
    /// <summary>
    /// Unlike nodes and segments, a new wire gets no generated id.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>Node names, not ids.</summary>
    public string FromConnector { get; set; } = "";
    public int FromPin { get; set; }
    public string ToConnector { get; set; } = "";
    public int ToPin { get; set; }
    public string Color { get; set; } = "";
    public string Description { get; set; } = "";
    public string WireVoltageClass { get; set; } = "";
    public int WireGauge { get; set; }
    public double SectionMm2 { get; set; } = 0.5;
    /// <summary>The working allowance ("riserva") added to the route.</summary>
    public double ExtraLengthMm { get; set; }
    public double? SpliceDistanceMm { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// Only the exact value "Manuale" makes routing follow RouteSegmentIds. Any other value starts
    /// the automatic search.
    /// </summary>
    public string RouteMode { get; set; } = "Automatico";
    /// <summary>
    /// Segment ids are in travel order from FromConnector to ToConnector. PreserveSplit adds a new
    /// id to this list when a listed segment is split.
    /// </summary>
    public List<string> RouteSegmentIds { get; set; } = new();
}

public sealed class HarnessRoute
{
    public bool IsValid { get; set; }
    public double LengthMm { get; set; }
    public string Message { get; set; } = "";
    public List<string> SegmentIds { get; set; } = new();
}
