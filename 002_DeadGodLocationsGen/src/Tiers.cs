using System;
using System.Collections.Generic;
using System.Linq;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen;

/// <summary>
/// The terrain generator. The world is a set of cells (Voronoi sites on a jittered lattice around
/// the middle), each a terrace at one of the option's tier heights; terraces of one isle meet in
/// cliffs and are joined by carved ramps, isles by bridges. Then come the spawn, the altar, the
/// sites, tunnels and caves, paths, falls, giants and the ground colours.
/// </summary>
public static class Tiers
{
    const int N = LocationData.N;
    const double RAMP_SLOPE = 0.6, RAMP_HALF = 3.0, BANK = 4.0;
    static readonly V2 Middle = new V2(280, 280);

    sealed class Cell
    {
        public V2 Pos;
        public int Tier, Group;
        public bool Sunk, Wall, Pit, Taken;
        public bool Used => !Sunk && !Wall && !Pit;
    }

    public static LocationData Build(int seed, int biome, string title, TierOptions o)
    {
        var rng = new GodotRng(seed);
        var d = new LocationData
        {
            RunSeed = seed, Biome = biome, Title = title, God = o.S("god", ""), Liquid = o.S("liquid", "water"),
            LiquidLevel = o.F("liquid_level", 0), VoidBelow = o.B("void", false), PlantDensity = o.F("density", 1),
        };
        d.RockColor = o.C("rock", d.RockColor); d.GroundColor = o.C("ground", d.GroundColor); d.FarColor = o.C("far_color", d.FarColor);
        var tiers = (double[])o["heights"];
        int T = tiers.Length, count = o.I("cells", 24);
        double sp = o.F("spacing", 48), jitter = o.F("jitter", 0.8), hills = o.F("hills", 0), roll = o.F("roll", 0);
        string layout = o.S("layout", o.B("radial", false) ? "radial" : "");
        var hn = new GodotNoise(seed, 0.012f, 3);
        var rn = new GodotNoise(seed + 1, 0.05f, 2);
        var wn = new GodotNoise(seed + 2, 0.02f, 2);

        // Cells: the lattice points nearest the middle (square for the canyon maze, else hexagonal).
        bool square = layout == "canyon";
        double turn = square ? 0 : rng.RandfRange(0, TAU);
        var lattice = new List<(double key, V2 p)>();
        for (int r = -8; r <= 8; r++)
            for (int c = -8; c <= 8; c++)
            {
                var q = square ? new V2(c * sp, r * sp) : new V2((c + (r & 1) * 0.5) * sp, r * sp * 0.866);
                q = q.Rotated(turn) + new V2(rng.RandfRange(-0.5, 0.5), rng.RandfRange(-0.5, 0.5)) * (sp * 0.6 * jitter);
                lattice.Add((q.Length() + rng.Randf() * sp * 0.3, Middle + q));
            }
        var cells = lattice.OrderBy(t => t.key).Take(count).Select(t => new Cell { Pos = t.p }).ToList();
        double reach = cells.Max(c => c.Pos.DistanceTo(Middle)) + sp * 0.6, pit = o.F("pit", 0);

        // Tiers by layout: bowl rises outward, axis along a heading, crater to a rim, radial to a
        // spurred peak, canyon a random maze of gullies, plateaus and mesas; else noise.
        V2 axis = V2.FromAngle(rng.RandfRange(0, TAU));
        double a0 = rng.RandfRange(0, TAU), power = o.F("peak_power", 1);
        int horns = o.I("horns", 0);
        foreach (var c in cells)
        {
            V2 v = c.Pos - Middle;
            double r = v.Length() / reach, n = wn.Get(c.Pos.x * 3, c.Pos.y * 3), ang = Math.Atan2(v.y, v.x);
            double t = layout switch
            {
                "bowl" => r + 0.25 * n,
                "axis" => 0.5 + 0.5 * v.Dot(axis) / reach + 0.2 * n,
                "crater" => 1 - Math.Abs(r - 0.45) * 1.8 + 0.2 * n,
                "radial" => Math.Pow(1 - r, power) + 0.35 * Math.Pow(Math.Max(0, Math.Cos(horns * (ang - a0))), 3) * (1 - r) + 0.1 * n,
                "canyon" => rng.Randf() < 0.3 ? 0.1 : rng.Randf() < 0.8 ? 0.5 : 0.9,
                _ => 0.5 + n + rng.RandfRange(-0.3, 0.3),
            };
            c.Tier = (int)clampf(Math.Floor(t * T), 0, T - 1);
            c.Wall = o.B("steep_top", false) && c.Tier == T - 1;
            c.Pit = pit > 0 && c.Pos.DistanceTo(Middle) < pit + 8;
        }
        for (int k = 0, sunk = o.I("sunk", 0); k < sunk && k < count / 3;)
        {
            var c = cells[(int)rng.Bounded((uint)count)];
            if (!c.Sunk && !c.Pit) { c.Sunk = true; k++; }
        }
        bool isles = o.B("isles", false);
        if (isles)
        {
            var centres = new List<V2> { cells[(int)rng.Bounded((uint)count)].Pos };
            while (centres.Count < Math.Max(2, count / 5))
                centres.Add(cells.OrderByDescending(c => centres.Min(q => q.DistanceTo(c.Pos))).First().Pos);
            foreach (var c in cells) c.Group = Enumerable.Range(0, centres.Count).OrderBy(k => centres[k].DistanceTo(c.Pos)).First();
        }

        // Heights: the terrace of the nearest cell (warped), relief on top; sunk cells and gaps
        // between isles (on solid ground only within the cells' reach), the void edge and the
        // central pit cut down.
        double gap = o.F("gap", 0) * 0.5, soft = o.F("edge_soft", 3), edge = o.F("edge_m", -120), sunkM = o.F("sunk_m", -2);
        double gapH = d.VoidBelow ? edge : sunkM, pitH = d.LiquidLevel - 2.5;
        var H = d.Heights;
        var label = new int[N * N];
        for (int iz = 0; iz < N; iz++)
            for (int ix = 0; ix < N; ix++)
            {
                int i = iz * N + ix, a = 0, b = 0;
                var p = new V2(ix * 2, iz * 2);
                var q = p + new V2(wn.Get(p.x, p.y), wn.Get(p.y + 500, p.x)) * 8;
                double da = 1e18, db = 1e18;
                for (int k = 0; k < count; k++)
                {
                    double dd = q.DistanceSquaredTo(cells[k].Pos);
                    if (dd < da) { db = da; b = a; da = dd; a = k; }
                    else if (dd < db) { db = dd; b = k; }
                }
                label[i] = a;
                Cell ca = cells[a], cb = cells[b];
                double h = tiers[ca.Tier] + (ca.Wall ? 0 : hills * hn.Get(p.x, p.y) + roll * rn.Get(p.x, p.y));
                double inside = d.VoidBelow ? 1 : 1 - smoothstep(reach - 8, reach + 8, q.DistanceTo(Middle));
                if (ca.Sunk) h = lerpf(h, sunkM + roll * rn.Get(p.x, p.y) * 0.5, inside);
                double border = (db - da) / (2 * Math.Max(ca.Pos.DistanceTo(cb.Pos), 1f));
                if (isles && ca.Group != cb.Group) h = lerpf(h, gapH, smoothstep(gap + soft, gap, border) * inside);
                if (d.VoidBelow) h = lerpf(h, edge, smoothstep(reach, reach + soft, q.DistanceTo(Middle)));
                if (pit > 0) h = lerpf(h, pitH, smoothstep(pit + 6, pit, p.DistanceTo(Middle)));
                H[i] = (float)h;
            }

        // Borders between cells on land: their length in nodes and their middle.
        bool Land(int i, int k) => label[i] == k && H[i] > tiers[cells[k].Tier] - hills - 2;
        var borders = new Dictionary<(int, int), (int n, V2 sum)>();
        for (int i = 0; i < N * N; i++)
            foreach (int j in new[] { i + 1, i + N })
            {
                if (j >= N * N || (j == i + 1 && j % N == 0) || label[i] == label[j] || !Land(i, label[i]) || !Land(j, label[j])) continue;
                var key = (Math.Min(label[i], label[j]), Math.Max(label[i], label[j]));
                borders.TryGetValue(key, out var e);
                borders[key] = (e.n + 1, e.sum + new V2(i % N + j % N, i / N + j / N));
            }
        bool Dry(Cell c) => d.Liquid == "none" || tiers[c.Tier] > d.LiquidLevel + 0.5;

        // Links between the cells a foot can use: cells of one isle at one tier meet freely, at two
        // tiers by a ramp (never up a steep top); anything else by a bridge. Their groups.
        string style = o.S("bridge", "");
        bool rope = o.B("rope", false), mix = o.B("rope_mix", false);
        double linkMax = o.F("link_max", 80);
        var edges = new List<(double cost, int a, int b, int kind, V2 from, V2 to, double hf, double ht)>();
        for (int a = 0; a < count; a++)
            for (int b = a + 1; b < count; b++)
            {
                Cell ca = cells[a], cb = cells[b];
                if (!ca.Used || !cb.Used) continue;
                if (borders.TryGetValue((a, b), out var e) && e.n >= 5 && ca.Group == cb.Group)
                {
                    bool flat = ca.Tier == cb.Tier;
                    edges.Add((flat ? 0 : 1 + Math.Abs(tiers[ca.Tier] - tiers[cb.Tier]) / 40, a, b, flat ? 0 : 1, e.sum * (1.0 / e.n), V2.ZERO, 0, 0));
                    continue;
                }
                if (ca.Pos.DistanceTo(cb.Pos) > linkMax + sp) continue;
                var span = Span(d, ca.Pos, cb.Pos, i => Land(i, a), i => Land(i, b));
                if (span is var (f, t, hf, ht) && f.DistanceTo(t) <= linkMax) edges.Add((3 + f.DistanceTo(t) / 20, a, b, 2, f, t, hf, ht));
            }
        var root = Enumerable.Range(0, count).ToArray();
        int Find(int k) => root[k] == k ? k : root[k] = Find(root[k]);
        foreach (var e in edges) root[Find(e.a)] = Find(e.b);
        var size = cells.Select((c, k) => cells.Where((x, j) => x.Used && Find(j) == Find(k)).Count()).ToArray();
        var part = Enumerable.Range(0, count).Select(Find).ToArray();

        // Spawn and altar: the farthest pair of dry cells at their tiers in the largest group, the
        // altar rising.
        int st = o.I("start_tier", -1), at = o.I("altar_tier", -1), spawn = -1, altar = -1;
        int low = cells.Where(c => c.Used && Dry(c)).Min(c => c.Tier);
        double best = double.MinValue;
        for (int a = 0; a < count; a++)
            for (int b = 0; b < count; b++)
            {
                Cell ca = cells[a], cb = cells[b];
                if (a == b || !ca.Used || !cb.Used || !Dry(ca) || !Dry(cb) || part[a] != part[b]) continue;
                if (st >= 0 ? ca.Tier != st : ca.Tier > low + 1) continue;
                if (at >= 0 ? cb.Tier != at : cb.Tier < ca.Tier) continue;
                double dist = ca.Pos.DistanceTo(cb.Pos);
                double score = Math.Min(dist, 210) + (dist >= 200 ? 500 : 0) + 6 * (cb.Tier - ca.Tier) + rng.Randf() * 20 + 10 * size[a];
                if (score > best) { best = score; spawn = a; altar = b; }
            }
        if (spawn < 0) { spawn = cells.FindIndex(c => c.Used); altar = cells.FindLastIndex(c => c.Used); }
        // Each moved a quarter spacing away from the other where its own ground goes on.
        V2 Away(int k, int from)
        {
            var p = cells[k].Pos + (cells[k].Pos - cells[from].Pos).Normalized() * (sp * 0.25);
            return Land(LocationData.IndexOf(p.x, p.y), k) ? p : cells[k].Pos;
        }
        d.Spawn = Away(spawn, altar); d.Altar = Away(altar, spawn);
        cells[spawn].Taken = cells[altar].Taken = true;
        Mark(d, d.Spawn, 8); Mark(d, d.Altar, 8);

        // Sites: the home nearest the way between spawn and altar, then the others on free cells.
        var free = Enumerable.Range(0, count).Where(k => cells[k].Used && Dry(cells[k]) && !cells[k].Taken && part[k] == part[spawn])
            .ToList();
        for (int k = free.Count - 1; k > 0; k--) { int j = (int)rng.Bounded((uint)(k + 1)); (free[k], free[j]) = (free[j], free[k]); }
        if (free.Count > 0)
        {
            var way = (d.Spawn + d.Altar) * 0.5;
            int home = free.OrderBy(k => cells[k].Pos.DistanceTo(way)).First();
            free.Remove(home);
            free.Insert(0, home);
        }
        string[] kinds = { "костёр", "лагерь врагов", "логово зверя", "торговец", "тайник", "алтарь", "обзорная точка", "тайник",
            "вышка", "руины", "костёр", "лагерь врагов" };
        int sites = Math.Min(free.Count, 1 + (int)clampf(count / 3, 4, kinds.Length));
        for (int k = 0; k < sites; k++)
        {
            var c = cells[free[k]];
            c.Taken = true;
            var site = new Site { Kind = k == 0 ? o.S("home", "поселение") : kinds[k - 1], Pos = c.Pos, Radius = k == 0 ? 18 : 8 };
            if (k > 0) site.Extra["toward"] = (d.Sites[0].Pos - c.Pos).Normalized();
            d.Sites.Add(site);
            Mark(d, site.Pos, site.Radius);
        }

        // Tunnels (through a higher cell between two lower ones, sloping from one to the other)
        // and caves (into a higher cell, ending in a room), on free cells.
        int tunnels = o.I("tunnels", 0), caves = o.I("caves", 0);
        var cut = new HashSet<int>();
        // Whether the cells of the spawn's group stay linked with cell h tunnelled too.
        bool Joined(int h)
        {
            root = Enumerable.Range(0, count).ToArray();
            foreach (var e in edges) if (e.a != h && e.b != h && !cut.Contains(e.a) && !cut.Contains(e.b)) root[Find(e.a)] = Find(e.b);
            return Enumerable.Range(0, count).All(k => k == h || cut.Contains(k) || !cells[k].Used || part[k] != part[spawn] || Find(k) == Find(spawn));
        }
        foreach (int h in Enumerable.Range(0, count).OrderBy(k => cells[k].Wall ? 0 : 1))
        {
            var c = cells[h];
            if (c.Taken || c.Sunk || c.Pit || (tunnels == 0 && caves == 0) || (!c.Wall && !Joined(h))) continue;
            var lows = borders.Where(e => (e.Key.Item1 == h || e.Key.Item2 == h) && e.Value.n >= 5)
                .Select(e => (k: e.Key.Item1 == h ? e.Key.Item2 : e.Key.Item1, m: e.Value.sum * (1.0 / e.Value.n)))
                .Where(e => cells[e.k].Used && tiers[c.Tier] - tiers[cells[e.k].Tier] >= 7).ToList();
            if (lows.Count == 0) continue;
            V2 Into(V2 m, int k) => m + (cells[k].Pos - m).Normalized() * 6;
            var tunnel = new Tunnel { Top = tiers[c.Tier], Half = 3.5, Color = d.RockColor, OpenStart = true };
            var pair = lows.SelectMany(x => lows, (x, y) => (x, y)).FirstOrDefault(e => e.x.m.DistanceTo(e.y.m) < sp * 1.5
                && Math.Abs(tiers[cells[e.x.k].Tier] - tiers[cells[e.y.k].Tier]) < 0.4 * e.x.m.DistanceTo(e.y.m)
                && (e.x.m - c.Pos).Normalized().Dot((e.y.m - c.Pos).Normalized()) < 0);
            if (tunnels > 0 && pair.x.m != pair.y.m)
            {
                tunnel.A = Into(pair.x.m, pair.x.k); tunnel.B = Into(pair.y.m, pair.y.k); tunnel.OpenEnd = true; tunnels--;
            }
            else if (caves > 0 && c.Pos.DistanceTo(lows[0].m) > 14 && c.Pos.DistanceTo(lows[0].m) < sp)
            {
                tunnel.A = Into(lows[0].m, lows[0].k); tunnel.B = tunnel.Room = c.Pos; caves--;
            }
            else continue;
            double ha = H[LocationData.IndexOf(tunnel.A.x, tunnel.A.y)];
            double hb = tunnel.OpenEnd ? H[LocationData.IndexOf(tunnel.B.x, tunnel.B.y)] : ha;
            tunnel.Floor = Math.Min(ha, hb);
            Carve(d, tunnel.A, tunnel.B, ha, hb, tunnel.Half, 0.5, true);
            if (!tunnel.OpenEnd) Carve(d, c.Pos - new V2(12, 0), c.Pos + new V2(12, 0), ha, ha, 12, 0.5, true);
            MarkLine(d, tunnel.A, tunnel.B, tunnel.Half + 1);
            d.Tunnels.Add(tunnel);
            c.Taken = true;
            if (!c.Wall) cut.Add(h);
        }

        var spare = new List<int>();
        var ramps = new List<(V2 a, V2 b, double rise)>();
        // The spanning tree of links, tunnelled cells left out.
        root = Enumerable.Range(0, count).ToArray();
        edges = edges.OrderBy(x => x.cost).ToList();
        for (int k = 0; k < edges.Count; k++)
        {
            var e = edges[k];
            if (cut.Contains(e.a) || cut.Contains(e.b)) continue;
            if (Find(e.a) == Find(e.b)) { if (e.kind == 2) spare.Add(k); continue; }
            if (e.kind == 2 && !Bridge(d, e.from, e.to, e.hf, e.ht, true, style == "stone", rope)) continue;
            root[Find(e.a)] = Find(e.b);
            if (e.kind == 1)
            {
                int lo = cells[e.a].Tier < cells[e.b].Tier ? e.a : e.b, hi = lo == e.a ? e.b : e.a;
                double rise = Math.Abs(tiers[cells[hi].Tier] - tiers[cells[lo].Tier]), len = Math.Max(rise / RAMP_SLOPE, 10);
                var u = (cells[hi].Pos - cells[lo].Pos).Normalized();
                V2 ra = e.from - u * (len / 2), rb = e.from + u * (len / 2);
                Carve(d, ra, rb, d.HeightAt(ra.x, ra.y), d.HeightAt(rb.x, rb.y), RAMP_HALF, BANK, false);
                MarkLine(d, ra, rb, RAMP_HALF + 1);
                ramps.Add((ra, rb, rise));
            }
        }
        // Ramps with stairs: the tallest ones. The third value is the stairs' width.
        foreach (var r in ramps.OrderByDescending(r => r.rise).Take(o.I("stairs", 0))) d.Ramps.Add((r.a, r.b, RAMP_HALF * 2));
        // Spans: extra stone or plank bridges over low ground, in a seeded order.
        spare = spare.OrderBy(k => rng.Randf()).ToList();
        for (int k = 0, made = 0; k < spare.Count && made < o.I("spans", 0); k++)
        {
            bool stone = style == "stone" || (!rope && !(mix && made % 2 == 1));
            var e = edges[spare[k]];
            if (Bridge(d, e.from, e.to, e.hf, e.ht, false, stone, !stone)) made++;
        }

        // Paths: roads from the home to the spawn and the altar, trails from the home to the sites,
        // once the sites stand on fitting ground.
        Tools.SnapSites(d, 30.0);
        var graph = new AStar2D();
        graph.ReserveSpace(N * N);
        for (int i = 0; i < N * N; i++)
        {
            double slope = Math.Abs(H[i] - H[Math.Min(i + 1, N * N - 1)]) + Math.Abs(H[i] - H[Math.Min(i + N, N * N - 1)]);
            graph.AddPoint(i, new V2(i % N * 2, i / N * 2), 1 + slope + (d.Liquid == "water" && H[i] < d.LiquidLevel ? 3 : 0));
            if (!Tools.Dry(d, i)) graph.SetPointDisabled(i, true);
        }
        for (int i = 0; i < N * N; i++)
        {
            int x = i % N;
            if (x + 1 < N && Tools.Step(d, i, i + 1)) graph.ConnectPoints(i, i + 1);
            if (i + N >= N * N) continue;
            if (Tools.Step(d, i, i + N)) graph.ConnectPoints(i, i + N);
            if (x + 1 < N && Tools.Step(d, i, i + 1) && Tools.Step(d, i + 1, i + N + 1) && Tools.Step(d, i, i + N) && Tools.Step(d, i + N, i + N + 1))
                graph.ConnectPoints(i, i + N + 1);
            if (x > 0 && Tools.Step(d, i, i - 1) && Tools.Step(d, i - 1, i + N - 1) && Tools.Step(d, i, i + N) && Tools.Step(d, i + N, i + N - 1))
                graph.ConnectPoints(i, i + N - 1);
        }
        void Route(V2 from, V2 to, bool trail)
        {
            var ids = graph.GetIdPath(LocationData.IndexOf(from.x, from.y), LocationData.IndexOf(to.x, to.y));
            if (ids.Count < 2) return;
            d.Paths.Add(Tools.Samples(Tools.SmoothLine(ids.Select(graph.GetPointPosition).ToArray(), 2), 2.0).ToArray());
            d.PathIsTrail.Add(trail);
        }
        if (d.Sites.Count > 0)
        {
            Route(d.Sites[0].Pos, d.Spawn, false);
            Route(d.Sites[0].Pos, d.Altar, false);
            foreach (var s in d.Sites.Skip(1)) Route(s.Pos, d.Sites[0].Pos, true);
        }
        else Route(d.Spawn, d.Altar, false);
        PathDistances(d);

        // Falls: lips found by walking out from each cell to its first drop; with a stream, the
        // ones nearest the middle first.
        var lips = new List<(double key, V2 spot, V2 o, double h, double drop)>();
        foreach (var c in cells.Where(c => c.Used))
            for (int k = 0; k < 12; k++)
            {
                V2 dir = V2.FromAngle(k * TAU / 12 + rng.Randf() * 0.3), p = c.Pos;
                double h0 = d.HeightAt(p.x, p.y);
                for (int s = 0; s < 40; s++)
                {
                    var q = p + dir * 2;
                    if (q.x < 10 || q.y < 10 || q.x > 550 || q.y > 550) break;
                    double hq = d.HeightAt(q.x, q.y);
                    if (hq < h0 - 4)
                    {
                        double top = d.HeightAt(p.x, p.y), drop = top - d.HeightAt(p.x + dir.x * 6, p.y + dir.y * 6);
                        if (drop >= 4) lips.Add((o.B("stream", false) ? p.DistanceTo(Middle) : rng.Randf(), p, dir, top, drop));
                        break;
                    }
                    if (Math.Abs(hq - h0) > 2.5) break;
                    p = q;
                }
            }
        foreach (var l in lips.OrderBy(l => l.key))
        {
            if (d.Falls.Count >= o.I("falls", 0)) break;
            if (!Rivers.Fits(d, l.spot, l.o, l.h)) continue;
            var fall = new Fall { Top = new V3(l.spot.x, l.h, l.spot.y), Out = l.o, Drop = l.drop, Width = rng.RandfRange(4, 7) };
            Rivers.Carve(d, fall, rng);
            d.Falls.Add(fall);
        }

        // Giant trees and mushrooms, away from paths, sites, the spawn and the altar.
        var giants = title switch
        {
            "Лес" => new[] { ("sequoia", 10), ("big_shroom", 4) },
            "Болота" => new[] { ("mangrove", 8) },
            "Луга" => new[] { ("giant_oak", 6) },
            _ => new (string, int)[0],
        };
        var standing = new List<V2>();
        foreach (var (kind, n) in giants)
        {
            var list = d.GiantSpots[kind] = new List<object[]>();
            for (int k = 0, want = (int)Math.Round(n * d.PlantDensity); k < want * 60 && list.Count < want; k++)
            {
                var p = Middle + V2.FromAngle(rng.RandfRange(0, TAU)) * (reach * Math.Sqrt(rng.Randf()));
                int i = LocationData.IndexOf(p.x, p.y);
                double h = d.HeightAt(p.x, p.y);
                if (!Tools.Dry(d, i) || d.Deck[i] == 1 || d.Blocked[i] == 1 || d.PathDist[i] < 8 || h < d.LiquidLevel - (kind == "mangrove" ? 1 : -0.3)
                    || p.DistanceTo(d.Spawn) < 30 || p.DistanceTo(d.Altar) < 30 || d.Sites.Any(s => p.DistanceTo(s.Pos) < s.Radius + 10)
                    || standing.Any(g => g.DistanceTo(p) < 16) || Math.Abs(d.HeightAt(p.x + 3, p.y) - d.HeightAt(p.x - 3, p.y)) > 1.5) continue;
                standing.Add(p);
                list.Add(new object[] { p, h, (double)rng.RandfRange(0.85, 1.15), (double)rng.RandfRange(0, TAU) });
            }
        }

        // Colours: ground toward the tint, dryness, rock on slopes, snow above the snow line, mud or
        // soot at the liquid's edge.
        bool tinted = o.ContainsKey("tint");
        Col tint = o.C("tint", d.GroundColor), dryCol = new Col(0.72, 0.62, 0.4), snow = new Col(0.93, 0.95, 0.97);
        Col shore = d.Liquid == "lava" ? Col.Html("1c1615") : Col.Html("5a4a36");
        double dry = o.F("dry", 0), snowLine = o.F("snow_line", double.PositiveInfinity);
        for (int i = 0; i < N * N; i++)
        {
            int x = i % N, z = i / N;
            double n = 0.5 + 0.5 * wn.Get(x * 7.0, z * 7.0), h = H[i];
            double slope = Math.Max(Math.Abs(h - H[z * N + Math.Min(x + 1, N - 1)]), Math.Abs(h - H[Math.Min(z + 1, N - 1) * N + x])) / 2;
            Col c = d.GroundColor;
            if (tinted) c = c.Lerp(tint, 0.2 + 0.3 * n);
            c = c.Lerp(dryCol, dry * n);
            c = c.Lerp(d.RockColor, smoothstep(0.45, 1.1, slope));
            c = c.Lerp(snow, smoothstep(snowLine, snowLine + 3, h) * (1 - smoothstep(0.6, 1.2, slope)));
            if (d.Liquid == "water" || d.Liquid == "lava") c = c.Lerp(shore, 0.6 * smoothstep(d.LiquidLevel + 1.2, d.LiquidLevel, h));
            d.Colors[i] = new Col(c.r, c.g, c.b, 1f);
        }
        Rivers.Paint(d);
        return d;
    }

