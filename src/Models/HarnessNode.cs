/*
 * Holds the data for one node of the harness drawing and for each pin of a connector, stored
 * through System.Text.Json. The drawing fields cover placement, rotation, flips, label offsets and
 * the cable exit. Accessory fields let one node sit on another. IsElectrical is computed from Kind
 * and is not written to the file.
 */
using System.Text.Json.Serialization;

namespace ValmeLix.Models;

public sealed class HarnessNode
{
    /// <summary>
    /// A new node gets a fresh GUID written as 32 hex digits with no dashes. Segments and
    /// AttachedNodeId refer to a node by this id, while wires and pin destinations refer to it by
    /// Name.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public NodeKind Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int PinCount { get; set; }
    public List<ConnectorPin> Pins { get; set; } = new();
    public string ConnectorPart { get; set; } = "";
    public string ConnectorVisualKey { get; set; } = "";
    public string PartCategory { get; set; } = "";
    public double ConnectorScale { get; set; } = 1;
    /// <summary>Cable exit as a fraction of the connector box, from -0.5 to 0.5.</summary>
    public double CableExitX { get; set; }
    public double CableExitY { get; set; }
    public double RotationDeg { get; set; }
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public bool FrontVisible { get; set; } = true;
    public double LabelOffsetX { get; set; }
    public double LabelOffsetY { get; set; }
    /// <summary>The node an accessory is fitted on; empty when free.</summary>
    public string AttachedNodeId { get; set; } = "";
    public double AccessoryOffsetX { get; set; }
    public double AccessoryOffsetY { get; set; }
    public string ElectricalDescription { get; set; } = "";
    public string HardwareSpec { get; set; } = "";
    /// <summary>
    /// Only connectors, terminals and splices count as electrical. HarnessRouting looks for wire
    /// ends only among these kinds, so a wire naming an accessory finds no endpoint.
    /// </summary>
    [JsonIgnore] public bool IsElectrical => Kind is NodeKind.Connector or NodeKind.Terminal or NodeKind.Splice;
}

public sealed class ConnectorPin
{
    public int Number { get; set; }
    /// <summary>
    /// A new pin starts with a fixed placeholder function text instead of an empty string.
    /// </summary>
    public string Function { get; set; } = "NON ASSEGNATO";
    public string Color { get; set; } = "";
    public string Awg { get; set; } = "";
    public string Material { get; set; } = "";
    /// <summary>Name of the node the pin goes to.</summary>
    public string Destination { get; set; } = "";
    public int DestinationPin { get; set; }
    public string Notes { get; set; } = "";
    public double? SpliceDistanceMm { get; set; }
}
