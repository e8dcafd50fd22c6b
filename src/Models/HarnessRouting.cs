/*
 * Finds the chain of layout segments a wire follows between its two end nodes, and keeps manual
 * routes in order when a segment is split in two. Wire ends are looked up by name among the
 * electrical nodes. Every node id then passes through Canonical, so an accessory fitted on a node
 * counts as that node. A manual route is checked by walking its listed segments from the start. An
 * automatic route is accepted only when exactly one simple path exists. Every outcome carries a
 * Message, and only Valid sets IsValid and LengthMm.
 */
namespace ValmeLix.Models;

/// <summary>
/// The physical route of a wire over the layout segments, between the nodes its ends name.
/// </summary>
public static class HarnessRouting
{
    /// <summary>
    /// The queried name is trimmed, but node names are not. The comparison ignores case. Zero
    /// matches or several matches both give null, so a duplicated name never picks one node at
    /// random. A null name is treated as empty.
    /// </summary>
    static HarnessNode? Endpoint(HarnessProject project, string? name)
    {
        var matches = project.Nodes.Where(n => n.IsElectrical && n.Name.Equals((name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>An accessory attached to a node stands for that node.</summary>
    static string Canonical(HarnessProject project, string id)
    {
        var node = project.Nodes.FirstOrDefault(n => n.Id == id);
        // The id is returned unchanged when the node is unknown, is free, or is attached to an id
        // that no node has.
        return node != null && !string.IsNullOrEmpty(node.AttachedNodeId) && project.Nodes.Any(n => n.Id == node.AttachedNodeId) ? node.AttachedNodeId : id;
    }

    /// <summary>
    /// First throws when an id names no segment. Both callers pass only ids that were just found in
    /// project.Segments.
    /// </summary>
    static HarnessRoute Valid(HarnessProject project, List<string> ids, string message) => new()
    {
        IsValid = true, Message = message, SegmentIds = ids,
        LengthMm = ids.Sum(id => project.Segments.First(s => s.Id == id).LengthMm)
    };

    public static HarnessRoute Resolve(HarnessProject project, HarnessWire wire)
    {
        var from = Endpoint(project, wire.FromConnector); var to = Endpoint(project, wire.ToConnector);
        // A route built with new() keeps IsValid false and LengthMm 0, as do the other failure
        // results below.
        if (from == null || to == null) return new() { Message = "Percorso mancante: origine o destinazione non univoca/inesistente." };
        string start = Canonical(project, from.Id), end = Canonical(project, to.Id);
        // The comparison is exact and case-sensitive. Any other RouteMode value takes the
        // automatic search.
        if (wire.RouteMode == "Manuale")
        {
            if (wire.RouteSegmentIds.Count == 0) return new() { Message = "Percorso manuale mancante: aggiungi i tratti da DA ad A." };
            // Segments are undirected here. Each one must touch the current node at either end,
            // and current then moves to its other end. For example, starting at A, A–B moves to B,
            // and C–B then moves to C.
            var current = start;
            foreach (var id in wire.RouteSegmentIds)
            {
                var segment = project.Segments.FirstOrDefault(s => s.Id == id);
                if (segment == null) return new() { Message = $"Percorso manuale non valido: tratto {id} rimosso." };
                string a = Canonical(project, segment.FromId), b = Canonical(project, segment.ToId);
                if (a == current) current = b;
                else if (b == current) current = a;
                else return new() { Message = $"Percorso manuale non valido: {Describe(project, segment)} non prosegue il percorso." };
            }
            // The walk must stop exactly on the destination. ToList gives the route its own list,
            // so later edits to the wire's list do not change it.
            return current == end ? Valid(project, wire.RouteSegmentIds.ToList(), "Percorso manuale")
                : new() { Message = "Percorso manuale non valido: non arriva a " + to.Name + "." };
        }
        // Depth-first search over simple paths; it stops as soon as a second path is found.
        var paths = new List<List<string>>(); var path = new List<string>(); var visited = new HashSet<string> { start };
        void Walk(string node)
        {
            // Once two paths exist the route is already known to be ambiguous, so the remaining
            // branches are cut short.
            if (paths.Count > 1) return;
            // A copy of the path is stored because path keeps changing as the search backtracks.
            // The search also never continues past the destination.
            if (node == end) { paths.Add(path.ToList()); return; }
            foreach (var segment in project.Segments)
            {
                string a = Canonical(project, segment.FromId), b = Canonical(project, segment.ToId);
                var next = a == node ? b : b == node ? a : null;
                // A failed Add means the other end is already on the current path. This skips
                // cycles, including a segment whose two ends are the same node.
                if (next == null || !visited.Add(next)) continue;
                // Undoing the step afterwards lets other branches reuse this segment and node.
                path.Add(segment.Id); Walk(next); path.RemoveAt(path.Count - 1); visited.Remove(next);
            }
        }
        Walk(start);
        // When start and end are the same node, Walk records an empty path straight away. The
        // result is then a valid route with no segments and a length of 0.
        return paths.Count == 1 ? Valid(project, paths[0], "Percorso automatico univoco")
            : new() { Message = paths.Count == 0 ? "Percorso mancante: nessun tratto collega " + from.Name + " e " + to.Name + "." : "Percorso non univoco: scegli i tratti in modalità Manuale." };
    }

    public static string Describe(HarnessProject project, HarnessSegment segment)
    {
        // A missing node or an empty name is shown as "?".
        string Name(string id) => project.Nodes.FirstOrDefault(n => n.Id == id)?.Name is { Length: > 0 } name ? name : "?";
        // The length format drops trailing zeros: 120 prints as "120 mm" and 12.345 prints as
        // "12.35 mm".
        return $"{Name(segment.FromId)} → {Name(segment.ToId)} · {segment.LengthMm:0.##} mm";
    }

    /// <summary>
    /// After a segment from fromId to toId is split, the old id keeps the half from fromId and
    /// newId the half to toId: manual routes through it get both halves in travel order.
    /// </summary>
    public static void PreserveSplit(HarnessProject project, string segmentId, string newSegmentId, string fromId, string toId)
    {
        // Automatic routes are not stored per wire, so only manual routes that contain the old id
        // need the new half.
        foreach (var wire in project.Wires.Where(w => w.RouteMode == "Manuale" && w.RouteSegmentIds.Contains(segmentId)))
        {
            var from = Endpoint(project, wire.FromConnector);
            // current stays null when the wire's origin does not resolve. The new half is then
            // inserted after the old one.
            var current = from == null ? null : Canonical(project, from.Id);
            for (int i = 0; i < wire.RouteSegmentIds.Count; i++)
            {
                var id = wire.RouteSegmentIds[i];
                if (id == segmentId)
                {
                    // Entering from toId the new half comes first.
                    bool reverse = current == Canonical(project, toId);
                    // For example, with route [X, S] and current equal to toId, the new id N goes
                    // at i, giving [X, N, S]. The travel then ends at fromId.
                    wire.RouteSegmentIds.Insert(reverse ? i : i + 1, newSegmentId);
                    current = Canonical(project, reverse ? fromId : toId);
                    // This skips the half just inserted next to position i, so it is neither
                    // treated as the split segment nor walked again.
                    i++;
                    continue;
                }
                var segment = project.Segments.FirstOrDefault(s => s.Id == id);
                // A removed segment, or an unknown position, leaves current as it was.
                if (segment == null || current == null) continue;
                string a = Canonical(project, segment.FromId), b = Canonical(project, segment.ToId);
                // A segment that does not touch current also leaves it unchanged.
                current = a == current ? b : b == current ? a : current;
            }
        }
    }
}
