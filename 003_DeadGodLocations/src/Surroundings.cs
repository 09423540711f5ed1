/*
 * Builds distant scenery around a 560-by-560 playable square centred at (280, 280). Build lays
 * down rock rings, far boulders and optional mountains into one vertex list. It then adds a
 * noise-driven outer terrain mesh, with far trees and canyon rubble, and a flat far ground plane.
 * All geometry is flat-shaded: each triangle adds three vertices and three equal colours, and
 * Palette.Build turns each list into a mesh drawn with Palette.Material. CliffRocks is called
 * separately; it scans the level's height grid for drops and places collidable boulders at cliff
 * bases.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadGodLocations
{
    public static class Surroundings
    {
        /// <summary>
        /// When true, Build also adds a ring of 26 Mountain shapes. It is read only when a rock
        /// shape was found and there is no void below.
        /// </summary>
        public static bool KeepOldMountains;

        /// <summary>
        /// Fills one shared vertex/colour list in three passes (near ring, nine far rocks, optional
        /// mountains), so all of them end up in the single "Surroundings" mesh. The outer land and
        /// the far plane are built afterwards as separate objects.
        /// </summary>
        public static void Build(WorldData d, Transform parent)
        {
            // Takes the first name found in the shape table. If every lookup fails, TryGetValue
            // leaves rockFar null, every rock pass is skipped, and only the outer land and the far
            // plane are built.
            var shapes = Props.All;
            Props.Shape rockFar = null;
            foreach (var n in new[] { "outcrop:1", "outcrop", "boulder:1", "boulder" })
                if (shapes.TryGetValue(n, out rockFar)) break;
            var rng = new Rng(d.seed * 7919L + 13L);
            // Half of 560, i.e. (280, 280), the middle of the playable square.
            var center = new Vector2(560f, 560f) * 0.5f;
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            bool snow = d.biomeList == 2;
            var snowC = snow ? Look.Html("eef3f7") : d.groundColor;
            // Rocks are sunk relative to the liquid surface, or relative to -7 when there is no
            // liquid.
            float level = d.HasLiquid ? d.liquidLevel : -7f;
            // With a void below, the near ring, mountains, outer land and far plane are all
            // skipped. The far rocks then float at random heights with tapered bottoms.
            bool vf = d.voidBelow;
            var backdrop = Look.Html(Atmosphere.For(d.location).backdrop);
            if (rockFar != null && !vf)
            {
                // Walks once around the circle from a random start angle. Each step adds 0.25–0.6
                // rad before placing a rock, and the walk stops after a full turn plus 0.01 of
                // slack, which gives roughly 10 to 25 rocks.
                float s = rng.Next01() * Mathf.PI * 2, s0 = s;
                while (s < s0 + Mathf.PI * 2 + 0.01f)
                {
                    s += rng.Range(0.25f, 0.6f);
                    // 168–205 scaled by 1.4 puts rocks 235.2–287 units from the centre.
                    float rr = rng.Range(168f, 205f) * 1.4f;
                    var p = center + new Vector2(Mathf.Cos(s), Mathf.Sin(s)) * rr;
                    float hh = rng.Range(6f, 24f), ww = rng.Range(3f, 7f);
                    // The base sits 2 below the level so the rock foot is buried. About 45% of
                    // rocks get the snow colour on up-facing faces.
                    Rock(verts, cols, rockFar, rng, new Vector3(p.x, level - 2f, p.y),
                        new Vector3(ww, hh, ww * rng.Range(0.7f, 1.1f)),
                        d.rockColor, rng.Next01() < 0.45f ? snowC : (Color?)null, 0f);
                    // и меньший обломок рядом
                    if (rng.Next01() < 0.6f)
                    {
                        // The smaller piece lands 5–10 units from its parent in a random
                        // direction, at 30–55% of the parent's size and with no cap.
                        float a = rng.Next01() * Mathf.PI * 2;
                        var q = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rng.Range(5f, 10f);
                        Rock(verts, cols, rockFar, rng, new Vector3(q.x, level - 1.5f, q.y),
                            new Vector3(ww, hh, ww) * rng.Range(0.3f, 0.55f), d.rockColor, null, 0f);
                    }
                }
            }

            if (rockFar != null)
            {
                for (int m = 0; m < 9; m++)
                {
                    // Nine rocks spaced 40° apart, each jittered by up to ±0.3 of a slot (±12°).
                    // They sit 364–658 units out, since 260–470 is scaled by 1.4.
                    float a = Mathf.PI * 2f * (m + rng.Range(-0.3f, 0.3f)) / 9f;
                    float rr = rng.Range(260f, 470f) * 1.4f;
                    var p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
                    var size = new Vector3(rng.Range(25f, 60f), rng.Range(10f, 34f), rng.Range(20f, 50f));
                    // In void mode the base y is random in ±30 and sharpBottom = 1 tapers each
                    // rock into a spike. Otherwise the base is sunk to level - 4.
                    float by = vf ? rng.Range(-30f, 30f) : level - 4f;
                    Rock(verts, cols, rockFar, rng, new Vector3(p.x, by, p.y), size,
                        d.rockColor, snowC, vf ? 1f : 0f);
                }
            }

            if (rockFar != null && !vf && KeepOldMountains)
            {
                for (int r = 0; r < 26; r++)
                {
                    // 26 slots, 620–980 units out, 140–330 tall. A mountain gets a pale cap
                    // blended with the backdrop when it is taller than 220, or always in a snow
                    // biome.
                    float a = Mathf.PI * 2f * (r + rng.Range(-0.35f, 0.35f)) / 26f;
                    float ring = rng.Range(620f, 980f);
                    var p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ring;
                    float tall = rng.Range(140f, 330f);
                    bool hi = tall > 220f || snow;
                    Mountain(verts, cols, rockFar, rng, new Vector3(p.x, -10f, p.y), tall,
                        backdrop, hi ? Look.LerpTo(Look.Html("e8eef4"), backdrop, 0.25f) : (Color?)null);
                }
            }
            // All passes share one mesh with no collider and no shadow casting, so this scenery is
            // visual only.
            if (verts.Count > 0)
            {
                var mesh = Palette.Build("dglSurroundings", verts, cols);
                var go = new GameObject("Surroundings");
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = Palette.Material;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }

            if (!vf)
                OuterLand(d, parent, level, backdrop, snow);
            if (!vf)
            {
                // Unity's default plane is 10×10 units, so the scale of 400 below makes it 4000
                // units wide. Its collider is removed so the plane cannot be stood on.
                var plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
                UnityEngine.Object.Destroy(plane.GetComponent<Collider>());
                plane.name = "Far Ground";
                plane.transform.SetParent(parent, false);
                // Stays at least 7.6 below the liquid. For example, level -3 gives min(-10.6,
                // -7.6) = -10.6, and no liquid gives -7.6.
                plane.transform.position = new Vector3(center.x,
                    d.HasLiquid ? Mathf.Min(level - 7.6f, -7.6f) : -7.6f, center.y);
                plane.transform.localScale = new Vector3(400f, 1f, 400f);
                // A copy of the shared material is used so that clearing the texture and setting
                // farColor does not change Palette.Material for other meshes.
                var mm = new Material(Palette.Material) { name = "matDGLFar" };
                mm.SetTexture("_MainTex", null);
                mm.SetColor("_Color", d.farColor);
                plane.GetComponent<MeshRenderer>().sharedMaterial = mm;
            }
        }

        /// <summary>
        /// Builds a heightfield ring around the playable square, with amplitude, peak height, grid
        /// step and colours chosen by title, biome and liquid. The local functions H (height),
        /// Shade (per-face colour) and ryad (grid emitter) share the noise offsets and flags
        /// computed here. H is also passed to FarTrees and CanyonScatter so that trees and rubble
        /// sit on the same surface.
        /// </summary>
        static void OuterLand(WorldData d, Transform parent, float level, Color backdrop, bool snow)
        {
            float step = d.title == "Каньоны" ? 20f : 32;
            // Number of cells per side needed to span 5000 units. For example, 5000/32 = 156.25
            // rounds up to 157 cells, and the canyon step of 20 gives 250.
            int kirpich = Mathf.CeilToInt(5000f / step);
            // Noise offsets derived from runSeed move the Perlin sample window, so different runs
            // get different far terrain.
            float ox = (d.runSeed % 997) * 1.37f, oz = (d.runSeed % 991) * 2.11f;
            bool canyon = d.title == "Каньоны";
            bool lava = d.liquid == "lava";
            // The checks run in order, so snow wins over lava, lava over canyon, and so on. Canyon
            // terrain gets 0 because its own branch in H builds its shape.
            float amp = snow ? 130f : lava ? 70f : canyon ? 0f : d.title == "Болота" ? 35f : 75f;
            float baseY = d.HasLiquid ? level : -7.6f;
            float peaks = snow ? 420f : lava ? 260f : d.title == "Болота" ? 140f : d.title == "Лес" ? 240f : 300f;
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            Color ground = d.groundColor, rock = d.rockColor;
            Color snowC = Look.Html("eef3f7");
            Color edgeCol = ground;
            // Averages d.colors over a band four cells deep along all four edges of a 281×281
            // grid, taking every second cell along each edge. That is 141 × 4 × 4 = 2256 samples,
            // with corners counted more than once. Indexing is row-major with Item1 as the column,
            // so d.colors must hold at least 281 × 281 entries. Alpha is forced back to 1 after
            // averaging.
            if (d.colors != null)
            {
                Color eAc = Color.clear; int eN = 0;
                const int en = 281;
                for (int j = 0; j < en; j += 2)
                    for (int i = 0; i < 4; i++)
                        foreach (var e in new[] { (j, i), (j, en - 1 - i), (i, j), (en - 1 - i, j) })
                        { eAc += d.colors[e.Item2 * en + e.Item1]; eN++; }
                if (eN > 0) { edgeCol = eAc / eN; edgeCol.a = 1f; }
            }
            // Used only off canyon and lava terrain: snow starts 12 above the base in snow biomes
            // and 170 above it elsewhere.
            float snowLine = snow ? baseY + 12 : baseY + 170;

            // Four octaves with frequency ×2.1 and weight ×0.48 per octave. The weights 0.55,
            // 0.264, 0.127 and 0.061 sum to about 1, so the result stays roughly in 0..1.
            float TerrainNoise(float x, float z)
            {
                float sum = 0f, freq = 0.0035f, weight = 0.55f;
                for (int o = 0; o < 4; o++)
                {
                    sum += weight * Mathf.PerlinNoise(x * freq + ox, z * freq + oz);
                    freq *= 2.1f;
                    weight *= 0.48f;
                }
                return sum;
            }

            // d1 is the Chebyshev distance outside the square [0, 560]²: it is negative inside and
            // 0 on the edge. back ramps smoothly from 0 at d1 = 70 to 1 at d1 = 720.
            float H(float x, float z)
            {
                const float C = 280f;
                float d1 = Mathf.Max(Mathf.Abs(x - C), Mathf.Abs(z - C)) - C;
                float back = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d1 - 70f) / 650f));
                float n = TerrainNoise(x, z);
                if (canyon)
                {
                    // t is d1 warped by two noise layers of ±100 and ±30, so the canyon feature
                    // bands follow a wavy line instead of a square.
                    float t = d1
                        + (Mathf.PerlinNoise(x * 0.0045f + ox, z * 0.0045f + oz) - 0.5f) * 200f
                        + (Mathf.PerlinNoise(x * 0.017f + oz, z * 0.017f + ox) - 0.5f) * 60f;
                    // Samples the level's own height at the nearest edge point and averages five
                    // samples 12 units apart along that edge. The offset is applied only on an
                    // axis where the point already lies inside the square. The outer land
                    // therefore starts from a smoothed copy of the level's border height.
                    var cl = new Vector2(Mathf.Clamp(x, 0f, 559.99f), Mathf.Clamp(z, 0f, 559.99f));
                    float crk = 0f; int crn = 0;
                    for (int j = -2; j <= 2; j++)
                    {
                        var c1 = new Vector2(
                            Mathf.Clamp(cl.x + (Mathf.Abs(x - cl.x) < 0.01f ? j * 12f : 0f), 0f, 559.99f),
                            Mathf.Clamp(cl.y + (Mathf.Abs(z - cl.y) < 0.01f ? j * 12f : 0f), 0f, 559.99f));
                        crk += d.HeightAt(c1.x, c1.y);
                        crn++;
                    }
                    crk /= crn;
                    // Blends from the edge height to baseY + n·8 as d1 goes from 0 to 220. It adds
                    // ±1.5 of jitter that fades in over the first 40 units, so the seam matches
                    // the level exactly.
                    float vh = Mathf.Lerp(crk, baseY + n * 8f,
                        Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d1 / 220f))) + (Mathf.PerlinNoise(x * 0.02f + ox, z * 0.02f + oz) - 0.5f) * 3f * Mathf.Clamp01(d1 / 40f);
                    float cal = Mathf.PerlinNoise(x * 0.0042f + ox, z * 0.0042f + oz);
                    float flw = Mathf.PerlinNoise(x * 0.0021f + oz * 0.5f, z * 0.0021f + ox * 0.5f);
                    // The narrow ramps (0.035, 0.03 and 0.03 wide) turn smooth noise into
                    // near-binary masks that give flat-topped mesas. For example, cal = 0.58 gives
                    // haz = 0.02 / 0.035 ≈ 0.57.
                    float haz = Mathf.Clamp01((cal - 0.56f) / 0.035f);
                    float plt = Mathf.Clamp01((flw - 0.5f) / 0.03f);
                    float cone = Mathf.Clamp01((cal - 0.66f) / 0.03f);
                    // near raises mesas for t between 70 and 230. bck raises tall plateaus from t
                    // = 480 to 1080, where the plt mask allows them.
                    float near = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 70f) / 160f));
                    float bck = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 480f) / 600f));
                    return vh + near * (haz * (55f + 35f * n) + cone * 40f) + bck * plt * (190f + 160f * TerrainNoise(x * 0.5f, z * 0.5f));
                }
                // Close in, height follows a low shelf of ±12; further out, it follows reach = 6 +
                // n·amp. For example, n = 0.5 and amp = 75 give shelf -1.1 and reach 43.5.
                float shelf = (n - 0.55f) * 22f;
                float reach = 6f + n * amp;
                // From d1 = 420 to 1320, ridged noise (1 - |2p - 1|, which peaks where p = 0.5)
                // raised to the power 2.2 adds up to `peaks` of height.
                float outer = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d1 - 420f) / 900f));
                float rr1 = 1f - Mathf.Abs(2f * Mathf.PerlinNoise(x * 0.0019f + ox * 0.7f, z * 0.0019f + oz * 0.7f) - 1f);
                float rr2 = 1f - Mathf.Abs(2f * Mathf.PerlinNoise(x * 0.0047f + oz, z * 0.0047f + ox) - 1f);
                float ridge = Mathf.Pow(rr1 * 0.75f + rr2 * 0.25f, 2.2f);
                return baseY - 6f + Mathf.Lerp(shelf, reach, back) + outer * ridge * peaks;
            }

            // Colours one triangle from its normal, its mean height and its first vertex's
            // position. Faces with steep > 0.45 (more than about 57° from flat) use the rock
            // colour.
            Color Shade(Vector3 a, Vector3 b, Vector3 c)
            {
                var nml = Vector3.Cross(b - a, c - a).normalized;
                float cy = (a.y + b.y + c.y) / 3f;
                float steep = 1f - Mathf.Abs(nml.y);
                Color col = steep > 0.45f ? rock : ground;
                if (canyon)
                {
                    if (steep > 0.3f)
                    {
                        // Canyon walls get 14-unit horizontal strata cycling through three tints.
                        // For example, a centroid 30 above baseY is in band 2, so k = 0.65.
                        int band = Mathf.FloorToInt((cy - baseY) / 14f);
                        float k = band % 3 == 0 ? 0f : band % 3 == 1 ? 0.35f : 0.65f;
                        col = Color.Lerp(rock, Color.Lerp(ground, rock * 0.75f, 0.5f), k);
                    }
                    else
                    {
                        // Flat canyon floor shifts from the play area's border colour to the
                        // ground colour over 420 units outward, with the boundary wobbled by ±80.
                        float de = Mathf.Max(Mathf.Abs(a.x - 280f), Mathf.Abs(a.z - 280f)) - 280f;
                        float wob = (Mathf.PerlinNoise(a.x * 0.006f + 1.7f, a.z * 0.006f + 4.2f) - 0.5f) * 160f;
                        col = Color.Lerp(edgeCol, ground, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((de + wob) / 420f)));
                    }
                }
                if (cy > snowLine && steep < 0.6f && !canyon && !lava) col = snowC;
                if (lava) col = Color.Lerp(rock, ground, 0.3f);
                float dist = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(280f, 280f));
                // Fades up to 50% toward the backdrop between 600 and 2800 units from the centre.
                // A final noise factor of 0.93–1.03 breaks up flat areas.
                col = Color.Lerp(col, backdrop, Mathf.Clamp01((dist - 600f) / 2200f) * 0.5f);
                float shade = 0.93f + 0.1f * Mathf.PerlinNoise(a.x * 0.011f + 3.1f, a.z * 0.011f + 7.7f);
                return col * shade;
            }

            // Emits a count×count grid of cells starting at (x0s, x0s), two triangles per cell. It
            // skips cells over the playable square: those within 30 units of it, or within cellG/2
            // - 1 for canyons. In the coarse canyon pass it also skips cells within 300, because
            // the 10-unit ring pass covers that band.
            void ryad(float x0s, float cellG, int count, bool ring)
            {
                for (int row = 0; row < count; row++)
                    for (int cell = 0; cell < count; cell++)
                    {
                        float x0 = x0s + cell * cellG, z0 = x0s + row * cellG;
                        float x1 = x0 + cellG, z1 = z0 + cellG;
                        float mx = x0 + cellG / 2f, mz = z0 + cellG / 2f;
                        float de = Mathf.Max(Mathf.Abs(mx - 280f), Mathf.Abs(mz - 280f)) - 280f;
                        if (de < (canyon ? cellG * 0.5f - 1f : 30f)) continue;
                        if (canyon && !ring && de < 300f) continue;
                        var p00 = new Vector3(x0, H(x0, z0), z0);
                        var p10 = new Vector3(x1, H(x1, z0), z0);
                        var p01 = new Vector3(x0, H(x0, z1), z1);
                        var p11 = new Vector3(x1, H(x1, z1), z1);
                        // Cells whose four corners all lie more than 0.5 below the liquid surface
                        // are dropped, since the liquid hides them.
                        if (d.HasLiquid && Mathf.Max(Mathf.Max(p00.y, p10.y), Mathf.Max(p01.y, p11.y)) < level - 0.5f) continue;
                        var ca = Shade(p00, p01, p11);
                        verts.Add(p00); verts.Add(p01); verts.Add(p11);
                        cols.Add(ca); cols.Add(ca); cols.Add(ca);
                        var cb = Shade(p00, p11, p10);
                        verts.Add(p00); verts.Add(p11); verts.Add(p10);
                        cols.Add(cb); cols.Add(cb); cols.Add(cb);
                    }
            }

            // The coarse grid spans -2300 to about 2700 on both axes. The canyon ring covers -300
            // to 860, which is 300 beyond each side of the square and matches the skip in ryad.
            ryad(-2300f, step, kirpich, false);
            if (canyon)
                ryad(-300f, 10f, 116, true);

            FarTrees(d, verts, cols, H, level, backdrop, -2300f, 2700f);
            if (canyon)
                CanyonScatter(d, verts, cols, H);
            if (verts.Count == 0) return;
            var mesh = Palette.Build("dglOuterLand", verts, cols);
            var go = new GameObject("Outer Land");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Palette.Material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            Plugin.Log.LogInfo($"[DGL] земля вдали: треугольников {verts.Count / 3}");
        }

        /// <summary>
        /// Scatters up to 420 rocks in a band 260 units wide around the square, giving up after
        /// 2600 attempts. It returns without adding anything if no rock shape is found.
        /// </summary>
        static void CanyonScatter(WorldData d, List<Vector3> verts, List<Color> cols,
            Func<float, float, float> H)
        {
            Props.Shape sh = null;
            foreach (var name in new[] { "outcrop:1", "outcrop", "boulder:1", "boulder" })
                if (Props.All.TryGetValue(name, out sh)) break;
            if (sh == null) return;
            var rng = new Rng(d.seed * 4231L + 77L);
            const float carD = 260f;
            float v = 560f, c = v / 2; int n = 0;
            for (int t = 0; t < 2600 && n < 420; t++)
            {
                float x = rng.Range(-carD, v + carD), z = rng.Range(-carD, v + carD);
                float de = Mathf.Max(Mathf.Abs(x - c), Mathf.Abs(z - c)) - c;
                if (de < 3f) continue;
                // The acceptance chance falls from 1 at the edge to 0.15 at 260 units out, so
                // rubble thins with distance.
                if (rng.Next01() > Mathf.Lerp(1f, 0.15f, de / carD)) continue;
                float y = H(x, z);
                // 22% of rocks are large (8–22 wide, 6–26 tall); the rest are 1.5–5 wide. Each is
                // sunk by 15% of its height.
                var big = rng.Next01() < 0.22f;
                var scl = big ? new Vector3(rng.Range(8f, 22f), rng.Range(6f, 26f), rng.Range(8f, 20f))
                              : new Vector3(rng.Range(1.5f, 5f), rng.Range(1f, 4.5f), rng.Range(1.5f, 5f));
                var col = Color.Lerp(d.rockColor, d.groundColor, rng.Range(0f, 0.35f)) * rng.Range(0.85f, 1.08f);
                col.a = 1f;
                Rock(verts, cols, sh, rng, new Vector3(x, y - scl.y * 0.15f, z), scl, col, null, 0f);
                n++;
            }
        }

        /// <summary>
        /// Plants low-poly trees between 50 and 1100 units outside the square for the three titles
        /// that have a kind. Placement stops at the target count or after count×14 attempts. A
        /// Perlin mask clusters trees into groves, and spots that are too low or too sloped are
        /// rejected. Every tree is built from Tri calls that orient each face away from the current
        /// `subject` point.
        /// </summary>
        static void FarTrees(WorldData d, List<Vector3> verts, List<Color> cols,
            System.Func<float, float, float> H, float level, Color backdrop, float from, float to)
        {
            int kind = d.title == "Лес" ? 0 : d.title == "Болота" ? 1 : d.title == "Луга" ? 2 : -1;
            if (kind < 0) return;
            int count = kind == 0 ? 2600 : kind == 1 ? 1700 : 1000;
            float thresh = kind == 0 ? 0.36f : kind == 1 ? 0.41f : 0.5f;
            Color leaf = kind == 0 ? new Color(0.13f, 0.27f, 0.17f) : kind == 1 ? new Color(0.2f, 0.27f, 0.15f) : new Color(0.24f, 0.42f, 0.18f);
            Color wood = new Color(0.22f, 0.17f, 0.13f);
            var rng = new System.Random(d.runSeed * 31 + 7);
            const float c = 280f;
            int placed = 0;
            Vector3 subject = Vector3.zero;

            float R() => (float)rng.NextDouble();
            // Flips the winding whenever the normal points toward `subject`, so faces always point
            // outward from the part being built. `subject` must be set before each part's Tri
            // calls. Brightness is 0.75–1.1 by how much the face points up, and the colour fades
            // to the backdrop between 500 and 2500 units.
            void Tri(Vector3 a, Vector3 b, Vector3 e, Color col, float dist)
            {
                var nf = Vector3.Cross(b - a, e - a).normalized;
                if (Vector3.Dot(nf, (a + b + e) / 3f - subject) < 0f)
                { var tmp = b; b = e; e = tmp; nf = -nf; }
                float gf = 0.75f + 0.35f * Mathf.Clamp01(nf.y * 0.5f + 0.5f);
                Color ca = Color.Lerp(col * gf, backdrop, Mathf.Clamp01((dist - 500f) / 2000f) * 0.5f);
                ca.a = 1f;
                verts.Add(a); verts.Add(b); verts.Add(e);
                cols.Add(ca); cols.Add(ca); cols.Add(ca);
            }

            for (int g = 0; g < count * 14 && placed < count; g++)
            {
                float x = from + R() * (to - from), z = from + R() * (to - from);
                float dist = Vector2.Distance(new Vector2(x, z), new Vector2(c, c));
                float de = Mathf.Max(Mathf.Abs(x - c), Mathf.Abs(z - c)) - c;
                if (de < 50f || de > 1100f) continue;
                if (Mathf.PerlinNoise(x * 0.006f + 3.1f, z * 0.006f + 7.7f) < thresh) continue;
                float y = H(x, z);
                if (d.HasLiquid && y < level + 0.6f) continue;
                // Rejects slopes where the height changes more than 6 over 10 units along either
                // axis.
                if (Mathf.Abs(H(x + 10, z) - y) > 6f || Mathf.Abs(H(x, z + 10) - y) > 6f) continue;
                // Base height is 7–14, scaled up with distance so far trees stay visible. For
                // example, de = 450 gives ×1.5.
                float h = (7f + R() * 7f) * (1f + de / 900f);
                float rot = R() * Mathf.PI * 2;
                bool fir = kind == 0, bush = kind == 1;
                // Trunk top height per kind. Every trunk is an open three-sided prism of radius
                // 0.06h from 1 below the ground to yb.
                float yb = fir ? h * 0.3f : bush ? h * 0.55f : h * 0.16f;
                float rad = h * 0.06f;
                System.Func<float, float, float, Vector3> P = (ang, r, dy) =>
                    new Vector3(x + Mathf.Cos(ang + rot) * r, y + dy, z + Mathf.Sin(ang + rot) * r);
                for (int t = 0; t < 3; t++)
                {
                    float a1 = Mathf.PI * 2 * t / 3, a2 = Mathf.PI * 2 * (t + 1) / 3;
                    subject = new Vector3(x, y + yb * 0.5f, z);
                    Tri(P(a1, rad, -1f), P(a1, rad, yb), P(a2, rad, yb), wood, dist);
                    Tri(P(a1, rad, -1f), P(a2, rad, yb), P(a2, rad, -1f), wood, dist);
                }
                if (fir)
                {
                    for (int t = 0; t < 2; t++)
                    {
                        // Two stacked open cones with five sides. The lower one spans 0.21h–0.96h
                        // with radius 0.38h; the upper spans 0.66h–1.31h with radius 0.27h.
                        float y0 = yb * 0.7f + t * h * 0.45f, rr = h * (t == 0 ? 0.38f : 0.27f), top = y0 + h * (t == 0 ? 0.75f : 0.65f);
                        subject = new Vector3(x, y + y0 + 0.01f, z);
                        for (int s = 0; s < 5; s++)
                        {
                            float a1 = Mathf.PI * 2 * s / 5, a2 = Mathf.PI * 2 * (s + 1) / 5;
                            Tri(P(a1, rr, y0), P(0, 0, top), P(a2, rr, y0), leaf, dist);
                        }
                    }
                }
                else if (kind == 2)
                {
                    // The tier tuples are (de = height offset, hh = radius) on a six-sided lathe
                    // with pointed ends. Triangles whose tier radius is zero are skipped, which
                    // avoids degenerate faces. The lower two bands are darkened by 0.82.
                    float w = h * 0.44f, yc = yb + h * 0.38f;
                    (float de, float hh)[] tier = { (yc - h * 0.36f, 0f), (yc - h * 0.2f, w * 0.8f),
                        (yc, w), (yc + h * 0.22f, w * 0.82f), (yc + h * 0.42f, 0f) };
                    var leafB = Color.Lerp(leaf, leaf * 1.15f, R());
                    subject = new Vector3(x, y + yc, z);
                    for (int l = 0; l < tier.Length - 1; l++)
                        for (int s = 0; s < 6; s++)
                        {
                            float a1 = Mathf.PI * 2 * s / 6, a2 = Mathf.PI * 2 * (s + 1) / 6;
                            var p00 = P(a1, tier[l].hh, tier[l].de); var p01 = P(a2, tier[l].hh, tier[l].de);
                            var p10 = P(a1, tier[l + 1].hh, tier[l + 1].de); var p11 = P(a2, tier[l + 1].hh, tier[l + 1].de);
                            var col = l < 2 ? leafB * 0.82f : leafB;
                            if (tier[l].hh > 0f) Tri(p00, p01, p11, col, dist);
                            if (tier[l + 1].hh > 0f) Tri(p00, p11, p10, col, dist);
                        }
                }
                else
                {
                    // Builds a six-sided double cone: radius dt at height dy, apex `up` above and
                    // `dn` below. The lower faces are darkened by 0.8.
                    float dt = bush ? h * 0.62f : h * 0.42f;
                    float dy = yb + (bush ? h * 0.12f : h * 0.3f);
                    float up = bush ? h * 0.22f : h * 0.38f;
                    float dn = bush ? h * 0.1f : h * 0.25f;
                    var leafT = Color.Lerp(leaf, leaf * 1.15f, R());
                    subject = new Vector3(x, y + dy, z);
                    for (int s = 0; s < 6; s++)
                    {
                        float a1 = Mathf.PI * 2 * s / 6, a2 = Mathf.PI * 2 * (s + 1) / 6;
                        Tri(P(a1, dt, dy), P(0, 0, dy + up), P(a2, dt, dy), leafT, dist);
                        Tri(P(a1, dt, dy), P(a2, dt, dy), P(0, 0, dy - dn), leafT * 0.8f, dist);
                    }
                }
                placed++;
            }
            Plugin.Log.LogInfo($"[DGL] деревья вдали: {placed}");
        }

        // валуны у самого основания обрывов
        public static int CliffRocks(WorldData d, Transform parent)
        {
            // Checks each interior cell of the 281×281 height grid (2 units apart, so 560 units)
            // against its four neighbours. For each qualifying drop it may place one boulder at
            // the foot, and it returns the number placed. The mesh gets a MeshCollider on the
            // world layer, so these rocks are solid.
            var shapes = Props.All;
            var rockS = new List<Props.Shape>();
            foreach (var n in new[] { "boulder", "boulder:1", "boulder:2", "outcrop" })
                if (shapes.TryGetValue(n, out var s)) rockS.Add(s);
            if (rockS.Count == 0) return 0;

            const int sz = 281;
            const float g = 2f;
            var rng = new GRng(d.runSeed * 3301L + 5L);
            // Cap colour: white for biome 2, the ground colour for biomes 0, 1 and 5, and no cap
            // otherwise.
            Color? snow = d.biomeList == 2 ? Look.Html("eef3f7")
                : d.biomeList == 0
                || d.biomeList == 1
                || d.biomeList == 5 ? (Color?)d.groundColor : null;
            // Waterfall tops, tunnel endpoints and floor spots keep a 9-unit clearance from
            // boulders.
            var blocked = new List<Vector2>();
            foreach (var f in d.falls) blocked.Add(new Vector2(f.top.x, f.top.z));
            foreach (var t in d.tunnels) { blocked.Add(t.line[0]); blocked.Add(t.line[1]); }
            foreach (var b in d.floorSpots) blocked.Add(new Vector2(b.x, b.z));

            var v = new List<Vector3>();
            var c = new List<Color>();
            var dirs = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0),
                new Vector2Int(0, 1), new Vector2Int(0, -1) };
            int count = 0;
            for (int z = 1; z < sz - 1; z++)
                for (int x2 = 1; x2 < sz - 1; x2++)
                {
                    int i = z * sz + x2;
                    float h0 = d.heights[i];
                    for (int d2 = 0; d2 < 4; d2++)
                    {
                        var dd = dirs[d2];
                        int j = (z + dd.y) * sz + (x2 + dd.x);
                        float h1 = d.heights[j];
                        // Needs a drop of at least 3. When the lower cell is under liquid, the
                        // drop is measured to one unit below the surface instead. For example, h0
                        // = 5, h1 = -4 and liquid 0 give 5 - (-1) = 6, so the drop still
                        // qualifies.
                        if (h0 - h1 < 3f) continue;
                        if (d.HasLiquid)
                        {
                            float wl = d.liquidLevel - 1f;
                            if (h1 < wl) { var dh = h0 - wl; h1 = wl; if (dh < 3f) continue; }
                        }
                        var pos2 = new Vector2(x2 * g, z * g);
                        var step = new Vector2(dd.x, dd.y);
                        var basePos = pos2 + step * g * 0.5f;
                        // Skips edges touching a deck cell (value 1) and edges within 26 of the
                        // altar.
                        if (d.deck[i] == 1 || d.deck[j] == 1) continue;
                        if (Vector2.Distance(basePos, d.altar) < 26f) continue;

                        bool kept = false;
                        foreach (var b in blocked)
                            if (Vector2.Distance(basePos, b) < 9f) { kept = true; break; }
                        if (kept) continue;

                        var side = new Vector2(-step.y, step.x);
                        // The hash of cell and direction picks only edges whose value is a
                        // multiple of 4, so which edges get rocks does not depend on the random
                        // draws.
                        if (Cliffs.Hash(x2, z, d2 + 7) % 4 != 0) continue;
                        var size = new Vector3(rng.Range(1f, 2.6f), rng.Range(0.7f, 1.8f), rng.Range(1f, 2.2f));
                        // The boulder sits 3–5.5 units out on the low side and ±1.5 sideways. Its
                        // tilt is ±0.3 rad (about 17°) on two axes, and it is sunk by 10% of its
                        // height.
                        var xz = basePos + step * rng.Range(3f, 5.5f) + side * rng.Range(-1.5f, 1.5f);
                        var rot = Quaternion.Euler(rng.Range(-0.3f, 0.3f) * Mathf.Rad2Deg,
                            rng.Next01() * 360f, rng.Range(-0.3f, 0.3f) * Mathf.Rad2Deg);
                        float bh = d.HeightAt(xz.x, xz.y);
                        if (d.HasLiquid && bh < d.liquidLevel - 0.5f) continue;
                        var sh = rockS[(int)(rng.Next() % rockS.Count)];
                        RockAt(v, c, sh, new Vector3(xz.x, bh - size.y * 0.1f, xz.y), rot, size, d.rockColor, snow);
                        count++;
                    }
                }
            if (v.Count == 0) return 0;
            var mesh = Palette.Build("dglCliffRocks", v, c);
            var go = new GameObject("Cliff Rocks") { layer = RoR2.LayerIndex.world.intVal };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Palette.Material;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;

            return count;
        }

        /// <summary>
        /// Maps each shape vertex into [-1, 1] using the shape's bounds, then scales by half of
        /// `size`, so `size` is the rock's full extent. The 0.01 floor keeps flat shapes from
        /// dividing by zero. Vertex order is passed as 0, 2, 1.
        /// </summary>
        static void RockAt(List<Vector3> v, List<Color> c, Props.Shape sh, Vector3 at,
            Quaternion rot, Vector3 size, Color rock, Color? cap)
        {
            var b = sh.bounds;
            var dark = Look.Darkened(rock, 0.25f);
            var light = Look.Lightened(rock, 0.18f);
            for (int i = 0; i + 2 < sh.index.Length; i += 3)
            {
                var p = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    var lp = sh.verts[sh.index[i + k]] - b.center;
                    lp = new Vector3(lp.x / Mathf.Max(b.extents.x, 0.01f), lp.y / Mathf.Max(b.extents.y, 0.01f),
                        lp.z / Mathf.Max(b.extents.z, 0.01f));
                    p[k] = at + rot * Vector3.Scale(lp, size * 0.5f);
                }
                Face(v, c, p[0], p[2], p[1], dark, light, cap, 0.72f);
            }
        }

        /// <summary>
        /// Unlike RockAt, this scales the normalised vertex by the full `size`, so each rock spans
        /// 2×size. It is lifted 0.55·size.y, which places its bottom 0.45·size.y below `at` and its
        /// top 1.55·size.y above.
        /// </summary>
        static void Rock(List<Vector3> v, List<Color> c, Props.Shape sh, Rng rng, Vector3 at,
            Vector3 size, Color rock, Color? cap, float sharpBottom)
        {
            var b = sh.bounds;
            var rot = Quaternion.Euler(0, rng.Next01() * 360f, 0);
            var dark = Look.Darkened(rock, 0.3f);
            var light = Look.Lightened(rock, 0.15f);
            for (int i = 0; i + 2 < sh.index.Length; i += 3)
            {
                var p = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    var lp = sh.verts[sh.index[i + k]] - b.center;
                    lp = new Vector3(lp.x / Mathf.Max(b.extents.x, 0.01f), lp.y / Mathf.Max(b.extents.y, 0.01f),
                        lp.z / Mathf.Max(b.extents.z, 0.01f));
                    if (sharpBottom > 0f)
                    {
                        // Only the sign of sharpBottom matters here. Below the middle, `bot`
                        // reaches 1 at lp.y = -0.55; at lp.y = -1, the point drops to -2.6 and its
                        // width shrinks to 30%.
                        float bot = Mathf.Clamp01(-lp.y / 0.55f);
                        lp = new Vector3(lp.x * (1f - bot * 0.7f), lp.y - bot * 1.6f, lp.z * (1f - bot * 0.7f));
                    }
                    p[k] = at + new Vector3(0, size.y * 0.55f, 0) + rot * Vector3.Scale(lp, size);
                }
                Face(v, c, p[0], p[2], p[1], dark, light, cap, 0.55f);
            }
        }

        static void Mountain(List<Vector3> v, List<Color> c, Props.Shape sh, Rng rng,
            Vector3 at, float tall, Color backdrop, Color? snow)
        {
            var b = sh.bounds;
            var rot = Quaternion.Euler(0, rng.Next01() * 360f, 0);
            // Width and depth are 0.9–1.4 × tall and the vertical half-extent is 0.65 × tall.
            // Lifting by 0.35 × tall puts the base 0.3 × tall below `at`.
            var sz = new Vector3(tall * rng.Range(0.9f, 1.4f), tall * 0.65f,
                tall * rng.Range(0.9f, 1.4f));
            var dark = Look.Darkened(backdrop, 0.2f);
            var light = Look.Lightened(backdrop, 0.12f);
            for (int i = 0; i + 2 < sh.index.Length; i += 3)
            {
                var p = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    var lp = sh.verts[sh.index[i + k]] - b.center;
                    lp = new Vector3(lp.x / Mathf.Max(b.extents.x, 0.01f), lp.y / Mathf.Max(b.extents.y, 0.01f),
                        lp.z / Mathf.Max(b.extents.z, 0.01f));
                    // Above lp.y = -0.55 the shape narrows toward 18% width at the top and shifts
                    // by (0.25, -0.15), giving a leaning peak.
                    float f = Mathf.Clamp01((lp.y + 0.55f) / 1.55f);
                    lp = new Vector3(lp.x * (1f - f * 0.82f) + 0.25f * f, lp.y, lp.z * (1f - f * 0.82f) - 0.15f * f);
                    p[k] = at + new Vector3(0, tall * 0.35f, 0) + rot * Vector3.Scale(lp, sz);
                }
                Face(v, c, p[0], p[2], p[1], dark, light, snow, 0.78f);
            }
        }

        /// <summary>
        /// Colours one face by mapping normal.y from [-1, 1] to a dark-to-light blend. The cap
        /// colour replaces it when normal.y exceeds capFrom: 0.55, 0.72 and 0.78 cover faces within
        /// about 57°, 44° and 39° of straight up.
        /// </summary>
        static void Face(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 e,
            Color dark, Color light, Color? cap, float capFrom)
        {
            var nml = Vector3.Cross(b - a, e - a).normalized;
            var cc = Color.Lerp(dark, light, Mathf.Clamp01(nml.y * 0.5f + 0.5f));
            if (cap.HasValue && nml.y > capFrom) cc = cap.Value;
            v.Add(a); v.Add(b); v.Add(e);
            c.Add(cc); c.Add(cc); c.Add(cc);
        }
    }
}
