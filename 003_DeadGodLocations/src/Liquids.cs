/*
 * Builds the liquid surfaces: a procedurally painted lava material with a matching emission
 * texture, a dim emissive palette material, and a cloud sea made of one huge flat disc plus
 * several hundred squashed sphere puffs baked into a single mesh. Lava and UnlitPalette build
 * their material once, keep it in a static field and hand back that same instance afterwards;
 * Clouds creates new objects on every call, taking the disc from Disc and the puff geometry from
 * Ball. Tile gives noise that repeats at a chosen period, and Lava sums several periods of it so
 * the painted texture wraps without a seam. LavaFlow scrolls a material's main texture offset
 * every frame.
 */
using System.Collections.Generic;
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadGodLocations
{
    /// <summary>
    /// Liquid surfaces: the lava material with its glowing seams, and the cloud sea
    /// with the puffs scattered over it.
    /// </summary>
    public static class Liquids
    {
        /// <summary>
        /// Cached materials, null until first built; Unity's implicit bool treats a destroyed
        /// material as false, so it would simply be rebuilt.
        /// </summary>
        static Material lava, clouds, unlitPalette;

        /// <summary>
        /// Deterministic sine hash folded onto [0, 1) by Fract, so the same pair of corner
        /// coordinates always gives the same value.
        /// </summary>
        static float Hash2(float x, float y)
        {
            return Look.Fract(Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.5453f);
        }

        /// <summary>Value noise, smoothly interpolated between hashed corners.</summary>
        static float Soft(float x, float y)
        {
            // The integer corners and the fraction inside the cell; the fractions then go through
            // 3t² − 2t³ so the slope is zero at each corner, e.g. x = 2.25 gives ix = 2, fx = .25
            // → .15625.
            float ix = Mathf.Floor(x), iy = Mathf.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash2(ix, iy), Hash2(ix + 1, iy), fx),
                              Mathf.Lerp(Hash2(ix, iy + 1), Hash2(ix + 1, iy + 1), fx), fy);
        }

        /// <summary>Dark basalt crust split by glowing seams, and an emission map with
        /// the same seams.</summary>
        public static Material Lava()
        {
            // Later calls return the first build.
            if (lava) return lava;
            const int n = 256;
            // Mipmapped and linear, so the painted values are sampled without sRGB conversion.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "texDGLLava" };
            t.wrapMode = TextureWrapMode.Repeat;
            var glow = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "texDGLLavaGlow" };
            glow.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color[n * n];
            var glowPixels = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // 8 periods per 256px; every term's period must fit that, or the
                    // texture's join is a hard edge.
                    float u = x / (float)n * 8, v = y / (float)n * 8;
                    // u and v run 0..8 across the texture, so u*2 spans exactly one period of 16
                    // and u*4 one of 32; the weights .55 + .3 + .15 sum to 1, keeping cracks in
                    // [0, 1].
                    float cracks = Tile(u, v, 8) * .55f + Tile(u * 2, v * 2, 16) * .3f + Tile(u * 4, v * 4, 32) * .15f;
                    // Seam is 1 where cracks is exactly .5 and fades to 0 by |cracks − .5| = .026;
                    // for cracks = .513 the ratio is .5 and seam is .5.
                    float seam = 1 - Mathf.SmoothStep(0, 1, Mathf.Abs(cracks - .5f) / .026f);
                    // Separate hot patches: 0 below cracks = .61, rising smoothly to 1 at .71.
                    float hot = Mathf.SmoothStep(0, 1, (cracks - .61f) / .1f);
                    float glowing = Mathf.Clamp01(seam + hot);
                    // A finer octave (u*9 over period 72, again one full wrap) mottles the crust
                    // between two dark shades.
                    var crust = Color.Lerp(new Color(.025f, .02f, .022f), new Color(.07f, .035f, .03f),
                        Tile(u * 9, v * 9, 72));
                    pixels[y * n + x] = Color.Lerp(crust, new Color(.8f, .2f, .03f) * (.55f + .45f * seam), glowing);
                    // Multiplying a Color by a float scales alpha too, so alpha is reset to 1
                    // afterwards.
                    var em = Color.Lerp(new Color(1f, .2f, .02f) * .55f, new Color(1f, .55f, .1f), seam) * glowing;
                    em.a = 1;
                    glowPixels[y * n + x] = em;
                }
            }
            t.SetPixels(pixels);
            // Apply(true, true) rebuilds the mip chain and drops the CPU copy, so SetPixels must
            // come first and the pixels can't be read back later.
            t.Apply(true, true);
            glow.SetPixels(glowPixels);
            glow.Apply(true, true);
            lava = new Material(Palette.Material) { name = "matDGLLava" };
            lava.SetTexture("_MainTex", t);
            // A tiling of 8/1280 = .00625 means one texture repeat per 160 units of mesh UV.
            lava.SetTextureScale("_MainTex", new Vector2(8f / 1280, 8f / 1280));
            lava.SetTexture("_EmTex", glow);
            lava.SetColor("_EmColor", new Color(1f, .62f, .35f));
            lava.SetFloat("_EmPower", .65f);
            lava.EnableKeyword("EMISSION");
            return lava;
        }

        /// <summary>Value noise that repeats exactly every <paramref name="period"/>
        /// units, so it can be summed at several periods without any of them
        /// visibly restarting.</summary>
        static float Tile(float u, float v, float period)
        {
            // Corners are wrapped modulo the period before hashing, so with period 8 the corner at
            // 8 hashes like the corner at 0 and u = 7.5 blends the same values as u = −.5.
            float Cell(float x, float y)
            {
                return Hash2(Mod(x, period), Mod(y, period));
            }
            float ix = Mathf.Floor(u), iy = Mathf.Floor(v);
            float fx = u - ix, fy = v - iy;
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            return Mathf.Lerp(Mathf.Lerp(Cell(ix, iy), Cell(ix + 1, iy), fx),
                              Mathf.Lerp(Cell(ix, iy + 1), Cell(ix + 1, iy + 1), fx), fy);
        }

        /// <summary>
        /// Floored modulo, always in [0, m) for positive m, unlike C#'s % which keeps the sign:
        /// Mod(−1, 8) = 7 where −1 % 8 = −1.
        /// </summary>
        static float Mod(float x, float m)
        {
            return x - m * Mathf.Floor(x / m);
        }

        /// <summary>A palette clone with a dim base colour that shows mostly through
        /// its emission, so the mesh keeps a near-constant brightness whatever the
        /// lighting.</summary>
        public static Material UnlitPalette()
        {
            // Built once and shared; Clouds uses it for every puff mesh.
            if (unlitPalette) return unlitPalette;
            unlitPalette = new Material(Palette.Material) { name = "matDGLUnlitPalette" };
            unlitPalette.SetColor("_Color", new Color(.15f, .15f, .15f));
            unlitPalette.SetTexture("_EmTex", Palette.Texture);
            unlitPalette.SetColor("_EmColor", new Color(.6f, .6f, .6f));
            unlitPalette.SetFloat("_EmPower", 1);
            unlitPalette.EnableKeyword("EMISSION");
            return unlitPalette;
        }

        /// <summary>A flat, untextured disc of cloud at the world's liquid level, with
        /// puffs of cloud scattered over it.</summary>
        public static void Clouds(WorldData d, Transform parent)
        {
            var sea = new GameObject("Cloud Sea");
            sea.transform.SetParent(parent, false);
            // The disc is centred at (280, liquidLevel, 280) with radius 9000 and 96 segments, so
            // its rim stays far beyond the puffs.
            sea.transform.position = new Vector3(280f, d.liquidLevel, 280f);
            sea.AddComponent<MeshFilter>().sharedMesh = Disc(9000, 96);
            sea.AddComponent<MeshRenderer>();
            var sm = new Material(Palette.Material) { name = "matDGLCloudSea" };
            // With the main texture cleared, the sea colour comes only from _Color and _EmColor.
            sm.SetTexture("_MainTex", null);
            // A match against one fixed world title picks the cooler palette for both the sea and
            // the puffs.
            bool snow = d.title == "Снежные горы";
            var c = snow ? new Color(.62f, .68f, .82f) : new Color(.44f, .4f, .56f);
            sm.SetColor("_Color", c * .3f);
            sm.SetColor("_EmColor", c * .55f);
            sm.SetFloat("_EmPower", 1);
            sm.EnableKeyword("EMISSION");
            sea.GetComponent<MeshRenderer>().sharedMaterial = sm;

            // Ball(8, 4) yields 48 triangles (8 each for the two pole rings, 16 each for the two
            // middle rings), 144 vertices, so 900 puffs bake 129,600 vertices.
            var ball = Ball(8, 4);
            var rng = new Rng(d.seed * 7919L + 71);
            var v = new List<Vector3>();
            var c2 = new List<Color>();
            // i % 3 != 0 holds for 600 of the 900 indices, which use radius 330; the other 300 use
            // 1400.
            for (int i = 0; i < 900; i++)
            {
                // Two in three puffs stay close in; the rest spread far out, and
                // those are larger.
                float rMax = i % 3 != 0 ? 330 : 1400;
                float a = rng.Next01() * Mathf.PI * 2;
                var p = new Vector2(280f, 280f)
                    + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Mathf.Sqrt(rng.Next01()) * rMax;
                // The rMax < 400 test tells the near puffs from the far ones, so a far puff of
                // base size 20 becomes 48.
                float size = rng.Range(14, 34) * (rMax < 400 ? 1 : 2.4f);
                var scale = new Vector3(size, size * rng.Range(.28f, .5f), size * rng.Range(.7f, 1.1f));
                var m = Matrix4x4.TRS(new Vector3(p.x, d.liquidLevel + rng.Range(-2, 5), p.y),
                    Quaternion.Euler(0, rng.Next01() * 360, 0), scale);
                // Brighter on top, darker on the underside.
                var col = snow
                    ? Color.Lerp(new Color(.62f, .68f, .84f), new Color(.86f, .9f, .98f), rng.Next01())
                    : Color.Lerp(new Color(.4f, .36f, .54f), new Color(.62f, .56f, .7f), rng.Next01());
                for (int k = 0; k < ball.Count; k += 3)
                {
                    v.Add(m.MultiplyPoint3x4(ball[k]));
                    v.Add(m.MultiplyPoint3x4(ball[k + 1]));
                    v.Add(m.MultiplyPoint3x4(ball[k + 2]));
                    // h is the average y of the face on the unit ball, in −1..1, so the factor .85
                    // + .25h runs from .6 underneath to 1.1 on top, independent of the puff's
                    // squash; all three vertices share it, giving flat per-face shading.
                    float h = (ball[k].y + ball[k + 1].y + ball[k + 2].y) / 3;
                    var topLight = col * (.85f + .25f * h);
                    c2.Add(topLight);
                    c2.Add(topLight);
                    c2.Add(topLight);
                }
            }
            var puffs = Palette.Build("dglCloudPuffs", v, c2);
            // Constant brightness and no shadows for the puffs.
            var pg = new GameObject("Cloud Puffs");
            pg.transform.SetParent(parent, false);
            pg.AddComponent<MeshFilter>().sharedMesh = puffs;
            var mr = pg.AddComponent<MeshRenderer>();
            mr.sharedMaterial = UnlitPalette();
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>A flat disc in the XZ plane, fan triangulated from the centre.</summary>
        internal static Mesh Disc(float radius, int seg)
        {
            // The centre is vertex 0; the ring loop runs to seg inclusive, so the last ring vertex
            // repeats the first at angle 2π and triangle i can use i + 1 without wrapping, e.g.
            // seg = 96 gives 98 vertices and 96 triangles.
            var v = new List<Vector3> { Vector3.zero };
            var t = new List<int>();
            var uv = new List<Vector2> { Vector2.zero };
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2 / seg;
                v.Add(new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius));
                // Every UV is zero, so a textured material would show a single texel across the
                // whole disc.
                uv.Add(Vector2.zero);
            }
            for (int i = 1; i <= seg; i++)
            {
                t.Add(0);
                t.Add(i + 1);
                t.Add(i);
            }
            var m = new Mesh { name = "dglDisc" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            // All triangles share one winding, so the centre vertex's recalculated normal tells
            // which way the whole disc faces; if it points down, every triangle is flipped so the
            // disc faces up.
            if (m.normals[0].y < 0)
            {
                for (int i = 0; i < t.Count; i += 3)
                {
                    int s = t[i + 1];
                    t[i + 1] = t[i + 2];
                    t[i + 2] = s;
                }
                m.SetTriangles(t, 0);
                m.RecalculateNormals();
            }
            return m;
        }

        /// <summary>A unit UV sphere as a triangle list, every face wound outwards.</summary>
        internal static List<Vector3> Ball(int seg, int rings)
        {
            // th runs 0..π from the +Y pole down and fi 0..2π around it; ring 0 is the top pole
            // point and ring = rings the bottom one.
            Vector3 P(int r, int s)
            {
                float th = Mathf.PI * r / rings, fi = 2f * Mathf.PI * s / seg;
                return new Vector3(Mathf.Sin(th) * Mathf.Cos(fi), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(fi));
            }
            var v = new List<Vector3>();
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    Vector3 a = P(r, s), b = P(r, s + 1), c = P(r + 1, s), dv = P(r + 1, s + 1);
                    // On the first ring a and b are both the pole, and on the last ring c and dv
                    // are, so those degenerate triangles are skipped.
                    if (r > 0) { v.Add(a); v.Add(b); v.Add(c); }
                    if (r < rings - 1) { v.Add(b); v.Add(dv); v.Add(c); }
                }
            }
            for (int i = 0; i < v.Count; i += 3)
            {
                // The sum of the three vertices points outward from the origin, so a negative dot
                // with the face normal means the face is wound inwards and two vertices are
                // swapped.
                if (Vector3.Dot(Vector3.Cross(v[i + 1] - v[i], v[i + 2] - v[i]), v[i] + v[i + 1] + v[i + 2]) < 0)
                {
                    var s = v[i + 1];
                    v[i + 1] = v[i + 2];
                    v[i + 2] = s;
                }
            }
            return v;
        }
    }

    /// <summary>
    /// Slow texture scroll over time, so the lava moves.
    /// </summary>
    public class LavaFlow : MonoBehaviour
    {
        public Material mat;

        void Update()
        {
            // Does nothing until a material is assigned, or after it is destroyed.
            if (!mat) return;
            // After 100 s t is .4375, so the offset is (.4375, −.30625): a diagonal drift with v
            // moving at 70% of u's speed in the opposite direction.
            float t = Time.time * .035f / 8;     // per period of the 8×8 texture
            mat.SetTextureOffset("_MainTex", new Vector2(t, -t * .7f));
        }
    }
}
