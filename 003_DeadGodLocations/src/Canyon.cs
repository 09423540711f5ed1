/*
 * Adds up to five walkable stone arches over canyon ravines. Build tries random plateau points and
 * directions, marching along each with StageBuilder.GroundY until the ground drops below 6 and
 * climbs back to the plateau height of 24. It rejects spans that are short, near the spawn, near
 * an earlier arch or blocked on the world layer, and hands each accepted span to Arch. Arch
 * appends each arch's faces to shared vertex and colour lists, which are emitted once at the end
 * as one object, and adds a box collider per segment.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// Каменные арки над промоинами каньона: ищутся места, где луч с плато спускается
    /// в промоину и выходит на противоположный край, и через них перекидывается арка
    /// с проходимым настилом.
    /// </summary>
    public static class Canyon
    {
        private static readonly Color Red = new Color(0.66f, 0.36f, 0.22f);
        private static readonly Color RedLight = new Color(0.80f, 0.50f, 0.32f);
        private static readonly Color RedDark = new Color(0.46f, 0.24f, 0.16f);

        public static void Build(WorldData d, Transform parent)
        {
            var root = new GameObject("Canyon Arches");
            root.transform.SetParent(parent, false);
            var rng = new System.Random(d.runSeed * 53 + 29);
            var v = new List<Vector3>(1 << 16);
            var c = new List<Color>(1 << 16);
            var made = new List<Vector3>();
            // At most 6000 tries; the loop stops at five arches but may end with fewer.
            for (int t = 0; t < 6000 && made.Count < 5; t++)
            {
                // начальная точка — на уровне плато (24м)
                float x = 30f + (float)rng.NextDouble() * 500f, z = 30f + (float)rng.NextDouble() * 500f;
                float gy = StageBuilder.GroundY(x, z, d);
                if (Mathf.Abs(gy - 24f) > 1.5f) continue;
                float dir = (float)rng.NextDouble() * 6.28f;
                Vector3 w = new Vector3(Mathf.Cos(dir), 0, Mathf.Sin(dir));
                // луч наружу: сначала обязан спуститься в промоину, затем выйти на противоположный край
                bool inside = false;
                float span = -1f;
                // Samples at s = 4, 5.5 … 49. Ground below 6 counts as ravine, and ground above 27
                // is a ridge that aborts the march. The first plateau sample after the ravine
                // gives the span, and other heights change nothing.
                for (float s = 4f; s < 50f; s += 1.5f)
                {
                    Vector3 p = new Vector3(x, 0, z) + w * s;
                    float py = StageBuilder.GroundY(p.x, p.z, d);
                    if (py < 6f) inside = true;
                    else
                    {
                        if (py > 27f) break;
                        if (inside && Mathf.Abs(py - 24f) < 1.5f) { span = s; break; }
                    }
                }
                // span stays −1 when no landing was found, and landings under 18 are rejected.
                if (span < 18f) continue;
                Vector3 p0 = new Vector3(x, gy, z);
                // Both ends reach 3 past the rims so the arch rests on plateau: for span 20, p0 is
                // 3 behind the start and p1 is 23 ahead, 26 apart.
                Vector3 p1 = p0 + w * (span + 3f);
                p1.y = StageBuilder.GroundY(p1.x, p1.z, d);
                p0 -= w * 3f;
                p0.y = StageBuilder.GroundY(p0.x, p0.z, d);
                Vector3 mid = (p0 + p1) * 0.5f;
                if (Vector2.Distance(new Vector2(mid.x, mid.z), d.spawn) <= 30f) continue;
                bool far = true;
                foreach (var m in made)
                    if (Vector3.Distance(m, mid) < 70f) far = false;
                if (!far) continue;
                // над пролётом не должно быть мешающей геометрии
                Vector3 a0 = p0 + Vector3.up * 8f, a1 = p1 + Vector3.up * 8f;
                // A hit on world geometry between points 8 above each end rejects the span.
                if (Physics.Linecast(a0, a1, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                Arch(v, c, root.transform, p0, p1, rng);
                made.Add(mid);
            }
            Palette.Emit(root.transform, "CanyonArches", v, c, playerColliders: true);
            Plugin.Log.LogInfo($"[DGL] каньоны: каменных арок {made.Count}");
        }

        private static void Arch(List<Vector3> v, List<Color> c, Transform parent,
            Vector3 a, Vector3 b, System.Random rng)
        {
            Vector3 dd = b - a;
            float L = new Vector2(dd.x, dd.z).magnitude;
            Vector3 dir = new Vector3(dd.x, 0, dd.z).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // For L 26, rise is 7.12 and the base thickness is 4.8.
            float rise = 4f + L * 0.12f;          // длинные арки выше
            float thick = 3.5f + L * 0.05f;
            // 4f(1−f) is 0 at the ends and 1 at f 0.5, so the top peaks rise above the chord; the
            // 0.2 lift applies everywhere.
            Vector3 Top(float f) => Vector3.Lerp(a, b, f) + Vector3.up * (rise * 4f * f * (1f - f) + 0.2f);
            // толщина растёт к опорам, середина свода тоньше
            float Thick(float f) => thick * (1f + 1.8f * Mathf.Pow(Mathf.Abs(f - 0.5f) * 2f, 3f));
            float halfW = 4.2f;
            // One segment per 2.5 units, never fewer than 8; L 26 gives 10.
            int steps = Mathf.Max(8, Mathf.RoundToInt(L / 2.5f));
            for (int k = 0; k < steps; k++)
            {
                float f0 = k / (float)steps, f1 = (k + 1) / (float)steps;
                Vector3 t0 = Top(f0), t1 = Top(f1);
                // Width wobbles by ±15%; segment k's far half-width equals segment k+1's near one,
                // so the edges join without gaps.
                float h0 = halfW * (1f + 0.15f * Mathf.Sin(k * 1.7f)), h1 = halfW * (1f + 0.15f * Mathf.Sin((k + 1) * 1.7f));
                Vector3 l0 = t0 - side * h0, r0 = t0 + side * h0, l1 = t1 - side * h1, r1 = t1 + side * h1;
                Vector3 u0 = Vector3.down * Thick(f0), u1 = Vector3.down * Thick(f1);
                float shade = 0.85f + 0.30f * Mathf.PerlinNoise(k * 0.7f, 3f);
                Cavern.Quad(v, c, l0, r0, r1, l1, RedLight * shade);      // верх
                Cavern.Quad(v, c, r0 + u0, l0 + u0, l1 + u1, r1 + u1, RedDark * shade); // низ
                Cavern.Quad(v, c, l0 + u0, l0, l1, l1 + u1, Red * shade * 0.9f);        // бок
                Cavern.Quad(v, c, r0, r0 + u0, r1 + u1, r1, Red * shade);               // бок
                // насечки слоистости на торце
                if (k % 2 == 0)
                {
                    Vector3 bw = Vector3.down * Thick(f0) * 0.45f;
                    Cavern.Quad(v, c, l0 + bw + Vector3.down * 0.3f, l0 + bw, l1 + bw, l1 + bw + Vector3.down * 0.3f, RedDark * 1.1f);
                }
                // коллайдер настила для каждого сегмента свода
                var deck = new GameObject("arch deck") { layer = LayerIndex.world.intVal };
                deck.transform.SetParent(parent, false);
                deck.transform.position = (t0 + t1) * 0.5f + Vector3.down * 0.6f;
                deck.transform.rotation = Quaternion.LookRotation(t1 - t0, Vector3.up);
                deck.AddComponent<BoxCollider>().size = new Vector3(halfW * 2f, 1.2f, (t1 - t0).magnitude + 0.3f);
            }
            // зубья вдоль краёв свода
            for (int k = 1; k < steps - 1; k += 3)
            {
                Vector3 bt = Top(k / (float)steps);
                foreach (int s in new[] { -1, 1 })
                {
                    if (rng.NextDouble() < 0.4) continue;
                    Vector3 p = bt + side * s * (halfW - 0.6f);
                    Cavern.Box(v, c, p, p + Vector3.up * (0.6f + 0.6f * (float)rng.NextDouble()),
                        dir, 0.6f, 0.5f, Red * 0.95f);
                }
            }
        }
    }
}
