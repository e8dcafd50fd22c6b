/*
 * Layout objects for the wiring diagram: one box per node, holding its pin rows and a port point
 * per wire, and one trace per wire between two boxes.
 */
using Avalonia;
using ValmeLix.Models;

namespace ValmeLix;

public sealed class DiagramBox
{
    public required HarnessNode Node {get;init;}
    public Rect Bounds{get;set;}
    public bool Master{get;init;}
    public bool Junction=>Node.Kind==NodeKind.Splice;
    /// <summary>
    /// Connector rows start 60 below the top and splice rows one pitch below; a connector at Y=120
    /// puts row 2 at 120+60+48 = 228.
    /// </summary>
    public double RowY(int index)=>Bounds.Y+(Junction?DiagramScene.Pitch:60)+index*DiagramScene.Pitch;
    public Point PinPoint(int index)=>new(Master?Bounds.Right:Bounds.Left,RowY(index));
    public List<int> Pins{get;init;}=[];
    public Dictionary<string,Point> Ports{get;}=new();
}

public sealed class DiagramTrace
{
    public required HarnessWire Wire{get;init;}
    public required DiagramBox From{get;init;}
    public required DiagramBox To{get;init;}
    public required Point Start{get;init;}
    public required Point End{get;init;}
    public List<Point> Points{get;set;}=[];
}
