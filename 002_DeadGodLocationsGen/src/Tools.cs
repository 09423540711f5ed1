using System;
using System.Collections.Generic;

namespace DeadGodLocations.Gen;

/// <summary>Line helpers, the site fix-up and the check of a generated world, with the walk rule
/// that Tiers lays its ramps, bridges and paths by.</summary>
public static class Tools
{
    const int N = LocationData.N;
    /// <summary>The highest rise (m) between two neighbouring 2 m nodes that can be walked; cliffs are 3.5.</summary>
    internal const double MAX_STEP = 2.0;

    public sealed class CheckResult
    {
        public readonly List<string> Reasons = new List<string>();
        public bool Ok => Reasons.Count == 0;
    }

    /// <summary>Chaikin corner cutting (1/4, 3/4), repeated; the first and last points stay.</summary>
    public static V2[] SmoothLine(V2[] pts, int iterations)
    {
        for (int k = 0; k < iterations && pts.Length > 2; k++)
        {
            var o = new List<V2> { pts[0] };
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                if (i > 0) o.Add(pts[i].Lerp(pts[i + 1], 0.25));
                if (i + 2 < pts.Length) o.Add(pts[i].Lerp(pts[i + 1], 0.75));
            }
            o.Add(pts[pts.Length - 1]);
            pts = o.ToArray();
        }
        return pts;
    }

    /// <summary>The line resampled at even arc lengths as near to step as fits; both ends kept.</summary>
    public static List<V2> Samples(IReadOnlyList<V2> curve, double step)
    {
        if (curve.Count < 2) return new List<V2>(curve);
        double total = 0;
        for (int i = 0; i + 1 < curve.Count; i++) total += curve[i].DistanceTo(curve[i + 1]);
        int n = Math.Max(1, (int)Math.Round(total / step)), seg = 0;
        double at = 0;
        var o = new List<V2> { curve[0] };
        for (int k = 1; k < n; k++)
        {
            double s = total * k / n;
            while (seg < curve.Count - 2 && at + curve[seg].DistanceTo(curve[seg + 1]) < s) at += curve[seg].DistanceTo(curve[seg++ + 1]);
            double len = curve[seg].DistanceTo(curve[seg + 1]);
            o.Add(curve[seg].Lerp(curve[seg + 1], len > 0 ? GD.clampf((s - at) / len, 0, 1) : 0));
        }
        o.Add(curve[curve.Count - 1]);
        return o;
    }

    /// <summary>Moves each site to the nearest point within r that is flat over its pad, dry, off
    /// the decks and reached on foot from the spawn; a site with none stays.</summary>
    public static void SnapSites(LocationData data, double r)
    {
        var reach = Reach(data, data.Spawn);
        foreach (var site in data.Sites)
        {
            V2 best = site.Pos;
            double bestD = double.MaxValue, pad = Math.Min(site.Radius, 8.0);
            for (double dz = -r; dz <= r; dz += 2)
                for (double dx = -r; dx <= r; dx += 2)
                {
                    double dd = dx * dx + dz * dz;
                    var p = site.Pos + new V2(dx, dz);
                    if (dd > r * r || dd >= bestD || !Fits(data, reach, p, pad)) continue;
                    best = p; bestD = dd;
                }
            site.Pos = best;
        }
    }

    static bool Fits(LocationData d, bool[] reach, V2 p, double pad)
    {
        if (p.x < pad || p.y < pad || p.x > 560 - pad || p.y > 560 - pad) return false;
        int i = LocationData.IndexOf(p.x, p.y);
        double h = d.HeightAt(p.x, p.y);
        if (!reach[i] || d.Deck[i] == 1 || (d.Liquid != "none" && h < d.LiquidLevel + 0.5)) return false;
        for (int k = 0; k < 8; k++)
        {
            var q = p + V2.FromAngle(k * GD.TAU / 8) * pad;
            if (Math.Abs(d.HeightAt(q.x, q.y) - h) > 1.2 || d.Deck[LocationData.IndexOf(q.x, q.y)] == 1) return false;
        }
        return true;
    }

    /// <summary>Reasons the world can't be played: the altar not reached on foot from the spawn,
    /// the altar nearer the spawn than minDist, a site not reached.</summary>
    public static CheckResult Check(LocationData data, double minDist)
    {
        var r = new CheckResult();
        var reach = Reach(data, data.Spawn);
        if (!OnGrid(data.Spawn) || !OnGrid(data.Altar) || !reach[LocationData.IndexOf(data.Altar.x, data.Altar.y)])
            r.Reasons.Add("до алтаря не дойти от спавна");
        double dist = data.Spawn.DistanceTo(data.Altar);
        if (dist < minDist) r.Reasons.Add($"алтарь слишком близко к спавну: {dist:0} м < {minDist:0} м");
        foreach (var s in data.Sites)
            if (!reach[LocationData.IndexOf(s.Pos.x, s.Pos.y)]) r.Reasons.Add("не дойти до места: " + s.Kind);
        return r;
    }

    static bool OnGrid(V2 p) => p.x >= 0 && p.y >= 0 && p.x <= LocationData.SIZE_M && p.y <= LocationData.SIZE_M;

    /// <summary>The height of a node's lower (0) or upper (1) floor: the ground, and a deck more
    /// than 3 m above it; a deck nearer the ground stands for it. NaN where there is none.</summary>
    static float Layer(LocationData d, int i, int l)
    {
        float g = d.Heights[i], k = d.Deck[i] == 1 && d.DeckH.Length == d.Deck.Length ? d.DeckH[i] : float.NaN;
        if (!(k > g)) return l == 0 ? g : float.NaN;
        if (k <= g + 3) return l == 0 ? k : float.NaN;
        return l == 0 ? g : k;
    }

    /// <summary>The height walked on at a node from above: its upper floor.</summary>
    internal static float Ground(LocationData d, int i) => float.IsNaN(Layer(d, i, 1)) ? Layer(d, i, 0) : Layer(d, i, 1);

    /// <summary>A height can be stood on unless it is in the void, under lava or under the clouds.</summary>
    static bool Stands(LocationData d, double e)
        => !(d.VoidBelow && e < -8) && !(d.Liquid == "lava" && e < d.LiquidLevel + 0.1) && !(d.Liquid == "clouds" && e < d.LiquidLevel);

    internal static bool Dry(LocationData d, int i) => Stands(d, Ground(d, i));

    /// <summary>The walk rule between neighbouring nodes, on their upper floors.</summary>
    internal static bool Step(LocationData d, int i, int j)
        => Dry(d, i) && Dry(d, j) && Math.Abs(Ground(d, i) - Ground(d, j)) <= MAX_STEP;

    /// <summary>The nodes reached on foot from a point, by four-neighbour steps on either floor
    /// (under a bridge, or on it).</summary>
    internal static bool[] Reach(LocationData d, V2 from)
    {
        var seen = new bool[2 * N * N];
        int s = LocationData.IndexOf(from.x, from.y), top = float.IsNaN(Layer(d, s, 1)) ? 0 : 1;
        var queue = new Queue<int>();
        if (Dry(d, s)) { queue.Enqueue(top * N * N + s); seen[top * N * N + s] = true; }
        while (queue.Count > 0)
        {
            int q = queue.Dequeue(), i = q % (N * N), x = i % N, z = i / N;
            float h = Layer(d, i, q / (N * N));
            for (int k = 0; k < 8; k++)
            {
                int nx = x + (k % 4 == 0 ? 1 : k % 4 == 1 ? -1 : 0), nz = z + (k % 4 == 2 ? 1 : k % 4 == 3 ? -1 : 0), j = nz * N + nx;
                if (nx < 0 || nz < 0 || nx >= N || nz >= N) continue;
                int r = k / 4 * N * N + j;
                float hj = Layer(d, j, k / 4);
                if (seen[r] || float.IsNaN(hj) || !Stands(d, hj) || Math.Abs(hj - h) > MAX_STEP) continue;
                seen[r] = true; queue.Enqueue(r);
            }
        }
        var reach = new bool[N * N];
        for (int i = 0; i < N * N; i++) reach[i] = seen[i] || seen[N * N + i];
        return reach;
    }
}