    /// <summary>Where a line from a to b leaves a's ground and meets b's, with the heights of the
    /// ground 4 m inside; null when
    /// nothing lower than the deck lies between, or the deck would be too steep.</summary>
    static (V2 from, V2 to, double hf, double ht)? Span(LocationData d, V2 a, V2 b, Func<int, bool> inA, Func<int, bool> inB)
    {
        double len = a.DistanceTo(b), s0 = 0, s1 = len;
        int At(double s) { var p = a.Lerp(b, s / len); return LocationData.IndexOf(p.x, p.y); }
        while (s0 + 1 <= len && inA(At(s0 + 1))) s0++;
        while (s1 - 1 >= 0 && inB(At(s1 - 1))) s1--;
        if (s1 - s0 < 4) return null;
        V2 from = a.Lerp(b, Math.Max(s0 - 1, 0) / len), to = a.Lerp(b, Math.Min(s1 + 1, len) / len);
        double hf = d.Heights[At(Math.Max(s0 - 4, 0))], ht = d.Heights[At(Math.Min(s1 + 4, len))];
        if (Math.Abs(ht - hf) > 0.7 * from.DistanceTo(to)) return null;
        for (double s = s0 + 1; s < s1; s++)
            if (d.Heights[At(s)] > lerpf(hf, ht, (s - s0) / (s1 - s0)) - 1) return null;
        return (from, to, hf, ht);
    }

