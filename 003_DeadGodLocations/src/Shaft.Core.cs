using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadGodLocations;

// The core of the shaft (biome 1, Mushroom Hollow): a round rock shaft round the axis at (280, 280), 20 ledges
// spiralling up its wall from the spawn on ledge 0 to the arena above ledge 19, the helpers every step shares,
// and the order the steps run in.
public static partial class Shaft
{
    const int N = 20;
    // R is the wall radius; H is the top of the shaft, where the dome closes round the sky hole.
    const float R = 96f, H = 460f, StepA = 0.84f, LaunchH = 2.2f, LaunchR = 2.5f;
    public static Action<string> LogInfo, LogError;
    // Capture sends the geometry to Palette.Sink and SolidSink instead of the scene; the game leaves it off.
    public static bool Capture;
    public static Vector3 Spawn;
    static Vector3 Arena, ShrineSpot;
    static bool HasShrine;
    // Turn turns the whole layout round the axis; it comes from the seed.
    static float SpawnYaw, Turn, SteepestLink;
    static Transform SmoothRoot;

    public static bool Handles(Biome b) => b.index == 1;

    public static WorldData NewData(int seed)
    {
        var d = new WorldData { title = "Лес", seed = seed, runSeed = seed, liquid = "none" };
        // A ray that misses every ledge falls to the abyss floor, below what SpawnPoints accepts.
        Array.Fill(d.heights, -48f);
        Prepare(d);
        return d;
    }

    // Lays out the ledges from d.seed, after clearing whatever a previous shaft left, and sets the spawn
    // on ledge 0 and the arena on the axis 8 above ledge 19.
    public static void Prepare(WorldData d)
    {
        foreach (IList l in new IList[] { Ledges, IslandSpots, TunnelPaths, FinaleSpots, PlatRings, TestMinis, FallSpots, FinaleLinks,
            ChestSpots, LaunchPlans, PusherSpots, FlowerSpots, giantTops, giantRad, giantRight }) l.Clear();
        SoftGlow.Clear();
        HasShrine = false; ShrineSpot = default; SteepestLink = 0f; SmoothRoot = null;
        var rng = new System.Random(d.seed);
        float Rnd() => (float)rng.NextDouble();
        Turn = Rnd() * Mathf.PI * 2f;
        float a = 0f, y = 2f;
        for (int i = 0; i < N; i++)
        {
            // Every third ledge from ledge 1 is a wide slab, ledge 19 too, whose way to the arena leaves 0.2 rad off
            // its middle; the others are brackets on the wall.
            bool big = i % 3 == 1;
            var l = new Ledge { big = big, depth = big ? 20f + 5f * Rnd() : 11f + 3f * Rnd(), span = big ? 0.5f + 0.1f * Rnd() : 0.4f };
            if (i > 0) { a += (Ledges[i - 1].span + l.span) * 0.5f + 0.3f + 0.08f * Rnd(); y += 15.5f + 2f * Rnd(); }
            l.a = a; l.y = y;
            l.c = big ? P(a, R - l.depth * 0.5f, y) : P(a, 93f - l.depth * 0.3f, y);
            Ledges.Add(l);
        }
        Spawn = Ledges[0].c + Vector3.up;
        var u = Axis(Spawn.y) - Spawn;
        SpawnYaw = Mathf.Atan2(u.x, u.z) * Mathf.Rad2Deg;
        Arena = Axis(Ledges[N - 1].y + 8f);
        d.spawn = new Vector2(Spawn.x, Spawn.z);
        d.altar = new Vector2(Arena.x, Arena.z);
    }

