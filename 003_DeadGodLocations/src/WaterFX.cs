/*
 * Builds animated water dressing from procedural pieces: streak and ripple textures generated
 * pixel by pixel, texture scrolling, expanding ripple rings, a two-layer waterfall of falling
 * drops and rising mist, and glints scattered over a water mesh. The static WaterFx helpers create
 * child objects and configure their particle systems once. Ongoing motion comes from particle
 * simulation and from two components: WaterScroll, which offsets material textures by elapsed
 * time, and RippleRings, which rebuilds a ring mesh every frame. Each texture is generated on
 * first request and reused afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using static DeadGodLocations.Heaven;

namespace DeadGodLocations {
    // 水面的动——液态 FX 挂载：缓流贴图（UV 在着色器外平移）、入水圆环、瀑布粒子、水面闪光
    public static class WaterFx {
        /// <summary>
        /// Cached textures; Unity's null check makes a generator rebuild its texture if that
        /// texture was destroyed.
        /// </summary>
        static Texture2D streak, ripple;

        // 垂直条纹：水面较暗、沿条纹方向较亮的泡沫线
        public static Texture2D Streak() {
            if (streak) return streak;
            var t = new Texture2D(64, 256, TextureFormat.RGBA32, true) { name = "dglFallStreak", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            // Cached before filling so that later calls return this same instance.
            streak = t;
            var px = new Color[64 * 256];
            // A fixed seed makes the pattern identical every time it is generated.
            var rnd = new System.Random(7101);
            var noise = new float[64]; var ph = new float[64]; var len = new float[64];
            for (int i = 0; i < 64; i++) { noise[i] = (float)rnd.NextDouble(); ph[i] = (float)rnd.NextDouble(); len[i] = 0.25f + 0.6f * (float)rnd.NextDouble(); }
            var deep = new Color(0.36f, 0.62f, 0.68f);
            var bright = new Color(0.62f, 0.84f, 0.86f);
            var foam = new Color(0.95f, 0.99f, 1f);
            for (int v = 0; v < 256; v++)
                for (int u = 0; u < 64; u++) {
                    // Pixels form 16 columns, each four pixels wide. Noise is blended from one
                    // column to the next across that width, and the % 64 makes column 15 blend
                    // into column 0, so the left and right edges match when tiled.
                    int c = u / 4;
                    float n = Mathf.Lerp(noise[(c) * 4 % 64], noise[(c + 1) * 4 % 64], (u % 4) / 4f);
                    // Each column lights a vertical run of length len starting at its phase;
                    // Repeat wraps a run that passes the bottom back to the top, so the texture
                    // also tiles vertically.
                    float on = Mathf.Repeat(v / 256f + ph[(c) * 4 % 64], 1f) < len[(c) * 4 % 64] ? 1f : 0f;
                    // Columns with noise above 0.55 become streaks: foam where the run is on, deep
                    // colour elsewhere. Quieter columns stay between deep and bright; for example
                    // n = 0.4 gives b = 0.24 and a 0.384 blend. In those columns b cannot exceed
                    // 0.33, so they never turn to foam.
                    float b = n > 0.55f ? on : n * 0.6f;
                    var col = b > 0.5f ? foam : Color.Lerp(deep, bright, b * 1.6f);
                    px[v * 64 + u] = col;
                }
            streak.SetPixels(px);
            // Apply(true) uploads the pixels and regenerates the mipmaps of this mipmapped
            // texture.
            streak.Apply(true);
            return streak;
        }

        // 环：水平细条带圆环
        public static Texture2D Ripple() {
            if (ripple) return ripple;
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "dglRipple", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            ripple = t;
            var px = new Color[128 * 128];
            var a = new Color(0.55f, 0.78f, 0.78f);
            var bb = new Color(0.9f, 0.97f, 0.97f);
            for (int v = 0; v < 128; v++)
                for (int u = 0; u < 128; u++) {
                    // Across the texture, u maps to one full turn of angle and v to six radial
                    // units, so rr passes through six bands, wobbled slightly by the two sine
                    // terms.
                    float ang = u / 128f * Mathf.PI * 2f;
                    float rr = v / 128f * 6f + 0.08f * Mathf.Sin(ang * 2f) + 0.05f * Mathf.Sin(ang * 5f + 1.3f);
                    // Only the first 12% of each unit is drawn as a line.
                    float band = Mathf.Repeat(rr, 1f) < 0.12f ? 1f : 0f;
                    // Breaks each line into arcs; floor(rr) shifts the breaks for each band, so
                    // gaps in neighbouring rings don't line up.
                    float gap = Mathf.Sin(ang * 3f + Mathf.Floor(rr) * 2.1f) > -0.2f ? 1f : 0f;
                    px[v * 128 + u] = Color.Lerp(a, bb, band * gap);
                }
            ripple.SetPixels(px);
            ripple.Apply(true);
            return ripple;
        }

        // UV 缓流
        public static void Scroll(GameObject host, Material m, Vector2 speed) {
            var s = host.GetComponent<WaterScroll>();
            if (!s) s = host.AddComponent<WaterScroll>();
            // One WaterScroll per host collects every material passed for it. A material added
            // twice keeps both entries, and the later speed is the one left applied each frame.
            s.mats.Add(m); s.speeds.Add(speed);
        }

        // 入水圆环：3 圈环依序外扩、变细
        public static void Rings(Transform parent, Vector3 at, float maxR, Material mat) {
            var go = new GameObject("Ripple Rings");
            go.transform.SetParent(parent, false);
            // The position is set after parenting, so at is a world point; the small lift keeps
            // the rings just above it.
            go.transform.position = at + Vector3.up * 0.06f;
            var r = go.AddComponent<RippleRings>();
            r.maxR = maxR; r.mat = mat;
        }

        // 瀑布：落口处的下落水滴层 + 入水口的水雾层
        public static void Stream(Transform parent, Vector3 top, Vector3 hit, float width) {
            var leagueDrop = GlowParticles("matDGLFallDrops");
            // Both waterfall layers use this material, so neither layer is built when it is
            // missing.
            if (!leagueDrop) return;
            float fall = Mathf.Max(3f, top.y - hit.y);             // 落差
            // 水平流向；生命期 = 以半重力坠完落差所需时间
            var liquid = hit - top; liquid.y = 0f;
            // Time to fall the height under half gravity, from t = sqrt(2h / (0.5g)). Example: h =
            // 10 and g = 9.81 give sqrt(20 / 4.905), about 2.02 s.
            float t0 = Mathf.Sqrt(2f * fall / (Mathf.Abs(Physics.gravity.y) * 0.5f));

            // 层1 水滴：半重力自由落体，生命期恰好坠完落差
            var drops = new GameObject("Waterfall Drops");
            drops.transform.SetParent(parent, false);
            drops.transform.position = top + Vector3.down * 0.3f;
            var dp = drops.AddComponent<ParticleSystem>();
            dp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var dm = dp.main;
            dm.loop = true; dm.prewarm = true;
            dm.startLifetime = new ParticleSystem.MinMaxCurve(t0 * 0.9f, t0 * 1.05f);
            dm.startSpeed = 0f; dm.gravityModifier = 0.5f;
            dm.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.45f);
            dm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.92f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.7f));
            dm.maxParticles = 600;
            dm.simulationSpace = ParticleSystemSimulationSpace.World;
            var de = dp.emission;
            // Example: t0 ≈ 2.02 gives 500/t0 ≈ 247 and width 4 gives 160, so 160 drops per
            // second. When the 500/t0 term is the smaller one, the live count stays near 500,
            // within maxParticles 600.
            de.rateOverTime = Mathf.Min(500f / t0, 40f * width);   // 随流宽增长，设上限
            var ds = dp.shape;
            ds.shapeType = ParticleSystemShapeType.Box;
            ds.scale = new Vector3(width, 0.2f, 0.4f);   // 落口处宽向铺开
            // LookRotation needs a non-zero direction, so a fall with no horizontal offset keeps
            // the rotation it got from parenting. Otherwise the box's width axis turns to lie
            // across the flow.
            if (liquid.sqrMagnitude > 0.01f) drops.transform.rotation = Quaternion.LookRotation(liquid.normalized, Vector3.up);
            var vo = dp.velocityOverLifetime;
            vo.enabled = true;
            vo.space = ParticleSystemSimulationSpace.World;
            // Horizontal drift that covers the offset from top to hit in one lifetime; the 0.3
            // floor limits the speed for very short falls.
            var vel = liquid / Mathf.Max(t0, 0.3f);
            vo.x = new ParticleSystem.MinMaxCurve(vel.x - 0.2f, vel.x + 0.2f);   // 跟随水平流向
            vo.y = new ParticleSystem.MinMaxCurve(-3f, -1.5f);
            vo.z = new ParticleSystem.MinMaxCurve(vel.z - 0.2f, vel.z + 0.2f);
            // 淡入淡出
            var dc = dp.colorOverLifetime;
            dc.enabled = true;
            var dgrad = new Gradient();
            dgrad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(0.8f, 0.8f), new GradientAlphaKey(0f, 1f) });
            dc.color = dgrad;
            var dvr = drops.GetComponent<ParticleSystemRenderer>();
            dvr.sharedMaterial = leagueDrop;
            dvr.renderMode = ParticleSystemRenderMode.Stretch;
            dvr.lengthScale = 2.5f; dvr.velocityScale = 0.15f;     // 落速拉长：泡沫竖纹
            dvr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dp.Play();

            // 层2 入水雾：缓慢上升的稀疏烟团
            var mistGo = new GameObject("Waterfall Mist");
            mistGo.transform.SetParent(parent, false);
            mistGo.transform.position = hit + Vector3.up * 1f;
            var mp = mistGo.AddComponent<ParticleSystem>();
            mp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mm = mp.main;
            mm.loop = true; mm.prewarm = true;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            mm.gravityModifier = -0.02f;
            // Puff size and spawn radius scale with the stream width, so the mist covers the
            // plunge area.
            mm.startSize = new ParticleSystem.MinMaxCurve(width * 0.35f, width * 0.75f);
            mm.startColor = new Color(0.07f, 0.085f, 0.09f, 1f);
            mm.maxParticles = 90;
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            var me = mp.emission;
            me.rateOverTime = 16f;
            var ms = mp.shape;
            ms.shapeType = ParticleSystemShapeType.Hemisphere;
            ms.radius = width * 0.6f;
            // A hemisphere shape emits along local +Z; rotating −90° about X points it up, so the
            // puffs rise from the pool.
            mistGo.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var mc = mp.colorOverLifetime;
            mc.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            mc.color = grad;
            var mr = mistGo.GetComponent<ParticleSystemRenderer>();
            mr.sharedMaterial = leagueDrop;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mp.Play();
        }

        // 水面闪光：在水面网格三角面上撒细碎光点，粒子平贴水面
        public static void Glints(Transform parent, Mesh waterMesh, float level) {
            var m = GlowParticles("matDGLWaterGlints");
            // Nothing is created without the glint material or with a mesh of fewer than three
            // vertices.
            if (!m || !waterMesh || waterMesh.vertexCount < 3) return;
            var go = new GameObject("Water Glints");
            go.transform.SetParent(parent, false);
            // World position is set after parenting. Mesh-shape emission samples the triangles
            // relative to this object's transform, so glints spawn on the mesh raised by this
            // lift.
            go.transform.position = Vector3.up * 0.08f;   // 略高于水面
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mm = ps.main;
            mm.loop = true; mm.prewarm = true;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
            mm.startSpeed = 0f;
            mm.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
            mm.startColor = new Color(0.16f, 0.19f, 0.2f, 1f);
            mm.maxParticles = 900;
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            // The rate scales with mesh density. Example: 5000 vertices give 60 per second; 1000
            // is clamped up to 25 and 20000 down to 160.
            em.rateOverTime = Mathf.Clamp(waterMesh.vertexCount * 0.012f, 25f, 160f);
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Mesh;
            sh.mesh = waterMesh;
            sh.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // Each glint grows from 0.4 to 2.2 times its start size while the colour gradient
            // fades it in and out.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 2.2f));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = m;
            // Horizontal billboards lie flat, so the glints sit in the water plane.
            pr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }
    }

    [DisallowMultipleComponent]
    public class WaterScroll : MonoBehaviour {
        /// <summary>
        /// Parallel lists: speeds[i] belongs to mats[i], and WaterFx.Scroll always adds to both
        /// together.
        /// </summary>
        public readonly List<Material> mats = new List<Material>();
        public readonly List<Vector2> speeds = new List<Vector2>();
        void Update() {
            float t = Time.time;
            for (int i = 0; i < mats.Count; i++) {
                if (!mats[i]) continue;
                // The offset is speed times absolute time rather than a per-frame sum, so each
                // material moves at a steady rate whatever the frame timing.
                var o = speeds[i] * t;
                // The same offset goes to both texture slots, so the emissive layer stays aligned
                // with the main texture.
                mats[i].SetTextureOffset("_MainTex", o);
                mats[i].SetTextureOffset("_EmTex", o);
            }
        }
    }

    // 入水圆环：动态网格构建的水平环面，双面三角
    [DisallowMultipleComponent]
    public class RippleRings : MonoBehaviour {
        public float maxR = 4f;
        public Material mat;
        /// <summary>
        /// Three rings of 32 segments each; every segment holds an inner and an outer vertex,
        /// giving 192 vertices.
        /// </summary>
        const int Count = 3, Seg = 32;
        const float Period = 2.4f;
        Mesh mesh;
        float phase;
        readonly Vector3[] v = new Vector3[Count * Seg * 2];

        void Start() {
            mesh = new Mesh { name = "dglRippleRings" }; mesh.MarkDynamic();
            var tris = new List<int>();
            for (int r = 0; r < Count; r++)
                for (int s = 0; s < Seg; s++) {
                    // (s + 1) % Seg joins the last segment back to the first, closing the ring.
                    int a = r * Seg + s, b = r * Seg + (s + 1) % Seg;
                    tris.AddRange(new[] { a * 2, a * 2 + 1, b * 2, b * 2, a * 2 + 1, b * 2 + 1 });
                    // The same quad with reversed winding, so the ring shows from above and from
                    // below.
                    tris.AddRange(new[] { a * 2, b * 2, a * 2 + 1, b * 2, b * 2 + 1, a * 2 + 1 });
                }
            Fill(0f);
            mesh.vertices = v; mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = gameObject.AddComponent<MeshRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // A random offset desynchronises separate ring sets. It is set after the first Fill,
            // so that first fill used phase 0.
            phase = Random.value * Period;
        }

        void Fill(float t) {
            for (int r = 0; r < Count; r++) {
                // Each ring is offset by a third of the period, so the three expand in turn.
                // Example: maxR 4 and life 0.5 give radius 2.5 and width 0.24; the width shrinks
                // to 0 as the radius reaches maxR.
                float life = Mathf.Repeat((t + phase) / Period + r / (float)Count, 1f);
                float rad = Mathf.Lerp(maxR * 0.25f, maxR, life);
                float wid = Mathf.Lerp(maxR * 0.12f, 0f, life);
                for (int s = 0; s < Seg; s++) {
                    float a = s / (float)Seg * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Radial wobble of up to ±6%, shifted differently for each ring.
                    float k = 1f + 0.06f * Mathf.Sin(a * 3f + r * 2f);
                    v[(r * Seg + s) * 2] = d * (rad * k);
                    v[(r * Seg + s) * 2 + 1] = d * ((rad + wid) * k);
                }
            }
        }

        void Update() {
            if (!mesh) return;
            // Bounds are recalculated because the rings change size every frame; normals are left
            // as built, since the vertices stay in the same flat plane.
            Fill(Time.time); mesh.vertices = v; mesh.RecalculateBounds();
        }
    }
}
