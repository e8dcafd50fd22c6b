/*
 * Builds the wiring diagram layout for a project and checks hand edits to wire routes. Build keeps
 * wires whose ends resolve to two distinct electrical nodes with in-range pins. It then places the
 * master, the other connectors and the splices, pushes overlapping boxes apart, gives each wire a
 * port on both boxes, creates the traces and hands the scene to DiagramRouter. Save writes
 * positions and routes back to the project, and the static helpers are the geometry checks used on
 * edited paths.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using System.Linq;
using ValmeLix.Models;

namespace ValmeLix;
public sealed class DiagramScene
{
    public const double Grid = 12, Pitch = 24;
    public List<DiagramBox> Boxes { get; } = new();
    public List<DiagramTrace> Traces { get; } = new();
    /// <summary>
    /// Counts wires Build skipped because an end is missing, both ends are the same node, or a
    /// connector pin is out of range.
    /// </summary>
    public int Invalid { get; private set; }
    public int Unrouted => Traces.Count(t => t.Points.Count < 2);
    public double Width { get; private set; }
    public double Height { get; private set; }
    public static double Snap(double v) => Math.Round(v / Grid) * Grid;
    public static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static DiagramScene Build(HarnessProject project, bool? allPins = null, IReadOnlyDictionary<string, Point>? positions = null, bool resetRoutes = false)
    {
        var scene = new DiagramScene();
        var nodes = project.Nodes.Where(n => n.IsElectrical).ToList();
        var master = nodes.FirstOrDefault(n => n.Id == project.MasterConnectorId) ?? nodes.FirstOrDefault(n => n.Kind == NodeKind.Connector);
        if (master == null) { scene.Width = 1500; scene.Height = 900; return scene; }
        var valid = new List<(HarnessWire, HarnessNode, HarnessNode)>();
        foreach (var w in project.Wires)
        {
            var from = nodes.FirstOrDefault(n => Same(n.Name, w.FromConnector));
            var to = nodes.FirstOrDefault(n => Same(n.Name, w.ToConnector));
            if (from == null || to == null || from == to || !PinOK(from, w.FromPin) || !PinOK(to, w.ToPin)) scene.Invalid++;
            else valid.Add((w, from, to));
        }
        // Next free Y in each of two connector columns, so non-master connectors alternate between
        // x=1056 and x=1848 and stack downwards.
        var side = new double[] { 120, 120 };
        int connectorCount = 0;
        foreach (var node in new[] { master }.Concat(nodes.Where(n => n != master && n.Kind != NodeKind.Splice)))
        {
            bool isMaster = node == master;
            var pins = PinsFor(node);
            var column = connectorCount % 2;
            var p = isMaster ? new Point(3 * Pitch, 5 * Pitch) : new Point(column == 0 ? 44 * Pitch : 77 * Pitch, side[column]);
            // Positions passed in take precedence over those stored in the project. Either way the
            // point is clamped to at least one pitch from the left and four from the top, then
            // snapped to the 12-unit grid.
            if (positions != null && positions.TryGetValue(node.Id, out var saved)) p = saved;
            else if (project.DiagramConnectors?.GetValueOrDefault(node.Id) is { } stored) p = new Point(stored.X, stored.Y);
            p = new Point(Snap(Math.Max(Pitch, p.X)), Snap(Math.Max(4 * Pitch, p.Y)));
            // Height grows one pitch per shown pin, so 3 pins give 84+2·24 = 132.
            var box = new DiagramBox { Node = node, Master = isMaster, Pins = pins, Bounds = new(p, new Size(252, 84 + (pins.Count - 1) * Pitch)) };
            scene.Boxes.Add(box);
            if (!isMaster)
            {
                side[column] += box.Bounds.Height + 4 * Pitch;
                connectorCount++;
            }
        }
        int spliceCount = 0;
        foreach (var node in nodes.Where(n => n.Kind == NodeKind.Splice))
        {
            var pins = PinsFor(node);
            var p = new Point(29 * Pitch, 10 * Pitch + spliceCount++ * 9 * Pitch);
            if (positions != null && positions.TryGetValue(node.Id, out var saved)) p = saved;
            else if (project.DiagramSplices?.GetValueOrDefault(node.Id) is { } stored) p = new Point(stored.X - Pitch, stored.Y - Pitch);
            p = new Point(Snap(Math.Max(Pitch, p.X)), Snap(Math.Max(4 * Pitch, p.Y)));
            scene.Boxes.Add(new DiagramBox { Node = node, Pins = pins, Bounds = new(p, new Size(2 * Pitch, 2 * Pitch + (pins.Count - 1) * Pitch)) });
        }
        var placed = new List<Rect>();
        foreach (var box in scene.Boxes)
        {
            var origin = box.Bounds.Position;
            // A spot is free when the box, grown by one pitch on each side, meets no box already
            // placed. Boxes are checked in list order, so earlier boxes keep their spots.
            bool CanPlace(Point p)
            {
                var rect = new Rect(p, box.Bounds.Size).Inflate(Pitch);
                return p.X >= Pitch && p.Y >= 4 * Pitch && placed.All(r => !rect.Intersects(r));
            }
            if (!CanPlace(origin))
            {
                bool done = false;
                // Searches square rings one pitch apart, up to 100 pitches out, trying the points
                // of each ring nearest first. If nothing fits, the box stays where it was.
                for (int distance = 1; distance <= 100 && !done; distance++)
                {
                    var candidates = new List<Point>();
                    for (int delta = -distance; delta <= distance; delta++)
                    {
                        candidates.Add(origin + new Vector(delta * Pitch, -distance * Pitch));
                        candidates.Add(origin + new Vector(delta * Pitch, distance * Pitch));
                        candidates.Add(origin + new Vector(-distance * Pitch, delta * Pitch));
                        candidates.Add(origin + new Vector(distance * Pitch, delta * Pitch));
                    }
                    foreach (var candidate in candidates.OrderBy(p => Math.Pow(p.X - origin.X, 2) + Math.Pow(p.Y - origin.Y, 2)))
                    {
                        if (CanPlace(candidate)) { box.Bounds = new(candidate, box.Bounds.Size); done = true; break; }
                    }
                }
            }
            placed.Add(box.Bounds);
        }
        var byNode = scene.Boxes.ToDictionary(b => b.Node.Id);
        foreach (var box in scene.Boxes)
        {
            int junction = 0;
            foreach (var (w, from, to) in valid.Where(t => t.Item2 == box.Node || t.Item3 == box.Node))
            {
                // A connector port sits on the row of its pin number; a splice gives each wire the
                // next row in turn.
                int pin = from == box.Node ? w.FromPin : w.ToPin, row = box.Node.Kind == NodeKind.Connector ? box.Pins.IndexOf(pin) : junction++;
                var other = byNode[(from == box.Node ? to : from).Id];
                // Master ports sit on the right and other connector ports on the left. A splice
                // port faces the side where the other box's centre lies, or the right when the
                // centres are level.
                bool left = (box.Junction ? other.Bounds.Center.X >= box.Bounds.Center.X : box.Master) == false;
                box.Ports[w.Id] = new(left ? box.Bounds.Left : box.Bounds.Right, box.RowY(row));
            }
        }
        foreach (var (w, from, to) in valid)
        {
            var src = byNode[from.Id]; var dst = byNode[to.Id];
            scene.Traces.Add(new() { Wire = w, From = src, To = dst, Start = src.Ports[w.Id], End = dst.Ports[w.Id] });
        }
        // The canvas is at least 1500×900 and leaves 15 pitches beyond the furthest box.
        scene.Width = Math.Max(1500, scene.Boxes.Max(b => b.Bounds.Right) + 15 * Pitch);
        scene.Height = Math.Max(900, scene.Boxes.Max(b => b.Bounds.Bottom) + 15 * Pitch);
        bool PinOK(HarnessNode n, int pin) => n.Kind != NodeKind.Connector || (pin >= 1 && pin <= n.PinCount);
        List<int> PinsFor(HarnessNode node)
        {
            var linked = valid.Where(w => w.Item2 == node || w.Item3 == node);
            if (node.Kind != NodeKind.Connector) return Enumerable.Repeat(0, Math.Max(1, linked.Count())).ToList();
            var used = linked.Select(w => w.Item2 == node ? w.Item1.FromPin : w.Item1.ToPin).Distinct().Order().ToList();
            // A connector lists only its used pins, unless all pins are asked for (the argument,
            // else the project setting) or no pin is used. In those cases it lists pins 1 to
            // PinCount, with at least one.
            if (!(allPins ?? project.DiagramShowAllPins) && used.Count != 0) return used;
            return Enumerable.Range(1, Math.Max(1, node.PinCount)).ToList();
        }
        new DiagramRouter(scene).Route(project, resetRoutes);
        return scene;
    }
    public bool CanPlace(DiagramBox box, Point position) => position.X >= Pitch && position.Y >= 4 * Pitch && Boxes.Where(b => b != box).All(b => !new Rect(position, box.Bounds.Size).Inflate(Pitch).Intersects(b.Bounds));
    public void Save(HarnessProject project)
    {
        project.DiagramConnectors = Boxes.Where(b => !b.Junction).ToDictionary(b => b.Node.Id, b => new DiagramPoint(b.Bounds.X, b.Bounds.Y));
        // Splices are saved one pitch inside the corner, which Build subtracts when reading them
        // back; routes with fewer than two points are not stored.
        project.DiagramSplices = Boxes.Where(b => b.Junction).ToDictionary(b => b.Node.Id, b => new DiagramPoint(b.Bounds.X + Pitch, b.Bounds.Y + Pitch));
        project.DiagramRoutes = Traces.Where(t => t.Points.Count > 1).ToDictionary(t => t.Wire.Id, t => t.Points.Select(p => new DiagramPoint(p.X, p.Y)).ToList());
    }
    public bool ValidEdit(DiagramTrace wire, List<Point> points)
    {
        if (points.Count < 2 || points[0] != wire.Start || points[^1] != wire.End || !Orthogonal(points)) return false;
        for (int i = 1; i < points.Count; i++)
        {
            var a = points[i - 1]; var b = points[i];
            // Each segment must stay out of every box interior and must not run along any segment
            // of another trace.
            if (Boxes.Any(box => CrossesBox(a, b, box.Bounds))) return false;
            foreach (var other in Traces.Where(t => t != wire))
                for (int j = 1; j < other.Points.Count; j++) if (Overlap(a, b, other.Points[j - 1], other.Points[j])) return false;
            // Own segments are compared only up to two back, because the segment just before
            // shares a point with this one.
            for (int j = 1; j < i - 1; j++) if (Overlap(a, b, points[j - 1], points[j])) return false;
        }
        return true;
    }
    public static bool Orthogonal(IReadOnlyList<Point> points) => points.Zip(points.Skip(1)).All(pair => Math.Abs(pair.First.X - pair.Second.X) < .01 || Math.Abs(pair.First.Y - pair.Second.Y) < .01);
    public static bool Overlap(Point a, Point b, Point c, Point d)
    {
        // A segment counts as horizontal when its Y values differ by less than 0.01. Only two
        // horizontals or two verticals on the same line can overlap, and only by more than 0.01,
        // so segments that meet end to end do not count.
        bool ah = Math.Abs(a.Y - b.Y) < .01, ch = Math.Abs(c.Y - d.Y) < .01;
        if (ah != ch) return false;
        if (ah) return Math.Abs(a.Y - c.Y) < .01 && Math.Min(Math.Max(a.X, b.X), Math.Max(c.X, d.X)) - Math.Max(Math.Min(a.X, b.X), Math.Min(c.X, d.X)) > .01;
        return Math.Abs(a.X - c.X) < .01 && Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) - Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)) > .01;
    }
    public static bool CrossesBox(Point a, Point b, Rect r)
    {
        // Shrinking the box by 0.1 lets a segment run along or touch an edge without counting as a
        // crossing.
        r = r.Deflate(.1);
        return Math.Abs(a.Y - b.Y) < .01 ? a.Y > r.Top && a.Y < r.Bottom && Math.Max(a.X, b.X) > r.Left && Math.Min(a.X, b.X) < r.Right : a.X > r.Left && a.X < r.Right && Math.Max(a.Y, b.Y) > r.Top && Math.Min(a.Y, b.Y) < r.Bottom;
    }
    public static List<Point> Simplify(IEnumerable<Point> input)
    {
        var output = new List<Point>();
        foreach (var p in input)
        {
            // Drops repeated points and the middle point of any three in a row sharing an X or a
            // Y, using exact equality: (0,0),(10,0),(20,0) becomes (0,0),(20,0).
            if (output.Count > 0 && output[^1] == p) continue;
            if (output.Count >= 2 && ((output[^2].X == output[^1].X && p.X == output[^1].X) || (output[^2].Y == output[^1].Y && p.Y == output[^1].Y))) output.RemoveAt(output.Count - 1);
            output.Add(p);
        }
        return output;
    }
}
