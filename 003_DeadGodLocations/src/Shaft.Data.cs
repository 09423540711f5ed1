/*
 * Holds the shared state of the partial Shaft class: public lists of ledges, links and placement
 * spots, private scratch lists and the colour palette. The helpers here turn indices and
 * parameters into positions. Clear rejects a candidate point that crowds a ledge, a giant top or
 * the start layout. RingLedge builds a ring-shaped ledge body with an arch facing the start point.
 * The Wall, Seg, Ring and Cable helpers map an index or fraction to a point along a wall, a
 * tapering segment chain, a ring or a sagging cable. Parameters travel in small structs passed by
 * ref; StartLayout and RootsBuild carry the System.Random used by R1 and Roll.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace DeadGodLocations
{
    public static partial class Shaft
    {
        /// <summary>
        /// Clear and LedgePoint index this list directly, so the order in which ledges are added
        /// decides which ones they see; LedgePoint throws if i is out of range.
        /// </summary>
        public static readonly List<Ledge> Ledges = new List<Ledge>();
        public static readonly List<(Vector3 a, Vector3 u, float h, string m)> FinaleLinks = new List<(Vector3, Vector3, float, string)>();

        private static readonly List<(Vector3 c, List<Vector3> ring)> PlatRings = new List<(Vector3, List<Vector3>)>();

        public static readonly List<(Vector3 p, float k)> FinaleSpots = new List<(Vector3, float)>();

        public static readonly List<Vector3> TestMinis = new List<Vector3>();

        private static readonly Color Rock = Hex("31565c");
        private static readonly Color RockDark = Hex("1f393f");
        private static readonly Color Under = Hex("2f4d52");
        private static readonly Color LedgeLow = Hex("35585a");
        private static readonly Color LedgeHigh = Hex("4f7f78");
        private static readonly Color CapTeal = Hex("46a09e");
        private static readonly Color CapViolet = Hex("7186c6");
        private static readonly Color CapPale = Hex("86b2d4");
        private static readonly Color Gill = Hex("4fd6cf");
        private static readonly Color GillBright = Hex("7df8f1");
        private static readonly Color Stem = Hex("8fa9a8");
        private static readonly Color Slab = Hex("6f8f93");
        private static readonly Color Wood = Hex("8a6a45");
        private static readonly Color RootCol = Hex("7a6c5a");
        private static readonly Color Moss = Hex("3dc9c0");
        private static readonly Color GlowTeal = new Color(0.56f, 0.82f, 0.85f);
        private static readonly Color GlowBlue = new Color(0.75f, 0.9f, 0.95f);
        private static readonly (float dx, float dz, float h, float r, float slope)[] ShelfStack =
        {
            (-0.26f, -0.36f, 0.22f, 0.82f, 9f),
            (-0.05f, 0.62f, 0.32f, 0.46f, 8f),
            (-0.40f, -0.08f, 0.46f, 0.74f, 10f),
            (-0.38f, 0.40f, 0.68f, 0.46f, 9f),
            (-0.05f, 0.42f, -0.26f, 0.27f, 6f),
        };
        private static readonly string[] ShelfNames = { "shelf_a", "shelf_b", "shelf_c" };
        private static readonly List<Vector3> junkV = new List<Vector3>();
        private static readonly List<Color> junkC = new List<Color>();
        public static readonly List<List<Vector3>> TunnelPaths = new List<List<Vector3>>();
        private static readonly Color Lantern = new Color(1f, 0.72f, 0.3f);
        private static readonly float[] GiantR = { 26f, 20f, 28f, 22f, 26f, 20f };
        public static readonly List<(Vector3 p, Quaternion r)> ChestSpots = new List<(Vector3, Quaternion)>();
        public static readonly List<(Vector3 p, Vector3 d, bool up, int burst)> LaunchPlans = new List<(Vector3, Vector3, bool, int)>();
        public static bool FallenOn = true;
        public static readonly List<Vector3> IslandSpots = new List<Vector3>();
        static readonly List<(Vector3, float, float, Vector3)> FallSpots = new List<(Vector3, float, float, Vector3)>();
        static readonly Color Bone = Hex("e3dcc8");
        public static readonly List<Vector3> PusherSpots = new List<Vector3>();
        /// <summary>
        /// giantTops and giantRad are parallel: Clear reads giantRad[k] for each giantTops[k], so
        /// they must be appended together.
        /// </summary>
        static readonly List<Vector3> giantTops = new List<Vector3>();
        static readonly List<float> giantRad = new List<float>();
        static readonly List<Vector3> giantRight = new List<Vector3>();
        public static readonly List<Vector3> FlowerSpots = new List<Vector3>();
        /// <summary>
        /// LedgePoint feeds a plus span*t as P's first argument, R minus depth*k as its second and
        /// y as its third.
        /// </summary>
        public class Ledge
        {
            public float a, y, span, depth;
            public bool big;
            public Vector3 c;
            public string shelf;
            public Vector3 shelfRight;
        }

        /// <summary>
        /// Returns false as soon as p crowds an obstacle, comparing horizontal distance only. A
        /// ledge blocks within 0.8*depth+rad when the heights differ by under 32, and a giant top
        /// within giantRad+rad+3 when they differ by under 60. The start layout blocks within
        /// 12+rad of C1 and r2+rad+2 of C2. For example, with depth 20 and rad 4, a point 19 units
        /// from a ledge centre is rejected.
        /// </summary>
        static bool Clear(Vector3 p, float rad, ref StartLayout R)
        {
            // Starts at index 1 and stops before 6, so ledge 0 and any ledge past index 5 are
            // never tested.
            for (int i = 1; i < Mathf.Min(6, Ledges.Count); i++)
            {
                var l = Ledges[i];
                // Shaft.R names the class member because the parameter R shadows it; the test
                // point sits at half the ledge depth inward.
                var c = P(l.a, Shaft.R - l.depth * 0.5f, l.y);
                if (Mathf.Abs(l.y - p.y) < 32f)
                {
                    var dd = new Vector2(c.x - p.x, c.z - p.z);
                    if (dd.magnitude < l.depth * 0.8f + rad) return false;
                }
            }
            for (int k = 0; k < giantTops.Count; k++)
            {
                if (Mathf.Abs(giantTops[k].y - p.y) < 60f)
                {
                    var dd = new Vector2(giantTops[k].x - p.x, giantTops[k].z - p.z);
                    if (dd.magnitude < giantRad[k] + rad + 3f) return false;
                }
            }
            var e1 = new Vector2(R.C1.x - p.x, R.C1.z - p.z);
            if (e1.magnitude < 12f + rad) return false;
            var e2 = new Vector2(R.C2.x - p.x, R.C2.z - p.z);
            if (e2.magnitude < R.r2 + rad + 2f) return false;
            return true;
        }

        /// <summary>
        /// Each call advances the layout's generator, so adding, removing or reordering calls
        /// shifts every later random value in that layout.
        /// </summary>
        static float R1(ref StartLayout r) => (float)r.rng.NextDouble();

        // Круглый уступ с аркой, обращённой к центру шахты
        static void RingLedge(Vector3 C, float rr, string name, ref StartLayout R)
        {
            // live and livec collect the vertices and colours; node snapshots live after the rock
            // body is built, so the tufts, arch and fruit added later are absent from the list
            // given to Emit as its last argument.
            var live = new List<Vector3>();
            var livec = new List<Color>();
            var node = new List<Vector3>();
            var ll = new List<Vector3>();
            // Eight rim points at 45° steps, each with its radius jittered between 0.85 and 1.15
            // of rr.
            for (int k = 0; k < 8; k++)
            {
                float a = k / 8f * 6.283f;
                ll.Add(C + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (rr * (0.85f + 0.3f * R1(ref R))));
            }
            var mid = C + Vector3.down * 10f;
            RockTop(mid, live, livec, C, ll, Color.Lerp(LedgeLow, LedgeHigh, 0.5f), R.rng);
            for (int k = 0; k < 8; k++)
            {
                var A = ll[k];
                var B = ll[(k + 1) % 8];
                // A negative Lerp factor extrapolates away from mid, so the lower rim sits 15%
                // further out than the upper one and 20 units lower.
                var onA = Vector3.Lerp(A, mid, -0.15f) + Vector3.down * 20f;
                var onB = Vector3.Lerp(B, mid, -0.15f) + Vector3.down * 20f;
                // Skirt points are pushed out 1.5 times radially and pinned to absolute y -62,
                // whatever C.y is.
                var face = new Vector3(C.x + (A.x - C.x) * 1.5f, -62f, C.z + (A.z - C.z) * 1.5f);
                var faceB = new Vector3(C.x + (B.x - C.x) * 1.5f, -62f, C.z + (B.z - C.z) * 1.5f);
                float v = 0.75f + 0.3f * R1(ref R);
                Tri(mid, live, livec, A, onA, B, Rock * v);
                Tri(mid, live, livec, B, onA, onB, Rock * v * StepA);
                Tri(mid + Vector3.down * 30f, live, livec, onA, face, onB, RockDark * (0.9f + 0.3f * R1(ref R)));
                Tri(mid + Vector3.down * 30f, live, livec, onB, face, faceB, RockDark * (0.85f + 0.3f * R1(ref R)));
            }
            for (int v = 0; v < live.Count; v++) node.Add(live[v]);
            for (int t = 0; t < 3; t++)
                Tuft(live, livec, C + new Vector3(Mathf.Cos(t * 2.1f), 0, Mathf.Sin(t * 2.1f)) * (rr * 0.45f)
                    + Vector3.up * 0.05f, 1.2f, R.rng);
            // The arch faces R.S: toMid is the flattened unit direction from C to S and lat is
            // perpendicular to it in the horizontal plane.
            var toMid = R.S - C;
            toMid.y = 0;
            toMid.Normalize();
            var lat = new Vector3(-toMid.z, 0, toMid.x);
            float halfW = 3.4f, halfH = 6.8f;
            // Arch base sits rr+5.5 toward S and 14 below C; back lies 30 further toward S and 3
            // higher.
            var baseP = C + toMid * (rr * 1.0f + 5.5f) + Vector3.down * 14f;
            var back = baseP + toMid * 30f + Vector3.up * 3f;
            // sx moves along lat, h moves up and dd moves along toMid, so negative dd recedes away
            // from S.
            Vector3 P4(float sx, float h, float dd)
                => baseP + lat * sx + Vector3.up * h + toMid * dd;
            var fp = P4(0f, halfH * 0.4f, -2.5f);
            var under1 = new Color(0.62f, 0.4f, 0.22f);
            var under2 = new Color(0.15f, 0.09f, 0.06f);
            var topC = Color.Lerp(Rock, LedgeHigh, 0.3f);
            // Seven slices of a half ellipse, angle 0 to π: x = -cos*halfW, y = sin*halfH. Slice 0
            // starts at (-3.4, 0), the top is at (0, 6.8) and slice 6 ends at (3.4, 0).
            for (int k = 0; k < 7; k++)
            {
                float a0 = Mathf.PI * k / 7f, a1 = Mathf.PI * (k + 1) / 7f;
                var p0 = P4(-Mathf.Cos(a0) * halfW, Mathf.Sin(a0) * halfH, 0f);
                var p1 = P4(-Mathf.Cos(a1) * halfW, Mathf.Sin(a1) * halfH, 0f);
                // p2/p3 form a recessed inner ring 5 back at 0.8 width; p4/p5 are a rim at 1.45
                // width with a random dd up to 0.6; p6/p7 are an outer band at twice the width, 7
                // back.
                var p2 = P4(-Mathf.Cos(a0) * halfW * 0.8f, Mathf.Sin(a0) * halfH * 0.85f, -5f);
                var p3 = P4(-Mathf.Cos(a1) * halfW * 0.8f, Mathf.Sin(a1) * halfH * 0.85f, -5f);
                var p4 = P4(-Mathf.Cos(a0) * halfW * 1.45f, Mathf.Sin(a0) * halfH * 1.35f, 0.6f * R1(ref R));
                var p5 = P4(-Mathf.Cos(a1) * halfW * 1.45f, Mathf.Sin(a1) * halfH * 1.35f, 0.6f * R1(ref R));
                var p6 = P4(-Mathf.Cos(a0) * halfW * 2f, Mathf.Sin(a0) * halfH * 1.75f, -7f);
                var p7 = P4(-Mathf.Cos(a1) * halfW * 2f, Mathf.Sin(a1) * halfH * 1.75f, -7f);
                float v = 0.85f + 0.25f * R1(ref R);
                TriTo(fp, live, livec, p0, p2, p3, under1 * v);
                TriTo(fp, live, livec, p0, p3, p1, under1 * v * 0.9f);
                TriTo(back, live, livec, P4(0f, halfH * 0.35f, -5f), p2, p3, under2);
                TriTo(back, live, livec, p0, p4, p5, topC * v);
                TriTo(back, live, livec, p0, p5, p1, topC * v * 0.93f);
                TriTo(P4(0f, halfH * 0.5f, -3f), live, livec, p4, p6, p7, Rock * v);
                TriTo(P4(0f, halfH * 0.5f, -3f), live, livec, p4, p7, p5, Rock * v * 0.9f);
            }
            // These triangles close the recess floor and the sill under the opening.
            TriTo(back, live, livec, P4(0f, halfH * 0.35f, -5f), P4(-halfW * 0.8f, 0f, -5f),
                P4(halfW * 0.8f, 0f, -5f), under2);
            TriTo(fp, live, livec, P4(-halfW, 0f, 0f),
                P4(halfW, 0f, 0f), P4(halfW * 0.8f, 0f, -5f), under1 * 0.7f);
            TriTo(fp, live, livec, P4(-halfW, 0f, 0f), P4(halfW * 0.8f, 0f, -5f), P4(-halfW * 0.8f, 0f, -5f),
                under1 * 0.65f);
            TriTo(back, live, livec, P4(-halfW * 1.5f, 0f, 1.4f),
                P4(halfW * 1.5f, 0f, 1.4f), P4(0f, -3.5f, -4f), Under);
            TriTo(back + Vector3.up * 20f, live, livec,
                P4(-halfW * 1.5f, 0f, 1.4f), P4(halfW * 1.5f, 0f, 1.4f), P4(halfW, 0f, 0f), topC);
            TriTo(back + Vector3.up * 20f, live, livec,
                P4(-halfW * 1.5f, 0f, 1.4f), P4(halfW, 0f, 0f), P4(-halfW, 0f, 0f),
                topC * 0.95f);
            Fruit(live, livec, P4(0f, halfH * 0.86f, -2.2f), 1f, 0.6f, R.rng);
            Emit(R.parent, name, live, livec, true, node);
            Cavern.Light(R.parent, P4(0f, halfH * 0.45f, -2.2f), new Color(1f, 0.85f, 0.69f), 13, 3f);
            Cavern.Light(R.parent, P4(0f, halfH * 0.5f, 3f), new Color(1f, 0.85f, 0.69f), 16, 1.2f);
        }

        // точка провисающего троса между a и b
        static Vector3 CableAt(float t, ref Cable c)
            => Vector3.Lerp(c.a, c.b, t) + Vector3.down * (c.sag * 4f * t * (1f - t));

        // высота полки над уступом в точке p, -1 — вне полки
        internal static float ShelfHeight(Ledge l, Vector3 p)
        {
            // Returns -1 when the ledge has no shelf or Smooth does not know its name.
            if (l.shelf == null || !Smooth.Has(l.shelf)) return -1f;
            // The origin uses a fixed second argument of 93 rather than R - depth.
            var o = P(l.a, 93f, l.y);
            var d = p - o;
            d.y = 0f;
            // u and v are horizontal offsets in units of depth, along shelfRight and along its
            // perpendicular. With depth 20, a point 10 along shelfRight gives u = 0.5.
            float u = Vector3.Dot(d, l.shelfRight) / l.depth;
            float v = Vector3.Dot(d, Vector3.Cross(l.shelfRight, Vector3.up)) / l.depth;
            // A margin of 0.12 past Smooth's edge still counts as on the shelf.
            if (Mathf.Sqrt(u * u + v * v) > Smooth.Edge(l.shelf, u, v) + 0.12f) return -1f;
            return Mathf.Max(0f, l.depth * Smooth.Height(l.shelf, u, v));
        }

        static Vector3 WallTop(int k, ref Wall w)
        {
            // k runs 0..16; the third argument bulges from 7.5 at both ends to 9.5 at k=8.
            float t = k / 16f;
            return WallPoint(Mathf.Lerp(w.aS, w.aE, t), Mathf.Lerp(w.A.y, w.B.y, t),
                7.5f + 2f * Mathf.Sin(t * Mathf.PI));
        }

        static Vector3 WallFloor(int k, ref Wall w)
        {
            float t = k / 16f;
            var c = WallPoint(Mathf.Lerp(w.aS, w.aE, t), Mathf.Lerp(w.A.y, w.B.y, t),
                7.5f + 2f * Mathf.Sin(t * Mathf.PI));
            // Takes y from floorY, so floorY needs at least 17 entries; the two end points are
            // lifted by 0.3.
            c.y = w.floorY[k] + (k == 0 || k == 16 ? 0.3f : 0f);
            return c;
        }

        static Vector3 WallArch(int k, int q, float scale, float jit, ref Wall w)
        {
            // q steps in sixths of π around a half ellipse over the floor point: q=0 is 3.6*scale
            // toward the axis, q=3 is 5.4*scale up and q=6 is 3.6*scale away from the axis.
            var f = WallFloor(k, ref w);
            var inw = Axis(f.y) - f;
            inw.y = 0f;
            inw.Normalize();
            float a = Mathf.PI * q / 6f;
            // The wobble factor s stays between 1-jit and 1+jit.
            float s = 1f + jit * (0.5f * Mathf.Sin(q * 2.1f + k * 1.3f) + 0.5f * Mathf.Sin(k * 0.7f + q));
            return f + inw * (Mathf.Cos(a) * 3.6f * scale * s) + Vector3.up * (Mathf.Sin(a) * 5.4f * scale * s);
        }

        static Vector3 SegCenter(int q, ref SegPhase tr, ref SegTop sg, ref SegSpan dm)
        {
            // y drops from y0 by len over segsN steps. The sideways swing sin(tπ)*0.9 is zero at
            // both ends, so the chain's first and last centres sit exactly under sg.top; tr.k
            // shifts the phase.
            float t = (float)q / dm.segsN;
            float y = dm.y0 - dm.len * t;
            float sw = Mathf.Sin(t * Mathf.PI) * 0.9f;
            return new Vector3(sg.top.x + Mathf.Sin(y * 0.06f + tr.k) * sw, y,
                sg.top.z + Mathf.Cos(y * 0.05f + tr.k * 2f) * sw);
        }

        static float SegRadius(int q, ref SegPhase tr, ref SegSpan dm)
        {
            float t = (float)q / dm.segsN;
            // The radius grows from 2.6 to 3.7 with a ±13% ripple, and the last segment (q ==
            // segsN) gets an extra 1.2.
            return Mathf.Lerp(2.6f, 3.7f, t) * (1f + 0.13f * Mathf.Sin(q * 1.9f + tr.k)) + (q == dm.segsN ? 1.2f : 0f);
        }

        /// <summary>
        /// Draws from the roots' own generator, independent of R1.
        /// </summary>
        static float Roll(ref RootsBuild u) => (float)u.rng.NextDouble();

        internal static Vector3 LedgePoint(int i, float t, float k, float dy = 0f)
            => P(Ledges[i].a + Ledges[i].span * t, R - Ledges[i].depth * k, Ledges[i].y + dy);

        // горизонтальное направление к оси шахты
        internal static Vector3 ToAxis(Vector3 p)
        {
            // Unity's normalized yields a zero vector when p is on the axis.
            var d = Axis(p.y) - p;
            d.y = 0f;
            return d.normalized;
        }

        static Vector3 RingPoint(int ring, float a, ref Rings r)
            => r.b + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r.rr[ring] + Vector3.up * r.hh[ring];

        struct Wall { public float aS, aE; public Ledge A, B; public float[] floorY; }
        struct SegPhase { public int k; }
        struct SegTop { public Vector3 top; }
        struct SegSpan { public int segsN; public float y0, len; }
        struct RootsBuild { public System.Random rng; public Smooth.Tubes tubes;
            public List<(Vector3 a, Vector3 b, float cr)> hard;
            public List<Vector3> mossV; public List<Color> mossC; }
        struct Rings { public Vector3 b; public float[] rr, hh; }
        /// <summary>
        /// Passed by ref to avoid copying; rng is a class reference, so every helper given the same
        /// layout draws from one sequence.
        /// </summary>
        struct StartLayout { public System.Random rng; public Vector3 C1, C2; public float r2; public Vector3 S; public Transform parent; }
        struct Cable { public Vector3 a, b; public float sag; }
    }
}
