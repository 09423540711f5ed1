/*
 * Builds parts of a cavern shaft stage in Unity: trigger volumes (a cap catcher, speed flowers, a
 * damage plane under the abyss), frozen survivor display models on two ledges, procedural wall
 * detail, sagging support roots, and a floating finale arena of nests joined by lianas and
 * launchers. Most geometry is built by appending triangles to a shared vertex list and a parallel
 * colour list, which are then handed to Emit as one named object. The methods read shared class
 * state such as Ledges, R, Turn, Arena and Capture. Nest adds each plate's rim to PlatRings, and
 * FinaleNests adds each outer plate to FinaleSpots, then calls Sync once all four plates and their
 * roots exist.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.AddressableAssets;

using RoR2;

namespace DeadGodLocations
{
    public static partial class Shaft
    {
        /// <summary>
        /// Adds a trigger box under go at the cap top, plus a light 4 m above it. The box reaches
        /// down into the cap's cone: for capR 10, coneH is 4.2, the centre sits at y -0.9 and the
        /// height is 6.8, so the box spans from 4.3 below top to 2.5 above it and is 19 wide.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void CatcherGame(GameObject go, Vector3 top, float capR, Vector3 fallback)
        {
            var t = new GameObject("catcher trigger") { layer = LayerIndex.pickups.intVal };
            t.transform.SetParent(go.transform, false);
            t.transform.position = top;
            // In Unity a trigger only reports contacts when one side has a Rigidbody. Making it
            // kinematic keeps the trigger from falling or being pushed.
            t.AddComponent<Rigidbody>().isKinematic = true;
            var c = t.AddComponent<BoxCollider>();
            c.isTrigger = true;
            float coneH = 0.42f * capR;
            c.center = new Vector3(0f, 1.2f - coneH * 0.5f, 0f);
            c.size = new Vector3(capR * 1.9f, 2.6f + coneH, capR * 1.9f);
            // The catcher gets the fallback point passed in by the caller.
            t.AddComponent<ShaftCatcher>().fallback = fallback;
            Cavern.Light(go.transform, top + Vector3.up * 4f, Cavern.BounceCol, capR * 3f + 8f, 2.6f);
        }

        // ----- pushers, fallen heroes and speed flowers -----
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void FillGame(Transform parent)
        {
            // Each pusher spot gets a large bounce shroom, and the push field of its ShroomBounce
            // is set to zero.
            foreach (var p in PusherSpots)
                Shrooms.Bounce(parent, p, 3.6f, 22f, Shrooms.Size.Large, true).GetComponent<ShroomBounce>().push = 0f;
            // The fallen heroes are built through Safe, so that step is labelled separately from
            // the pushers and flowers around it.
            Safe("fallen heroes", () => FallenHeroes(parent));
            foreach (var p in FlowerSpots)
            {
                // Each speed flower is a kinematic trigger sphere of radius 2.4 on the pickups
                // layer, set up the same way as the catcher.
                var f = new GameObject("speed flowers") { layer = LayerIndex.pickups.intVal };
                f.transform.SetParent(parent, false);
                f.transform.position = p;
                f.AddComponent<Rigidbody>().isKinematic = true;
                var sc = f.AddComponent<SphereCollider>();
                sc.isTrigger = true;
                sc.radius = 2.4f;
                f.AddComponent<SpeedFlowers>();
            }
        }

        // ----- frozen survivor displays lying on two ledges -----
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void FallenHeroes(Transform parent)
        {
            // Returns at once while FallenOn is off, and then nothing is loaded.
            if (!FallenOn)
                return;
            string[] heroes =
            {
                "RoR2/Base/Huntress/HuntressDisplay.prefab",
                "RoR2/Base/Mage/MageDisplay.prefab",
                "RoR2/Base/Merc/MercDisplay.prefab",
                "RoR2/Base/Engi/EngiDisplay.prefab",
                "RoR2/Base/Loader/LoaderDisplay.prefab",
                "RoR2/Base/Bandit2/Bandit2Display.prefab",
                "RoR2/Base/Commando/CommandoDisplay.prefab"
            };
            // The stage seed picks which display each spot gets. With seed 10, spot 0 uses index
            // 10 % 7 = 3 (Engi) and spot 1 uses 13 % 7 = 6 (Commando). Mathf.Abs keeps a negative
            // seed from giving a negative index.
            int seed = StageBuilder.CurrentSeed;
            (int ledge, float along, float depth)[] spots = { (6, 0.02f, 0.62f), (15, 0.15f, 0.5f) };
            // Each spot holds a ledge index, a fraction along that ledge's span, and a fraction of
            // its depth measured in from R.
            for (int k = 0; k < spots.Length; k++)
            {
                // WaitForCompletion blocks until the addressable load finishes, so the model is
                // ready before it is instantiated.
                var prefab = Addressables.LoadAssetAsync<GameObject>(heroes[Mathf.Abs(seed + k * 3) % heroes.Length]).WaitForCompletion();
                // If a load yields nothing, that spot is skipped and its light is not added
                // either.
                if (!prefab)
                    continue;
                var l = Ledges[spots[k].ledge];
                // Big ledges lift the body 0.25 m and other ledges lift it 1.2 m.
                Vector3 pos = P(l.a + l.span * spots[k].along, R - l.depth * spots[k].depth, l.y + (l.big ? 0.25f : 1.2f));
                // A pitch of -88 degrees lays the model almost flat on its back. The yaw starts at
                // 40 degrees and adds 97 degrees for the second spot, so the two bodies face
                // different ways.
                var body = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(-88f, 40f + 97f * k, 0f), parent);
                body.name = "Fallen Hero " + k;
                // The true argument includes inactive children. Every behaviour except the
                // Animator is switched off.
                foreach (var b in body.GetComponentsInChildren<Behaviour>(true))
                {
                    if (b is Animator anim)
                    {
                        // A zero-length update first evaluates the current pose. Setting speed to
                        // zero then holds the model in that pose.
                        anim.Update(0f);
                        anim.speed = 0f;
                    }
                    else
                        b.enabled = false;
                }
                // Particle objects are deactivated, and colliders are disabled so the bodies block
                // nothing.
                foreach (var ps in body.GetComponentsInChildren<ParticleSystem>(true))
                    ps.gameObject.SetActive(false);
                foreach (var col in body.GetComponentsInChildren<Collider>(true))
                    col.enabled = false;
                Cavern.Light(parent, pos + Vector3.up * 2.5f, new Color(0.75f, 0.9f, 0.95f), 9f, 1.2f);
            }
        }

        // ----- damage plane below the abyss -----
        static void HurtZone(Transform parent)
        {
            // A 760 by 4 by 760 box centred at (280, -47, 280) covers x and z from -100 to 660, at
            // heights -49 to -45. Its layer is collideWithCharacterHullOnly.
            var z = new GameObject("Abyss Hurt") { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
            z.transform.SetParent(parent, false);
            z.transform.position = new Vector3(280f, -47f, 280f);
            z.AddComponent<Rigidbody>().isKinematic = true;
            var b = z.AddComponent<BoxCollider>();
            b.isTrigger = true;
            b.size = new Vector3(760f, 4f, 760f);
            z.AddComponent<AbyssHurt>();
        }

        // ----- wall detail -----
        static int WallDetail(Transform parent, System.Random rng)
        {
            // All wall detail shares one vertex list and one colour list, so it is emitted as a
            // single object. The returned n counts cones, outcrops and seam shards.
            var v = new List<Vector3>();
            var c = new List<Color>();
            float Rnd() { return (float)rng.NextDouble(); }
            void Cone(Vector3 top, float len, float at, Color col)
            {
                // Both Rnd arguments are drawn before Place is called. When Place succeeds it
                // returns early, and the two jitter draws below are skipped. That means every
                // later random value depends on whether the stalactite model could be placed.
                if (Models.Place(v, c, "stalactite", top + Vector3.up * 0.4f, at * 1.25f,
                    Rnd() * 6.28f, 0.9f + 0.2f * Rnd(), len, col))
                    return;
                // The fallback cone is a six-sided fan from a ring of radius at around top to a
                // tip len below. The tip is shifted sideways by up to 7.5 % of len.
                Vector3 by = top + Vector3.down * len + new Vector3(Rnd() - 0.5f, 0f, Rnd() - 0.5f) * (len * 0.15f);
                for (int s = 0; s < 6; s++)
                {
                    // The six faces alternate between 0.85 and 1.0 of the colour so the facets
                    // stay visible.
                    float a0 = s / 6f * Mathf.PI * 2f, a1 = (s + 1) / 6f * Mathf.PI * 2f;
                    Tri(v, c, top + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * at,
                        top + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * at, by, col * (0.85f + 0.15f * (s % 2)));
                }
            }
            int n = 0;
            // These 90 cones cluster within about 1.2 rad either side of PI - Turn, with fr
            // between 40 and 310.
            for (int i = 0; i < 90; i++)
            {
                float fr = 40f + Rnd() * 270f;
                Cone(WallPoint(Mathf.PI - Turn + (Rnd() - 0.5f) * 2.4f, fr, 1.5f), 5f + Rnd() * 9f, 0.9f + Rnd() * 1.3f, Under);
                n++;
            }
            // These 60 cones may sit at any angle, in a higher band (fr 395 to 453), and are
            // longer and wider.
            for (int i = 0; i < 60; i++)
            {
                float fr = 395f + Rnd() * 58f;
                Cone(WallPoint(Rnd() * Mathf.PI * 2f, fr, 2f), 6f + Rnd() * 12f, 1.1f + Rnd() * 1.6f, Under);
                n++;
            }
            // strata outcrops - slabs that sink into the wall
            for (int i = 0; i < 46; i++)
            {
                // Each outcrop is a four-sided pyramid. Its base sits 0.5 inside the wall and
                // spans ±w around a0, reaching from u - 0.6L to u + L. Its apex sticks out 5 to 9
                // from the wall.
                float u = 5f + Rnd() * 330f, a0 = Rnd() * Mathf.PI * 2f, w = 0.06f + Rnd() * 0.07f, L = 8f + Rnd() * 14f;
                var p0 = WallPoint(a0 - w, u, -0.5f);
                var p1 = WallPoint(a0 + w, u, -0.5f);
                var p2 = WallPoint(a0, u + L, -0.5f);
                var p3 = WallPoint(a0, u - L * 0.6f, -0.5f);
                var p4 = WallPoint(a0, u, 5f + Rnd() * 4f);
                Color rk = Color.Lerp(RockDark, Rock, Rnd());
                // Each face gets a different shade (1, 0.9, 0.8, 0.86) so the slab reads as solid.
                Tri(v, c, p0, p2, p4, rk);
                Tri(v, c, p2, p1, p4, rk * 0.9f);
                Tri(v, c, p1, p3, p4, rk * 0.8f);
                Tri(v, c, p3, p0, p4, rk * 0.86f);
                n++;
            }
            // glowing seams
            for (int i = 0; i < 70; i++)
            {
                // Each seam draws 3 to 7 shards, because rng.Next(5) returns 0 to 4, all scattered
                // within ±4.5 of u.
                float u = 6f + Rnd() * 380f, a = Rnd() * Mathf.PI * 2f;
                Color g = Palette.Glowing(Color.Lerp(GlowTeal, GlowBlue, Rnd()) * (0.4f + 0.25f * Rnd()));
                for (int k = 3 + rng.Next(5), s = 0; s < k; s++)
                {
                    float u1 = u + (Rnd() - 0.5f) * 9f, a1 = a + (Rnd() - 0.5f) * 0.12f, hh = 0.7f + Rnd() * 1.3f;
                    var p0 = WallPoint(a1, u1, 0.5f);
                    Tri(v, c, p0, WallPoint(a1 + hh / R, u1 + hh * 0.4f, 0.5f), WallPoint(a1 - hh / 180f, u1 + hh, 0.5f), g);
                    // n grows once per shard, so seams add more to the total than cones or
                    // outcrops do.
                    n++;
                }
            }
            Emit(parent, "Wall Detail", v, c);
            return n;
        }

        // ----- support roots spanning to the arena -----
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void SupportRoots(Transform parent, Vector3 from, Vector3 to, float thick, int seed)
        {
            // All three strands go into one Tubes builder and are built together at the end on the
            // world layer.
            var t = new Smooth.Tubes();
            // Seeding from seed makes each root reproducible. Different seeds give different
            // wobble and strand spread.
            var rng = new System.Random(seed * 131 + 9);
            var dir = to - from;
            // Only the horizontal heading is used for the side axis. If from and to share x and z,
            // normalizing gives zero and the sideways wobble vanishes.
            var fwd = new Vector3(dir.x, 0f, dir.z).normalized;
            var side = new Vector3(-fwd.z, 0f, fwd.x);
            for (int s = 0; s < 3; s++)
            {
                // Strand 0 is the main root at full thickness and strands 1 and 2 are 35 to 50 %
                // as thick. They sag slightly more and orbit it at ±1.3 thick.
                float tk = s == 0 ? thick : thick * (0.35f + 0.15f * (float)rng.NextDouble());
                float sag = dir.magnitude * (s == 0 ? 0.16f : 0.2f + 0.08f * (float)rng.NextDouble());
                float off = s == 0 ? 0f : (s == 1 ? 1f : -1f) * thick * 1.3f;
                float ph = (float)rng.NextDouble() * 6.28f;
                var pts = new List<Vector3>();
                var sz = new List<float>();
                for (int i = 0; i <= 18; i++)
                {
                    float u = i / 18f;
                    // The factor 4u(1 - u) is 0 at both ends and 1 at the middle. With a 100 m
                    // span, the main strand's midpoint hangs 16 m below the straight line.
                    Vector3 node = Vector3.Lerp(from, to, u) + Vector3.down * (sag * 4f * u * (1f - u));
                    node += side * (0.6f * thick * Mathf.Sin(u * 5f + seed)) + Vector3.up * (0.4f * thick * Mathf.Sin(u * 7f + seed * 0.7f));
                    if (s > 0)
                        node += side * (off * Mathf.Sin(u * 9f + ph)) + Vector3.up * (off * Mathf.Cos(u * 9f + ph));
                    pts.Add(node);
                    // The thickness profile is 1.1 tk at the start, about 0.91 tk at the middle
                    // and 1.05 tk at the end, so strands swell where they attach.
                    sz.Add(tk * (0.75f + 0.35f * Mathf.Pow(1f - u, 2f) + 0.3f * u * u));
                }
                // strands do not taper to a point
                t.Add(pts, sz, s == 0 ? 10 : 6, 9f);
            }
            t.Build(parent, "Support Roots", "root", LayerIndex.world.intVal, true);
        }

        // ----- floating finale at the shaft bottom -----
        // an open arena with four floating plates, two caps on tall stems and two launchers
        // (one behind each capped plate).
        static int FinaleNests(Transform parent, System.Random rng)
        {
            // The arena centre is the reference for every plate. cellY gives each of the four
            // plates its height relative to that centre.
            var shell = Arena;
            float[] cellY = { -8f, -1f, 5f, -2f };
            var spill = Ledges[19];
            float spillAng = spill.a + Turn + 0.55f;
            var cons = new List<(Vector3 pos, float span, float ang)>();

            // centre nest + arena plate
            Nest(parent, "Arena Centre", shell, 17f, rng);
            // Lamps sit at radius 14.2, inside the 17 m centre nest.
            FinaleLamps(parent, shell, 14.2f, rng);
            {
                var v = new List<Vector3>();
                var c = new List<Color>();
                Disc(v, c, null, shell + Vector3.up * 0.15f, 10f, 0.4f, Slab, Under);
                float[] ang = { 0.4f, LaunchH, 4.4f };
                float[] top = { 12f, 7f, 14f };
                for (int k = 0; k < 3; k++)
                {
                    // Three ruined pillars stand 9.5 m out from the centre, each with its own
                    // angle and height.
                    Vector3 sb = shell + new Vector3(Mathf.Cos(ang[k]), 0f, Mathf.Sin(ang[k])) * 9.5f;
                    Cavern.Tube(v, c, sb, sb + Vector3.up * 0.9f, 2f, 1.8f, Hex("8fa3a3"), 7);
                    // Each pillar is a stack of drums up to 2.5 m tall, one every 2.6 m, with the
                    // last drum clamped to the pillar top. For a top of 7 the drums span 0.9 to
                    // 3.4, 3.5 to 6.0 and 6.1 to 7. The shade cycles through 0.9, 1.02 and 1.14.
                    for (float gy = 0.9f; gy < top[k]; gy += 2.6f)
                    {
                        float gy1 = Mathf.Min(top[k], gy + 2.5f), sk = 0.9f + 0.12f * (((int)(gy * 3f) + k) % 3);
                        Cavern.Tube(v, c, sb + Vector3.up * gy, sb + Vector3.up * gy1, 1.4f - 0.015f * gy, 1.38f - 0.015f * gy, Hex("9fb0b0") * sk, 7);
                    }
                    Cavern.Tube(v, c, sb + Vector3.up * top[k], sb + Vector3.up * (top[k] + 0.9f) + new Vector3(0.5f, 0f, 0.3f), 1.2f, 0.4f, Hex("8fa3a3") * 0.9f, 5);
                    Shrooms.Stem(parent, sb, top[k], 1.4f);
                }
                Emit(parent, "Arena Ruins", v, c);
            }

            // four plates, 47 m off-centre
            for (int k = 0; k < 4; k++)
            {
                // The plates are a quarter turn apart, starting from the spillway angle. Odd
                // plates are 25 m across and even plates 23 m. Because z uses -sin, the angle
                // turns the opposite way to the pillar angles above.
                float a = spillAng + k * Mathf.PI * 0.5f;
                float span = 23f + (k % 2) * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, -Mathf.Sin(a));
                Vector3 pos = shell + dir * 47f + Vector3.up * cellY[k];
                cons.Add((pos, span, a));
                FinaleSpots.Add((pos, span));
                Nest(parent, "Arena Nest " + k, pos, span, rng);

                // two support roots under every plate
                {
                    var v = new List<Vector3>();
                    var c = new List<Color>();
                    foreach (float cw in new[] { -0.25f, 0.25f })
                    {
                        // Each plate's two roots anchor 0.25 rad to either side of its heading,
                        // 123 m from the centre, at an absolute height of 354 rather than one
                        // relative to the arena.
                        Vector3 sr = shell + new Vector3(Mathf.Cos(a + cw), 0f, -Mathf.Sin(a + cw)) * 123f;
                        sr.y = 354f;
                        Vector3 mid = Vector3.Lerp(pos, sr, 0.5f) + Vector3.down * 7f;
                        // In capture mode, or when the root texture is missing, each root is two
                        // plain tubes that meet at a midpoint 7 m below the halfway point.
                        // Otherwise SupportRoots is called with its own seed: plate 0 gets 57 and
                        // 58, and plate 3 gets 63 and 64.
                        if (Capture || !Smooth.HasTex("root"))
                        {
                            Cavern.Tube(v, c, pos + Vector3.down * 2f, mid, 2.6f, LaunchH, RootCol, 6);
                            Cavern.Tube(v, c, mid, sr, LaunchH, 2.9f, RootCol * 0.9f, 6);
                        }
                        else
                            SupportRoots(parent, pos + Vector3.down * 2f, sr, 1.6f, 57 + k * 2 + (cw > 0f ? 1 : 0));
                    }
                    // Plates 1 and 3 get a cap 18 m above their outer edge. Its stem tube runs
                    // down to 30 m below the plate, and the cap's collected perch points go to
                    // Emit. Even plates emit only their roots.
                    if (k % 2 == 1)
                    {
                        // cap on a tall stem at the plate's outer edge
                        Vector3 cp = pos + dir * (span * 0.5f) + Vector3.up * 18f;
                        var capperch = new List<Vector3>();
                        Cap(v, c, capperch, cp, 11f, k == 1 ? CapViolet : CapTeal, CapPale * 0.85f, 0f, Mathf.PI * 2f, 0.1f, rng, false);
                        Cavern.Tube(v, c, cp + Vector3.up * 0.15f, new Vector3(cp.x, pos.y - 30f, cp.z), 2.4f, LaunchR, Stem, 7);
                        Shrooms.Stem(parent, new Vector3(cp.x, pos.y, cp.z), 16f, 2.6f);
                        Emit(parent, "Arena Cap " + k, v, c, true, capperch);
                    }
                    else
                        Emit(parent, "Arena Roots " + k, v, c);
                }
            }
            // Outside capture mode, Sync runs only after all four plates, their nests and their
            // roots have been created.
            if (!Capture)
                Sync();

            // lianas: centre->each level plate, plate->plate, and from the spillway mouth to the first plate
            for (int k = 0; k < 4; k++)
            {
                // The index wraps, so plate 3 links back to plate 0 and the plates form a closed
                // loop.
                var a = cons[k];
                var b = cons[(k + 1) % 4];
                // Only plates within 4.5 m of the centre's height get a liana to it. With cellY
                // -8, -1, 5 and -2, that is plates 1 and 3.
                if (Mathf.Abs(a.pos.y - shell.y) < 4.5f)
                    FinaleLiana(parent, RimPoint(a.pos, shell, a.span, false), RimPoint(shell, a.pos, 17f, false), 3.4f, rng);
                FinaleLiana(parent, RimPoint(a.pos, b.pos, a.span, false), RimPoint(b.pos, a.pos, b.span, false), LaunchR, rng);
                // Each launcher sits 6 m inward from the plate centre. It aims 18.8 m above the
                // outer edge, which is 0.8 m above the cap centre.
                if (k % 2 == 1)
                {
                    // launcher behind every second plate, aimed at its cap
                    Vector3 outDir = new Vector3(Mathf.Cos(a.ang), 0f, -Mathf.Sin(a.ang));
                    if (!Capture)
                        Cavern.Launcher(parent, a.pos - outDir * 6f, a.pos + outDir * (a.span * 0.5f) + Vector3.up * 18.8f,
                            rng, 1.6f, 1.5f);
                }
            }
            var e0 = cons[0];
            // The entry liana starts just before the spillway ledge's start, 60 % of its depth in
            // from R and 0.3 above it, and ends on plate 0's rim.
            Vector3 entry = P(spill.a - 0.2f, R - spill.depth * 0.6f, spill.y + 0.3f);
            FinaleLiana(parent, entry, RimPoint(e0.pos, entry, e0.span, false), LaunchR, rng, "вход", 0.5f);
            // The return value is always 5, however many nests or lianas were built.
            return 5;
        }

        // ----- floating nests -----
        // Plateau with a root rim, funnel-cone roots underneath, brace struts and biomass clumps.
        static void Nest(Transform parent, string name, Vector3 at, float r, System.Random rng)
        {
            // The 16 rim points lie at 98 to 103 % of r. Reusing this exact ring for the surface,
            // rim wall and roots keeps those pieces joined.
            var ring = new List<Vector3>();
            for (int i = 0; i < 16; i++)
            {
                float a = i / 16f * Mathf.PI * 2f;
                float rr = r * (0.98f + 0.05f * (float)rng.NextDouble());
                ring.Add(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr);
            }
            // Every nest, the centre one included, adds its centre and rim to PlatRings.
            PlatRings.Add((at, ring));

            { // plateau top + rim step (16-sided so it meets the perimeter ring)
                var v = new List<Vector3>();
                var c = new List<Color>();
                Color moss = Hex("4a6355");
                // The funnel tip hangs 3 + 0.3r below the plate: 8.1 m for r = 17.
                Vector3 skirt = at + Vector3.down * (3f + r * 0.3f);
                var cav = at + Vector3.down * 1.5f;
                // plateau surface as a jittered fan
                var SU = new Vector3[16];
                var SL = new Vector3[16];
                for (int i = 0; i < 16; i++)
                {
                    // SU holds an upper ring about 59 to 73 % of the way out, aimed at a random
                    // point on each rim edge. SL holds an inner ring 22 to 38 % of the way toward
                    // each rim point.
                    SU[i] = Vector3.Lerp(at, Vector3.Lerp(ring[i], ring[(i + 1) % 16], 0.2f + 0.6f * (float)rng.NextDouble()), 0.66f + 0.14f * ((float)rng.NextDouble() - 0.5f));
                    SL[i] = Vector3.Lerp(at, ring[i], 0.3f + 0.16f * ((float)rng.NextDouble() - 0.5f));
                }
                // The fan's hub is halfway to a random inner point, so the plateau is not centred
                // on at.
                Vector3 surfPt = Vector3.Lerp(at, SL[rng.Next(16)], 0.5f);
                Color Patch() // soft-transition surface palette: moss / rock / bare soil / fungus-teal tuft
                {
                    float pv = (float)rng.NextDouble();
                    // The shares are 30 % teal-tinted moss, 20 % dark rock, 18 % darkened root and
                    // 32 % moss.
                    Color pc = pv < 0.3f ? Color.Lerp(moss, CapTeal, 0.3f)
                             : pv < 0.5f ? Hex("3b4a45")
                             : pv < 0.68f ? RootCol * 0.72f : moss;
                    // Multiplying a Color by a float also scales alpha, so alpha is set back to 1.
                    pc *= 0.85f + 0.2f * (float)rng.NextDouble(); pc.a = 1f;
                    return pc;
                }
                Vector3 Out(Vector3 pt, int k) // walk-out on the outer side of a perimeter point
                {
                    Vector3 u = pt - at; u.y = 0f;
                    // The walk-out tube sits 0.9 outward from the rim and rises 0.5 + 0.7
                    // sin(1.6k), which is between -0.2 and 1.2.
                    return pt + u.normalized * 0.9f + Vector3.up * (0.5f + 0.7f * Mathf.Sin(k * 1.6f));
                }
                // Each of the 16 sectors fills hub to inner ring, inner to upper ring, and upper
                // ring to rim with five triangles, leaving no gaps.
                for (int i = 0; i < 16; i++)
                {
                    int j = (i + 1) % 16;
                    Tri(cav, v, c, surfPt, SL[i], SL[j], Patch());
                    Tri(cav, v, c, SL[i], SU[i], SL[j], Patch());
                    Tri(cav, v, c, SL[j], SU[i], SU[j], Patch());
                    Tri(cav, v, c, SU[i], ring[j], SU[j], Patch());
                    Tri(cav, v, c, ring[i], ring[j], SU[i], Patch());
                }
                // The rim wall drops 3 m straight down from each rim edge.
                for (int i = 0; i < 16; i++)
                {
                    var o0 = ring[i];
                    var o1 = ring[(i + 1) % 16];
                    Vector3 r0 = o0 + Vector3.down * 3f, r1 = o1 + Vector3.down * 3f;
                    Tri(cav, v, c, o0, r0, o1, RootCol * 0.8f);
                    Tri(cav, v, c, o1, r0, r1, RootCol * 0.72f);
                }
                var wIdx = new List<Vector3>();
                // wIdx copies the vertices made so far, which are the plateau surface and rim wall
                // only. Everything added below is left out of what Emit receives.
                for (int qi = 0; qi < v.Count; qi++) wIdx.Add(v[qi]);
                for (int i = 0; i < 16; i++) // funnel-cone roots
                {
                    var o0 = ring[i];
                    var o1 = ring[(i + 1) % 16];
                    Vector3 r0 = o0 + Vector3.down * 3f, r1 = o1 + Vector3.down * 3f;
                    // The funnel faces join the bottom of the rim wall to the skirt tip.
                    Tri(cav, v, c, skirt, r1, r0, RootCol * (0.55f + 0.1f * (i % 2)));
                    Cavern.Tube(v, c, o0 + Vector3.up * 0.2f, o1 + Vector3.up * 0.2f, 1.05f, 1.05f, RootCol * (0.92f + 0.12f * (i % 2)), 5);
                    // Rim segments 2, 7 and 12 glow. Every third segment (0, 3, … 15) also gets a
                    // dangling strand, six in all.
                    bool lit = i % 5 == 2;
                    Cavern.Tube(v, c, Out(o0, i), Out(o1, i + 1), 0.6f, 0.6f, lit ? Palette.Glowing(Moss * 0.75f) : RootCol * 0.78f, 4);
                    if (i % 3 == 0) // dangling strand
                        Cavern.Tube(v, c, Vector3.Lerp(r0, skirt, 0.35f), Vector3.Lerp(r0, skirt, 0.35f) + Vector3.down * (3f + 5f * (float)rng.NextDouble()) + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * 2f, 0.3f, 0.06f, RootCol * 0.7f, 4);
                }
                { // brace struts chording across the plate
                    int braces = 4 + rng.Next(2);
                    for (int k = 0; k < braces; k++)
                    {
                        int ia = rng.Next(16);
                        // The far end is 5 to 10 rim points away, so every brace spans at least
                        // 5/16 of the rim.
                        int ib = (ia + 5 + rng.Next(6)) % 16;
                        Vector3 pa = ring[ia];
                        Vector3 pb = ring[ib];
                        // The brace bends through a midpoint shifted by up to a quarter of r. Its
                        // three tube segments are thicker at the ends than in the middle.
                        Vector3 pc = Vector3.Lerp(pa, pb, 0.5f) + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * r * 0.5f;
                        float rr = 0.3f + 0.25f * (float)rng.NextDouble();
                        Vector3 p1 = Vector3.Lerp(pa, pc, 0.55f) + Vector3.down * 0.05f, p2 = Vector3.Lerp(pc, pb, 0.45f) + Vector3.down * 0.05f;
                        Color bc = RootCol * (0.8f + 0.15f * (float)rng.NextDouble());
                        Cavern.Tube(v, c, pa + Vector3.down * 0.05f, p1, rr * 1.4f, rr, bc, 4);
                        Cavern.Tube(v, c, p1, p2, rr, rr * 0.9f, bc * 0.94f, 4);
                        Cavern.Tube(v, c, p2, pb + Vector3.down * 0.05f, rr * 0.9f, rr * 1.3f, bc, 4);
                    }
                }
                // Four clumps sit 12 to 32 % of the way from random rim points toward the centre.
                for (int qk = 0; qk < 4; qk++) // biomass clumps on the plate
                    Clump(v, c, Vector3.Lerp(ring[rng.Next(16)], at, 0.12f + 0.2f * (float)rng.NextDouble()), 1.5f + (float)rng.NextDouble(), rng);
                Emit(parent, name, v, c, true, wIdx);
            }
        }
    }
}