    /// <summary>A bridge and its deck (a sagging one unless stone), 4.4 m wide, running on flat
    /// for 4 m past its ends; none where it would meet another deck at another height.</summary>
    static bool Bridge(LocationData d, V2 from, V2 to, double fromH, double toH, bool link, bool stone, bool sky)
    {
        if (d.DeckH.Length == 0) { d.DeckH = new float[N * N]; for (int i = 0; i < N * N; i++) d.DeckH[i] = float.NaN; }
        double sag = stone ? 0 : 0.03 * from.DistanceTo(to);
        var deck = new List<(int i, float h)>();
        ForLine(from, to, 2.2, 4, (i, t, _) => deck.Add((i, (float)(lerpf(fromH, toH, t) - sag * Math.Sin(PI * t)))));
        if (deck.Any(c => d.Deck[c.i] == 1 && Math.Abs(d.DeckH[c.i] - c.h) > 1)) return false;
        foreach (var (i, h) in deck) { d.Deck[i] = 1; d.DeckH[i] = float.IsNaN(d.DeckH[i]) ? h : Math.Max(d.DeckH[i], h); }
        d.Bridges.Add(new Bridge { From = from, To = to, Link = link, Stone = stone, Sky = sky, FromH = fromH, ToH = toH });
        Mark(d, from, 4); Mark(d, to, 4);
        return true;
    }

