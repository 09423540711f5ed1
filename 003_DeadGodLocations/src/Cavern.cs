using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// Mesh, light and gameplay helpers every world shares, and the state of the cave world
    /// (the shaft of Mushroom Hollow).
    /// </summary>
    public static class Cavern
    {
        /// <summary>True while the world being built is the cave.</summary>
        public static bool Active;
        /// <summary>Orange of the mushrooms that launch.</summary>
        public static readonly Color BounceCol = new Color(1f, 0.6f, 0.25f);
        static readonly Color Vine = new Color(0.36f, 0.42f, 0.22f);
        static readonly Color Puff = new Color(0.7f, 0.85f, 0.95f);

        /// <summary>The cave is the forest world with no generated structures: the shaft's own data.</summary>
        public static bool Is(WorldData d) => d != null && d.title == "Лес" && d.built == null;

        /// <summary>In the cave the launch orange glows wherever it is used.</summary>
        public static void MarkColors()
        {
            Palette.ClearGlow();
            Palette.Mark(BounceCol);
        }

        // ───────────── meshes: unindexed triangles ─────────────

        /// <summary>Two triangles a, cc, b and a, d, cc.</summary>
        public static void Quad(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Color col)
        {
            v.Add(a); v.Add(cc); v.Add(b); v.Add(a); v.Add(d); v.Add(cc);
            for (int i = 0; i < 6; i++) c.Add(col);
        }

        // A quad whose front faces away from inside.
        static void Face(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Vector3 inside, Color col)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, cc - a), (a + cc) * 0.5f - inside) > 0f) Quad(v, c, a, d, cc, b, col);
            else Quad(v, c, a, b, cc, d, col);
        }

        /// <summary>A prism from a to b, radius r0 at a and r1 at b; ends open.</summary>
        public static void Tube(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, float r0, float r1, Color col, int sides = 6)
        {
            var dir = (b - a).normalized;
            if (dir == Vector3.zero) return;
            var x = Vector3.Cross(Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up, dir).normalized;
            var y = Vector3.Cross(dir, x);
            var mid = (a + b) * 0.5f;
            for (int i = 0; i < sides; i++)
            {
                float t0 = i * Mathf.PI * 2f / sides, t1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 o0 = x * Mathf.Cos(t0) + y * Mathf.Sin(t0), o1 = x * Mathf.Cos(t1) + y * Mathf.Sin(t1);
                Face(v, c, a + o0 * r0, a + o1 * r0, b + o1 * r1, b + o0 * r1, mid, col);
            }
        }

        /// <summary>A beam from → to, w wide along side and h high across it, centred on the line.</summary>
        public static void Box(List<Vector3> v, List<Color> c, Vector3 from, Vector3 to, Vector3 side, float w, float h, Color col)
        {
            var dir = (to - from).normalized;
            var x = (side - dir * Vector3.Dot(side, dir)).normalized * (w * 0.5f);
            var y = Vector3.Cross(dir, x).normalized * (h * 0.5f);
            var mid = (from + to) * 0.5f;
            Vector3 P(Vector3 o, int sx, int sy) => o + x * sx + y * sy;
            foreach (var (s0, s1) in new[] { ((1, 1), (1, -1)), ((1, -1), (-1, -1)), ((-1, -1), (-1, 1)), ((-1, 1), (1, 1)) })
                Face(v, c, P(from, s0.Item1, s0.Item2), P(from, s1.Item1, s1.Item2), P(to, s1.Item1, s1.Item2), P(to, s0.Item1, s0.Item2), mid, col);
            Face(v, c, P(from, 1, 1), P(from, 1, -1), P(from, -1, -1), P(from, -1, 1), mid, col);
            Face(v, c, P(to, 1, 1), P(to, 1, -1), P(to, -1, -1), P(to, -1, 1), mid, col);
        }

        // A ball of 8 sides and 4 bands round at, rx wide and ry high; inward turns the faces in.
        static void Ball(List<Vector3> v, List<Color> c, Vector3 at, float rx, float ry, Color col, Color top, bool inward, System.Random rng = null)
        {
            Vector3 Pt(int i, int k)
            {
                float a = i * Mathf.PI / 4f, lat = (k / 4f - 0.5f) * Mathf.PI;
                float j = rng == null || k == 0 || k == 4 ? 1f : 0.85f + 0.3f * (float)rng.NextDouble();
                return at + new Vector3(Mathf.Cos(a) * Mathf.Cos(lat) * rx * j, Mathf.Sin(lat) * ry, Mathf.Sin(a) * Mathf.Cos(lat) * rx * j);
            }
            var p = new Vector3[8, 5];
            for (int i = 0; i < 8; i++) for (int k = 0; k <= 4; k++) p[i, k] = Pt(i, k);
            for (int i = 0; i < 8; i++) for (int k = 0; k < 4; k++)
            {
                Vector3 a = p[i, k], b = p[(i + 1) % 8, k], cc = p[(i + 1) % 8, k + 1], d = p[i, k + 1];
                // Seen from outside the ball's centre is inside; turned in, a point beyond the face is.
                var inside = inward ? at + ((a + cc) * 0.5f - at) * 2f : at;
                Face(v, c, a, b, cc, d, inside, k >= 2 ? top : col);
            }
        }

        /// <summary>A puffball body of radius r standing on at.</summary>
        public static void Puffball(List<Vector3> v, List<Color> c, Vector3 at, float r)
            => Ball(v, c, at + Vector3.up * (r * 0.63f), r, r * 0.65f, Puff * 0.8f, Palette.Glowing(Puff), false);

        /// <summary>A vine hanging len metres from top, darker at the top, with a glowing bud when flower.</summary>
        public static void Strand(List<Vector3> v, List<Color> c, Vector3 top, float len, float thick, Color dark, Color light, System.Random rng, bool flower)
        {
            int n = Mathf.Max(2, Mathf.CeilToInt(len / 1.5f));
            float sway = (float)rng.NextDouble() * Mathf.PI * 2f;
            var p = top;
            for (int i = 1; i <= n; i++)
            {
                float t = i / (float)n;
                var q = top + Vector3.down * (len * t) + new Vector3(Mathf.Cos(sway + t * 3f), 0f, Mathf.Sin(sway + t * 3f)) * (0.4f * t);
                Tube(v, c, p, q, thick, thick * 0.85f, Color.Lerp(dark, light, t), 3);
                p = q;
            }
            if (flower) Tube(v, c, p + Vector3.up * 0.1f, p + Vector3.down * 0.4f, thick * 5f, 0f, Palette.Glowing(light), 5);
        }

        // ───────────── objects ─────────────

        /// <summary>A point light; without a parent (capture) there is nothing to light.</summary>
        public static void Light(Transform parent, Vector3 at, Color col, float range, float intensity)
        {
            if (!parent) return;
            var go = new GameObject("Light");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = col;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
        }

        /// <summary>The pale light that marks a puffball.</summary>
        public static void PuffMark(Transform parent, Vector3 at) => Light(parent, at + Vector3.up * 3.5f, Puff, 12f, 1.4f);

        /// <summary>
        /// A bounce mushroom h high with a cap of radius r at foot, whose pad throws a character
        /// onto land.
        /// </summary>
        public static void Launcher(Transform parent, Vector3 foot, Vector3 land, System.Random rng, float h, float r)
        {
            Shrooms.Step(parent, foot, h, r, rng, true);
            var top = foot + Vector3.up * h;
            // The arc peaks 4 m above the landing, within the column the callers check.
            var pad = Shrooms.Bounce(parent, top, r * 0.9f, Mathf.Max(land.y - top.y + 4f, 4f), Shrooms.Size.Large, true)
                .GetComponent<ShroomBounce>();
            pad.aim = land;
            pad.hasAim = true;
            // A landing right above the foot needs no sideways push.
            pad.straightUp = new Vector2(land.x - foot.x, land.z - foot.z).magnitude < 1.5f;
        }

        /// <summary>A liana from a to b sagging by sag in the middle; solid ones can be walked.</summary>
        public static void LianaWalk(Transform parent, Vector3 a, Vector3 b, float width, float sag, bool solid, System.Random rng)
        {
            var go = new GameObject("Liana") { layer = LayerIndex.world.intVal };
            go.transform.SetParent(parent, false);
            var v = new List<Vector3>(); var c = new List<Color>();
            var side = Vector3.Cross(Vector3.up, b - a);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
            int n = Mathf.Max(4, Mathf.CeilToInt(Vector3.Distance(a, b) / 3f));
            Vector3 At(float t) => Vector3.Lerp(a, b, t) + Vector3.down * (sag * 4f * t * (1f - t));
            for (int i = 0; i < n; i++)
            {
                Vector3 p0 = At(i / (float)n), p1 = At((i + 1) / (float)n);
                Box(v, c, p0, p1, side, width, 0.35f, Vine * (0.85f + 0.3f * (float)rng.NextDouble()));
                if (!solid) continue;
                var s = new GameObject("liana solid") { layer = LayerIndex.world.intVal };
                s.transform.SetParent(go.transform, false);
                s.transform.position = (p0 + p1) * 0.5f;
                s.transform.rotation = Quaternion.LookRotation(p1 - p0, Vector3.up);
                s.AddComponent<BoxCollider>().size = new Vector3(width, 0.35f, Vector3.Distance(p0, p1) + 0.2f);
            }
            Palette.Emit(go.transform, "Liana", v, c);
        }

        /// <summary>A dark rocky hollow of radius r: a cave mouth where it cuts a wall.</summary>
        public static void Cave(Transform parent, Vector3 at, float r, string name, int layer, bool solid, bool shadows, System.Random rng, bool lit)
        {
            var v = new List<Vector3>(); var c = new List<Color>();
            Ball(v, c, at, r, r, new Color(0.05f, 0.07f, 0.08f), new Color(0.08f, 0.1f, 0.11f), true, rng);
            Palette.Emit(parent, name, v, c, shadows, layer, solid);
            if (lit) Light(parent, at, new Color(0.56f, 0.82f, 0.85f), r * 2f, 0.6f);
        }

        /// <summary>A dark floor far under the world, in place of the cloud sea.</summary>
        public static void Abyss(WorldData d, Transform parent)
        {
            var v = new List<Vector3>(); var c = new List<Color>();
            float y = d.liquidLevel - 60f, e = d.liquidExtent;
            Face(v, c, new Vector3(-e, y, -e), new Vector3(-e, y, WorldData.Size + e), new Vector3(WorldData.Size + e, y, WorldData.Size + e),
                new Vector3(WorldData.Size + e, y, -e), new Vector3(0f, y - 1f, 0f), Look.Darkened(d.rockColor, 0.85f));
            Palette.Emit(parent, "Abyss", v, c, false);
        }

        /// <summary>The caches: fireflies circle over each high spot the mushrooms lead to.</summary>
        public static void Build(Structures.Built b, WorldData d, Transform parent)
        {
            var rng = new System.Random(d.runSeed);
            var fly = new Color(1f, 0.9f, 0.55f);
            foreach (var at in Shrooms.HighSpots)
            {
                var go = new GameObject("Cache Fireflies");
                go.transform.SetParent(parent, false);
                go.transform.position = at;
                var v = new List<Vector3>(); var c = new List<Color>();
                for (int i = 0; i < 9; i++)
                {
                    var p = new Vector3((float)rng.NextDouble() * 4f - 2f, 1.5f + 2f * (float)rng.NextDouble(), (float)rng.NextDouble() * 4f - 2f);
                    Tube(v, c, p, p + Vector3.up * 0.12f, 0.06f, 0.06f, Palette.Glowing(fly), 3);
                }
                Palette.Emit(go.transform, "Fireflies", v, c, false);
                go.AddComponent<SlowSpin>();
                Light(go.transform, at + Vector3.up * 2.5f, fly, 8f, 0.8f);
            }
        }
    }
}
