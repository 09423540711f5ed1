/*
 * Fills a meadow with three generated meshes: rice paddy parcels around the spawn, lanterns beside
 * the paths and flower beds, then logs how many of each were placed. Build makes one System.Random
 * from the run seed and passes it through the stages in a fixed order, paddies, then PathLanterns,
 * then FlowerBeds, so reordering or adding draws shifts every later placement. Each stage
 * rejection-samples candidate spots against the WorldData height, liquid level, path distance and,
 * for beds, the blocked grid, then appends triangle vertices with one colour per vertex into lists
 * handed to Palette.Emit. Field builds a single paddy parcel from Cavern quads and boxes plus rice
 * stalks.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// A meadow: rice paddies on flat ground around the spawn, lanterns along the
    /// paths and beds of flowers in flat, dry spots.
    /// </summary>
    public static class Meadows
    {
        /// <summary>
        /// Base colours; ponds, dikes and stalks each scale them slightly for variation.
        /// </summary>
        static readonly Color Water = new Color(.52f, .74f, .78f);
        static readonly Color Rice = new Color(.55f, .78f, .32f);
        static readonly Color RiceLight = new Color(.72f, .86f, .42f);
        static readonly Color Dike = new Color(.47f, .42f, .28f);

        public static void Build(WorldData d, Transform parent)
        {
            var rng = new System.Random(d.runSeed * 71 + 5);

            // Paddies: up to six flat, dry parcels around the spawn, clear of the
            // paths and at least 30 apart.
            var rv = new List<Vector3>();
            var rc = new List<Color>();
            var parcels = new List<Vector3>();
            // Up to 8000 draws, stopping at six parcels; crowded or rough ground can leave fewer.
            for (int tries = 0; tries < 8000 && parcels.Count < 6; tries++)
            {
                float a = (float)rng.NextDouble() * 6.28f;
                // Candidates lie 25 to 185 units from the spawn and must fall inside 20..540 on
                // both axes.
                float rad = 25 + 160 * (float)rng.NextDouble();
                float x = d.spawn.x + Mathf.Cos(a) * rad, y = d.spawn.y + Mathf.Sin(a) * rad;
                if (x < 20 || y < 20 || x > 540f || y > 540f) continue;
                float rimY = d.HeightAt(x, y);
                // This liquid test runs whether or not the world has liquid, unlike the lantern
                // and flower checks.
                if (rimY < d.liquidLevel + .6f) continue;
                bool flat = true;
                // A 5×5 grid of samples 4 apart covers a 16×16 square; any sample more than 1.1
                // off the centre height or closer than 2.5 to a path rejects the spot.
                for (float ox = -8; ox <= 8 && flat; ox += 4)
                    for (float oy = -8; oy <= 8 && flat; oy += 4)
                    {
                        if (Mathf.Abs(d.HeightAt(x + ox, y + oy) - rimY) > 1.1f) flat = false;
                        if (d.PathDistanceAt(x + ox, y + oy) < 2.5f) flat = false;
                    }
                if (!flat) continue;
                var c = new Vector3(x, rimY, y);
                // Spacing uses full 3D distance, so height differences count toward the 30.
                foreach (var p in parcels) if (Vector3.Distance(p, c) < 30) flat = false;
                if (!flat) continue;
                // Skip spots where world geometry already stands above the parcel.
                var seat = new Vector3(c.x, rimY, c.z);
                RoR2.LayerIndex meadowTrees = RoR2.LayerIndex.world;
                // Any non-trigger collider on the world layer within 4.5 of a point 6 above the
                // ground rejects the spot.
                if (Physics.CheckSphere(seat + Vector3.up * 6, 4.5f, meadowTrees.mask, QueryTriggerInteraction.Ignore)) continue;
                // The parcel's half size is 8 and its yaw a random 0..1.5 radians.
                Field(rv, rc, d, c, 8, (float)rng.NextDouble() * 1.5f, rng);
                parcels.Add(c);
            }
            var ri = new GameObject("Rice Paddies");
            ri.transform.SetParent(parent, false);
            Palette.Emit(ri.transform, "RicePaddies", rv, rc, true);

            // Lanterns along the paths, alternating sides and staying off the water.
            int lanterns = PathLanterns(d, parent, rng);

            // Flower beds: scattered clusters in flat, dry spots.
            int beds = FlowerBeds(d, parent, rng);

            // Reports the number of parcels, lanterns and beds.
            Plugin.Log.LogInfo("[DGL] луга: рисовых полей " + parcels.Count
                + ", фонарей у дорог " + lanterns + ", цветочных полян " + beds);
        }

        static int PathLanterns(WorldData d, Transform parent, System.Random rng)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var ivory = new Color(.3f, .2f, .15f);
            var glow = Palette.Glowing(new Color(1f, .66f, .34f));
            var cand = new List<Vector3>();
            foreach (var path in d.paths)
            {
                // acc is the running path length; the first lantern is considered at 8 units, then
                // at least 18 further on.
                float acc = 0, next = 8;
                for (int i = 0; i < path.Length - 1; i++)
                {
                    acc += Vector2.Distance(path[i], path[i + 1]);
                    // Lanterns only sit at polyline vertices, so long segments can leave gaps
                    // wider than 18.
                    if (acc < next) continue;
                    next = acc + 18;
                    var dir = (path[i + 1] - path[i]).normalized;
                    // The side, 3.2 units off the path, comes from the parity of the segment index
                    // i, not from how many lanterns were placed.
                    var side = new Vector2(-dir.y, dir.x) * ((i & 1) == 0 ? 3.2f : -3.2f);
                    var p = path[i] + side;
                    float gy = d.HeightAt(p.x, p.y);
                    // next has already moved on, so a spot over liquid still uses up its spacing.
                    if (d.HasLiquid && gy < d.liquidLevel + .3f) continue;
                    var at = new Vector3(p.x, gy, p.y);
                    bool free = true;
                    foreach (var q in cand)
                        if ((q - at).sqrMagnitude < 100) free = false;
                    if (!free) continue;
                    // Once 91 are placed, no more are added.
                    if (cand.Count > 90) continue;
                    cand.Add(at);
                    // A 2.4-high post, a .5 arm along +X at its top, and a glowing head from 1.85
                    // to 2.4 under the arm's end.
                    Cavern.Box(v, c, at, at + Vector3.up * 2.4f, Vector3.right, .1f, .1f, ivory);
                    Cavern.Box(v, c, at + Vector3.up * 2.4f,
                        at + Vector3.up * 2.4f + new Vector3(.5f, 0, 0), Vector3.forward, .06f, .06f, ivory);
                    var head = at + new Vector3(.5f, 1.85f, 0);
                    Cavern.Box(v, c, head, head + Vector3.up * .55f, Vector3.right, .22f, .22f, glow);
                }
            }
            var g = new GameObject("Path Lanterns");
            g.transform.SetParent(parent, false);
            Palette.Emit(g.transform, "PathLanterns", v, c, true);
            // Only every third lantern (indices 0, 3, 6, …) gets a light, so 91 lanterns give 31
            // lights.
            for (int i = 0; i < cand.Count; i += 3)
                Cavern.Light(g.transform, cand[i] + new Vector3(.5f, 2.2f, 0), new Color(1f, .7f, .4f), 9, 1.2f);
            return cand.Count;
        }

        static int FlowerBeds(WorldData d, Transform parent, System.Random rng)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var blooms = new Color[]
            {
                new Color(.98f, .62f, .75f), new Color(1f, .86f, .35f),
                new Color(.78f, .62f, .95f), new Color(.98f, .98f, .92f),
            };
            var stem = new Color(.35f, .55f, .25f);
            int beds = 0;
            // Up to 3000 draws for at most 26 beds, anywhere in 20..540 on both axes.
            for (int tries = 0; tries < 3000 && beds < 26; tries++)
            {
                float x = 20f + (float)rng.NextDouble() * 520;
                float y = 20f + (float)rng.NextDouble() * 520;
                float gy = d.HeightAt(x, y);
                if (d.HasLiquid && gy < d.liquidLevel + .4f) continue;
                if (d.PathDistanceAt(x, y) < 3) continue;
                // Cells marked 1 in the blocked grid are skipped.
                if (d.blocked[d.Index(x, y)] == 1) continue;
                // Slope test: height changes 3 units east and 3 north, summed, must stay within
                // 1.4.
                if (Mathf.Abs(d.HeightAt(x + 3, y) - gy) + Mathf.Abs(d.HeightAt(x, y + 3) - gy) > 1.4f) continue;
                var col = blooms[rng.Next(blooms.Length)];
                var accent = blooms[rng.Next(blooms.Length)];
                float bed = 4 + 5 * (float)rng.NextDouble();
                // Bed radius is 4..9 and the tuft count is 3·r² truncated: r = 4 gives 48, r = 5
                // gives 75, r = 9 gives 243.
                int tufts = (int)(bed * bed * 3f);
                for (int i = 0; i < tufts; i++)
                {
                    float a = (float)rng.NextDouble() * 6.28f, rr = Mathf.Sqrt((float)rng.NextDouble()) * bed;
                    float px = x + Mathf.Cos(a) * rr, py = y + Mathf.Sin(a) * rr;
                    float pgy = d.HeightAt(px, py);
                    // Tufts over liquid are dropped one by one, but the bed is still counted
                    // below.
                    if (d.HasLiquid && pgy < d.liquidLevel + .2f) continue;
                    var at = new Vector3(px, pgy, py);
                    float h = .3f + .25f * (float)rng.NextDouble();
                    // stem
                    v.Add(at + new Vector3(-.03f, 0, 0)); v.Add(at + new Vector3(0, h, 0)); v.Add(at + new Vector3(.03f, 0, 0));
                    c.Add(stem); c.Add(stem); c.Add(stem);
                    // two crossed petal quads in one colour
                    var petalCol = (rng.NextDouble() < .7 ? col : accent) * (.9f + .15f * (float)rng.NextDouble());
                    Vector3 top = at + Vector3.up * h;
                    float rad = .12f + .06f * (float)rng.NextDouble();
                    float spin = (float)rng.NextDouble() * 6.28f;
                    for (int k = 0; k < 2; k++)
                    {
                        float ang = spin + k * 1.57f;
                        var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * rad;
                        var side = new Vector3(-dir.z, 0, dir.x);
                        v.Add(top - dir - side); v.Add(top + dir - side); v.Add(top + dir + side);
                        v.Add(top - dir - side); v.Add(top + dir + side); v.Add(top - dir + side);
                        // Six colours for the six vertices keep v and c the same length.
                        for (int q = 0; q < 6; q++) c.Add(petalCol);
                    }
                }
                beds++;
            }
            var g = new GameObject("Flower Beds");
            g.transform.SetParent(parent, false);
            Palette.Emit(g.transform, "FlowerBeds", v, c);
            return beds;
        }

        /// <summary>One paddy parcel: a 3×3 grid of ponds set on the ground, each
        /// rimmed by a dike and planted with a grid of jittered rice stalks.
        /// <paramref name="yaw"/> turns the parcel off the axes.</summary>
        static void Field(List<Vector3> v, List<Color> c, WorldData d, Vector3 at,
            float half, float yaw, System.Random rng)
        {
            // yaw is in radians; Quaternion.Euler takes degrees.
            var rot = Quaternion.Euler(0, yaw * Mathf.Rad2Deg, 0);
            // With half = 8, cell is 16/3 ≈ 5.33 and the pond centres sit at −5.33, 0 and 5.33
            // along each axis.
            float cell = half * 2 / 3;
            for (int gx = 0; gx < 3; gx++)
            for (int gz = 0; gz < 3; gz++)
            {
                var local = new Vector3(-half + cell * (gx + .5f), 0, -half + cell * (gz + .5f));
                var center = at + rot * local;
                // Each pond lies level at the ground height under its own centre plus .08, so the
                // ponds of a sloped parcel step; Q flattens every corner to that height.
                float gy = d.HeightAt(center.x, center.z) + .08f;
                Vector3 Q(float x, float z) { var p = center + rot * new Vector3(x, 0, z); p.y = gy; return p; }
                // h ≈ 2.17 for cell 5.33, leaving .5 to the cell edge for the dikes, which run .25
                // outside the pond.
                float h = cell * .5f - .5f;
                // (gx + gz) % 2 makes a checkerboard of .95 and 1.03 brightness.
                var pond = Water * (.95f + .08f * ((gx + gz) % 2));
                Cavern.Quad(v, c, Q(-h, -h), Q(-h, h), Q(h, h), Q(h, -h), pond);
                var dike = Dike * (.9f + .1f * (float)rng.NextDouble());
                Cavern.Box(v, c, Q(-h - .25f, -h - .25f), Q(h + .25f, -h - .25f), rot * Vector3.forward, .3f, .25f, dike);
                Cavern.Box(v, c, Q(-h - .25f, h + .25f), Q(h + .25f, h + .25f), rot * Vector3.forward, .3f, .25f, dike);
                Cavern.Box(v, c, Q(-h - .25f, -h), Q(-h - .25f, h), rot * Vector3.right, .3f, .25f, dike);
                Cavern.Box(v, c, Q(h + .25f, -h), Q(h + .25f, h), rot * Vector3.right, .3f, .25f, dike);
                // Rice rows: a jittered grid of thin offset-cross stalks
                for (float x = -h + .5f; x < h; x += .9f)
                    for (float z = -h + .5f; z < h; z += .9f)
                    {
                        // Only x is jittered, by up to ±.1 in parcel space.
                        var root = Q(x + ((float)rng.NextDouble() - .5f) * .2f, z);
                        float ht = .35f + .25f * (float)rng.NextDouble();
                        var rc = (rng.NextDouble() < .3 ? RiceLight : Rice) * (.9f + .15f * (float)rng.NextDouble());
                        // The two stalk triangles use world-axis offsets, so each cross keeps the
                        // same orientation whatever the parcel's yaw.
                        v.Add(root + new Vector3(-.08f, 0, 0)); v.Add(root + new Vector3(.03f, ht, .05f)); v.Add(root + new Vector3(.08f, 0, 0));
                        c.Add(rc); c.Add(rc); c.Add(rc);
                        v.Add(root + new Vector3(0, 0, -.08f)); v.Add(root + new Vector3(-.04f, ht * .9f, .02f)); v.Add(root + new Vector3(0, 0, .08f));
                        c.Add(rc); c.Add(rc); c.Add(rc);
                    }
            }
        }

    }
}
