using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>A triangle soup, three points a triangle, with a base-to-tip share (0..1) for each point.</summary>
public sealed class ShapeMesh
{
    public readonly List<Vec3> Points = new List<Vec3>();
    public readonly List<double> Shares = new List<double>();

    /// <summary>Adds a triangle wound so that (b−a)×(c−a) points toward `inside`.</summary>
    internal void Tri(Vec3 a, Vec3 b, Vec3 c, Vec3 inside, double sa, double sb, double sc)
    {
        bool flip = (b - a).Cross(c - a).Dot((a + b + c) / 3.0 - inside) > 0;
        Points.Add(a); Points.Add(flip ? c : b); Points.Add(flip ? b : c);
        Shares.Add(sa); Shares.Add(flip ? sc : sb); Shares.Add(flip ? sb : sc);
    }
}

/// <summary>Procedural meshes: tubes along a path and closed blobs (rocks, lumps).</summary>
public static class Shapes
{
    /// <summary>Catmull-Rom through the points, with `steps` pieces for each span.</summary>
    public static List<Vec3> Smooth(List<Vec3> p, int steps)
    {
        var result = new List<Vec3>();
        for (int i = 0; i < p.Count - 1; i++)
        {
            Vec3 a = p[Math.Max(i - 1, 0)], b = p[i], c = p[i + 1], d = p[Math.Min(i + 2, p.Count - 1)];
            for (int k = 0; k < steps; k++)
            {
                double t = (double)k / steps, t2 = t * t, t3 = t2 * t;
                result.Add((b * 2 + (c - a) * t + (a * 2 - b * 5 + c * 4 - d) * t2 + (b * 3 - a - c * 3 + d) * t3) * 0.5);
            }
        }
        result.Add(p[p.Count - 1]);
        return result;
    }

    /// <summary>The points from begin up to (not including) end.</summary>
    public static List<Vec3> Slice(List<Vec3> p, int begin, int end) => p.GetRange(begin, Math.Min(end, p.Count) - begin);

    /// <summary>
    /// Rings across the path, with radii spread evenly along it; ends with a radius are capped. The share
    /// runs from 0 to 1 over the last `share` of the length.
    /// </summary>
    public static ShapeMesh Tube(List<Vec3> path, double[] radii, int sides, double share)
    {
        var m = new ShapeMesh();
        int n = path.Count;
        var rings = new Vec3[n][];
        var shares = new double[n];
        Vec3 side = Vec3.ZERO;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / (n - 1), f = t * (radii.Length - 1);
            int r0 = Math.Min((int)f, radii.Length - 2);
            double radius = radii.Length == 1 ? radii[0] : radii[r0] + (radii[r0 + 1] - radii[r0]) * (f - r0);
            shares[i] = GD.clampf((t - (1 - share)) / share, 0, 1);
            Vec3 along = (path[Math.Min(i + 1, n - 1)] - path[Math.Max(i - 1, 0)]).Normalized();
            if (side.Length() == 0) side = Math.Abs(along.y) < 0.9 ? Vec3.UP.Cross(along) : new Vec3(1, 0, 0).Cross(along);
            side = (side - along * side.Dot(along)).Normalized();
            Vec3 up = along.Cross(side);
            rings[i] = new Vec3[sides];
            for (int k = 0; k < sides; k++)
            {
                double a = Math.PI * 2 * k / sides;
                rings[i][k] = path[i] + (side * Math.Cos(a) + up * Math.Sin(a)) * radius;
            }
        }
        for (int i = 0; i < n - 1; i++)
            for (int k = 0; k < sides; k++)
            {
                int k1 = (k + 1) % sides;
                Vec3 inside = (path[i] + path[i + 1]) * 0.5;
                m.Tri(rings[i][k], rings[i][k1], rings[i + 1][k1], inside, shares[i], shares[i], shares[i + 1]);
                m.Tri(rings[i][k], rings[i + 1][k1], rings[i + 1][k], inside, shares[i], shares[i + 1], shares[i + 1]);
            }
        foreach (int e in new[] { 0, n - 1 })
            if (rings[e][0].DistanceTo(path[e]) > 1e-4)
            {
                Vec3 inside = path[e] + (path[e == 0 ? 1 : n - 2] - path[e]) * 0.5;
                for (int k = 0; k < sides; k++)
                    m.Tri(path[e], rings[e][k], rings[e][(k + 1) % sides], inside, shares[e], shares[e], shares[e]);
            }
        return m;
    }

    /// <summary>A closed surface: each unit direction of a rings × segs sphere mapped to a point. The share is the height.</summary>
    public static ShapeMesh Blob(int rings, int segs, Func<Vec3, Vec3> surface)
    {
        var m = new ShapeMesh();
        var grid = new Vec3[rings + 1, segs];
        var share = new double[rings + 1];
        for (int i = 0; i <= rings; i++)
        {
            double phi = Math.PI * i / rings;
            share[i] = (Math.Cos(phi) + 1) * 0.5;
            for (int k = 0; k < segs; k++)
            {
                double a = Math.PI * 2 * k / segs;
                grid[i, k] = surface(new Vec3(Math.Sin(phi) * Math.Cos(a), Math.Cos(phi), Math.Sin(phi) * Math.Sin(a)));
            }
        }
        Vec3 inside = (grid[0, 0] + grid[rings, 0]) * 0.5;
        for (int i = 0; i < rings; i++)
            for (int k = 0; k < segs; k++)
            {
                int k1 = (k + 1) % segs;
                if (i > 0) m.Tri(grid[i, k], grid[i, k1], grid[i + 1, k1], inside, share[i], share[i], share[i + 1]);
                if (i < rings - 1) m.Tri(grid[i, k], grid[i + 1, k1], grid[i + 1, k], inside, share[i], share[i + 1], share[i + 1]);
            }
        return m;
    }

    /// <summary>An ellipsoid with these half-extents, rippled by `bump` at a phase.</summary>
    public static ShapeMesh Lump(Vec3 size, double bump, double phase, int rings, int segs) =>
        Blob(rings, segs, d => d * size * (1 + bump * Math.Sin(d.x * 5 + phase) * Math.Sin(d.z * 4 + d.y * 3 + phase * 0.7)));

    /// <summary>A faceted rock with these half-extents: a sphere with `cuts` random planes sliced off.</summary>
    public static ShapeMesh Chisel(GodotRng rng, Vec3 size, long cuts, int rings, int segs)
    {
        var planes = new List<(Vec3 n, double d)>();
        for (long i = 0; i < cuts; i++)
            planes.Add((new Vec3(rng.Rr(-1, 1), rng.Rr(-0.6, 1), rng.Rr(-1, 1)).Normalized(), rng.Rr(0.55, 0.85)));
        return Blob(rings, segs, dir =>
        {
            foreach (var (n, d) in planes)
            {
                double over = dir.Dot(n) - d;
                if (over > 0) dir = dir - n * over;
            }
            return dir * size;
        });
    }
}