    // One step a frame. Each step is Safe, so a failing piece is logged and the rest still build.
    public static IEnumerator BuildSteps(WorldData d, Transform root)
    {
        var rng = new System.Random(d.seed);
        SmoothRoot = root;
        Safe("ShaftSafe", () => root.gameObject.AddComponent<ShaftSafe>());
        var steps = new (string name, Func<int> run)[]
        {
            ("Shell", () => Shell(root)),
            ("BuildLedge", () => { for (int i = 0; i < Ledges.Count; i++) BuildLedge(root, Ledges[i], i, rng); return Ledges.Count; }),
            ("Links", () => Links(root, rng)),
            ("Islands", () => Islands(root, rng)),
            ("Giants", () => Giants(root, rng)),
            ("StartSet", () => { StartSet(root, rng); return 1; }),
            ("DecorStacks", () => DecorStacks(root, rng)),
            ("Niches", () => Niches(root, rng)),
            ("Cocoons", () => Cocoons(root, rng)),
            ("Fireflies", () => { foreach (var s in ChestSpots) Fireflies(root, s.p, rng); return ChestSpots.Count; }),
            ("Roots", () => Roots(root, rng)),
            ("WallLife", () => WallLife(root, rng)),
            ("WallDetail", () => WallDetail(root, rng)),
            ("WallBits", () => { WallBits(root); return 1; }),
            ("Alcoves", () => Alcoves(root, rng)),
            ("Fill", () => Fill(root, rng)),
            ("Fruits", () => Fruits(root, rng)),
            ("Puffs", () => Puffs(root, rng)),
            ("Finale", () => Finale(root, rng)),
            ("Shortcut", () => Shortcut(root, rng)),
            ("Launchers", () => Launchers(root, rng)),
            ("Catchers", () => Catchers(root, rng)),
            ("FallsGame", () => { FallsGame(root); return FallSpots.Count; }),
            ("HurtZone", () => { HurtZone(root); return 1; }),
            ("SkyHole", () => { SkyHole(root, rng); return 1; }),
            ("Lights", () => { Lights(root); return 1; }),
            ("SoftGlowGame", () => { SoftGlowGame(root); return 1; }),
        };
        foreach (var (name, run) in steps)
        {
            Safe(name, () => Info($"[DGL] шахта, {name}: {run()}"));
            yield return null;
        }
    }

    public static void Report(NodeGraphBuilder.Result g)
    {
        Info($"[DGL] шахта: уступов {Ledges.Count}, самый крутой переход {SteepestLink:0}°, тоннелей {TunnelPaths.Count}, великанов {giantTops.Count}, " +
             $"грибочков-опор {TestMinis.Count}, сундуков {ChestSpots.Count}, земля {g.groundCount} точек, телепорт можно в {g.teleporterOk}");
        if (g.teleporterOk == 0) LogError?.Invoke("[DGL] шахта: у арены нет точки для телепорта");
    }

    // The rock shell: the wall at WallR from below the catchers up to H, where the dome leaves the sky hole open.
    static int Shell(Transform parent)
    {
        var v = new List<Vector3>(); var c = new List<Color>();
        for (float y0 = -74f, y1; y0 < H; y0 = y1)
        {
            y1 = Mathf.Min(H, y0 + (y0 < 340f ? 26f : 10f));
            for (int k = 0; k < 36; k++)
            {
                float a0 = k * Mathf.PI / 18f, a1 = a0 + Mathf.PI / 18f;
                var col = Color.Lerp(RockDark, Rock, 0.6f + 0.4f * Mathf.Sin(k * 2.3f + y0 * 0.07f)); col.a = 1f;
                var toward = Axis((y0 + y1) * 0.5f);
                TriTo(toward, v, c, WallPoint(a0, y0, 0f), WallPoint(a1, y0, 0f), WallPoint(a1, y1, 0f), col);
                TriTo(toward, v, c, WallPoint(a0, y0, 0f), WallPoint(a1, y1, 0f), WallPoint(a0, y1, 0f), col * 0.92f);
            }
        }
        Emit(parent, "Shaft Wall", v, c);
        return v.Count / 3;
    }

