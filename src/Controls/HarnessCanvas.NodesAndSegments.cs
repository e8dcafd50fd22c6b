/*
 * Hit-tests nodes and segments at a screen point, splits a segment by inserting a junction,
 * cancels an in-progress node rotation, and merges a connector onto a nearby dangling junction.
 * These methods read and change the shared Project.Nodes and Project.Segments lists and the
 * rotation drag fields, converting between screen and world coordinates with ToScreen and ToWorld.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ValmeLix.Models;

namespace ValmeLix.Controls;

public sealed partial class HarnessCanvas : Control
{
    /// <summary>
    /// Puts back the rotation saved when the drag began, releases pointer capture and clears the
    /// drag state; with notify false it skips the events but still redraws.
    /// </summary>
    void CancelRotation(bool notify=true)
    {
        if(_rotateNode==null)return;
        var n=_rotateNode;n.RotationDeg=_rotationStartValue;_rotateNode=null;var ptr=_rotationPointer;_rotationPointer=null;ptr?.Capture(null);_dragEdited=false;
        if(notify){ProjectChanged?.Invoke();RotationChanged?.Invoke(n);}InvalidateVisual();
    }
    static void DrawLabel(DrawingContext ctx,string value,Point p,Color color,double size)
    {var ft=new FormattedText(value,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,new SolidColorBrush(color));ctx.DrawText(ft,p);}
    /// <summary>
    /// LastOrDefault makes the last node in the list win when several overlap, and splices are
    /// never hit. Non-graphic nodes use a 14 px circle. For graphic nodes the offset is rotated
    /// into the node's frame and tested against its half size plus 5 px: for an unrotated 40×20
    /// connector, a point 24 px to the right gives 24 &lt;= 25, so it hits.
    /// </summary>
    HarnessNode? HitNode(Point p)=>Project.Nodes.LastOrDefault(n=>{var c=NodeScreenPosition(n);if(n.Kind==NodeKind.Splice)return false;if(!IsGraphic(n))return Distance(c,p)<14;var(w,h)=ConnectorSize(n);var a=n.RotationDeg*Math.PI/180;var dx=p.X-c.X;var dy=p.Y-c.Y;var lx=dx*Math.Cos(a)+dy*Math.Sin(a);var ly=-dx*Math.Sin(a)+dy*Math.Cos(a);return Math.Abs(lx)<=w/2+5&&Math.Abs(ly)<=h/2+5;});
    /// <summary>
    /// Skips segments whose end nodes are missing and accepts points within 12 px of the drawn
    /// path.
    /// </summary>
    HarnessSegment? HitSegment(Point p)=>Project.Segments.LastOrDefault(s=>{var f=Project.Nodes.FirstOrDefault(n=>n.Id==s.FromId);var t=Project.Nodes.FirstOrDefault(n=>n.Id==s.ToId);return f is not null&&t is not null&&SegmentPath(s).Nearest(p).Distance<12;});
    (HarnessSegment? Segment,Point Point,double Fraction) NearestSegment(Point mouse)
    {HarnessSegment?best=null;Point bestPoint=default;double bestFraction=0;double bestGap=16;foreach(var segment in Project.Segments){var from=Project.Nodes.FirstOrDefault(n=>n.Id==segment.FromId);var to=Project.Nodes.FirstOrDefault(n=>n.Id==segment.ToId);if(from is null||to is null)continue;var(screenPoint,fraction,gap)=SegmentPath(segment).Nearest(mouse);if(gap<bestGap){bestGap=gap;best=segment;bestPoint=ToWorld(screenPoint);bestFraction=fraction;}}return(best,bestPoint,bestFraction);}
    /// <summary>
    /// Keeps the original segment as the front half and creates a back half that ends at the old
    /// ToId and takes over ToAttachment. Surface items are rescaled by arc length: with
    /// splitFraction 0.4, an item at 0.2 goes to the front at 0.5 and one at 0.7 goes to the back
    /// at 0.5. Length is split by fraction, so 100 mm at 0.3 gives 30 and 70, and the clamp keeps
    /// both halves above zero. The back sleeve print phase continues from where the front ends.
    /// </summary>
    HarnessNode SplitSegment(HarnessSegment segment,double fraction)
    {var path=SegmentPath(segment);var arc=new HarnessArc(path);var splitFraction=arc.DistanceAtFraction(fraction)/Math.Max(1e-9,arc.Length);var front=new List<HarnessSurfaceItem>();var back=new List<HarnessSurfaceItem>();foreach(var item in segment.SurfaceItems){var copy=item.Copy();if(item.Position<=splitFraction){copy.Position=Math.Clamp(item.Position/Math.Max(1e-9,splitFraction),0,1);front.Add(copy);}else{copy.Position=Math.Clamp((item.Position-splitFraction)/Math.Max(1e-9,1-splitFraction),0,1);back.Add(copy);}}var halves=path.Split(fraction);var worldPoint=ToWorld(path.At(fraction));var node=new HarnessNode{Kind=NodeKind.Junction,X=worldPoint.X,Y=worldPoint.Y,Name=$"J{Project.Nodes.Count(n=>n.Kind==NodeKind.Junction)+1}"};Project.Nodes.Add(node);double original=segment.LengthMm;var fromId=segment.FromId;var toId=segment.ToId;var backSegment=new HarnessSegment{FromId=node.Id,ToId=segment.ToId,ToAttachment=segment.ToAttachment?.Copy(),SleeveCatalogKey=segment.SleeveCatalogKey,SleeveManufacturer=segment.SleeveManufacturer,SurfaceItems=back,Sleeve=segment.Sleeve,SleeveDisplayDiameterMm=segment.SleeveDisplayDiameterMm,SleevePrintColor=segment.SleevePrintColor,SleevePrintRepeatCm=segment.SleevePrintRepeatCm,SleevePrintMultiplier=segment.SleevePrintMultiplier,SleevePrintPhaseMm=segment.SleevePrintPhaseMm,DiameterMm=segment.DiameterMm,SegmentType=segment.SegmentType,PathStyle=segment.PathStyle};segment.ToId=node.Id;segment.SurfaceItems=front;segment.ToAttachment=null;segment.LengthMm=Math.Clamp(Math.Round(original*fraction,1),original*0.001,original*0.999);backSegment.LengthMm=original-segment.LengthMm;double labelPosition=LengthLabelPosition(segment);if(Math.Abs(labelPosition-.5)>.0001){segment.LengthLabelPosition=labelPosition<=splitFraction?labelPosition/Math.Max(1e-9,splitFraction):.5;backSegment.LengthLabelPosition=labelPosition>splitFraction?(labelPosition-splitFraction)/Math.Max(1e-9,1-splitFraction):.5;}backSegment.SleevePrintPhaseMm=ValmeLix.Models.SleevePrinting.Phase(segment)+segment.LengthMm;if(segment.PathStyle!="Lineare"){ApplyPath(segment,halves.Head);ApplyPath(backSegment,halves.Tail);}else segment.CurvePoints.Clear();Project.Segments.Add(backSegment);HarnessRouting.PreserveSplit(Project,segment.Id,backSegment.Id,fromId,toId);return node;}
    /// <summary>
    /// Rounds to the nearest multiple of 10 (14 to 10, 16 to 20). Math.Round rounds midpoints to
    /// even, so 25 gives 20.
    /// </summary>
    private static double Snap(double value)=>Math.Round(value/10)*10;
    /// <summary>
    /// A free end is a junction with at most one segment within 30 screen px; the closest one wins,
    /// and except leaves one node out.
    /// </summary>
    HarnessNode? NearbyFreeEnd(Point screen,HarnessNode?except=null)=>Project.Nodes.Where(n=>n.Kind==NodeKind.Junction&&n!=except&&Project.Segments.Count(seg=>seg.FromId==n.Id||seg.ToId==n.Id)<=1).Select(n=>new{n,Gap=Distance(ToScreen(n.X,n.Y),screen)}).Where(x=>x.Gap<=30).OrderBy(x=>x.Gap).Select(x=>x.n).FirstOrDefault();
    /// <summary>
    /// Converts the node in place, so its Id and attached segments stay as they are.
    /// </summary>
    void ConvertFreeEndToConnector(HarnessNode node) {node.Name=FreeConnectorName();node.Kind=NodeKind.Connector;node.ConnectorPart="Modello da definire";node.PinCount=2;}
    /// <summary>
    /// Moves every segment end from the free end to the connector, then removes the free end and
    /// any segment that now starts and ends at the same node.
    /// </summary>
    bool AttachConnectorToFreeEnd(HarnessNode connector)
    {var end=NearbyFreeEnd(ToScreen(connector.X,connector.Y));if(end is null)return false;foreach(var segment in Project.Segments){if(segment.FromId==end.Id)segment.FromId=connector.Id;if(segment.ToId==end.Id)segment.ToId=connector.Id;}Project.Nodes.Remove(end);Project.Segments.RemoveAll(seg=>seg.FromId==seg.ToId);return true;}
}
