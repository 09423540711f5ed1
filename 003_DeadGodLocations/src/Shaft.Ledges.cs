/*
 * Builds the rock, moss and pool geometry for the shaft's ledges by appending triangles to shared
 * vertex and colour lists, then handing them to Emit with a separate list of vertices that
 * collide. BuildLedge has two branches: a small ledge uses Shelf or a Cap fallback plus a stack of
 * extra shelves, tufts and caps, and a big ledge builds an arc-shaped slab whose top comes from
 * RockTop, with a hanging underside, moss and stones. Every random choice comes from the one
 * System.Random passed down, so the order and count of draws decide the whole layout. End, Front
 * and Rim give standing points on a ledge: a raw point is pulled inward until OnLedge accepts it,
 * then dropped onto the smooth shelf's height by OnSurf.
 */
using HG;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DeadGodLocations
{
    public static partial class Shaft
    {
        // The tread top: the outline shrunk towards the centre in a few rings, stitched band to band, with a fan to an off-centre hub at the middle.
        static void RockTop(Vector3 core, List<Vector3> v, List<Color> c, Vector3 centre, List<Vector3> ring, Color stone, System.Random rng)
        {
            int n = ring.Count;
            float Rnd() => (float)rng.NextDouble();
            // Random shade for one triangle: about 20% of calls blend towards a fixed hex colour,
            // about 13% towards CapTeal, and the rest keep the stone colour. The result is then
            // darkened to 68–84% with alpha reset to 1.
            Color Patch()
            {
                float z = Rnd();
                var col = z < 0.2f ? Color.Lerp(stone, Hex("3b4a45"), 0.5f) : z < 0.33f ? Color.Lerp(stone, CapTeal, 0.28f) : stone;
                col *= 0.68f + 0.16f * Rnd();
                col.a = 1;
                return col;
            }
            Vector3 RingAt(float at)
            {
                // Wraps any fraction into [0,1), for example -0.1 to 0.9, then interpolates along
                // the closed outline. With n = 22 and at = 0.5, pos is 11, so it returns ring[11]
                // exactly.
                at = (at % 1 + 1) % 1;
                float pos = at * n;
                int i0 = (int)pos % n;
                return Vector3.Lerp(ring[i0], ring[(i0 + 1) % n], pos - (int)pos);
            }
            // Ring r sits at scale[r] of the way from the centre to the outline, with fewer points
            // inward. For the 22-point outline of a big ledge the counts are 22, 16, 11 and 5.
            var scale = new[] { 1f, 0.74f, 0.5f, 0.27f };
            var counts = new[] { n, Mathf.Max(6, n * 3 / 4), Mathf.Max(5, n / 2), Mathf.Max(4, n / 4) };
            var rings = new List<(Vector3 p, float t)[]>();
            for (int r = 0; r < scale.Length; r++)
            {
                var cur = new (Vector3 p, float t)[counts[r]];
                float phase = r == 0 ? 0 : Rnd();
                for (int k = 0; k < counts[r]; k++)
                {
                    // Ring 0 reuses the outline vertices exactly. Inner rings start at a random
                    // phase and jitter each sample by up to a quarter step along the ring and
                    // ±0.05 in radius.
                    float t = r == 0 ? (float)k / n : (k + phase + 0.5f * (Rnd() - 0.5f)) / counts[r];
                    var at = r == 0 ? ring[k] : RingAt(t);
                    cur[k] = (Vector3.Lerp(centre, at, r == 0 ? 1 : scale[r] + 0.1f * (Rnd() - 0.5f)), r == 0 ? t : (t % 1 + 1) % 1);
                }
                // Jitter and wrapping can put samples out of order, so inner rings are sorted by
                // t. The stitching below needs t to rise around each ring.
                if (r > 0) Array.Sort(cur, (x, y) => x.t.CompareTo(y.t));
                rings.Add(cur);
            }
            // Zips each pair of neighbouring rings like a merge. Each step advances whichever
            // ring's next sample comes first in t, so each band gets exactly outer.Length +
            // inner.Length triangles.
            for (int r = 0; r + 1 < rings.Count; r++)
            {
                var outer = rings[r];
                var inner = rings[r + 1];
                int i = 0, j = 0, no = outer.Length, ni = inner.Length;
                while (i < no || j < ni)
                {
                    // The sample after the last one wraps to index 0, so 1 is added to keep t
                    // increasing. Once a ring is used up, 9 makes the other ring advance until it
                    // is done as well.
                    float nextO = i < no ? outer[(i + 1) % no].t + (i + 1 >= no ? 1 : 0) : 9;
                    float nextI = j < ni ? inner[(j + 1) % ni].t + (j + 1 >= ni ? 1 : 0) : 9;
                    if (nextO <= nextI)
                    {
                        Tri(core, v, c, outer[i % no].p, outer[(i + 1) % no].p, inner[j % ni].p, Patch());
                        i++;
                    }
                    else
                    {
                        Tri(core, v, c, inner[j % ni].p, outer[i % no].p, inner[(j + 1) % ni].p, Patch());
                        j++;
                    }
                }
            }
            var last = rings[rings.Count - 1];
            // The fan closes the middle at a hub 35% of the way from the centre towards a random
            // point of the innermost ring, so the middle peak is not centred.
            var hub = Vector3.Lerp(centre, last[rng.Next(last.Length)].p, 0.35f);
            for (int k = 0; k < last.Length; k++) Tri(core, v, c, hub, last[k].p, last[(k + 1) % last.Length].p, Patch());
        }

        /// <summary>
        /// Smooth moss models are used only when not capturing, SmoothRoot is present and a
        /// "moss_s" model is registered. Otherwise the triangle versions are built.
        /// </summary>
        static bool MossSmooth => !Capture && SmoothRoot && Smooth.Has("moss_s");

        static void Tuft(List<Vector3> v, List<Color> c, Vector3 at, float size, System.Random rng)
        {
            if (!MossSmooth) { TuftOld(v, c, at, size, rng); return; }
            // The triangle version is still built, into scratch lists that are thrown away. This
            // makes rng draw the same values in both modes, so everything placed later lands in
            // the same spot.
            junkV.Clear(); junkC.Clear(); TuftOld(junkV, junkC, at, size, rng);
            // The yaw comes from the position, not from rng, so the same spot always gets the same
            // facing without using up a draw.
            float a = at.x * 3.1f + at.z * 1.7f;
            Smooth.Spawn(SmoothRoot, "moss_s", at + Vector3.down * 0.05f, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), new Vector3(size, size * 0.5f, size) * 0.8f, LayerIndex.world.intVal, false);
        }
        static void Clump(List<Vector3> v, List<Color> c, Vector3 at, float size, System.Random rng)
        {
            if (!MossSmooth) { ClumpOld(v, c, at, size, rng); return; }
            junkV.Clear(); junkC.Clear(); ClumpOld(junkV, junkC, at, size, rng);
            float a = at.x * 2.3f + at.z * 4.1f;
            Smooth.Spawn(SmoothRoot, "moss_s", at + Vector3.down * 0.08f, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), new Vector3(size * 0.7f, size * 0.4f, size * 0.7f), LayerIndex.world.intVal, false);
        }

        static void TuftOld(List<Vector3> v, List<Color> c, Vector3 at, float size, System.Random rng)
        {
            // If the "sprout" model can be placed, it replaces the hand-built blades. rng has
            // still been consumed by the arguments.
            if (Models.Place(v, c, "sprout", at, size * 1.25f, (float)rng.NextDouble() * 6.28f, 1f, size * (1.1f + 0.5f * (float)rng.NextDouble()), Moss * (0.7f + 0.3f * (float)rng.NextDouble()))) return;

            Color dark = Palette.Glowing(Moss * (0.45f + 0.3f * (float)rng.NextDouble()));
            // Draws 3 to 5 blades. Each is a single triangle with a base 0.32·size wide, a height
            // of 0.6–1.3·size, and a tip leaning outward by half its height.
            int n = 3 + rng.Next(3);
            for (int i = 0; i < n; i++)
            {
                float a = (float)rng.NextDouble() * 6.28f, h = size * (0.6f + 0.7f * (float)rng.NextDouble());
                var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var side = new Vector3(-d.z, 0, d.x) * (size * 0.16f);
                Tri(v, c, at - side, at + side, at + d * (h * 0.5f) + Vector3.up * h, dark);
            }
        }

        static void ClumpOld(List<Vector3> v, List<Color> c, Vector3 at, float size, System.Random rng)
        {
            // 4 to 6 lumps. The first lump sits at the centre (r = 0) and is 1.4 times larger.
            int n = 4 + rng.Next(3);
            for (int i = 0; i < n; i++)
            {
                float a = (float)rng.NextDouble() * 6.28f, r = i == 0 ? 0 : size * (0.35f + 0.55f * (float)rng.NextDouble());
                var c_ = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                float s = size * (0.35f + 0.3f * (float)rng.NextDouble()) * (i == 0 ? 1.4f : 1f);
                // Lump height is 22–34% of its radius, so the lumps are flat. The top ring and the
                // tip share this height, so the top is a flat hexagon fan.
                float h = s * (0.22f + 0.12f * (float)rng.NextDouble());

                var elbow = c_ + Vector3.down * 0.3f;
                float ang = (float)rng.NextDouble() * 6.28f;
                var tip = c_ + Vector3.up * h;
                for (int k = 0; k < 6; k++)
                {
                    float a0 = ang + k * 6.2832f / 6f, a1 = ang + (k + 1) * 6.2832f / 6f;
                    var p0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                    var p1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    var b0 = c_ + p0 * s + Vector3.down * 0.15f;
                    var b1 = c_ + p1 * s + Vector3.down * 0.15f;
                    var e0 = c_ + p0 * (s * 0.55f) + Vector3.up * h; var e1 = c_ + p1 * (s * 0.55f) + Vector3.up * h;
                    // Side shades step by k % 3 plus a random part, so neighbouring faces differ.
                    // The top fan uses the fixed Moss·StepA shade.
                    var col = Palette.Glowing(Moss * (0.6f + 0.06f * (k % 3) + 0.1f * (float)rng.NextDouble()));
                    Tri(elbow, v, c, b0, b1, e1, col); Tri(elbow, v, c, b0, e1, e0, col);
                    Tri(elbow, v, c, e0, e1, tip, Palette.Glowing(Moss * StepA));
                }
            }
        }

        // A small still pool with stones, moss and little caps round its bank.
        static void Pool(List<Vector3> v, List<Color> c, Vector3 at, float r, System.Random rng, List<Vector3> solid = null)
        {
            float Rnd() => (float)rng.NextDouble();
            var b = new Vector3[9];
            // Nine bank points on an uneven circle, each 0.75–1.2 times r from the centre and
            // lifted 0.07 above it.
            for (int k = 0; k < 9; k++) { float a = k / 9f * 6.2832f; b[k] = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (r * (0.75f + 0.45f * Rnd())) + Vector3.up * 0.07f; }
            var d = at + Vector3.up * 0.07f;

            var e = at + Vector3.up * 10;
            for (int k = 0; k < 9; k++)
            {
                // Each sector is split through a point 55% of the way towards its edge midpoint,
                // giving three triangles with separate shades. The two inner triangles are lighter
                // than the outer one.
                var m = Vector3.Lerp(d, Vector3.Lerp(b[k], b[(k + 1) % 9], 0.5f), 0.55f);
                TriTo(e, v, c, d, b[k], m, Palette.Glowing(new Color(0.45f, 0.9f, 0.9f) * 0.8f));
                TriTo(e, v, c, d, m, b[(k + 1) % 9], Palette.Glowing(new Color(0.45f, 0.9f, 0.9f) * 0.72f));
                TriTo(e, v, c, b[k], b[(k + 1) % 9], m, Palette.Glowing(new Color(0.35f, 0.75f, 0.8f) * 0.62f));
                var d_ = b[k] - at;
                d_.y = 0;
                d_.Normalize();

                // Dressing by bank point: the even k (0, 2, 4, 6, 8) get stones, k = 1 and 5 get
                // moss clumps, and k = 3 and 7 get pale caps. Each is pushed outward along d_.
                if ((k & 1) == 0)
                {
                    Rock3(v, c, b[k] + d_ * 0.5f, 0.3f + 0.25f * Rnd(), rng);
                    continue;
                }

                if ((k % 4) == 1) Clump(v, c, b[k] + d_ * 0.9f, 0.9f + 0.5f * Rnd(), rng);
                else Mini(v, c, b[k] + d_ * 0.7f, 0.7f + 0.6f * Rnd(), 0.4f + 0.2f * Rnd(), CapPale, true, rng, solid);
            }
        }

        // A low stone: a six-sided skirt with three lumps on top.
        static void Rock3(List<Vector3> v, List<Color> c, Vector3 at, float size, System.Random rng)
        {
            float Rnd() => (float)rng.NextDouble();
            // The shade mixes Under and Rock by a random amount, then scales it by 0.82, 0.91 or
            // 1.0 according to i % 3.
            Color Shade(int i) { var col = Color.Lerp(Under, Rock, Rnd()) * (0.82f + 0.09f * (i % 3)); col.a = 1; return col; }
            float a0 = Rnd() * 6.28f;
            // r sets the height scale. Knob heights come to 0.9–1.18·r, above an upper ring at
            // 0.45–0.65·r, on a base sunk 0.25.
            float r = size * (0.75f + 0.45f * Rnd()), h = r * 0.4f;
            var plate = at + Vector3.up * h;
            var off = new Vector3(Rnd() - 0.5f, 0, Rnd() - 0.5f) * (size * 0.35f);     // so the sides are not mirror copies
            var lo = new Vector3[6];
            var hi = new Vector3[6];
            var knob = new Vector3[3];
            for (int i = 0; i < 6; i++)
            {
                float a = a0 + i / 6f * 6.2832f + (Rnd() - 0.5f) * 0.35f;
                lo[i] = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (size * (0.75f + 0.4f * Rnd())) + Vector3.down * 0.25f;
                float a1 = a + 0.25f;
                // The upper ring is turned 0.25 rad from the base ring and shifted by half of off,
                // so the sides slope unevenly.
                hi[i] = at + off * 0.5f + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * (size * (0.5f + 0.3f * Rnd())) + Vector3.up * (r * (0.45f + 0.2f * Rnd()));
            }
            for (int i = 0; i < 3; i++)
            {
                float an = a0 + 0.4f + i / 3f * 6.2832f;
                knob[i] = at + off + new Vector3(Mathf.Cos(an), 0, Mathf.Sin(an)) * (size * 0.24f) + Vector3.up * (r * (0.9f + 0.14f * i));
            }
            for (int i = 0; i < 6; i++)
            {
                int j = (i + 1) % 6;
                Tri(plate, v, c, lo[i], lo[j], hi[j], Shade(i));
                Tri(plate, v, c, lo[i], hi[j], hi[i], Shade(i + 1));
            }
            for (int i = 0; i < 3; i++)
            {
                // Each knob covers three consecutive upper points (2i, 2i+1, 2i+2) and bridges to
                // the next knob. The last triangle closes the gap between the three knobs.
                int p0 = 2 * i, p1 = 2 * i + 1, p2 = (2 * i + 2) % 6, n = (i + 1) % 3;
                Tri(plate, v, c, hi[p0], hi[p1], knob[i], Shade(i) * 1.08f);
                Tri(plate, v, c, hi[p1], hi[p2], knob[i], Shade(i + 1) * 1.05f);
                Tri(plate, v, c, hi[p2], knob[n], knob[i], Shade(i + 2) * 1.1f);
            }
            Tri(plate, v, c, knob[0], knob[1], knob[2], Color.Lerp(Rock, LedgeHigh, 0.4f) * 1.05f);
        }

        static void BuildLedge(Transform parent, Ledge l, int index, System.Random rng)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            var solid = new List<Vector3>();
            if (!l.big)
            {
                var ctr = P(l.a, 93, l.y);
                var toAxis = Axis(l.y) - ctr;
                float ang = Mathf.Atan2(toAxis.z, toAxis.x);

                // 0=teal, 1=violet, 2=pale, swapped on every third ledge
                int sort = index * 3 / N;

                // alt is true for indices 2, 5, 8 and so on, which swaps the colour pair inside
                // each third of the ledges.
                bool alt = index % 3 == 2;

                var mark = sort == 0 ? (alt ? CapViolet : CapTeal) : sort == 1 ? (alt ? CapTeal : CapViolet) : (alt ? CapViolet : CapPale);
                var noStepMark = sort == 0 ? (alt ? CapTeal : CapViolet) : sort == 1 ? (alt ? CapViolet : CapPale) : (alt ? CapPale : CapViolet);
                float shift = 0;
                // Shelf runs first. Only when it returns false is a cap fan built over ang ± 1.85
                // rad, and it adds its vertices to solid.
                if (!Shelf(parent, v, c, solid, index, ctr, l.depth, toAxis, rng, l, 0))
                    Cap(v, c, solid, ctr, l.depth, mark * StepA, noStepMark * 0.85f, ang - 1.85f, ang + 1.85f, 0.05f, rng, false);

                // fwd points horizontally from the ledge centre towards the shaft axis, and side
                // is perpendicular to it. The stack offsets below are measured in these
                // directions.
                var fwd = toAxis;
                fwd.y = 0;
                fwd.Normalize();
                var side = new Vector3(-fwd.z, 0, fwd.x);
                // A tunnel at this ledge or the one before suppresses the whole stack.
                bool tunnel = HasTunnel(index) || index > 0 && HasTunnel(index - 1);
                for (int z = 0; z < ShelfStack.Length; z++)
                {
                    if (tunnel)
                    {
                        // One draw per skipped slot keeps rng moving, though by fewer values than
                        // a built shelf would take.
                        rng.NextDouble();
                        continue;
                    }
                    var s = ShelfStack[z];
                    // Offsets are forward, sideways and up, in units of depth. A raised entry adds
                    // Item4·sin(Item5°). For example, Item3 0.5, Item4 0.6 and Item5 30 give (0.5
                    // + 0.3)·depth.
                    var at = ctr + fwd * (s.Item1 * l.depth) + side * (s.Item2 * l.depth) + Vector3.up * ((s.Item3 + (s.Item3 > 0 ? s.Item4 * Mathf.Sin(s.Item5 * Mathf.Deg2Rad) : 0)) * l.depth);
                    // Stacked shelves get their own index (index + 1 + z). The fallback caps pass
                    // null for solid, so they do not collide.
                    if (!Shelf(parent, v, c, solid, index + 1 + z, at, l.depth * s.Item4, fwd, rng, null, s.Item5))
                        Cap(v, c, null, at, l.depth * s.Item4, Hex("8f8aa0") * 0.9f, Hex("7f7a92") * 0.8f, ang - 1.75f, ang + 1.75f, 0.05f, rng, false);
                }

                for (int k = 0; k < 7; k++) Tuft(v, c, P(l.a + ((float)rng.NextDouble() - 0.5f) * 0.4f, 88 - 5 * (float)rng.NextDouble(), l.y + 0.9f + shift), 1.1f, rng);
                for (int k = 0; k < 3; k++)
                {
                    float da = ((float)rng.NextDouble() - 0.5f) * 0.36f;
                    // A draw that falls within 0.09 of a third of the span on a tunnel's side is
                    // pushed 0.2 away from it.
                    if (HasTunnel(index) && Mathf.Abs(da - l.span * 0.33f) < 0.09f) da -= 0.2f;
                    if (index > 0 && HasTunnel(index - 1) && Mathf.Abs(da + l.span * 0.33f) < 0.09f) da += 0.2f;
                    var spot = P(l.a + da, 88.5f - 4 * (float)rng.NextDouble(), l.y + 0.6f + shift);
                    int count = 2 + rng.Next(3);
                    // Each spot gets 2 to 4 caps scattered ±1.1 on x and z. Only the first cap of
                    // a spot gets the true flag, and the colour alternates pale and violet with
                    // index parity.
                    for (int i = 0; i < count; i++)
                        Mini(v, c, spot + new Vector3((float)rng.NextDouble() - 0.5f, 0, (float)rng.NextDouble() - 0.5f) * 2.2f, 0.7f + 0.9f * (float)rng.NextDouble(), 0.45f + 0.35f * (float)rng.NextDouble(), index % 2 == 0 ? CapPale : CapViolet, i == 0, rng, solid);
                }
                Emit(parent, "Ledge " + index, v, c, true, solid);
                return;
            }
            float lo = l.a - l.span / 2;
            var ins = new List<Vector3>();
            var oth = new List<Vector3>();
            for (int k = 0; k <= 10; k++)
            {
                float f = k / 10f, a = lo + l.span * f;

                // tab is 0 at both ends of the span and 1 at the middle, so the outer edge bulges
                // most at the centre.
                float tab = Mathf.Max(0, Mathf.Sin(f * Mathf.PI));

                ins.Add(P(a, 96, l.y));

                // Example: at f = 0.5 the edge lies depth·(StepA + up to 0.16) in from R, while at
                // the ends only 0.35 of that.
                oth.Add(P(a, R - l.depth * (0.35f + 0.65f * tab) * (StepA + 0.16f * (float)rng.NextDouble()), l.y));
            }
            // The 11 inner samples plus the 11 outer samples reversed make one closed 22-point
            // outline for RockTop.
            var loop = new List<Vector3>(ins);
            for (int k = oth.Count - 1; k >= 0; k--) loop.Add(oth[k]);
            var mid = P(l.a, R - l.depth * 0.3f, l.y);
            // A single low point that every outline edge fans down to, closing the slab's
            // underside as a cone.
            var low = P(l.a, 94, l.y - l.depth * 0.8f - 8);
            // Colour moves from LedgeLow to LedgeHigh as index rises. Color.Lerp clamps, so
            // indices of 19 and above all get LedgeHigh.
            var col = Color.Lerp(LedgeLow, LedgeHigh, index / 19f);
            var slab = P(l.a, R - l.depth * 0.3f, l.y - 3.5f - 1f);
            RockTop(slab, v, c, mid, loop, col, rng);
            for (int k = 0; k < loop.Count; k++)
            {
                var a = loop[k];
                var b = loop[(k + 1) % loop.Count];
                // Each outline edge gets a 3.5-deep wall of two triangles, plus a triangle down to
                // the low point.
                var a1 = a + Vector3.down * 3.5f; var b1 = b + Vector3.down * 3.5f;
                Tri(slab, v, c, a, a1, b, Under * 0.95f);
                Tri(slab, v, c, b, a1, b1, Under * 0.88f);
                Tri(slab, v, c, low, b1, a1, Under * (0.7f + 0.15f * (k % 2)));
            }

            // n0 marks the end of the slab. The hanging rock and plants after it stay out of
            // collision.
            int n0 = v.Count;
            var top = P(l.a + 0.05f, R - l.depth * 0.25f, l.y - 7) + Vector3.down * 3;
            var rim2 = P(l.a + 0.05f, 94, l.y - 26f);
            for (int i = 0; i < 8; i++)
            {
                // Eight segments cover the middle 60% of the span, shifted by 0.05 in angle. The
                // inner edge bulges from 0.3 to 0.7·depth by sine, then the face falls to rim2, 26
                // below the ledge.
                float a0r = l.a + 0.05f - l.span * 0.3f + l.span * 0.6f * i / 8, a1r = l.a + 0.05f - l.span * 0.3f + l.span * 0.6f * (i + 1) / 8;
                float i0 = 0.3f + 0.4f * Mathf.Sin(i / 8f * Mathf.PI), i1 = 0.3f + 0.4f * Mathf.Sin((i + 1) / 8f * Mathf.PI);
                var p = P(a0r, R - l.depth * i0, l.y - 7); var t2 = P(a1r, R - l.depth * i1, l.y - 7);
                var b = P(a0r, 96, l.y - 7); var b2 = P(a1r, 96, l.y - 7);
                Tri(top, v, c, b, p, t2, Under * 1.05f); Tri(top, v, c, b, t2, b2, Under);
                Tri(top, v, c, p, t2, rim2, Under * (0.72f + 0.12f * (i % 2)));
            }

            // Two tufts sit at each interior outer sample, pulled 6–26% towards mid so they stay
            // on the top.
            for (int i = 1; i < oth.Count - 1; i++)
                for (int k = 0; k < 2; k++) Tuft(v, c, Vector3.Lerp(oth[i], mid, 0.06f + 0.2f * (float)rng.NextDouble()) + Vector3.up * 0.05f, 1.2f, rng);
            for (int i = 0; i < 4; i++)
            {
                float t = 0.15f + 0.7f * (i + (float)rng.NextDouble() * 0.6f) / 4;
                // Picks an outer sample from t. For example, i = 0 with a draw of 0.5 gives t ≈
                // 0.20, which rounds to sample 2. The clamp to 1–9 keeps clumps off the end
                // samples.
                Clump(v, c, Vector3.Lerp(oth[Mathf.Clamp(Mathf.RoundToInt(t * 10), 1, 9)], mid, 0.05f + 0.1f * (float)rng.NextDouble()), 1.6f + 1.2f * (float)rng.NextDouble(), rng);
            }
            // n1 marks where the stones start. They are added last so they can be copied into
            // solid as one run.
            int n1 = v.Count;
            for (int i = 0; i < 5; i++)
                Rock3(v, c, P(l.a + ((float)rng.NextDouble() - 0.5f) * l.span * 0.8f, 89 - 4 * (float)rng.NextDouble(), l.y), 1.2f + 1.6f * (float)rng.NextDouble(), rng);

            // Collision for the slab and the stones, not the plants.
            for (int i = 0; i < n0; i++) solid.Add(v[i]);
            for (int i = n1; i < v.Count; i++) solid.Add(v[i]);
            Emit(parent, "Ledge " + index, v, c, true, solid);
        }

        // Drops a point onto the smooth shelf's surface where there is one and the height is sane.
        static Vector3 OnSurf(Ledge l, Vector3 p)
        {
            // Returns p unchanged when there is no registered smooth shelf to sample.
            if (l == null || l.shelf == null || !Smooth.Has(l.shelf)) return p;
            var ctr = P(l.a, 93, l.y);
            var d = p - ctr;
            d.y = 0;
            // The offset is put into the shelf's frame (right and forward) in units of depth, and
            // the returned height is scaled back. For example, depth 10 and a sample of 0.2 give h
            // = 2, so y = l.y + 2.1.
            float h = l.depth * Smooth.Height(l.shelf, Vector3.Dot(d, l.shelfRight) / l.depth, Vector3.Dot(d, Vector3.Cross(l.shelfRight, Vector3.up)) / l.depth);
            // A NaN or a height outside -3 to 6 is ignored and the original height is kept.
            if (float.IsNaN(h) || h < -3 || h > 6) return p;
            p.y = l.y + h + 0.1f;
            return p;
        }

        static Vector3 End(Ledge l, int dir, float shift = 0, float k = 0.3f) => OnSurf(l, End0(l, dir, shift, k));

        static Vector3 Front(Ledge l, float k) => OnSurf(l, Front0(l, k));

        static Vector3 Rim(Ledge l, Vector3 inside, Vector3 toward) => OnSurf(l, Rim0(l, inside, toward));

        static Vector3 End0(Ledge l, int dir, float shift = 0, float k = 0.3f)
        {
            // Starts just inside one end of the span (dir picks which end, shift moves it further
            // in), k·depth in from R and 0.3 above the ledge.
            var p = P(l.a + dir * (l.span / 2 - 0.04f - shift), R - l.depth * k, l.y + 0.3f);
            if (l.shelf == null) return p;
            var ctr = P(l.a, 93, l.y);
            ctr.y = p.y;
            // On a shelf, steps 0.5 towards the centre at constant height until OnLedge accepts
            // the point. After 40 steps (20 units) it stops, accepted or not.
            for (int i = 0; i < 40 && !OnLedge(l, p); i++) p = Vector3.MoveTowards(p, ctr, 0.5f);
            return p;
        }

        static Vector3 Front0(Ledge l, float k)
        {
            // Same inward search as End0, but from the middle of the span.
            var p = P(l.a, R - l.depth * k, l.y + 0.3f);
            if (l.shelf == null) return p;
            var ctr = P(l.a, 93, l.y);
            ctr.y = p.y;
            for (int i = 0; i < 40 && !OnLedge(l, p); i++) p = Vector3.MoveTowards(p, ctr, 0.5f);
            return p;
        }

        static float Sag(Vector3 from, Vector3 to)
        {
            float len = Vector3.Distance(from, to);
            float flat = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            // Below 0.5 of horizontal run the slope is taken as 1, so near-vertical spans do not
            // blow up.
            float slope = flat > 0.5f ? Mathf.Abs(to.y - from.y) / flat : 1;
            // Example: a flat 12-unit span gives 12·0.1/6.75 ≈ 0.18. A span from (0,0,0) to
            // (3,4,0) gives 5·1.43/6.75 ≈ 1.06, capped at 5/6 ≈ 0.83.
            return Mathf.Clamp(len * (slope + 0.1f) / 6.75f, 0, len / 6);
        }

        /// <summary>
        /// Ledge indices 2, 10 and 17 are the only ones with a tunnel.
        /// </summary>
        static bool HasTunnel(int i) => i == 2 || i == 10 || i == 17;

        static bool OnLedge(Ledge l, Vector3 p)
        {
            if (!l.big)
            {
                var ctr = P(l.a, 93, l.y);
                float reach = l.depth;
                if (l.shelf != null)
                {
                    var d = p - ctr;
                    reach *= Smooth.Edge(l.shelf, Vector3.Dot(d, l.shelfRight), Vector3.Dot(d, Vector3.Cross(l.shelfRight, Vector3.up)));
                }
                // Small ledges test a horizontal disc around the centre, 1 unit narrower than
                // depth. A shelf scales the depth by its edge factor in the shelf's frame.
                return new Vector2(p.x - ctr.x, p.z - ctr.z).magnitude < reach - 1;
            }
            var axis = Axis(l.y);
            // The angle of the point around the axis, in the same frame as l.a, found by reversing
            // the axis turn.
            float ang = Mathf.Atan2(-(p.z - axis.z), p.x - axis.x) - Turn;
            // The angle difference is wrapped to ±π and mapped so that t runs from 0 at one end of
            // the span to 1 at the other.
            float t = Mathf.Atan2(Mathf.Sin(ang - l.a), Mathf.Cos(ang - l.a)) / l.span + 0.5f;
            float dist = new Vector2(p.x - axis.x, p.z - axis.z).magnitude;
            // The outer 2% at each end is rejected, and so is anything farther than 95 from the
            // axis.
            if (t < 0.02f || t > 0.98f || dist > 95) return false;
            // The rim uses StepA without the random widening of the built outline, so accepted
            // points fall within the narrowest possible top, with a 1-unit margin.
            return dist > R - l.depth * (0.35f + 0.65f * Mathf.Sin(t * Mathf.PI)) * StepA + 1;
        }
    }
}
