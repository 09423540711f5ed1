/*
 * Populates the swamp map with placed structures and ambient effects, all under one "Swamp Places"
 * object. Build seeds a single System.Random from the run seed and passes it to every step in a
 * fixed order, so a given seed reproduces the same layout, while any added or removed draw shifts
 * everything placed after it. FindLand picks dry, level, unobstructed spots for the elder tree,
 * the tower and the temple. Each chosen spot joins a taken list that keeps later structures 70
 * units away. Each builder gathers triangle vertices and colours into lists, hands them to
 * Palette.Emit in one batch and adds separate world-layer colliders. The tree, tower and temple
 * also push a point onto Shrooms.HighSpots, which Wisps later reads to aim its guide wisps.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// Что стоит в болоте: древо в нём, сторожевая башня на сухом островке, храм по курсу и брёвна, что ведут по воде.
    /// </summary>
    public static class Swamp
    {
        /// <summary>
        /// Shared palette. Bark and BarkDark alternate on trunk rings, Plank is scaled by small
        /// gains for stairs and decks, and Stone is lerped toward Moss for overgrown surfaces.
        /// Every builder reuses these read-only values.
        /// </summary>
        static readonly Color Bark = new Color(0.27f, 0.22f, 0.17f), BarkDark = new Color(0.19f, 0.16f, 0.13f), Plank = new Color(0.45f, 0.36f, 0.25f);
        static readonly Color Leaf = new Color(0.18f, 0.31f, 0.18f), LeafLight = new Color(0.27f, 0.42f, 0.22f);
        static readonly Color Moss = new Color(0.42f, 0.55f, 0.25f);
        static readonly Color Stone = new Color(0.46f, 0.47f, 0.42f), StoneDark = new Color(0.32f, 0.33f, 0.3f);
        /// <summary>
        /// Wisp tints the light placed on top of the ruined tower.
        /// </summary>
        static readonly Color Wisp = new Color(0.55f, 1f, 0.75f);

        /// <summary>
        /// FindLandR's sphere test only sees colliders that already exist when Build runs, so world
        /// geometry created later is not avoided.
        /// </summary>
        public static void Build(WorldData d, Transform parent)
        {
            var holder = new GameObject("Swamp Places");
            holder.transform.SetParent(parent, false);
            // The seed times 61 plus 19 gives this class its own deterministic stream. Every
            // builder below draws from the same rng in call order, so the order of the Safe calls
            // is part of the layout.
            var rng = new System.Random(d.runSeed * 61 + 19);
            // HighSpots is a static list shared with other code. Clearing it here drops points
            // from any earlier build, and the tree, tower and temple refill it before Wisps reads
            // it.
            Shrooms.HighSpots.Clear();
            Shrooms.HighSpotsSeed = d.runSeed;
            // Feet of accepted structures. FindLandR rejects any candidate within 70 horizontal
            // units of one of them.
            var taken = new List<Vector3>();
            // Status strings for the closing log line. A structure that finds no land, or whose
            // step throws before the assignment, keeps its default text.
            string tree = "нет", tower = "нет", temple = "нет";
            int ways = 0;

            // The tree goes first and with central=true, so it takes the spot nearest (280, 280)
            // before the tower and temple claim land. A null result skips both building and adding
            // to taken.
            Safe("tree", () => { var p = FindLand(d, rng, 10f, taken, true); if (p != null) { ElderTree(holder.transform, p.Value, rng); taken.Add(p.Value); tree = Pos(p.Value); } });
            Safe("tower", () => { var p = FindLand(d, rng, 6f, taken, false); if (p != null) { Tower(holder.transform, p.Value, rng); taken.Add(p.Value); tower = Pos(p.Value); } });
            // Only successful placements join taken, so if the tower fails the temple may land
            // where the tower could have gone.
            Safe("temple", () => { var p = FindLand(d, rng, 9f, taken, false); if (p != null) { Temple(holder.transform, p.Value, d, rng); taken.Add(p.Value); temple = Pos(p.Value); } });
            // Crossings returns how many logs and stone rows it placed, and that count goes into
            // the log line.
            Safe("ways", () => { ways = Crossings(d, holder.transform, rng); });
            Safe("fog", () => Fog(d, holder.transform));
            // Wisps runs after the three structures so their points are already in
            // Shrooms.HighSpots.
            Safe("wisps", () => Wisps(d, holder.transform, rng));
            Safe("lilies", () => Lilies(d, holder.transform, rng));
            Safe("fireflies", () => Fireflies(d, holder.transform));

            Plugin.Log.LogInfo($"[DGL] болота: древо {tree}, башня {tower}, храм {temple}, переходов (брёвна и камни) {ways}");
        }

        /// <summary>
        /// Formats a foot position for the log, with x and z rounded to whole units and height to
        /// one decimal.
        /// </summary>
        static string Pos(Vector3 p)
        {
            return $"({p.x:0}, {p.y:0.0}, {p.z:0})";
        }

        /// <summary>
        /// Runs one build step and logs any exception with the step name instead of letting it
        /// abort Build, so later steps still run. Objects created and rng draws consumed before the
        /// throw remain.
        /// </summary>
        static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception ex) { Plugin.Log.LogError($"[DGL] болота {what}: {ex}"); }
        }

        /// <summary>
        /// Сухая площадка с радиусом r. С central выбирается ближайшая к середине карты;
        /// если места под полный радиус мало — ищется уменьшенными радиусами.
        /// </summary>
        internal static Vector3? FindLand(WorldData d, System.Random rng, float r, List<Vector3> taken, bool central)
        {
            // Shrinks the radius by 15% of r per attempt, down to 55%. For r = 10 that is 10, 8.5,
            // 7 and, if float rounding keeps it at or above the limit, about 5.5. The first radius
            // that yields a spot wins, so a larger footprint is preferred over a more central one.
            for (float radius = r; radius >= r * 0.55f; radius -= r * 0.15f)
            {
                var p = FindLandR(d, rng, radius, taken, central);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// Samples up to 4000 random points in [30, 530) on both axes; 280 is the middle of that
        /// range. A candidate must pass, in this order: a centre height test, a flat dry rim,
        /// clearance from spawn, altar, sites and taken spots, and an empty physics sphere above
        /// it.
        /// </summary>
        static Vector3? FindLandR(WorldData d, System.Random rng, float r, List<Vector3> taken, bool central)
        {
            Vector3? spot = null;
            var bestScore = float.MaxValue;
            var middle = new Vector2(280, 280);
            for (int tries = 0; tries < 4000; tries++)
            {
                var x = 30 + (float)rng.NextDouble() * 500f;
                var z = 30 + (float)rng.NextDouble() * 500f;
                var h = d.HeightAt(x, z);
                // The centre must be at least 0.5 above the liquid. The rim check below accepts
                // slightly lower ground, down to 0.15 above.
                if (h < d.liquidLevel + 0.5f) continue;

                var ok = true;
                // Takes twelve rim samples at 30° steps and stops at the first one that is wet or
                // differs from the centre height by more than 3, which keeps the footprint roughly
                // flat.
                for (int k = 0; k < 12 && ok; k++)
                {
                    var a = k * Mathf.PI / 6;
                    var hh = d.HeightAt(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r);
                    if (hh < d.liquidLevel + 0.15f || Mathf.Abs(hh - h) > 3f) ok = false;
                }
                if (!ok) continue;
                var p = new Vector2(x, z);
                // These clearances grow with r, so a smaller retry radius from FindLand may sit
                // closer to spawn, altar and sites. The 70-unit spacing from taken spots does not
                // shrink.
                if (Vector2.Distance(p, d.spawn) < r + 35) continue;
                if (Vector2.Distance(p, d.altar) < r + 30) continue;
                foreach (var s in d.sites)
                    if (Vector2.Distance(p, s.pos) < s.radius + r) ok = false;
                foreach (var t in taken)
                    if (Vector2.Distance(p, new Vector2(t.x, t.z)) < 70f) ok = false;
                if (!ok) continue;

                // шар над площадкой: если он задевает геометрию мира, строить нельзя
                var center = new Vector3(x, h + 1.5f + r * 0.5f, z);
                // The sphere's bottom sits 1.5 above the centre height and its top at h + 1.5 + r.
                // Any world-layer collider over the footprint up to that height therefore rejects
                // the spot, and triggers are ignored.
                var rad = r * 0.5f;
                if (Physics.CheckSphere(center, rad, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;

                // с central ближе к середине — лучше, иначе берётся первое подходящее место
                var score = central ? Vector2.Distance(p, middle) : (float)rng.NextDouble();
                if (score < bestScore)
                {
                    bestScore = score;
                    // The returned point keeps the centre ground height h as y, and the builders
                    // use it as their foot.
                    spot = new Vector3(x, h, z);
                }
                // A non-central search stops at the first accepted candidate, because any
                // NextDouble score is below the initial float.MaxValue. A central search never
                // breaks early and scans all 4000 tries for the minimum distance.
                if (!central && spot != null) break;
            }
            return spot;
        }

        /// <summary>
        /// Every collider object goes on the world layer, the same mask FindLandR's CheckSphere
        /// tests, so colliders built here block later placements.
        /// </summary>
        static GameObject Solid(Transform parent, string name)
        {
            var g = new GameObject(name) { layer = LayerIndex.world.intVal };
            g.transform.SetParent(parent, false);
            return g;
        }

        /// <summary>
        /// The collider's position and rotation are set in world space after parenting, so the
        /// parent's transform does not offset them. Size is the full box size, not half extents.
        /// </summary>
        static void BoxCol(Transform parent, Vector3 center, Vector3 size, Quaternion rot)
        {
            var g = Solid(parent, "solid");
            g.transform.position = center;
            g.transform.rotation = rot;
            g.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Многовековое дерево, что стоит в болоте: толстый сужающийся ствол с корнями, винтовая лестница до верхнего яруса,
        /// три кольцевых настила с перилами и фонарями, а над ними — ярусы листвы с ветвями и лишайниками.
        /// </summary>
        static void ElderTree(Transform parent, Vector3 foot, System.Random rng)
        {
            var root = new GameObject("Elder Tree");
            root.transform.SetParent(parent, false);
            // All visible tree geometry goes into this one verts/cols pair and is emitted once at
            // the end. Collision is separate: a trunk capsule plus box colliders per stair step
            // and per deck segment.
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            // rootR is the base trunk radius before the 1.25 flare, and trunk is the height.
            // storeys holds deck heights above the foot, and the last one also ends the stair.
            const float rootR = 4.6f, trunk = 44f;
            float[] storeys = { 11f, 21f, 31f };

            // ствол: кольца коры, сужающиеся кверху
            for (int k = 0; k < 12; k++)
            {
                var a0 = k * 6.2832f / 12;
                var a1 = (k + 1) * 6.2832f / 12;
                // Shading for each sector runs from 0.62 to 1.02 and is brightest around 0.7 rad,
                // so one side of the trunk reads as lit.
                var gain = 0.82f + 0.2f * Mathf.Cos(a0 - 0.7f);
                for (int s = 0; s < 6; s++)
                {
                    var y0 = trunk * s / 6f;
                    var y1 = trunk * (s + 1) / 6f;
                    // The radius tapers linearly from 1.25·rootR = 5.75 at the foot to 0.70·rootR
                    // = 3.22 at height 44. The decks reuse this formula to find the bark at their
                    // height.
                    var r0 = rootR * (1.25f - 0.55f * s / 6f);
                    var r1 = rootR * (1.25f - 0.55f * (s + 1) / 6f);
                    Cavern.Quad(verts, cols, R(foot, a0, r0, y0), R(foot, a1, r0, y0), R(foot, a1, r1, y1), R(foot, a0, r1, y1), ((s % 2 == 0) ? Bark : BarkDark) * gain);
                }
            }
            // корни: наклонные брусья от ствола в землю
            for (int k = 0; k < 7; k++)
            {
                var a = k * 6.2832f / 7 + 0.3f;
                // Each of the seven roots, spaced 2π/7 apart with a 0.3 rad offset, runs from the
                // trunk at height 6 down to 2.6·rootR out and 0.5 below the foot, so its far end
                // sinks into the ground.
                var c = R(foot, a, rootR * 1.1f, 6f);
                var s = R(foot, a, rootR * 2.6f, -0.5f);
                var n = new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a));
                Cavern.Box(verts, cols, s, c, n, 0.9f, 1.2f, BarkDark);
            }

            // винтовая лестница вокруг ствола до верхнего яруса: ступени, перило и их коллайдеры
            var hubY = rootR + 2.6f;       // радиус лестницы
            // A random starting angle that also fixes where each deck is opened and where the
            // lamps and the top high spot go, so all of them stay aligned with the stair.
            var phase = (float)rng.NextDouble() * 6.28f;
            var top = storeys[storeys.Length - 1];
            // The stair climbs 10 units per full turn. A top of 31 gives 3.1 turns (about 19.48
            // rad), and steps of at most 0.18 rad give ceil(108.2) = 109 steps.
            var turn = top / 10f * 6.2832f;
            var steps = Mathf.CeilToInt(turn / 0.18f);
            // Each step is a plank box from one spiral point to the next, 0.4 above the parametric
            // height, plus a rail 1.45 further out and 1 higher. Each gets its own oriented
            // collider.
            for (int i = 0; i < steps; i++)
            {
                var t0 = (float)i / steps;
                var t1 = (float)(i + 1) / steps;
                var a0 = phase + turn * t0;
                var a1 = phase + turn * t1;
                var s0 = R(foot, a0, hubY, top * t0 + 0.4f);
                var s1 = R(foot, a1, hubY, top * t1 + 0.4f);
                var mid = (s0 + s1) * 0.5f;
                var along = s1 - s0;
                var side = Vector3.Cross(Vector3.up, along.normalized).normalized;
                Cavern.Box(verts, cols, s0, s1, side, 1.5f, 0.25f, Plank * (0.9f + 0.15f * (i % 3) / 2f));
                var rail0 = R(foot, a0, hubY + 1.45f, top * t0 + 1.4f);
                var rail1 = R(foot, a1, hubY + 1.45f, top * t1 + 1.4f);
                Cavern.Box(verts, cols, rail0, rail1, side, 0.06f, 0.08f, BarkDark);
                // The step collider is 3.2 wide, wider than the 1.5 plank, and spans from 0.05
                // below the step line to 0.45 above it. It is 0.25 longer than the step, so
                // consecutive colliders overlap at the joins.
                BoxCol(root.transform, mid + Vector3.up * 0.25f, new Vector3(3.2f, 0.4f, along.magnitude + 0.25f), Quaternion.LookRotation(along, Vector3.up));
                // The rail collider is 1.2 tall and centred on the rail line, closing the outer
                // edge of the spiral.
                BoxCol(root.transform, (rail0 + rail1) * 0.5f, new Vector3(0.15f, 1.2f, along.magnitude + 0.2f), Quaternion.LookRotation(along, Vector3.up));
            }

            // ярусы: кольцевой настил от ствола до перила, с фонарём над каждым
            foreach (var end in storeys)
            {
                // inner is the bark radius at this height from the same taper, e.g. 5.12 at 11 and
                // 3.97 at 31. The deck reaches 6.5 beyond it, which covers the stair radius of
                // 7.2.
                var inner = rootR * (1.25f - 0.55f * end / trunk);
                var r = inner + 6.5f;
                // Angle at which the stair rises through this deck; the deck is left open just
                // before it so the stair can pass.
                var cross = phase + turn * (end - 0.4f) / top;

                // cross comes from inverting the stair height top·t + 0.4 = end, giving t = (end −
                // 0.4)/top and an angle of phase + turn·t. For the top deck t = 30.6/31.
                for (int k = 0; k < 16; k++)
                {
                    var a0 = k * 6.2832f / 16;
                    var a1 = (k + 1) * 6.2832f / 16;
                    // For segments that StairGap opens, the top face, the underside and the floor
                    // collider are skipped, while the outer rim, the posts and the rail collider
                    // remain.
                    var hole = StairGap(a0, a1, cross);
                    if (!hole) Cavern.Quad(verts, cols, R(foot, a0, r, end), R(foot, a1, r, end), R(foot, a1, inner, end), R(foot, a0, inner, end), Plank * (0.92f + 0.08f * (k % 2)));
                    Cavern.Quad(verts, cols, R(foot, a1, r, end - 0.5f), R(foot, a0, r, end - 0.5f), R(foot, a0, r, end), R(foot, a1, r, end), Plank * 0.7f);       // боковина
                    if (!hole) Cavern.Quad(verts, cols, R(foot, a1, inner, end - 0.5f), R(foot, a0, inner, end - 0.5f), R(foot, a0, r, end - 0.5f), R(foot, a1, r, end - 0.5f), Plank * 0.55f);
                    // A post on every other segment gives 8 per deck, 1.1 tall and just inside the
                    // outer edge.
                    if (k % 2 == 0) Cavern.Box(verts, cols, R(foot, a0, r - 0.2f, end), R(foot, a0, r - 0.2f, end + 1.1f), new Vector3(1, 0, 0), 0.1f, 0.1f, BarkDark);
                    var g = R(foot, a0, (inner + r) * 0.5f, end - 0.25f);
                    var gn = R(foot, a1, (inner + r) * 0.5f, end - 0.25f);
                    // The floor collider is 0.5 thick with its top at deck height, as wide
                    // radially as the deck, and 0.3 longer than the chord so neighbours overlap.
                    if (!hole) BoxCol(root.transform, (g + gn) / 2, new Vector3(r - inner, 0.5f, (gn - g).magnitude + 0.3f), Quaternion.LookRotation(gn - g, Vector3.up));
                    var p0 = R(foot, a0, r, end + 0.6f);
                    var p1 = R(foot, a1, r, end + 0.6f);
                    // The outer railing collider on every segment spans from the deck surface to
                    // 1.2 above it.
                    BoxCol(root.transform, (p0 + p1) / 2, new Vector3(0.15f, 1.2f, (p1 - p0).magnitude + 0.2f), Quaternion.LookRotation(p1 - p0, Vector3.up));
                }
                // One lamp per deck, 1 rad past phase, 3 units out from the bark and 2.5 above the
                // boards.
                Cavern.Light(root.transform, R(foot, phase + 1f, inner + 3f, end + 2.5f), new Color(1f, 0.75f, 0.4f), 14f, 1.6f);
            }

            // крона: три яруса листвы, сужающихся кверху, с ветвями от ствола
            for (int n = 0; n < 3; n++)
            {
                // Canopy tiers sit at 40, 44.5 and 49 with radii 22, 16 and 10. Each is a fan of
                // 14 sectors whose rim wobbles by up to 12% with a three-lobed sine shifted by the
                // tier index.
                var y = trunk - 4f + n * 4.5f;
                var r = 22f - n * 6f;
                for (int i = 0; i < 14; i++)
                {
                    var a0 = i * 6.2832f / 14;
                    var a1 = (i + 1) * 6.2832f / 14;
                    var rin = 1.0f + 0.12f * Mathf.Sin(a0 * 3 + n);
                    var rout = 1.0f + 0.12f * Mathf.Sin(a1 * 3 + n);
                    var gain = (n % 2 == 0 ? Leaf : LeafLight) * (0.9f + 0.1f * Mathf.Cos(a0));
                    // The top triangle rises from the rim to an apex 3.5 above it. The next line
                    // adds a darker underside down to 1.5 below, with reversed winding so it faces
                    // downward.
                    verts.Add(R(foot, a1, rout * r, y)); verts.Add(R(foot, a0, rin * r, y)); verts.Add(foot + Vector3.up * (y + 3.5f)); cols.Add(gain); cols.Add(gain); cols.Add(gain);
                    verts.Add(R(foot, a0, rin * r, y)); verts.Add(R(foot, a1, rout * r, y)); verts.Add(foot + Vector3.up * (y - 1.5f)); cols.Add(gain * 0.6f); cols.Add(gain * 0.6f); cols.Add(gain * 0.6f);
                    if (n == 0 && i % 2 == 0)
                    {
                        // Moss strands hang from every other sector of the lowest tier only and
                        // are 3 to 7 long. These are the only rng draws in the canopy.
                        var tip = R(foot, a0, rin * r * 0.92f, y - 0.5f);
                        Cavern.Box(verts, cols, tip, tip + Vector3.down * (3 + 4 * (float)rng.NextDouble()), new Vector3(Mathf.Cos(a0 + 1.57f), 0, Mathf.Sin(a0 + 1.57f)), 0.25f, 0.15f, Moss);      // лишайники
                    }
                }

                // ветви
                for (int i = 0; i < 5; i++)
                {
                    // Five branches per tier, a fifth of a turn apart and rotated by the tier
                    // index n in radians, run from the trunk at y − 5 out to 0.75 of the tier
                    // radius.
                    var a = i * 1.2566f + n;
                    Cavern.Box(verts, cols, foot + Vector3.up * (y - 5f), R(foot, a, r * 0.75f, y - 1f), new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a)), 0.6f, 0.8f, Bark);
                }
            }
            // Emits everything gathered above as one batch. The stair and deck colliders were
            // already added one by one.
            Palette.Emit(root.transform, "ElderTree", verts, cols, true);

            // Trunk collision is one upright capsule (direction 1 is the y axis) centred at half
            // height, 44 tall, with radius 1.05·rootR = 4.83.
            var solid = Solid(root.transform, "elder trunk");
            solid.transform.position = foot + Vector3.up * (trunk * 0.5f);
            var col = solid.AddComponent<CapsuleCollider>();
            col.radius = rootR * 1.05f;
            col.height = trunk;
            col.direction = 1;

            // высокая точка — на верхнем настиле
            Shrooms.HighSpots.Add(R(foot, phase + 3.2f, rootR * (1.25f - 0.55f * top / trunk) + 3.4f, top + 0.2f));
        }

        /// <summary>
        /// Example with cross at 90°: segment midpoints sit at 11.25° + 22.5°·k, and the open ones
        /// are at 326.25°, 348.75°, 11.25°, 33.75°, 56.25° and 78.75°, six of 16. DeltaAngle wraps
        /// 90 − 326.25 to 123.75, while 303.75 gives 146.25 and 101.25 gives −11.25.
        /// </summary>
        static bool StairGap(float a0, float a1, float cross)
        {
            // Within 135° before the stair reaches a deck it runs less than about 3.7 m under it,
            // too little head room, so deck segments there stay open.
            var d = Mathf.DeltaAngle((a0 + a1) * 0.5f * Mathf.Rad2Deg, cross * Mathf.Rad2Deg);
            return d > 0f && d < 135f;
        }

        /// <summary>
        /// Gives a polar offset from foot: angle a in radians in the x–z plane, distance r and
        /// height y above the foot.
        /// </summary>
        static Vector3 R(Vector3 foot, float a, float r, float y)
        {
            return foot + new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
        }

        /// <summary>Полая башня с настилом наверху и наружной винтовой лестницей; с bell — колокольня с крышей и колоколом.</summary>
        internal static void Tower(Transform parent, Vector3 foot, System.Random rng, bool bell = false)
        {
            var root = new GameObject(bell ? "Bell Tower" : "Ruined Tower");
            root.transform.SetParent(parent, false);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            // bell selects the 15-unit belfry with an intact rim and banded colours. Otherwise the
            // 24-unit ruin gets a broken top.
            float r = 4.2f, h = bell ? 15f : 24f;

            for (int k = 0; k < 10; k++)
            {
                var a0 = k * 6.2832f / 10;
                var a1 = (k + 1) * 6.2832f / 10;
                // On the ruin, sectors 0, 3, 6 and 9 keep full height and the other six lose 2 to
                // 5 units each from one rng draw. The bell tower draws nothing here.
                var topH = bell ? h : h - (k % 3 == 0 ? 0f : 2f + 3f * (float)rng.NextDouble());   // обломанный верх
                // Wall courses are 1.6 tall and start 1 below the foot, so the base is buried. The
                // last course is clipped to topH.
                for (float y = -1f; y < topH; y += 1.6f)
                {
                    var y1 = Mathf.Min(y + 1.6f, topH);
                    // Shading combines a lit side around 0.7 rad with a +0.05 checker over
                    // alternating courses and sectors.
                    var gain = 0.85f + 0.15f * Mathf.Cos(a0 - 0.7f) + (((int)(y / 1.6f) + k) % 2) * 0.05f;
                    var c = bell
                        ? (y < 4f ? new Color(0.55f, 0.55f, 0.52f) : (k % 2 == 0 ? new Color(0.92f, 0.88f, 0.8f) : new Color(0.32f, 0.22f, 0.16f))) * gain
                        : (y < 3f ? Color.Lerp(Stone, Moss, 0.45f) : Stone) * gain;
                    Cavern.Quad(verts, cols, R(foot, a0, r, y), R(foot, a1, r, y), R(foot, a1, r, y1), R(foot, a0, r, y1), c);
                }
                // A 0.8-deep ledge quad across the wall top on every sector, broken or not.
                Cavern.Quad(verts, cols, R(foot, a1, r - 0.8f, topH), R(foot, a0, r - 0.8f, topH), R(foot, a0, r, topH), R(foot, a1, r, topH), StoneDark);   // сломанный край
            }

            // настил: диск из треугольников
            var deck = h - 2f;
            // The deck sits at h − 2: 22 for the ruin and 13 for the bell tower. Ten triangles fan
            // from the centre to the wall radius.
            for (int k = 0; k < 10; k++)
            {
                var a0 = k * 6.2832f / 10;
                var a1 = (k + 1) * 6.2832f / 10;
                verts.Add(R(foot, a1, r, deck)); verts.Add(R(foot, a0, r, deck)); verts.Add(foot + Vector3.up * deck); cols.Add(StoneDark); cols.Add(StoneDark); cols.Add(StoneDark);
            }
            // выпуклый коллайдер настила
            var deckRing = new List<Vector3>();
            // Twenty local points, a 10-sided ring at deck level and a copy 0.6 below, are handed
            // with the deck centre to Shrooms.Convex.
            for (int k = 0; k < 10; k++)
            {
                var a = k * 6.2832f / 10;
                deckRing.Add(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
                deckRing.Add(new Vector3(Mathf.Cos(a) * r, -0.6f, Mathf.Sin(a) * r));
            }
            Shrooms.Convex(root.transform, foot + Vector3.up * deck, deckRing);

            // лестница снаружи: ступени по спирали вдоль стены
            var start = (float)rng.NextDouble() * 6.28f;
            // The 44 steps wind 1.9 turns at radius r + 1.5 = 5.7, and step i tops out at
            // deck·(i+1)/44, so the last one reaches the deck. That is a rise of 0.5 per step on
            // the ruin and about 0.3 on the bell tower.
            const int steps = 44;
            for (int i = 0; i < steps; i++)
            {
                var t = i / (float)steps;
                var a = start + t * 6.2832f * 1.9f;
                var top = deck * (i + 1f) / steps;
                var tip = R(foot, a, r + 1.5f, top);
                var dir = new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a));
                var axe = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Cavern.Box(verts, cols, tip - dir * 0.75f + Vector3.down * 0.4f, tip + dir * 0.75f + Vector3.down * 0.4f, axe, 1.4f, 0.4f, Stone * (0.85f + 0.1f * (i % 2)));
                // The collider's top is exactly at tip height, 2.8 deep radially and 1.7 along the
                // wall. Steps lie about 1.55 apart along the arc, so neighbouring colliders
                // overlap.
                BoxCol(root.transform, tip - Vector3.up * 0.2f, new Vector3(2.8f, 0.4f, 1.7f), Quaternion.LookRotation(dir, Vector3.up));
            }

            if (bell)
            {
                // колокольня: четыре стойки, двухъярусная крыша и колокол
                var tim = new Color(0.55f, 0.18f, 0.14f);
                var roof = new Color(0.28f, 0.32f, 0.4f);
                for (int i = 0; i < 4; i++)
                {
                    // Four posts at 45°, 135°, 225° and 315°, 0.5 inside the wall radius and 5
                    // tall.
                    var a = i * 1.5708f + 0.785f;
                    var c = R(foot, a, r - 0.5f, deck);
                    Cavern.Box(verts, cols, c, c + Vector3.up * 5f, new Vector3(1, 0, 0), 0.25f, 0.25f, tim);
                }
                for (int k = 0; k < 2; k++)
                {
                    // The lower roof tier starts at deck + 5 and reaches 2.5 past the wall. The
                    // upper tier is 2.2 higher and 1.8 narrower. Each is a four-sided frustum
                    // closing to 35% of its radius, with a darker underside.
                    var y1 = deck + 5f + k * 2.2f;
                    var r1 = r + 2.5f - k * 1.8f;
                    for (int i = 0; i < 4; i++)
                    {
                        var a0 = i * 1.5708f + 0.785f;
                        var a1 = (i + 1) * 1.5708f + 0.785f;
                        Cavern.Quad(verts, cols, R(foot, a1, r1, y1), R(foot, a0, r1, y1), R(foot, a0, r1 * 0.35f, y1 + 2.2f), R(foot, a1, r1 * 0.35f, y1 + 2.2f), roof * (0.85f + 0.15f * (i % 2)));
                        Cavern.Quad(verts, cols, R(foot, a0, r1, y1), R(foot, a1, r1, y1), R(foot, a1, r1 * 0.35f, y1 + 0.4f), R(foot, a0, r1 * 0.35f, y1 + 0.4f), roof * 0.5f);
                    }
                }

                var bron = new Color(0.72f, 0.52f, 0.25f);
                // The bell hangs from deck + 4.6 and has eight sides flaring from radius 0.7 at
                // the top to 1.2 at 2.2 below.
                var hub = foot + Vector3.up * (deck + 4.6f);
                for (int i = 0; i < 8; i++)
                {
                    var a0 = i * 0.785f;
                    var a1 = (i + 1) * 0.785f;
                    Cavern.Quad(verts, cols, R(hub, a0, 1.2f, -2.2f), R(hub, a1, 1.2f, -2.2f), R(hub, a1, 0.7f, 0), R(hub, a0, 0.7f, 0), bron * (0.85f + 0.15f * Mathf.Cos(a0)));
                }
                Cavern.Light(root.transform, foot + Vector3.up * (deck + 2f), new Color(1f, 0.8f, 0.55f), 14f, 1.4f);
            }
            Palette.Emit(root.transform, "Tower", verts, cols, true);

            // The wall is one solid capsule of radius r, centred at h/2 − 1 with height h − 2, so
            // it spans from the foot up to deck level. The stair colliders sit outside it,
            // reaching in only to 4.3.
            var solid = Solid(root.transform, "tower wall");
            solid.transform.position = foot + Vector3.up * (h * 0.5f - 1f);
            var col = solid.AddComponent<CapsuleCollider>();
            col.radius = r;
            col.height = h - 2f;
            col.direction = 1;

            // Only the ruin gets the Wisp-tinted light; the bell tower already has its warm one
            // under the bell.
            if (!bell) Cavern.Light(root.transform, foot + Vector3.up * (deck + 2f), Wisp, 16f, 1.4f);
            // For both kinds, the high spot is 0.2 above the deck centre.
            Shrooms.HighSpots.Add(foot + Vector3.up * (deck + 0.2f));
        }

        /// <summary>Затонувший храм: мшистая платформа в три ступени, колонны (часть обломана), святилище с крышей и фронтоном.</summary>
        static void Temple(Transform parent, Vector3 foot, WorldData d, System.Random rng)
        {
            var root = new GameObject("Sunken Temple");
            root.transform.SetParent(parent, false);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            // Each temple gets a random yaw. L maps temple-local coordinates (y up from the foot,
            // +z toward the doorway side) to world space, so every block and collider shares the
            // same rotation.
            var yaw = (float)rng.NextDouble() * 360;
            var rot = Quaternion.Euler(0, yaw, 0);
            Vector3 L(float x, float y, float z) { return foot + rot * new Vector3(x, y, z); }

            // платформа: три заросших ступени разной тени
            for (int i = 0; i < 3; i++)
            {
                // The steps shrink by 1.2 per side each level, giving full sizes of 18×14,
                // 15.6×11.6 and 13.2×9.2, each 0.7 tall. They stack from −1.5, so the top surface
                // ends at 0.6, which is stepTop.
                var w = 9f - i * 1.2f;
                var l = 7f - i * 1.2f;
                var y0 = -1.5f + i * 0.7f;
                var y1 = y0 + 0.7f;
                BlockMesh(verts, cols, L(0, (y0 + y1) / 2, 0), rot, new Vector3(w * 2, 0.7f, l * 2), Color.Lerp(Stone, Moss, 0.3f - i * 0.1f) * (0.9f + i * 0.04f));
            }
            float stepTop = 0.6f;
            // One collider covers the platform, 14 by 9.6 with its top at stepTop and slightly
            // larger than the top step. The wider lower steps have none of their own.
            BoxCol(root.transform, L(0, stepTop - 0.5f, 0), new Vector3(14f, 1f, 9.6f), rot);

            // колонны по периметру, часть из них — обломки
            for (int x = -2; x <= 2; x++)
                foreach (int zs in new[] { -1, 1 })
                {
                    // C# remainder keeps the sign, so (x + zs) % 3 == 0 holds for (−2,−1), (−1,1),
                    // (1,−1) and (2,1). Four of the ten columns are broken, 2.2 to 3.7 tall
                    // instead of 6.5.
                    var broken = (x + zs) % 3 == 0;
                    var th = broken ? 2.2f + 1.5f * (float)rng.NextDouble() : 6.5f;
                    // Each column stands on stepTop with its centre at half its height. Broken
                    // columns draw their height from rng first, and every column draws a colour.
                    var c = L(x * 3.2f, stepTop + th / 2, zs * 4.2f);
                    BlockMesh(verts, cols, c, rot, new Vector3(0.9f, th, 0.9f), Stone * (0.88f + 0.08f * (float)rng.NextDouble()));
                    BoxCol(root.transform, c, new Vector3(0.9f, th, 0.9f), rot);
                }

            // святилище: задняя и боковые стены, передняя стена с проёмом посередине и плита крыши
            var halfW = 3.4f;
            // The sanctuary is 6.8 wide and 4.8 deep, with 4.2-high walls 0.8 thick.
            var halfD = 2.4f;
            var wallH = 4.2f;
            var wT = 0.8f;
            // Each tuple is a local centre and a full size, and each gets a mesh block and a
            // matching collider. The two front pieces, 2.72 wide and centred at ±2.04, leave a
            // doorway from −0.68 to 0.68. The last entry is the roof slab, centred at 5.2 and
            // reaching 0.8 beyond the wall centrelines.
            foreach (var (c, s) in new[]
            {
                (new Vector3(0, stepTop + wallH / 2, -halfD), new Vector3(halfW * 2 + wT, wallH, wT)),
                (new Vector3(-halfW, stepTop + wallH / 2, 0), new Vector3(wT, wallH, halfD * 2)),
                (new Vector3(halfW, stepTop + wallH / 2, 0), new Vector3(wT, wallH, halfD * 2)),
                (new Vector3(-halfW * 0.6f, stepTop + wallH / 2, halfD), new Vector3(halfW * 0.8f, wallH, wT)),
                (new Vector3(halfW * 0.6f, stepTop + wallH / 2, halfD), new Vector3(halfW * 0.8f, wallH, wT)),
                (new Vector3(0, stepTop + wallH + 0.4f, 0), new Vector3(halfW * 2 + 1.6f, 0.8f, halfD * 2 + 1.6f)),
            })
            {
                BlockMesh(verts, cols, L(c.x, c.y, c.z), rot, s, StoneDark * (0.95f + 0.1f * (float)rng.NextDouble()));
                BoxCol(root.transform, L(c.x, c.y, c.z), s, rot);
            }
            // The gable is a triangle across the roof's front edge, from 4.2 either side at the
            // slab top (5.6) up to 7.6. It is drawn twice with opposite winding so it shows from
            // both sides, and it has no collider.
            var archL = L(-halfW - 0.8f, stepTop + wallH + 0.8f, halfD + 0.8f);
            var archR = L(halfW + 0.8f, stepTop + wallH + 0.8f, halfD + 0.8f);
            var archT = L(0, stepTop + wallH + 2.8f, halfD + 0.8f);
            verts.Add(archL); verts.Add(archT); verts.Add(archR); cols.Add(Stone); cols.Add(Stone); cols.Add(Stone);
            verts.Add(archR); verts.Add(archT); verts.Add(archL); cols.Add(StoneDark); cols.Add(StoneDark); cols.Add(StoneDark);
            Palette.Emit(root.transform, "Temple", verts, cols, true);

            // свет внутри святилища
            Cavern.Light(root.transform, L(0, stepTop + 2.2f, -1), new Color(0.6f, 1f, 0.75f), 8f, 1.2f);
            // The high spot is on the sanctuary floor just behind the centre, 0.1 above stepTop.
            Shrooms.HighSpots.Add(L(0, stepTop + 0.1f, -0.8f));
        }

        /// <summary>
        /// Appends a box of full size 'size' centred at 'center' and rotated by rot as six quads.
        /// The colour is scaled per face for baked shading: top 1, bottom 0.5, front and back 0.82,
        /// sides 0.72.
        /// </summary>
        static void BlockMesh(List<Vector3> v, List<Color> c, Vector3 center, Quaternion rot, Vector3 size, Color col)
        {
            var h = size * 0.5f;
            Vector3 P(float x, float y, float z) { return center + rot * new Vector3(x * h.x, y * h.y, z * h.z); }
            Cavern.Quad(v, c, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), col);
            Cavern.Quad(v, c, P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), col * 0.5f);
            Cavern.Quad(v, c, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), col * 0.82f);
            Cavern.Quad(v, c, P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), col * 0.82f);
            Cavern.Quad(v, c, P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), col * 0.72f);
            Cavern.Quad(v, c, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), col * 0.72f);
        }

        /// <summary>На берегах и островках — брёвна и камни через проточинки: болото нельзя обойти, его можно прямо срезать.</summary>
        static int Crossings(WorldData d, Transform parent, System.Random rng)
        {
            // Samples up to 4000 bank points in [20, 540) per axis and stops once 18 crossings are
            // placed.
            var holder = new GameObject("Swamp Crossings");
            holder.transform.SetParent(parent, false);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var done = new List<Vector3>();
            var lvl = d.liquidLevel;
            for (int t = 0; t < 4000 && done.Count < 18; t++)
            {
                float x = 20 + (float)rng.NextDouble() * 520f, z = 20 + (float)rng.NextDouble() * 520f;
                var h = d.HeightAt(x, z);
                // The start must be low dry bank, 0.3 to 2.5 above the liquid.
                if (h < lvl + 0.3f || h > lvl + 2.5f) continue;

                // на берегу: в трёх метрах с одной стороны вода, с другой — суша
                float dx = 0, dz = 0;
                var found = false;
                // Takes the first of 12 directions where ground 3 ahead is at least 0.6 under the
                // liquid and ground 3 behind is dry. (dx, dz) then points from the bank out across
                // the water.
                for (int k = 0; k < 12; k++)
                {
                    var a = k * Mathf.PI / 6;
                    var ux = Mathf.Cos(a);
                    var uz = Mathf.Sin(a);
                    if (d.HeightAt(x + ux * 3, z + uz * 3) < lvl - 0.6f && d.HeightAt(x - ux * 3, z - uz * 3) > lvl + 0.2f)
                    {
                        dx = ux;
                        dz = uz;
                        found = true;
                        break;
                    }
                }
                if (!found) continue;

                float far = -1;
                // Walks outward from 5 to 16 in whole steps to the first dry ground; far stays −1
                // if there is none. far < 6 rejects both no far bank and a bank found at 5, so
                // each accepted gap is 6 to 16.
                for (float s = 5; s < 17; s++)
                {
                    if (d.HeightAt(x + dx * s, z + dz * s) > lvl + 0.3f) { far = s; break; }
                }
                if (far < 6) continue;

                var a0 = new Vector3(x, h, z);
                // The end point lands one step past the first dry sample, at the ground height
                // there. For example, far = 8 gives a span of 9.
                var a1 = new Vector2(x, z) + new Vector2(dx, dz) * (far + 1);
                var b = new Vector3(a1.x, d.HeightAt(a1.x, a1.y), a1.y);
                bool clash = false;
                // Rejects a crossing whose midpoint lies within 30 of an accepted one, or whose
                // midpoint grid cell in d.deck holds 1.
                foreach (var o in done)
                    if (Vector3.Distance(o, (a0 + b) / 2) < 30f) clash = true;
                if (d.deck[d.Index((a0.x + b.x) / 2, (a0.z + b.z) / 2)] == 1) clash = true;
                if (clash) continue;

                // Logs are used only on gaps shorter than 12, with 50% chance. The rng draw is
                // evaluated first, so it is consumed even on long gaps.
                if (rng.NextDouble() < 0.5 && far < 12)   // брёвна — только на коротких переходах
                    Log(verts, cols, holder.transform, a0 + Vector3.up * 0.3f, b + Vector3.up * 0.3f, rng);
                else
                    Stones(verts, cols, holder.transform, a0, b, lvl, rng);
                // done holds midpoints, and its count is both the loop limit and the return value.
                done.Add((a0 + b) / 2);
            }
            Palette.Emit(holder.transform, "SwampCrossings", verts, cols, true);
            return done.Count;
        }

        /// <summary>Бревно через протоку: восьмигранный ствол, поросший мхом сверху, с капсульным коллайдером и плоской дорожкой по верху.</summary>
        static void Log(List<Vector3> v, List<Color> c, Transform parent, Vector3 a, Vector3 b, System.Random rng)
        {
            // Builds an octagonal prism of radius 0.75 from a to b, in a frame where right is
            // horizontal and up is perpendicular to both right and the log direction. The ends are
            // left open.
            var r = 0.75f;
            var f = (b - a).normalized;
            var right = Vector3.Cross(Vector3.up, f).normalized;
            var up = Vector3.Cross(f, right);
            Vector3 O(float ang) => right * Mathf.Cos(ang) * r + up * Mathf.Sin(ang) * r;
            for (int k = 0; k < 8; k++)
            {
                var a0 = k * 6.2832f / 8;
                var a1 = (k + 1) * 6.2832f / 8;
                // Faces whose start angle has a sine above 0.3, the upper side in this frame,
                // blend halfway to Moss.
                var gain = (Mathf.Sin(a0) > 0.3f ? Color.Lerp(Bark, Moss, 0.5f) : Bark) * (0.85f + 0.15f * Mathf.Sin(a0));
                Cavern.Quad(v, c, a + O(a0), b + O(a0), b + O(a1), a + O(a1), gain);
            }

            var bodyObj = Solid(parent, "swamp log");
            bodyObj.transform.position = (a + b) / 2;
            bodyObj.transform.rotation = Quaternion.LookRotation(b - a, Vector3.up);
            // The capsule runs along local z (direction 2), which LookRotation aligns with the
            // log. Its height is the span plus 2r, so the rounded caps reach r past each end.
            var col = bodyObj.AddComponent<CapsuleCollider>();
            col.direction = 2;
            col.radius = r;
            col.height = (b - a).magnitude + r * 2;
            // A flat box 1.1 wide and 0.2 thick centred 0.75·r ≈ 0.56 above the axis, so its top
            // is about 0.66 up. Near its edges it stands above the curved capsule surface.
            var deckB = bodyObj.AddComponent<BoxCollider>();
            deckB.center = new Vector3(0, r * 0.75f, 0);
            deckB.size = new Vector3(1.1f, 0.2f, (b - a).magnitude);
        }

        /// <summary>
        /// Каменная переправа: ряд замшелых глыб чуть над водой, у каждой свой коллайдер.
        /// </summary>
        static void Stones(List<Vector3> v, List<Color> c, Transform parent, Vector3 a, Vector3 b, float lvl, System.Random rng)
        {
            var len = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
            // Places n − 1 stones at fractions k/n, excluding the endpoints. An 11-long span gives
            // n = round(3.79) = 4, with stones at 2.75, 5.5 and 8.25, each shifted sideways by up
            // to ±0.6.
            var n = Mathf.Max(2, Mathf.RoundToInt(len / 2.9f));
            for (int k = 1; k < n; k++)
            {
                // глыба по линии перехода, со случайным сдвигом вбок
                var p = Vector3.Lerp(a, b, (float)k / n) + Vector3.Cross(Vector3.up, (b - a).normalized) * (((float)rng.NextDouble() - 0.5f) * 1.2f);
                // Each stone's top is set 0.45 to 0.7 above the liquid regardless of the bed. The
                // block is 1.8 tall and centred 0.9 lower, so its top face sits exactly at p.y.
                p.y = lvl + 0.45f + (float)rng.NextDouble() * 0.25f;
                var s = 1f + (float)rng.NextDouble() * 0.35f;
                var rot = Quaternion.Euler(0, (float)rng.NextDouble() * 360, 0);
                BlockMesh(v, c, p + Vector3.down * 0.9f, rot, new Vector3(s * 2f, 1.8f, s * 1.7f), Color.Lerp(Stone, Moss, 0.35f) * (0.85f + 0.15f * (float)rng.NextDouble()));
                BoxCol(parent, p + Vector3.down * 0.9f, new Vector3(s * 2f, 1.8f, s * 1.7f), rot);
            }
        }

        /// <summary>Низкий туман над водой: крупные мягкие частицы по кругу над всем болотом.</summary>
        static void Fog(WorldData d, Transform parent)
        {
            // With no material from Heaven.GlowParticles the fog is skipped. The blend properties
            // are set to standard alpha blending only where the shader has them, and the
            // soft-particle fade is set to 0.25.
            var mat = Heaven.GlowParticles("matDGLSwampFog");
            if (!mat) return;
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty("_InvFade")) mat.SetFloat("_InvFade", 0.25f);
            mat.EnableKeyword("SOFTPARTICLES_ON");

            var obj = new GameObject("Swamp Fog");
            obj.transform.SetParent(parent, false);
            obj.transform.position = new Vector3(280, d.liquidLevel + 1.2f, 280);
            var ps = obj.AddComponent<ParticleSystem>();
            // The system is stopped and cleared right after AddComponent, so the settings below
            // are in place before the single Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.prewarm = true;
            // A rate of 100 per second with 20–30 s lives would hold 2000–3000 particles, so the
            // 2400 cap limits it. Prewarm starts the loop already filled.
            main.startLifetime = new ParticleSystem.MinMaxCurve(20f, 30f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(12f, 24f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.86f, 0.74f, 0.22f), new Color(0.88f, 0.92f, 0.8f, 0.32f));   // болотная, полупрозрачная
            main.maxParticles = 2400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission;
            emission.rateOverTime = 100f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Particles come from the whole disc of radius 347.2, centred at (280, liquid + 1.2,
            // 280).
            shape.radius = 347.2f;
            shape.radiusThickness = 1f;        // частицы по всему кругу, не только по краю
            shape.rotation = new Vector3(90f, 0f, 0f);     // круг горизонтально, над водой
            shape.position = Vector3.zero;

            // лёгкий дрейф по вертикали
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            VelFix.Same(vel);
            vel.y = new ParticleSystem.MinMaxCurve(-0.02f, 0.02f);

            // альфа частиц плавно растёт, держится и плавно уходит в ноль
            var alpha = ps.colorOverLifetime;
            alpha.enabled = true;
            var grad = new Gradient();
            // The alpha keys multiply the start alpha of 0.22–0.32: 0 at birth, full from 30% to
            // 70% of life, and 0 at death.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            alpha.color = grad;

            var r = obj.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            // A horizontal billboard lays each quad flat facing up, so the fog reads as a layer
            // over the water.
            r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>Кувшинки: приземистые розетки листьев на воде и редкие цветки над ними.</summary>
        static void Lilies(WorldData d, Transform parent, System.Random rng)
        {
            // Builds up to 900 lilies from at most 30000 samples over [0, 560) per axis.
            var v = new List<Vector3>();
            var cols = new List<Color>();
            var pad = new Color(0.24f, 0.45f, 0.2f);
            var rose = new Color(0.98f, 0.72f, 0.82f);
            var white = new Color(0.98f, 0.96f, 0.9f);
            int made = 0;
            for (int t = 0; t < 30000 && made < 900; t++)
            {
                float x = (float)rng.NextDouble() * 560f, z = (float)rng.NextDouble() * 560f;
                var h = d.HeightAt(x, z);
                if (h > d.liquidLevel - 0.3f || h < d.liquidLevel - 2.5f) continue;   // в воде, у поверхности, не у дна
                // Skips cells where d.deck holds 1, the same test Crossings uses.
                if (d.deck[d.Index(x, z)] == 1) continue;

                var r = 0.5f + (float)rng.NextDouble() * 0.7f;
                var y0 = d.liquidLevel + 0.04f;
                var phase = (float)rng.NextDouble() * 6.28f;
                for (int k = 0; k < 7; k++)
                {
                    // Seven wedges of 2π/7.6 each cover 7/7.6 of the circle, leaving a notch of
                    // about 28° at a random phase. The pad floats 0.04 above the liquid with a
                    // radius of 0.5 to 1.2.
                    var a0 = phase + k * 6.2832f / 7.6f;
                    var a1 = phase + (k + 1) * 6.2832f / 7.6f;
                    var gain = pad * (0.85f + 0.2f * (k % 2));
                    v.Add(new Vector3(x, y0, z)); v.Add(new Vector3(x + Mathf.Cos(a1) * r, y0, z + Mathf.Sin(a1) * r)); v.Add(new Vector3(x + Mathf.Cos(a0) * r, y0, z + Mathf.Sin(a0) * r));
                    cols.Add(gain); cols.Add(gain); cols.Add(gain);
                }
                // 15% of pads get a flower, 60% of those pink. It has five petals, each a triangle
                // from 0.05 above the pad to a 0.2-wide edge 0.3 out and 0.22 up.
                if (rng.NextDouble() < 0.15)
                {
                    var petal = rng.NextDouble() < 0.6 ? rose : white;
                    for (int p = 0; p < 5; p++)
                    {
                        var a = p * 1.2566f;
                        var c = new Vector3(x + Mathf.Cos(a) * 0.3f, y0 + 0.22f, z + Mathf.Sin(a) * 0.3f);
                        v.Add(new Vector3(x, y0 + 0.05f, z)); v.Add(c + new Vector3(-Mathf.Sin(a) * 0.1f, 0, Mathf.Cos(a) * 0.1f)); v.Add(c - new Vector3(-Mathf.Sin(a) * 0.1f, 0, Mathf.Cos(a) * 0.1f));
                        cols.Add(petal); cols.Add(petal); cols.Add(petal);
                    }
                }
                made++;
            }
            // The holder is created after every pad is built, and all lilies go out as one batch.
            var holder = new GameObject("Swamp Lilies");
            holder.transform.SetParent(parent, false);
            Palette.Emit(holder.transform, "SwampLilies", v, cols, false);
        }

        // ---------- светлячки над водой ----------
        /// <summary>Светлячки: зелёные искры над всем болотом, с шумовым движением и мерцанием.</summary>
        static void Fireflies(WorldData d, Transform parent)
        {
            // With no material the fireflies are skipped.
            var mat = Heaven.GlowParticles("matDGLFireflies");
            if (!mat) return;
            var obj = new GameObject("Swamp Fireflies");
            obj.transform.SetParent(parent, false);
            obj.transform.position = new Vector3(280f, d.liquidLevel + 3f, 280f);
            var ps = obj.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.prewarm = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 12f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            // Colours are multiplied by 1.8, pushing channels above 1 for a brighter glow.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 1f, 0.35f) * 1.8f, new Color(0.85f, 1f, 0.45f) * 1.8f);
            // A rate of 70 per second over 6–12 s lives would hold 420–840, so the cap of 700
            // trims the upper end.
            main.maxParticles = 700;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission;
            emission.rateOverTime = 70f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box is centred at (280, liquid + 3, 280), so sparks appear 0.5 to 5.5 above the
            // water and from 42 to 518 on x and z.
            shape.scale = new Vector3(476f, 5f, 476f);  // над всем болотом
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.8f;
            noise.frequency = 0.3f;

            var alpha = ps.colorOverLifetime;
            alpha.enabled = true;
            var grad = new Gradient();
            // Alpha rises to full by 15%, dips to 0.2 at half life, returns to full at 75% and
            // fades out at the end, giving one flicker per life.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.2f, 0.5f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            alpha.color = grad;

            var r = obj.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>Блуждающие огоньки, ведущие к тайникам и высоким точкам: не больше четырёх.</summary>
        static void Wisps(WorldData d, Transform parent, System.Random rng)
        {
            // Targets are sites of the matching kind, followed by every point in HighSpots at call
            // time, including those the tree, tower and temple added. Duplicates and order come
            // straight from these lists.
            var points = new List<Vector2>();
            foreach (var s in d.sites)
                if (s.kind == "тайник") points.Add(s.pos);
            foreach (var h in Shrooms.HighSpots)
                points.Add(new Vector2(h.x, h.z));
            if (points.Count == 0) return;
            int done = 0;
            for (int k = 0; k < points.Count && done < 4; k++)
            {
                // Uses a stride-7 index starting at 3, so with 5 points k = 0..3 picks 3, 0, 2 and
                // 4. A start outside [10, 550] on either axis skips that k without counting it
                // toward the four wisps.
                var target = points[(k * 7 + 3) % points.Count];
                float a = (float)rng.NextDouble() * 6.28f;
                // The start is 45 from the target in a random direction.
                var from = target + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 45;
                if (from.x < 10 || from.y < 10 || from.x > 550f || from.y > 550f) continue;
                var obj = new GameObject("Guide Wisp");
                obj.transform.SetParent(parent, false);
                var gw = obj.AddComponent<GuideWisp>();
                // Both ends hover 1.6 above the ground or the liquid, whichever is higher.
                gw.from = new Vector3(from.x, Mathf.Max(d.HeightAt(from.x, from.y), d.liquidLevel) + 1.6f, from.y);
                float top = Mathf.Max(d.HeightAt(target.x, target.y), d.liquidLevel);
                // A target within 1 horizontally of a high spot uses that spot's height, so the
                // wisp ends over a deck or the temple floor; if several match, the last one wins.
                foreach (var hs in Shrooms.HighSpots)
                    if (Vector2.Distance(new Vector2(hs.x, hs.z), target) < 1f) top = hs.y;
                gw.to = new Vector3(target.x, top + 1.6f, target.y);
                // Each wisp gets a random phase in [0, 10).
                gw.phase = (float)rng.NextDouble() * 10f;
                done++;
            }
        }
    }
}
