/*
 * Approximates a path as a polyline of chord-length samples, so callers can find points,
 * directions and sub-paths by distance travelled rather than by the path's own parameter. The
 * constructor builds the cumulative-distance table once, and every other member reads it and
 * interpolates linearly between neighbouring samples.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace ValmeLix.Controls;

// Arc-length sampling for one harness path. The visual geometry stays owned
// by HarnessPath; this class holds only the derived samples.
internal sealed class HarnessArc
{
    /// <summary>
    /// Distances never decrease with index, which the binary search in At relies on.
    /// </summary>
    private readonly List<(double Distance, double T, Point Point)> _samples = new();

    public HarnessArc(HarnessPath path)
    {
        var previousPoint = path.At(0);
        double total = 0;
        _samples.Add((0, 0, previousPoint));
        // 96 evenly spaced parameter steps per span; summing chords slightly underestimates curved
        // spans.
        int count = path.Spans.Count * 96;
        for (int i = 1; i <= count; i++)
        {
            double t = i / (double)count;
            var point = path.At(t);
            double dx = point.X - previousPoint.X, dy = point.Y - previousPoint.Y;
            total += Math.Sqrt(dx * dx + dy * dy);
            _samples.Add((total, t, point));
            previousPoint = point;
        }
    }
    // Total length of the path in canvas units.
    public double Length => _samples[^1].Distance;

    public Point At(double distance)
    {
        distance = Math.Clamp(distance, 0, Length);
        int low = 0, high = _samples.Count - 1;
        // Narrows to the adjacent pair bracketing distance: for distances 0, 2, 5 and distance 3,
        // low ends at 1 and high at 2.
        while (high - low > 1)
        {
            int mid = (low + high) / 2;
            if (_samples[mid].Distance < distance) low = mid; else high = mid;
        }
        var a = _samples[low]; var b = _samples[high];
        // The floor avoids dividing by zero where two samples coincide.
        double local = (distance - a.Distance) / Math.Max(1e-9, b.Distance - a.Distance);
        return a.Point + (b.Point - a.Point) * local;
    }

    public Vector Tangent(double distance)
    {
        // Central difference over two canvas units; because At clamps, it becomes one-sided at the
        // ends.
        var vector = At(distance + 1) - At(distance - 1);
        var result = new Vector(vector.X, vector.Y);
        return result.Length < 1e-6 ? new Vector(1, 0) : result / result.Length;
    }

    // Converts a progress fraction over the samples to arc distance.
    public double DistanceAtFraction(double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        double value = fraction * (_samples.Count - 1);
        // At fraction 1 the index stays at Count-2 with a local weight of 1, yielding the last
        // distance.
        int index = Math.Min((int)value, _samples.Count - 2);
        return _samples[index].Distance + (_samples[index + 1].Distance - _samples[index].Distance) * (value - index);
    }

    public StreamGeometry Slice(double from, double to)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(At(from), false);
        // Only samples strictly inside the range are added, so the endpoints from At are not
        // duplicated.
        foreach (var sample in _samples)
            if (sample.Distance > from && sample.Distance < to) ctx.LineTo(sample.Point);
        ctx.LineTo(At(to));
        ctx.EndFigure(false);
        return geometry;
    }
}
