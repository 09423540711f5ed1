/*
 * Adds raised, walkable structures to a generated location according to its title, and returns how
 * many floors were made. Add seeds one GodotRng from the run seed and biome. It hands that
 * generator and one shared Kit to a fixed sequence of builders. Most builders draw random
 * candidate points in a disc around the map middle and test the terrain through HeightAt,
 * IsBlocked and PathDistanceAt, then draw through the small primitives near the top (Plank, Disc,
 * Post, Rope, Spiral and others). Placed structures mark data.Blocked through Clear and append to
 * data.FloorSpots, and later builders read both, so the order of calls in each case shapes the
 * result. The kit is built into built once, at the end.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>
/// Walkable raised structures for each biome: treehouses, towers, ledges, causeways, islands and the like.
/// </summary>
public static class Floors
{
    /// <summary>
    /// Default lamp head colour; Lamp(kit, at) uses it, and Shelves and Causeways fall back to it
    /// when the set has no glow.
    /// </summary>
    private static readonly Col LAMP = new Col(1, 0.8, 0.45, 0.3);
    private static readonly Col CHEST = Col.Html("6a4d34");
    /// <summary>
    /// While true, Chest returns before drawing anything, so every chest call below produces no
    /// geometry and no collider; it is public and writable, so callers can change it before Add
    /// runs.
    /// </summary>
    public static bool NoFakeChests = true;
    private static readonly Col GOLD = new Col(1, 0.85, 0.4, 0.5);
    private static readonly Col CAVE_GLOW = new Col(0.45, 0.95, 0.85, 0.3);
    /// <summary>
    /// SLOPE is the steepest rise per unit of horizontal run used throughout: SpanOk rejects
    /// steeper spans, Spiral sizes its steps by it, and SlopeRun and Causeways turn a height change
    /// into a ramp length as rise / SLOPE, so a 3.8 rise needs a 10 long run. INF is what Spiral
    /// returns when it fails.
    /// </summary>
    private const double SLOPE = 0.38, PI = Math.PI, TAU = Math.PI * 2, INF = double.PositiveInfinity;
    private static Col C(string hex) => Col.Html(hex);
    private static Vec3 V(double x, double y, double z) => new Vec3(x, y, z);
    /// <summary>
    /// Map middle, (280, 280). Candidates are drawn as middle + direction * sqrt(random) * radius;
    /// the square root spreads points evenly over the disc instead of bunching them near the
    /// centre.
    /// </summary>
    private static V2 Middle => new V2(560, 560) * 0.5;

    /// <summary>Build the given biome's structures into built; returns the number of floors made.</summary>
    public static int Add(LocationData data, Built built)
    {
        // Looks up the giant-spot list for one kind; a missing kind yields a fresh empty list, so
        // the tree builders simply place nothing. Each entry is an object array read through P0
        // and Fd: index 0 a V2 position, indices 1 and 2 doubles.
        List<object[]> Spots(string f) => data.GiantSpots.TryGetValue(f, out var l) ? l : new List<object[]>();
        // One kit gathers every builder's pieces; its origin is zero, so builders work in world
        // coordinates by resetting kit.Base before each piece.
        var kit = new Kit(data, Vec3.ZERO);
        // The seed mixes run seed and biome, so the same run and biome reproduce the same layout.
        // All builders draw from this one generator in call order, so adding, removing or
        // reordering a call changes every placement after it. Icefalls uses its own generator
        // instead.
        var rng = new GodotRng(data.RunSeed * 7127 + data.Biome * 97 + 11);
        int n = 0;
        // Any title not listed adds nothing: n stays 0, but the empty kit is still built below.
        switch (data.Title)
        {
            case "Лес":
                // Tree village on the sequoia giant spots: up to two clusters of 6 and 3 trees,
                // rings 12 above the tree base (scaled by the tree's factor), and upper rooms 9
                // higher.
                n = TreeVillage(data, kit, rng, Spots("sequoia"), new Set
                {
                    Lift = 12, Upper = 9, Ring = 6, Trunk = 2.6,
                    Wood = Buildings.WOOD, Dark = Buildings.DARK_WOOD, Clusters = new[] { 6, 3 }
                });
                n += Logs(data, kit, rng, 4, new Set { Bark = C("8a6a44"), Dark = C("4a3024"), Moss = C("6f9244") });
                n += Climbs(data, kit, rng, 3, "mushroom", new Set { Cap = C("7e6a9a"), Stem = C("b4abd6") });
                break;
            case "Болота":
                // This case works from the water-bound pieces outward: stilt towers, a wreck that
                // must keep 30 from their floor spots, root arches, a mangrove tree village, and
                // finally geysers.
                n = StiltTowers(data, kit, rng, 3, new Set { Wood = C("5d4f3a"), Dark = C("3d3428"), Roof = C("7a8450"), HasRoof = true });
                n += Wrecks(data, kit, rng, 1, new Set { Wood = C("4a3a2a"), Dark = C("3a3026") });
                n += Arcs(data, kit, rng, 3, new Set { Root = C("5c4a34"), Dark = C("362c22"), Moss = C("7a9450") });
                n += TreeVillage(data, kit, rng, Spots("mangrove"), new Set
                {
                    Lift = 9.5, Upper = 0, Ring = 5.2, Trunk = 1.5,
                    Wood = C("6d5a40"), Dark = C("3d3428"), Clusters = new[] { 4 }
                });
                // Geysers come after the others in this case because they are placed beside
                // entries in data.FloorSpots, so only floors added before this call can get one.
                n += Geysers(data, built, kit, rng, 2, new Col(0.55, 0.95, 0.5, 0.2), C("4a3a2a"));
                break;
            case "Каньоны":
                n = Shelves(data, kit, rng, 4, new Set { Stone = C("b87a4e"), Dark = C("8a5236"), MinRise = 10 });
                n += Scaffolds(data, kit, rng, 2, new Set { Wood = C("7d5d3a"), Dark = C("5a4028"), Roof = C("c9a25a"), HasRoof = true });
                n += Climbs(data, kit, rng, 3, "hoodoo", new Set { Cap = C("8a5236"), Stem = C("c98652") });
                // One causeway with a single raised span 9 above its start.
                n += Causeways(data, kit, rng, 1, new Set { Stone = C("c9a078"), Dark = C("a4744e"), Plans = new[] { new[] { 9.0 } } });
                break;
            case "Снежные горы":
                n = Shelves(data, kit, rng, 4, new Set { Stone = new Col(0.66, 0.84, 0.95, 0.97), Dark = C("9cb6d2"), MinRise = 10 });
                n += Icefalls(data, kit, 3, new Set { Ice = new Col(0.70, 0.90, 1.0, 0.9), Deep = new Col(0.5, 0.74, 0.95, 0.92) });
                n += Climbs(data, kit, rng, 3, "boulder", new Set { Cap = C("e9eef2"), Stem = C("6f7884") });
                break;
            case "Вулкан":
                // Plans are picked by tries % plans.Length, so attempts cycle through one span at
                // 6, two spans at 6 then 11, and one span at 8 above the start; the glow colour
                // replaces the default lamp colour.
                n = Causeways(data, kit, rng, 3, new Set
                {
                    Stone = C("3a3438"), Dark = C("2a2628"), Plans = new[] { new[] { 6.0 }, new[] { 6.0, 11.0 }, new[] { 8.0 } },
                    Glow = new Col(1, 0.45, 0.1, 0.45), HasGlow = true
                });
                n += Shelves(data, kit, rng, 3, new Set { Stone = C("3f393d"), Dark = C("2a2628"), MinRise = 10 });
                n += Climbs(data, kit, rng, 3, "basalt", new Set { Cap = C("3a3438"), Stem = C("2c282c") });
                // Last again, so these geysers can serve the causeways, shelves and climbs
                // recorded before it.
                n += Geysers(data, built, kit, rng, 3, new Col(1, 0.75, 0.55, 0.22), C("2a2628"));
                break;
            case "Луга":
                n = Causeways(data, kit, rng, 1, new Set
                {
                    Stone = C("9c988c"), Dark = C("7d796e"), Plans = new[] { new[] { 8.0 } }, Moss = C("7fa650"), HasMoss = true
                });
                // Open turns the keeps into terraces with low walls and no roof, and Post 0.45
                // thickens the four inner deck posts (default 0.22).
                n += Keeps(data, kit, rng, 2, new Set { Wood = C("a39f93"), Dark = C("7d796e"), Open = true, Post = 0.45 });
                n += Treehouses(data, kit, rng, Spots("giant_oak"), 2, new Set
                {
                    Wood = Buildings.WOOD, Dark = Buildings.DARK_WOOD, Roof = Buildings.THATCH, HasRoof = true
                });
                n += Shelves(data, kit, rng, 2, new Set { Stone = C("9c988c"), Dark = C("7d796e"), MinRise = 7.5 });
                break;
            case "Мёртвые земли":
                // SkyIsles also receives built because every second island is reached by a geyser,
                // which has to be registered in built.Geysers.
                n = SkyIsles(data, built, kit, rng, 6, new Set
                {
                    Stone = C("8a8494"), Dark = C("5a5466"), Glow = new Col(0.72, 0.48, 1, 0.6), HasGlow = true
                });
                n += Beams(data, kit, rng, 2, new Set
                {
                    Crystal = new Col(0.62, 0.42, 0.9, 0.93), Core = new Col(0.80, 0.60, 1, 0.88)
                });
                n += Climbs(data, kit, rng, 3, "crystal", new Set
                {
                    Cap = new Col(0.85, 0.7, 1, 0.8), Stem = new Col(0.6, 0.42, 0.9, 0.93)
                });
                break;
        }
        // Builders only add to the kit; this single Build turns all of it into output under the
        // floor label once every floor exists.
        kit.Build(built, "floor");
        return n;
    }

    // ---- primitives ------------------------------------------------------------------------

    private sealed class Set
    {
        /// <summary>
        /// Per-biome options. Each builder reads only the fields it uses; fields left unset keep
        /// their default.
        /// </summary>
        public Col Wood, Dark, Roof, Stone, Glow, Moss, Cap, Stem, Bark, Root, Crystal, Core, Ice, Deep;
        public bool HasRoof, HasGlow, HasMoss, Open;
        /// <summary>
        /// Radius of the four inner corner posts of a Tower deck.
        /// </summary>
        public double Post = 0.22;
        public double Lift;
        public double Upper, Ring, Trunk, MinRise;
        /// <summary>
        /// TreeVillage only: target size of each cluster, in order; its length also sizes the
        /// per-cluster stair counters.
        /// </summary>
        public int[] Clusters;
        /// <summary>
        /// Causeways only: each plan lists the heights, above the start point, of its successive
        /// raised spans.
        /// </summary>
        public double[][] Plans;
    }

    /// <summary>
    /// Draws a box whose top face runs from a to b. Yaw turns local +z toward b, pitch tilts it by
    /// the rise over the horizontal distance, and the offset drops it by half its thickness. The
    /// length is padded by 0.25 so consecutive planks overlap at their joints. It overwrites
    /// kit.Base, so any later piece must set its own base.
    /// </summary>
    private static void Plank(Kit kit, Vec3 a, Vec3 b, double width, double thick, Col color, bool solid = true)
    {
        Vec3 d = b - a;
        double yaw = Math.Atan2(d.x, d.z),
               pitch = Math.Atan2(d.y, new V2(d.x, d.z).Length()),
               len = d.Length();
        kit.Base = new Xf(Basis.Yaw(yaw), (a + b) * 0.5);
        kit.Box(V(width, thick, len + 0.25), color, V(0, -thick * 0.5, 0), solid, V(-pitch, 0, 0));
    }

    /// <summary>
    /// Octagonal platform with its top at at: the main 8-sided slab, a darker tapered lip 0.5 thick
    /// hanging under it, and a matching Pad that supplies the collider.
    /// </summary>
    private static void Disc(Kit kit, Vec3 at, double radius, double thick, Col color)
    {
        kit.Base = new Xf(Basis.IDENTITY, at);
        kit.Cylinder(radius, radius, thick, 8, color, V(0, -thick * 0.5, 0));
        kit.Cylinder(radius * 0.96, radius * 0.86, 0.5, 8, color.Darkened(0.25), V(0, -thick - 0.25, 0));
        Pad(kit, at, radius, thick);
    }

    /// <summary>
    /// Adds an octagon-shaped collider of circumradius radius with its top at at, built from boxes
    /// alone; it writes straight to kit.Solids and leaves kit.Base untouched.
    /// </summary>
    private static void Pad(Kit kit, Vec3 at, double radius, double thick)
    {
        // For an octagon of circumradius r, chord is the distance across opposite flat sides and
        // apo is one side's length; with r = 4 they are about 7.39 and 3.06.
        double chord = 2 * radius * Math.Cos(PI / 8), apo = 2 * radius * Math.Sin(PI / 8);
        for (int i = 0; i < 4; i++)
        {
            // Four boxes turned 45 degrees apart, starting at 22.5 degrees, overlap to approximate
            // the octagon's footprint.
            double yaw = PI / 8 + i * PI / 4;
            // Each box is centred half its thickness below at, so its top sits flush with the
            // visible deck.
            kit.Solids.Add((V(chord, thick, apo), new Xf(Basis.Yaw(yaw), at - V(0, thick * 0.5, 0))));
        }
    }

    /// <summary>
    /// Collider-only twin of Plank: the same box, padded length and half-thickness drop, added to
    /// kit.Solids with the rotation composed here instead of through kit.Base. It can therefore sit
    /// under visuals of a different size (RockRamp, SlabChain, Logs, Arcs) without disturbing the
    /// base.
    /// </summary>
    private static void SolidPlank(Kit kit, Vec3 a, Vec3 b, double width, double thick)
    {
        Vec3 d = b - a;
        Basis rot = Basis.Yaw(Math.Atan2(d.x, d.z)) * Basis.FromEuler(V(-Math.Atan2(d.y, new V2(d.x, d.z).Length()), 0, 0));
        kit.Solids.Add((V(width, thick, d.Length() + 0.25),
            new Xf(rot, (a + b) * 0.5) * new Xf(Basis.IDENTITY, V(0, -thick * 0.5, 0))));
    }

    /// <summary>
    /// Round log from a to b. The centre line is lowered by r so the log's top runs roughly along
    /// a–b, and the cylinder is tipped by a quarter turn minus the pitch to lie along the span. It
    /// passes false as its solid flag, so callers add a SolidPlank for walking.
    /// </summary>
    private static void Log(Kit kit, Vec3 a, Vec3 b, double r, int sides, Col color, double taper = 0.9)
    {
        Vec3 d = b - a;
        double pitch = Math.Atan2(d.y, new V2(d.x, d.z).Length());
        kit.Base = new Xf(Basis.Yaw(Math.Atan2(d.x, d.z)), (a + b) * 0.5 - V(0, r, 0));
        kit.Cylinder(r, r * taper, d.Length(), sides, color, Vec3.ZERO, false, V(PI * 0.5 - pitch, 0, 0));
    }

    /// <summary>
    /// Solid flat slab with its top face at at.y, turned by yaw.
    /// </summary>
    private static void Deck(Kit kit, Vec3 at, V2 size, double thick, Col color, double yaw = 0)
    {
        kit.Base = new Xf(Basis.Yaw(yaw), at);
        kit.Box(V(size.x, thick, size.y), color, V(0, -thick * 0.5, 0), true);
    }

    /// <summary>
    /// Vertical support ending at top. The bottom is 1 below the lower of the terrain and top -
    /// 0.5, so a post is always at least 1.5 tall and sinks into the ground: top 10 on terrain 4
    /// gives a bottom at 3 and a 7 tall post centred at 6.5.
    /// </summary>
    private static void Post(Kit kit, LocationData data, V2 at, double top, double radius, Col color, bool solid = false)
    {
        double ground = GD.minf(data.HeightAt(at.x, at.y), top - 0.5) - 1;
        // Where the location has a liquid and VoidBelow is set, the bottom is held no lower than
        // 30 under the top, so posts over a void stop instead of reaching down to very low
        // terrain.
        if (data.Liquid != "none" && data.VoidBelow) ground = GD.maxf(ground, top - 30);
        kit.Base = new Xf(Basis.IDENTITY, V(at.x, (top + ground) * 0.5, at.y));
        kit.Cylinder(radius, radius * 0.85, top - ground, 6, color, Vec3.ZERO, solid);
    }

    private static void Lamp(Kit kit, Vec3 at) => Lamp(kit, at, LAMP);
    /// <summary>
    /// Lantern standing on at: a thin 2.2 post and a 0.4 box head centred 2.4 up; neither piece
    /// passes a solid flag.
    /// </summary>
    private static void Lamp(Kit kit, Vec3 at, Col color)
    {
        kit.Base = new Xf(Basis.IDENTITY, at);
        kit.Cylinder(0.08, 0.08, 2.2, 5, Buildings.DARK_WOOD, V(0, 1.1, 0));
        kit.Box(V(0.4, 0.5, 0.4), color, V(0, 2.4, 0));
    }

    /// <summary>
    /// Small chest prop on at, its front facing along yaw; only the body box passes true as its
    /// solid flag.
    /// </summary>
    private static void Chest(Kit kit, Vec3 at, double yaw)
    {
        if (NoFakeChests) return;
        kit.Base = new Xf(Basis.Yaw(yaw), at);
        kit.Box(V(1.1, 0.6, 0.7), CHEST, V(0, 0.3, 0), true);
        kit.Box(V(1.16, 0.12, 0.76), CHEST.Darkened(0.3), V(0, 0.62, 0));
        kit.Box(V(0.2, 0.2, 0.08), GOLD, V(0, 0.36, 0.37));
    }

    /// <summary>
    /// Sagging walkway from a to b with handrails. steps = max(floor(dist / 2.4), 2) and the sag is
    /// min(0.9, 0.035 * dist), applied as sag * sin(pi t) so both ends stay exactly on a and b; a
    /// 24 long rope gives 10 planks and a 0.84 dip at mid-span.
    /// </summary>
    private static void Rope(Kit kit, Vec3 a, Vec3 b, double width, Col wood, Col dark)
    {
        double dist = a.DistanceTo(b);
        long steps = Math.Max((long)(dist / 2.4), 2);
        double sag = GD.minf(0.9, 0.035 * dist);
        // Horizontal unit vector across the rope, scaled to just inside the deck edge; handrails
        // and posts sit at plus and minus this offset.
        Vec3 side = V(b.z - a.z, 0, a.x - b.x).Normalized() * (width * 0.5 - 0.05);
        Vec3 prev = a;
        for (long i = 1; i < steps + 1; i++)
        {
            double t = i / (double)steps;
            Vec3 cur = a.Lerp(b, t) - V(0, sag * Math.Sin(PI * t), 0);
            // Odd planks are darkened by 0.1 to show individual boards.
            Plank(kit, prev, cur, width, 0.16, wood.Darkened(0.1 * (i % 2)));
            foreach (double s in new[] { -1.0, 1.0 })
            {
                // Handrail 1.05 above the deck, passed false as its solid flag; a 1.1 post stands
                // at each plank end.
                Plank(kit, prev + side * s + V(0, 1.05, 0), cur + side * s + V(0, 1.05, 0), 0.06, 0.06, C("b89c58"), false);
                kit.Base = new Xf(Basis.IDENTITY, cur + side * s);
                kit.Cylinder(0.05, 0.05, 1.1, 4, dark, V(0, 0.5, 0));
            }
            prev = cur;
        }
    }

    /// <summary>
    /// Helical stair around center at radius r, from y0 to y1, starting at angle start. It returns
    /// the angle where it ends, which callers reuse as a bearing, or INF when checkGround is set
    /// and the terrain intrudes. All points are tested before anything is drawn, so a rejected
    /// spiral leaves the kit untouched.
    /// </summary>
    private static double Spiral(Kit kit, LocationData data, V2 center, double r, double y0, double y1,
        double width, double start, Col wood, Col dark, bool checkGround, double hub)
    {
        double turn = GX.deg_to_rad(40), chord = 2 * r * Math.Sin(turn * 0.5);
        // Each step turns 40 degrees, so its chord is 2r sin(20°); the step count keeps each
        // chord's rise within SLOPE of its length. With r = 7.35 the chord is about 5.03 and may
        // rise 1.91, so a 12 climb takes ceil(6.28) = 7 steps. At least one step is made even when
        // y1 <= y0.
        long steps = Math.Max((long)Math.Ceiling((y1 - y0) / (chord * SLOPE)), 1);
        var pts = new List<Vec3>();
        for (long i = 0; i < steps + 1; i++)
        {
            double a = start + turn * i; V2 p = center + V2.FromAngle(a) * r;
            double y = GD.lerpf(y0, y1, i / (double)steps);
            // The first point sits on the ground by design, so only later points must clear the
            // terrain by 0.25.
            if (checkGround && i > 0 && data.HeightAt(p.x, p.y) > y - 0.25) return INF;
            pts.Add(V(p.x, y, p.y));
        }
        for (int i = 0; i < steps; i++)
        {
            Plank(kit, pts[i], pts[i + 1], width, 0.2, wood.Darkened(0.08 * (i % 2)));
            Vec3 mid = (pts[i] + pts[i + 1]) * 0.5;
            // This vector points from the tread toward the centre. The brace below runs from under
            // the tread toward the trunk, r - hub long and dropping 1.6, and the rail side is its
            // negation, on the outer edge.
            Vec3 outward = V(center.x - mid.x, 0, center.y - mid.z).Normalized();
            Plank(kit, mid - V(0, 0.3, 0), mid + outward * (r - hub) - V(0, 1.6, 0), 0.22, 0.22, dark, false);
            var side = -outward * (width * 0.5 - 0.05);
            Plank(kit, pts[i] + side + V(0, 1, 0), pts[i + 1] + side + V(0, 1, 0), 0.07, 0.07, dark, false);
            kit.Base = new Xf(Basis.IDENTITY, pts[i + 1] + side);
            kit.Cylinder(0.06, 0.06, 1, 4, dark, V(0, 0.5, 0));
        }
        // End angle of the last point, handed back so an upper flight can continue from the same
        // bearing.
        return start + turn * steps;
    }

    /// <summary>
    /// Marks the blocked grid: cells are 2 units, 281 per row, stored row-major as j * W + i, and a
    /// cell counts when its corner point lies within radius of at. The loop bounds overshoot by two
    /// cells and out-of-range indices are skipped. For at = (100, 50) and radius 5 it scans i
    /// 47..53 and j 22..28.
    /// </summary>
    private static void Clear(LocationData data, V2 at, double radius)
    {
        const double cell = 2; const int W = 281;
        for (int j = (int)((at.y - radius) / cell); j < (int)((at.y + radius) / cell) + 2; j++)
            for (int i = (int)((at.x - radius) / cell); i < (int)((at.x + radius) / cell) + 2; i++)
                if (i >= 0 && j >= 0 && i < W && j < W && new V2(i * cell, j * cell).DistanceTo(at) < radius)
                    data.Blocked[j * W + i] = 1;
    }

    /// <summary>
    /// Whether a straight walkway from a to b is usable: at least 6 long horizontally, no steeper
    /// than SLOPE, and with the terrain at least headroom below the line every 2 units between the
    /// ends. For heights 10 and 13, 10 apart, the grade is 0.3 and samples at 2, 4, 6 and 8 are
    /// checked.
    /// </summary>
    private static bool SpanOk(LocationData data, Vec3 a, Vec3 b, double headroom)
    {
        double dist = new V2(a.x, a.z).DistanceTo(new V2(b.x, b.z));
        if (dist < 6 || Math.Abs(a.y - b.y) / dist > SLOPE) return false;
        for (int i = 1; i < (int)(dist / 2.0); i++)
        {
            Vec3 p = a.Lerp(b, i * 2.0 / dist);
            if (data.HeightAt(p.x, p.z) > p.y - headroom) return false;
        }
        return true;
    }

    /// <summary>
    /// Unpack giant-spot arrays: index 0 as a V2, any other index as a double; the casts throw if
    /// an entry holds another type.
    /// </summary>
    private static V2 P0(object[] o) => (V2)o[0];
    private static double Fd(object[] o, int i) => (double)o[i];

    /// <summary>Treehouse rings around giant trees, grouped into clusters joined by rope bridges,
    /// with spiral stairs, a bridge down to the ground where one fits, and optional upper levels.</summary>
    private static int TreeVillage(LocationData data, Kit kit, GodotRng rng, List<object[]> trees, Set set)
    {
        double R = set.Ring;
        Col wood = set.Wood, dark = set.Dark;
        int n = trees.Count;
        var ringY = new float[n];
        // Ring height is the tree's base height (index 1) plus Lift scaled by the tree's factor
        // (index 2), clamped to 0.85–1.1: base 20, factor 1.2 and Lift 12 give 20 + 13.2 = 33.2.
        for (int i = 0; i < n; i++) ringY[i] = (float)(Fd(trees[i], 1) + set.Lift * GD.clampf(Fd(trees[i], 2), 0.85, 1.1));
        // comp[i] is the cluster a tree belongs to, or -1 while free; links holds the rope pairs
        // and extra counts the ropes at each tree.
        var comp = new int[n];
        for (int i = 0; i < n; i++) comp[i] = -1;
        var links = new List<(int, int)>();
        var extra = new int[n];
        for (int cluster = 0; cluster < set.Clusters.Length; cluster++)
        {
            int count = set.Clusters[cluster];
            // Seed = best-connected remaining tree, so every cluster is contiguous.
            int seed = -1, best = 1;
            // The seed is the free tree with the most free neighbours within 42; best starts at 1,
            // so a seed needs at least two. When no free tree qualifies, no further clusters are
            // made.
            for (int i = 0; i < n; i++) if (comp[i] < 0)
            {
                int c = 0;
                for (int j = 0; j < n; j++) if (j != i && comp[j] < 0 && P0(trees[i]).DistanceTo(P0(trees[j])) < 42) c++;
                if (c > best) { best = c; seed = i; }
            }
            if (seed < 0) break;
            comp[seed] = cluster;
            var members = new List<int> { seed };
            int grown = 1;
            // Grows breadth-first from members already in the cluster, taking any free tree
            // TreeSpan can reach from one of them, until the cluster reaches its target size or
            // runs out of reachable trees.
            for (int m = 0; m < members.Count && grown < count; m++)
            {
                int from = members[m];
                for (int j = 0; j < n; j++) if (grown < count && comp[j] < 0 && TreeSpan(data, trees, ringY, from, j, R).HasValue)
                {
                    comp[j] = cluster;
                    links.Add((from, j));
                    extra[from]++; extra[j]++;
                    members.Add(j);
                    grown++;
                }
            }
        }
        // Close a loop inside each cluster where trees happen to sit validly close.
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (comp[i] >= 0 && comp[i] == comp[j] && extra[i] < 3 && extra[j] < 3
                    && !links.Contains((i, j)) && !links.Contains((j, i))
                    && TreeSpan(data, trees, ringY, i, j, R).HasValue && rng.Rf() < 0.6)
                {
                    // Each added loop link also raises both degrees, and the test above admits a
                    // tree only while it has fewer than three ropes.
                    links.Add((i, j));
                    extra[i]++; extra[j]++;
                }
        // Bridge spots: the ring line at the tree's own height, both ways, found before any
        // stairs exist.
        var stairs = new int[set.Clusters.Length];
        // Angle where each tree's ground stair ended, or +infinity when it has none; an upper
        // stair starts from this bearing.
        var stairHi = new float[n];
        for (int i = 0; i < n; i++) stairHi[i] = float.PositiveInfinity;
        // Holds at most one bridge per tree, from the ring edge down to a landing on level ground.
        var bridges = new List<(Vec3, Vec3)?>(new (Vec3, Vec3)?[n]);
        // Stair radius, just outside the ring deck.
        double inner = R + 1.35;
        for (int i = 0; i < n; i++)
        {
            if (comp[i] < 0) continue;
            V2 t = P0(trees[i]);
            for (int a = 0; a < 16; a++)
            {
                // Sixteen bearings, rotated by the tree's index in radians, so neighbouring trees
                // do not all try the same directions.
                V2 dir = V2.FromAngle(TAU * a / 16 + i);
                foreach (double gap in new[] { 9.0, 13.0, 17.0 })
                {
                    V2 land = t + dir * (R + gap);
                    double landY = data.HeightAt(land.x, land.y);
                    var start = V(t.x + dir.x * (R - 0.4), ringY[i], t.y + dir.y * (R - 0.4));
                    // Keeps only the first bearing and gap that pass: landing height within 80% of
                    // what SLOPE allows over the gap, level ground 3 further out, no block, and a
                    // clear span with 2.4 headroom checked 2.6 above the landing. With a 13 gap
                    // the ring may differ from the landing by up to 3.95.
                    if (!bridges[i].HasValue && Math.Abs(landY - ringY[i]) < gap * SLOPE * 0.8
                        && Math.Abs(data.HeightAt(land.x + dir.x * 3, land.y + dir.y * 3) - landY) < 1.0
                        && !data.IsBlocked(land.x, land.y)
                        && SpanOk(data, start, V(land.x, landY + 2.6, land.y), 2.4))
                        bridges[i] = (start, V(land.x, landY + 0.1, land.y));
                }
            }
            // A bridge gives the cluster a way up, so it counts toward the cluster's access just
            // as a stair does.
            if (bridges[i].HasValue) stairs[comp[i]]++;
        }
        // Stairs around the ring at distinct bearings; odd trees leave their bearing free when
        // their cluster has a bridge.
        for (int i = 0; i < n; i++)
        {
            // Odd-index trees skip their stair when their cluster already has a bridge; even-index
            // trees always try one.
            if (comp[i] < 0 || (i % 2 == 1 && stairs[comp[i]] > 0)) continue;
            V2 t = P0(trees[i]);
            for (int a = 0; a < 8; a++)
            {
                // Eight bearings, also offset by the index; a landing within 2 of a path is
                // skipped so the stair foot stays off it.
                double start = TAU * a / 8 + i;
                V2 land = t + V2.FromAngle(start) * inner;
                if (data.PathDistanceAt(land.x, land.y) < 2.0) continue;
                // Stair from 0.15 under the landing's ground up to the ring, checked against the
                // ground, with hub = trunk radius times the tree factor so braces end at the
                // trunk; the first success wins.
                double hi = Spiral(kit, data, t, inner, data.HeightAt(land.x, land.y) - 0.15,
                    ringY[i], 2.3, start, wood, dark, true, set.Trunk * Fd(trees[i], 2));
                if (hi != INF) { stairHi[i] = (float)hi; stairs[comp[i]]++; break; }
            }
        }
        // Climb trees get a second level of rooms with their own stair; the top finishes at the
        // bridge/rope height so the two reach a common floor.
        int made = 0;
        var upper = new byte[n];
        for (int i = 0; i < n; i++)
        {
            // Clusters with neither a stair nor a bridge are dropped here, and resetting comp also
            // makes the rope loop below skip their links. Nothing was drawn for them, since a
            // spiral is only drawn when it counts as a stair.
            if (comp[i] < 0 || stairs[comp[i]] == 0) { comp[i] = -1; continue; }
            V2 t = P0(trees[i]);
            Disc(kit, V(t.x, ringY[i], t.y), R, 0.35, wood);
            data.FloorSpots.Add((V3)V(t.x, ringY[i], t.y));
            // Blocks a circle 6 beyond the ring around the tree.
            Clear(data, t, R + 6);
            Lamp(kit, V(t.x + R - 0.8, ringY[i], t.y));
            made++;
            if (bridges[i].HasValue)
                Rope(kit, bridges[i].Value.Item1, bridges[i].Value.Item2, 2.2, wood, dark);
            // Upper rooms go on odd-index trees and on trees with three or more ropes, whenever
            // the set asks for an upper level.
            if (set.Upper > 0 && (i % 2 == 1 || extra[i] >= 3))
            {
                // The upper stair starts where the ground stair ended, or at a random bearing when
                // the tree has no stair.
                double yaw = !float.IsPositiveInfinity(stairHi[i]) ? stairHi[i] : rng.Rf() * TAU;
                Spiral(kit, data, t, inner, ringY[i], ringY[i] + set.Upper, 2.3, yaw, wood, dark,
                    false, set.Trunk * Fd(trees[i], 2));
                // The upper deck is 0.8 narrower than the ring.
                Disc(kit, V(t.x, ringY[i] + set.Upper, t.y), R - 0.8, 0.3, wood.Lightened(0.06));
                Chest(kit, V(t.x, ringY[i] + set.Upper, t.y) + V(Math.Cos(yaw), 0, Math.Sin(yaw)) * (R - 2.4), yaw);
                Lamp(kit, V(t.x - R + 1.8, ringY[i] + set.Upper, t.y), CAVE_GLOW);
                upper[i] = 1;
                made++;
            }
        }
        foreach (var (ai, bi) in links)
        {
            if (comp[ai] < 0 || comp[bi] < 0) continue;
            // TreeSpan reads only tree positions, ring heights and terrain height, so it repeats
            // the span that admitted this link.
            var (s0, s1) = TreeSpan(data, trees, ringY, ai, bi, R).Value;
            Rope(kit, s0, s1, 2.2, wood, dark);
            // Every 3 units along the rope, blocks a 5 radius on the ground below wherever the
            // rope is less than 24 above it.
            for (int i = 1; i < (int)(s0.DistanceTo(s1) / 3.0); i++)
            {
                Vec3 p = s0.Lerp(s1, i * 3.0 / s0.DistanceTo(s1));
                if (p.y - data.HeightAt(p.x, p.z) < 24) Clear(data, new V2(p.x, p.z), 5);
            }
            if (upper[ai] == 1 && upper[bi] == 1)
            {
                // The upper rope is pulled 0.8 in at each end so it lands on the upper deck, which
                // is 0.8 smaller than the ring.
                Vec3 lift = V(0, set.Upper, 0), fwd = (s1 - s0).Normalized() * 0.8;
                Rope(kit, s0 + lift + fwd, s1 + lift - fwd, 1.8, wood.Lightened(0.06), dark);
            }
        }
        return made;
    }

    /// <summary>
    /// Rope span between the rings of trees a and b, or null. The trees must be between 2 * radius
    /// + 7 and 52 apart (19 to 52 for radius 6). The span ends 0.4 inside each ring edge at each
    /// ring's height and must pass SpanOk with 3 headroom, and no third tree may stand within 6 of
    /// the line between the centres.
    /// </summary>
    private static (Vec3, Vec3)? TreeSpan(LocationData data, List<object[]> trees, float[] ringY,
        int a, int b, double radius)
    {
        V2 ta = P0(trees[a]), tb = P0(trees[b]);
        double dist = ta.DistanceTo(tb);
        if (a == b || dist < radius * 2 + 7 || dist > 52) return null;
        V2 dir = (tb - ta).Normalized();
        Vec3 s0 = V(ta.x + dir.x * (radius - 0.4), ringY[a], ta.y + dir.y * (radius - 0.4)),
            s1 = V(tb.x - dir.x * (radius - 0.4), ringY[b], tb.y - dir.y * (radius - 0.4));
        if (!SpanOk(data, s0, s1, 3)) return null;
        for (int k = 0; k < trees.Count; k++)
            if (k != a && k != b && Geometry2D.ClosestPointToSegment(P0(trees[k]), ta, tb).DistanceTo(P0(trees[k])) < 6)
                return null;
        return (s0, s1);
    }

    /// <summary>A raised cabin (or an open terrace with low walls) on stilts, with a stair winding
    /// round its corners. Levels = deck heights low to high.</summary>
    private static void Tower(Kit kit, LocationData data, V2 center, double yaw, double size, double[] levels, Set set)
    {
        // W is the stair and landing width; LEN is the flat run that follows each corner landing
        // after the first.
        const double W = 2.2, LEN = 2.6;
        // Stair corners sit half a stair width outside the deck: size 10 gives o = 6.1, so each
        // side of the stair square is 12.2 long.
        double o = size * 0.5 + W * 0.5;
        var basis = new Xf(Basis.Yaw(yaw), V(center.x, 0, center.y));
        // Corners in walking order; flight i runs along the side from corner i % 4 to the next, so
        // the stair winds round the deck, one side per level.
        Vec3[] corner = { V(-o, 0, -o), V(o, 0, -o), V(o, 0, o), V(-o, 0, o) };
        Col wood = set.Wood, dark = set.Dark;
        // basis maps local corners into the world; the corners and the basis origin are at height
        // 0, so this point's y is 0, while prevY is read from the terrain under it.
        Vec3 startCorner = basis * corner[0];
        double prevY = data.HeightAt(startCorner.x, startCorner.z) - 0.15;
        // Landing height at each corner, used later for the corner posts; all start at ground
        // level.
        var surfaces = new[] { prevY, prevY, prevY, prevY };
        for (int i = 0; i < levels.Length; i++)
        {
            Vec3 p = corner[i % 4], dirV = corner[(i + 1) % 4] - p, u = dirV.Normalized();
            Vec3 railSide = V(u.z, 0, -u.x) * (W * 0.5 - 0.05);
            double yVal = levels[i];
            Vec3 stepTo = p;
            // From the second flight on, a landing square at the corner and a flat LEN run come
            // first, so the flight starts 3.7 along the side.
            if (i > 0)
            {
                Deck(kit, basis * (p + V(0, prevY, 0)), new V2(W, W), 0.2, wood, yaw);
                stepTo = p + u * (W * 0.5 + LEN);
                Plank(kit, basis * (p + u * W * 0.5 + V(0, prevY, 0)), basis * (stepTo + V(0, prevY, 0)), W, 0.2, wood);
            }
            // A flight ends half a landing before the next corner, at the new deck's height: for
            // size 10 the first flight covers 11.1 horizontally and later ones 7.4.
            Vec3 landB = corner[(i + 1) % 4] - u * W * 0.5;
            Plank(kit, basis * (stepTo + V(0, prevY, 0)), basis * (landB + V(0, yVal, 0)), W, 0.2, wood.Darkened(0.08));
            Plank(kit, basis * (stepTo + railSide + V(0, prevY + 1, 0)), basis * (landB + railSide + V(0, yVal + 1, 0)),
                0.07, 0.07, dark, false);
            // Deck for this level; alternate levels are lightened by 0.04.
            Deck(kit, V(center.x, yVal, center.y), new V2(size, size), 0.3, wood.Lightened(0.04 * (i % 2)), yaw);
            data.FloorSpots.Add((V3)V(center.x, yVal, center.y));
            prevY = yVal;
            // The next corner now carries a landing at this height; with more than four levels,
            // later flights overwrite earlier entries.
            surfaces[(i + 1) % 4] = prevY;
        }
        // A last landing and stub at the corner after the final flight, at the top deck's height.
        Vec3 hp = corner[levels.Length % 4], hu = corner[(levels.Length + 1) % 4] - hp; Vec3 hatch = hu.Normalized();
        Deck(kit, basis * (hp + V(0, prevY, 0)), new V2(W, W), 0.2, wood, yaw);
        Plank(kit, basis * (hp + hatch * W * 0.5 + V(0, prevY, 0)),
            basis * (hp + hatch * (W * 0.5 + LEN) + V(0, prevY, 0)), W, 0.2, wood);
        double inner = size * 0.5 - 0.3;
        foreach (var c in new[] { V(-inner, 0, -inner), V(inner, 0, -inner), V(inner, 0, inner), V(-inner, 0, inner) })
        {
            var wp = basis * c;
            // Inner corner posts rise 2.6 above the top deck to carry the roof, or 0.4 as wall
            // stubs when the tower is open.
            Post(kit, data, new V2(wp.x, wp.z), prevY + (set.Open ? 0.4 : 2.6), set.Post, dark);
        }
        for (int i = 0; i < 4; i++)
        {
            var wp = basis * corner[i];
            // Corner-landing posts end at each landing's height; corner 0 keeps its ground height,
            // so its post is a short stub.
            Post(kit, data, new V2(wp.x, wp.z), surfaces[i], 0.16, dark);
        }
        kit.Base = new Xf(Basis.Yaw(yaw), V(center.x, prevY, center.y));
        // Open towers get four low walls round the top, alternately 1.6 and 2.5 tall, each with a
        // skirt box centred halfway between startCorner's height and the first level. Closed
        // towers get a roof 3.5 above the top deck instead.
        if (set.Open)
        {
            for (int i = 0; i < 4; i++)
            {
                Basis a = Basis.Yaw(i * PI * 0.5);
                kit.Box(V(size * 0.45, 1.6 + 0.9 * (i % 2), 0.6), dark,
                    a * V(-size * 0.22, 0.8 + 0.45 * (i % 2), -size * 0.5 + 0.3), true,
                    V(0, i * PI * 0.5, 0));
                kit.Box(V(size * 0.6, levels[0] - startCorner.y + 0.2, 0.7), wood.Darkened(0.12),
                    a * V(size * 0.2, -(prevY - startCorner.y) + (levels[0] - startCorner.y) * 0.5, -size * 0.5 + 0.35), true,
                    V(0, i * PI * 0.5, 0));
            }
        }
        else
            kit.Roof(V(size + 1, 1.8, size + 1), set.HasRoof ? set.Roof : wood, V(0, 3.5, 0), Vec3.ZERO);
        Chest(kit, V(center.x, prevY, center.y), yaw + 0.6);
        // One lamp per level, at the same inner corner of each deck.
        for (int i = 0; i < levels.Length; i++)
            Lamp(kit, basis * V(inner - 0.6, levels[i], -inner + 0.6));
    }

    /// <summary>
    /// Cabins on stilts in shallow liquid or at the shore, then ropes between their top decks.
    /// Returns two per tower, one per deck.
    /// </summary>
    private static int StiltTowers(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        var done = new List<V2>();
        var tops = new List<double>();
        double size = 10;
        for (int tries = 0; tries < 4000 && done.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 pos = middle + dir * Math.Sqrt(rng.Rf()) * 135;
            double y = data.HeightAt(pos.x, pos.y);
            // Ground must lie between 0.7 below and 5 above the liquid level, off blocks and at
            // least 10 from a path.
            if (y < data.LiquidLevel - 0.7 || y > data.LiquidLevel + 5 || data.IsBlocked(pos.x, pos.y)
                || data.PathDistanceAt(pos.x, pos.y) < 10) continue;
            bool fits = true;
            // Eight samples 9.5 out (half the size plus 4.5) must stay within 1 of the centre
            // height, unblocked and at least 2.5 from a path.
            for (int i = 0; i < 8; i++)
            {
                V2 q = pos + V2.FromAngle(TAU * i / 8) * (size * 0.5 + 4.5);
                if (Math.Abs(data.HeightAt(q.x, q.y) - y) > 1 || data.IsBlocked(q.x, q.y)
                    || data.PathDistanceAt(q.x, q.y) < 2.5) fits = false;
            }
            // Towers keep 30 apart and 13 from any giant spot; the altar and spawn are avoided
            // below.
            foreach (var p in done) if (p.DistanceTo(pos) < 30) fits = false;
            foreach (var kv in data.GiantSpots) foreach (var sp in kv.Value)
                if (P0(sp).DistanceTo(pos) < 13) fits = false;
            if (!fits || pos.DistanceTo(data.Altar) < 30 || pos.DistanceTo(data.Spawn) < 22) continue;
            // Decks are measured from the liquid surface when the ground lies below it, so a tower
            // standing in water has decks 3.2 and 6.4 above the surface.
            double dry = GD.maxf(y, data.LiquidLevel);
            var levels = new[] { dry + 3.2, dry + 6.4 };
            Tower(kit, data, pos, rng.Rf() * TAU, size, levels, set);
            Clear(data, pos, size + 1);
            done.Add(pos); tops.Add(levels[1]);
        }
        int links = 0;
        for (int i = 0; i < done.Count; i++)
            for (int j = i + 1; j < done.Count; j++)
            {
                // Only pairs within 46 are joined, with at most five ropes in all, and SpanOk must
                // still pass between the top-deck edges.
                if (done[i].DistanceTo(done[j]) > 46 || links >= 5) continue;
                V2 d = (done[j] - done[i]).Normalized();
                Vec3 s0 = V(done[i].x + d.x * (size * 0.5 - 0.4), tops[i], done[i].y + d.y * (size * 0.5 - 0.4));
                Vec3 s1 = V(done[j].x - d.x * (size * 0.5 - 0.4), tops[j], done[j].y - d.y * (size * 0.5 - 0.4));
                if (!SpanOk(data, s0, s1, 3)) continue;
                Rope(kit, s0, s1, 2.0, set.Wood, set.Dark);
                links++;
            }
        return done.Count * 2;
    }

    /// <summary>
    /// Stair towers standing below a cliff, whose top deck matches the cliff top and is joined to
    /// it by a plank. Returns the total number of tower levels.
    /// </summary>
    private static int Scaffolds(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        var placed = new List<V2>();
        int floors = 0;
        const double size = 9;
        // Distance from the centre to the stair corners: 6.7 for size 9.
        double o = size * 0.5 + 2.2;
        for (int tries = 0; tries < 6000 && placed.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 pos = middle + dir * Math.Sqrt(rng.Rf()) * 135;
            double y = data.HeightAt(pos.x, pos.y);
            if (data.IsBlocked(pos.x, pos.y) || data.PathDistanceAt(pos.x, pos.y) < size
                || (data.Liquid != "none" && y < data.LiquidLevel + 0.5)) continue;
            bool flat = true;
            for (int i = 0; i < 8; i++)
            {
                V2 q = pos + V2.FromAngle(TAU * i / 8) * (size - 0.5);
                if (Math.Abs(data.HeightAt(q.x, q.y) - y) > 1.2 || data.IsBlocked(q.x, q.y)) flat = false;
            }
            // Towers keep at least 45 apart.
            foreach (var p in placed) if (p.DistanceTo(pos) < 45) flat = false;
            if (!flat) continue;
            for (int k = 0; k < 8; k++)
            {
                // Bearings are offset by the try count, so different tries start from different
                // directions.
                V2 dx = V2.FromAngle(TAU * k / 8 + tries);
                V2 land = pos + dx * (o + 4.5);
                double ly = data.HeightAt(land.x, land.y);
                // A bearing is accepted when ground 11.2 out (o + 4.5) is 8 to 20 above the foot
                // and level for 4 more, the ground 7.5 out is no more than 1.5 above the foot, and
                // the landing is free.
                if (ly - y < 8 || ly - y > 20 || Math.Abs(data.HeightAt(land.x + dx.x * 4, land.y + dx.y * 4) - ly) > 1
                    || data.HeightAt(pos.x + dx.x * (o + 0.8), pos.y + dx.y * (o + 0.8)) > y + 1.5
                    || data.IsBlocked(land.x, land.y)) continue;
                // Enough levels that none rises more than 3.2, spaced evenly so the last equals
                // the cliff height: a rise of 10 gives 4 levels at 2.5, 5, 7.5 and 10 above the
                // foot.
                int n = (int)Math.Ceiling((ly - y) / 3.2);
                var heights = new double[n];
                for (int i = 1; i < n + 1; i++) heights[i - 1] = y + (ly - y) * i / n;
                // outs[k] is the outward direction of the tower side starting at corner k. The
                // loop picks, among four quarter-turn yaws from the cliff bearing, one that turns
                // outs[(n + 1) % 4] onto dx with a dot above 0.9; if none does, the yaw stays 0.
                int corner = (n + 1) % 4;
                var outs = new[] { V(0, 0, -1), V(1, 0, 0), V(0, 0, 1), V(-1, 0, 0) };
                double best = 0;
                for (int i = 0; i < 4; i++)
                {
                    double a = Math.Atan2(-dx.y, dx.x) + i * PI * 0.5;
                    if ((Basis.Yaw(a) * outs[corner]).x * dx.x + (Basis.Yaw(a) * outs[corner]).z * dx.y > 0.9) best = a;
                }
                Tower(kit, data, pos, best, size, heights, set);
                // Plank at the cliff height from 4.2 out from the tower centre to 1.5 past the
                // sampled landing, 12.7 out.
                Plank(kit, V(pos.x + dx.x * (size * 0.5 - 0.3), ly, pos.y + dx.y * (size * 0.5 - 0.3)),
                    V(land.x + dx.x * 1.5, ly + 0.1, land.y + dx.y * 1.5), 2.4, 0.22, set.Wood);
                Clear(data, pos, size + 1);
                placed.Add(pos); floors += n;
                break;
            }
        }
        return floors;
    }

    /// <summary>
    /// Stone ledges along a cliff wall, with a ramp down to the ground at one end and, when one
    /// fits, a ramp up to the cliff top at the other. Returns the number of ledges made.
    /// </summary>
    private static int Shelves(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        Col stone = set.Stone, dark = set.Dark;
        double minRise = set.MinRise;
        var sites = new List<V2>();
        for (int tries = 0; tries < 9000 && sites.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 pos = middle + dir * Math.Sqrt(rng.Rf()) * 140;
            double y = data.HeightAt(pos.x, pos.y);
            // The site must be free, at least 3 from a path, above any liquid, and level over 3 in
            // x and z.
            if (data.IsBlocked(pos.x, pos.y) || data.PathDistanceAt(pos.x, pos.y) < 3
                || (data.Liquid != "none" && y < data.LiquidLevel + 0.5)
                || Math.Abs(data.HeightAt(pos.x + 3, pos.y) - y) > 1
                || Math.Abs(data.HeightAt(pos.x, pos.y + 3) - y) > 1) continue;
            bool overlap = false;
            // Ledges stay at least 42 apart.
            foreach (var s in sites) if (s.DistanceTo(pos) < 42) overlap = true;
            if (overlap) continue;
            // The ground has to stay low right beside the site and rise at least minRise
            // a little further out, or there's no wall for a ledge.
            for (int k = 0; k < 8; k++)
            {
                V2 r = V2.FromAngle(TAU * k / 8 + tries);
                if (data.HeightAt(pos.x + r.x * 3, pos.y + r.y * 3) > y + 1.5
                    || data.HeightAt(pos.x + r.x * 7, pos.y + r.y * 7) < y + minRise
                    || data.HeightAt(pos.x + r.x * 10, pos.y + r.y * 10) < y + minRise) continue;
                double upY = data.HeightAt(pos.x + r.x * 9, pos.y + r.y * 9);
                // The ledge stands at half the wall's height 9 out, held between 4.5 and 8: a wall
                // 12 high gives a rung 6 above the foot, one 20 high gives 8.
                double rung = y + GD.clampf((upY - y) * 0.5, 4.5, 8);
                V2 perp = r.Orthogonal();

                // Grow the ledge sideways while the ground stays below it and the wall above it.
                var range = new int[2];
                // Each end steps out in 4-unit slabs, up to 5 per side, and stops at the first
                // slab whose ground rises within 3.5 of the rung, whose wall 8 further in drops
                // below rung + 1.5, or that is blocked.
                for (int end = 0; end < 2; end++) for (int j = 1; j < 6; j++)
                {
                    V2 s = pos + perp * 4 * j * (end == 1 ? 1 : -1);
                    if (data.HeightAt(s.x, s.y) > rung - 3.5 || data.HeightAt(s.x + r.x * 8, s.y + r.y * 8) < rung + 1.5
                        || data.IsBlocked(s.x, s.y)) break;
                    range[end] = j * (end == 1 ? 1 : -1);
                }
                // At least four slabs in all, the centre one included.
                if (range[1] - range[0] + 1 < 4) continue;
                // A slope off one end has to reach the ground below, or the site is dropped.
                object[] down = null;
                double side = 1;
                // The descending slope is tried off the positive end first, starting 2 past the
                // end slab's centre and 1.5 toward the wall; side records which end succeeded.
                foreach (double s in new[] { 1.0, -1.0 })
                {
                    if (down != null) continue;
                    V2 a = pos + perp * (4 * (s > 0 ? range[1] : range[0]) + 2 * s) + r * 1.5;
                    down = SlopeRun(data, a, perp * s, rung, false, V2.ZERO);
                    side = s;
                }
                if (down == null) continue;
                // The optional rising slope leaves from the opposite end, heading the other way.
                V2 top = pos + perp * (4 * (side > 0 ? range[0] : range[1]) - 2 * side) + r * 1.5;
                // An optional slope from the other end up to the ground above the wall.
                object[] up = SlopeRun(data, top, perp * -side, rung, true, r);
                // Slabs are turned so their long side runs along the wall.
                double yaw = Math.Atan2(perp.x, perp.y);

                // Lay the ledge slabs side by side along the wall.
                bool flat = true;
                // Stone's fourth component is forced to 1 for the slabs and ramps.
                stone = new Col(stone.r, stone.g, stone.b, 1);
                for (int i = range[0]; i < range[1] + 1; i++)
                {
                    // Slab centres sit 3 toward the wall from the site line, 4 apart; each gets a
                    // Block collider slightly smaller than its rock cladding.
                    V2 s = pos + perp * 4 * i + r * 3;
                    kit.Base = new Xf(Basis.Yaw(yaw), V(s.x, rung, s.y));
                    // True when the wall lies on the slab's local +x side; Ledge puts its buttress
                    // on that side.
                    bool wallX = r.Dot(new V2(Math.Cos(yaw), -Math.Sin(yaw))) > 0;
                    if (flat)
                    {
                        kit.Block(V(6.6, 0.7, 4.25), V(0, -0.35, 0));
                        Ledge(kit, rng, V(6.8, 0.8, 4.4), stone.Darkened(0.06 * (System.Math.Abs(i) % 3)), dark, wallX);
                    }
                    Clear(data, pos + perp * 4 * i, 4.5);
                }
                var a2 = (V2)down[0]; var b2 = (V2)down[1];
                RockRamp(kit, rng, V(a2.x, rung, a2.y), V(b2.x, (double)down[2], b2.y), 3, stone, dark);
                Clear(data, a2.Lerp(b2, 0.5), 6);
                if (up != null)
                {
                    var a3 = (V2)up[0]; var b3 = (V2)up[1];
                    RockRamp(kit, rng, V(a3.x, rung, a3.y), V(b3.x, (double)up[2], b3.y), 3, stone, dark);
                    V2 lip = b3 + r * 3.2;
                    kit.Base = new Xf(Basis.Yaw(yaw), V(lip.x, (double)up[2], lip.y));
                    kit.Block(V(8, 0.6, 3.4), V(0, -0.3, 0));
                    Ledge(kit, rng, V(8.2, 0.7, 3.6), stone, dark, true);
                }
                // Middle of the ledge along the wall, 4.6 toward it: the chest, the lamp 3 further
                // along and the floor spot go here.
                var cp0 = pos + perp * 2.0 * (range[0] + range[1]) + r * 4.6;
                Chest(kit, V(cp0.x, rung, cp0.y), yaw + PI * 0.5);
                Lamp(kit, V(cp0.x + perp.x * 3, rung, cp0.y + perp.y * 3), set.HasGlow ? set.Glow : LAMP);
                data.FloorSpots.Add((V3)V(cp0.x, rung, cp0.y));
                sites.Add(pos);
                break;
            }
        }
        return sites.Count;
    }

    /// <summary>Rock cladding under a ledge slab, with a buttress toward the wall side.</summary>
    private static void Ledge(Kit kit, GodotRng rng, Vec3 size, Col stone, Col dark, bool wallX)
    {
        // Main cladding: a chiselled unit rock scaled to roughly the slab's footprint, given a
        // slight random turn and hung 1.2 slab heights below the top so the slab seems to rest on
        // rock.
        var mesh = Shapes.Chisel(rng, Vec3.ONE, rng.RandiRange(7, 10), 5, 8);
        Xf over = new Xf(Basis.Yaw(rng.Rr(-0.12, 0.12)).Scaled(V(size.x * 0.52, size.y * 1.35, size.z * 0.55)), V(0, -size.y * 1.2, 0));
        kit.Shape(mesh, stone.Darkened(0.12), over, stone.Lightened(0.06), 0.035);
        double sign = wallX ? 1 : -1;
        // Buttress, offset 22% of the slab width toward the wall side and hung lower, in the
        // darker colour.
        var butt = new Xf(Basis.Yaw(rng.Rf() * TAU).Scaled(V(size.x * 0.28, 1.5, size.z * 0.36)), V(sign * size.x * 0.22, -size.y - 1.2, 0));
        kit.Shape(Shapes.Chisel(rng, Vec3.ONE, 8, 5, 7), dark, butt, stone.Darkened(0.08), 0.035);
    }

    /// <summary>A solid ramp between two points, dressed with chunky rock slabs and with rock
    /// supports under its higher parts.</summary>
    private static void RockRamp(Kit kit, GodotRng rng, Vec3 a, Vec3 b, double width, Col stone, Col dark)
    {
        // The walking surface is one collider plank 0.6 thick; the chiselled slabs on it are
        // visual only.
        SolidPlank(kit, a, b, width, 0.6);
        Vec3 d = b - a;
        double yaw = Math.Atan2(d.x, d.z);
        // One slab per 1.25 of length, at least two, each centred in its share: a 10 long ramp
        // gets 8 slabs.
        long n = Math.Max((long)(d.Length() / 1.25), 2);
        for (long i = 0; i < n; i++)
        {
            Vec3 p = a.Lerp(b, (i + 0.5) / n);
            kit.Base = new Xf(Basis.Yaw(yaw + rng.Rr(-0.12, 0.12)), p);
            var slab = Basis.IDENTITY.Scaled(V(width * 0.55, 0.42, d.Length() / n * 0.62));
            Col c = stone.Darkened(rng.Rr(0, 0.15));
            kit.Shape(Shapes.Chisel(rng, Vec3.ONE, 7, 4, 7), c.Darkened(0.15),
                new Xf(slab, V(0, -0.3, 0)), c, 0.035);
        }
        // Supports go under every third slab position, at (3i + 1.5) / n; for n = 8 that is t =
        // 0.1875 and 0.5625. A support is skipped where the ramp stands less than 1.2 above its
        // lower end.
        for (long i = 0; i < System.Math.Max(n / 3, 1); i++)
        {
            Vec3 p = a.Lerp(b, (i * 3 + 1.5) / n);
            double h = GD.maxf(p.y - GD.minf(a.y, b.y), 0);
            if (h < 1.2) continue; // too low to need a support
            kit.Base = new Xf(Basis.Yaw(rng.Rf() * TAU), V(p.x, p.y - h * 0.5 - 0.4, p.z));
            kit.Shape(Shapes.Chisel(rng, Vec3.ONE, 8, 5, 7), dark,
                new Xf(Basis.IDENTITY.Scaled(V(width * 0.45, h * 0.55, 1.0)), Vec3.ZERO), stone.Darkened(0.1), 0.035);
        }
    }

    /// <summary>Finds a straight ramp from `from` along `dir` at the stair slope, down to the ground
    /// or (rising) up to the ground beside `wall`; 6 to 30 long. Returns start, end and end height,
    /// or null.</summary>
    private static object[] SlopeRun(LocationData data, V2 from, V2 dir, double y, bool rising, V2 wall)
    {
        // Solves for the run at which a SLOPE-grade ramp meets the terrain: four rounds of
        // sampling at the current guess and setting through = |ground - y| / SLOPE. Descending
        // from y 10 with ground 8 at the start gives 5.26 first; ground 6 there gives 10.5 next,
        // and so on.
        double through = 0, ny = y;
        for (int k = 0; k < 4; k++)
        {
            V2 p = from + dir * through;
            // Rising ramps read the ground 6.5 toward the wall, on the cliff top beside the ramp
            // rather than under it.
            if (rising) ny = data.HeightAt(p.x + wall.x * 6.5, p.y + wall.y * 6.5);
            else ny = data.HeightAt(p.x, p.y);
            through = Math.Abs(ny - y) / SLOPE;
        }
        // Rejected when the run is under 6 or over 30, or when its end is not at least 1.5 below
        // the start (descending) or above it (rising).
        if (through < 6 || through > 30 || (rising ? ny < y + 1.5 : ny > y - 1.5)) return null;
        V2 end = from + dir * through;
        // The end must be free and, where there is a liquid, at least 0.4 above its level.
        if (data.IsBlocked(end.x, end.y) || (data.Liquid != "none" && data.HeightAt(end.x, end.y) < data.LiquidLevel + 0.4))
            return null;
        // A rising ramp also needs the cliff top level 9 toward the wall from its end.
        if (rising && Math.Abs(data.HeightAt(end.x + wall.x * 9, end.y + wall.y * 9) - ny) > 1) return null;
        for (int i = 1; i < (int)(through / 2.0); i++)
        {
            V2 q = from + dir * i * 2.0;
            double at = GD.lerpf(y, ny, i * 2.0 / through);
            // Every 2 units the ramp must clear the terrain by 0.3, except in its last 2.5 where
            // it meets the ground; a rising ramp must clear by 2.5 at every sample.
            if ((data.HeightAt(q.x, q.y) > at - 0.3 && i * 2.0 < through - 2.5)
                || (rising && data.HeightAt(q.x, q.y) > at - 2.5)) return null;
        }
        // Returns start, end, and the end height nudged 0.1 up when rising or 0.1 down when
        // descending.
        return new object[] { from, end, ny + (rising ? 0.1 : -0.1) };
    }

    /// <summary>Raised stone causeways: ramps up to one or more flat spans over low ground, then a
    /// ramp back down to level ground ahead.</summary>
    private static int Causeways(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        Col stone = set.Stone, dark = set.Dark;
        var plans = set.Plans;
        var placed = new List<V2>();
        int made = 0;
        const double deck = 6.0;
        for (int tries = 0; tries < 9000 && placed.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            // Start point within 130 of the middle, with a random road direction.
            V2 from = middle + dir * Math.Sqrt(rng.Rf()) * 130;
            V2 road = V2.FromAngle(rng.Rf() * TAU);
            var plan = plans[tries % plans.Length];
            double y = data.HeightAt(from.x, from.y);
            // The start must be free, at least 4 from a path, above any liquid, and level with the
            // ground 3 behind it.
            if (data.IsBlocked(from.x, from.y) || data.PathDistanceAt(from.x, from.y) < 4
                || (data.Liquid != "none" && y < data.LiquidLevel + 0.5) || Math.Abs(data.HeightAt(from.x - road.x * 3, from.y - road.y * 3) - y) > 0.8) continue;
            // Points along the road: position, deck height, and whether the segment starting there
            // is a raised span (true) or a ramp (false).
            var pts = new List<(V2, double, bool)> { (from, y - 0.1, false) };
            V2 cur = from; double curY = y; bool ok = true;
            foreach (double target in plan)
            {
                double gy = y + target;
                // Each ramp is as long as SLOPE allows for its height change; plan [6] from level
                // ground gives a 15.8 ramp, then a flat span of 9 to 13.
                cur += road * Math.Abs(gy - curY) / SLOPE; curY = gy;
                pts.Add((cur, curY, true));
                cur += road * rng.Rr(9, 13);
                pts.Add((cur, curY, false));
            }
            bool crossed = false;
            // Walks 4 to 59 ahead to the first point where the ground is no longer below a SLOPE
            // descent from the last span. That point ends the causeway only if it lies within 0.5
            // of the descent, at least 8 out, free, above any liquid and level ahead; the walk
            // stops at the first such point either way.
            for (int i = 4; i < 60; i++)
            {
                V2 beyond = cur + road * i;
                double ground = curY - i * SLOPE, bh = data.HeightAt(beyond.x, beyond.y);
                if (bh < ground - 0.05) continue;
                crossed = bh - ground < 0.5 && i >= 8
                    && !data.IsBlocked(beyond.x, beyond.y)
                    && (data.Liquid == "none" || bh > data.LiquidLevel + 0.5)
                    && Math.Abs(data.HeightAt(beyond.x + road.x * 3, beyond.y + road.y * 3) - bh) < 0.9;
                pts.Add((beyond, bh - 0.1, false)); break;
            }
            if (!crossed) continue;
            V2 exit = cur + road * 4;
            // The point 4 past the last span must stay within 146 of the middle.
            if (exit.DistanceTo(middle) > 146) continue;
            // Every segment is sampled every 2 units: its interior must clear the terrain by 0.3,
            // and no sample may be blocked. On raised spans the ground must also stay 1.2 below
            // the deck.
            int valid = 0, graded = 0;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                V2 p = pts[i].Item1, q = pts[i + 1].Item1;
                double len = p.DistanceTo(q);
                for (int j = 1; j < (int)(len / 2.0); j++)
                {
                    V2 r = p.Lerp(q, j * 2.0 / len);
                    double d = GD.lerpf(pts[i].Item2, pts[i + 1].Item2, j * 2.0 / len);
                    double g = data.HeightAt(r.x, r.y);
                    if (g > d - 0.3 && j * 2.0 > 2.5 && j * 2.0 < len - 2.5) ok = false;
                    if (data.IsBlocked(r.x, r.y)) ok = false;
                    if (pts[i].Item3)
                    {
                        graded++;
                        if (g < d - 3.4) valid++;
                        if (g > d - 1.2) ok = false;
                    }
                }
            }
            foreach (var p in placed) if (p.DistanceTo(from.Lerp(cur, 0.5)) < 46) ok = false;
            // valid * 10 < graded * 7 means fewer than 70% of raised-span samples clear by 3.4;
            // with 5 samples, 4 are needed. A plan with no raised samples is rejected too.
            if (!ok || graded == 0 || valid * 10 < graded * 7) continue;
            double yaw = Math.Atan2(road.x, road.y);
            // Offset from the road centre to where span piers stand, 0.6 inside the deck edge.
            var side = road.Orthogonal() * (deck * 0.5 - 0.6);
            for (int i = 0; i < pts.Count - 1; i++)
            {
                V2 p = pts[i].Item1, q = pts[i + 1].Item1;
                // Deck plank for each segment, 6 wide; raised spans are thicker, 1.3 against 1.0.
                Plank(kit, V(p.x, pts[i].Item2, p.y), V(q.x, pts[i + 1].Item2, q.y), deck,
                    pts[i].Item3 ? 1.3 : 1.0, stone.Darkened(0.05 * (i % 2)));
                // Ramps get curbs on both sides and, when longer than 9, one solid pier under
                // their middle.
                if (!pts[i].Item3)
                {
                    foreach (double s in new[] { -1.0, 1.0 })
                    {
                        V2 rSide = road.Orthogonal() * s * (deck * 0.5 - 0.3);
                        Plank(kit, V(p.x + rSide.x, pts[i].Item2 + 0.6, p.y + rSide.y),
                            V(q.x + rSide.x, pts[i + 1].Item2 + 0.6, q.y + rSide.y),
                            0.6, 0.6, dark, false);
                    }
                    if (p.DistanceTo(q) > 9)
                        Post(kit, data, p.Lerp(q, 0.5), (pts[i].Item2 + pts[i + 1].Item2) * 0.5 - 0.9, 1.1, dark, true);
                }
                // Clears every 4 units along the segment, clamped to its end.
                for (int j = 0; j < (int)(p.DistanceTo(q) / 4.0) + 1; j++)
                    Clear(data, p.Lerp(q, GD.minf(j * 4.0 / p.DistanceTo(q), 1)), 5);
                if (pts[i].Item3)
                {
                    // Raised spans stand on four solid piers at their corners, with a low wall
                    // along each side.
                    foreach (var p3 in new[] { p + side, p - side, q + side, q - side })
                        Post(kit, data, p3, pts[i].Item2 - 0.5, 1.0, dark, true);
                    V2 mid = p.Lerp(q, 0.5);
                    kit.Base = new Xf(Basis.Yaw(yaw), V(mid.x, pts[i].Item2, mid.y));
                    // Each wall box is half the span long, centred at mid-span.
                    foreach (double s in new[] { -1.0, 1.0 })
                        kit.Box(V(0.6, 0.9, p.DistanceTo(q) * 0.5), dark, V(s * (deck * 0.5 - 0.3), 0.45, 0), false, default);
                    if (set.HasMoss)
                        for (int i2 = 0; i2 < 4; i2++)
                        {
                            double m = (deck * 0.5 - 0.9) * (i2 % 2 == 0 ? 1 : -1);
                            kit.Ball(rng.Rr(0.4, 0.7), set.Moss,
                                V(m, 0.05, (i2 - 1.5) * p.DistanceTo(q) * 0.22), V(1.3, 0.3, 1.6));
                        }
                    Lamp(kit, V(mid.x + side.x, pts[i].Item2, mid.y + side.y), set.HasGlow ? set.Glow : LAMP);
                    data.FloorSpots.Add((V3)V(mid.x, pts[i].Item2, mid.y));
                    // made counts raised spans, not causeways.
                    ++made;
                }
            }
            // pts[Count - 3] is the start of the last raised span, since each plan entry adds two
            // points and one landing point ends the list; the chest stands 2 back along the road
            // from it.
            var cp = pts[pts.Count - 3];
            Chest(kit, V(cp.Item1.x - road.x * 2, cp.Item2, cp.Item1.y - road.y * 2), yaw);
            placed.Add(from.Lerp(cur, 0.5));
        }
        return made;
    }

    /// <summary>Floating stone islands reached by a slab bridge or a geyser from the ground, with
    /// smaller islands branching off.</summary>
    private static int SkyIsles(LocationData data, Built built, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        var isles = new List<(Vec3, double)>();
        for (int tries = 0; tries < 5000 && isles.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 at = middle + dir * Math.Sqrt(rng.Rf()) * 140;
            double r = rng.Rr(6, 9);
            // Islands alternate in kind: with an odd count so far, the next is a low field island
            // close beside its ground point and reached by a geyser; otherwise it is a higher
            // island reached by a slab bridge.
            bool fieldIsle = isles.Count % 2 == 1;
            // Keeps 42 from the altar, 30 from spawn and 14 beyond each site's radius.
            bool reserved = at.DistanceTo(data.Altar) < 42 || at.DistanceTo(data.Spawn) < 30;
            foreach (var s in data.Sites) if (s.Pos.DistanceTo(at) < s.Radius + 14) reserved = true;
            if (reserved) continue;
            for (int k = 0; k < 12; k++)
            {
                V2 d = V2.FromAngle(TAU * k / 12 + tries);
                double gap = fieldIsle ? 3.5 : rng.Rr(15, 25);
                V2 land = at + d * (r + gap);
                double ay = data.HeightAt(land.x, land.y);
                if (ay < -20 || data.IsBlocked(land.x, land.y) || data.PathDistanceAt(land.x, land.y) < 2
                    || Math.Abs(data.HeightAt(land.x + d.x * 3, land.y + d.y * 3) - ay) > 0.8) continue;
                // Bridge islands sit at 90% of the height a SLOPE stair could climb over the gap,
                // so a 20 gap gives 6.84 above the landing.
                double by = ay + (fieldIsle ? rng.Rr(9, 13) : gap * SLOPE * 0.9);
                // Ground under the island's centre must be at least 5 below its top.
                if (data.HeightAt(at.x, at.y) > by - 5) continue;
                bool clear = true;
                foreach (var (ip, ir) in isles)
                    if (new V2(ip.x, ip.z).DistanceTo(at) < r + ir + 14) clear = false;
                var start = V(at.x + d.x * (r - 0.6), by, at.y + d.y * (r - 0.6));
                // Islands keep 14 clear between their rims; bridge islands also need a clear span,
                // checked 2.4 above both ends, which gives 2.4 of clearance.
                if (!clear || (!fieldIsle && !SpanOk(data, V(land.x, ay + 2.4, land.y), start + V(0, 2.4, 0), 0))) continue;
                Isle(kit, data, V(at.x, by, at.y), r, set, rng, fieldIsle);
                if (fieldIsle) Geyser(built, kit, V(land.x, ay, land.y), by - ay,
                    new Col(0.8, 0.6, 1, 0.22), set.Dark);
                else SlabChain(kit, V(land.x, ay + 0.1, land.y), start, set.Stone, set.Glow);
                isles.Add((V(at.x, by, at.y), r)); break;
            }
        }
        int n = isles.Count;
        // Only first-pass islands with even index, the bridge islands, get branches; n is fixed
        // first, so branches never branch. Each tries up to 12 random directions and keeps the
        // first that fits.
        for (int i = 0; i < n; i++) if (i % 2 != 1) for (int k = 0; k < 12; k++)
        {
            V2 d = V2.FromAngle(rng.Rf() * TAU);
            // Branch bridge 15 to 23 long to an island of radius 5 to 7, rising 85% of what SLOPE
            // allows: a 20 bridge rises 6.46.
            double len = rng.Rr(15, 23), st = rng.Rr(5, 7);
            var (sp, ri) = isles[i];
            V2 pos = new V2(sp.x, sp.z) + d * (ri + len + st);
            double ty = sp.y + len * SLOPE * 0.85;
            // A branch needs 5 of clearance below, must stay within 210 of the middle and more
            // than 42 from the altar, and keep clear of sites and other islands.
            bool ok = data.HeightAt(pos.x, pos.y) < ty - 5 && pos.DistanceTo(middle) < 210 && pos.DistanceTo(data.Altar) > 42;
            foreach (var s in data.Sites) if (s.Pos.DistanceTo(pos) < s.Radius + 12) ok = false;
            foreach (var (ip, ir) in isles)
                if (new V2(ip.x, ip.z).DistanceTo(pos) < st + ir + 8) ok = false;
            var a = sp + V(d.x, 0, d.y) * (ri - 0.6);
            var b = V(pos.x - d.x * (st - 0.6), ty, pos.y - d.y * (st - 0.6));
            if (!ok || !SpanOk(data, a + V(0, 2.4, 0), b + V(0, 2.4, 0), 0)) continue;
            Isle(kit, data, V(pos.x, ty, pos.y), st, set, rng, true);
            SlabChain(kit, a, b, set.Stone, set.Glow);
            isles.Add((V(pos.x, ty, pos.y), st)); break;
        }
        // Counts every island, branches included.
        return isles.Count;
    }

    /// <summary>
    /// Stepping-slab bridge: one collider plank 2.8 wide under visible slabs that each fill the
    /// middle 86% of their share and alternate 3.3 and 2.7 wide, with a glowing cone hanging under
    /// every other slab. A 16 long chain gets 5 slabs.
    /// </summary>
    private static void SlabChain(Kit kit, Vec3 a, Vec3 b, Col stone, Col glow)
    {
        long n = Math.Max((long)(a.DistanceTo(b) / 3.2), 2);
        SolidPlank(kit, a, b, 2.8, 0.5);
        for (long i = 0; i < n; i++)
        {
            Vec3 x = a.Lerp(b, (i + 0.07) / n), y = a.Lerp(b, (i + 0.93) / n);
            Plank(kit, x, y, 3.3 - 0.6 * (i % 2), 0.55, stone.Darkened(0.07 * (i % 3)), false);
            if (i % 2 == 0)
            {
                kit.Base = new Xf(Basis.IDENTITY, (x + y) * 0.5);
                kit.Cylinder(0.45, 0, 1.6, 5, glow, V(0, -1.4, 0), false, V(PI, 0, 0));
            }
        }
    }

    /// <summary>
    /// Floating island with its top at at: a stone Disc deck, two dark tapered cylinders below for
    /// the underside, and glowing spikes at half the radius from the centre along a random bearing.
    /// Rich islands get a taller spike and a chest. It clears r + 2 around itself and records its
    /// top as a floor spot.
    /// </summary>
    private static void Isle(Kit kit, LocationData data, Vec3 at, double r, Set set, GodotRng rng, bool rich)
    {
        Disc(kit, at, r, 1, set.Stone);
        kit.Base = new Xf(Basis.IDENTITY, at);
        kit.Cylinder(0.4, r * 0.9, r * 1.1, 7, set.Dark, V(0, -1 - r * 0.55, 0));
        kit.Cylinder(0.2, r * 0.45, r * 0.8, 6, set.Dark.Darkened(0.15), V(r * 0.3, -1 - r * 1.3, r * 0.2));
        double yaw = rng.Rf() * TAU;
        kit.Base = new Xf(Basis.Yaw(yaw), at);
        kit.Cylinder(0.7, 0, rich ? 4.5 : 3, 5, set.Glow, V(r * 0.5, rich ? 2.2 : 1.5, 0));
        kit.Cylinder(0.45, 0, 2.4, 5, set.Glow, V(r * 0.5 + 0.9, 1.2, 0.5), false, V(0, 0, -0.4));
        if (rich) Chest(kit, at + V(-r * 0.4, 0, 0).Rotated(Vec3.UP, yaw), yaw);
        Clear(data, new V2(at.x, at.z), r + 2);
        data.FloorSpots.Add((V3)at);
    }

    /// <summary>
    /// Registers a geyser at at in built.Geysers and draws its rim. Power is sqrt(44 * (rise + 3)),
    /// so a rise of 10 gives about 23.9; ColumnHeight is rise + 2.
    /// </summary>
    private static void Geyser(Built built, Kit kit, Vec3 at, double rise, Col color, Col rim)
    {
        built.Geysers.Add(new Geyser { Position = at, Power = (float)Math.Sqrt(44 * (rise + 3)),
            Rise = (float)rise, ColumnHeight = (float)(rise + 2), Color = color });
        // Seven rim stones on a 2.1 circle, alternately 0.5 and 0.8 tall.
        for (int i = 0; i < 7; i++)
        {
            double yaw = TAU * i / 7;
            kit.Base = new Xf(Basis.Yaw(yaw), at + V(Math.Cos(yaw), 0, Math.Sin(yaw)) * 2.1);
            kit.Box(V(0.9, 0.5 + 0.3 * (i % 2), 0.7), rim, V(0, 0.2, 0));
        }
        kit.Base = new Xf(Basis.IDENTITY, at);
        // Pool disc in the geyser colour, with its fourth component set to 0.4.
        kit.Cylinder(1.5, 1.5, 0.12, 8, new Col(color.r, color.g, color.b, 0.4f), V(0, 0.08, 0));
    }

    /// <summary>Geysers on level ground beside raised floor spots, strong enough to lift the player
    /// up to them.</summary>
    private static int Geysers(LocationData data, Built built, Kit kit, GodotRng rng, int want,
        Col color, Col rim)
    {
        int made = 0;
        var got = new List<V2>();
        // Visit the floor spots in a shuffled order.
        int count = data.FloorSpots.Count;
        // Fisher–Yates shuffle of the floor-spot indices with the shared generator, so the order
        // in which spots are tried follows the seed.
        var order = new int[count];
        for (int i = 0; i < count; i++) order[i] = i;
        for (int idx = count - 1; idx > 0; idx--)
        {
            int k = (int)rng.RandiRange(0, idx), t = order[idx];
            order[idx] = order[k]; order[k] = t;
        }
        foreach (int s in order)
        {
            if (made >= want) break;
            Vec3 spot = (Vec3)data.FloorSpots[s];
            bool placed = false;
            for (int k = 0; k < 12; k++)
            {
                // Twelve bearings per spot, offset by the spot's index, each tried at 6.5, 8 and
                // 9.5 out.
                V2 dir = V2.FromAngle(TAU * k / 12 + s);
                foreach (double reach in new[] { 6.5, 8.0, 9.5 })
                {
                    V2 q = new V2(spot.x, spot.z) + dir * reach;
                    double ground = data.HeightAt(q.x, q.y);
                    bool taken = false;
                    foreach (var g in got) if (g.DistanceTo(q) < 50) taken = true;
                    foreach (var site in data.Sites) if (site.Pos.DistanceTo(q) < site.Radius + 4) taken = true;
                    // A spot takes one geyser at most. It goes 5 to 16 below the spot, 50 from any
                    // geyser made in this call, clear of sites, 22 from the altar and 2 from a
                    // path.
                    if (placed || taken || spot.y - ground < 5 || spot.y - ground > 16
                        || q.DistanceTo(data.Altar) < 22 || data.PathDistanceAt(q.x, q.y) < 2) continue;
                    // Over water the ground may lie up to 0.5 below the surface; with any other
                    // liquid it must be at least 0.5 above the level.
                    if (data.Liquid != "none" && ground < data.LiquidLevel - (data.Liquid == "water" ? 0.5 : -0.5)) continue;
                    if (Math.Abs(data.HeightAt(q.x + 2, q.y) - ground) > 0.7
                        || Math.Abs(data.HeightAt(q.x, q.y + 2) - ground) > 0.7) continue;
                    // On water the geyser sits on the surface, but its rise is still measured from
                    // the ground.
                    double top = GD.maxf(ground, data.Liquid == "water" ? data.LiquidLevel : ground);
                    Geyser(built, kit, V(q.x, top, q.y), spot.y - ground, color, rim);
                    got.Add(q); ++made; placed = true;
                }
            }
        }
        return made;
    }

    /// <summary>A run of stepping stones rising along a cliff face to the ground on top.
    /// Mushrooms, hoodoos, boulders, crystals, basalt — one style a biome.</summary>
    private static int Climbs(LocationData data, Kit kit, GodotRng rng, int want, string style, Set set)
    {
        V2 middle = Middle;
        var sites = new List<V2>();
        for (int tries = 0; tries < 9000 && sites.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 at = middle + dir * Math.Sqrt(rng.Rf()) * 140;
            double y = data.HeightAt(at.x, at.y);
            // The site must be free and above any liquid; sites keep 55 apart.
            if (data.IsBlocked(at.x, at.y) || (data.Liquid != "none" && y < data.LiquidLevel + 0.5)) continue;
            bool overlap = false;
            foreach (var s in sites) if (s.DistanceTo(at) < 55) overlap = true;
            if (overlap) continue;
            for (int k = 0; k < 8; k++)
            {
                V2 d = V2.FromAngle(TAU * k / 8 + tries);
                int len = -1;
                // Walks out from 3 to 15 along the bearing: the ground must stay within 1.5 of the
                // site until it jumps more than 5 above it, which marks the cliff foot at len.
                for (int i = 3; i < 16; i++)
                {
                    double h = data.HeightAt(at.x + d.x * i, at.y + d.y * i);
                    if (h > y + 5) { len = i; break; }
                    if (Math.Abs(h - y) > 1.5) break;
                }
                if (len < 0) continue;
                // The cliff top, sampled 3 past the foot, must be 6 to 20 above the site and level
                // for 3 more.
                double top = data.HeightAt(at.x + d.x * (len + 3), at.y + d.y * (len + 3));
                if (top - y < 6 || top - y > 20 || Math.Abs(data.HeightAt(at.x + d.x * (len + 6),
                        at.y + d.y * (len + 6)) - top) > 1) continue;
                // One stone per 1.5 of climb: a rise of 9 gives 6 steps and 5 stones, with the
                // site and the cliff top as the ends.
                int steps = (int)Math.Ceiling((top - y) / 1.5);
                V2 front = at + d * (len + 1.5);
                if (data.IsBlocked(front.x + d.x * 3, front.y + d.y * 3)) continue;
                // The stones run along the cliff, turned 0.55 rad either way from the bearing and
                // 3.3 apart, ending at front, 1.5 short of the cliff foot; the second turn is
                // tried only when the first fails.
                foreach (double s in new[] { 0.55, -0.55 })
                {
                    V2 perp = d.Rotated(s);
                    V2 start = front - perp * 3.3 * steps;
                    // The run's foot must be within 1.2 of the site height, free and over 2 from a
                    // path; each stone needs its ground 0.4 below its top and at least 2.5 from a
                    // path.
                    bool okPath = Math.Abs(data.HeightAt(start.x, start.y) - y) < 1.2
                        && !data.IsBlocked(start.x, start.y) && data.PathDistanceAt(start.x, start.y) > 2;
                    for (int i = 1; i < steps; i++)
                    {
                        V2 step = start + perp * 3.3 * i;
                        if (data.HeightAt(step.x, step.y) > y + (top - y) * i / steps - 0.4
                            || data.IsBlocked(step.x, step.y) || data.PathDistanceAt(step.x, step.y) < 2.5)
                            okPath = false;
                    }
                    if (!okPath) continue;
                    for (int i = 1; i < steps; i++)
                    {
                        V2 step = start + perp * 3.3 * i;
                        Step(kit, data, rng, V(step.x, y + (top - y) * i / steps, step.y), style, set, i);
                        Clear(data, step, 3.5);
                    }
                    // Floor spot 60% of the way along the run, at the matching height.
                    data.FloorSpots.Add((V3)V(start.x + perp.x * 3.3 * steps * 0.6, y + (top - y) * 0.6,
                        start.y + perp.y * 3.3 * steps * 0.6));
                    sites.Add(at);
                    break;
                }
                // Stops trying bearings once this site has been taken.
                if (sites.Count > 0 && sites[sites.Count - 1] == at) break;
            }
        }
        return sites.Count;
    }

    /// <summary>One stepping stone with its top at `at`, reaching down to the ground, in the given
    /// style.</summary>
    private static void Step(Kit kit, LocationData data, GodotRng rng, Vec3 at, string style, Set set, int index)
    {
        // The stone's ground is at least 1.4 below its top: min(terrain, top - 0.6) - 0.8.
        double ground = GD.minf(data.HeightAt(at.x, at.z), at.y - 0.6) - 0.8, height = at.y - ground;
        Col cap = set.Cap, stem = set.Stem;
        kit.Base = new Xf(Basis.Yaw(rng.Rf() * TAU), at);
        // Any style not named below, including the ice style from Icefalls, falls to the default.
        switch (style)
        {
            case "mushroom":
                kit.Cylinder(0.55, 0.38, height, 6, stem, V(0, -height * 0.5, 0));
                kit.Cylinder(2.1, 2.1, 0.35, 8, cap, V(0, -0.18, 0));
                kit.Cylinder(1.9, 0.7, 0.7, 8, cap.Darkened(0.2), V(0, -0.7, 0));
                // Collision comes from a 0.4 thick Pad under the cap.
                Pad(kit, at, 2.1, 0.4);
                break;
            case "basalt":
                kit.Cylinder(2, 2, height, 6, stem.Lightened(0.05 * (index % 3)), V(0, -height * 0.5, 0));
                kit.Cylinder(1.7, 1.7, 0.1, 6, cap, V(0, 0.02, 0));
                // The basalt Pad spans the column's whole height.
                Pad(kit, at, 1.95, height);
                break;
            case "hoodoo":
            {
                // Hoodoo stack: height - 0.8 is split into n pieces of at most 2.2, narrowing from
                // 1.5 to 1.05 with ±8% jitter; height 7 gives 3 pieces of about 2.07.
                long n = Math.Max(GX.ceili((height - 0.8) / 2.2), 1);
                double piece = (height - 0.8) / n;
                for (long i = 0; i < n; i++)
                {
                    double tr = GD.lerpf(1.5, 1.05, i / GD.maxf(n - 1, 1.0)) * rng.Rr(0.92, 1.08);
                    // Bottom of piece i, measured down from the top.
                    double r = -height + piece * i;
                    var col = Shapes.Chisel(rng, Vec3.ONE, rng.RandiRange(6, 9), 5, 7);
                    var c = stem.Darkened(0.06 * ((index + i) % 3));
                    Basis yaw = Basis.Yaw(rng.Rf() * TAU);
                    kit.Shape(col, c, new Xf(yaw.Scaled(V(tr, piece * 0.72, tr)), V(0, r + piece * 0.4, 0)),
                        stem.Lightened(0.08), 0.035);
                }
                // The head last, with its own turn.
                var head = Shapes.Chisel(rng, Vec3.ONE, 7, 4, 8);
                Basis ry = Basis.Yaw(rng.Rf() * TAU);
                Basis headSize = ry.Scaled(V(2.15, 0.55, 2));
                kit.Shape(head, cap.Darkened(0.08), new Xf(headSize, V(0, -0.5, 0)), cap, 0.035);
                Pad(kit, at, 2.05, 0.8);
                break;
            }
            case "boulder":
            {
                var bulge = Shapes.Chisel(rng, Vec3.ONE, rng.RandiRange(7, 10), 5, 8);
                var c2 = stem.Darkened(0.08 * (index % 3));
                Basis yaw = Basis.Yaw(rng.Rf() * TAU);
                Basis size2 = yaw.Scaled(V(2.1, (height + 0.15) / 1.5, 2.1));
                kit.Shape(bulge, c2, new Xf(size2, V(0, -height * 0.62 - 0.1, 0)),
                    stem.Lightened(0.10), 0.035);
                var lump = Shapes.Lump(V(1.75, 0.3, 1.7), 0.12, rng.Rf() * 9, 3, 8);
                kit.Shape(lump, cap.Darkened(0.05), new Xf(Basis.IDENTITY, V(0, -0.12, 0)), cap, 0.035);
                // Boulders collide as a full-height 3.9 square block.
                kit.Block(V(3.9, height, 3.9), V(0, -height * 0.5 - 0.15, 0));
                break;
            }
            case "crystal":
            {
                kit.Cylinder(2, 1.7, height, 6, stem, V(0, -height * 0.5, 0));
                kit.Cylinder(1.95, 1.95, 0.25, 6, cap, V(0, -0.12, 0));
                Pad(kit, at, 1.9, height);
                break;
            }
            // Default stone: a 3.8 square, 0.9 thick Block as collider, a chiselled bulge under it
            // and three hanging spikes up to min(height, 5) * 0.8 long. Cap and stem colours get
            // their fourth component forced to 1.
            default:
            {
                var boss = new Col(cap.r, cap.g, cap.b, 1);
                var boltCol = new Col(stem.r, stem.g, stem.b, 1);
                kit.Block(V(3.8, 0.9, 3.8), V(0, -0.45, 0));
                var bulge3 = Shapes.Chisel(rng, Vec3.ONE, rng.RandiRange(7, 10), 5, 8);
                var c3 = boss.Lightened(0.12);
                Basis yaw3 = Basis.Yaw(rng.Rf() * TAU);
                Basis size3 = yaw3.Scaled(V(2, 1.2, 2));
                kit.Shape(bulge3, boltCol, new Xf(size3, V(0, -1.05, 0)), c3, 0.035);
                for (int i = 0; i < 3; i++)
                {
                    double yaw = TAU * i / 3 + rng.Rf() * 0.8, dist = GD.minf(height, 5) * rng.Rr(0.35, 0.8);
                    kit.Cylinder(0.35, 0.03, dist, 5, boss.Darkened(0.08),
                        V(Math.Cos(yaw) * 1.0, -1.9 - dist * 0.5, Math.Sin(yaw) * 1.0), false, V(PI, 0, 0));
                }
                break;
            }
        }
    }

    /// <summary>Ice steps climbing beside a frozen fall up to its lip.</summary>
    private static int Icefalls(LocationData data, Kit kit, int want, Set set)
    {
        int made = 0;
        // Own generator from the run seed, separate from the shared one, so these steps do not
        // shift the shared sequence.
        var rng = new GodotRng(data.RunSeed + 77);
        foreach (var fall in data.Falls)
        {
            if (made >= want) break;
            Vec3 top = (Vec3)fall.Top;
            double drop = fall.Drop;
            V2 outDir = (V2)fall.Out;
            // One step per 1.5 of drop.
            int n = (int)Math.Ceiling(drop / 1.5);
            foreach (double s in new[] { 0.6, -0.6 })
            {
                V2 perp = outDir.Rotated(s);
                // The run starts beside the lip, 5.5 to one side and 0.5 out; stone i stands 3.3 *
                // (n - i) along perp, so the lowest stone is the farthest.
                V2 start = new V2(top.x, top.z) + outDir.Orthogonal() * (s > 0 ? 5.5 : -5.5) + outDir * 0.5;
                bool ok = true;
                for (int i = 1; i < n; i++)
                {
                    V2 step = start + perp * 3.3 * (n - i);
                    // Each stone's ground must not exceed its top by more than 0.3, and its cell
                    // may not be marked in data.Deck.
                    if (data.HeightAt(step.x, step.y) > top.y - drop + drop * i / n + 0.3
                        || data.Deck[LocationData.IndexOf(step.x, step.y)] == 1) ok = false;
                }
                if (!ok) continue;
                // The ice colours go in as cap and stem for the default style.
                var et = new Set { Cap = set.Ice, Stem = set.Deep };
                for (int i = 1; i < n; i++)
                {
                    V2 step = start + perp * 3.3 * (n - i);
                    Step(kit, data, rng, V(step.x, top.y - drop + drop * i / n, step.y), "ice", et, i);
                }
                data.FloorSpots.Add((V3)V(start.x + perp.x * 3.3 * n * 0.5, top.y - drop * 0.5,
                    start.y + perp.y * 3.3 * n * 0.5));
                ++made;
                break;
            }
        }
        return made;
    }

    /// <summary>
    /// Fallen trunks across dips: 22 to 36 long, ends level and dry, no steeper than 0.34, with the
    /// ground under the middle 0.3 below the line and at least 5 deep somewhere. Logs keep 60 apart
    /// and 6.5 from giant spots.
    /// </summary>
    private static int Logs(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        var done = new List<V2>();
        for (int tries = 0; tries < 12000 && done.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 a = middle + dir * Math.Sqrt(rng.Rf()) * 135; V2 dir2 = V2.FromAngle(rng.Rf() * TAU);
            double leng = rng.Rr(22, 36); V2 b = a + dir2 * leng;
            double ya = data.HeightAt(a.x, a.y), yb = data.HeightAt(b.x, b.y);
            if (data.IsBlocked(a.x, a.y) || data.IsBlocked(b.x, b.y) || Math.Abs(ya - yb) / leng > 0.34
                || b.DistanceTo(middle) > 146
                || Math.Abs(data.HeightAt(a.x - dir2.x * 3, a.y - dir2.y * 3) - ya) > 0.8
                || Math.Abs(data.HeightAt(b.x + dir2.x * 3, b.y + dir2.y * 3) - yb) > 0.8
                || (data.Liquid != "none" && GD.minf(ya, yb) < data.LiquidLevel + 0.3)) continue;
            bool flat = true; double deepest = 0;
            for (int i = 1; i < (int)(leng / 2.0); i++)
            {
                V2 p = a.Lerp(b, i * 2.0 / leng);
                double under = GD.lerpf(ya, yb, i * 2.0 / leng) - data.HeightAt(p.x, p.y);
                deepest = GD.maxf(deepest, under);
                if ((under < 0.3 && i * 2.0 > 3 && i * 2.0 < leng - 3) || data.IsBlocked(p.x, p.y)) flat = false;
            }
            foreach (var p in done) if (p.DistanceTo(a.Lerp(b, 0.5)) < 60) flat = false;
            foreach (var kv in data.GiantSpots) foreach (var sp in kv.Value)
                if (Geometry2D.ClosestPointToSegment(P0(sp), a, b).DistanceTo(P0(sp)) < 6.5) flat = false;
            if (!flat || deepest < 5) continue;
            // Walk ends extend 2.5 past each sampled end and sit 0.25 above its ground.
            Vec3 s0 = V(a.x - dir2.x * 2.5, ya + 0.25, a.y - dir2.y * 2.5);
            Vec3 s1 = V(b.x + dir2.x * 2.5, yb + 0.25, b.y + dir2.y * 2.5);
            // The visible log reaches 2 further back and 3 further ahead; walking uses the 2.6
            // wide, 1.6 thick solid plank.
            Log(kit, s0 - V(dir2.x, 0, dir2.y) * 2.0, s1 + V(dir2.x, 0, dir2.y) * 3.0, 1.9, 8, set.Bark, 0.8);
            SolidPlank(kit, s0, s1, 2.6, 1.6);
            // The root plate at the near end.
            kit.Base = new Xf(Basis.Yaw(Math.Atan2(dir2.x, dir2.y)), s0 - V(dir2.x, 0, dir2.y) * 3.5 + V(0, -1, 0));
            kit.Cylinder(4.2, 3.6, 0.9, 7, set.Dark, Vec3.ZERO, false, V(PI * 0.5, 0, 0));
            for (int i = 0; i < 5; i++)
            {
                double t = (i + 1) / 6.0; Vec3 post = s0.Lerp(s1, t);
                kit.Base = new Xf(Basis.Yaw(Math.Atan2(dir2.x, dir2.y)), post);
                // Five branches along the log, on alternating sides, each with two moss balls
                // placed relative to the branch base.
                kit.Cylinder(0.35, 0.12, 3.2, 5, set.Dark, V(i % 2 == 0 ? 1.9 : -1.9, 0.2, 0), false,
                    V(0, 0, i % 2 == 0 ? -1 : 1));
                for (int k = 0; k < 2; k++)
                {
                    double m = rng.Rr(0.6, 0.9); float ox = (float)rng.Rr(-0.6, 0.6), oz = (float)rng.Rr(-1.2, 1.2);
                    kit.Ball(m, set.Moss, new Vec3(ox, 0.05f, oz), V(1.4, 0.35, 1.8));
                }
            }
            // Clears every 4 units along the log.
            for (int i = 0; i < (int)(leng / 4.0) + 1; i++)
                Clear(data, a.Lerp(b, GD.minf(i * 4.0 / leng, 1)), 4.5);
            data.FloorSpots.Add((V3)s0.Lerp(s1, 0.5));
            done.Add(a.Lerp(b, 0.5));
        }
        return done.Count;
    }

    /// <summary>Arched roots spanning open water, walkable along the top.</summary>
    private static int Arcs(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        var done = new List<V2>();
        for (int tries = 0; tries < 12000 && done.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 a = middle + dir * Math.Sqrt(rng.Rf()) * 135; V2 dir2 = V2.FromAngle(rng.Rf() * TAU);
            double leng = rng.Rr(18, 30); V2 b = a + dir2 * leng;
            double ya = data.HeightAt(a.x, a.y), yb = data.HeightAt(b.x, b.y);
            // Both ends no more than 0.5 below the liquid level and within 2.5 of each other.
            if (ya < data.LiquidLevel - 0.5 || yb < data.LiquidLevel - 0.5
                || data.IsBlocked(a.x, a.y) || data.IsBlocked(b.x, b.y) || Math.Abs(ya - yb) > 2.5) continue;
            // Arch height is 0.11 of the length, at most 3.4: a 20 long arch rises 2.2.
            double rise = GD.minf(0.11 * leng, 3.4);
            bool open = false, flat = true;
            for (int i = 1; i < (int)(leng / 2.0); i++)
            {
                double k = i * 2.0 / leng;
                V2 p = a.Lerp(b, k);
                double g = data.HeightAt(p.x, p.y);
                // The arch must cross open liquid somewhere, with at least one sample 1.5 under
                // the level.
                if (g < data.LiquidLevel - 1.5) open = true;
                // The ground has to stay under the arch along its middle.
                if (g > GD.lerpf(ya, yb, k) + rise * Math.Sin(PI * k) - 0.3 && k > 0.12 && k < 0.88) flat = false;
                // No sample may be blocked or marked in data.Deck.
                if (data.IsBlocked(p.x, p.y) || data.Deck[LocationData.IndexOf(p.x, p.y)] == 1) flat = false;
            }
            foreach (var p in done) if (p.DistanceTo(a.Lerp(b, 0.5)) < 60) flat = false;
            if (!flat || !open) continue;
            // Ends are lifted to the liquid surface when the ground is below it.
            var prev = V(a.x, GD.maxf(ya, data.LiquidLevel) + 0.05, a.y);
            const int seg = 9;
            for (int i = 1; i < seg + 1; i++)
            {
                double k = (double)i / seg;
                V2 p = a.Lerp(b, k);
                // Nine segments follow the arch profile, each a log plus a 2.3 wide solid plank.
                Vec3 cur = V(p.x, GD.lerpf(GD.maxf(ya, data.LiquidLevel), GD.maxf(yb, data.LiquidLevel), k)
                    + 0.05 + rise * Math.Sin(PI * k), p.y);
                Log(kit, prev, cur, 1.15, 6, set.Root.Darkened(0.06 * (i % 2)), 1.0);
                SolidPlank(kit, prev, cur, 2.3, 0.6);
                if (i % 2 == 0 && i < seg)
                {
                    kit.Base = new Xf(Basis.IDENTITY, cur);
                    // At even interior joints, two thin roots hang below.
                    kit.Cylinder(0.22, 0.05, 3.0, 4, set.Dark, V(1, -2.2, 0.3), false);
                    kit.Cylinder(0.12, 0.03, 2.2, 4, set.Moss, V(-0.9, -1.8, -0.2), false);
                }
                prev = cur;
            }
            // Floor spot at rise above the mean of the end ground heights.
            data.FloorSpots.Add((V3)V((a.x + b.x) * 0.5, (ya + yb) * 0.5 + rise, (a.y + b.y) * 0.5));
            done.Add(a.Lerp(b, 0.5));
        }
        return done.Count;
    }

    private static int Wrecks(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        // hull is the width and len the length; wall boxes are deck + 1.4 = 4.6 tall.
        const double hull = 7, len = 22, deck = 3.2;
        int done = 0;
        Col wood = set.Wood, dark = set.Dark;
        for (int tries = 0; tries < 5000 && done < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            // Candidates reach 175 from the middle and must stay within 210.
            V2 at = middle + dir * Math.Sqrt(rng.Rf()) * 125 * 1.4;
            double y = data.HeightAt(at.x, at.y);
            if (y > data.LiquidLevel + 3 || data.IsBlocked(at.x, at.y)
                || data.PathDistanceAt(at.x, at.y) < 9
                || at.DistanceTo(middle) > 210) continue;
            bool ok = true; bool wet = false;
            for (int i = 0; i < 10; i++)
            {
                V2 t = at + V2.FromAngle(TAU * i / 10) * 13;
                double h = data.HeightAt(t.x, t.y);
                // Ten samples 13 out: none above max(ground, liquid) + 1.5 and none blocked or on
                // a deck cell; wet turns true if any sample is above liquid - 0.7.
                if (h > GD.maxf(y, data.LiquidLevel) + 1.5 || data.IsBlocked(t.x, t.y)
                    || data.Deck[LocationData.IndexOf(t.x, t.y)] == 1) ok = false;
                if (h > data.LiquidLevel - 0.7) wet = true;
            }
            if (!wet) ok = false;
            // Keep clear of giants and of other floors.
            foreach (var kv in data.GiantSpots) foreach (var sp in kv.Value)
                if (P0(sp).DistanceTo(at) < 17) ok = false;
            // Keeps 30 from every floor spot recorded so far, so floors from earlier builders push
            // wrecks away.
            foreach (var p in data.FloorSpots)
                if (new V2(p.x, p.z).DistanceTo(at) < 30) ok = false;
            if (!ok || at.DistanceTo(data.Altar) < 35 || at.DistanceTo(data.Spawn) < 25) continue;
            double heel = rng.Rf() * TAU;
            // Heading: the first of twelve bearings whose point 20.5 out is above liquid - 0.7 and
            // free, otherwise the random one; the bow ramp later runs down to that same point.
            for (int i = 0; i < 12; i++)
            {
                double a = TAU * i / 12;
                V2 t = at + new V2(Math.Sin(a), Math.Cos(a)) * 20.5;
                if (data.HeightAt(t.x, t.y) > data.LiquidLevel - 0.7 && !data.IsBlocked(t.x, t.y)) { heel = a; break; }
            }
            // Main deck 3.4 above the ground or liquid surface, whichever is higher.
            double y0 = GD.maxf(y, data.LiquidLevel), bow = y0 + 3.4;
            var decking = new Xf(Basis.Yaw(heel), V(at.x, 0, at.y));
            Deck(kit, V(at.x, bow, at.y), new V2(hull, len), 0.35, wood, heel);
            kit.Base = new Xf(Basis.Yaw(heel), V(at.x, y0, at.y));
            // Hull walls: a full-length wall on the -x side, the +x side in two pieces leaving a
            // gap from z -3 to 4, and a wall at the -z end.
            kit.Box(V(0.5, deck + 1.4, len), dark, V(-hull * 0.5, 1.9, 0), true);
            kit.Box(V(0.5, deck + 1.4, 8), dark, V(hull * 0.5, 1.9, -7), true);
            kit.Box(V(0.5, deck + 1.4, 7), dark, V(hull * 0.5, 1.9, 7.5), true);
            kit.Box(V(hull, deck + 1.4, 0.5), dark, V(0, 1.9, -len * 0.5), true);
            // Railing posts and cross beams along the hull.
            for (int i = 0; i < 7; i++)
            {
                kit.Box(V(0.3, 0.3, 0.3), dark.Lightened(0.1), V(-hull * 0.5 + 0.2, deck + 1.2, -9 + i * 3), false, default);
                kit.Box(V(hull - 0.4, 0.25, 0.3), dark.Lightened(0.05), V(0, 3, -9 + i * 3));
            }
            // Ramp from the bow point, its foot clamped between 0.7 below the liquid level and y0,
            // up to the deck edge.
            Vec3 bowAt = decking * V(0, 0, 20.5);
            Plank(kit, V(bowAt.x, GD.minf(GD.maxf(data.HeightAt(bowAt.x, bowAt.z), data.LiquidLevel - 0.7), y0) - 0.1, bowAt.z),
                decking * V(0, bow, len * 0.5), 3, 0.3, wood.Darkened(0.1));
            // Raised aft deck 2.8 above the main deck, reached by the slanted plank and held on
            // two posts.
            Deck(kit, decking * V(0, bow + 2.8, -7.5), new V2(7, 7), 0.3, wood.Lightened(0.05), heel);
            Plank(kit, decking * V(-2.3, bow, 3.6), decking * V(-2.3, bow + 2.8, -4),
                2.2, 0.25, wood.Darkened(0.08));
            foreach (var p in new[] { V(-3.2, 0, -4.2), V(3.2, 0, -4.2) })
            {
                Vec3 q = decking * p;
                Post(kit, data, new V2(q.x, q.z), bow + 2.8, 0.2, dark);
            }
            Chest(kit, decking * V(1.5, bow + 2.8, -8.5), heel);
            Chest(kit, decking * V(-1.5, y0 + 0.05, -8), heel + 0.5);
            Lamp(kit, decking * V(2.8, bow + 2.8, -5));
            Lamp(kit, decking * V(-2.6, y0, 2), CAVE_GLOW);
            var mast = decking * V(0, bow, 2);
            kit.Base = new Xf(Basis.Yaw(heel), mast);
            kit.Cylinder(0.4, 0.28, 15, 6, dark, V(0, 15 * 0.5, 0));
            // The mast gets an explicit 0.7 square collider along its 15 height.
            kit.Solids.Add((V(0.7, 15, 0.7), kit.Base * new Xf(Basis.IDENTITY, V(0, 15 * 0.5, 0))));
            kit.Box(V(8, 0.25, 0.25), dark, V(0, 10.0, 0)); // the yard arm
            kit.Cylinder(0.32, 0.25, 7, 6, dark, V(1.2, 2.8, 8.5), false, V(0.9, 0, 0.3));
            Disc(kit, mast + V(0, 12, 0), 2.2, 0.25, wood); // crow's nest
            Clear(data, at, 16);
            data.FloorSpots.Add((V3)V(at.x, bow, at.y));
            data.FloorSpots.Add((V3)(mast + V(0, 12, 0)));
            ++done;
        }
        // Three floors per wreck: main deck, raised deck and crow's nest.
        return done * 3;
    }

    private static int Beams(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        const double deck = 3.6;
        var done = new List<V2>();
        for (int tries = 0; tries < 9000 && done.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 from = middle + dir * Math.Sqrt(rng.Rf()) * 140;
            double y = data.HeightAt(from.x, from.y);
            if (y < -20 || data.IsBlocked(from.x, from.y)
                || data.PathDistanceAt(from.x, from.y) < 3) continue;
            bool overlap = false;
            foreach (var s in done) if (s.DistanceTo(from) < 60) overlap = true;
            if (overlap) continue;
            for (int k = 0; k < 12; k++)
            {
                V2 dir2 = V2.FromAngle(TAU * k / 12 + tries);
                bool ok = true;
                double top = y; double len = 0;
                // Scans 2 to 55 out for the first point more than 7 above the start with level
                // ground 3 beyond; len ends 1.5 past it. A sample below -20 before that rejects
                // the bearing.
                for (int i = 2; i < 56; i++)
                {
                    double h = data.HeightAt(from.x + dir2.x * i, from.y + dir2.y * i);
                    if (h < -20) { ok = false; break; }
                    if (h > y + 7)
                    {
                        double slope = data.HeightAt(from.x + dir2.x * (i + 3), from.y + dir2.y * (i + 3));
                        if (Math.Abs(slope - h) < 0.8) { top = h; len = i + 1.5; break; }
                    }
                }
                // Grade between 0.22 and 0.38.
                if (!ok || len == 0 || (top - y) / len > 0.38 || (top - y) / len < 0.22) continue;
                V2 end = from + dir2 * len;
                for (int i = 1; i < (int)(len / 2.0); i++)
                {
                    V2 p = from.Lerp(end, i * 2.0 / len);
                    if (data.HeightAt(p.x, p.y) > GD.lerpf(y, top, i * 2.0 / len) - 0.3
                        && i * 2.0 < len - 3 && i * 2.0 > 2.5) ok = false;
                    if (data.IsBlocked(p.x, p.y)) ok = false;
                }
                if (!ok || data.IsBlocked(end.x + dir2.x * 3, end.y + dir2.y * 3)) continue;
                // Ends extend 2 past each side, and s0's height is then reset so the beam keeps
                // one grade across both extensions. With y 0, top 10 and len 30, s0 sits at about
                // -0.57 and s1 at about 10.82.
                Vec3 s0 = V(from.x - dir2.x * 2.0, y - 0.6, from.y - dir2.y * 2.0);
                Vec3 s1 = V(end.x + dir2.x * 2.0, top + 0.15 + 2 * (top - y) / len, end.y + dir2.y * 2.0);
                s0.y = (float)(y - 2 * (top - y) / len + 0.1);
                // The crystal plank is the 2.2 thick solid walkway.
                Plank(kit, s0, s1, deck, 2.2, set.Crystal);
                Vec3 along = s1 - s0;
                kit.Base = new Xf(Basis.Yaw(Math.Atan2(along.x, along.z)), (s0 + s1) * 0.5 - V(0, 1.1, 0));
                // Core box turned 45 degrees about the beam's axis and sunk 1.1, passed false as
                // its solid flag.
                kit.Box(V(2.5, 2.5, along.Length() + 2), set.Core, Vec3.ZERO,
                    false, V(-Math.Atan2(along.y, new V2(along.x, along.z).Length()), 0, Math.PI * 0.25));
                kit.Base = new Xf(Basis.Yaw(Math.Atan2(along.x, along.z)), s1);
                // Crystal spike at the top end.
                kit.Cylinder(1.6, 0, 6, 4, set.Crystal, V(0, 0.5, 3), false,
                    V(PI * 0.5 - Math.Atan2(along.y, new V2(along.x, along.z).Length()), 0, 0));
                for (int i = 0; i < (int)(len / 4.0) + 1; i++)
                    Clear(data, from.Lerp(end, GD.minf(i * 4.0 / len, 1)), 4);
                data.FloorSpots.Add((V3)((s0 + s1) * 0.5));
                done.Add(from); break;
            }
        }
        return done.Count;
    }

    /// <summary>
    /// Three-level towers on level open ground, 90 apart, 30 from existing floor spots, 14 from
    /// giant spots, 35 from the altar and 40 from spawn. Returns three per keep.
    /// </summary>
    private static int Keeps(LocationData data, Kit kit, GodotRng rng, int want, Set set)
    {
        V2 middle = Middle;
        var done = new List<V2>();
        for (int tries = 0; tries < 5000 && done.Count < want; tries++)
        {
            V2 dir = V2.FromAngle(rng.Rf() * TAU);
            V2 at = middle + dir * Math.Sqrt(rng.Rf()) * 130;
            double y = data.HeightAt(at.x, at.y);
            if (data.IsBlocked(at.x, at.y) || data.PathDistanceAt(at.x, at.y) < 10
                || (data.Liquid != "none" && y < data.LiquidLevel + 0.6)) continue;
            bool ok = true;
            for (int i = 0; i < 8; i++)
            {
                // Eight samples 9.5 out must stay within 1 of the centre height, unblocked and at
                // least 2.5 from paths.
                V2 q = at + V2.FromAngle(TAU * i / 8) * 9.5;
                if (Math.Abs(data.HeightAt(q.x, q.y) - y) > 1 || data.IsBlocked(q.x, q.y)
                    || data.PathDistanceAt(q.x, q.y) < 2.5) ok = false;
            }
            foreach (var p in done) if (p.DistanceTo(at) < 90) ok = false;
            foreach (var p in data.FloorSpots) if (new V2(p.x, p.z).DistanceTo(at) < 30) ok = false;
            foreach (var kv in data.GiantSpots) foreach (var sp in kv.Value)
                if (P0(sp).DistanceTo(at) < 10 + 4) ok = false;
            if (!ok || at.DistanceTo(data.Altar) < 35 || at.DistanceTo(data.Spawn) < 40) continue;
            Tower(kit, data, at, rng.Rf() * TAU, 10, new[] { y + 3.2, y + 6.4, y + 9.6 }, set);
            Clear(data, at, 11);
            done.Add(at);
        }
        return done.Count * 3;
    }

    /// <summary>
    /// One roofed house per giant tree, up to want, taken in list order and skipping a tree within
    /// 90 of the last house placed; only that last one is compared.
    /// </summary>
    private static int Treehouses(LocationData data, Kit kit, GodotRng rng, List<object[]> trees, int want, Set set)
    {
        int done = 0;
        V2 prev = V2.INF;
        foreach (var tree in trees)
        {
            if (done >= want) break;
            V2 center = P0(tree);
            if (prev != V2.INF && prev.DistanceTo(center) < 90) continue;
            // Deck 8 times the tree factor above the tree base.
            double y = Fd(tree, 1) + 8 * Fd(tree, 2);
            for (int i = 0; i < 8; i++)
            {
                // Bearing offset by the house count, so consecutive houses start their search at
                // different angles.
                double angle = TAU * i / 8 + done;
                V2 landing = center + V2.FromAngle(angle) * 6.1;
                if (data.PathDistanceAt(landing.x, landing.y) < 2 || data.IsBlocked(landing.x, landing.y)) continue;
                // Stair of radius 6.1 from the landing's ground up to the deck; a failing bearing
                // draws nothing and the next one is tried.
                double hi = Spiral(kit, data, center, 6.1, data.HeightAt(landing.x, landing.y) - 0.15, y,
                    2.2, angle, set.Wood, set.Dark, true, 1.8 * Fd(tree, 2));
                if (hi == INF) continue;
                Disc(kit, V(center.x, y, center.y), 4.9, 0.35, set.Wood);
                // Hut, posts, chest and lamp are turned by the stair's end angle, so they sit the
                // same way relative to where the stair arrives.
                kit.Base = new Xf(Basis.Yaw(hi), V(center.x, y, center.y));
                kit.Roof(V(4.6, 1.6, 4), set.Roof, V(-2.2, 3.2, 0), Vec3.ZERO);
                foreach (var p in new[] { V(-4.2, 1.2, -1.8), V(-4.2, 1.2, 1.8) })
                    kit.Cylinder(0.12, 0.12, 2.4, 5, set.Dark, p);
                Chest(kit, V(center.x, y, center.y) + Basis.Yaw(hi) * V(-3, 0, 0), hi + PI * 0.5);
                Lamp(kit, V(center.x, y, center.y) + Basis.Yaw(hi) * V(0, 0, 3.6));
                Clear(data, center, 9);
                data.FloorSpots.Add((V3)V(center.x, y, center.y));
                prev = center; ++done;
                break;
            }
        }
        return done;
    }
}