    /// <summary>Sets the ground under a line to run from ha to hb: flat within half, easing back
    /// over bank (beyond the ends too). A cut only lowers the ground; a ramp also fills.</summary>
    static void Carve(LocationData d, V2 a, V2 b, double ha, double hb, double half, double bank, bool cut)
        => ForLine(a, b, half + bank, bank, (i, t, f) =>
        {
            double want = lerpf(ha, hb, t), h = lerpf(d.Heights[i], want, f);
            d.Heights[i] = (float)(cut ? Math.Min(d.Heights[i], h) : h);
        }, half);

    /// <summary>Calls at(node, t along 0..1, weight) for the nodes within width of the segment a-b
    /// (and within over past its ends); the weight is 1 within full and fades to 0 at the edge.</summary>
    static void ForLine(V2 a, V2 b, double width, double over, Action<int, double, double> at, double full = 1e9)
    {
        double len = Math.Max(a.DistanceTo(b), 1e-3);
        V2 u = len > 1e-3 ? (b - a) / len : new V2(1, 0), side = u.Orthogonal();
        int x0 = (int)Math.Max(0, Math.Floor((Math.Min(a.x, b.x) - width) / 2)), x1 = (int)Math.Min(N - 1, Math.Ceiling((Math.Max(a.x, b.x) + width) / 2));
        int z0 = (int)Math.Max(0, Math.Floor((Math.Min(a.y, b.y) - width) / 2)), z1 = (int)Math.Min(N - 1, Math.Ceiling((Math.Max(a.y, b.y) + width) / 2));
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                var p = new V2(x * 2, z * 2) - a;
                double along = p.Dot(u), across = Math.Abs(p.Dot(side)), t = clampf(along / len, 0, 1);
                double past = along < 0 ? -along : along > len ? along - len : 0;
                if (across > width || past > over || across * across + past * past > Math.Max(width * width, over * over)) continue;
                double f = smoothstep(width, Math.Min(full, width), across) * (over > 0 ? smoothstep(over, 0, past) : 1);
                if (full >= 1e9) f = 1;
                if (f > 0) at(z * N + x, t, f);
            }
    }

    static void Mark(LocationData d, V2 at, double r) => MarkLine(d, at, at, r);
    static void MarkLine(LocationData d, V2 a, V2 b, double r) => ForLine(a, b, r, r, (i, t, f) => d.Blocked[i] = 1);

    /// <summary>PathDist: the distance to the nearest path, exact within 3 m of a segment, then
    /// carried over the grid by two sweeps that pass on each node's nearest path point; capped at 99.</summary>
    static void PathDistances(LocationData d)
    {
        var near = new V2[N * N];
        var has = new bool[N * N];
        foreach (var path in d.Paths)
            for (int k = 0; k + 1 < path.Length; k++)
                ForLine(path[k], path[k + 1], 3, 3, (i, t, f) =>
                {
                    var p = new V2(i % N * 2, i / N * 2);
                    var c = Geometry2D.ClosestPointToSegment(p, path[k], path[k + 1]);
                    if (p.DistanceTo(c) < d.PathDist[i]) { d.PathDist[i] = p.DistanceTo(c); near[i] = c; has[i] = true; }
                });
        for (int pass = 0; pass < 2; pass++)
            for (int n = 0; n < N * N; n++)
            {
                int i = pass == 0 ? n : N * N - 1 - n, x = i % N, z = i / N, s = pass == 0 ? -1 : 1;
                var p = new V2(x * 2, z * 2);
                for (int k = 0; k < 4; k++)
                {
                    int dx = k == 0 ? -1 : k - 2, dz = k == 0 ? 0 : s;
                    int nx = x + dx * -s, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= N || nz >= N || !has[nz * N + nx]) continue;
                    float dist = Math.Min(p.DistanceTo(near[nz * N + nx]), 99f);
                    if (dist < d.PathDist[i]) { d.PathDist[i] = dist; near[i] = near[nz * N + nx]; has[i] = true; }
                }
            }
    }
}
