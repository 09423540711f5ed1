/*
 * Loads triangle models from embedded text resources and appends them, moved and coloured, to
 * vertex and colour lists owned by the caller. Get parses a resource once per name and caches the
 * result, including a failure stored as null, so Has, Place and PlaceBasis share one parse. Each
 * resource line holds a position, an RGB colour and a glow mark, and consecutive lines form
 * triangles. Place rotates about the vertical and scales, while PlaceBasis maps into a given
 * basis. Both append every triangle twice, the second reversed, and return false without touching
 * the lists when the model is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;


namespace DeadGodLocations
{
    public static class Models
    {
        private class Model
        {
            /// <summary>
            /// The three arrays run in parallel; every aligned group of three is one triangle. In
            /// glow, 0 is plain, 1 and 2 glow, and 2 also takes the glow tint.
            /// </summary>
            public Vector3[] v;
            public Color[] c;
            public byte[] glow;
        }

        private static readonly Dictionary<string, Model> cache = new Dictionary<string, Model>();

        private static Model Get(string name)
        {
            if (cache.TryGetValue(name, out Model cached)) return cached;
            Model m = null;
            try
            {
                Assembly asm = typeof(Models).Assembly;
                string res = null;
                foreach (string r in asm.GetManifestResourceNames())
                    if (r.EndsWith("." + name + ".tri")) res = r;
                if (res != null)
                    using (var sr = new StreamReader(asm.GetManifestResourceStream(res)))
                    {
                        var v = new List<Vector3>();
                        var c = new List<Color>();
                        var g = new List<byte>();
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            string[] p = line.Split(' ');
                            // Numbers are parsed with the invariant culture, so the decimal point
                            // does not depend on the system locale.
                            float F(int k) => float.Parse(p[k], System.Globalization.CultureInfo.InvariantCulture);
                            // Lines with fewer than seven fields are skipped, but a malformed
                            // number throws, and the catch below leaves the whole model null.
                            if (p.Length < 7) continue;
                            v.Add(new Vector3(F(0), F(2), F(1)));                   // меш Blender: (x, z, y)
                            c.Add(new Color(F(3), F(4), F(5), 1f));
                            g.Add((byte)(p[6] == "1" ? 1 : p[6] == "2" ? 2 : 0));
                        }
                        // Vertices beyond a multiple of three are dropped: 10 lines give 3
                        // triangles and 9 vertices.
                        int tris = v.Count / 3;
                        m = new Model { v = new Vector3[tris * 3], c = new Color[tris * 3], glow = new byte[tris * 3] };
                        for (int t = 0; t < tris; t++)
                            for (int k = 0; k < 3; k++)
                            {
                                // Order 0, 2, 1 swaps the last two corners of each triangle.
                                int s = t * 3 + (k == 0 ? 0 : k == 1 ? 2 : 1); // перевернуть обход: иначе грани смотрят внутрь
                                m.v[t * 3 + k] = v[s];
                                m.c[t * 3 + k] = c[s];
                                m.glow[t * 3 + k] = g[s];
                            }
                    }
            }
            catch { m = null; }
            // A null result is cached as well, so a missing resource is not searched for again.
            cache[name] = m;
            return m;
        }

        public static bool Has(string name) => Get(name) != null;

        // модель в точке: позиция в метрах, yaw — поворот вокруг вертикали, shade — общая яркость
        // tint перекрашивает обычную краску, glowTint - светящуюся (метка 2); glowAll
        // делает светящейся всю модель
        public static bool Place(List<Vector3> v, List<Color> c, string name, Vector3 at, float scale, float yaw, float shade = 1f,
            float scaleY = -1f, Color? tint = null, bool glowAll = false, Color? glowTint = null)
        {
            Model m = Get(name);
            if (m == null) return false;
            // The negative default means uniform scaling.
            if (scaleY < 0f) scaleY = scale;
            float cy = Mathf.Cos(yaw), sy = Mathf.Sin(yaw);
            // Glow-mark-2 vertices fall back to the ordinary tint when no glow tint is given.
            Color tt = tint ?? Color.white, gt = glowTint ?? tt;
            int n0 = v.Count;
            for (int i = 0; i < m.v.Length; i++)
            {
                Vector3 q = m.v[i];
                // Yaw is in radians; for example yaw π/2 turns the model point (1, 0, 0) into (0,
                // 0, 1) before scaling and offsetting by at.
                v.Add(at + new Vector3((q.x * cy - q.z * sy) * scale, q.y * scaleY, (q.x * sy + q.z * cy) * scale));
                Color tinted = m.glow[i] == 2 ? gt : tt;
                Color lit = new Color(m.c[i].r * tinted.r * shade, m.c[i].g * tinted.g * shade, m.c[i].b * tinted.b * shade);
                // The three-argument Color constructor sets alpha to 1; vertices that are marked,
                // or every vertex when glowAll is set, pass through Palette.Glowing.
                c.Add(m.glow[i] != 0 || glowAll ? Palette.Glowing(lit) : lit);
            }
            int n1 = v.Count;
            // Only the vertices appended by this call, from n0 to n1, are copied, so geometry
            // already in the lists is untouched.
            for (int i = n0; i + 2 < n1; i += 3) // копия с обратным обходом: грани видны с обеих сторон
            {
                v.Add(v[i]); v.Add(v[i + 2]); v.Add(v[i + 1]);
                c.Add(c[i]); c.Add(c[i + 2]); c.Add(c[i + 1]);
            }
            return true;
        }

        // то же самое, но в заданном базисе: вправо/вверх/вперёд
        public static bool PlaceBasis(List<Vector3> v, List<Color> c, string name, Vector3 at, Vector3 right, Vector3 up, Vector3 fwd,
            float scale, float shade = 1f, Color? glowTint = null)
        {
            Model m = Get(name);
            if (m == null) return false;
            int n0 = v.Count;
            for (int i = 0; i < m.v.Length; i++)
            {
                Vector3 q = m.v[i];
                // The basis vectors are not normalised, so their lengths scale the model along
                // each axis in addition to scale.
                v.Add(at + (right * q.x + up * q.y + fwd * q.z) * scale);
                Color lit = m.c[i] * shade;
                // Here there is no general tint; only glow-mark-2 vertices are recoloured, and
                // only when a glow tint is passed.
                if (m.glow[i] == 2 && glowTint.HasValue)
                    lit = new Color(lit.r * glowTint.Value.r, lit.g * glowTint.Value.g, lit.b * glowTint.Value.b);
                // Multiplying a Color by shade also scales its alpha, so alpha is reset to 1.
                lit.a = 1f;
                c.Add(m.glow[i] != 0 ? Palette.Glowing(lit) : lit);
            }
            int n1 = v.Count;
            for (int i = n0; i + 2 < n1; i += 3)
            {
                v.Add(v[i]); v.Add(v[i + 2]); v.Add(v[i + 1]);
                c.Add(c[i]); c.Add(c[i + 2]); c.Add(c[i + 1]);
            }
            return true;
        }
    }
}