    // The vine shortcut: a bud on the lip of ledge 7 that, once a player reaches it, drops a vine from there and
    // wakes a launcher on ledge 0 aimed back up at ledge 7 (ledge 8, about a turn up, stands over ledge 0).
    static int Shortcut(Transform parent, System.Random rng)
    {
        Ledge up = Ledges[7], low = Ledges[0];
        var v = new List<Vector3>(); var c = new List<Color>();
        Fruit(v, c, LedgePoint(7, 0f, 0.9f, 2.5f), 1.5f, 0.9f, rng);
        var bud = Emit(parent, "Vine Bud", v, c, false);
        v = new List<Vector3>(); c = new List<Color>();
        Cavern.Strand(v, c, LedgePoint(7, 0f, 0.9f, -1f), up.y - low.y, 0.2f, Hex("3f7a52"), Hex("4f9a62"), rng, true);
        var hanging = Emit(parent, "Vine Hanging", v, c, false);
        var launcher = new GameObject("Vine Launcher");
        launcher.transform.SetParent(parent, false);
        // As in Launchers: the first foot with a clear flight, else the last one tried.
        Sync();
        var foot = LedgePoint(0, 0f, 0.9f);
        foreach (float t in new[] { 0.2f, -0.2f }) if (!FlightClear(foot + Vector3.up * LaunchH, up.c)) foot = LedgePoint(0, t, 0.9f);
        Cavern.Launcher(launcher.transform, foot, up.c + Vector3.up * 0.8f, rng, LaunchH, LaunchR);
        hanging.SetActive(false); launcher.SetActive(false);
        var go = new GameObject("Vine Shortcut") { layer = LayerIndex.pickups.intVal };
        go.transform.SetParent(parent, false);
        go.transform.position = LedgePoint(7, 0f, 0.9f, 1f);
        go.AddComponent<Rigidbody>().isKinematic = true;
        var sc = go.AddComponent<SphereCollider>(); sc.isTrigger = true; sc.radius = 4f;
        var vs = go.AddComponent<VineShortcut>();
        vs.bud = bud; vs.hanging = hanging; vs.launcher = launcher;
        return 1;
    }

    static Color Hex(string rgb) => Look.Html(rgb);

    static Vector3 Axis(float y) => new Vector3(280f, y, 280f);

    // Angle a (turned by Turn), distance r from the axis, height y.
    static Vector3 P(float a, float r, float y) => Axis(y) + new Vector3(Mathf.Cos(a + Turn), 0f, -Mathf.Sin(a + Turn)) * r;

    // R up to 350, then a dome closing to the 24 m sky hole at H.
    static float WallR(float y)
    {
        float t = Mathf.Clamp01((y - 350f) / (H - 350f));
        return 24f + (R - 24f) * Mathf.Sqrt(1f - t * t);
    }

    // A point inset toward the axis from the wall; a negative inset lies in the rock.
    static Vector3 WallPoint(float a, float y, float inset) => P(a, WallR(y) - inset, y);

    // Where a way from the platform at plat toward `toward` leaves it, pulled in a little: on its rim kept in
    // PlatRings, or on the circle r for a cap (alt), which keeps none.
    static Vector3 RimPoint(Vector3 plat, Vector3 toward, float r, bool alt)
    {
        var d = toward - plat; d.y = 0f; d.Normalize();
        if (!alt)
            foreach (var (c, ring) in PlatRings)
                if ((c - plat).sqrMagnitude < 0.01f)
                    for (int i = 0; i < ring.Count; i++)
                    {
                        // The ray plat + d·t crosses the edge ring[i] + e·s where both t > 0 and s is in 0..1.
                        Vector3 o = ring[i] - plat, e = ring[(i + 1) % ring.Count] - ring[i];
                        float den = d.x * e.z - d.z * e.x;
                        if (Mathf.Abs(den) < 1e-5f) continue;
                        float t = (o.x * e.z - o.z * e.x) / den, s = (o.x * d.z - o.z * d.x) / den;
                        if (t > 0f && s >= 0f && s <= 1f) r = t;
                    }
        return Edge(plat, toward, r * 0.92f);
    }

    // A walkable liana between arena platforms, kept in FinaleLinks under its label; sag scales the usual sag.
    static void FinaleLiana(Transform parent, Vector3 a, Vector3 b, float width, System.Random rng, string label = null, float sag = 1f)
    {
        float h = Sag(a, b) * sag;
        FinaleLinks.Add((a, b - a, h, label));
        Cavern.LianaWalk(parent, a, b, width, h, true, rng);
    }

    // Room for a cave or an isle by the start: Clear against the start grove and giant that StartSet puts
    // round the spawn (the same offsets as there).
    static bool CaveFree(Vector3 p, float r)
    {
        var u = Axis(Spawn.y) - Spawn; u.y = 0f; u.Normalize();
        var right = Vector3.Cross(Vector3.up, u);
        var s = new StartLayout { C1 = Spawn + u * 15f - right * 15f, C2 = Spawn + u * 27f + right * 19f, r2 = 12f, S = Spawn };
        return Clear(p, r, ref s);
    }

    // One triangle turned to face away from `inside`.
    static void Tri(Vector3 inside, List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 e, Color col)
    {
        if (Vector3.Dot(Vector3.Cross(b - a, e - a), (a + b + e) / 3f - inside) < 0f) (b, e) = (e, b);
        Tri(v, c, a, b, e, col);
    }

