/*
 * Builds the meshes, materials and particle effects for the falls in a WorldData, all under one
 * "Falls" object. Build chooses lava or water materials once, then walks the falls that have an
 * upper path. For each one it adds two sheet layers, the stream ribbons, an optional pool and
 * pond, and a splash at the point of impact. Sheet, Ribbon and Disc only produce raw meshes; Add
 * finishes each mesh and attaches a renderer. The foam, spray and ember materials are created on
 * the first Splash and then shared through static fields. LavaScroll scrolls the lava textures
 * every frame.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DeadGodLocations
{
    public static class Falls
    {
        /// <summary>
        /// One fall's layout. top is the lip, dir is the horizontal heading in x/z, drop is the
        /// height of the fall and reach is the horizontal distance to the impact point. upper and
        /// lower are stream polylines, a poolR of 0 means there is no pool, and pond is only used
        /// when hasPond is set.
        /// </summary>
        public class Fall
        {
            public Vector3 top, pool, pond;
            public Vector2 dir;
            public float width, drop, reach, poolR;
            public List<Vector3> upper = new List<Vector3>();
            public List<Vector3> lower = new List<Vector3>();
            public bool hasPond, lava;
        }

        /// <summary>
        /// Horizontal speed used in Sheet's throw curve. Splash also uses it to push the ember
        /// start colour above 1.
        /// </summary>
        const float Throw = 1.8f;
        static Material foamMat, sprayMat, emberMat;

        /// <summary>
        /// Returns how many falls were built, which can be fewer than d.falls.Count. Runtime
        /// materials and components are added to parent.
        /// </summary>
        public static int Build(WorldData d, Transform parent)
        {
            // Returns before any material or holder is created, so a world with no falls adds
            // nothing to the scene.
            if (d.falls.Count == 0) return 0;
            bool lava = d.liquid == "lava";
            Material sheetMat, streamMat;
            if (lava)
            {
                // The copies let the sheet and stream set their own texture tiling without
                // changing the shared lava material.
                sheetMat = new Material(Liquids.Lava()) { name = "matDGLLavaFall" };
                sheetMat.SetTextureScale("_MainTex", new Vector2(0.5f, 1.5f));
                streamMat = new Material(Liquids.Lava()) { name = "matDGLLavaStream" };
                streamMat.SetTextureScale("_MainTex", new Vector2(0.4f, 0.3f));
                // те же поверхности, что и у жидкости мира — крутятся их анимацией
                var anim = parent.gameObject.AddComponent<LavaScroll>();
                // LavaScroll reads speed[i] for mats[i], so the two arrays must stay the same
                // length and in the same order.
                anim.mats = new[] { sheetMat, streamMat };
                anim.speed = new[] { 0.12f, 0.03f };
            }
            else
            {
                sheetMat = new Material(Palette.Material) { name = "matDGLFallSheet" };
                sheetMat.SetTexture("_MainTex", WaterFx.Streak());
                sheetMat.SetTextureScale("_MainTex", new Vector2(1f, 1.6f));
                sheetMat.SetColor("_Color", Color.white);
                sheetMat.SetTexture("_EmTex", WaterFx.Streak());
                sheetMat.SetTextureScale("_EmTex", new Vector2(1f, 1.6f));
                sheetMat.SetColor("_EmColor", new Color(0.5f, 0.6f, 0.6f));
                sheetMat.SetFloat("_EmPower", 1f);
                sheetMat.EnableKeyword("EMISSION");
                // Clamps location to 0–6 before it indexes Biomes.All.
                streamMat = new Material(StageBuilder.WaterFor(Biomes.All[Mathf.Clamp(d.location, 0, 6)]))
                { name = "matDGLStream" };
                Color wc = new Color(0.38f, 0.68f, 0.66f);
                // Mixes the teal 35% toward white; for example, red becomes 0.38 + (1 − 0.38) ×
                // 0.35 ≈ 0.60.
                streamMat.SetColor("_Color", Color.Lerp(wc, Color.white, 0.35f));
                streamMat.SetTexture("_MainTex", WaterFx.Ripple());
                streamMat.SetTextureScale("_MainTex", new Vector2(1f, 0.6f));
            }

            var holder = new GameObject("Falls");
            holder.transform.SetParent(parent, false);
            // For lava, both sheet layers share one material. For water, the back layer is given
            // its own copy below so it can tile and scroll differently.
            Material sheetBack = sheetMat;
            if (!lava)
            {
                // второй слой листа — мельче текстура и быстрее прокрутка; ручьи крутятся своей
                sheetBack = new Material(sheetMat) { name = "matDGLFallSheetFast" };
                sheetBack.SetTextureScale("_MainTex", new Vector2(1.3f, 2.2f));
                sheetBack.SetTextureScale("_EmTex", new Vector2(1.3f, 2.2f));
                // The front sheet scrolls at 0.55 and the back at 0.95 with a slight sideways
                // drift. Streams scroll in the opposite v direction at -0.12. Lava skips this
                // because LavaScroll handles it.
                WaterFx.Scroll(holder, sheetMat, new Vector2(0f, 0.55f));
                WaterFx.Scroll(holder, sheetBack, new Vector2(0.03f, 0.95f));
                WaterFx.Scroll(holder, streamMat, new Vector2(0f, -0.12f));
            }
            // Seeded from the run seed, so the same run gives the same sheet phases and disc
            // wobble. Draws are consumed in fall order, so adding a draw shifts every later fall.
            var rng = new GRng(d.runSeed * 977L + 13L);
            int made = 0;
            foreach (var f in d.falls)
            {
                // Falls with no upper points are skipped entirely and are not counted in the
                // result.
                if (f.upper.Count == 0) continue;
                for (int layer = 0; layer < 2; layer++)
                    Add(holder, Sheet(f, layer, rng.Next01() * 9f), layer == 0 ? sheetMat : sheetBack, "Fall Sheet", true);
                Add(holder, Ribbon(f.upper, 2.4f, 3.2f), streamMat, "Stream Upper", false);
                if (f.lower.Count > 1)
                    Add(holder, Ribbon(f.lower, 2.6f, 2.6f), streamMat, "Stream Lower", false);
                if (f.poolR > 0f)
                    Add(holder, Disc(f.pool, f.poolR + 2.2f, rng), streamMat, "Pool", false);
                if (f.hasPond)
                    Add(holder, Disc(f.pond, 4f, rng), streamMat, "Pond", false);
                // Impact point: with top (0,10,0), dir (1,0), reach 3 and drop 8 this gives (3,
                // 2.04, 0). The extra 0.04 lifts the splash slightly.
                Vector3 hit = f.top + new Vector3(f.dir.x * f.reach, -f.drop + 0.04f, f.dir.y * f.reach);
                Splash(holder.transform, hit, f.width, lava);
                if (!lava)
                    WaterFx.Stream(holder.transform, f.top, hit, f.width);
                made++;
            }
            return made;
        }

        /// <summary>
        /// Places a foam disc and rings (water only) and a looping particle emitter (spray or
        /// embers) at hit.
        /// </summary>
        static void Splash(Transform parent, Vector3 hit, float width, bool lava)
        {
            // The materials are created once and kept in static fields for all later splashes and
            // Builds. Unity's null check also rebuilds them if they were destroyed.
            if (!foamMat)
            {
                foamMat = new Material(Palette.Material) { name = "matDGLFoam" };
                foamMat.SetTexture("_MainTex", null);
                foamMat.SetColor("_Color", new Color(0.9f, 0.95f, 0.94f));
                foamMat.SetColor("_EmColor", new Color(0.55f, 0.6f, 0.6f));
                foamMat.SetFloat("_EmPower", 1f);
                foamMat.EnableKeyword("EMISSION");
                sprayMat = new Material(foamMat) { name = "matDGLSpray" };
                emberMat = new Material(Liquids.Lava()) { name = "matDGLEmber" };
                emberMat.SetTexture("_MainTex", null);
                emberMat.SetTexture("_EmTex", null);
                emberMat.SetColor("_Color", new Color(1f, 0.6f, 0.2f));
                emberMat.SetColor("_EmColor", new Color(1f, 0.55f, 0.15f));
                emberMat.SetFloat("_EmPower", 3f);
            }
            // пена в месте удара • круги на воде • брызги
            if (!lava)
            {
                // A flattened cylinder primitive serves as the foam disc; its collider is removed
                // so the disc has no physics.
                var foam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.Destroy(foam.GetComponent<Collider>());
                foam.name = "Foam";
                foam.transform.SetParent(parent, false);
                foam.transform.position = hit;
                // The unit cylinder primitive is scaled to a foam disc 0.9 × width across and 0.04
                // thick.
                foam.transform.localScale = new Vector3(width * 0.9f, 0.02f, width * 0.9f);
                var r = foam.GetComponent<MeshRenderer>();
                r.sharedMaterial = foamMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                WaterFx.Rings(parent, hit, width * 2.4f, foamMat);
            }
            var go = new GameObject(lava ? "Embers" : "Spray");
            go.transform.SetParent(parent, false);
            go.transform.position = hit + Vector3.up * 0.2f;
            // Tilting -90° about X turns the cone's emission axis from +Z to straight up.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system is already playing, and its duration cannot be changed while
            // it plays. So it is stopped and cleared first, and Play restarts it at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 2f;
            main.startLifetime = lava ? 1.4f : 1f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(lava ? 1.5f : 1.5f, lava ? 3.5f : 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(lava ? 0.15f : 0.25f, lava ? 0.3f : 0.6f);
            main.gravityModifier = lava ? 0.3f : 0.6f;
            // At these rates, about 30 particles are alive for water (30/s × 1 s) and about 31 for
            // lava (22/s × 1.4 s), well under the cap.
            main.maxParticles = 80;
            // World space keeps particles that were already emitted from moving if the holder
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Prewarm makes the spray appear at full density as soon as the scene loads.
            main.prewarm = true;
            var em = ps.emission;
            em.rateOverTime = lava ? 22f : 30f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 50f;
            shape.radius = width * 0.4f;
            var prend = go.GetComponent<ParticleSystemRenderer>();
            prend.renderMode = ParticleSystemRenderMode.Billboard;
            // белые частицы свечения красятся цветом старта: искры у лавы, капли у воды
            var glow = Heaven.GlowParticles(lava ? "matDGLEmberGlow" : "matDGLSprayGlow");
            if (glow)
            {
                // Ember colour × Throw gives (1.8, 0.99, 0.27). Channels above 1 brighten the glow
                // material.
                main.startColor = lava ? new Color(1f, 0.55f, 0.15f) * Throw : new Color(0.75f, 0.8f, 0.8f);
                prend.sharedMaterial = glow;
            }
            else
                prend.sharedMaterial = lava ? emberMat : sprayMat;
            prend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        // материал по ключу Addressables; при ошибке — общий материал палитры
        static Material Load(string key)
        {
            try
            {
                var h = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(key);
                return h.WaitForCompletion();
            }
            catch { return Palette.Material; }
        }

        // лист или лента на холдере; при twoSided видна с обеих сторон (тем же материалом)
        static void Add(GameObject holder, Mesh mesh, Material mat, string name, bool twoSided)
        {
            if (twoSided)
            {
                // Appends a second copy of every triangle with the last two indices swapped, so
                // the back face is drawn too. The back uses its own copy of the vertices so each
                // side gets its own normals; vertex and index counts double.
                var verts = mesh.vertices;
                var uvs = mesh.uv;
                int n = verts.Length;
                var verts2 = new Vector3[n * 2];
                verts.CopyTo(verts2, 0);
                verts.CopyTo(verts2, n);
                var uvs2 = new Vector2[n * 2];
                uvs.CopyTo(uvs2, 0);
                uvs.CopyTo(uvs2, n);
                mesh.vertices = verts2;
                mesh.uv = uvs2;
                var tris = mesh.triangles;
                var rev = new int[tris.Length * 2];
                tris.CopyTo(rev, 0);
                for (int i = 0; i < tris.Length; i += 3)
                {
                    // Swapping the last two indices reverses the winding. For example, with n =
                    // 100, (0,5,1) becomes (100,101,105).
                    rev[tris.Length + i] = tris[i] + n;
                    rev[tris.Length + i + 1] = tris[i + 2] + n;
                    rev[tris.Length + i + 2] = tris[i + 1] + n;
                }
                mesh.triangles = rev;
            }
            // Normals are computed after doubling, so the back copy gets normals opposite to the
            // front because of its reversed winding.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // лист воды: длинник по падению, поперёк по ширине; грани кривые — брызги, расширение книзу, падение сверху вниз
        static Mesh Sheet(Fall f, int layer, float phase)
        {
            Vector2 a = f.dir;
            // Perpendicular to the heading in x/z; for example, dir (1,0) gives across (0,-1).
            var across = new Vector2(a.y, -a.x);
            // The sheet descends 0.25 units past drop, so its bottom sinks just below the splash
            // point.
            float f0 = f.drop + 0.25f;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            // An 18 × 10 grid gives 180 vertices and 17 × 9 × 2 = 306 triangles.
            const int rows = 18, cols = 10;
            for (int r = 0; r < rows; r++)
            {
                float row = r / (float)(rows - 1);
                float dN, along, fall;
                float t = 0f;
                // Rows 0 and 1 (row 0 and 1/17 ≈ 0.059) form the lip. They run flat from one unit
                // behind top, against dir, up to top.
                if (row < 0.08f)
                {
                    dN = Mathf.Lerp(-1f, 0f, row / 0.08f); // верх листа выходит из-за кромки
                    along = 0f;
                    fall = 0f;
                }
                else
                {
                    t = (row - 0.08f) / 0.92f;
                    // along is the vertical descent. The 1.5 power packs rows toward the top,
                    // where the curve bends most.
                    along = f0 * Mathf.Pow(t, 1.5f);
                    // Horizontal distance from projectile motion: the time to fall along is
                    // √(2·along/9.8), multiplied by speed Throw. With drop 8, the bottom row is
                    // 8.25 down and ≈ 2.34 out.
                    fall = Throw * Mathf.Sqrt(2f * along / 9.8f);
                    dN = fall;
                }
                for (int c = 0; c < cols; c++)
                {
                    float cN = c / (float)(cols - 1) - 0.5f;
                    // The sheet widens by up to 30% toward the bottom. The front layer is 8%
                    // narrower so the two layers do not coincide.
                    float width = f.width * (1f + 0.30f * t) * (layer == 0 ? 0.92f : 1f);
                    // Offset along dir: a sine wobble of ±0.22, minus a cubic pull-back that
                    // reaches 0.35 at the edges (both growing with t), minus a further 0.3 for
                    // layer 0.
                    float lip = 0.22f * Mathf.Sin(cN * 9f + phase) * t - 0.35f * Mathf.Pow(Mathf.Abs(cN) * 2f, 3f) * t - (layer == 0 ? 0.3f : 0f);
                    float slump = row < 0.08f ? 0.06f * (1f - Mathf.Pow(Mathf.Abs(cN) * 2f, 2f)) : 0f; // прогиб посередине кромки
                    float alongN = dN + lip;
                    v.Add(new Vector3(f.top.x + a.x * alongN + across.x * cN * width,
                                      f.top.y - along + slump,
                                      f.top.z + a.y * alongN + across.y * cN * width));
                    // u runs 0–1 across the sheet and v runs 0 at the lip to 1 at the bottom.
                    uv.Add(new Vector2(cN + 0.5f, row));
                }
            }
            var tri = new List<int>();
            for (int r = 0; r < rows - 1; r++)
                for (int c = 0; c < cols - 1; c++)
                {
                    int i = r * cols + c;
                    // Two triangles per grid cell, with no facing check, because Add makes the
                    // sheet two-sided.
                    tri.AddRange(new[] { i, i + cols, i + 1, i + 1, i + cols, i + cols + 1 });
                }
            var mesh = new Mesh { name = "dglFallSheet" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            return mesh;
        }

        // лента по поверхности: полуширина плавно меняется от fromHalf к toHalf на первой трети пути
        static Mesh Ribbon(List<Vector3> p, float fromHalf, float toHalf)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            float u = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                var prev = p[Mathf.Max(i - 1, 0)];
                var next = p[Mathf.Min(i + 1, p.Count - 1)];
                // The direction comes from the neighbours in x/z, one-sided at the ends. Two equal
                // consecutive points give a zero direction, and both edge vertices collapse onto
                // the point.
                var t = new Vector2(next.x - prev.x, next.z - prev.z).normalized;
                var side = new Vector2(t.y, -t.x);
                // Max keeps the divisor at least 1, so a single-point path gives q = 0 instead of
                // dividing by zero.
                float q = i / (float)Mathf.Max(p.Count - 1, 1);
                float s = Mathf.Clamp01(q / 0.3f);
                // A smoothstep over the first 30% of the path. At q = 0.15, the upper stream's
                // half-width is 2.8, halfway between 2.4 and 3.2.
                float half = Mathf.Lerp(fromHalf, toHalf, s * s * (3f - 2f * s));
                // Accumulates half of the horizontal step length and ignores height. With the /4
                // below, the texture repeats every 8 units of path.
                if (i > 0) u += new Vector2(p[i].x - prev.x, p[i].z - prev.z).magnitude * 0.5f;
                // Both edge vertices take the centre point's height, so the ribbon is flat across
                // its width.
                v.Add(new Vector3(p[i].x + side.x * half, p[i].y, p[i].z + side.y * half));
                v.Add(new Vector3(p[i].x - side.x * half, p[i].y, p[i].z - side.y * half));
                uv.Add(new Vector2(0f, u / 4f));
                uv.Add(new Vector2(1f, u / 4f));
            }
            var tri = new List<int>();
            for (int i = 0; i < p.Count - 1; i++)
            {
                int b = i * 2;
                AddUp(v, tri, b, b + 2, b + 1);
                AddUp(v, tri, b + 1, b + 2, b + 3);
            }
            var mesh = new Mesh { name = "dglStream" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            return mesh;
        }

        // лицом вверх — ручей и лужа должны быть видны сверху
        static void AddUp(List<Vector3> pts, List<int> idx, int a, int b, int c)
        {
            // порядок по имени индекса бессмыслен: у получившегося треугольника нормаль может получиться вниз
            if (Vector3.Cross(pts[b] - pts[a], pts[c] - pts[a]).y >= 0f)
            {
                // Kept when the cross product's y is ≥ 0, which includes degenerate triangles;
                // otherwise b and c are swapped.
                idx.Add(a);
                idx.Add(b);
                idx.Add(c);
            }
            else
            {
                idx.Add(a);
                idx.Add(c);
                idx.Add(b);
            }
        }

        /// <summary>
        /// A flat fan of 20 rim points around center. The radius wobbles ±12% in three lobes, with
        /// a random phase; radius 4 ranges from 3.52 to 4.48. The UVs follow a perfect circle and
        /// ignore the wobble.
        /// </summary>
        static Mesh Disc(Vector3 center, float radius, GRng rng)
        {
            const int n = 20;
            var v = new List<Vector3> { center };
            var uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            float phase = rng.Next01() * Mathf.PI * 2f;
            for (int i = 0; i < n; i++)
            {
                float a = Mathf.PI * 2f * i / n;
                float r = radius * (1f + 0.12f * Mathf.Sin(a * 3f + phase));
                v.Add(center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            var tri = new List<int>();
            for (int i = 0; i < n; i++)
                AddUp(v, tri, 0, 1 + (i + 1) % n, 1 + i);
            var mesh = new Mesh { name = "dglPool" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            return mesh;
        }
    }

    /// <summary>
    /// Each frame, shifts each material's _MainTex v offset to -Time.time × speed[i], so the offset
    /// depends only on elapsed time. Null or destroyed materials are skipped.
    /// </summary>
    public class LavaScroll : MonoBehaviour
    {
        public Material[] mats;
        public float[] speed;
        void Update()
        {
            if (mats == null) return;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i]) mats[i].SetTextureOffset("_MainTex", new Vector2(0f, -Time.time * speed[i]));
        }
    }
}
