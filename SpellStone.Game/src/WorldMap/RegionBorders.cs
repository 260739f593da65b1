/*
 * Draws dashed border lines between groups of labelled points on a map. Build samples a grid every
 * Cell units and gives each area a smooth distance field built from its points. Each grid node
 * takes the label of its smallest field. Where labels differ across a cell edge, a crossing point
 * is placed, and cells with crossings yield segments in a marching-squares style. Chain links the
 * segments into paths by their quantised endpoints. Each long enough path is smoothed twice by
 * Chaikin and drawn as a Line2D tiled with the dash texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SpellStone.Game.WorldMap;

/// <summary>Dashed external-border lines around every region group (parchment cartography).</summary>
public static class RegionBorders
{
    private const float Cell = 24f, Blob = 140f;

    public static Node2D Build(Vector2 size, IReadOnlyList<(Vector2 At, int Label)> points, int areaCount)
    {
        // The extra node lets the grid reach past the far edge; for example, size.X of 100 gives
        // Ceiling(100/24) = 5, plus 1, so 6 columns spanning 0 to 120.
        int nx = (int)MathF.Ceiling(size.X / Cell) + 1, ny = (int)MathF.Ceiling(size.Y / Cell) + 1;
        var dist = new float[nx, ny, areaCount];
        var label = new int[nx, ny];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var p = new Vector2(i * Cell, j * Cell);
                var w = new double[areaCount];
                // Every label must lie in 0..areaCount-1, or this indexing throws.
                foreach (var (at, l) in points) w[l] += Math.Exp(-p.DistanceTo(at) / Blob);
                int best = 0;
                for (int k = 0; k < areaCount; k++)
                {
                    // -Blob·log(Σ exp(-d/Blob)) is a soft minimum: a single point gives exactly
                    // its distance, and more points pull the value below the nearest one. The
                    // 1e-300 floor keeps log finite for areas with no points or with underflowed
                    // weights.
                    dist[i, j, k] = (float)(-Blob * Math.Log(Math.Max(w[k], 1e-300)));
                    if (dist[i, j, k] < dist[i, j, best]) best = k;
                }
                label[i, j] = best;
            }

        // per cell: crossing of the two regions' fields on each cell edge
        Vector2? Crossing(int x0, int y0, int x1, int y1)
        {
            int a = label[x0, y0], b = label[x1, y1];
            if (a == b) return null;
            float dA = dist[x0, y0, a] - dist[x0, y0, b];
            float dB = dist[x1, y1, a] - dist[x1, y1, b];
            // This finds the zero of the field difference along the edge. dA ≤ 0 because a is the
            // label at the first node. For example, dA = -6 and dB = 2 give w = 0.75.
            float w = Math.Clamp(dA / (dA - dB), 0f, 1f);
            return new Vector2(x0, y0).Lerp(new Vector2(x1, y1), w) * Cell;
        }

        var segments = new List<(Vector2 A, Vector2 B)>();
        for (int i = 0; i < nx - 1; i++)
            for (int j = 0; j < ny - 1; j++)
            {
                // cell corners: (i,j) (i+1,j) (i+1,j+1) (i,j+1)
                var edges = new[] { Crossing(i, j, i + 1, j), Crossing(i + 1, j, i + 1, j + 1),
                                    Crossing(i, j + 1, i + 1, j + 1), Crossing(i, j, i, j + 1) }.OfType<Vector2>().ToList();
                // Two crossings make one segment. Three or four are joined through the cell
                // centre.
                if (edges.Count == 2) segments.Add((edges[0], edges[1]));
                else if (edges.Count > 2) // ambiguous saddle: cross at the centre
                {
                    var c = new Vector2(i + .5f, j + .5f) * Cell;
                    foreach (var e in edges) segments.Add((e, c));
                }
            }

        var root = new Node2D { Name = "Borders" };
        var dashes = DashTexture();
        foreach (var path in Chain(segments))
        {
            // Fragments with fewer than 4 points are not drawn.
            if (path.Count < 4) continue;
            // Each pass keeps both endpoints and replaces every span with two points, at its
            // quarter and three-quarter marks.
            var pts = Chaikin(Chaikin(path));
            root.AddChild(new Line2D
            {
                Points = pts, Width = 9f, DefaultColor = new Color(0.2f, 0.10f, 0.06f, 0.75f),
                Texture = dashes, TextureMode = Line2D.LineTextureMode.Tile, TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled,
                JointMode = Line2D.LineJointMode.Round, Antialiased = true,
            });
        }
        return root;
    }

    /// <summary>Quantised-point segment graph -> ordered paths (open paths run map edge to edge).</summary>
    private static List<List<Vector2>> Chain(List<(Vector2 A, Vector2 B)> segments)
    {
        var links = new Dictionary<(int, int), List<int>>();
        foreach (var (s, i) in segments.Select((s, i) => (s, i)))
            foreach (var p in new[] { s.A, s.B })
                (links.TryGetValue(Q(p), out var l) ? l : links[Q(p)] = new List<int>()).Add(i);

        var used = new bool[segments.Count];

        List<Vector2> Walk(int first, Vector2 from)
        {
            var path = new List<Vector2> { from };
            int seg = first; var at = from;
            while (seg >= 0 && !used[seg])
            {
                used[seg] = true;
                var (s, e) = segments[seg];
                // Steps to whichever end of the segment is not the current point.
                at = Q(s) == Q(at) ? e : s;
                path.Add(at);
                var next = links[Q(at)];
                // The walk continues only through points joined to exactly two segments. It stops
                // at ends and junctions, and a loop stops when it reaches its already used first
                // segment.
                seg = next.Count == 2 ? next.First(x => x != seg) : -1;
            }
            return path;
        }

        var paths = new List<List<Vector2>>();
        // Open paths are started from ends and junctions first. Segments still unused afterwards
        // can only form closed loops.
        foreach (var (p, ends) in links.Where(kv => kv.Value.Count != 2))
            foreach (var i in ends)
                if (!used[i]) paths.Add(Walk(i, Q(segments[i].A) == p ? segments[i].A : segments[i].B));
        for (int i = 0; i < segments.Count; i++)
            if (!used[i]) paths.Add(Walk(i, segments[i].A));
        return paths;
    }

    /// <summary>
    /// Rounding to quarter units lets float endpoints computed separately for shared edges and
    /// centres match as one key.
    /// </summary>
    internal static (int, int) Q(Vector2 p) => ((int)MathF.Round(p.X * 4f), (int)MathF.Round(p.Y * 4f));

    private static Vector2[] Chaikin(IReadOnlyList<Vector2> pts)
    {
        var o = new List<Vector2> { pts[0] };
        for (int i = 0; i < pts.Count - 1; i++)
        { o.Add(pts[i].Lerp(pts[i + 1], .25f)); o.Add(pts[i].Lerp(pts[i + 1], .75f)); }
        o.Add(pts[^1]);
        return o.ToArray();
    }

    private static Texture2D DashTexture()
    {
        var img = Image.CreateEmpty(64, 16, false, Image.Format.Rgba8);
        for (int x = 0; x < 64; x++)
            for (int y = 0; y < 16; y++)
            {
                // Clamping cx gives a capsule along x = 8..26 with radius 8. Alpha fades over 2.5
                // pixels, and the remaining width forms the gap between dashes.
                float cx = Math.Clamp(x + .5f, 8f, 26f);
                float d = new Vector2(x + .5f - cx, y + .5f - 8f).Length();
                float a = x < 34 ? Math.Clamp((8f - d) / 2.5f, 0f, 1f) : 0f;
                img.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        return ImageTexture.CreateFromImage(img);
    }
}
