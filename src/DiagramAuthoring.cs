/*
 * Validates and applies diagram edits to a harness project: adding connector nodes and adding
 * wires between connector pins. AddConnection first runs ValidateConnection, which uses
 * OccupyingWire to refuse a pin already used at either end. It then creates the wire and writes
 * matching pin records on both connectors, with the gauge estimated by ApproximateAwg. Node names
 * and wire ids are compared case-insensitively through DiagramScene.Same.
 */
using ValmeLix.Models;

namespace ValmeLix;

/// <summary>
/// Form values for a new wire; the defaults are a 0.5 mm² section and 100 mm of extra length.
/// </summary>
public sealed class DiagramConnectionDraft
{
    public string FromId{get;set;}="";public int FromPin{get;set;}
    public string ToId {get;set;}="";public int ToPin{get;set;}
    public string Color{get;set;}="Bianco";public double SectionMm2{get;set;}=.5;public double ExtraLengthMm{get;set;}=100;
    public string Function{get;set;}="SEGNALE";public string Material{get;set;}="Rame stagnato";
    public string Notes{get;set;}="";
}

public static class DiagramAuthoring
{
    /// <summary>
    /// Picks the listed gauge whose standard AWG area, 0.012668·92^((36−n)/19.5) mm², is closest by
    /// ratio (absolute log) to the section. For 0.5 mm² this gives 20, since AWG 20 is about 0.518
    /// mm² and AWG 22 about 0.326 mm².
    /// </summary>
    public static string ApproximateAwg(double section)=>new[]{12,14,16,18,20,22,24,26}.OrderBy(awg=>Math.Abs(Math.Log(0.012668*Math.Pow(92,(36-awg)/19.5)/section))).First().ToString();
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a wire matches when either its from end or its to end
    /// is this node and pin.
    /// </summary>
    public static HarnessWire? OccupyingWire(HarnessProject project,HarnessNode node,int pin)=>project.Wires.FirstOrDefault(w=>DiagramScene.Same(w.FromConnector,node.Name)&&w.FromPin==pin||DiagramScene.Same(w.ToConnector,node.Name)&&w.ToPin==pin);
    public static string? ValidateConnection(HarnessProject project,string fromId,int fromPin,string toId,int toPin)
    {
        var from=project.Nodes.FirstOrDefault(n=>n.Id==fromId&&n.Kind==NodeKind.Connector);var to=project.Nodes.FirstOrDefault(n=>n.Id==toId&&n.Kind==NodeKind.Connector);
        if(from==null||to==null)return "Scegli due spine del progetto.";if(from==to)return "Collega due spine diverse.";
        if(fromPin<1||fromPin>from.PinCount||toPin<1||toPin>to.PinCount)return "Scegli un pin valido per entrambe le spine.";
        foreach(var(node,pin) in new[] {(from,fromPin),(to,toPin)}){var occupying=OccupyingWire(project,node,pin);if(occupying!=null)return $"{node.Name}/{pin} è già occupato dal filo {occupying.Id}. Scegli un pin libero.";}
        return null;
    }
    public static HarnessNode AddConnector(HarnessProject project,ComponentCatalogItem item)
    {
        if(item.Category!="Connector"||item.Pins<1||item.Pins>256)throw new InvalidOperationException("Scegli una spina con numero di vie definito (1–256).");
        var number=1;while(project.Nodes.Any(n=>DiagramScene.Same(n.Name,$"CON{number}")))number++;
        // Tries a grid four columns wide, spaced 300 across and 240 down from (180,180). It takes
        // the first cell that is at least 230 away horizontally or 190 away vertically from every
        // node; i=5 tries (480,420). If no cell fits, the last one tried is kept.
        double x=180,y=180;for(var i=0;i<10_000;i++){x=180+i%4*300;y=180+i/4*240;if(project.Nodes.All(n=>Math.Abs(n.X-x)>=230||Math.Abs(n.Y-y)>=190))break;}
        var (exitX,exitY)=ConnectorLibraryWindow.GetAnchorDefaults(item.Key);
        var node=new HarnessNode{Name=$"CON{number}",Kind=NodeKind.Connector,ConnectorPart=item.Part,ConnectorVisualKey=item.Key,PinCount=item.Pins,CableExitX=exitX,CableExitY=exitY,X=x,Y=y};
        project.Nodes.Add(node);
        // If the master id no longer names a connector, the first connector in the list becomes
        // the master.
        if(!project.Nodes.Any(n=>n.Id==project.MasterConnectorId&&n.Kind==NodeKind.Connector))project.MasterConnectorId=project.Nodes.First(n=>n.Kind==NodeKind.Connector).Id;
        return node;
    }
    public static HarnessWire AddConnection(HarnessProject project,DiagramConnectionDraft draft)
    {
        if(ValidateConnection(project,draft.FromId,draft.FromPin,draft.ToId,draft.ToPin)is{} error)throw new InvalidOperationException(error);
        if(!double.IsFinite(draft.SectionMm2)||draft.SectionMm2<=0||draft.SectionMm2>100||!double.IsFinite(draft.ExtraLengthMm)||draft.ExtraLengthMm<0||draft.ExtraLengthMm>1_000_000)throw new InvalidOperationException("Sezione o riserva del filo non valida.");
        var from=project.Nodes.Single(n=>n.Id==draft.FromId);var to=project.Nodes.Single(n=>n.Id==draft.ToId);
        var number=1;while(project.Wires.Any(w=>DiagramScene.Same(w.Id,$"W{number:000}")))number++;
        var wire=new HarnessWire{Id=$"W{number:000}",FromConnector=from.Name,FromPin=draft.FromPin,ToConnector=to.Name,ToPin=draft.ToPin,Color=draft.Color,SectionMm2=draft.SectionMm2,ExtraLengthMm=draft.ExtraLengthMm,Notes=draft.Notes};
        project.Wires.Add(wire);
        // Both ends get a pin record pointing at the opposite connector and pin; an existing
        // record for that pin is overwritten rather than duplicated.
        foreach(var(node,pin,destination,destPin) in new[]{(from,draft.FromPin,to,draft.ToPin),(to,draft.ToPin,from,draft.FromPin)})
        {
            var cp=node.Pins.FirstOrDefault(p=>p.Number==pin);if(cp==null){cp=new ConnectorPin{Number=pin};node.Pins.Add(cp);}
            cp.Destination=destination.Name;cp.DestinationPin=destPin;cp.Function=draft.Function;cp.Color=draft.Color;
            cp.Awg=ApproximateAwg(draft.SectionMm2);cp.Material=draft.Material;cp.Notes=draft.Notes;
        }
        return wire;
    }
}
