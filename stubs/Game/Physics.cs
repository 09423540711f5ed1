// Stand-in for UnityEngine's physics (not Unity): colliders, rigidbodies that do not simulate, queries against the colliders, trigger messages once a frame.
// Simplified: SphereCast and CheckCapsule march a sphere in half-radius steps (a SphereCast hit's point is the sphere's leading point); a convex MeshCollider is the 26-sided hull (k-DOP) round its vertices;
// in a trigger pair two colliders that are neither sphere nor capsule meet as boxes, a mesh as its world box; shear from non-uniform parents is ignored.
// Queries look only at the colliders in the cells of a grid over x and z that they reach; the grid is rebuilt when a collider is made or set, a transform moves or a mesh changes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Knows only the built-in layer names, so a layer named in the project's settings gives an
        /// empty string here, where Unity returns that name.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < builtIn.Length ? builtIn[layer] : "";
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
    }

    public abstract class Collider : Component
    {
        static int made;
        internal static int changes; // bumped when a collider is made or set, so the grid is rebuilt
        internal static readonly List<Collider> colliders = new List<Collider>();
        [NonSerialized] internal readonly int id = made++;
        [NonSerialized] internal int seen; // the last query that met it in the grid
        [NonSerialized] bool unbuilt = true;
        internal bool dirty { get => unbuilt; set { unbuilt = value; if (value) changes++; } }
        [NonSerialized] internal Vector3 lo, hi; // world box, empty until built
        [NonSerialized] (Transform t, Vector3 p, Quaternion r, Vector3 s)[] chain;
        bool on = true, trigger;

        protected Collider() { colliders.Add(this); changes++; }
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get => trigger; set => trigger = value; }

        // Rebuilds the world shape when a transform up the chain (its local pose or parent), a setting or the mesh has changed.
        internal void Refresh()
        {
            if (!dirty && !Stale() && !Moved()) return;
            var list = new List<(Transform, Vector3, Quaternion, Vector3)>();
            for (Transform t = transform; !(t is null); t = t.parentField) list.Add((t, t.localPosition, t.localRotation, t.localScale));
            chain = list.ToArray();
            dirty = false;
            Build(transform.rotation, transform.lossyScale);
        }

        bool Moved()
        {
            int i = 0;
            for (Transform t = transform; !(t is null); t = t.parentField, i++)
            {
                if (i == chain.Length) return true;
                ref var k = ref chain[i];
                Quaternion r = t.localRotation;
                if (!ReferenceEquals(k.t, t) || !k.p.Equals(t.localPosition) || !k.s.Equals(t.localScale) || k.r.x != r.x || k.r.y != r.y || k.r.z != r.z || k.r.w != r.w)
                    return true;
            }
            return i != chain.Length;
        }

        internal virtual bool Stale() => false;
        internal abstract void Build(Quaternion rot, Vector3 scale);
        // The nearest entry of the ray within max; a ray starting inside a solid does not hit it, as in Unity.
        internal abstract bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n);
        // Whether a sphere at p with radius r touches the collider.
        internal abstract bool Touches(Vector3 p, float r);
        // Sphere and capsule: the core segment and radius.
        internal virtual bool Round(out Vector3 a, out Vector3 b, out float r) { a = b = default; r = 0; return false; }
        // Centre and half axes of the collider's box; the world box unless overridden.
        internal virtual Vector3[] Box() => new[] { (lo + hi) * 0.5f, new Vector3((hi.x - lo.x) * 0.5f, 0, 0), new Vector3(0, (hi.y - lo.y) * 0.5f, 0), new Vector3(0, 0, (hi.z - lo.z) * 0.5f) };

        internal static float At(Vector3 v, int k) => k == 0 ? v.x : k == 1 ? v.y : v.z;
        internal static Vector3 Unit(int k) => k == 0 ? Vector3.right : k == 1 ? Vector3.up : Vector3.forward;
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        // Narrows [t0, t1] to where the ray lies between lo and hi along one axis (o and d projected on it); k becomes the entering axis.
        internal static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1, ref int enter, int k)
        {
            if (Math.Abs(d) < 1e-12f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            if (a > t0) { t0 = a; enter = k; }
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        // The first hit of a ray from outside a sphere.
        internal static bool HitSphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), q = Vector3.Dot(m, m) - r * r, disc = b * b - q;
            t = -b - (float)Math.Sqrt(Math.Max(disc, 0f));
            return q > 0f && b < 0f && disc >= 0f;
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 middle, extent = Vector3.one;
        [NonSerialized] Vector3 wc, half;
        [NonSerialized] Quaternion rot, inv;
        public Vector3 center { get => middle; set { middle = value; dirty = true; } }
        public Vector3 size { get => extent; set { extent = value; dirty = true; } }

        internal override void Build(Quaternion r, Vector3 s)
        {
            rot = r; inv = Quaternion.Inverse(r);
            wc = transform.TransformPoint(middle);
            half = Abs(Vector3.Scale(s, extent)) * 0.5f;
            Vector3 e = Abs(r * new Vector3(half.x, 0, 0)) + Abs(r * new Vector3(0, half.y, 0)) + Abs(r * new Vector3(0, 0, half.z));
            lo = wc - e; hi = wc + e;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Vector3 lo3 = inv * (o - wc), ld = inv * d;
            float t1 = max;
            int k = -1;
            t = 0f; n = default;
            for (int i = 0; i < 3; i++)
                if (!Slab(At(lo3, i), At(ld, i), -At(half, i), At(half, i), ref t, ref t1, ref k, i)) return false;
            if (k < 0) return false;
            n = rot * (Unit(k) * -Math.Sign(At(ld, k)));
            return true;
        }

        internal override bool Touches(Vector3 p, float r)
        {
            Vector3 q = Abs(inv * (p - wc)) - half;
            return Vector3.Max(q, Vector3.zero).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f) <= r;
        }

        internal override Vector3[] Box() => new[] { wc, rot * new Vector3(half.x, 0, 0), rot * new Vector3(0, half.y, 0), rot * new Vector3(0, 0, half.z) };
    }

    public class SphereCollider : Collider
    {
        Vector3 middle;
        float size = 0.5f;
        [NonSerialized] Vector3 wc;
        [NonSerialized] float wr;
        public Vector3 center { get => middle; set { middle = value; dirty = true; } }
        public float radius { get => size; set { size = value; dirty = true; } }

        internal override void Build(Quaternion r, Vector3 s)
        {
            wc = transform.TransformPoint(middle);
            s = Abs(s);
            wr = size * Math.Max(s.x, Math.Max(s.y, s.z));
            lo = wc - Vector3.one * wr; hi = wc + Vector3.one * wr;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            bool hit = HitSphere(o, d, wc, wr, out t) && t <= max;
            n = (o + d * t - wc) / wr;
            return hit;
        }

        internal override bool Touches(Vector3 p, float r) => (p - wc).magnitude <= wr + r;
        internal override bool Round(out Vector3 a, out Vector3 b, out float r) { a = b = wc; r = wr; return true; }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 middle;
        float size = 0.5f, length = 2f;
        int axis = 1;
        [NonSerialized] Vector3 wa, wb;
        [NonSerialized] float wr;
        public Vector3 center { get => middle; set { middle = value; dirty = true; } }
        public float radius { get => size; set { size = value; dirty = true; } }
        public float height { get => length; set { length = value; dirty = true; } }
        public int direction { get => axis; set { axis = value; dirty = true; } }

        internal override void Build(Quaternion r, Vector3 s)
        {
            s = Abs(s);
            wr = size * (axis == 0 ? Math.Max(s.y, s.z) : axis == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y));
            Vector3 c = transform.TransformPoint(middle), along = r * Unit(axis) * Math.Max(length * At(s, axis) * 0.5f - wr, 0f);
            wa = c - along; wb = c + along;
            lo = Vector3.Min(wa, wb) - Vector3.one * wr; hi = Vector3.Max(wa, wb) + Vector3.one * wr;
        }

        // The nearest of the two end spheres and the side of the cylinder between them.
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = default;
            if (Touches(o, 0f)) return false;
            foreach (Vector3 c in new[] { wa, wb })
                if (HitSphere(o, d, c, wr, out float ts) && ts < t) { t = ts; n = (o + d * ts - c) / wr; }
            Vector3 ba = wb - wa, oa = o - wa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard, qb = baba * Vector3.Dot(d, oa) - baoa * bard, qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - wr * wr * baba;
            float disc = qb * qb - qa * qc;
            if (baba > 1e-12f && qa > 1e-9f && disc >= 0f)
            {
                float tb = (-qb - (float)Math.Sqrt(disc)) / qa, y = baoa + tb * bard;
                if (tb >= 0f && y > 0f && y < baba && tb < t) { t = tb; n = (o + d * tb - (wa + ba * (y / baba))) / wr; }
            }
            return t <= max;
        }

        internal override bool Touches(Vector3 p, float r) => (p - OnSegment(p, wa, wb)).magnitude <= wr + r;
        internal override bool Round(out Vector3 a, out Vector3 b, out float r) { a = wa; b = wb; r = wr; return true; }
    }

    public class MeshCollider : Collider
    {
        static readonly Vector3[] dirs = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 1, 0), new Vector3(1, -1, 0),
            new Vector3(1, 0, 1), new Vector3(1, 0, -1), new Vector3(0, 1, 1), new Vector3(0, 1, -1), new Vector3(1, 1, 1), new Vector3(1, 1, -1),
            new Vector3(1, -1, 1), new Vector3(-1, 1, 1) }.Select(v => v.normalized).ToArray();
        Mesh mesh;
        bool hull;
        [NonSerialized] int built = -1;
        [NonSerialized] Vector3[] wv;
        [NonSerialized] int[] tris, start, cells;
        [NonSerialized] float[] min, max;
        [NonSerialized] float cell;
        [NonSerialized] int nx, nz;
        public Mesh sharedMesh { get => mesh; set { mesh = value; dirty = true; } }
        public bool convex { get => hull; set { hull = value; dirty = true; } }

        internal override bool Stale() => !(mesh is null) && mesh.version != built;

        // World vertices; a convex collider keeps its hull's extent along each direction, any other a grid of its triangles over x and z.
        internal override void Build(Quaternion r, Vector3 s)
        {
            built = mesh is null ? -1 : mesh.version;
            wv = mesh is null ? new Vector3[0] : mesh.verts.Select(transform.TransformPoint).ToArray();
            tris = mesh is null ? new int[0] : mesh.tris;
            lo = Vector3.one * float.PositiveInfinity; hi = -lo;
            foreach (Vector3 v in wv) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            if (wv.Length == 0) return;
            if (hull)
            {
                min = dirs.Select(n => wv.Min(v => Vector3.Dot(v, n))).ToArray();
                max = dirs.Select(n => wv.Max(v => Vector3.Dot(v, n))).ToArray();
                return;
            }
            int count = tris.Length / 3, g = Mathf.Clamp((int)Math.Sqrt(count / 2.0), 1, 256);
            cell = Math.Max(Math.Max(hi.x - lo.x, hi.z - lo.z) / g, 1e-3f) * 1.0001f;
            nx = Math.Max(1, (int)Math.Ceiling((hi.x - lo.x) / cell)); nz = Math.Max(1, (int)Math.Ceiling((hi.z - lo.z) / cell));
            start = new int[nx * nz + 1];
            for (int pass = 0; pass < 2; pass++)
            {
                var fill = pass == 1 ? (int[])start.Clone() : null;
                if (pass == 1) cells = new int[start[nx * nz]];
                for (int i = 0; i < count; i++)
                {
                    Vector3 a = wv[tris[i * 3]], b = wv[tris[i * 3 + 1]], c = wv[tris[i * 3 + 2]];
                    Span(Math.Min(a.x, Math.Min(b.x, c.x)), Math.Max(a.x, Math.Max(b.x, c.x)), Math.Min(a.z, Math.Min(b.z, c.z)), Math.Max(a.z, Math.Max(b.z, c.z)),
                        out int x0, out int x1, out int z0, out int z1);
                    for (int z = z0; z <= z1; z++)
                        for (int x = x0; x <= x1; x++)
                            if (pass == 0) start[z * nx + x + 1]++;
                            else cells[fill[z * nx + x]++] = i;
                }
                if (pass == 0) for (int k = 0; k < nx * nz; k++) start[k + 1] += start[k];
            }
        }

        void Span(float xa, float xb, float za, float zb, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = Mathf.Clamp((int)((xa - lo.x) / cell), 0, nx - 1); x1 = Mathf.Clamp((int)((xb - lo.x) / cell), 0, nx - 1);
            z0 = Mathf.Clamp((int)((za - lo.z) / cell), 0, nz - 1); z1 = Mathf.Clamp((int)((zb - lo.z) / cell), 0, nz - 1);
        }

        internal override bool Ray(Vector3 o, Vector3 d, float range, out float t, out Vector3 n)
        {
            t = 0f; n = default;
            float t1 = range;
            int k = -1, dummy = 0;
            if (hull)
            {
                for (int i = 0; i < dirs.Length; i++)
                    if (!Slab(Vector3.Dot(o, dirs[i]), Vector3.Dot(d, dirs[i]), min[i], max[i], ref t, ref t1, ref k, i)) return false;
                if (k >= 0) n = dirs[k] * -Math.Sign(Vector3.Dot(d, dirs[k]));
                return k >= 0;
            }
            float t0 = 0f;
            for (int i = 0; i < 3; i++)
                if (!Slab(At(o, i), At(d, i), At(lo, i), At(hi, i), ref t0, ref t1, ref dummy, i)) return false;
            // Walks the grid cells under the ray, nearest first, and stops once a hit lies inside the cell just searched.
            float px = o.x + d.x * t0 - lo.x, pz = o.z + d.z * t0 - lo.z;
            int ix = Mathf.Clamp((int)(px / cell), 0, nx - 1), iz = Mathf.Clamp((int)(pz / cell), 0, nz - 1), sx = d.x > 0 ? 1 : -1, sz = d.z > 0 ? 1 : -1;
            float tx = Math.Abs(d.x) < 1e-9f ? float.PositiveInfinity : t0 + ((ix + (sx > 0 ? 1 : 0)) * cell - px) / d.x;
            float tz = Math.Abs(d.z) < 1e-9f ? float.PositiveInfinity : t0 + ((iz + (sz > 0 ? 1 : 0)) * cell - pz) / d.z;
            float best = range;
            bool hit = false;
            while (true)
            {
                int c = iz * nx + ix;
                for (int j = start[c]; j < start[c + 1]; j++)
                    if (Triangle(o, d, cells[j], out float th, out Vector3 nh) && th <= best) { best = th; n = nh; hit = true; }
                float exit = Math.Min(tx, tz);
                if (hit && best <= exit || exit > t1) break;
                if (tx < tz) { ix += sx; tx += cell / Math.Abs(d.x); } else { iz += sz; tz += cell / Math.Abs(d.z); }
                if (ix < 0 || iz < 0 || ix >= nx || iz >= nz) break;
            }
            t = best;
            return hit;
        }

        // Möller–Trumbore; only the front face counts, as Unity's queries skip back faces of mesh colliders.
        bool Triangle(Vector3 o, Vector3 d, int i, out float t, out Vector3 n)
        {
            Vector3 a = wv[tris[i * 3]], e1 = wv[tris[i * 3 + 1]] - a, e2 = wv[tris[i * 3 + 2]] - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            t = 0f; n = default;
            if (det <= 0f) return false;
            Vector3 s = o - a, q = Vector3.Cross(s, e1);
            float u = Vector3.Dot(s, p) / det, v = Vector3.Dot(d, q) / det;
            t = Vector3.Dot(e2, q) / det;
            if (u < 0f || v < 0f || u + v > 1f || t < 0f) return false;
            n = Vector3.Cross(e1, e2).normalized;
            return true;
        }

        internal override bool Touches(Vector3 p, float r)
        {
            if (hull)
            {
                for (int i = 0; i < dirs.Length; i++)
                {
                    float s = Vector3.Dot(p, dirs[i]);
                    if (s - max[i] > r || min[i] - s > r) return false;
                }
                return true;
            }
            if (p.x + r < lo.x || p.x - r > hi.x || p.y + r < lo.y || p.y - r > hi.y || p.z + r < lo.z || p.z - r > hi.z) return false;
            Span(p.x - r, p.x + r, p.z - r, p.z + r, out int x0, out int x1, out int z0, out int z1);
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    for (int j = start[z * nx + x]; j < start[z * nx + x + 1]; j++)
                        if (Distance(p, cells[j]) <= r) return true;
            return false;
        }

        // From p to the triangle: to its plane when p lies over it, else to the nearest edge.
        float Distance(Vector3 p, int i)
        {
            Vector3 a = wv[tris[i * 3]], b = wv[tris[i * 3 + 1]], c = wv[tris[i * 3 + 2]], n = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= 0f && Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= 0f
                && Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= 0f && n.sqrMagnitude > 0f)
                return Math.Abs(Vector3.Dot(p - a, n)) / n.magnitude;
            return Math.Min((p - OnSegment(p, a, b)).magnitude, Math.Min((p - OnSegment(p, b, c)).magnitude, (p - OnSegment(p, c, a)).magnitude));
        }
    }

    public static class Physics
    {
        static Dictionary<(int, int), (Collider a, Collider b)> touching = new Dictionary<(int, int), (Collider, Collider)>();

        /// <summary>
        /// Stored only: no rigidbody here is moved by it, while Unity accelerates every
        /// non-kinematic Rigidbody that uses gravity by this vector.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// Does nothing, because queries here notice moved transforms themselves by comparing
        /// Transform.moves before each search; Unity uses this call to push pending transform
        /// changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // The grid: square cells over x and z from (gx, gz), each listing the colliders whose world box reaches it.
        static List<Collider>[] grid;
        static MeshCollider[] meshes = new MeshCollider[0];
        static float gx, gz, gx1, gz1, cell;
        static int gn, gm, movesSeen = -1, changesSeen = -1, query;

        // Refreshes every collider and rebuilds the grid once a collider, transform or mesh has changed since the last build.
        static void Index()
        {
            if (movesSeen == Transform.moves && changesSeen == Collider.changes && meshes.All(m => !m.Stale())) return;
            var live = new List<Collider>();
            foreach (Collider c in Collider.colliders)
                if (!c.destroyed) { c.Refresh(); if (c.lo.x <= c.hi.x && c.lo.z <= c.hi.z) live.Add(c); }
            movesSeen = Transform.moves; changesSeen = Collider.changes;
            meshes = Collider.colliders.OfType<MeshCollider>().Where(m => !m.destroyed).ToArray();
            gx = gz = float.PositiveInfinity; gx1 = gz1 = float.NegativeInfinity;
            foreach (Collider c in live) { gx = Math.Min(gx, c.lo.x); gz = Math.Min(gz, c.lo.z); gx1 = Math.Max(gx1, c.hi.x); gz1 = Math.Max(gz1, c.hi.z); }
            cell = Math.Max(Math.Max(gx1 - gx, gz1 - gz) / Mathf.Clamp((int)Math.Sqrt(live.Count), 1, 256), 1e-3f) * 1.0001f;
            gn = Cell(gx1, gx, int.MaxValue) + 1; gm = Cell(gz1, gz, int.MaxValue) + 1;
            grid = new List<Collider>[gn * gm];
            foreach (Collider c in live)
                for (int j = Cell(c.lo.z, gz, gm); j <= Cell(c.hi.z, gz, gm); j++)
                    for (int i = Cell(c.lo.x, gx, gn); i <= Cell(c.hi.x, gx, gn); i++)
                        (grid[j * gn + i] ??= new List<Collider>()).Add(c);
        }

        static int Cell(float v, float from, int n) => Mathf.Clamp((int)((v - from) / cell), 0, n - 1);
        static float On(Vector3 o, Vector3 d, float t, int k) => Math.Abs(Collider.At(d, k)) < 1e-12f ? Collider.At(o, k) : Collider.At(o, k) + Collider.At(d, k) * t;

        // The live, enabled, active colliders on the mask whose world box passes the test, among those in the cells that
        // the path o + d t, t0 <= t <= t1, widened by pad, crosses; newest first, as they were made.
        static List<Collider> Near(int mask, QueryTriggerInteraction q, Vector3 o, Vector3 d, float t0, float t1, float pad, Func<Collider, bool> test)
        {
            Index();
            var list = new List<Collider>();
            int k = 0, now = ++query;
            pad += 0.05f;
            if (!Collider.Slab(o.x, d.x, gx - pad, gx1 + pad, ref t0, ref t1, ref k, 0) || !Collider.Slab(o.z, d.z, gz - pad, gz1 + pad, ref t0, ref t1, ref k, 2)) return list;
            float za = On(o, d, t0, 2), zb = On(o, d, t1, 2);
            for (int j = Cell(Math.Min(za, zb) - pad, gz, gm); j <= Cell(Math.Max(za, zb) + pad, gz, gm); j++)
            {
                // The part of the path over this row of cells.
                float a = t0, b = t1;
                if (!Collider.Slab(o.z, d.z, gz + j * cell - pad, gz + (j + 1) * cell + pad, ref a, ref b, ref k, 2)) continue;
                float xa = On(o, d, a, 0), xb = On(o, d, b, 0);
                for (int i = Cell(Math.Min(xa, xb) - pad, gx, gn); i <= Cell(Math.Max(xa, xb) + pad, gx, gn); i++)
                    foreach (Collider c in grid[j * gn + i] ?? Enumerable.Empty<Collider>())
                    {
                        if (c.seen == now) continue;
                        c.seen = now;
                        // UseGlobal is treated like Collide because no queriesHitTriggers setting
                        // exists here; Unity reads that setting for UseGlobal, and it is true by
                        // default, so the results agree only while it stays at its default.
                        if (c.destroyed || !c.enabled || (mask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                        if (test(c) && c.gameObject.activeInHierarchy) list.Add(c);
                    }
            }
            list.Sort((x, y) => y.id.CompareTo(x.id));
            return list;
        }

        static Func<Collider, bool> Inside(Vector3 lo, Vector3 hi) =>
            c => c.lo.x <= hi.x && c.hi.x >= lo.x && c.lo.y <= hi.y && c.hi.y >= lo.y && c.lo.z <= hi.z && c.hi.z >= lo.z;

        static IEnumerable<RaycastHit> Hits(Vector3 o, Vector3 d, float max, int mask, QueryTriggerInteraction q)
        {
            d = d.normalized;
            foreach (Collider c in Near(mask, q, o, d, 0f, max, 0f, x =>
            {
                float t0 = 0f, t1 = max;
                int k = 0;
                for (int i = 0; i < 3; i++)
                    if (!Collider.Slab(Collider.At(o, i), Collider.At(d, i), Collider.At(x.lo, i), Collider.At(x.hi, i), ref t0, ref t1, ref k, i)) return false;
                return true;
            }))
                if (c.Ray(o, d, max, out float t, out Vector3 n))
                    yield return new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c };
        }

        static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (RaycastHit h in hits)
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }

        /// <summary>
        /// Every argument is required in these overloads, whereas Unity also offers overloads that
        /// default maxDistance to infinity, the layer mask to the default raycast layers and the
        /// trigger setting to UseGlobal.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Nearest(Hits(origin, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Hits(origin, direction, maxDistance, layerMask, q).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Near(layerMask, q, position, Vector3.zero, 0f, 0f, radius, Inside(position - Vector3.one * radius, position + Vector3.one * radius)).Any(c => c.Touches(position, radius));

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) =>
            Near(layerMask, q, start, end - start, 0f, 1f, radius, Inside(Vector3.Min(start, end) - Vector3.one * radius, Vector3.Max(start, end) + Vector3.one * radius))
                .Any(c => Sweep(c, start, end, radius));

        // The sphere moves until it first touches a collider it did not touch at the start; the contact is refined by halving.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized, end = origin + d * maxDistance;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Near(layerMask, q, origin, d, 0f, maxDistance, radius, Inside(Vector3.Min(origin, end) - Vector3.one * radius, Vector3.Max(origin, end) + Vector3.one * radius)))
            {
                if (c.Touches(origin, radius)) continue;
                float step = Math.Max(radius * 0.5f, 1e-3f), limit = Math.Min(maxDistance, (c.hi - c.lo).magnitude + (origin - c.lo).magnitude + radius);
                for (float from = 0f, t = Math.Min(step, limit); from < limit; from = t, t = Math.Min(t + step, limit))
                    if (c.Touches(origin + d * t, radius))
                    {
                        for (int i = 0; i < 12; i++)
                            if (c.Touches(origin + d * ((from + t) * 0.5f), radius)) t = (from + t) * 0.5f; else from = (from + t) * 0.5f;
                        // The normal is always the reversed cast direction here, while Unity
                        // reports the surface normal at the contact point.
                        hits.Add(new RaycastHit { point = origin + d * (t + radius), normal = -d, distance = t, collider = c });
                        break;
                    }
            }
            return Nearest(hits, out hitInfo);
        }

        // Spheres along the segment in half-radius steps.
        static bool Sweep(Collider c, Vector3 a, Vector3 b, float r)
        {
            int steps = (int)Math.Ceiling((b - a).magnitude / Math.Max(r * 0.5f, 1e-3f));
            for (int i = 0; i <= steps; i++)
                if (c.Touches(Vector3.Lerp(a, b, steps == 0 ? 0f : (float)i / steps), r)) return true;
            return false;
        }

        static bool Overlap(Collider a, Collider b)
        {
            if (b.Round(out Vector3 p, out Vector3 e, out float r)) return Sweep(a, p, e, r);
            if (a.Round(out p, out e, out r)) return Sweep(b, p, e, r);
            // Two boxes: separated when some face axis or edge cross product parts them.
            Vector3[] x = a.Box(), y = b.Box();
            var axes = new List<Vector3> { x[1], x[2], x[3], y[1], y[2], y[3] };
            for (int i = 1; i < 4; i++) for (int j = 1; j < 4; j++) axes.Add(Vector3.Cross(x[i], y[j]));
            foreach (Vector3 l in axes)
                if (l.sqrMagnitude > 1e-12f && Math.Abs(Vector3.Dot(y[0] - x[0], l)) >
                    Enumerable.Range(1, 3).Sum(i => Math.Abs(Vector3.Dot(x[i], l)) + Math.Abs(Vector3.Dot(y[i], l)))) return false;
            return true;
        }

        // An object whose colliders can set off a trigger: it has a Rigidbody on itself or above, or is a character body.
        static bool Body(GameObject go)
        {
            foreach (Component k in go.comps)
                if (k is Rigidbody || k.GetType().Name == "CharacterBody" || k.GetType().Name == "CharacterMotor") return true;
            return go.GetComponentInParent<Rigidbody>(true) != null;
        }

        // Once a frame: OnTriggerEnter, Stay and Exit to both sides of each pair of a trigger and a body that overlap.
        internal static void DispatchTriggers()
        {
            // Unity sends these messages after each physics step, which can run zero or several
            // times in one frame, not once per frame as here.
            var now = new Dictionary<(int, int), (Collider a, Collider b)>();
            Collider.colliders.RemoveAll(c => c.destroyed);
            var triggers = Collider.colliders.Where(c => c.isTrigger && Live(c)).ToList();
            var memo = new Dictionary<GameObject, bool>();
            var bodies = triggers.Count == 0 ? triggers : Collider.colliders.Where(c => Live(c)
                && (memo.TryGetValue(c.gameObject, out bool b) ? b : memo[c.gameObject] = Body(c.gameObject))).ToList();
            foreach (Collider c in triggers.Concat(bodies)) c.Refresh();
            foreach (Collider t in triggers)
                foreach (Collider o in bodies)
                    if (o.gameObject != t.gameObject && Inside(t.lo, t.hi)(o) && Overlap(t, o))
                        now[t.id < o.id ? (t.id, o.id) : (o.id, t.id)] = (t, o);
            foreach (var pair in now) Both(pair.Value, touching.ContainsKey(pair.Key) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching)
                if (!now.ContainsKey(pair.Key) && Live(pair.Value.a) && Live(pair.Value.b)) Both(pair.Value, "OnTriggerExit");
            touching = now;
        }

        // A collider that takes part in triggers; one disabled, deactivated or destroyed inside a trigger gets no exit, as in Unity.
        static bool Live(Collider c) => c && c.enabled && c.gameObject.activeInHierarchy;

        static void Both((Collider a, Collider b) pair, string message)
        {
            foreach ((Collider to, Collider other) in new[] { (pair.a, pair.b), (pair.b, pair.a) })
                foreach (Component c in to.gameObject.comps.ToArray())
                    if (c is MonoBehaviour) Component.Send(c, message, other);
        }
    }
}
