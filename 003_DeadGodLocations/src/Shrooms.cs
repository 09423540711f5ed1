/*
 * Turns each big mushroom mesh piece of the stage into something you can play on. Build scans the
 * pieces and gives every tall enough cap a convex collider, a stem capsule where the stem is thin,
 * and a ShroomBounce trigger pad. It then grades the cap Small, Medium or Large by how far it
 * rises above the ground. Medium and Large caps get a short chain of Step mushrooms along a
 * heading that FreeDir finds clear, and each step's pad stores the top it leads back to.
 * Afterwards up to two Large caps may get a HighTree, whose deck spot is stored in HighSpots;
 * ShroomBounce does the launching at runtime.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Structures;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    /// <summary>
    /// Mushroom growths built from the stage's big mushroom meshes.
    /// Each cap gets a solid hull, an optional stem collider and a
    /// bounce pad on top. Medium and large caps get stepping mushrooms
    /// leading up to them, and a couple of large caps get a tall tree
    /// whose deck is recorded as a high spot.
    /// </summary>
    public static class Shrooms
    {
        private const float SelfJump = 3.2f; // height the ImpulseJump buff gives for free
        /// <summary>
        /// Upper bound of the Medium grade and the tallest a Medium step may be; the high tree's
        /// foot is also placed this far beyond a cap's rim.
        /// </summary>
        private const float MediumMax = 6.5f;

        /// <summary>
        /// Plain-world colours for step mushrooms; Step swaps the cap, gill and stem colours for
        /// glowing ones when lit, and spores use SporeCol outside caverns.
        /// </summary>
        public static readonly Color CapCol = new Color(0.60f, 0.34f, 0.22f);
        public static readonly Color GillCol = new Color(0.78f, 0.66f, 0.50f);
        public static readonly Color StemCol = new Color(0.80f, 0.76f, 0.64f);
        public static readonly Color SporeCol = new Color(0.95f, 0.88f, 0.62f);

        /// <summary>Deck spots of the high trees built this run.</summary>
        public static readonly List<Vector3> HighSpots = new List<Vector3>();
        /// <summary>
        /// Stays -1 until Build first runs; Build sets it to the run seed at the same moment it
        /// clears HighSpots.
        /// </summary>
        public static int HighSpotsSeed = -1;

        public enum Size { Small, Medium, Large }

        public static void Build(Built b, WorldData d, Transform parent)
        {
            // Reset on every Build, so spots from an earlier stage are dropped before new ones are
            // added.
            HighSpots.Clear();
            HighSpotsSeed = d.runSeed;
            var root = new GameObject("Trait Mushrooms");
            root.transform.SetParent(parent, false);
            // Seeded from the run seed, so step headings, step twists and tree choices repeat for
            // the same seed as long as the pieces come in the same order.
            var rng = new System.Random(d.runSeed * 41 + 5);

            // Large caps queued for the tree pass: centre of the wide part, cap top height,
            // clamped radius and launch apex.
            var big = new List<(Vector3 top, float capTop, float capR, float apex)>();
            // Tallies per Size, indexed by the enum value, for the log line.
            var counts = new int[3];
            int steps = 0;
            foreach (var p in b.Pieces)
            {
                if (p.Kind != "giant" || p.Name != "big_shroom") continue;
                if (p.Vertices == null || p.Vertices.Length == 0) continue;
                float top = float.MinValue, bottom = float.MaxValue;
                foreach (var v in p.Vertices) { top = Mathf.Max(top, v.y); bottom = Mathf.Min(bottom, v.y); }
                // Pieces under 2.5 m tall are skipped entirely: no collider, no pad.
                if (top - bottom < 2.5f) continue;               // a bump, not a cap
                // Example: bottom 0 and top 10 give capBase 6.5, so only vertices in the upper 35%
                // count as cap.
                float capBase = bottom + (top - bottom) * 0.65f; // the wide part
                Vector3 c = Vector3.zero; int n = 0;
                // Cap centre is the plain average of the cap vertices, not a bounding-box centre.
                foreach (var v in p.Vertices) if (v.y >= capBase) { c += V(v); n++; }
                if (n == 0) continue;
                c /= n;
                float r = 0f;
                foreach (var v in p.Vertices) if (v.y >= capBase)
                    r = Mathf.Max(r, Vector2.Distance(new Vector2(v.x, v.z), new Vector2(c.x, c.z)));
                // Radius is the farthest cap vertex from the centre in the horizontal plane, held
                // to 1.2–8 m.
                r = Mathf.Clamp(r, 1.2f, 8f);
                // Ground under the cap centre, not the mesh bottom, is the reference for grading.
                float ground = StageBuilder.GroundY(c.x, c.z, d);

                // The cap is solid: hull of the wide part, reaching a
                // little below it.
                var wide = new List<Vector3>();
                // Points are relative to c because Convex places its object at c; the 0.3 m margin
                // lets the hull reach just below capBase.
                foreach (var v in p.Vertices) if (v.y >= capBase - 0.3f) wide.Add(V(v) - c);
                Convex(root.transform, c, wide);

                // A stem collider only where the stem is clearly thinner
                // than the cap.
                float stemR = 0f;
                // Stem radius is sampled in a band centred halfway up the stem, a quarter of the
                // stem's length either side.
                float mid = bottom + (capBase - bottom) * 0.5f;
                foreach (var v in p.Vertices)
                    if (Mathf.Abs(v.y - mid) < (capBase - bottom) * 0.25f)
                        stemR = Mathf.Max(stemR, Vector2.Distance(new Vector2(v.x, v.z), new Vector2(c.x, c.z)));
                // Example: cap radius 5 and stem radius 1.5 pass (1.5 < 4), and the collider gets
                // radius 1.275 m, inside the visible stem.
                if (stemR > 0.3f && stemR < r * 0.8f)
                    Stem(root.transform, new Vector3(c.x, bottom, c.z), capBase - bottom, stemR * 0.85f);

                // Size by how far the top rises above the ground.
                float rise = top - ground;
                // Example: rise 3.0 is Small, 5.0 Medium, 7.0 Large.
                Size size = rise <= SelfJump ? Size.Small : (rise <= MediumMax ? Size.Medium : Size.Large);
                counts[(int)size]++;
                float apex = Apex(size);

                // Every cap bounces you off its own top.
                Bounce(root.transform, new Vector3(c.x, top, c.z), r * 0.9f, apex, size);
                if (size == Size.Large) big.Add((c, top, r, apex));

                // Medium and large caps get steps leading up to them,
                // stopping where a step would stand in liquid.
                if (size != Size.Small)
                {
                    // No clear heading means no steps for this cap, though its own pad remains.
                    var dir = FreeDir(d, c, r, rng);
                    if (dir != null)
                    {
                        // Trace for a Large cap with r 4: the Medium step (1.9 m) centre lands at
                        // 4.6 + 2.5 = 7.1 m, cum then grows to 9.0, and the Small step centre
                        // lands at 10.9 m.
                        float cum = r + 0.6f; // step-center distance from the cap
                        float prevTop = top;
                        Vector3 prevTop3 = c;
                        float prevR = r;
                        // Steps are built outward from the cap: a Large cap gets a Medium then a
                        // Small step, a Medium cap one Small step.
                        var stepSizes = size == Size.Large ? new[] { Size.Medium, Size.Small } : new[] { Size.Small };
                        foreach (var ss in stepSizes)
                        {
                            float sr = ss == Size.Small ? 1.3f : 1.9f;
                            cum += sr + 0.6f;
                            Vector3 sc = c + dir.Value * cum;
                            float gh = StageBuilder.GroundY(sc.x, sc.z, d);
                            // Small steps are always 2.3 m; a Medium step is 55% of the previous
                            // top's height over its ground, e.g. 9 m gives 4.95 m, kept within 3.6
                            // m and MediumMax.
                            float h2 = ss == Size.Small ? 2.3f : Mathf.Clamp((prevTop - gh) * 0.55f, 3.6f, MediumMax);
                            // Checked before building, so a step in liquid is never made and the
                            // remaining steps of this chain are dropped too.
                            if (d.HasLiquid && gh < d.liquidLevel + 0.2f) break;
                            Step(root.transform, new Vector3(sc.x, gh, sc.z), h2, sr, rng);
                            // Example: previous top 9 m over this ground and a 4.95 m step give
                            // need 6.05, below the Medium apex 14, so 14 stays; need wins only for
                            // a large gap.
                            float need = prevTop - (gh + h2) + 2f; // enough to clear the previous top
                            var info = Bounce(root.transform, new Vector3(sc.x, gh + h2, sc.z), sr * 0.9f,
                                Mathf.Max(Apex(ss), need), ss);
                            // Each step's pad records what it leads to: the centre, height and
                            // radius of the previously built cap or step, which is the taller one.
                            info.step = true;
                            info.target = new Vector3(prevTop3.x, prevTop, prevTop3.z);
                            info.targetTop = prevTop;
                            info.targetR = prevR;
                            // This step becomes the target of the next step further out.
                            prevTop = gh + h2;
                            prevTop3 = sc;
                            prevR = sr;
                            // Second half of this step's width, so the next gap is measured from
                            // its far edge.
                            cum += sr;
                            steps++;
                        }
                    }
                }
            }

            // Up to two large caps get a tall tree beside them whose
            // deck becomes a high spot; none in caverns.
            int highs = 0;
            foreach (var m in big)
            {
                // Stops after two trees; caverns get none at all.
                if (highs >= 2) break;
                if (Cavern.Active) break;
                // With more than two Large caps each is skipped with 40% chance; with two or fewer
                // every cap is tried.
                if (rng.NextDouble() < 0.4 && big.Count > 2) continue;
                // The radius widened by 5 m moves the clearance samples out toward where the tree
                // foot lands.
                var dir = FreeDir(d, m.top, m.capR + 5f, rng);
                if (dir == null) continue;
                // The foot stands MediumMax (6.5 m) beyond the cap rim along the clear heading.
                Vector3 foot = m.top + dir.Value * (m.capR + MediumMax);
                float gy = StageBuilder.GroundY(foot.x, foot.z, d);
                if (d.HasLiquid && gy < d.liquidLevel + 0.2f) continue;
                // Deck sits half the cap's apex above the cap top, e.g. a 10 m top with apex 20
                // gives a deck at 20 m.
                float deck = m.capTop + m.apex * 0.5f;
                // Facing -dir puts the returned deck spot on the side toward the cap.
                Vector3 foot2 = HighTree(root.transform, new Vector3(foot.x, gy, foot.z),
                    deck, -dir.Value);
                HighSpots.Add(foot2);
                highs++;
            }

            // Logs per-size cap counts, the step count and the tree count for this stage.
            Plugin.Log.LogInfo($"[DGL] особенность Леса: грибов маленьких {counts[0]}, средних {counts[1]}, больших {counts[2]}, ступенек {steps}, высоких площадок {highs}");
        }

        /// <summary>
        /// Launch heights per Size: Small 10 m, Medium 14 m, Large 20 m.
        /// </summary>
        private static float Apex(Size s) => s == Size.Medium ? 14f : s == Size.Small ? 10f : 20f;

        /// <summary>
        /// Copies the piece vertex into a Unity vector field by field.
        /// </summary>
        private static Vector3 V(Vec3 v) => new Vector3(v.x, v.y, v.z);

        /// <summary>
        /// A free, walkable heading out to 9 m past the cap: ground within
        /// 2.5 m of the cap's, dry, inside the stage and with a body-sized
        /// gap above.
        /// </summary>
        private static Vector3? FreeDir(WorldData d, Vector3 c, float r, System.Random rng)
        {
            // Random start angle, then 12 headings 30° apart cover the whole circle; the first
            // heading that passes is returned.
            float a0 = (float)rng.NextDouble() * Mathf.PI * 2f;
            for (int i = 0; i < 12; i++)
            {
                float a = a0 + i * Mathf.PI / 6f;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                bool ok = true;
                // Reference ground height is taken under the centre; each sample must stay within
                // 2.5 m of it.
                float gy0 = StageBuilder.GroundY(c.x, c.z, d);
                // From just past the cap out to the furthest step's centre.
                for (float s = r + 1f; s < r + 9f; s += 2f)
                {
                    var at = c + dir * s;
                    // Samples fall at r+1, r+3, r+5 and r+7; any outside the 10–550 square in x
                    // and z rejects the heading.
                    if (at.x < 10f || at.z < 10f || at.x > 550f || at.z > 550f) { ok = false; break; }
                    float gy = StageBuilder.GroundY(at.x, at.z, d);
                    if (Mathf.Abs(gy - gy0) > 2.5f) { ok = false; break; }
                    if (d.HasLiquid && gy < d.liquidLevel + 0.2f) { ok = false; break; }
                    // A 1.2 m sphere 2 m above the ground must touch no world-layer collider,
                    // triggers ignored.
                    var center = new Vector3(at.x, gy + 2f, at.z);
                    float rr = 1.2f;
                    if (Physics.CheckSphere(center, rr, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { ok = false; break; }
                }
                if (ok) return dir;
            }
            // All 12 headings failed.
            return null;
        }

        /// <summary>
        /// A trigger pad on a cap that launches characters to the given
        /// apex, with spores and a sound.
        /// </summary>
        internal static ShroomInfo Bounce(Transform parent, Vector3 top, float radius, float apex,
            Size size, bool glow = false)
        {
            var pad = new GameObject("Shroom Pad " + size)
            {
                layer = LayerIndex.pickups.intVal
            };
            pad.transform.SetParent(parent, false);
            // The pad sits 0.2 m below the cap top and its capsule is raised 0.5 m, so it spans
            // the cap surface.
            pad.transform.position = top - Vector3.up * 0.2f;
            // A kinematic Rigidbody lets Unity report trigger contacts while the pad stays fixed.
            pad.AddComponent<Rigidbody>().isKinematic = true;
            var col = pad.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            col.radius = radius;
            // Height is at least 1.2 m and never below the diameter; e.g. radius 1.17 gives 2.34
            // m.
            col.height = Mathf.Max(1.2f, radius * 2f);
            col.center = new Vector3(0, 0.5f, 0);
            var jump = pad.AddComponent<ShroomBounce>();
            jump.apex = apex; // launch height, m
            // Horizontal drive speed from move input: Small 9, Medium 12, Large 15 m/s.
            jump.push = size == Size.Medium ? 12f : (size == Size.Small ? 9f : 15f);
            // Spores are amber in caverns, SporeCol elsewhere.
            jump.spores = JumpPads.Spores(parent, top + Vector3.up * 0.1f, radius * 0.7f, Cavern.Active ? new Color(1.00f, 0.75f, 0.35f) : SporeCol, 0f);
            var info = pad.AddComponent<ShroomInfo>();
            info.cap = top;
            info.top = top.y;
            // Callers pass 90% of the cap radius, so dividing by 0.9 stores the full radius.
            info.r = radius / 0.9f;
            return info;
        }

        /// <summary>
        /// A stepping mushroom: stem, gills and a cap, glowing in caverns,
        /// with a solid cap hull and a stem collider.
        /// </summary>
        /// <param name="foot">Stem base on the ground.</param>
        internal static void Step(Transform parent, Vector3 foot, float height, float capR, System.Random rng, bool glow = false)
        {
            // Point at angle a, radius rr and height y, relative to the stem foot.
            Vector3 Ring(float a, float rr, float y) => foot + new Vector3(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr);
            var v = new List<Vector3>();
            var c = new List<Color>();

            int n = 8;
            // Proportions: stem radius 28% of the cap, near 55%; e.g. capR 1.3 and height 2.3 give
            // stem 0.364 m, near 0.715 m and gill line gy 1.871 m.
            float sr = capR * 0.28f;
            float near = capR * 0.55f;
            float gy = height - near * 0.6f;
            // One random twist rotates every facet, the placed models and the collider points
            // alike.
            float twist = (float)rng.NextDouble() * Mathf.PI;
            bool lit = Cavern.Active || glow;
            // When lit, the cap takes one of two strengths of the cavern bounce colour, chosen by
            // the rng.
            Color capCol = lit ? Palette.Glowing(Cavern.BounceCol * (rng.NextDouble() < 0.5 ? 0.95f : 0.8f)) : CapCol;
            Color gillCol = lit ? Palette.Glowing(new Color(0.45f, 0.95f, 0.92f)) : GillCol; //blueish
            Color stemCol = lit ? new Color(0.68f, 0.66f, 0.84f) : StemCol; //gray

            for (int i = 0; i < n; i++)
            {
                float a0 = twist + i * Mathf.PI * 2f / n, a1 = twist + (i + 1) * Mathf.PI * 2f / n;
                // Shade varies by angle between 0.76 and 1.0, brightest toward 0.8 rad.
                float shade = 0.88f + 0.12f * Mathf.Cos(a0 - 0.8f);
                // Per segment: a stem band tapering from 1.2× to 1× stem radius up to the gill
                // line, a gill triangle under the cap, a band from rim to 75% radius, and a top
                // triangle to the apex at full height.
                Quad(v, c, Ring(a0, sr * 1.2f, 0), Ring(a1, sr * 1.2f, 0), Ring(a1, sr, gy), Ring(a0, sr, gy), stemCol * shade);
                v.AddRange(new[] { Ring(a1, capR, gy), Ring(0, 0, gy + 0.15f), Ring(a0, capR, gy) });
                for (int j = 0; j < 3; j++) c.Add(gillCol * shade);
                Quad(v, c, Ring(a0, capR, gy), Ring(a1, capR, gy), Ring(a1, capR * 0.75f, gy + near * 0.55f), Ring(a0, capR * 0.75f, gy + near * 0.55f), capCol * shade);
                v.AddRange(new[] { Ring(a1, capR * 0.75f, gy + near * 0.55f), Ring(a0, capR * 0.75f, gy + near * 0.55f), Ring(0, 0, height) });
                for (int j = 0; j < 3; j++) c.Add(capCol * (shade * 1.08f));
            }

            // When lit and both models exist, the procedural faces are discarded and the two
            // models are placed instead, the cap model at the gill line.
            if (lit && Models.Has("bouncer") && Models.Has("mush_stem"))
            {
                v.Clear(); c.Clear(); // the models replace the procedural faces
                Models.Place(v, c, "mush_stem", foot, capR*1.7f, twist, 1f, gy, null, false, null);
                Models.Place(v, c, "bouncer", foot + Vector3.up * gy, capR, twist, 1f, -1, Cavern.BounceCol, true, new Color(0.45f, 0.95f, 0.92f));
            }

            var visual = new GameObject("shroom step") { layer = LayerIndex.world.intVal };
            visual.transform.SetParent(parent, false);
            Palette.Emit(visual.transform, "ShroomStep", v, c, true);

            // Collider points are relative to the cap apex at foot plus height, hence the minus
            // height: 8 rim points, 8 shoulder points and the apex.
            var cv = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                float a = twist + i * Mathf.PI * 2 / n;
                cv.Add(new Vector3(Mathf.Cos(a) * capR, gy - height, Mathf.Sin(a) * capR));
                cv.Add(new Vector3(Mathf.Cos(a) * capR * 0.75f, gy + near * 0.55f - height, Mathf.Sin(a) * capR * 0.75f));
            }
            cv.Add(Vector3.zero); // the cap's apex
            Convex(parent, foot + Vector3.up * height, cv);
            // Stem collider runs from the foot to the gill line, 10% wider than the drawn stem
            // top.
            Stem(parent, foot, gy, sr * 1.1f);
        }

        /// <summary>
        /// A tall tree with a flat deck at deckY under its crown, a trunk
        /// collider and a solid deck. Returns a spot on the deck towards
        /// <paramref name="face"/>.
        /// </summary>
        private static Vector3 HighTree(Transform parent, Vector3 foot, float deckY, Vector3 face)
        {
            Vector3 Ring(float a, float r, float y) => foot + new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
            var bark = new Color(0.36f, 0.24f, 0.17f);
            var spine = new Color(0.55f, 0.40f, 0.26f);
            var crown = new Color(0.16f, 0.30f, 0.19f);

            var v = new List<Vector3>();
            var c = new List<Color>();
            float tr = 1.6f, cr = 4.2f;
            // Deck height above the foot; trunk and crown are built relative to it.
            float h2 = deckY - foot.y;
            // Despite the name this is a height: the trunk top, 14 m above the deck.
            float crownR = h2 + 14f;
            int n = 9;
            for (int i = 0; i < n; i++)
            {
                float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
                float sh = 0.85f + 0.15f * Mathf.Cos(a0 - 0.8f);
                // Trunk band from 0.5 m underground, radius 2.4 m, tapering to 1.6 m at the trunk
                // top.
                Quad(v, c, Ring(a0, tr * 1.5f, -0.5f), Ring(a1, tr * 1.5f, -0.5f), Ring(a1, tr, crownR), Ring(a0, tr, crownR), bark * sh);
                // Deck top triangle, then a 0.5 m rim band and underside, making a disc of radius
                // 4.2 m.
                v.AddRange(new[] { Ring(a1, cr, h2), Ring(a0, cr, h2), Ring(0, 0, h2) });
                for (int j = 0; j < 3; j++) c.Add(spine * (0.92f + 0.08f * (i % 2)));
                Quad(v, c, Ring(a0, cr, h2 - 0.5f), Ring(a1, cr, h2 - 0.5f), Ring(a1, cr, h2), Ring(a0, cr, h2), spine * 0.7f);
                v.AddRange(new[] { Ring(a0, cr, h2 - 0.5f), Ring(a1, cr, h2 - 0.5f), Ring(0, 0, h2 - 0.5f) });
                for (int j = 0; j < 3; j++) c.Add(spine * 0.55f);
                // Every other segment, 5 of the 9, gets a thin 1.1 m upright just inside the deck
                // rim.
                if (i % 2 == 0)
                {
                    var j0 = Ring(a0, cr - 0.25f, h2);
                    Quad(v, c, j0 + new Vector3(-0.1f, 0, 0), j0 + new Vector3(0.1f, 0, 0), j0 + new Vector3(0.1f, 1.1f, 0), j0 + new Vector3(-0.1f, 1.1f, 0), spine * 0.8f);
                }
                for (int t = 0; t < 2; t++)
                {
                    // Two crown cones: radius 7.5 m starting 6 m below the trunk top, then 5 m one
                    // layer 5 m higher, each with a darker underside.
                    float y = crownR - 6f + t * 5f, rr = 7.5f - t * 2.5f;
                    var cl = crown * (sh + t * 0.08f);
                    v.AddRange(new[] { Ring(a1, rr, y), Ring(a0, rr, y), Ring(0, 0, y + 7f) });
                    for (int j = 0; j < 3; j++) c.Add(cl);
                    v.AddRange(new[] { Ring(a0, rr, y), Ring(a1, rr, y), Ring(0, 0, y - 0.6f) });
                    for (int j = 0; j < 3; j++) c.Add(cl * 0.6f);
                }
            }

            var visual = new GameObject("high tree") { layer = LayerIndex.world.intVal };
            visual.transform.SetParent(parent, false);
            var vf = visual.AddComponent<MeshFilter>();
            vf.sharedMesh = Palette.Build("dglHighTree", v, c);
            visual.AddComponent<MeshRenderer>().sharedMaterial = Palette.Material;

            var tc = new GameObject("high tree trunk") { layer = LayerIndex.world.intVal };
            tc.transform.SetParent(parent, false);
            // Centred halfway up and crownR tall, with direction 1 meaning the Y axis, so the
            // capsule spans foot to trunk top.
            tc.transform.position = foot + Vector3.up * (crownR * 0.5f);
            var capsule = tc.AddComponent<CapsuleCollider>();
            capsule.radius = tr * 1.1f;
            capsule.height = crownR;
            capsule.direction = 1;

            // Deck collider from 18 points at radius cr, on the deck top and 0.5 m below, relative
            // to the deck centre.
            var cv = new List<Vector3>();
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                cv.Add(new Vector3(Mathf.Cos(a) * cr, 0, Mathf.Sin(a) * cr));
                cv.Add(new Vector3(Mathf.Cos(a) * cr, -0.5f, Mathf.Sin(a) * cr));
            }
            Convex(parent, foot + Vector3.up * h2, cv);

            // The returned spot is 2.6 m from the trunk axis toward face, on the deck top.
            Vector3 at = foot + Vector3.up * h2 + face.normalized * (cr - 1.6f);
            return at;
        }

        private static void Quad(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Color col)
        {
            // Two triangles, a-cc-b and a-d-cc, six vertices sharing one colour.
            v.AddRange(new[] { a, cc, b, a, d, cc });
            for (int i = 0; i < 6; i++) c.Add(col);
        }

        internal static void Convex(Transform parent, Vector3 at, List<Vector3> verts)
        {
            var go = new GameObject("shroom solid");
            go.layer = LayerIndex.world.intVal;
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var m = new Mesh { name = "dglShroomSolid" };
            m.SetVertices(verts);
            var tris = new List<int>();
            // Consecutive vertices form triangles three at a time; with convex set, Unity builds
            // the collider as a convex hull around the mesh.
            for (int i = 0; i + 2 < verts.Count; i += 3) tris.AddRange(new[] { i, i + 1, i + 2 });
            // One or two leftover vertices are closed into one more triangle with the first two,
            // so they are still used.
            if (verts.Count % 3 != 0) { int n = verts.Count; tris.AddRange(new[] { n - 1, 0, 1 }); }
            m.SetTriangles(tris, 0);
            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = m;
            col.convex = true;
        }

        // An invisible CapsuleCollider for a stem; skipped for short stems
        // and while the Palette has a sink.
        internal static void Stem(Transform parent, Vector3 foot, float height, float radius)
        {
            if (height < 0.4f || Palette.Sink != null) return;
            StemGame(parent, foot, height, radius);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void StemGame(Transform parent, Vector3 foot, float height, float radius)
        {
            var stem = new GameObject("shroom stem") { layer = LayerIndex.world.intVal };
            stem.transform.SetParent(parent, false);
            stem.transform.position = foot + Vector3.up * (height * 0.5f);
            var cc = stem.AddComponent<CapsuleCollider>();
            // Height is at least the diameter, the smallest shape a capsule can have.
            cc.radius = radius; cc.height = Mathf.Max(height, radius * 2f); cc.direction = 1;
        }
    }

    /// <summary>
    /// Runtime pad behaviour: derives launch speed from apex and gravity, then either aims at a set
    /// point or drives from player input.
    /// </summary>
    public class ShroomBounce : MonoBehaviour
    {
        public ParticleSystem spores;
        public float apex = 6f; // launch height, m
        public float push = 10f; // horizontal speed from move input, m/s
        /// <summary>
        /// Last launch time per motor, for the 0.4 s cooldown.
        /// </summary>
        private readonly Dictionary<CharacterMotor, float> last = new Dictionary<CharacterMotor, float>();

        /// <summary>
        /// With hasAim set, launches land at aim unless straightUp is also set, which falls back to
        /// the input-driven launch.
        /// </summary>
        public Vector3 aim;
        public bool hasAim;
        public bool straightUp;

        // Launches a character standing in or falling into the pad, at
        // most once every 0.4 s per character.
        private void OnTriggerStay(Collider other)
        {
            var m = other.GetComponent<CharacterMotor>();
            if (!m || m.doNotTriggerJumpVolumes) return;
            if (last.TryGetValue(m, out float t) && Time.time - t < 0.4f) return;
            // Anything rising faster than 4 m/s is left alone, so a just-launched character still
            // inside the trigger is not relaunched.
            if (m.velocity.y > 4f) return;
            last[m] = Time.time;
            var body = other.GetComponent<CharacterBody>();
            // Gravity scaled by the motor's gravityScale, floored at 0.1 so later divisions stay
            // away from zero.
            float g = Mathf.Abs(Physics.gravity.y) * Mathf.Max(m.gravityScale, 0.1f);
            // Falls onto the pad keep most of their height.
            float drop = m.velocity.y < 0f ? m.velocity.y * m.velocity.y / (2f * g) : 0f;
            // Targeted steps always use their own apex.
            float height = hasAim ? apex : Mathf.Max(apex, Mathf.Min(drop * 0.85f, 60f));
            // Launch speed for that height: g 30 and height 10 give about 24.5 m/s.
            float up = Mathf.Sqrt(2f * g * height);
            if (NetworkServer.active && body)
                body.AddTimedBuff(RoR2.JunkContent.Buffs.IgnoreFallDamage, 2f * up / g + 1f);
            if (spores) spores.Emit(25);
            Util.PlaySound("Play_env_geyser_launch", gameObject);
            // Spores and sound play wherever the trigger fires; velocity is set only where the
            // motor has authority.
            if (!m.hasEffectiveAuthority) return;

            // Horizontal drive from move input plus some of the current
            // horizontal speed.
            Vector3 drive = Vector3.zero;
            var input = body ? body.inputBank : null;
            if (input)
            {
                drive = input.moveVector;
                drive.y = 0f;
            }
            // Input longer than 1 is cut to unit length; shorter input keeps its length.
            if (drive.sqrMagnitude > 1f) drive.Normalize();
            // 30% of the current horizontal speed carries into the launch.
            Vector3 inertia = new Vector3(m.velocity.x, 0f, m.velocity.z) * 0.3f;
            if (hasAim && !straightUp)
            {
                // Time of flight to the aim's height, horizontal spread over it.
                float dURaw = aim.y - m.transform.position.y;
                float disc = up * up - 2f*g*dURaw;
                // Later root of the flight equation, the time until coming down to the aim's
                // height; if that height is out of reach, time to the apex is used.
                float d = disc > 0f ? (up + Mathf.Sqrt(disc)) / g : up / g;
                Vector3 dH = new Vector3(aim.x - m.transform.position.x, 0f, aim.z - m.transform.position.z);
                // Horizontal speed covers the gap in that time, floored at 0.3 s; air control
                // stays off until the next collision.
                m.velocity = Vector3.up * up + dH / Mathf.Max(d, 0.3f);
                m.disableAirControlUntilCollision = true;
            }
            else
            {
                m.velocity = Vector3.up * up + drive * push + inertia;
                m.disableAirControlUntilCollision = false;
            }
            // Motor is ungrounded for 0.1 s so the new velocity takes effect, and jumpCount 0
            // gives back all air jumps.
            m.Motor.ForceUnground(0.1f);
            m.jumpCount = 0;
        }
    }
}
