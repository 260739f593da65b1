namespace SpellStone.Sim.Core;

/// <summary>
/// A path as a chain of straight segments, addressed by distance along it.
/// </summary>
public sealed class Polyline
{
    private readonly Vec2[] points;
    /// <summary>Arc distance at the start of each point.</summary>
    private readonly float[] starts;

    public float Length { get; }

    public Polyline(Vec2[] points)
    {
        this.points = points;
        starts = new float[points.Length];
        for (int i = 1; i < points.Length; i++)
            starts[i] = starts[i - 1] + Vec2.Distance(points[i - 1], points[i]);
        Length = points.Length > 0 ? starts[^1] : 0f;
    }

    /// <summary>The point at a distance along the path; distances outside [0, Length] stop at the ends.</summary>
    public Vec2 Sample(float dist)
    {
        int i = Segment(dist, out float t);
        return i < 0 ? points.Length > 0 ? points[0] : Vec2.Zero : Vec2.Lerp(points[i], points[i + 1], t);
    }

    /// <summary>
    /// The point at a distance, shifted sideways by the lane offset (positive to the right of the direction of travel).
    /// </summary>
    public Vec2 SampleLane(float dist, float lane)
    {
        int i = Segment(dist, out float t);
        if (i < 0) return Sample(dist);
        var dir = (points[i + 1] - points[i]).Normalized();
        return Vec2.Lerp(points[i], points[i + 1], t) + new Vec2(-dir.Y, dir.X) * lane;
    }

    /// <summary>Arc distance of the point on the path nearest to p.</summary>
    public float Project(Vec2 p)
    {
        float best = 0f, bestD2 = float.MaxValue;
        for (int i = 0; i + 1 < points.Length; i++)
        {
            var a = points[i];
            var ab = points[i + 1] - a;
            float len2 = ab.LengthSquared;
            var ap = p - a;
            float t = len2 > 0f ? Math.Clamp((ap.X * ab.X + ap.Y * ab.Y) / len2, 0f, 1f) : 0f;
            float d2 = Vec2.DistanceSquared(p, a + ab * t);
            if (d2 < bestD2) { bestD2 = d2; best = starts[i] + t * (starts[i + 1] - starts[i]); }
        }
        return best;
    }

    /// <summary>Index of the segment holding dist and the fraction along it; -1 when there is no segment.</summary>
    private int Segment(float dist, out float t)
    {
        t = 0f;
        if (points.Length < 2) return -1;
        dist = Math.Clamp(dist, 0f, Length);
        int i = Array.BinarySearch(starts, dist);
        // BinarySearch gives the complement of the next larger start when dist falls between points.
        if (i < 0) i = ~i - 1;
        i = Math.Clamp(i, 0, points.Length - 2);
        float seg = starts[i + 1] - starts[i];
        t = seg > 0f ? (dist - starts[i]) / seg : 0f;
        return i;
    }
}
