/*
 * Builds collidable rock walls along each cliff chain of the world data. Add picks a style by
 * biome title, and Curtain turns one chain into a triangle list appended to shared vertex and
 * colour lists. Raw and Tri emit single triangles, choosing their winding from a hint direction.
 * Add then splits the collected triangles into meshes under one Cliffs object, with colliders and
 * a stone surface. Per-chain randomness comes from a GRng seeded by Hash of the chain start and
 * run seed, so the same run rebuilds the same walls.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// Обрывистые стены вдоль нарисованных линий: порода с неровной кромкой, слоями и подошвой.
    /// Если в данных мира нет цепочек обрывов, ничего не добавляется.
    /// </summary>
    public static class Cliffs
    {
        // Каждый биом получает свой тип обрыва: высоту ряда, ширину шага вдоль линии, строение породы.
        private struct Style { public float w0, w1, row, depth, foot, strata; }
        /// <summary>
        /// w0 and w1 bound the random step between knots, row is the target height of one row of
        /// vertices, depth scales drift and noise, and foot widens the base. Only the canyon entry
        /// sets strata, which turns on banded colouring and flatter rows; titles that match no
        /// entry get the last style.
        /// </summary>
        private static Style StyleFor(string title) => title switch
        {
            "Лес"           => new Style { w0 = 3.5f, w1 = 6.5f, row = 5.5f, depth = 1.2f, foot = 1.6f },
            "Каньоны"       => new Style { w0 = 4f,   w1 = 8f,   row = 3.2f, depth = 0.9f, foot = 1.2f, strata = 1f },
            "Болота"        => new Style { w0 = 4f,   w1 = 7f,   row = 5.0f, depth = 1.0f, foot = 1.8f },
            "Снежные горы"  => new Style { w0 = 3f,   w1 = 6f,   row = 7.0f, depth = 1.5f, foot = 1.4f },
            "Вулкан"        => new Style { w0 = 2.2f, w1 = 3.6f, row = 9.0f, depth = 1.1f, foot = 1.2f },
            "Мёртвые земли" => new Style { w0 = 3f,   w1 = 6f,   row = 6.0f, depth = 1.6f, foot = 1.0f },
            _               => new Style { w0 = 3.5f, w1 = 7.0f, row = 6.0f, depth = 1.1f, foot = 1.4f },
        };

        /// <summary>
        /// Returns the summed horizontal length of all chains, rounded. It returns 0 when there are
        /// no chains or when no chain produced triangles; chains with fewer than two points are
        /// skipped.
        /// </summary>
        public static int Add(WorldData d, Transform parent, Material mat)
        {
            if (d.cliffChains == null || d.cliffChains.Count == 0) return 0;
            Style st = StyleFor(d.title);

            var pts = new List<Vector3>();
            var cols = new List<Color>();
            float length = 0;
            foreach (List<float[]> chain in d.cliffChains)
            {
                if (chain.Count < 2) continue;
                length += Curtain(chain, st, d, pts, cols);
            }
            if (pts.Count == 0) return 0;

            // Меши кусками не больше MaxPerMesh вершин; коллизия — по тому же мешу, поверхность — камень.
            var root = new GameObject("Cliffs");
            root.layer = LayerIndex.world.intVal;
            root.transform.SetParent(parent, false);
            // The surface is optional: when the load fails, the parts still get colliders, only
            // without a SurfaceDefProvider.
            var surface = AssetUtil.LoadSurface("RoR2/Base/Common/sdStone.asset");
            int subs = 0;
            // Example: 400000 vertices become dglCliffs0 and dglCliffs1 with 180000 each and
            // dglCliffs2 with 40000. Because every triangle adds exactly three vertices and
            // MaxPerMesh is a multiple of three, no chunk boundary splits a triangle.
            for (int start = 0; start < pts.Count;)
            {
                int n = Mathf.Min(MaxPerMesh, pts.Count - start);
                var mesh = Palette.Build("dglCliffs" + subs, pts.GetRange(start, n), cols.GetRange(start, n));
                var part = new GameObject(mesh.name);
                part.layer = LayerIndex.world.intVal;
                part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = mat;
                // The collider reuses the render mesh, so the walls collide exactly where they are
                // drawn.
                part.AddComponent<MeshCollider>().sharedMesh = mesh;
                if (surface) part.AddComponent<SurfaceDefProvider>().surfaceDef = surface;
                start += MaxPerMesh;
                subs++;
            }
            return Mathf.RoundToInt(length);
        }

        // Вершин в одном меше; кратно трём, чтобы треугольники не рвались между кусками.
        private const int MaxPerMesh = 180000;

        // Одна цепь — непрерывная стена вдоль линии: узлы через случайный шаг, в каждом узле
        // столбец вершин от подошвы до кромки. Возвращает длину цепи.
        private static float Curtain(List<float[]> chain, Style st, WorldData d,
            List<Vector3> pts, List<Color> cols)
        {
            // длина пути по хребту
            var len = new List<float> { 0 };
            // len[i] is the cumulative distance in the XZ plane up to chain point i; the heights
            // in the points are ignored here.
            for (int i = 1; i < chain.Count; i++)
                len.Add(len[i - 1] + new Vector2(chain[i][0] - chain[i - 1][0], chain[i][1] - chain[i - 1][1]).magnitude);
            float total = len[len.Count - 1];
            // A chain shorter than one unit adds no triangles and contributes zero to the total.
            if (total < 1f) return 0;

            // узлы стыков через случайный шаг; слишком короткий последний кусок сливается с предыдущим
            var knots = new List<float> { 0 };
            // The start point rounded to tenths, plus the run seed, gives each chain its own
            // stream, which repeats within a run. Every later gRnd call in this method draws from
            // that stream, so reordering or adding a draw changes all geometry after it.
            var gRnd = new GRng(Hash(RoundI(chain[0][0] * 10d), RoundI(chain[0][1] * 10d), d.runSeed));
            while (knots[knots.Count - 1] < total) knots.Add(knots[knots.Count - 1] + gRnd.Range(st.w0, st.w1));
            // Example: total 10, w0 3.5, and knots 0, 4, 9.8, 15. Since 10 − 9.8 = 0.2 is less
            // than 1.75, the 9.8 knot is dropped, and the next line turns 15 into 10, giving 0, 4,
            // 10.
            if (knots.Count > 2 && total - knots[knots.Count - 2] < st.w0 * 0.5f) knots.RemoveAt(knots.Count - 2);
            // The overshooting last knot is pinned to the chain end. Knots therefore run from 0 to
            // total and always number at least two.
            knots[knots.Count - 1] = total;

            // точки цепи в узлах: все шесть значений интерполируются между соседними точками линии
            var ends = new List<float[]>();
            int seg = 0;
            foreach (float o in knots)
            {
                while (seg < len.Count - 2 && len[seg + 1] < o) seg++;
                // The .001 floor keeps duplicate consecutive points from dividing by zero.
                float g = Mathf.Clamp01((o - len[seg]) / Mathf.Max(len[seg + 1] - len[seg], .001f));
                var e = new float[6];
                for (int i = 0; i < 6; i++) e[i] = Mathf.Lerp(chain[seg][i], chain[seg + 1][i], g);
                ends.Add(e);
            }

            int n = ends.Count;
            float maxTop = 0;
            foreach (float[] e in ends) maxTop = Mathf.Max(maxTop, e[2] - e[3]);
            // число рядов по наибольшей высоте стены
            int rows = Mathf.Clamp(Mathf.CeilToInt((maxTop + 1.5f) / st.row), 1, 8);
            float strata = st.depth; // амплитуда неровностей породы
            float spread = (st.w0 + st.w1) * 0.5f;

            var verts = new List<Vector3[]>();
            var previousOut = new Vector2(1, 0);
            var noise = new DeadGodLocations.Gen.GodotNoise(d.runSeed * 13 + 4, 0.035f, 5);
            for (int ii = 0; ii < n; ii++)
            {
                float[] e = ends[ii];
                var top = new Vector2(e[0], e[1]);
                var outd = new Vector2(e[4], e[5]);
                // нулевое направление наружу заменяется предыдущим
                outd = outd.magnitude > .1f ? outd.normalized : previousOut;
                previousOut = outd;
                var axAcross = new Vector2(-outd.y, outd.x); // вдоль кромки
                float hTop = e[2], hBot = e[3] - 1.5f;
                // вынос стены ограничен расстоянием до дорожки
                float htop = Mathf.Clamp(d.PathDistanceAt(top.x, top.y) - .5f, 1.4f, 4.2f);
                // один общий сдвиг на весь столбец
                float drift = gRnd.Range(-1, 1) * strata;

                // Holds rows + 1 vertices from base to edge, plus a back vertex at index rows + 1
                // that lies behind the top edge.
                var row = new Vector3[rows + 2];
                for (int j = 0; j <= rows; j++)
                {
                    float t = (float)j / rows;
                    float h = Mathf.Lerp(hBot, hTop, t);
                    float inA = 0;
                    // The base and top rows keep exact heights. Only inner rows get height jitter
                    // of up to 0.3 of a row and sideways jitter, both cut to 35% for layered rock.
                    if (j > 0 && j < rows)
                    {
                        // у слоистой породы ряды ровнее
                        float slope = st.strata > .5f ? .35f : 1f;
                        h += gRnd.Range(-.3f, .3f) * slope * (hTop - hBot) / rows;
                        inA = gRnd.Range(-.22f, .22f) * slope * spread;
                    }
                    // волнистая кромка
                    float wave = (float)noise.Get(knots[ii] * .6, h * .6) * strata;
                    // вынос ряда наружу: у подошвы шире
                    float depth = 2.1f + drift * (.4f + .6f * t) + wave + gRnd.Range(-0.5f, 0.5f) * strata
                        + Mathf.Pow(1 - t, 2) * st.foot;
                    depth = Mathf.Clamp(depth, Mathf.Min(1.7f, htop), htop);
                    // верхний ряд — ровная кромка
                    if (j == rows) { depth = 1f; inA = 0; }
                    row[j] = new Vector3(top.x + outd.x * depth + axAcross.x * inA, h,
                        top.y + outd.y * depth + axAcross.y * inA);
                }
                // задний край верха
                row[rows + 1] = new Vector3(top.x - outd.x * 1.6f, hTop - .05f,
                    top.y - outd.y * 1.6f);
                verts.Add(row);
            }

            // склоны: цвет по наклону, слоям и случайному оттенку, сверху — цвет верха
            Color rock = d.rockColor, cap = d.biomeList == 2 ? Look.Html("eef3f7") : d.groundColor;
            for (int si = 0; si < n - 1; si++)
            {
                // The quad hint is the two columns' summed outward direction, so the walls face
                // out. At j == rows the quad joins the top edge to the back vertex, and a hint
                // with y = 1 makes it the upward-facing top surface.
                var hint = new Vector2(ends[si][4] + ends[si + 1][4], ends[si][5] + ends[si + 1][5]);
                hint = hint.magnitude > .1f ? hint.normalized : Vector2.right;
                for (int j = 0; j <= rows; j++)
                {
                    Vector3 a = verts[si][j], b = verts[si + 1][j],
                        c = verts[si + 1][j + 1], dpos = verts[si][j + 1];
                    Vector3 sd = new Vector3(hint.x, j < rows ? .25f : 1, hint.y);
                    // shade is drawn before the diagonal coin flip, so both triangles of a quad
                    // share one tint.
                    float shade = gRnd.Range(-1, 1);
                    // диагональ четырёхугольника выбирается случайно
                    if (gRnd.Next01() < .5f)
                    {
                        Tri(pts, cols, a, b, c, sd, rock, cap, st.strata, shade, j);
                        Tri(pts, cols, a, c, dpos, sd, rock, cap, st.strata, shade, j);
                    }
                    else
                    {
                        Tri(pts, cols, a, b, dpos, sd, rock, cap, st.strata, shade, j);
                        Tri(pts, cols, b, c, dpos, sd, rock, cap, st.strata, shade, j);
                    }
                }
            }
            // торцы цепи
            for (int eI = 0; eI < 2; eI++)
            {
                // n is at least two, so the neighbour indices stay in range. The cap direction
                // follows the chain and is negated at the start, so each end cap faces away from
                // the wall.
                int si = eI == 0 ? 0 : n - 1;
                var e = ends[si];
                var nci = ends[Mathf.Min(si + 1, n - 1)];
                var pci = ends[Mathf.Max(si - 1, 0)];
                var outD = new Vector2(nci[0] - pci[0], nci[1] - pci[1]).normalized;
                var out3 = new Vector3(outD.x, 0, outD.y) * (eI == 0 ? -1 : 1);
                for (int j = 0; j < rows; j++)
                {
                    Vector3 a = verts[si][j], dpos = verts[si][j + 1];
                    // For every row, the end cap links the column's vertices to the chain point
                    // itself at the same heights, closing the side of the wall.
                    Vector3 aOut = new Vector3(e[0], a.y, e[1]);
                    Vector3 bOut = new Vector3(e[0], dpos.y, e[1]);
                    Tri(pts, cols, a, dpos, bOut, out3, Look.Darkened(rock, 0.15f), cap, st.strata, 0, j);
                    Tri(pts, cols, a, bOut, aOut, out3, Look.Darkened(rock, 0.15f), cap, st.strata, 0, j);
                }
            }
            // задняя стенка по линии от подошвы до верха
            var caps = Look.Darkened(rock, .55f);
            // The back wall spans each knot pair from 1.5 below the bottom height to 0.1 under the
            // top, with its face turned toward the averaged outward direction.
            for (int si = 0; si < n - 1; si++)
            {
                var hint = new Vector2(ends[si][4] + ends[si + 1][4], ends[si][5] + ends[si + 1][5]).normalized;
                var aBot = new Vector3(ends[si][0], ends[si][3] - 1.5f, ends[si][1]);
                var bBot = new Vector3(ends[si + 1][0], ends[si + 1][3] - 1.5f, ends[si + 1][1]);
                var bTop = new Vector3(ends[si + 1][0], ends[si + 1][2] - .1f, ends[si + 1][1]);
                var aTop = new Vector3(ends[si][0], ends[si][2] - .1f, ends[si][1]);
                var up = new Vector3(hint.x, 0, hint.y);
                Raw(pts, cols, aBot, bBot, bTop, up, caps);
                Raw(pts, cols, aBot, bTop, aTop, up, caps);
            }

            // полоса земли вдоль кромки и тёмный край под ней
            var wet = cap;
            var sub = Look.Darkened(rock, .2f);
            int last = chain.Count - 1;
            // This strip walks the raw chain points, not the knots. It skips a segment when either
            // point's outward direction is zero, because the normalized zero vector fails the 0.5
            // check.
            for (int si = 0; si < last; si++)
            {
                var a = chain[si]; var b = chain[si + 1];
                var hA = new Vector2(a[4], a[5]).normalized;
                var hB = new Vector2(b[4], b[5]).normalized;
                if (hA.magnitude < .5f || hB.magnitude < .5f) continue;
                var aT = new Vector3(a[0] + hA.x * 1.15f, a[2] - .02f, a[1] + hA.y * 1.15f);
                var bT = new Vector3(b[0] + hB.x * 1.15f, b[2] - .02f, b[1] + hB.y * 1.15f);
                var aB = new Vector3(a[0] - hA.x * 1.9f, a[2] - .7f, a[1] - hA.y * 1.9f);
                var bB = new Vector3(b[0] - hB.x * 1.9f, b[2] - .7f, b[1] - hB.y * 1.9f);
                if (d.biomeList != 2)
                {
                    // Ground colour is sampled inward of the segment midpoint. For example, with
                    // both directions at (1,0), the sample lies 2.4 units to −X of the midpoint.
                    // Alpha is forced to 1.
                    Color ground = d.colors[d.Index((a[0] + b[0]) * .5f - (hA.x + hB.x) * 1.2f,
                        (a[1] + b[1]) * .5f - (hA.y + hB.y) * 1.2f)];
                    ground.a = 1f;
                    wet = ground;
                }
                Raw(pts, cols, aT, bT, bB, Vector3.up, wet);
                Raw(pts, cols, aT, bB, aB, Vector3.up, wet);
                // The dark band hangs 0.9 below the strip's outer edge and is pulled 0.2 back,
                // facing the summed outward direction.
                var rA = aT + new Vector3(0, -.9f, 0) - new Vector3(hA.x, 0, hA.y) * .2f;
                var rB = bT + new Vector3(0, -.9f, 0) - new Vector3(hB.x, 0, hB.y) * .2f;
                var rIn = new Vector3(hA.x + hB.x, 0, hA.y + hB.y);
                Raw(pts, cols, aT, bT, rB, rIn, sub);
                Raw(pts, cols, aT, rB, rA, rIn, sub);
            }

            // Returns the path length, which Add sums across chains.
            return total;
        }

        private static void Raw(List<Vector3> pts, List<Color> cols, Vector3 a, Vector3 b, Vector3 c, Vector3 hint, Color col)
        {
            // If the triangle's normal points along the hint, b and c are swapped. Emitting a, c,
            // b then gives a winding whose normal, cross(c−a, b−a), points with the hint.
            Vector3 perp = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(perp, hint) > 0) { Vector3 t = b; b = c; c = t; }
            pts.Add(a); pts.Add(c); pts.Add(b);
            cols.Add(col); cols.Add(col); cols.Add(col);
        }

        private static void Tri(List<Vector3> pts, List<Color> cols, Vector3 a, Vector3 b, Vector3 c, Vector3 hint, Color rock, Color cap, float strata, float shade, int row)
        {
            Vector3 perp = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(perp, hint) > 0) { Vector3 t = b; b = c; c = t; }
            // n is the hint-facing normal. The light factor n.y·0.7 + 0.5 gives 0.5 for a vertical
            // face, halfway between darkened and lightened rock, and 0.92 at n.y = 0.6.
            var n = -Vector3.Cross(b - a, c - a).normalized;
            var col = Look.LerpTo(Look.Darkened(rock, 0.2f), Look.Lightened(rock, 0.14f), Mathf.Clamp01(n.y * .7f + .5f));
            // shade lies in [−1, 1]: positive values lighten by up to 7%, negative values darken
            // by up to 9%.
            col = shade > 0
                ? Look.Lightened(col, shade * 0.07f)
                : Look.Darkened(col, -shade * 0.09f);
            if (strata > 0f)
            {
                // bump depends only on the row index, so every triangle in a row makes the same
                // lighten-or-darken choice, producing horizontal bands.
                float bump = Look.Fract(Mathf.Sin(row * 7.13f) * 43758.547f);
                col = Look.LerpTo(col, bump > 0.5f ? Look.Lightened(col, 0.16f) : Look.Darkened(col, 0.12f), strata * 0.8f);
            }
            // Faces pointing mostly up take the cap colour instead of rock, tinted darker by up to
            // 10% through shade.
            if (n.y > 0.6f) col = Look.LerpTo(cap, Look.Darkened(cap, .1f), shade * .5f + .5f);
            pts.Add(a); pts.Add(c); pts.Add(b);
            cols.Add(col); cols.Add(col); cols.Add(col);
        }

        // Перемешивание в духе MurmurHash3: три целых — одно семя.
        public static long Hash(int a, int b, int c)
        {
            // Each input is folded into the running seed in turn, then final shift-multiply steps
            // spread the bits. The result is a uint widened to long, so it is never negative.
            uint h = Mm((uint)a, 133200997u);
            h = Mm((uint)b, h);
            h = Mm((uint)c, h);
            h ^= h >> 16;
            h *= 2246822507u;
            h ^= h >> 13;
            h *= 3266489909u;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// One mixing round: scramble x by multiply and rotate, fold it into the seed, then rotate
        /// and multiply-add the seed.
        /// </summary>
        private static uint Mm(uint x, uint seed)
        {
            x *= 3432918353u;
            x = (x << 15) | (x >> 17);
            x *= 461845907u;
            seed ^= x;
            seed = (seed << 13) | (seed >> 19);
            return seed * 5u + 3864292196u;
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.5 becomes 3 and −2.5 becomes −3, unlike
        /// Math.Round's default of rounding to even.
        /// </summary>
        private static int RoundI(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);
    }
}
