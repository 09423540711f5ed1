/*
 * Builds a snowy-mountain layer for a generated world: a ring of pillars with braziers and a light
 * beam around the altar, icy lakes, frozen waterfalls on cliffs, icicles along cliff edges and a
 * recurring blizzard. Build makes one holder under root and passes a single seeded System.Random
 * to each builder in a fixed order, so every builder's placement depends on how many numbers the
 * earlier ones drew. Most builders gather vertex and colour lists, keep them the same length, and
 * hand them to Palette.Emit once at the end. Lakes and waterfalls also register Ice zones in the
 * trait runner found through root.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadGodLocations
{
    // Снежные горы: ледниковое плато со льдом, сосульками и метелью волнами;
    // на вершине стоит заснеженный храм.
    public static class Snow
    {
        /// <summary>
        /// Bluish "Fire" colour is used for the brazier flames and their lights, not the stone.
        /// </summary>
        private static readonly Color Stone = new Color(0.62f, 0.66f, 0.74f);
        private static readonly Color StoneDark = new Color(0.42f, 0.46f, 0.55f);
        private static readonly Color SnowCap = new Color(0.93f, 0.95f, 0.98f);
        private static readonly Color Ice = new Color(0.66f, 0.84f, 0.96f);
        private static readonly Color IceDeep = new Color(0.45f, 0.68f, 0.9f);
        private static readonly Color Fire = new Color(0.45f, 0.75f, 1f);

        public static void Build(WorldData d, Transform root)
        {
            GameObject holder = new GameObject("Snow Places");
            holder.transform.SetParent(root, false);
            // The same run seed gives the same layout; runSeed * 83 wraps silently on overflow in
            // C#'s default unchecked context. Reordering the Safe calls below changes what Temple,
            // Lakes, FrozenFalls and Icicles see from rng.
            System.Random rng = new System.Random(d.runSeed * 83 + 7);
            // Counts stay 0 if their step throws, so the log then reports zero lakes or falls.
            int lakes = 0, falls = 0;
            Safe("temple", () => Temple(d, holder.transform, rng));
            Safe("lakes", () => lakes = Lakes(d, holder.transform, root, rng));
            Safe("falls", () => falls = FrozenFalls(d, holder.transform, root, rng));
            // Blizzard creates its particle system in its own Start, on a later frame, not here.
            Safe("blizzard", () => holder.AddComponent<Blizzard>());
            int icicles = 0;
            Safe("icicles", () => icicles = Icicles(d, holder.transform, rng));
            Plugin.Log.LogInfo($"[DGL] снежные горы: сосулек на кромках {icicles}");
            Plugin.Log.LogInfo($"[DGL] снежные горы: храм на вершине, ледяных озёр {lakes}, замёрзших водопадов {falls}, метель волнами");
        }

        /// <summary>
        /// Any exception is logged with its label and swallowed, so one failed builder does not
        /// stop the rest; objects it already created stay in the scene.
        /// </summary>
        private static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log.LogError($"[DGL] снег {what}: {e}"); }
        }

        private static void BoxCol(Transform parent, Vector3 center, Vector3 size, Quaternion rot)
        {
            // Invisible collider only; it is placed on the world layer so the game treats it as
            // solid terrain.
            GameObject g = new GameObject("solid") { layer = LayerIndex.world.intVal };
            g.transform.SetParent(parent, false);
            // Position and rotation are set after parenting, so center and rot are world-space
            // values.
            g.transform.position = center;
            g.transform.rotation = rot;
            BoxCollider c = g.AddComponent<BoxCollider>();
            c.size = size;
        }

        // ---------- храм ----------
        private static void Temple(WorldData d, Transform parent, System.Random rng)
        {
            // Twelve pillars sit 30 units from the altar, with lintels only between neighbouring
            // pillars that were actually capped.
            GameObject holder = new GameObject("Summit Temple");
            holder.transform.SetParent(parent, false);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            // The altar is a 2D point whose y is world z; the temple's height comes from terrain
            // at that spot.
            Vector3 center = new Vector3(d.altar.x, StageBuilder.GroundY(d.altar.x, d.altar.y, d), d.altar.y);
            float R = 30f;
            const int N = 12;
            Vector3[] tip = new Vector3[N];
            bool[] made = new bool[N];
            for (int i = 0; i < N; i++)
            {
                // 6.2832 is roughly 2π, so pillars are 30 degrees apart.
                float ang = i * 6.2832f / N;
                Vector3 o = center + new Vector3(Mathf.Cos(ang) * R, 0f, Mathf.Sin(ang) * R);
                float g = StageBuilder.GroundY(o.x, o.z, d);
                // A pillar on ground more than 6 units above or below the altar is skipped, and
                // made[i] stays false, so no lintel touches it.
                if (Mathf.Abs(g - center.y) > 6f) continue;
                // Brokenness depends on index and seed, not rng: with runSeed 0, only i = 0 and i
                // = 5 give a multiple of 5. Only broken pillars draw from rng, which shifts all
                // later draws.
                bool broken = (i * 7 + d.runSeed) % 5 == 0;
                float h = broken ? 5f + 4f * (float)rng.NextDouble() : 15f;
                // The base is sunk 1 unit so uneven ground doesn't show a gap under it.
                Vector3 basePos = new Vector3(o.x, g - 1f, o.z);
                Block(v, c, basePos + Vector3.up * 0.6f, new Vector3(3.2f, 1.4f, 3.2f), ang, StoneDark);
                // For h = 15 the drums start at y = 1.3, 3.5, 5.7, 7.9, 10.1, 12.3 and 14.5; the
                // last is clipped to 0.5 tall by the Min below.
                for (float y = 1.3f; y < h; y += 2.2f)
                {
                    float ph = Mathf.Min(2.2f, h - y);
                    // Each drum is 0.08 shorter than its slot, leaving a visible seam. (int)y % 2
                    // is 1 for the first four drums and 0 for the last three, so the lower ones
                    // are turned 0.4 rad.
                    Block(v, c, basePos + Vector3.up * (y + ph / 2f), new Vector3(2.1f, ph - 0.08f, 2.1f), ang + 0.4f * ((int)y % 2), Stone * (0.9f + 0.1f * (float)rng.NextDouble()));
                }
                if (!broken)
                {
                    Block(v, c, basePos + Vector3.up * (h + 0.6f), new Vector3(3f, 1.2f, 3f), ang, Stone);
                    Block(v, c, basePos + Vector3.up * (h + 1.35f), new Vector3(2.8f, 0.3f, 2.8f), ang, SnowCap);
                    // The tip sits at capital height and anchors the lintels.
                    tip[i] = basePos + Vector3.up * (h + 1.2f);
                    made[i] = true;
                }
                // The collider spans from the sunk base to h + 1 above it, and it is added even
                // for broken pillars. The negative-degree yaw matches Block's rotation.
                BoxCol(holder.transform, basePos + Vector3.up * (h / 2f + 0.5f), new Vector3(2.2f, h + 1f, 2.2f), Quaternion.Euler(0f, -ang * Mathf.Rad2Deg, 0f));
            }
            for (int i = 0; i < N; i++)
            {
                // The modulo wraps pillar 11 to pillar 0, closing the ring.
                int j = (i + 1) % N;
                if (!made[i] || !made[j]) continue;
                Vector3 a = tip[i];
                Vector3 b = tip[j];
                // side is horizontal and perpendicular to the lintel, giving the box its width
                // direction.
                Vector3 side = Vector3.Cross(Vector3.up, (b - a).normalized);
                Cavern.Box(v, c, a + Vector3.up * 0.2f, b + Vector3.up * 0.2f, side, 1.3f, 1.2f, Stone * 0.95f);
                Cavern.Box(v, c, a + Vector3.up * 1.4f, b + Vector3.up * 1.4f, side, 1.35f, 0.25f, SnowCap);
            }
            for (int k = 0; k < 4; k++)
            {
                // Four braziers, a quarter turn apart and offset about 22 degrees, stand 24 units
                // out. They use a stricter 4-unit height limit.
                float ang = k * 1.5708f + 0.39f;
                Vector3 o = center + new Vector3(Mathf.Cos(ang) * (R - 6f), 0f, Mathf.Sin(ang) * (R - 6f));
                float g = StageBuilder.GroundY(o.x, o.z, d);
                if (Mathf.Abs(g - center.y) > 4f) continue;
                Vector3 basePos = new Vector3(o.x, g, o.z);
                Block(v, c, basePos + Vector3.up * 0.8f, new Vector3(1.2f, 1.6f, 1.2f), ang, StoneDark);
                Block(v, c, basePos + Vector3.up * 1.8f, new Vector3(1.8f, 0.4f, 1.8f), ang, Stone);
                Color fire = Palette.Glowing(Fire);
                // Two crossed upright triangles form the flame; the six colours added below keep c
                // aligned with v.
                v.Add(basePos + new Vector3(-0.5f, 2f, 0f));
                v.Add(basePos + new Vector3(0f, 3.4f, 0f));
                v.Add(basePos + new Vector3(0.5f, 2f, 0f));
                v.Add(basePos + new Vector3(0f, 2f, -0.5f));
                v.Add(basePos + new Vector3(0f, 3.4f, 0f));
                v.Add(basePos + new Vector3(0f, 2f, 0.5f));
                for (int q = 0; q < 6; q++) c.Add(fire);
                Cavern.Light(holder.transform, basePos + Vector3.up * 3f, Fire, 18f, 2.5f);
                BoxCol(holder.transform, basePos + Vector3.up * 1f, new Vector3(1.4f, 2f, 1.4f), Quaternion.identity);
            }
            // Everything collected above goes out as one mesh before the beacon is built.
            Palette.Emit(holder.transform, "SummitTemple", v, c, true);
            // голубой луч над вершиной
            GameObject beacon = new GameObject("Summit Beacon");
            // The beacon is centred on the altar point, 2 units above its ground.
            beacon.transform.SetParent(holder.transform, false);
            beacon.transform.position = center + Vector3.up * 2f;
            ParticleSystem ps = beacon.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem can start playing at once, so it is stopped and
            // cleared before its modules are set, then started with Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            // Prewarm makes the column appear already full. At speed 18 and lifetime 6, particles
            // climb about 108 units.
            main.prewarm = true;
            main.startLifetime = 6f;
            main.startSpeed = 18f;
            main.startSize = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startColor = new Color(0.55f, 0.75f, 1f, 0.6f) * 1.2f;
            main.maxParticles = 120;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 14f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 1.5f;
            shape.radius = 1.5f;
            // Rotating the cone −90 degrees about X points it straight up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g2 = new Gradient();
            // Alpha rises to 0.8 in the first 10% of a particle's life, then fades to 0.
            g2.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.1f), new GradientAlphaKey(0f, 1f) });
            col.color = g2;
            ParticleSystemRenderer rend = beacon.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = Heaven.GlowParticles("matDGLBeacon");
            rend.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>
        /// Draws a yaw-rotated box with the top at full colour, the ±z sides at 0.82 and the ±x
        /// sides at 0.72 for fake lighting. No bottom face is added.
        /// </summary>
        private static void Block(List<Vector3> v, List<Color> c, Vector3 center, Vector3 size, float yawRad, Color col)
        {
            Quaternion rot = Quaternion.Euler(0f, -yawRad * Mathf.Rad2Deg, 0f);
            Vector3 h = size * 0.5f;
            // P maps a unit-cube corner (±1 on each axis) through the half-size and rotation to a
            // world point.
            Vector3 P(float x, float y, float z) { return center + rot * new Vector3(x * h.x, y * h.y, z * h.z); }
            Cavern.Quad(v, c, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), col);
            Cavern.Quad(v, c, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), col * 0.82f);
            Cavern.Quad(v, c, P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), col * 0.82f);
            Cavern.Quad(v, c, P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), col * 0.72f);
            Cavern.Quad(v, c, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), col * 0.72f);
        }

        // ---------- сосульки по кромкам плато ----------
        private static int Icicles(WorldData d, Transform parent, System.Random rng)
        {
            // The cliff points used here read as x, z, top height, bottom height and outward x/z
            // direction.
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            int n = 0;
            foreach (List<float[]> ch in d.cliffChains)
            {
                // Every fifth cliff point is tried. The 2200 cap is checked only between points,
                // so n can run a few past it, up to 2204.
                for (int i = 0; i < ch.Count && n < 2200; i += 5)
                {
                    float[] p = ch[i];
                    // Drops under 6 units are skipped, and half the rest are skipped at random.
                    if (p[2] - p[3] < 6f || rng.NextDouble() < 0.5) continue;
                    Vector3 outDir = new Vector3(p[4], 0f, p[5]).normalized;
                    // A near-zero direction normalises to zero, and this check rejects it.
                    if (outDir.sqrMagnitude < 0.5f) continue;
                    Vector3 home = new Vector3(p[0], p[2] - 0.2f, p[1]) + outDir * 0.4f;
                    Vector3 side = Vector3.Cross(Vector3.up, outDir);
                    // Each chosen point gets 2 to 5 icicles, spread up to 1.2 units either side.
                    int k = 2 + rng.Next(4);
                    for (int s = 0; s < k; s++)
                    {
                        Vector3 hh = home + side * (((float)rng.NextDouble() - 0.5f) * 2.4f);
                        // Multiplying two random numbers favours short icicles; length ranges from
                        // 0.8 to 4.0.
                        float len = 0.8f + 3.2f * (float)rng.NextDouble() * (float)rng.NextDouble();
                        // Thickness grows with length; for example, length 2 gives radius 0.32.
                        float rad = 0.12f + 0.1f * len;
                        Vector3 tip = hh + Vector3.down * len + outDir * 0.1f;
                        Color tone = Color.Lerp(Ice, SnowCap, (float)rng.NextDouble() * 0.6f);
                        // Four triangles from the base ring to the tip form an open four-sided
                        // cone. Shading by cos(a0) gives factors 1.0, 0.85, 0.7 and 0.85.
                        for (int t = 0; t < 4; t++)
                        {
                            float a0 = t * 1.5708f, a1 = (t + 1) * 1.5708f;
                            Vector3 p0 = hh + (side * Mathf.Cos(a0) + outDir * Mathf.Sin(a0)) * rad;
                            Vector3 p1 = hh + (side * Mathf.Cos(a1) + outDir * Mathf.Sin(a1)) * rad;
                            v.Add(p0); v.Add(tip); v.Add(p1);
                            Color col = tone * (0.85f + 0.15f * Mathf.Cos(a0));
                            c.Add(col); c.Add(col); c.Add(col);
                        }
                        n++;
                    }
                }
            }
            GameObject holder = new GameObject("Icicles");
            holder.transform.SetParent(parent, false);
            Palette.Emit(holder.transform, "Icicles", v, c, false);
            return n;
        }

        // ---------- ледяные озёра ----------
        private static int Lakes(WorldData d, Transform parent, Transform root, System.Random rng)
        {
            // Lakes are placed by rejection sampling: up to 5000 random tries, stopping at 7
            // lakes.
            WorldTraits.TraitRunner run = WorldTraits.Runner(root);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<Vector3> made = new List<Vector3>();
            for (int a = 0; a < 5000 && made.Count < 7; a++)
            {
                // Candidates fall in 20 to 540 on both axes. Radius and position are drawn before
                // any test, so rejected tries still use up rng.
                float x = 20f + (float)rng.NextDouble() * 520f;
                float z = 20f + (float)rng.NextDouble() * 520f;
                float g = StageBuilder.GroundY(x, z, d);
                if (g < -5f) continue;
                float r2 = 7f + 5f * (float)rng.NextDouble();
                bool ok = true;
                // Twelve rim samples every 30 degrees must each sit within 0.9 of the centre
                // height, so a lake lands only on nearly flat ground.
                for (int i = 0; i < 12 && ok; i++)
                {
                    float ang = i * Mathf.PI / 6f;
                    if (Mathf.Abs(StageBuilder.GroundY(x + Mathf.Cos(ang) * r2, z + Mathf.Sin(ang) * r2, d) - g) > 0.9f) ok = false;
                }
                if (!ok) continue;
                Vector3 center = new Vector3(x, g, z);
                // Lakes keep 30 units from spawn and 40 from the altar.
                if (Vector2.Distance(new Vector2(x, z), d.spawn) < 30f || Vector2.Distance(new Vector2(x, z), d.altar) < 40f) continue;
                bool far = true;
                // Lakes also keep 60 units from each other (measured in 3D) and stay clear of
                // every site's radius plus their own.
                foreach (Vector3 o in made) if (Vector3.Distance(o, center) < 60f) far = false;
                foreach (WorldData.Site s in d.sites) if (Vector2.Distance(s.pos, new Vector2(x, z)) < s.radius + r2) far = false;
                if (!far) continue;
                made.Add(center);
                IceDisc(v, c, d, center, r2, rng);
                // The Ice zone uses the nominal radius; the drawn edge ripples up to 15% past or
                // inside it.
                run.zones.Add(new WorldTraits.Zone { kind = WorldTraits.ZoneKind.Ice, center = center, radius = r2 });
            }
            GameObject holder = new GameObject("Ice Lakes");
            holder.transform.SetParent(parent, false);
            Palette.Emit(holder.transform, "IceLakes", v, c, false);
            return made.Count;
        }

        // ледяной диск с волнистым краем, прилегающий к рельефу
        private static void IceDisc(List<Vector3> v, List<Color> c, WorldData d, Vector3 at, float r, System.Random rng)
        {
            // wob is a random phase so each disc's three-lobed ripple points a different way.
            float wob = (float)rng.NextDouble() * 6f;
            Vector3 P(float a, float rr)
            {
                float ripple = 1f + 0.15f * Mathf.Sin(a * 3f + wob);
                float x = at.x + Mathf.Cos(a) * rr * ripple;
                float z = at.z + Mathf.Sin(a) * rr * ripple;
                // Each vertex is dropped onto the terrain plus 0.07, so the ice hugs slopes
                // without sinking into them.
                return new Vector3(x, StageBuilder.GroundY(x, z, d) + 0.07f, z);
            }
            // 20 segments by 4 rings. The innermost ring's inner points are all the centre, so it
            // gets one triangle per segment; the other rings get two. That makes 140 triangles.
            const int N = 20, Ro = 4;
            for (int ro = 0; ro < Ro; ro++)
            {
                for (int k = 0; k < N; k++)
                {
                    float a0 = k * 6.2832f / N, a1 = (k + 1) * 6.2832f / N;
                    float ri = r * ro / Ro, ri2 = r * (ro + 1) / Ro;
                    // Colour runs from IceDeep at the centre to 75% of the way to Ice on the outer
                    // ring, with a 0.95/1.03 checker.
                    Color col = Color.Lerp(IceDeep, Ice, ro / (float)Ro) * (0.95f + 0.08f * ((k + ro) % 2));
                    Vector3 p0 = P(a0, ri), p1 = P(a0, ri2), p2 = P(a1, ri2), p3 = P(a1, ri);
                    v.Add(p0); v.Add(p2); v.Add(p1); c.Add(col); c.Add(col); c.Add(col);
                    if (ro > 0) { v.Add(p0); v.Add(p3); v.Add(p2); c.Add(col); c.Add(col); c.Add(col); }
                }
            }
            for (int i = 0; i < 5; i++) // светлые следы коньков на льду
            {
                float a = (float)rng.NextDouble() * 6.28f;
                // Each skate mark runs from 0.15r to 0.85r, turned 0.3 rad. It is 0.16 wide at the
                // start and narrows to a point, sitting 0.1 up so it shows above the ice.
                Vector3 p0 = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r * 0.15f;
                Vector3 p1 = at + new Vector3(Mathf.Cos(a + 0.3f), 0f, Mathf.Sin(a + 0.3f)) * r * 0.85f;
                p0.y = StageBuilder.GroundY(p0.x, p0.z, d) + 0.1f;
                p1.y = StageBuilder.GroundY(p1.x, p1.z, d) + 0.1f;
                Vector3 side = Vector3.Cross(Vector3.up, (p1 - p0).normalized) * 0.08f;
                v.Add(p0 - side); v.Add(p1); v.Add(p0 + side);
                c.Add(SnowCap); c.Add(SnowCap); c.Add(SnowCap);
            }
        }

        // ---------- замёрзшие водопады ----------
        private static int FrozenFalls(WorldData d, Transform parent, Transform root, System.Random rng)
        {
            // Each cliff chain gives at most one waterfall (see the break below), up to 6 in
            // total.
            WorldTraits.TraitRunner run = WorldTraits.Runner(root);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<Vector3> made = new List<Vector3>();
            foreach (List<float[]> ch in d.cliffChains)
            {
                if (made.Count >= 6) break;
                // Every fourth point is tried, keeping two points clear of each chain end.
                for (int i = 2; i < ch.Count - 2; i += 4)
                {
                    float[] p = ch[i];
                    float top = p[2], bottom = p[3];
                    // A fall needs a drop of at least 10 and a bottom no lower than −5.
                    if (top - bottom < 10f || bottom < -5f) continue;
                    Vector3 outDir = new Vector3(p[4], 0f, p[5]).normalized;
                    if (outDir.sqrMagnitude < 0.5f) continue;
                    Vector3 home = new Vector3(p[0], top, p[1]);
                    Vector3 ground = home + outDir * 4f;
                    float gy = StageBuilder.GroundY(ground.x, ground.z, d);
                    // Ground 4 units out from the cliff must be within 3 of the recorded bottom,
                    // so the ice reaches the floor.
                    if (Mathf.Abs(gy - bottom) > 3f) continue;
                    bool far = true;
                    // Falls keep 70 units from each other and 35 from the altar.
                    foreach (Vector3 o in made) if (Vector3.Distance(o, home) < 70f) far = false;
                    if (Vector2.Distance(new Vector2(home.x, home.z), d.altar) < 35f) far = false;
                    if (!far) continue;
                    Vector3 side = Vector3.Cross(Vector3.up, outDir);
                    float w = 6f + 3f * (float)rng.NextDouble();
                    // About one strand per 0.7 units of width; w = 7 gives 10 strands. n is at
                    // least 9, so n − 1 below is never zero.
                    int n = Mathf.RoundToInt(w / 0.7f);
                    for (int k = 0; k < n; k++)
                    {
                        float u = ((float)k / (n - 1) - 0.5f) * w;
                        Vector3 tip = home + side * u + outDir * (0.6f + 0.4f * (float)rng.NextDouble());
                        // Each strand spans 75–100% of the drop to the ground and leans outward as
                        // it falls.
                        float len = (top - gy) * (0.75f + 0.25f * (float)rng.NextDouble());
                        float th = 0.35f + 0.25f * (float)rng.NextDouble();
                        Vector3 bottomPt = tip + Vector3.down * len + outDir * (1.2f + 0.8f * (float)rng.NextDouble());
                        // Every third strand is snow-white; the rest are tinted between Ice and
                        // IceDeep.
                        Color tone = k % 3 == 0 ? SnowCap : Color.Lerp(Ice, IceDeep, (float)rng.NextDouble() * 0.5f);
                        Cavern.Box(v, c, tip, bottomPt, side, th, 0.5f, tone);
                    }
                    // The pool sits 7 units out from the cliff top's position, and its Ice zone
                    // matches the 5.5 disc radius.
                    Vector3 poolCenter = new Vector3(ground.x + outDir.x * 3f, 0f, ground.z + outDir.z * 3f);
                    poolCenter.y = StageBuilder.GroundY(poolCenter.x, poolCenter.z, d);
                    IceDisc(v, c, d, poolCenter, 5.5f, rng);
                    run.zones.Add(new WorldTraits.Zone { kind = WorldTraits.ZoneKind.Ice, center = poolCenter, radius = 5.5f });
                    made.Add(home);
                    break;
                }
            }
            GameObject holder = new GameObject("Frozen Falls");
            holder.transform.SetParent(parent, false);
            Palette.Emit(holder.transform, "FrozenFalls", v, c, true);
            return made.Count;
        }
    }

    // ---------- метель: волнами, вокруг камеры ----------
    public class Blizzard : MonoBehaviour
    {
        /// <summary>
        /// t starts at 20, so the first gust begins building after 15 seconds of calm.
        /// </summary>
        private float t = 20f;
        private ParticleSystem ps;
        /// <summary>
        /// One cycle lasts 91 seconds: 35 calm, 12 rising, 30 at peak and 14 easing off.
        /// </summary>
        private const float Calm = 35f, Rise = 12f, Peak = 30f, Fall = 14f;

        private void Start()
        {
            GameObject holder = new GameObject("Blizzard");
            holder.transform.SetParent(transform, false);
            ps = holder.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = 2.5f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.45f);
            main.startColor = new Color(0.95f, 0.97f, 1f, 0.85f);
            main.maxParticles = 5000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission;
            // Emission starts at zero; Update sets the real rate every frame.
            em.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 70 × 30 × 70 box, where 30 is the Peak constant reused as height.
            shape.scale = new Vector3(70f, Peak, 70f);
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            VelFix.Same(vel);
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(16f, 26f);
            vel.y = new ParticleSystem.MinMaxCurve(-5f, -2f);
            // World-space drift is mainly along +x, so the wind blows toward +x.
            vel.z = new ParticleSystem.MinMaxCurve(5f, 10f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer rend = holder.GetComponent<ParticleSystemRenderer>();
            Material mat = Heaven.GlowParticles("matDGLBlizzard");
            if (mat)
            {
                // In Unity's BlendMode, 5 and 10 are SrcAlpha and OneMinusSrcAlpha, which gives
                // ordinary alpha blending. These are set only if the shader exposes the
                // properties.
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);
                rend.sharedMaterial = mat;
            }
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.14f;
            rend.lengthScale = 1.5f;
            // Stretched streaks are limited to 3.5% of the screen size.
            rend.maxParticleSize = 0.035f;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
        }

        private void Update()
        {
            t += Time.deltaTime;
            // The modulo repeats the 91-second cycle forever.
            float phase = t % (Calm + Rise + Peak + Fall);
            float a;
            if (phase < Calm) a = 0f;
            else if (phase < Calm + Rise) // порыв нарастает
            {
                // Smoothstep (3q² − 2q³) eases intensity from 0 to 1 over the rise.
                float q = (phase - Calm) / Rise;
                a = q * q * (3f - 2f * q);
            }
            else if (phase < Calm + Rise + Peak) a = 1f;
            else // стихает постепенно
            {
                // q goes from 1 to 0, so the same curve eases back down.
                float q = 1f - (phase - Calm - Rise - Peak) / Fall;
                a = q * q * (3f - 2f * q);
            }
            // Perlin noise keeps the gust factor near 0.8–1.2, varying slowly within a phase.
            float gust = 0.8f + 0.4f * Mathf.PerlinNoise(t * 0.25f, 0.37f); // крепчает-слабеет в пределах фазы
            Camera cam = Camera.main;
            // The emitter sits 12 units toward −x of the camera, upwind, so snow blows across the
            // view. With no main camera it stays where it was.
            if (cam && ps) ps.transform.position = cam.transform.position + Vector3.left * Rise;
            if (ps)
            {
                ParticleSystem.EmissionModule em = ps.emission;
                // Calm gives 60 particles per second; a peak with gust 1.2 gives about 3180. Over
                // a 2.5-second lifetime that would be about 7950, so the 5000 cap limits it.
                em.rateOverTime = 60f + 2600f * a * gust;
                ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
                // Wind speed scales from 0.35 when calm to about 1.37 at the strongest gust.
                vel.speedModifier = 0.35f + 0.85f * a * gust;
            }
        }
    }
}
