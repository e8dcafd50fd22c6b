/*
 * Holds the stored state of one harness sheet, and the project document that contains every sheet.
 * The root HarnessProject carries its own sheet's nodes, segments, wires and print pages, and
 * keeps the remaining sheets in Harnesses. The header fields, from Name through
 * WorkingAllowanceMm, are the ones HarnessWorkbook copies between sheets. The small classes below
 * hold diagram positions, the saved layout viewport and the settings of each print page.
 */
namespace ValmeLix.Models;

/// <summary>
/// One harness sheet; the root of a project file also holds the other sheets in Harnesses.
/// </summary>
public sealed class HarnessProject
{
    public string Name { get; set; } = "Nuovo cablaggio";
    public string ProjectCode { get; set; } = "";
    public string Revision { get; set; } = "REV.00";
    public string Units { get; set; } = "mm";
    public string DrawingAuthor { get; set; } = "";
    public string ProjectNotes { get; set; } = "";
    public string LayoutLengthColor { get; set; } = "Nero";
    public HarnessBuildMode BuildMode { get; set; }
    /// <summary>
    /// This is a shared header field: a new sheet copies it from the current one, and SyncHeader
    /// copies it to every sheet.
    /// </summary>
    public double WorkingAllowanceMm { get; set; } = 100;
    public string HarnessId { get; set; } = "";
    public string HarnessName { get; set; } = "";
    /// <summary>
    /// Meaningful only on the root. HarnessWorkbook.Normalize resets it to the root's HarnessId
    /// when it names no sheet.
    /// </summary>
    public string ActiveHarnessId { get; set; } = "";
    /// <summary>
    /// HarnessWorkbook.MainConnector uses this id only when it names a node of kind Connector.
    /// Otherwise it falls back to the first connector in Nodes.
    /// </summary>
    public string? MasterConnectorId { get; set; }
    public List<HarnessNode> Nodes { get; set; } = new();
    public List<HarnessSegment> Segments { get; set; } = new();
    public List<HarnessWire> Wires { get; set; } = new();
    public List<HarnessPrintPage> PrintPages { get; set; } = new();
    public LayupSettings Layup { get; set; } = new();
    public HarnessViewport? LayoutViewport { get; set; }
    /// <summary>
    /// These diagram maps have no initializer. They stay null when nothing sets them, for instance
    /// when a project file leaves them out.
    /// </summary>
    public Dictionary<string, DiagramPoint>? DiagramConnectors { get; set; }
    public Dictionary<string, DiagramPoint>? DiagramSplices { get; set; }
    public Dictionary<string, List<DiagramPoint>>? DiagramRoutes { get; set; }
    public Dictionary<string, DiagramPoint>? DiagramLabels { get; set; }
    public bool DiagramShowAllPins { get; set; }
    /// <summary>The other harness sheets of the document; used on the root only.</summary>
    public List<HarnessProject> Harnesses { get; set; } = new();

    /// <summary>An empty project, shown before one is loaded.</summary>
    public static HarnessProject Empty() => new();
}

public sealed class DiagramPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Both constructors are public, so System.Text.Json builds instances through the parameterless
    /// one and then sets X and Y as properties.
    /// </summary>
    public DiagramPoint() { }
    public DiagramPoint(double x, double y) { X = x; Y = y; }
}

public sealed class HarnessViewport
{
    public double Zoom { get; set; } = 1;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
}

public sealed class HarnessPrintPage
{
    /// <summary>
    /// HarnessWorkbook.DefaultPrintPages creates pages of the kinds "Drawing", "Pinout",
    /// "Materials" and "Wiring".
    /// </summary>
    public string Kind { get; set; } = "Pinout";
    public string Title { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Holds node ids. The default pinout pages fill it with the main connector first and then the
    /// other connectors by name.
    /// </summary>
    public List<string> ConnectorIds { get; set; } = new();
    public string PaperFormat { get; set; } = "A4";
    public bool Portrait { get; set; } = true;
    public bool Centimeters { get; set; } = true;
    public bool OnlyUsedPins { get; set; } = true;
    public bool ShowConnectorImage { get; set; }
    public int FontSize { get; set; } = 9;
}
