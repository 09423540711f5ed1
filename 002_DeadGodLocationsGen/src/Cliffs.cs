/*
 * Finds the grid edges where terrain height drops by at least MIN_DROP, links them into chains and
 * smooths each chain into a polyline. Each chain point records position, high and low heights, and
 * the outward direction. Prepare allocates CliffCells before calling Chains, because Cover writes
 * into that array while chains are built. Edges near tunnels, falls, floor spots, the altar or
 * deck cells are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen;

public static class Cliffs
{
    public const double MIN_DROP = 3.5;
    /// <summary>
    /// The grid has N by N cells spaced STEP world units apart, with cell index cz*N+cx.
    /// </summary>
    private const int N = 281;
    private const double STEP = 2.0;
    private static readonly (int, int)[] Offs = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>
    /// K1 and K2 are the edge's two corners in half-cell units. H and Low are the heights of the
    /// two sides, Out points from the high cell to the low one, and Idx and O are the indices of
    /// those two cells.
    /// </summary>
    private sealed class Seg
    { public (int, int) K1, K2; public double H, Low; public V2 Out; public int Idx, O; }

    public static void Prepare(LocationData data)
    {
        data.CliffCells = new byte[N * N];
        data.CliffChains = Chains(data);
    }

    // Smoothed chains along grid edges where the height drops by at least MIN_DROP.
    private static List<List<double[]>> Chains(LocationData data)
    {
        // With liquid, the low side is raised to 1.5 below the liquid level. With level 10, a
        // neighbor at height 2 counts as 8.5, so a cell at 11 has a drop of 2.5 and is skipped.
        // Without liquid, no raise happens.
        double wet = data.Liquid != "none" ? data.LiquidLevel - 1.5 : -1e9;
        var exclude = new List<(V2 A, V2 B, double R)>();
        var pointExcl = new List<(V2 P, double R)>();
        foreach (var t in data.Tunnels) exclude.Add((t.A, t.B, t.Half + 2.5));
        foreach (var f in data.Falls) pointExcl.Add((new V2(f.Top.x, f.Top.z), f.Width * 0.5 + 2.0));
        foreach (var fs in data.FloorSpots) pointExcl.Add((new V2(fs.x, fs.z), 8));
        pointExcl.Add((data.Altar, 14));

        var segs = new List<Seg>();
        var at = new Dictionary<(int, int), List<int>>();
        var heights = data.Heights;
        // Border cells are skipped, so each of the four neighbor indices stays inside the grid.
        for (int cz = 1; cz < N - 1; cz++)
            for (int cx = 1; cx < N - 1; cx++)
            {
                int i = (cz * N + cx);
                double h = heights[i];
                foreach (var (dx, dz) in Offs)
                {
                    int oi = ((cz + dz) * N + (cx + dx));
                    double low = GD.maxf(heights[oi], wet);
                    // A drop is measured only from the higher cell, so each edge is recorded at
                    // most once.
                    if (h - low < MIN_DROP) continue;
                    if (data.Deck[i] == 1 || data.Deck[oi] == 1) continue;
                    var mid = new V2((cx + dx * 0.5) * STEP, (cz + dz * 0.5) * STEP);
                    bool excl = false;
                    foreach (var e in exclude)
                        if (Geometry2D.ClosestPointToSegment(mid, e.A, e.B).DistanceTo(mid) < e.R) excl = true;
                    foreach (var e in pointExcl)
                        if (mid.DistanceTo(e.P) < e.R) { excl = true; break; }
                    if (excl) continue;
                    // For cx=5, cz=7 and dx=1, the edge center key is (11,14) and its corners are
                    // (11,13) and (11,15). Multiplied by STEP/2, these give world x=11, halfway
                    // between the cell centers 10 and 12.
                    var k1 = (2 * cx + dx, 2 * cz + dz);
                    var play = dx != 0 ? (0, 1) : (1, 0);
                    var k2 = (k1.Item1 - play.Item1, k1.Item2 - play.Item2);
                    var k3 = (k1.Item1 + play.Item1, k1.Item2 + play.Item2);
                    int id = segs.Count;
                    segs.Add(new Seg { K1 = k2, K2 = k3, H = h, Low = low, Out = new V2(dx, dz), Idx = i, O = oi });
                    foreach (var k in new[] { k2, k3 })
                    {
                        // Maps each corner to the segments that touch it, which is how neighbors
                        // are found while chaining.
                        if (!at.TryGetValue(k, out var l)) at[k] = l = new List<int>();
                        l.Add(id);
                    }
                }
            }

        var used = new byte[segs.Count];
        var chains = new List<List<double[]>>();
        var noJunc = new List<int>();
        for (int seed = 0; seed < segs.Count; seed++)
        {
            if (used[seed] == 1) continue;
            used[seed] = 1;
            var run = new List<int> { seed };
            // Grows the run from the seed's two corners. Direction 0 appends and direction 1
            // prepends, so the run stays ordered along the cliff.
            for (int dir = 0; dir < 2; dir++)
            {
                int cur = seed;
                (int, int) end = dir == 0 ? segs[seed].K2 : segs[seed].K1;
                while (true)
                {
                    var cand = at.TryGetValue(end, out var c) ? c : noJunc;
                    int best = -1;
                    // At a shared corner, the unused segment with the smallest height mismatch is
                    // taken, but only when that mismatch is below 3. Otherwise the run ends there.
                    double bc = 3;
                    foreach (var n in cand)
                    {
                        if (n == cur || used[n] == 1) continue;
                        double cost = Math.Abs(segs[n].H - segs[cur].H) + 0.5 * Math.Abs(segs[n].Low - segs[cur].Low);
                        if (cost < bc) { bc = cost; best = n; }
                    }
                    if (best < 0) break;
                    used[best] = 1;
                    if (dir == 0) run.Add(best); else run.Insert(0, best);
                    cur = best;
                    // Walking continues from the chosen segment's far corner.
                    end = segs[best].K1 == end ? segs[best].K2 : segs[best].K1;
                }
            }
            var pts = new List<double[]>();
            // A lone segment becomes its two corner points, because a single midpoint could not
            // form a line.
            if (run.Count == 1)
            {
                var g = segs[run[0]];
                Cover(data, g.Idx, g.O);
                foreach (var k in new[] { g.K1, g.K2 })
                {
                    var w = new V2(k.Item1, k.Item2) * STEP * 0.5;
                    pts.Add(new[] { w.x, w.y, g.H, g.Low, g.Out.x, g.Out.y });
                }
                run.Clear();
            }
            foreach (int idx in run)
            {
                var g = segs[idx];
                Cover(data, g.Idx, g.O);
                var mid = (new V2(g.K1.Item1, g.K1.Item2) + new V2(g.K2.Item1, g.K2.Item2)) * 0.5 * STEP * 0.5;
                pts.Add(new[] { mid.x, mid.y, g.H, g.Low, g.Out.x, g.Out.y });
            }
            // Two passes of Smooth double the point count each time once there are at least three
            // points. A run of two midpoints stays unchanged, so every chain has at least two
            // points before the end extension.
            var smooth = Smooth(Smooth(pts));
            for (int end = 0; end < 2; end++)
            {
                var edge = end == 0 ? smooth[0] : smooth[smooth.Count - 1];
                var adj = end == 0 ? smooth[1] : smooth[smooth.Count - 2];
                // Each end is pushed 2.4 units outward along the chain, and its heights and
                // direction are copied.
                var d = new V2(edge[0] - adj[0], edge[1] - adj[1]).Normalized() * 2.4;
                var e = (double[])edge.Clone();
                e[0] = edge[0] + d.x; e[1] = edge[1] + d.y;
                if (end == 0) smooth.Insert(0, e); else smooth.Add(e);
            }
            chains.Add(smooth);
        }
        return chains;
    }

    private static void Cover(LocationData data, int a, int b)
    {
        int lo = Math.Min(a, b);
        // Flags the lower-indexed cell of the pair: bit 1 for a horizontal neighbor, whose indices
        // differ by 1, and bit 2 for a vertical one, whose indices differ by N.
        data.CliffCells[lo] |= (byte)(Math.Abs(a - b) == 1 ? 1 : 2);
    }

    /// <summary>
    /// Keeps both endpoints and replaces each span with its quarter and three-quarter points,
    /// applied to every field, so n points become 2n.
    /// </summary>
    private static List<double[]> Smooth(List<double[]> chain)
    {
        if (chain.Count < 3) return chain;
        var o = new List<double[]>(chain.Count * 2) { chain[0] };
        for (int i = 0; i < chain.Count - 1; i++)
        {
            var a = chain[i]; var b = chain[i + 1];
            var p = new double[a.Length]; var q = new double[a.Length];
            for (int k = 0; k < a.Length; k++) { p[k] = lerpf(a[k], b[k], 0.25); q[k] = lerpf(a[k], b[k], 0.75); }
            o.Add(p); o.Add(q);
        }
        o.Add(chain[chain.Count - 1]);
        return o;
    }
}
