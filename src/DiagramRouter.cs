/*
 * Routes each diagram trace as an orthogonal polyline on the scene grid, where each grid edge
 * belongs to at most one trace. The constructor blocks grid points inside inflated boxes. Route
 * first reserves a short stub beside every pin, then keeps each trace's saved route or searches a
 * new one with Find, an A* over cell and heading. Traces go in scene order, so earlier ones claim
 * edges first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValmeLix;

/// <summary>Deterministic occupied-segment router. Every horizontal and vertical cell edge is owner locked.</summary>
internal sealed class DiagramRouter
{
 private readonly DiagramScene _scene;
 private readonly int _width,_height;
 /// <summary>
 /// One flag per grid point, set when the point lies inside a box inflated by 6 units; Find never
 /// enters these cells.
 /// </summary>
 private readonly bool[] _blocked;
 /// <summary>
 /// Two slots per cell: c*2 is the edge to the right neighbour and c*2+1 the edge to the cell
 /// below; 0 means free, otherwise the trace index plus one.
 /// </summary>
 private readonly int[] _edges;
 private readonly int[] _dx={1,0,-1,0},_dy={0,1,0,-1};
 private readonly Dictionary<string,(Avalonia.Point From,Avalonia.Point To)> _leads=new();
 public DiagramRouter(DiagramScene scene){_scene=scene;_width=(int)(scene.Width/DiagramScene.Grid)+1;_height=(int)(scene.Height/DiagramScene.Grid)+1;_blocked=new bool[_width*_height];_edges=new int[_width*_height*2];
  foreach(var box in scene.Boxes){var inf=box.Bounds.Inflate(6);for(int y=Math.Max(0,(int)(inf.Top/DiagramScene.Grid));y<=Math.Min(_height-1,(int)(inf.Bottom/DiagramScene.Grid)+1);y++)for(int x=Math.Max(0,(int)(inf.Left/DiagramScene.Grid));x<=Math.Min(_width-1,(int)(inf.Right/DiagramScene.Grid)+1);x++)if(inf.Contains(new Avalonia.Point(x*DiagramScene.Grid,y*DiagramScene.Grid)))_blocked[y*_width+x]=true;}}
 private Avalonia.Point Lead(Avalonia.Point pin,DiagramBox box)=>new(pin.X+(pin.X>box.Bounds.Center.X?24:-24),pin.Y);private int Cell(Avalonia.Point p)=>(int)Math.Round(p.Y/DiagramScene.Grid)*_width+(int)Math.Round(p.X/DiagramScene.Grid);private Avalonia.Point ToPoint(int c)=>new(c%_width*DiagramScene.Grid,c/_width*DiagramScene.Grid);
 /// <summary>
 /// With width 10, cells 23 and 24 share slot 46, while cells 23 and 33 share slot 47.
 /// </summary>
 private int Edge(int a,int b)=>Math.Min(a,b)*2+(Math.Abs(a-b)==1?0:1);
 private bool GridPath(IReadOnlyList<Avalonia.Point> points)=>points.All(p=>p.X>=0&&p.Y>=0&&p.X<_width*DiagramScene.Grid&&p.Y<_height*DiagramScene.Grid&&Math.Abs(p.X/DiagramScene.Grid-Math.Round(p.X/DiagramScene.Grid))<.001&&Math.Abs(p.Y/DiagramScene.Grid-Math.Round(p.Y/DiagramScene.Grid))<.001);
 private bool Reserve(IReadOnlyList<Avalonia.Point> points,int owner,bool apply)
 {
  if(!GridPath(points)||!DiagramScene.Orthogonal(points))return false;
  // Walks each segment cell by cell, stepping ±1 horizontally or ±width vertically, and skips
  // zero-length segments. With apply false it only checks, so callers can test a whole route
  // before writing any of it.
  for(int a=1;a<points.Count;a++){int from=Cell(points[a-1]),to=Cell(points[a]);int step=points[a-1].Y==points[a].Y?Math.Sign(to-from):Math.Sign(to-from)*_width;if(step==0)continue;for(int c=from;c!=to;c+=step){int edge=Edge(c,c+step);if(_edges[edge]!=0&&_edges[edge]!=owner)return false;if(apply)_edges[edge]=owner;}}
  return true;
 }
 public void Route(Models.HarnessProject project,bool reset)
 {
  for(int i=0;i<_scene.Traces.Count;i++){var t=_scene.Traces[i];var from=Lead(t.Start,t.From);var to=Lead(t.End,t.To);_leads[t.Wire.Id]=(from,to);Reserve(new[]{t.Start,from},i+1,true);Reserve(new[]{t.End,to},i+1,true);}
  for(int i=0;i<_scene.Traces.Count;i++)
  {
   var trace=_scene.Traces[i];int owner=i+1;var saved=reset?null:project.DiagramRoutes?.GetValueOrDefault(trace.Wire.Id)?.Select(p=>new Avalonia.Point(p.X,p.Y)).ToList();
   // A saved route survives only if it still ends on the current pins, lies on the grid, is
   // orthogonal, uses no edge owned by another trace and crosses no box.
   if(saved?.Count>=2&&saved[0]==trace.Start&&saved[^1]==trace.End&&GridPath(saved)&&DiagramScene.Orthogonal(saved)&&Reserve(saved,owner,false)&&!saved.Zip(saved.Skip(1)).Any(pair=>_scene.Boxes.Any(box=>DiagramScene.CrossesBox(pair.First,pair.Second,box.Bounds))))trace.Points=DiagramScene.Simplify(saved);
   else{var lead=_leads[trace.Wire.Id];var points=Find(lead.From,lead.To,owner);if(points!=null)trace.Points=DiagramScene.Simplify(new[]{trace.Start}.Concat(points).Append(trace.End));}
   // A route that cannot be reserved whole is dropped, leaving the trace empty.
   if(trace.Points.Count>1&&Reserve(trace.Points,owner,false))Reserve(trace.Points,owner,true);else trace.Points.Clear();
  }
 }
 private List<Avalonia.Point>? Find(Avalonia.Point from,Avalonia.Point to,int owner)
 {
  int start=Cell(from),end=Cell(to);int H(int c)=>Math.Abs(c%_width-end%_width)+Math.Abs(c/_width-end/_width);
  // States are cell*4+heading so turns can be priced; the start is seeded in all four headings at
  // cost zero.
  int states=_blocked.Length*4;if(_blocked[start]||_blocked[end])return null;var dist=new int[states];Array.Fill(dist,int.MaxValue);var prev=new int[states];Array.Fill(prev,-1);var pq=new PriorityQueue<(int State,int Cost),int>();for(int d=0;d<4;d++){dist[start*4+d]=0;pq.Enqueue((start*4+d,0),H(start));}
  // Moves keep 2 cells from the left, right and bottom borders and 6 from the top. A step costs 1,
  // plus 5 for a turn and 5 when the entered cell already touches a reserved edge running across
  // the move. Stale queue entries are skipped.
  int found=-1;while(pq.TryDequeue(out var item,out _)){int state=item.State,cell=state/4,dir=state%4;if(item.Cost!=dist[state])continue;if(cell==end){found=state;break;}int x=cell%_width,y=cell/_width;for(int n=0;n<4;n++){int nx=x+_dx[n],ny=y+_dy[n];if(nx<2||ny<6||nx>=_width-2||ny>=_height-2)continue;int next=ny*_width+nx;int edge=Edge(cell,next);int edgeOwner=_edges[edge];if(_blocked[next]||(edgeOwner!=0&&edgeOwner!=owner))continue;int parallel=0;if(n%2==0){if((_edges[next*2+1]!=0)||(ny>0&&_edges[(next-_width)*2+1]!=0))parallel=5;}else if((_edges[next*2]!=0)||(nx>0&&_edges[(next-1)*2]!=0))parallel=5;int nextState=next*4+n;int cost=item.Cost+1+(n==dir?0:5)+parallel;if(cost<dist[nextState]){dist[nextState]=cost;prev[nextState]=state;pq.Enqueue((nextState,cost),cost+H(next));}}} 
  // Following prev from the goal back to a seeded start and reversing yields one point per cell;
  // the caller simplifies it.
  if(found<0)return null;var result=new List<Avalonia.Point>();int at=found;while(at>=0){result.Add(ToPoint(at/4));at=prev[at];}result.Reverse();return result;
 }
}