    static void Tri(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 e, Color col)
    {
        v.Add(a); v.Add(b); v.Add(e);
        c.Add(col); c.Add(col); c.Add(col);
    }

    // One triangle turned to face `toward`.
    static void TriTo(Vector3 toward, List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 e, Color col)
        => Tri((a + b + e) * (2f / 3f) - toward, v, c, a, b, e, col);

    static float Lip(float r) => 0.1f * r;
    static float GillD(float r) => 0.08f * r;

    // A mushroom cap over the angles a0..a1 round `at`: a dome dome·r high over the rim, a lip Lip(r) deep, and
    // gills GillD(r) further in underneath, glowing when glow is set. The top and the lip go into solid.
    static void Cap(List<Vector3> v, List<Color> c, List<Vector3> solid, Vector3 at, float r, Color top, Color under,
        float a0, float a1, float dome, System.Random rng, bool glow = false)
    {
        int n = Mathf.Max(3, Mathf.CeilToInt((a1 - a0) * 2.6f));
        Vector3 apex = at + Vector3.up * (dome * r), low = at + Vector3.down * (Lip(r) + GillD(r));
        var gill = glow ? Palette.Glowing(Gill) : under;
        var rim = new Vector3[n + 1];
        for (int k = 0; k <= n; k++)
        {
            float a = a0 + (a1 - a0) * k / n;
            rim[k] = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (r * (0.94f + 0.12f * (float)rng.NextDouble()));
        }
        if (a1 - a0 >= 6.28f) rim[n] = rim[0];
        for (int k = 0; k < n; k++)
        {
            Vector3 p = rim[k], q = rim[k + 1];
            Vector3 pm = Vector3.Lerp(at, p, 0.6f) + Vector3.up * (dome * r * 0.7f), qm = Vector3.Lerp(at, q, 0.6f) + Vector3.up * (dome * r * 0.7f);
            Vector3 pl = Vector3.Lerp(at, p, 0.95f) + Vector3.down * Lip(r), ql = Vector3.Lerp(at, q, 0.95f) + Vector3.down * Lip(r);
            int s = v.Count;
            Tri(low, v, c, apex, pm, qm, top);
            Tri(low, v, c, pm, p, q, top * 0.95f);
            Tri(low, v, c, pm, q, qm, top * 0.95f);
            Tri(low, v, c, p, pl, q, under);
            Tri(low, v, c, q, pl, ql, under * 0.92f);
            if (solid != null) for (int i = s; i < v.Count; i++) solid.Add(v[i]);
            Tri(apex, v, c, low, pl, ql, gill);
        }
    }

    // The mesh of one piece, named for ShaftSafe's ledge test. A solid piece (detail or solid) collides with its
    // hull (hull or nocoll), or with its whole mesh when it has none; Capture sends both to the palette's sinks.
    static GameObject Emit(Transform parent, string name, List<Vector3> v, List<Color> c, bool detail = true,
        List<Vector3> hull = null, bool solid = true, List<Vector3> nocoll = null)
    {
        bool coll = detail && solid;
        hull = hull ?? nocoll ?? v;
        if (Capture)
        {
            Palette.Sink(name, v, c);
            if (coll) Palette.SolidSink?.Invoke(name, hull);
            return null;
        }
        var go = new GameObject(name) { layer = LayerIndex.world.intVal };
        go.transform.SetParent(parent, false);
        Palette.Emit(go.transform, name, v, c);
        if (coll && hull.Count >= 3)
        {
            var idx = new int[hull.Count / 3 * 3];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            var m = new Mesh { name = name, indexFormat = hull.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            m.SetVertices(hull);
            m.SetTriangles(idx, 0);
            go.AddComponent<MeshCollider>().sharedMesh = m;
        }
        return go;
    }

    static bool Shelf(Transform parent, List<Vector3> v, List<Color> c, List<Vector3> solid, int variant, Vector3 at, float r, Vector3 inward,
        System.Random rng) => Shelf(parent, v, c, solid, variant, at, r, inward, rng, null);

    static Quaternion Facing(Vector3 dir) => Quaternion.LookRotation(dir, Vector3.up);

    static void Info(string s) => LogInfo?.Invoke(s);

    static void Safe(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { LogError?.Invoke($"[DGL] шахта, {what}: {e}"); }
    }

    static void Sync() => Physics.SyncTransforms();
}
