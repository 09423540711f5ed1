/*
 * Builds the geometry at the top and along the sides of the shaft. Finale lays out a central slab
 * with lamps and five outer platforms that alternate between stone slabs and caps, then links them
 * with lianas and step caps. Giants places six mushroom giants; each one probes the ground beneath
 * it, gets a cap, a stem or a floating island, shelves and liana walks to nearby ledges. Slabs
 * record their rims in PlatRings and the finale spots go into FinaleSpots. Giants refills
 * giantTops, giantRad and giantRight in placement order, and the cap-height lookup GiantY depends
 * on that order. When Capture is set, physics probes are replaced by axis-distance tests and
 * meshes go to preview lists instead of being spawned.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace DeadGodLocations;

// The climb's finale arena and the mushroom giants along the shaft.
public static partial class Shaft
{
    private static int Finale(Transform parent, System.Random rng)
    {
        // Every finale position is measured from the arena centre. The starting angle `o` comes
        // from ledge 19, so the ring of platforms turns with the end of the climb.
        var ctr = Arena;
        // Height offset of each outer spot relative to the centre. Index 0 sits 8 lower, which
        // matters for the centre-liana test further down.
        var slabDrop = new float[] { -8f, -2f, 4f, 3f, -3f };
        var edge = Ledges[19];
        float o = edge.a + Turn + 0.55f;
        // The five spots sit 46 units from the centre and St3 (about 1.2566 rad) apart, so
        // together they make a full circle.
        const float Chord = 46f, St3 = Mathf.PI * 2f / 5f;

        var spots = new List<(Vector3 p, float r, float th)>();
        StoneSlab(parent, "Arena Centre", ctr, 16f, rng, true);
        FinaleLamps(parent, ctr, 13.2f, rng);
        for (int j = 0; j < 5; j++)
        {
            // Even spots get radius 22 and stone slabs; odd spots get radius 24 and caps. For
            // example, j = 3 gives th = o + 3.77 and r = 24. The z term subtracts the sine, so the
            // angle runs the opposite way from the lamp angles in FinaleLamps.
            float th = o + j * St3;
            float r = 22f + (j % 2) * 2f;
            var p = new Vector3(ctr.x + Mathf.Cos(th) * Chord, ctr.y + slabDrop[j], ctr.z - Mathf.Sin(th) * Chord);
            spots.Add((p, r, th));
            FinaleSpots.Add((p, r));
            if (j % 2 == 0)
                StoneSlab(parent, "Arena Slab " + j, p, r, rng);
            else
            {
                var v = new List<Vector3>(); var cc = new List<Color>(); var fp = new List<Vector3>();
                Cap(v, cc, fp, p, r, (j == 1 ? CapViolet : CapTeal) * 0.95f, (j == 1 ? CapPale : CapViolet) * 0.85f, 0f, Mathf.PI * 2f, 0.05f, rng);
                Emit(parent, "Arena Cap " + j, v, cc, true, fp);
            }
            var av = new List<Vector3>(); var ae = new List<Color>();
            // Each spot is anchored by a root that climbs to y = 346 at radius 123 along the same
            // angle, bowing 9 units below the straight midpoint.
            var top = new Vector3(ctr.x + Mathf.Cos(th) * 123f, 346f, ctr.z - Mathf.Sin(th) * 123f);
            var cmid = Vector3.Lerp(p, top, 0.5f) + Vector3.down * 9f;
            var l = j % 2 == 0 ? RootCol : Stem * 0.85f;
            // A tube mesh is used in Capture mode or when the root texture is missing. Otherwise
            // SupportRoots builds the root and the tube lists stay empty.
            if (Capture || !Smooth.HasTex("root"))
            {
                Cavern.Tube(av, ae, p + Vector3.down * 4f, cmid, LaunchR, 2.8f, l, 7);
                Cavern.Tube(av, ae, cmid, top, 2.8f, 3.6f, l * 0.9f, 7);
            }
            else
            {
                SupportRoots(parent, p + Vector3.down * 3f, top, 1.9f, 31 + j);
            }
            Emit(parent, "Arena Root " + j, av, ae, false);
        }
        for (int j = 0; j < 5; j++)
        {
            var s = spots[j]; var t = spots[(j + 1) % 5];
            // A spot gets a liana to the central slab only if its height is within 4.5 of the
            // centre. With the offsets above, that is spots 1 to 4 but not spot 0, which sits at
            // -8.
            if (Mathf.Abs(s.p.y - ctr.y) < 4.5f)
            {
                FinaleLiana(parent, RimPoint(s.p, ctr, s.r, j % 2 == 1), RimPoint(ctr, s.p, 16f, false), LaunchR, rng, "между плитами");
            }
            // Pairs 0→1, 2→3 and 3→4 are joined by a direct liana. Pairs 1→2 and 4→0 fall through
            // to the stepping caps below.
            switch (j)
            {
                case 1: case 4: break;
                default:
                FinaleLiana(parent, RimPoint(s.p, t.p, s.r, j % 2 == 1), RimPoint(t.p, s.p, t.r, (j + 1) % 5 % 2 == 1), LaunchR, rng, "между плитами");
                continue;
            }
            // The step endpoints sit just inside each rim, at 0.98 of the radius, so the steps
            // start on the platforms.
            var a = Edge(s.p, t.p, s.r * 0.98f);
            var b = Edge(t.p, s.p, t.r * 0.98f);
            var v = new List<Vector3>(); var cc = new List<Color>(); var fp = new List<Vector3>();
            // Three small caps are placed at 1/4, 2/4 and 3/4 of the way from a to b. Each hangs
            // on a two-part stem that meets a shared point 24 below the span's midpoint, and the
            // stem's middle is pushed a quarter of the horizontal offset outward.
            for (int q = 1; q <= 3; q++)
            {
                var q0 = Vector3.Lerp(a, b, q / 4f);
                var below = Vector3.Lerp(a, b, 0.5f) + Vector3.down * 24f;
                Cap(v, cc, fp, q0, 2.7f, q % 2 == 0 ? CapViolet : CapTeal, CapPale * 0.8f, 0f, Mathf.PI * 2f, 0.28f, rng);
                var m = Vector3.Lerp(q0, below, 0.5f) + (q0 - below).normalized * 0f + new Vector3(q0.x - below.x, 0, q0.z - below.z) * 0.25f;
                Cavern.Tube(v, cc, q0 + Vector3.up * 0.15f, m, 1.05f, 0.8f, Stem, 6);
                Cavern.Tube(v, cc, m, below, 0.8f, 1.1f, Stem * 0.8f, 6);
            }
            Emit(parent, "Arena Steps " + j, v, cc, true, fp);
        }
        var closeA = spots[0];
        // The entry liana runs from a point just behind ledge 19's edge to the rim of spot 0.
        var arch = P(Ledges[19].a - 0.2f, R - Ledges[19].depth * 0.6f, Ledges[19].y + 0.3f);
        FinaleLiana(parent, arch, RimPoint(closeA.p, arch, closeA.r, false), LaunchR, rng, "вход");
        // The return value is a fixed count and does not depend on how many pieces were built.
        return 6;
    }

    // Four posts with brackets and hanging lanterns around the centre slab.
    // The lantern is the model; a glowing shade is the fallback.
    private static void FinaleLamps(Transform parent, Vector3 ctr, float radius, System.Random rng)
    {
        var v = new List<Vector3>(); var c = new List<Color>();
        for (int k = 0; k < 4; k++)
        {
            // Posts sit roughly a quarter turn apart, starting at 0.6 rad, with up to ±0.15 rad of
            // jitter. Alternate posts are 3.6 or 4.2 tall.
            float a = 0.6f + k * 1.5708f + 0.3f * ((float)rng.NextDouble() - 0.5f);
            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            var foot = ctr + d * radius + Vector3.up * 0.1f;
            float h = 3.6f + 0.6f * (k % 2);
            Cavern.Tube(v, c, foot, foot + Vector3.up * h + d * 0.15f, 0.16f, 0.11f, Wood * 0.85f, 5);
            var beam = foot + Vector3.up * h + d * 0.15f;
            // The bracket reaches 1.1 back toward the slab centre and rises 0.25. The lantern
            // hangs 1.05 below its tip, and the chain stops 0.7 above the lantern.
            var tip = beam - d * 1.1f + Vector3.up * 0.25f;
            Cavern.Tube(v, c, beam, tip, 0.09f, 0.07f, Wood * 0.8f, 4);
            var lamp = tip + Vector3.down * 1.05f;
            Cavern.Tube(v, c, tip, lamp + Vector3.up * 0.7f, 0.025f, 0.025f, Hex("4a4f52"), 3);   // cable / chain
            if (!Models.Place(v, c, "lantern", lamp, 0.95f, a, 1f, -1f, null, false, Lantern))
            {
                // When the lantern model is unavailable, a five-sided glowing cone is built in its
                // place.
                for (int s = 0; s < 5; s++)   // fallback: glowing shade
                {
                    float a0 = s / 5f * 6.283f, a1 = (s + 1) / 5f * 6.283f;
                    Tri(v, c, lamp + Vector3.up * 0.45f, lamp + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * 0.4f, lamp + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * 0.4f, Palette.Glowing(Lantern));
                }
            }
            // Only posts 0 and 2 carry a light, so the four lamps produce two light sources.
            if (k % 2 == 0) Cavern.Light(parent, lamp, Lantern, 17f, 1.5f);
        }
        Emit(parent, "Finale Lamps", v, c, false);
    }

    /// <summary>
    /// Returns the point at distance r from `from`, heading horizontally toward `to`, raised 0.3.
    /// Height differences are ignored because y is zeroed before normalizing. If both points share
    /// x and z, the direction becomes zero and the result is just `from` lifted by 0.3.
    /// </summary>
    private static Vector3 Edge(Vector3 from, Vector3 to, float r)
    {
        var d = to - from; d.y = 0f; d.Normalize();
        return new Vector3(from.x + d.x * r, from.y + 0.3f, from.z + d.z * r);
    }

    /// <summary>
    /// Builds a twelve-sided slab. Its top follows a jittered rim, a skirt drops 5 below the rim,
    /// and the underside narrows to a single point.
    /// </summary>
    private static void StoneSlab(Transform parent, string name, Vector3 at, float r, System.Random rng, bool glowUnder = false)
    {
        var rim = new List<Vector3>();
        for (int i = 0; i < 12; i++)
        {
            // Each rim point lies between 0.9r and 1.04r from the centre. For r = 16 that is 14.4
            // to 16.64.
            float a = i / 12f * Mathf.PI * 2f, rr = r * (0.9f + 0.14f * (float)rng.NextDouble());
            rim.Add(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr);
        }
        // Keep the true rim silhouette available for whatever aims at this platform later.
        PlatRings.Add((at, rim));
        // The underside point lies 5 + 0.45r below the centre, for example 12.2 below when r = 16.
        var b = at + Vector3.down * (5f + r * 0.45f);
        var v = new List<Vector3>(); var cc = new List<Color>();
        var below = at + Vector3.down * 2.5f;
        // Glowing slabs use a lighter stone, a glowing colour on the underside, no scattered rocks
        // and fewer clumps.
        var stone = glowUnder ? Hex("7a9498") : Hex("5f7d82");
        RockTop(below, v, cc, at, rim, stone, rng);
        for (int i = 0; i < 12; i++)
        {
            var p = rim[i]; var q = rim[(i + 1) % 12];
            var pd = p + Vector3.down * 5f; var qd = q + Vector3.down * 5f;
            Tri(below, v, cc, p, pd, q, Under);
            Tri(below, v, cc, q, pd, qd, Under * 0.92f);
            Tri(below, v, cc, b, qd, pd, glowUnder ? Palette.Glowing(new Color(0.6f, 0.92f, 0.95f)) : Under * (0.75f + 0.12f * (i % 2)));
        }
        if (!glowUnder)
        {
            for (int i = 0; i < 3; i++)
            {
                float a = i * 2.1f + (float)rng.NextDouble(); float rr = r * (0.35f + 0.3f * (float)rng.NextDouble());
                Rock3(v, cc, at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr, 2.2f + 1.2f * (float)rng.NextDouble(), rng);
            }
        }
        // The surface snapshot is taken after the top, skirt and rocks are built, but before tufts
        // and clumps are added. Emit receives only the solid parts as its surface list.
        var surface = new List<Vector3>(v);      // moss/ferns follow the mesh, not the rock apron
        for (int i = 0; i < 12; i++)
        {
            for (int k = 0; k < 2; k++)
            {
                // Tufts are placed along the inner edge of the rim, 4% to 18% of the way toward
                // the centre.
                var q = Vector3.Lerp(rim[i], at, 0.04f + 0.14f * (float)rng.NextDouble()) + Vector3.up * 0.05f;
                Tuft(v, cc, q, 1.2f, rng);
            }
        }
        for (int i = 0; i < (glowUnder ? 2 : 4); i++)
        {
            var off = Vector3.Lerp(rim[rng.Next(12)], at, 0.1f + 0.18f * (float)rng.NextDouble());
            Clump(v, cc, off, 1.3f + (float)rng.NextDouble(), rng);
        }
        Emit(parent, name, v, cc, true, surface);
    }


    // Roots hanging below a floating rock island.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void IslandRoots(Transform parent, Vector3 at, float rr, int seed)
    {
        // Without the root texture no roots are built at all.
        if (!Smooth.HasTex("root")) return;
        var roots = new Smooth.Tubes();
        // The generator is seeded from the giant index, so each island gets the same roots on
        // every build, independent of the shared rng.
        var rng = new System.Random(seed * 31 + 7);
        for (int j = 0; j < 6; j++)
        {
            // Six roots are spread about 1.05 rad apart with up to 0.5 rad of jitter. Each starts
            // 0.35·rr below the island centre and hangs between 0.4·rr and 1.1·rr long.
            float a = j * 1.05f + (float)rng.NextDouble() * 0.5f;
            float rs = rr * (0.25f + 0.55f * (float)rng.NextDouble());
            float d = rr * (0.4f + 0.7f * (float)rng.NextDouble());
            var top = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rs + Vector3.down * (rr * 0.35f);
            var path = new List<Vector3>();
            var sizes = new List<float>();
            float sway = 0.3f + 0.25f * (float)rng.NextDouble();
            var dir = new Vector3(Mathf.Cos(a + 1.3f), 0f, Mathf.Sin(a + 1.3f));
            // Each root has 13 points curving sideways by up to 1.1. Its thickness tapers from
            // `sway` at the top to 0.2 of that at the tip.
            for (int k = 0; k <= 12; k++)
            {
                float q = k / 12f;
                path.Add(top + Vector3.down * (d * q) + dir * (1.1f * Mathf.Sin(q * 2.2f)));
                sizes.Add(sway * (1f - 0.8f * q));
            }
            roots.Add(path, sizes, 8, 14f);
        }
        roots.Build(parent, "IslandRoots", "root", LayerIndex.world.intVal, true, 0.5f);
    }

    // A solid trunk carrying a giant's mesh stem down to the ground.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void GiantTrunk(Transform parent, Vector3 from, Vector3 to, float r, int seed)
    {
        var trunk = new Smooth.Tubes();
        var path = new List<Vector3>();
        var sizes = new List<float>();
        // One segment per 12 units of height, with at least 3. For example, a 40-unit drop rounds
        // to 3 and a 60-unit drop gives 5.
        int segs = Mathf.Max(3, Mathf.RoundToInt((to.y - from.y) / 12f));
        for (int k = 0; k <= segs; k++)
        {
            float q = k / (float)segs;
            // The sideways wobble is scaled by sin(qπ), so it is zero at both ends and the trunk
            // meets the ground and the stem exactly. The seed shifts the wobble's phase.
            path.Add(Vector3.Lerp(from, to, q) + new Vector3(Mathf.Sin(q * 5f + seed), 0f, Mathf.Cos(q * 4f + seed * 2f)) * (0.8f * Mathf.Sin(q * Mathf.PI)));
            // The trunk's radius narrows from 1.35 to 1.22 times the stem radius going up, so it
            // stays a little wider than the mesh stem it carries.
            sizes.Add(r * Mathf.Lerp(1.35f, 1.22f, q));
        }
        trunk.Add(path, sizes, 12, 18f);
        trunk.Build(parent, "GiantTrunk", "trunk", LayerIndex.world.intVal, true, -1f);
    }

    // Six mushroom giants along the climb. Each has a cap, a stem down to the ground it
    // stands on, up to four shelves at decreasing height and liana walks to the nearest
    // ledges below and above.
    private static int Giants(Transform parent, System.Random rng)
    {
        // Bases sit on live ground; sync it first.
        if (!Capture) Sync();
        var R = GiantR;
        // These three lists are cleared here and refilled in placement order. Skipped giants leave
        // no entry, so a list index is not the same as j.
        giantTops.Clear(); giantRad.Clear(); giantRight.Clear();
        int trunks = 0;
        // An empty mask in Capture mode means physics is not consulted there.
        int solid = Capture ? 0 : (int)LayerIndex.world.mask;

        for (int j = 0; j < 6; j++)
        {
            // The six values of `a` run 42, 77, 112, 147, 182 and 217. `a` is used as a height
            // throughout, including the ground scan and island placement.
            float a = 42f + j * 175f / (6 - 1);
            float hBase = 3.6f + j * 2.4f - (j == 1 ? 1.15f : 0f);
            float hCap = 20f + (j % 3) * 4f;

            float r = R[j];
            var top = P(hBase, hCap, a);
            // A giant whose cap would sit inside solid ground is skipped.
            if (Capture || !Physics.CheckSphere(top + Vector3.up * 3f, r * 0.9f, solid, QueryTriggerInteraction.Ignore))
            {
                // How deep under the cap the ground starts on this circle.
                float touch = -74f;
                // The ground scan steps down 2 units at a time from 12 below `a` and stops before
                // -74. The first hit sets touch 4 above the probe point; with no hit, touch stays
                // at -74. In Capture mode, a hit means the cap lies more than 46 from the axis at
                // that height.
                for (float yy = a - 12f; yy > -74f; yy -= 2f)
                {
                    if (Capture ? Mathf.Abs(top.x - Axis(yy).x) > 46f
                                : Physics.CheckSphere(new Vector3(top.x, yy, top.z), 4.2f, solid, QueryTriggerInteraction.Ignore))
                    { touch = yy + 4f; break; }
                }

                var v = new List<Vector3>(); var cc = new List<Color>();
                var foot = new List<Vector3>();

                // With the ground far below, the stem ends on a floating rock island instead.
                if (a - 0.03f * r - touch > 60f && Smooth.Has("giant_cap") && Smooth.Has("giant_stem"))
                {
                    // For an island, touch is reset to 46 below `a`. For j = 0 this puts the
                    // island at y = -4. The island's radius is at least 11, or 0.6r if that is
                    // larger.
                    touch = a - 46f;
                    var capTop = new Vector3(top.x, touch, top.z);
                    float basal = Mathf.Max(11f, 0.6f * r);
                    var cap = new List<Vector3>();
                    for (int i = 0; i < 9; i++)
                    {
                        float q = i / 9f * 6.283f;
                        cap.Add(capTop + new Vector3(Mathf.Cos(q), 0f, Mathf.Sin(q)) * (basal * (0.85f + 0.3f * (float)rng.NextDouble())));
                    }
                    var bbelow = capTop + Vector3.down * 3f;
                    var buried = capTop + Vector3.down * (basal * 1.7f + 5f * (float)rng.NextDouble())
                               + new Vector3((float)rng.NextDouble() - .5f, 0f, (float)rng.NextDouble() - .5f) * basal * 0.5f;
                    RockTop(bbelow, v, cc, capTop, cap, Color.Lerp(LedgeLow, LedgeHigh, 0.5f), rng);
                    for (int i = 0; i < 9; i++)
                    {
                        var p = cap[i]; var q = cap[(i + 1) % 9];
                        // Each rim segment gets a skirt 2.2 down and slightly inward. It then
                        // funnels into `buried`, a point 1.7 basal lengths or more below, with
                        // alternating pins pushed in or out so the underside looks faceted.
                        var pdn = Vector3.Lerp(p, capTop, 0.14f) + Vector3.down * 2.2f;
                        var qdn = Vector3.Lerp(q, capTop, 0.14f) + Vector3.down * 2.2f;
                        var mid = Vector3.Lerp((pdn + qdn) * .5f, buried, 0.42f);
                        var spar = (pdn + qdn) * .5f - capTop;
                        var pin = mid + spar.normalized * (basal * (i % 2 == 0 ? 0.02f : -0.06f));
                        Tri(bbelow, v, cc, p, pdn, q, Under);
                        Tri(bbelow, v, cc, q, pdn, qdn, Under * 0.9f);
                        Tri(bbelow, v, cc, pdn, pin, qdn, Under * (0.8f + 0.15f * (i % 2)));
                        Tri(bbelow, v, cc, pin, buried, qdn, Under * (0.62f + 0.12f * (i % 2)));
                        Tri(bbelow, v, cc, pdn, buried, pin, Under * 0.7f);
                    }
                    // `foot` gets only the island's rock faces. The clumps added next are left
                    // out.
                    for (int i = 0; i < v.Count; i++) foot.Add(v[i]);
                    for (int i = 0; i < 8; i++)
                    {
                        var q = new Vector3(Mathf.Cos(i * 0.785f + 0.3f), 0f, Mathf.Sin(i * 0.785f + 0.3f));
                        Clump(v, cc, capTop + q * (basal * (0.72f + 0.12f * (float)rng.NextDouble())) + Vector3.up * 0.1f, 2.8f + 1f * (float)rng.NextDouble(), rng);
                    }
                    if (!Capture) IslandRoots(parent, capTop, basal, j);
                    touch += 0.2f;

                    // The first giant's island gets a waterfall and a liana walk to the first ledge.
                    if (j == 0)
                    {
                        Fall(v, cc, capTop + new Vector3(basal * 0.8f, -0.4f, basal * 0.3f),
                             -70f, 2.4f, new Vector3(0.35f, 0f, -0.94f), Palette.Glowing(new Color(0.55f, 0.82f, 0.9f) * 0.8f), rng);
                        var e3 = Ledges[0]; var r3 = Rim(e3, e3.c, capTop);
                        var lt = Edge(capTop, r3, basal * 0.8f); lt.y = capTop.y + 0.3f;
                        var dx = new Vector2(lt.x - r3.x, lt.z - r3.z);
                        // The walk from ledge 0 is built only if it spans 8 to 95 horizontally and
                        // rises less than half its span.
                        if (dx.magnitude > 8f && dx.magnitude < 95f && Mathf.Abs(lt.y - r3.y) < dx.magnitude * 0.5f)
                            Cavern.LianaWalk(parent, r3, lt, 2.4f, Sag(r3, lt), true, rng);
                    }
                }

                var cols = new Color[] { CapViolet, CapTeal, CapPale };
                var lip = new Color[] { CapPale, CapViolet, CapViolet };
                var hasCap = Smooth.Has("giant_cap") && Smooth.Has("giant_stem");
                var right = new Vector3(Mathf.Cos(j * 1.3f), 0f, Mathf.Sin(j * 1.3f));
                if (hasCap)
                {
                    var scale = new Vector3(r, r, r);
                    // The mesh cap's solid shape is always added to `foot`. In Capture mode the
                    // cap becomes preview triangles; otherwise a world-layer object is spawned.
                    Smooth.AddSolid(foot, "giant_cap", top, right, scale);
                    if (Capture) Smooth.AddPreview(v, cc, "giant_cap", top, right, scale);
                    else Smooth.Spawn(parent, "giant_cap", top, right, scale, LayerIndex.world.intVal, true);
                }
                else
                {
                    Cap(v, cc, foot, top, r, cols[j % 3] * 0.95f, lip[j % 3] * 0.85f, 0f, Mathf.PI * 2f, 0.1f, rng);
                }
                // A mesh stem starts 0.03r below the cap centre and has radius 0.13r. A fallback
                // stem starts below the lip and gills and has a fixed radius of 2.8.
                var stemTop = top + Vector3.down * (hasCap ? 0.03f * r : Lip(r) + GillD(r));
                float wr = hasCap ? 0.13f * r : 2.8f;
                if (hasCap)
                {
                    float stemTrunk = stemTop.y + 0.04f * r;
                    // The stem mesh's vertical scale is capped at 45. When the cap does not apply,
                    // mid.y equals touch and no trunk is added. Only a capped stem leaves the gap
                    // above the ground that GiantTrunk fills.
                    float half = Mathf.Min(45f, stemTrunk - touch);
                    var mid = new Vector3(top.x, stemTrunk - half, top.z);
                    var smoothScale = new Vector3(wr, half, wr);
                    if (Capture) Smooth.AddPreview(v, cc, "giant_stem", mid, right, smoothScale);
                    else
                    {
                        Smooth.Spawn(parent, "giant_stem", mid, right, smoothScale, LayerIndex.world.intVal, true);
                        // Where the mesh stem stops short of the ground, a trunk carries it down.
                        if (mid.y - touch > 2f && Smooth.HasTex("trunk"))
                            GiantTrunk(parent, new Vector3(top.x, touch, top.z), mid + Vector3.up * 2f, wr, j);
                    }
                }
                else
                {
                    Cavern.Tube(v, cc, stemTop + Vector3.up * 1.5f, stemTop + Vector3.down * 3f, r * 0.2f, 2.6f, Stem, 8);
                    float ty = stemTop.y - 3f;
                    float len = ty - touch;
                    // One ring per 9 units of stem length, at least 3. The wobble vanishes at both
                    // ends through sin(qπ). The radius widens from 2.6 to 3.7, and the last ring
                    // flares by another 1.2 where the stem meets the ground.
                    int segs = Mathf.Max(3, Mathf.RoundToInt(len / 9f));
                    var phase = j;
                    Vector3 Mid(int k) { float q = k / (float)segs, y = ty - len * q, s = Mathf.Sin(q * Mathf.PI) * 0.9f; return new Vector3(top.x + Mathf.Sin(y * 0.06f + phase) * s, y, top.z + Mathf.Cos(y * 0.05f + phase * 2f) * s); }
                    float Rad(int k) { float q = k / (float)segs; return Mathf.Lerp(2.6f, 3.7f, q) * (1f + 0.13f * Mathf.Sin(k * 1.9f + phase)) + (k == segs ? 1.2f : 0f); }
                    for (int k = 0; k < segs; k++)
                    {
                        float q = (k + 0.5f) / segs;
                        // Colour shifts toward rock further down, and every other band is darkened
                        // slightly to 0.93.
                        var col = Color.Lerp(Stem * 1.02f, Color.Lerp(Stem, Rock, 0.55f) * 0.8f, q) * (k % 2 == 0 ? 1f : 0.93f);
                        col.a = 1f;
                        Cavern.Tube(v, cc, Mid(k), Mid(k + 1), Rad(k), Rad(k + 1), col, 8);
                    }
                    for (int s = 0; s < 3; s++)
                    {
                        float gph = j * 1.7f + s * 2.3f;
                        var d = new Vector3(Mathf.Cos(gph), 0f, Mathf.Sin(gph));
                        var o = new Vector3(-d.z, 0f, d.x);
                        // Each of the three moss strips covers 1 to 3 segments from the top, never
                        // more than the stem has. Its half-width tapers from 0.85 toward 0.06 at
                        // the tip.
                        for (int k = Mathf.Min(segs, 1 + (j + s) % 3), i = 0; i < k; i++)
                        {
                            var p0 = Mid(i) + d * (Rad(i) * 1.01f + 0.12f); var p1 = Mid(i + 1) + d * (Rad(i + 1) * 1.01f + 0.12f);
                            var w0 = 0.85f * (1f - i / (float)k); var w1 = 0.85f * (1f - (i + 1) / (float)k) + 0.06f;
                            var glow = Palette.Glowing(Moss * (1.2f - 0.12f * i));
                            TriTo(p0 + d * 5f, v, cc, p0 - o * w0, p0 + o * w0, p1 + o * w1, glow);
                            TriTo(p0 + d * 5f, v, cc, p0 - o * w0, p1 + o * w1, p1 - o * w1, glow);
                        }
                    }
                    Cap(v, cc, null, stemTop + Vector3.down * 6f, 5.2f, Stem * 0.95f, Stem * 0.75f, 0f, Mathf.PI * 2f, 0.02f, rng, false);
                }

                for (int i = 0; i < 4; i++)
                {
                    // Shelf heights start 16 below the cap and step down 9 per shelf, minus up to
                    // 4 of jitter.
                    float ang = i * 1.7f + j; float y0 = top.y - 16f - i * 9f - 4f * (float)rng.NextDouble();
                    // Once the ground is reached there is nothing left to stand on.
                    if (y0 < touch + 6f) break;
                    var p = new Vector3(top.x + Mathf.Cos(ang) * 2.6f, y0, top.z + Mathf.Sin(ang) * 2.6f);
                    var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    // A shelf is used when the mesh cap exists and Shelf reports success.
                    // Otherwise a half-ring cap spanning ±1.5 rad around the shelf direction is
                    // added in its place.
                    if (!hasCap || !Shelf(parent, v, cc, foot, i + j, p + dir * (wr - 2.6f), LaunchR + (float)rng.NextDouble(), dir, rng)) Cap(v, cc, foot, p, LaunchR + (float)rng.NextDouble(), Hex("8f8aa0"), Hex("7b7790"), ang - 1.5f, ang + 1.5f, 0.05f, rng, false);
                }
                Emit(parent, "Arena Giant " + j, v, cc, true, foot);
                giantTops.Add(top); giantRad.Add(r); giantRight.Add(right);
                // The index must be taken right after the Add. GiantY below looks the giant up by
                // this position, not by j.
                int jj = giantTops.Count - 1;
                // The stem object reaches from the ground up to 0.3r below `a`.
                Shrooms.Stem(parent, new Vector3(top.x, touch, top.z), a - r * 0.3f - touch, hasCap ? wr * 0.95f : 2.8f);
                Cavern.Light(parent, top + Vector3.down * (r * 0.3f + 3f), GlowTeal, r * 2.2f, 1.2f);

                // The nearest ledge level with or below the rim, and the nearest one above it.
                Shaft.Ledge near = null, far = null;
                float dn = float.MaxValue, df = float.MaxValue;
                foreach (var L in Ledges)
                {
                    var f = Front(L, 0.9f); var e = Edge(top, f, r * 0.9f);
                    var c = new Vector2(f.x - e.x, f.z - e.z);
                    float d = c.magnitude, de = f.y - e.y;
                    // A ledge counts only if its front is 6 to 60 away horizontally from the
                    // giant's rim and no steeper than a 0.62 slope. The closest ledge at or below
                    // the rim and the closest above it are kept separately.
                    if (d < 6f || d > 60f || Mathf.Abs(de) > d * 0.62f) continue;
                    if (de <= 0f && d < dn) { dn = d; near = L; }
                    if (de > 0f && d < df) { df = d; far = L; }
                }

                // Liana walks from the giant's rim to both.
                foreach (var L in new[] { near, far })
                {
                    if (L == null) continue;
                    var f = Front(L, 0.9f);
                    // Toward a lower ledge, the walk starts at 0.99r, nearly on the rim. Toward a
                    // higher one it starts at 0.9r.
                    var bot = Edge(top, f, f.y < top.y ? r * 0.99f : r * 0.9f);
                    if (hasCap) bot.y = top.y + GiantY(jj, bot) + 0.3f;   // on the cap's own surface
                    // For a ledge above the cap, the upper end is placed on that ledge's rim
                    // instead of its front point.
                    var up = f.y > top.y ? Rim(L, Front(L, 0.7f), bot) : f;
                    Cavern.LianaWalk(parent, bot, up, LaunchR, Sag(bot, up), true, rng);
                }
                // Only giants that pass the solid-ground check are counted, so the result can be
                // fewer than six.
                trunks++;
            }
        }

        // Ground sync runs again after all giants are spawned, as it did before the loop, except
        // in Capture mode.
        if (!Capture) Sync();
        return trunks;
    }
}
