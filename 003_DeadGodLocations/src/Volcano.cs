/*
 * Builds a volcano under the given parent from the run's WorldData. It makes a noisy cone with a
 * glowing crater at a fixed map centre, basalt column crossings over shallow water, an optional
 * forge temple on land past the cone, and cooling lava streams running out from the foot. It then
 * adds an Eruption component aimed at the crater. Build runs each stage in turn through Safe, so a
 * stage that throws is logged and later stages still run. Every stage except the forge site search
 * draws from one seeded Random, so a layout repeats for a seed only while stage order and draw
 * counts stay the same. It also writes shared state: Shrooms.HighSpots is reset and gets the forge
 * spot, and StreamPoints is refilled by Streams.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using Random = System.Random;
using UObj = UnityEngine.Object;

namespace DeadGodLocations
{
    /// <summary>Вулкан: лавовый конус в середине острова. Лавовые реки по склонам, светящаяся чаша кратера,
    /// кузня-храм на склоне, остывающие ручьи у подножия и базальтовые столбы через мелководье.</summary>
    public static class Volcano
    {
        /// <summary>
        /// The two basalt shades are the ends of the rock-colour blend on the cone and columns.
        /// LavaHot tints the crater floor, and a darkened Lava tints the glow band on each column.
        /// </summary>
        static readonly Color Basalt      = new Color(0.13f, 0.12f, 0.13f);
        static readonly Color BasaltLight = new Color(0.22f, 0.20f, 0.21f);
        static readonly Color Lava        = new Color(1.0f, 0.42f, 0.08f);
        static readonly Color LavaHot     = new Color(1.0f, 0.72f, 0.25f);

        /// <summary>Высота кратера над серединой конуса.</summary>
        public const float CraterTop = 88f;

        const float BaseR = 72f;   // радиус конуса у подножия в метрах
        const float TopR  = 17f;   // у верхнего кольца, над ним идёт кратер
        /// <summary>
        /// A rounded 2π. Segment index 64 therefore comes back to almost the same point as index 0.
        /// </summary>
        const float Tau   = 6.2832f;

        public static void Build(WorldData d, Transform parent)
        {
            // Cleared before any stage, so after Build the list holds only this run's forge spot,
            // if a forge was placed.
            Shrooms.HighSpots.Clear();
            Shrooms.HighSpotsSeed = d.runSeed;
            GameObject holder = new GameObject("Volcano");
            holder.transform.SetParent(parent, false);
            // Shared by cone, columns, forge and streams in that order. Adding or removing a draw
            // in an early stage changes every later stage.
            Random rng = new Random(d.runSeed * 97 + 13);

            // Map-space centre of the cone; Columns repeats these coordinates for its keep-away
            // test.
            Vector3 mid = new Vector3(280f, 0f, 280f);
            int columns = 0;
            Safe("cone",    () => Cone(holder.transform, mid, rng));
            Safe("columns", () => columns = Columns(d, holder.transform, rng));
            string forge = "нет";
            Safe("forge", () =>
            {
                // Uses its own Random, so the site does not depend on how many draws the cone and
                // columns used. A point within 92 m of the centre (the foot is 72 m) is rejected,
                // and then no temple is built and the log keeps its default text.
                Vector3? pt = Swamp.FindLand(d, new Random(d.runSeed * 37 + 1), 11f, new List<Vector3> { mid }, false);
                if (pt != null && Vector3.Distance(pt.Value, mid) > 92f)
                {
                    Forge(holder.transform, pt.Value, rng);
                    forge = pt.Value.ToString();
                }
            });
            Plugin.Log.LogInfo("[DGL] вулкан: кузня-храм " + forge);
            int streams = 0;
            // Runs after the forge, and Streams clears and refills StreamPoints itself.
            Safe("streams", () => streams = Streams(d, holder.transform, mid, rng));
            Plugin.Log.LogInfo("[DGL] вулкан: лавовых ручьёв " + streams + ", точек ручьёв " + StreamPoints.Count);
            Safe("eruption", () =>
            {
                Eruption e = holder.AddComponent<Eruption>();
                // Aimed 4 m below the crater top, just above the glowing floor at CraterTop - 6.
                e.crater = mid + Vector3.up * (CraterTop - 4f);
                e.runner = WorldTraits.Runner(parent.root);
            });
            Plugin.Log.LogInfo("[DGL] вулкан: конус " + CraterTop.ToString("0") + " м в середине, базальтовых переходов " + columns);
        }

        /// <summary>
        /// Wraps one stage so an exception is logged with the stage name instead of ending Build.
        /// </summary>
        static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception ex) { Plugin.Log.LogError("[DGL] вулкан " + what + ": " + ex); }
        }

        // ---------------------------------------------------------------- cone

        static void Cone(Transform parent, Vector3 mid, Random rng)
        {
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            // Shifts every Perlin lookup on the cone, so each seed gets a different rock pattern
            // and outline.
            float ox = (float)rng.NextDouble() * 50f;
            float[] riverA = new float[5];
            // Each river sits in its own fifth of the circle, jittered within the first half of
            // it. For example, k = 2 and a draw of 0.4 give 2.2 * Tau / 5 ≈ 2.76 rad.
            for (int k = 0; k < 5; k++) riverA[k] = (k + (float)rng.NextDouble() * 0.5f) * Tau / 5f;

            // The flank has 22 height bands by 64 segments, and each quad takes its corners from
            // Ring at bands r and r + 1.
            for (int r = 0; r < 22; r++)
                for (int i = 0; i < 64; i++)
                {
                    Vector3 a0 = Ring(i,     r, mid, ox, riverA);
                    Vector3 a1 = Ring(i + 1, r, mid, ox, riverA);
                    Vector3 b1 = Ring(i + 1, r + 1, mid, ox, riverA);
                    Vector3 b0 = Ring(i,     r + 1, mid, ox, riverA);
                    // t is measured at the band middle and runs downward: r = 0 gives 0.977 near
                    // the foot, and r = 21 gives 0.023 near the rim. OnRiver and the ribbons use
                    // the same convention.
                    float t = 1f - (r + 0.5f) / 22f;
                    Color col;
                    float core;
                    // The river test uses the segment's middle angle, so a whole quad is either
                    // cut or plain rock.
                    if (OnRiver((i + 0.5f) * Tau / 64f, t, out core, riverA))
                        col = Color.Lerp(Basalt, new Color(0.16f, 0.05f, 0.03f), 0.6f);
                    else
                    {
                        // The last factor runs from 0.85 at the foot to 1.15 at the rim, so the
                        // rock lightens upward.
                        col = Color.Lerp(Basalt, BasaltLight, Mathf.PerlinNoise(i * 0.18f + ox, r * 0.35f))
                              * (0.85f + 0.3f * (1f - t));
                    }
                    Cavern.Quad(v, c, a0, a1, b1, b0, col);
                }

            List<Vector3> rim = new List<Vector3>();
            // Band 22 is the rim. The 65 points let rim[i + 1] exist for the last segment.
            for (int i = 0; i <= 64; i++) rim.Add(Ring(i, 22, mid, ox, riverA));
            for (int i = 0; i < 64; i++)
            {
                Vector3 low = rim[i];
                Vector3 next = rim[i + 1];
                // The basin edge lies a quarter of the way from the rim point toward the axis at
                // the same height, then 6 m lower.
                Vector3 basin = Vector3.Lerp(low, mid + Vector3.up * low.y, 0.25f) + Vector3.down * 6f;
                Vector3 basinNext = Vector3.Lerp(next, mid + Vector3.up * next.y, 0.25f) + Vector3.down * 6f;
                // Inner crater wall from the rim down to the basin edge.
                Cavern.Quad(v, c, next, low, basin, basinNext, BasaltLight * 0.8f);
                Color chamber = Palette.Glowing(LavaHot);
                // A glowing triangle fan from the basin edge to an axis point at CraterTop - 6
                // forms the crater floor.
                v.Add(basinNext); v.Add(basin);
                v.Add(mid + Vector3.up * (CraterTop - 6f));
                c.Add(chamber); c.Add(chamber); c.Add(chamber);
            }

            GameObject part = new GameObject("Volcano Cone");
            part.layer = LayerIndex.world.intVal;
            part.transform.SetParent(parent, false);
            Palette.Emit(part.transform, "VolcanoCone", v, c, true, -1);

            // Lava rivers flow down from the crater along the cuts, built as ribbons laid on the cone.
            // The surface is rebuilt from the same rings the mesh uses, with the same river angles,
            // so a ribbon never floats off the cone.
            if (Palette.Sink == null)
            {
                // Holds Ring points for every segment and band. The extra column and row keep i0 +
                // 1 and r0 + 1 in range at the clamps.
                Vector3[,] grid = new Vector3[65, 23];

                // Maps an angle and a phase (0 at the foot, 1 at the rim) to a point on the flank.
                // It splits each grid cell along its a0–b1 diagonal and interpolates in the half
                // holding the point. For example, ang = Tau / 4 and ph = 0.5 give si = 16 and sr =
                // 11, which is exactly grid[16, 11].
                Vector3 Surface(float ang, float ph)
                {
                    float si = Mathf.Repeat(ang, Tau) / Tau * 64f;
                    int i0 = Mathf.Clamp(Mathf.FloorToInt(si), 0, 63);
                    float fa = si - i0;
                    float sr = Mathf.Clamp(ph, 0f, 0.9999f) * 22f;
                    int r0 = Mathf.Clamp(Mathf.FloorToInt(sr), 0, 21);
                    float fr = sr - r0;
                    Vector3 a0 = grid[i0, r0], a1 = grid[i0 + 1, r0], b1 = grid[i0 + 1, r0 + 1], b0 = grid[i0, r0 + 1];
                    return fa < fr ? a0 + fr * (b0 - a0) + fa * (b1 - b0) : a0 + fa * (a1 - a0) + fr * (b1 - a1);
                }

                for (int i = 0; i <= 64; i++)
                    for (int r = 0; r <= 22; r++)
                        grid[i, r] = Ring(i, r, mid, ox, riverA);

                for (int k = 0; k < riverA.Length; k++)
                {
                    List<Vector3> spine = new List<Vector3>();
                    List<float> widths = new List<float>();
                    List<Vector3> normals = new List<Vector3>();
                    int steps = 66;
                    for (int j = 0; j <= steps; j++)
                    {
                        // t spans 0.02 to 0.99 and phase = 1 - t, so each spine starts just under
                        // the rim and runs to near the foot. The angle formula matches OnRiver,
                        // which keeps the ribbon in the dark cut.
                        float t = 0.02f + 0.97f * j / steps;
                        float ang = riverA[k] + 0.32f * Mathf.Sin(t * 7f + k * 2.1f);
                        float halfAng = 0.06f + 0.05f * t;
                        float phase = 1f - t;
                        Vector3 p = Surface(ang, phase);
                        // Central differences across the angle and the phase give two surface
                        // tangents, and their cross product is the normal.
                        Vector3 n = Surface(ang + 0.01f, phase) - Surface(ang - 0.01f, phase);
                        Vector3 side = Surface(ang, phase + 0.01f) - Surface(ang, phase - 0.01f);
                        Vector3 nn = Vector3.Cross(side, n).normalized;
                        Vector3 radial = new Vector3(p.x - mid.x, 0f, p.z - mid.z);
                        // The normal is flipped if it points mostly inward and down, so the ribbon
                        // faces outward.
                        if (Vector3.Dot(nn, radial.normalized) + nn.y < 0f) nn = -nn;
                        float cd = radial.magnitude;
                        // Lifted 0.25 m off the flank to sit above the rock.
                        spine.Add(p + nn * 0.25f);
                        // halfAng * cd is the cut's half-width as arc length at that radius,
                        // trimmed to 90%. For example, t = 0.5 and cd = 40 give 0.085 * 40 * 0.9 ≈
                        // 3.06 m.
                        widths.Add(halfAng * cd * 0.9f);
                        normals.Add(nn);
                    }
                    LavaRiver.Build(part.transform, "Lava River " + k, spine, widths, normals, true);
                }
            }

            GameObject solid = new GameObject("volcano solid");
            solid.layer = LayerIndex.world.intVal;
            solid.transform.SetParent(part.transform, false);
            List<Vector3> cv = new List<Vector3>();
            List<Color> cc = new List<Color>();
            // The collider copies every cone and crater vertex, with the colours set to white.
            for (int i = 0; i < v.Count; i++) { cv.Add(v[i]); cc.Add(Color.white); }
            MeshCollider mc = solid.AddComponent<MeshCollider>();
            mc.sharedMesh = Palette.Build("dglVolcanoCol", cv, cc);

            // One light above the crater, plus five around the foot at radius 76 and height 12.
            Cavern.Light(part.transform, mid + Vector3.up * 94f, new Color(1f, 0.45f, 0.12f), 90f, 3f);
            for (int k = 0; k < 5; k++)
            {
                // 1.2566 is Tau / 5, which spaces the five lights 72° apart.
                float ang = k * 1.2566f;
                Cavern.Light(part.transform, mid + new Vector3(Mathf.Cos(ang) * 76f, 12f, Mathf.Sin(ang) * 76f),
                    new Color(1f, 0.4f, 0.1f), 30f, 1.6f);
            }
        }

        /// <summary>Points along the cooling lava streams.</summary>
        public static readonly List<Vector3> StreamPoints = new List<Vector3>();

        static Vector3 Ring(int i, int r, Vector3 mid, float ox, float[] riverA)
        {
            float ang = i * Tau / 64f;
            float t = r / 22f;
            // The exponent eases the radius so it shrinks fast near the foot and slowly near the
            // top. At t = 0.5, 1 - 0.5^1.6 ≈ 0.67, giving a radius of about 72 - 55 * 0.67 ≈ 35 m.
            float rad = Mathf.Lerp(BaseR, TopR, 1f - Mathf.Pow(1f - t, 1.6f));
            // Perlin noise widens or narrows each point by up to 12%.
            rad *= 1f + 0.12f * (Mathf.PerlinNoise(Mathf.Cos(ang) * 2f + ox, t * 3f) - 0.5f) * 2f;
            // Height rises from -8 at band 0, below ground, to 88 = CraterTop at band 22, with
            // ±1.5 m of noise.
            float y = -8f + 96f * t + 3f * (Mathf.PerlinNoise(Mathf.Cos(ang) * 1.7f + ox, Mathf.Sin(ang) * 1.7f + t * 5f) - 0.5f);
            return mid + new Vector3(Mathf.Cos(ang) * rad, y, Mathf.Sin(ang) * rad);
        }

        static bool OnRiver(float ang, float t, out float core, float[] riverA)
        {
            core = 0f;
            for (int k = 0; k < riverA.Length; k++)
            {
                float r = riverA[k] + 0.32f * Mathf.Sin(t * 7f + k * 2.1f);
                // DeltaAngle wraps across the 0/360 seam. The result is the absolute angular gap
                // to river k, in radians.
                float d = Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, r * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                // A cut is wider lower down (larger t). The first river within reach wins, and
                // core falls from 1 at its centre to 0 at its edge.
                float w = 0.06f + 0.05f * t;
                if (d < w) { core = 1f - d / w; return true; }
            }
            return false;
        }

        // ---------------------------------------------------------------- forge

        /// <summary>Forge-temple on the slope: podium, broken walls, a gate, braziers, an altar and ruined columns.</summary>
        static void Forge(Transform parent, Vector3 foot, Random rng)
        {
            // A random yaw turns the whole temple. P maps temple-local coordinates to world space
            // around foot.
            Quaternion rot = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            GameObject root = new GameObject("Forge Temple");
            root.transform.SetParent(parent, false);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            Vector3 P(float x, float y, float z) { return foot + rot * new Vector3(x, y, z); }
            Color dark = new Color(0.16f, 0.14f, 0.15f), mid = new Color(0.24f, 0.21f, 0.22f),
                  hot = new Color(0.28f, 0.28f, 0.3f);

            // podium
            Bx(v, c, root, P(0f, 0.2f, 0f), new Vector3(20f, 0.8f, 16f), mid, rot);
            // The long walls stand at z = ±7.6 and start at y 0.6, the podium's top. Skipping k =
            // 0 on the +z side leaves the gate gap. Heights shrink outward: k = 0 gives 3.5–6 m,
            // and k = ±4 gives 1.9–4.4 m.
            for (int side = -1; side <= 1; side += 2)
                for (int k = -4; k <= 4; k++)
                    if (k != 0 || side != 1)
                    {
                        float h = 6.0f - Mathf.Abs(k) * 0.4f - (float)rng.NextDouble() * 2.5f;
                        Bx(v, c, root, P(k * 2.1f, 0.6f + h / 2f, side * 7.6f), new Vector3(2.0f, h, 1.1f),
                            k % 2 == 0 ? dark : mid, rot);
                    }
            // Short end walls at x = ±9.6, with the same height rule and a centre gap on the +x
            // side.
            for (int k = -3; k <= 3; k++)
            {
                float h = 5.0f - (float)rng.NextDouble() * 2.5f;
                Bx(v, c, root, P(-9.6f, 0.6f + h / 2f, k * 2.1f), new Vector3(1.1f, h, 2f), dark, rot);
                if (k != 0) Bx(v, c, root, P(9.6f, 0.6f + h / 2f, k * 2.1f), new Vector3(1.1f, h, 2f), dark, rot);
            }
            // Gate posts and lintel stand just outside the +z wall gap, at z = 8.6.
            foreach (float x in new[] { -3f, 3f })
                Bx(v, c, root, P(x, 4.2f, 8.6f), new Vector3(1.4f, 7.6f, 1.4f), mid, rot);
            Bx(v, c, root, P(0f, 8.4f, 8.6f), new Vector3(8f, 1f, 1.6f), dark, rot);

            // hot braziers lighting the way up
            for (int k = -1; k <= 1; k++)
            {
                // One glowing box runs between x = -8 and x = 8 at each of z = -4.5, 0 and 4.5,
                // with a light above its middle.
                Vector3 left = P(-8f, 0.62f, k * 4.5f), right = P(8f, 0.62f, k * 4.5f);
                Cavern.Box(v, c, left, right, rot * Vector3.forward, 0.45f, 0.05f,
                    Palette.Glowing(new Color(1f, 0.5f, 0.12f)));
                Cavern.Light(root.transform, P(0f, 1.5f, k * 4.5f), new Color(1f, 0.45f, 0.12f), 10f, 1.8f);
            }

            // altar
            Bx(v, c, root, P(0f, 1.8f, -6.2f), new Vector3(4f, 2.4f, 2f), mid, rot);
            Cavern.Box(v, c, P(-1.2f, 3.05f, -6.2f), P(1.2f, 3.05f, -6.2f), rot * Vector3.forward, 0.7f, 0.1f,
                Palette.Glowing(new Color(1f, 0.62f, 0.2f)));
            Cavern.Light(root.transform, P(0f, 4f, -5f), new Color(1f, 0.5f, 0.15f), 18f, 3f);

            // ruined columns
            foreach (float x in new[] { -5f, 5f })
            {
                // Each ruined column is a 1 m stub topped by a wider slab.
                Bx(v, c, root, P(x, 1.1f, -1.5f), new Vector3(0.9f, 1f, 0.9f), dark, rot);
                Bx(v, c, root, P(x, 1.85f, -1.5f), new Vector3(1.8f, 0.5f, 0.8f), hot, rot);
            }

            Palette.Emit(root.transform, "ForgeTemple", v, c, true, -1);
            // Marks a spot on the podium floor just in front of its centre.
            Shrooms.HighSpots.Add(P(0f, 0.7f, 2.5f));
        }

        static void Bx(List<Vector3> v, List<Color> c, GameObject root, Vector3 center, Vector3 size,
            Color col, Quaternion rot, bool solid = true)
        {
            // Stores the half extents. P scales a ±1 corner by them and rotates it into world
            // space.
            Vector3[] h = { size * 0.5f };
            Vector3 P(float x, float y, float z) { return center + rot * new Vector3(x * h[0].x, y * h[0].y, z * h[0].z); }
            // Draws the top and four sides but no bottom. The shading is 1.1 on top, 0.85 on the z
            // faces and 0.7 on the x faces.
            Cavern.Quad(v, c, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), col * 1.1f);
            Cavern.Quad(v, c, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), col * 0.85f);
            Cavern.Quad(v, c, P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), col * 0.85f);
            Cavern.Quad(v, c, P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), col * 0.7f);
            Cavern.Quad(v, c, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), col * 0.7f);
            if (!solid) return;
            GameObject part = new GameObject("forge solid");
            part.layer = LayerIndex.world.intVal;
            part.transform.SetParent(root.transform, false);
            // Set in world space after parenting, so the collider matches the drawn box whatever
            // the parent's transform is.
            part.transform.position = center;
            part.transform.rotation = rot;
            BoxCollider b = part.AddComponent<BoxCollider>();
            b.size = size;
        }

        // ---------------------------------------------------------------- streams

        /// <summary>Cooling streams run outward from the cone foot over the ground until water, a climb,
        /// the spawn or the altar stops them.</summary>
        static int Streams(WorldData d, Transform parent, Vector3 mid, Random rng)
        {
            // Cleared first, so the list holds only this build's streams.
            StreamPoints.Clear();
            GameObject part = new GameObject("Lava Streams");
            part.transform.SetParent(parent, false);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            int placed = 0;
            for (int k = 0; k < 7; k++)
            {
                // Seven streams, each starting in its own seventh of the circle with up to 0.6 of
                // a sector of jitter.
                float baseAng = (k + (float)rng.NextDouble() * 0.6f) * Tau / 7f;
                List<Vector3> pts = new List<Vector3>();
                // Streams start at 68 m, inside the 72 m foot radius, so they emerge from under
                // the cone.
                float rad = 68f;
                float ph = (float)rng.NextDouble() * 6f;
                float prevY = float.MaxValue;
                // Each step moves 2.5 m outward and sways ±0.22 rad, so a stream can reach at most
                // 68 + 70 * 2.5 = 243 m.
                for (int i = 0; i < 70; i++)
                {
                    float ang = baseAng + 0.22f * Mathf.Sin(i * 0.35f + ph);
                    Vector3 p = mid + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                    if (p.x < 8f || p.z < 8f || p.x > 552f || p.z > 552f) break;
                    float gy = StageBuilder.GroundY(p.x, p.z, d);
                    // Below the water line, a stream that already has more than three points ends
                    // there. A shorter one skips the spot, which lets a stream begin across a dip.
                    if (gy < d.liquidLevel + 0.2f) { if (pts.Count > 3) break; rad += 2.5f; continue; }
                    // prevY tracks the lowest ground seen plus 0.6, so ground may rise at most 1.8
                    // m above that low point. For example, a low of 10 stops the stream at any
                    // point above 11.8.
                    if ((pts.Count > 0 && gy > prevY + 1.2f)
                        || Vector2.Distance(new Vector2(p.x, p.z), d.spawn) < 28f
                        || Vector2.Distance(new Vector2(p.x, p.z), d.altar) < 26f) break;
                    p.y = gy + 0.12f;
                    pts.Add(p);
                    prevY = Mathf.Min(prevY, gy + 0.6f);
                    rad += 2.5f;
                }
                // A stream needs at least eight points, about 17.5 m, to be kept.
                if (pts.Count >= 8)
                {
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        Vector3 a = pts[i], b = pts[i + 1];
                        // Horizontal sideways direction. Two dark 0.5 m borders sit just outside
                        // the lava half-width w.
                        Vector3 perp = Vector3.Cross(Vector3.up, (b - a).normalized);
                        float w = 1.25f + 0.25f * Mathf.Sin(i * 0.8f);
                        Cavern.Quad(v, c, a - perp * (w + 0.5f), a - perp * w, b - perp * w, b - perp * (w + 0.5f),
                            new Color(0.10f, 0.07f, 0.06f));
                        Cavern.Quad(v, c, a + perp * w, a + perp * (w + 0.5f), b + perp * (w + 0.5f), b + perp * w,
                            new Color(0.10f, 0.07f, 0.06f));
                        // Every point except the last is recorded, one per segment start.
                        StreamPoints.Add(a);
                        // Adds a light on segments 3, 9, 15 and so on.
                        if (i % 6 == 3)
                            Cavern.Light(part.transform, a + Vector3.up * 1.5f, new Color(1f, 0.45f, 0.12f), 12f, 1.6f);
                    }

                    if (Palette.Sink == null)
                    {
                        List<float> widths = new List<float>();
                        List<Vector3> normals = new List<Vector3>();
                        List<Vector3> spine = new List<Vector3>();
                        for (int i = 0; i < pts.Count; i++)
                        {
                            // Uses the same width formula as the borders, so the ribbon fills the
                            // gap between them.
                            widths.Add(1.25f + 0.25f * Mathf.Sin(i * 0.8f));
                            normals.Add(Vector3.up);
                            spine.Add(pts[i] + Vector3.up * 0.05f);
                        }
                        LavaRiver.Build(part.transform, "Lava Stream " + k, spine, widths, normals, true);
                    }

                    placed++;
                }
            }
            Palette.Emit(part.transform, "LavaStreams", v, c, false, -1);
            return placed;
        }

        // ---------------------------------------------------------------- columns

        /// <summary>Basalt column crossings: hexagonal columns stepping over shallow water from a shore,
        /// kept away from the cone and from each other.</summary>
        static int Columns(WorldData d, Transform parent, Random rng)
        {
            GameObject part = new GameObject("Basalt Columns");
            part.transform.SetParent(parent, false);
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            List<Vector3> ends = new List<Vector3>();
            float liquid = d.liquidLevel;
            Vector2 cone = new Vector2(280f, 280f);
            // Random sampling stops after 5000 tries or 14 accepted crossings, whichever comes
            // first.
            for (int tries = 0; tries < 5000 && ends.Count < 14; tries++)
            {
                float x = 20f + (float)rng.NextDouble() * 520f;
                float z = 20f + (float)rng.NextDouble() * 520f;
                if (Vector2.Distance(new Vector2(x, z), cone) < 78f) continue;
                float gy = d.HeightAt(x, z);
                // The start must be low shore, 0.3 to 3 m above the water.
                if (gy < liquid + 0.3f || gy > liquid + 3f) continue;
                Vector2 ax = Vector2.zero;
                bool found = false;
                for (int off = 0; off < 12 && !found; off++)
                {
                    float a = off * Mathf.PI / 6f;
                    Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    // Tests 12 directions 30° apart for one with water at least 0.5 m deep 3 m
                    // ahead and dry ground 3 m behind, which marks a shore facing the water.
                    if (d.HeightAt(x + dir.x * 3f, z + dir.y * 3f) < liquid - 0.5f && d.HeightAt(x - dir.x * 3f, z - dir.y * 3f) > liquid + 0.2f)
                    { ax = dir; found = true; }
                }
                if (!found) continue;
                float len = -1f;
                // Walks 5–21 m across the water to the first dry ground. A crossing under 6 m or
                // with no far shore is rejected.
                for (float l = 5f; l < 22f; l += 1f)
                    if (d.HeightAt(x + ax.x * l, z + ax.y * l) > liquid + 0.3f) { len = l; break; }
                if (len < 6f) continue;
                Vector3 top = new Vector3(x, gy, z);
                // The far end lies 1 m past the opposite shore.
                Vector2 end2 = new Vector2(x, z) + ax * (len + 1f);
                Vector3 bottom = new Vector3(end2.x, d.HeightAt(end2.x, end2.y), end2.y);
                bool tooClose = false;
                foreach (Vector3 e in ends)
                    if (Vector3.Distance(e, (top + bottom) * 0.5f) < 35f) tooClose = true;
                if (tooClose) continue;

                float dist = Vector2.Distance(new Vector2(top.x, top.z), new Vector2(bottom.x, bottom.z));
                // Columns go only at interior steps about 2.8 m apart. For example, len = 10 gives
                // dist = 11 and steps = 4, which makes three columns.
                int steps = Mathf.Max(2, Mathf.RoundToInt(dist / 2.8f));
                for (int s = 1; s < steps; s++)
                {
                    Vector3 pt = Vector3.Lerp(top, bottom, s / (float)steps)
                        + Vector3.Cross(Vector3.up, (bottom - top).normalized) * ((float)rng.NextDouble() - 0.5f);
                    // Tops stand 0.6 to 2 m above the water, and each column reaches down to 6 m
                    // below it.
                    float y = liquid + 0.6f + 1.4f * (float)rng.NextDouble();
                    Hex(v, c, part.transform, new Vector3(pt.x, y, pt.z), 1.15f + 0.3f * (float)rng.NextDouble(),
                        y - (liquid - 6f), (float)rng.NextDouble());
                    // A 40% chance adds a lower side column within 2 m. Its top is 0.2 to 0.8 m
                    // above the water, and it is 6.5 m tall.
                    if (rng.NextDouble() < 0.4)
                    {
                        Vector3 pt2 = pt + new Vector3((float)rng.NextDouble() * 4f - 2f, 0f, (float)rng.NextDouble() * 4f - 2f);
                        Hex(v, c, part.transform, new Vector3(pt2.x, liquid + 0.2f + 0.6f * (float)rng.NextDouble(), pt2.z),
                            0.9f, 6.5f, (float)rng.NextDouble());
                    }
                }
                ends.Add((top + bottom) * 0.5f);
            }
            Palette.Emit(part.transform, "BasaltColumns", v, c, true, -1);
            return ends.Count;
        }

        static void Hex(List<Vector3> v, List<Color> c, Transform parent, Vector3 top, float r, float height, float turn)
        {
            Vector3 Ring(Vector3 at, float a) { return at + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r); }
            Vector3 bottom = top + Vector3.down * height;
            for (int k = 0; k < 6; k++)
            {
                // Each of the six sides adds a wall quad and a cap triangle to the top centre.
                // Wall brightness peaks on faces near angle 0.6, and caps alternate in shade.
                float a0 = turn + k * Tau / 6f, a1 = turn + (k + 1) * Tau / 6f;
                float lite = 0.8f + 0.25f * Mathf.Cos(a0 - 0.6f);
                Cavern.Quad(v, c, Ring(bottom, a0), Ring(bottom, a1), Ring(top, a1), Ring(top, a0), Basalt * lite);
                v.Add(Ring(top, a1)); v.Add(Ring(top, a0)); v.Add(top);
                Color cap = BasaltLight * (0.95f + 0.1f * (k % 2));
                c.Add(cap); c.Add(cap); c.Add(cap);
            }
            Color glow = Palette.Glowing(Lava * 0.8f);
            for (int k = 0; k < 6; k++)
            {
                float a0 = turn + k * Tau / 6f, a1 = turn + (k + 1) * Tau / 6f;
                // The glow band sits 6.2 m above the column base. On main columns that is 0.2 m
                // above the water; on side columns it is 0.3 m under the top.
                Vector3 off = new Vector3(0f, top.y - height + 6.2f, 0f);
                Vector3 p0 = new Vector3(top.x + Mathf.Cos(a0) * (r + 0.05f), 0f, top.z + Mathf.Sin(a0) * (r + 0.05f)) + off;
                Vector3 p1 = new Vector3(top.x + Mathf.Cos(a1) * (r + 0.05f), 0f, top.z + Mathf.Sin(a1) * (r + 0.05f)) + off;
                Cavern.Quad(v, c, p0, p1, p1 + Vector3.up * 0.35f, p0 + Vector3.up * 0.35f, glow);
            }
            GameObject part = new GameObject("basalt column");
            part.layer = LayerIndex.world.intVal;
            part.transform.SetParent(parent, false);
            // The collider object is centred halfway down the column, so a Y-axis capsule of the
            // column's height covers it from top to base.
            part.transform.position = top + Vector3.down * height / 2f;
            CapsuleCollider cc = part.AddComponent<CapsuleCollider>();
            cc.direction = 1;
            cc.radius = r * 0.95f;
            cc.height = height;

            // A thin slab on top, so a body stepping onto the prism does not slide off its side.
            BoxCollider deck = part.AddComponent<BoxCollider>();
            deck.center = new Vector3(0f, height / 2f - 0.15f, 0f);
            deck.size = new Vector3(r * 1.5f, 0.3f, r * 1.5f);
        }
    }
}
