using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace ValmeLix.Controls;

/// <summary>
/// One cubic Bézier leg of a harness run, anchored at A and finishing at B.
/// </summary>
internal readonly record struct HarnessCurveSpan(Point A, Point C1, Point C2, Point B)
{
    public Point At(double t)
    {
        // Bernstein form of the cubic: t = 0 gives A, t = 1 gives B, and values in between stay on
        // the curve.
        var m = 1 - t;
        return new Point(
            m * m * m * A.X + 3 * m * m * t * C1.X + 3 * m * t * t * C2.X + t * t * t * B.X,
            m * m * m * A.Y + 3 * m * m * t * C1.Y + 3 * m * t * t * C2.Y + t * t * t * B.Y);
    }

    /// <summary>De Casteljau: split at local parameter t. The two halves together trace
    /// exactly the original curve.</summary>
    public (HarnessCurveSpan Head, HarnessCurveSpan Tail) Split(double t)
    {
        static Point Mix(Point a, Point b, double k) => a + (b - a) * k;

        var first = Mix(A, C1, t);
        var second = Mix(C1, C2, t);
        var third = Mix(C2, B, t);
        var mid1 = Mix(first, second, t);
        var mid2 = Mix(second, third, t);
        // mid is the point At(t); it ends the head and starts the tail, so the halves join without
        // a gap.
        var mid = Mix(mid1, mid2, t);

        return (new HarnessCurveSpan(A, first, mid1, mid),
                new HarnessCurveSpan(mid, mid2, third, B));
    }
}

/// <summary>
/// A harness run made of consecutive spans, addressed by a fraction (0..1) over the whole
/// run: each span takes an equal share of the fraction.
/// </summary>
internal sealed class HarnessPath
{
    public List<HarnessCurveSpan> Spans { get; }

    public HarnessPath(IEnumerable<HarnessCurveSpan> spans) => Spans = spans.ToList();

    public Point At(double fraction)
    {
        // Each span gets an equal share regardless of length. With 4 spans, 0.6 scales to 2.4,
        // meaning span 2 at local 0.4.
        var scaled = Math.Clamp(fraction, 0, 1) * Spans.Count;
        // A fraction of 1 scales to Count; the clamp keeps the index on the last span with local
        // 1, its end point.
        var index = Math.Min((int)scaled, Spans.Count - 1);
        return Spans[index].At(scaled - index);
    }

    public StreamGeometry Geometry()
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        // Needs at least one span: Spans[0] is read for the start point.
        context.BeginFigure(Spans[0].A, false);
        foreach (var span in Spans)
            context.CubicBezierTo(span.C1, span.C2, span.B);
        context.EndFigure(false);
        return geometry;
    }

    /// <summary>The point on the run closest to the mouse, its fraction and its distance.</summary>
    public (Point Point, double Fraction, double Distance) Nearest(Point mouse)
    {
        // Squared distances compare the same way as real ones; the square root is taken once, on
        // return.
        double Squared(Point p) => (p.X - mouse.X) * (p.X - mouse.X) + (p.Y - mouse.Y) * (p.Y - mouse.Y);

        var bestDistance = double.MaxValue;
        var bestT = 0.0;
        var bestIndex = 0;
        for (var index = 0; index < Spans.Count; index++)
        {
            var span = Spans[index];

            // Coarse sampling first, then a ternary search around the best sample.
            var t = 0.0;
            var distance = double.MaxValue;
            for (var step = 0; step <= 64; step++)
            {
                var probe = step / 64.0;
                var probeDistance = Squared(span.At(probe));
                if (probeDistance < distance)
                {
                    distance = probeDistance;
                    t = probe;
                }
            }

            // Refines within one sampling step either side of the best sample, kept inside 0..1.
            var low = Math.Max(0, t - 1.0 / 64);
            var high = Math.Min(1, t + 1.0 / 64);
            // Each round keeps two thirds of the window, so 20 rounds leave about 0.0003 of it.
            // This assumes distance has a single minimum inside the window.
            for (var round = 0; round < 20; round++)
            {
                var left = low + (high - low) / 3;
                var right = high - (high - low) / 3;
                if (Squared(span.At(left)) < Squared(span.At(right))) high = right;
                else low = left;
            }

            var refined = (low + high) / 2;
            // The refined point replaces the sample only if it is closer, so refinement never
            // makes the result worse.
            if (Squared(span.At(refined)) < distance)
            {
                t = refined;
                distance = Squared(span.At(refined));
            }

            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestT = t;
                bestIndex = index;
            }
        }

        // Converts back to a run fraction. Span 2 of 4 at t 0.5 gives (2 + 0.5) / 4 = 0.625.
        return (Spans[bestIndex].At(bestT), (bestIndex + bestT) / Spans.Count, Math.Sqrt(bestDistance));
    }

    /// <summary>Cuts the run at a fraction. On a boundary between spans the cut falls
    /// between them; otherwise the span under the cut is split in two.</summary>
    public (List<HarnessCurveSpan> Head, List<HarnessCurveSpan> Tail) Split(double fraction)
    {
        var scaled = Math.Clamp(fraction, 0, 1) * Spans.Count;
        var index = Math.Min((int)scaled, Spans.Count - 1);
        var local = scaled - index;

        // A cut within tolerance of a span boundary falls between spans instead of leaving a
        // near-zero-length piece. At the very start or end of the run there is no neighbour, so
        // the span is split instead.
        if (local < 1e-7 && index > 0)
            return (Spans.Take(index).ToList(), Spans.Skip(index).ToList());
        if (local > 0.9999999 && index < Spans.Count - 1)
            return (Spans.Take(index + 1).ToList(), Spans.Skip(index + 1).ToList());

        var (head, tail) = Spans[index].Split(local);
        return (Spans.Take(index).Append(head).ToList(),
                new[] { tail }.Concat(Spans.Skip(index + 1)).ToList());
    }
}
