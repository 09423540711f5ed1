/*
 * Loads triangle models stored in the assembly as `.smesh` resources, caches them, and serves both
 * drawing and geometric queries from the same data. `Res` finds a resource stream by name suffix,
 * `Get` parses it into a `Model` and caches it, and every public method goes through `Get`.
 * `Height`, `Inside` and `Edge` read the collision triangles and silhouette in model coordinates.
 * `Spawn` lazily builds one `Mesh` and `Material` per model and reuses them for every copy, while
 * `AddSolid` transforms the collision triangles with the same basis so collisions line up with
 * what is drawn. `Tubes` gathers polyline tubes into shared lists and builds them into one mesh
 * whose material comes from the `Mat` cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace DeadGodLocations;

/// <summary>Гладкие меши из ресурсов сборки (<c>.smesh</c>) с их текстурами.
///
/// <para>Из этого же файла берётся <b>геометрия столкновений</b>: <c>AddSolid</c> отдаёт
/// треугольники в той же системе координат, в которой их рисует <c>Spawn</c>.</para></summary>
public static class Smooth
{
    /// <summary>
    /// Keyed by model name. A missing or unreadable file is stored as null, so later calls return
    /// at once instead of reading the resource again.
    /// </summary>
    static readonly Dictionary<string, Model> cache = new();

    /// <summary>
    /// `v`, `n` and `uv` are parallel per-vertex arrays and `idx` is a flat triangle index list.
    /// `mesh` and `mat` stay null until the first `Spawn`, which then shares them with every copy.
    /// </summary>
    class Model
    {
        public Vector3[] v, n;
        public Vector2[] uv;
        public int[] idx;
        /// <summary>Геометрия СТОЛКНОВЕНИЙ: по три вершины на треугольник подряд,
        /// координаты В МОДЕЛИ, как v/n.</summary>
        public Vector3[] col;
        public Mesh mesh;
        public Material mat;
        public Color flat;
        /// <summary>Силуэт сечения объекта по секторам угла. Индекс = угол/(2π)*SilhouetteN.</summary>
        public float[] edge;
    }

    /// <summary>Число секторов силуэта сечения.</summary>
    const int SilhouetteN = 72;

    /// <summary>
    /// Returns the first manifest resource whose name ends with "." plus `file`, or null when none
    /// does. The caller owns the returned stream and disposes it.
    /// </summary>
    static Stream Res(string file)
    {
        var asm = typeof(Smooth).Assembly;
        // Искать по суффиксу, а не по точному имени: пространство имён ресурса может отличаться.
        foreach (var r in asm.GetManifestResourceNames())
            if (r.EndsWith("." + file)) return asm.GetManifestResourceStream(r);
        return null;
    }

    /// <summary>
    /// Binary layout: the 4 chars "DGLM", int version 2, then three ints for vertex count, index
    /// count and collision vertex count. Next come `SilhouetteN` floats, 8 floats per vertex
    /// (position, normal, uv), the indices as ints, and 3 floats per collision vertex. Any
    /// exception, such as a bad header or a truncated stream, makes the result null.
    /// </summary>
    static Model Get(string name)
    {
        if (cache.TryGetValue(name, out var m)) return m;
        m = null;
        try
        {
            using var st = Res(name + ".smesh");
            if (st != null)
            {
                using var br = new BinaryReader(st);
                // A wrong magic or version throws, and the catch below turns that into a cached
                // null.
                if (new string(br.ReadChars(4)) != "DGLM" || br.ReadInt32() != 2)
                    throw new Exception("плохой smesh");
                // `nt` counts indices rather than triangles, and `nc` counts collision vertices,
                // three per triangle.
                int nv = br.ReadInt32(), nt = br.ReadInt32(), nc = br.ReadInt32();
                // Силуэт — в конце заголовка, ДО вершин.
                float[] edge = new float[SilhouetteN];
                for (int i = 0; i < SilhouetteN; i++) edge[i] = br.ReadSingle();
                m = new Model { edge = edge, v = new Vector3[nv], n = new Vector3[nv], uv = new Vector2[nv],
                    idx = new int[nt], col = new Vector3[nc] };
                for (int i = 0; i < nv; i++) { m.v[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    m.n[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    m.uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle()); }
                for (int i = 0; i < nt; i++) m.idx[i] = br.ReadInt32();
                // col — треугольники столкновений без индексов: col[3i], col[3i+1], col[3i+2].
                for (int i = 0; i < nc; i++) m.col[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Единый цвет для превью.
                m.flat = new Color(0.36f, 0.62f, 0.64f);
            }
        }
        catch { m = null; }
        // The result is cached even when it is null.
        cache[name] = m;
        return m;
    }

    /// <summary>
    /// True only when the resource exists and parsed without error.
    /// </summary>
    public static bool Has(string name) => Get(name) != null;

    /// <summary>Высота модели под (x,z): максимум по всем треугольникам col, внутрь которых
    /// точка попадает в плане. Макс, не первый попавшийся: треугольники могут лежать друг над
    /// другом. Нет попаданий — 0.</summary>
    public static float Height(string name, float x, float z)
    {
        var m = Get(name);
        if (m == null) return 0;
        // Starting at `float.MinValue` lets the end of the loop tell "no triangle hit" apart from
        // a real height.
        float h = float.MinValue;
        for (int t = 0; t + 2 < m.col.Length; t += 3)
        {
            var a = m.col[t]; var b = m.col[t + 1]; var c = m.col[t + 2];
            // `den` is twice the signed area of the triangle projected onto XZ. Near zero means
            // the triangle is vertical or degenerate in plan, so it cannot contain the point and
            // is skipped.
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) < 1e-9f) continue;
            // `u` and `v` are the barycentric weights of a and b, and c gets 1-u-v. Example:
            // a=(0,2,0), b=(1,0,0), c=(0,0,1) give den=1. The point (0.25,0.25) gives u=0.5 and
            // v=0.25, so the height is 0.5*2 = 1.
            float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / den;
            float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / den;
            if (u < -1e-4f || v < -1e-4f || u + v > 1 + 1e-4f) continue;
            h = Mathf.Max(h, u * a.y + v * b.y + (1 - u - v) * c.y);
        }
        // A miss returns 0, the same value as a missing model, so callers cannot tell a miss from
        // ground at height 0.
        return h == float.MinValue ? 0f : h;
    }

    /// <summary>Попадает ли (x,z) в плане хоть в один треугольник col — как <c>Height</c>,
    /// но без высоты.</summary>
    public static bool Inside(string name, float x, float z)
    {
        var m = Get(name);
        if (m == null) return false;
        // Uses the same test and tolerances as `Height`, but stops at the first triangle that
        // contains the point.
        for (int t = 0; t + 2 < m.col.Length; t += 3)
        {
            // Порядок вершин произвольный, поэтому проверка барицентрическая, как в Height.
            var a = m.col[t]; var b = m.col[t + 1]; var c = m.col[t + 2];
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) < 1e-9f) continue;
            float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / den;
            float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / den;
            if (u < -1e-4f || v < -1e-4f || u + v > 1 + 1e-4f) continue;
            return true;
        }
        return false;
    }

    /// <summary>Силуэт сечения в направлении (x,z) с интерполяцией между соседними секторами.
    /// Без модели — 1.</summary>
    public static float Edge(string name, float x, float z)
    {
        var m = Get(name);
        if (m == null || m.edge == null) return 1f;
        // Atan2 lies in [-π, π]. Adding π maps it to [0, 72], so sector 0 is the -x direction.
        // Example: direction (1,0) gives theta=36, which is exactly sector 36.
        float theta = (Mathf.Atan2(z, x) + Mathf.PI) / (2f * Mathf.PI) * SilhouetteN;
        int k = Mathf.FloorToInt(theta);
        float f = theta - k;
        // The double modulo keeps both indices in 0..71 when k is 72 or k+1 passes 71, so
        // interpolation wraps from sector 71 back to 0.
        return Mathf.Lerp(m.edge[((k % SilhouetteN) + SilhouetteN) % SilhouetteN], m.edge[(((k + 1) % SilhouetteN) + SilhouetteN) % SilhouetteN], f);
    }

    /// <summary>Точка модели в мир: базис right/up/fwd с масштабом по осям.</summary>
    static Vector3 To(Vector3 p, Vector3 at, Vector3 right, Vector3 up, Vector3 fwd, Vector3 scale)
        => at + right * (p.x * scale.x) + up * (p.y * scale.y) + fwd * (p.z * scale.z);

    /// <summary>Геометрия столкновений — ровно то, что рисует <see cref="Spawn"/>, в ТУ ЖЕ систему:
    /// модель-локальные вершины → те же множители и тот же базис. По 3 вершины на треугольник
    /// подряд.</summary>
    public static void AddSolid(List<Vector3> solid, string name, Vector3 at, Vector3 right, Vector3 scale, Vector3? upDir = null)
    {
        // fwd = right × up is the same forward axis `Spawn` uses. Model x, y and z map to right,
        // up and fwd, each scaled. The result matches `Spawn` when `right` is a unit vector
        // perpendicular to up, because `Spawn` builds its rotation from directions only while `To`
        // multiplies by the vectors as given.
        var m = Get(name);
        if (m == null || solid == null) return;
        var up = upDir ?? Vector3.up;
        var fwd = Vector3.Cross(right, up);
        for (int i = 0; i < m.col.Length; i++)
            solid.Add(To(m.col[i], at, right, up, fwd, scale));
    }

    /// <summary>Точки модели для превью с единым цветом: треугольники col, а если col нет —
    /// каждый четвёртый треугольник idx.</summary>
    public static void AddPreview(List<Vector3> v, List<Color> c, string name, Vector3 at, Vector3 right, Vector3 scale, Vector3? upDir = null)
    {
        // Adds vertices three per triangle with the model's flat color, using the same basis as
        // `AddSolid`.
        var m = Get(name);
        if (m == null) return;
        var up = upDir ?? Vector3.up;
        var fwd = Vector3.Cross(right, up);
        if (m.col.Length > 0)
        {
            for (int t = 0; t < m.col.Length; t++) { v.Add(To(m.col[t], at, right, up, fwd, scale)); c.Add(m.flat); }
            return;
        }
        // Each step of 12 indices covers four triangles, and only the first triangle of each step
        // is added.
        for (int q = 0; q < m.idx.Length; q += 12)
            for (int k = 0; k < 3 && q + k < m.idx.Length; k++)
            {
                v.Add(To(m.v[m.idx[q + k]], at, right, up, fwd, scale)); c.Add(m.flat);
            }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static GameObject Spawn(Transform parent, string name, Vector3 at, Vector3 right, Vector3 scale,
        int layer, bool shadows = true, Vector3? upDir = null)
    {
        var m = Get(name);
        if (m == null) return null;
        // The mesh is built once per model. UInt32 indices are chosen above 65000 vertices because
        // UInt16 indices cannot address more than 65536 vertices.
        if (!m.mesh)
        {
            m.mesh = new Mesh { name = "dglSmooth" + name, indexFormat = m.v.Length > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            m.mesh.vertices = m.v; m.mesh.normals = m.n; m.mesh.uv = m.uv; m.mesh.triangles = m.idx;
            m.mesh.RecalculateBounds();
            m.mesh.RecalculateTangents();
        }
        // Both textures are optional. `EmPower` is read only here, when the material is first
        // created, so later changes to it do not reach this model's material.
        if (!m.mat)
        {
            m.mat = new Material(Palette.Material) { name = "matDGLSmooth" + name };
            var tex = Load(name + ".png"); var em = Load(name + "_em.png");
            if (tex) m.mat.SetTexture("_MainTex", tex);
            if (em)
            {
                m.mat.SetTexture("_EmTex", em); m.mat.SetColor("_EmColor", Color.white); m.mat.SetFloat("_EmPower", EmPower);
                m.mat.SetFloat("_Smoothness", 0f); m.mat.SetFloat("_SpecularStrength", 0f);
                m.mat.EnableKeyword("EMISSION");
            }
        }
        var go = new GameObject("Smooth " + name);
        if (layer >= 0) go.layer = layer;
        // Parenting with worldPositionStays false and then setting `position` and `rotation`
        // places the object in world space regardless of the parent's transform.
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        var up = upDir ?? Vector3.up;
        // The forward axis is right × up, so model z maps to the same fwd axis that `To` uses for
        // the collision geometry.
        go.transform.rotation = Quaternion.LookRotation(Vector3.Cross(right, up), up);
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = m.mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = m.mat;
        mr.shadowCastingMode = shadows
            ? UnityEngine.Rendering.ShadowCastingMode.On
            : UnityEngine.Rendering.ShadowCastingMode.Off;
        // Коллайдер не ставим: столкновения даёт `Smooth.AddSolid`.
        return go;
    }

    /// <summary>
    /// Only checks that the resource exists, not that it decodes as an image.
    /// </summary>
    public static bool HasTex(string name)
    {
        using var st = Res(name + ".png");
        return st != null;
    }

    /// <summary>
    /// The key includes "@" plus `em` when one is given, so one texture with different emission
    /// powers gets separate materials. A negative `em` selects `EmPower`.
    /// </summary>
    static Material Mat(string name, float em = -1f)
    {
        string key = name + (em < 0 ? "" : "@" + em);
        // The `&& m` test uses Unity's destroyed-object check, so a material destroyed elsewhere
        // is rebuilt and replaced in the cache.
        if (mats.TryGetValue(key, out var m) && m) return m;
        m = new Material(Palette.Material) { name = "matDGLSmooth" + name };
        var tex = Load(name + ".png"); var emt = Load(name + "_em.png");
        if (tex) m.SetTexture("_MainTex", tex);
        m.SetFloat("_Smoothness", 0f); m.SetFloat("_SpecularStrength", 0f);
        if (emt)
        {
            m.SetTexture("_EmTex", emt); m.SetColor("_EmColor", Color.white);
            m.SetFloat("_EmPower", em < 0 ? EmPower : em);
            m.EnableKeyword("EMISSION");
        }
        mats[key] = m;
        return m;
    }

    /// <summary>
    /// The default emission power, read when a material is created, so it affects only materials
    /// made after a change.
    /// </summary>
    public static float EmPower = 0.32f;
    static readonly Dictionary<string, Material> mats = new();

    /// <summary>
    /// Each call creates a new texture and does no caching of its own. Callers rely on the model
    /// and `mats` caches to avoid reloading.
    /// </summary>
    static Texture2D Load(string file)
    {
        using var st = Res(file);
        if (st == null) return null;
        var buf = new byte[st.Length];
        // `Read` may return fewer bytes than requested, so the loop continues until the buffer is
        // full or the stream ends.
        for (int got = 0; got < buf.Length;) { int n = st.Read(buf, got, buf.Length - got); if (n <= 0) break; got += n; }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "texDGL" + file };
        // `LoadImage` replaces the 2x2 placeholder with the decoded size. A failed decode returns
        // null.
        if (!ImageConversion.LoadImage(t, buf, false)) return null;
        t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
        // Uploads the mipmaps and marks the texture non-readable, which releases the CPU-side
        // copy.
        t.Apply(true, true);
        return t;
    }

    /// <summary>Трубы вдоль ломаных: кольца вершин поперёк касательной, UV вдоль длины,
    /// торцевая крышка на конце. Все трубы собираются в один <c>Mesh</c>.</summary>
    public class Tubes
    {
        /// <param name="pts">точки оси; кольца перпендикулярны касательной в точке.</param>
        /// <param name="rad">радиус в каждой точке.</param>
        /// <param name="tile">длина в метрах на один шаг UV.</param>
        public void Add(IList<Vector3> pts, IList<float> rad, int sides, float tile)
        {
            // Fewer than two points add nothing. `rad` needs at least one entry per point.
            if (pts.Count < 2) return;
            int baseV = v.Count; float acc = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // Uses a central difference for the tangent. At the ends it becomes one-sided,
                // using points 0–1 or the last two points.
                var tan = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
                // Near-vertical tangents switch the reference to forward, so the cross product
                // does not collapse to zero.
                var up = Mathf.Abs(tan.y) > 0.95f ? Vector3.forward : Vector3.up;
                var x = Vector3.Cross(up, tan).normalized; var y = Vector3.Cross(tan, x);
                // `acc` is the arc length so far, and V = acc/tile. Example: tile=2 on a 5 m tube
                // runs V from 0 to 2.5.
                if (i > 0) acc += Vector3.Distance(pts[i], pts[i - 1]);
                // Each ring has sides+1 vertices. The first and last share a position but have U 0
                // and 1, so the texture wraps once around without a stretched seam.
                for (int s = 0; s <= sides; s++)
                {
                    float t = s * 6.28319f / sides;
                    var local = x * Mathf.Cos(t) + y * Mathf.Sin(t);
                    v.Add(pts[i] + local * rad[i]); n.Add(local); uv.Add(new Vector2((float)s / sides, acc / tile));
                }
            }
            // `staff` is the vertex stride from one ring to the next.
            int staff = sides + 1;
            for (int i = 0; i + 1 < pts.Count; i++) for (int s = 0; s < sides; s++)
            {
                // a and b lie on ring i, and c and d on ring i+1. The quad becomes triangles a-b-d
                // and a-d-c. Example: sides=8 and i=1, s=2 give a=baseV+11, b=+12, c=+20, d=+21.
                int a = baseV + i * staff + s; int b = a + 1; int c = a + staff; int d = c + 1;
                idx.Add(a); idx.Add(b); idx.Add(d); idx.Add(a); idx.Add(d); idx.Add(c);
            }
            // Торцевая крышка на последнем кольце.
            int last = v.Count; v.Add(pts[^1]); n.Add((pts[^1] - pts[^2]).normalized); uv.Add(new Vector2(.5f, acc / tile));
            // `endRing` is the first vertex of the last ring. The cap is a fan from that ring to
            // the centre vertex `last`, and only the end of the tube is capped.
            int endRing = baseV + (pts.Count - 1) * staff;
            for (int s = 0; s < sides; s++) { idx.Add(endRing + s); idx.Add(endRing + s + 1); idx.Add(last); }
        }

        /// <summary>
        /// Vertices accumulated so far from all `Add` calls.
        /// </summary>
        public int Count => v.Count;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public GameObject Build(Transform parent, string objName, string texName, int layer, bool shadows = true, float em = -1f)
        {
            // Returns null when no tube has been added.
            if (v.Count == 0) return null;
            var m = new Mesh { name = "dglTubes" + objName,
                indexFormat = v.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(idx, 0);
            m.RecalculateBounds(); m.RecalculateTangents();
            // Если первый треугольник смотрит против нормали своей вершины — разворачиваем все.
            var p0 = v[idx[0]]; var p1 = v[idx[1]]; var p2 = v[idx[2]];
            // Orientation is judged from the first triangle alone. If its face normal opposes its
            // vertex normal, the second and third index of every triangle are swapped, caps
            // included, and the triangles are uploaded again.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), n[idx[0]]) < 0)
            { for (int i = 0; i + 2 < idx.Count; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]); m.SetTriangles(idx, 0); }
            // The vertices are already in parent-local coordinates, so the object keeps its
            // default local transform under `parent`.
            var go = new GameObject(objName); if (layer >= 0) go.layer = layer; go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            // The material comes from the `Mat` cache, so every build with the same `texName` and
            // `em` shares one material.
            mr.sharedMaterial = Smooth.Mat(texName, em);
            mr.shadowCastingMode = shadows
                ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// These lists are never cleared, so each `Build` includes every tube added since this
        /// object was created.
        /// </summary>
        readonly List<Vector3> v = new(), n = new(); readonly List<Vector2> uv = new(); readonly List<int> idx = new();
    }
}
