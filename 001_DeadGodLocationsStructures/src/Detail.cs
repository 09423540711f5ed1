/*
 * Turns a requested box, cylinder, roof or ball of a given colour into detailed triangle geometry
 * centred on the origin. Kind sorts the colour into a class, and that class plus the size picks a
 * builder: lanterns, boards, log courses, flagstones, masonry, flames, barrels, wheels, plank or
 * paved discs, stone drums, planked or shingled roofs, tents, or chiselled and lumpy balls. Every
 * builder appends to a Soup, which gets three positions in P and three matching colours in C for
 * each triangle, so the two lists stay the same length. All faces go through Tri, Quad or Drum,
 * which wind each triangle against an interior reference point. Randomness comes from a GodotRng
 * seeded by RngAt from the seed position plus a per-shape salt, so the same inputs give the same
 * mesh as long as the draws happen in the same order. Box, Cylinder, Roof and Ball can return null
 * for glow colours.
 */
using System;
using System.Collections.Generic;
using static DeadGodLocations.Structures.GX;
using G = DeadGodLocations.Gen;

namespace DeadGodLocations.Structures
{
    /// <summary>
    /// Geometry builders: Kind classification, bevelled/plain
    /// boxes, cylinders (plus segmented stone, flames, barrels, wheels, discs,
    /// drums), the pitched roof and ground balls.
    /// </summary>
    public static class Detail
    {
        /// <summary>
        /// The two signs walked on each axis to visit box corners and faces. Visiting -1 before 1
        /// fixes the ring order that the Quad calls below depend on.
        /// </summary>
        private static readonly int[] PM = { -1, 1 };

        /// <summary>
        /// The checks run in order and the first match wins. Any alpha below 0.99 is "glow"
        /// whatever its hue. A colour with S 0.1 and V 0.5 is "stone" by the first test and never
        /// reaches the "wood" test, even though the wood hue range overlaps the stone one.
        /// </summary>
        public static string Kind(G.Col c)
        {
            if (c.a < 0.99) return "glow";
            float s = S(c), v = V(c);
            if (s < 0.2 && v < 0.72) return "stone";
            if (v >= 0.72 && s < 0.35) return "plaster";
            float h = H(c);
            if (h > 0.05 && h < 0.15 && s < 0.48 && v >= 0.6) return "stone";
            if (h > 0.02 && h < 0.14 && s >= 0.2 && v < 0.62) return "wood";
            return "other";
        }

        /// <summary>
        /// Each coordinate is scaled by a different factor (37, 41, 43) before rounding and
        /// hashing, so nearby positions that round to the same integer triple share a seed. The
        /// salt gives different shape families (0, 7, 13, 21) different streams from the same spot.
        /// </summary>
        public static G.GodotRng RngAt(Vec3 at, long salt = 0) =>
            new G.GodotRng(HashV3i(RoundI32(at.x * 37.0), RoundI32(at.y * 41.0), RoundI32(at.z * 43.0)) + salt);

        /// <summary>
        /// A positive amount lightens. Zero or a negative amount darkens by the absolute value, so
        /// Shade(c, -0.05) is c.Darkened(0.05).
        /// </summary>
        private static G.Col Shade(G.Col c, double amount) =>
            amount > 0 ? c.Lightened(amount) : c.Darkened(-amount);

        /// <summary>
        /// Orders the three vertices so that the cross product (b-a)×(c-a) of the stored order
        /// points toward `inside`. The caller must therefore pass a point on the inner side of the
        /// face. If `inside` lies in the triangle's plane, the dot product is zero and the order is
        /// kept as given.
        /// </summary>
        private static void Tri(Soup s, Vec3 a, Vec3 b, Vec3 c, Vec3 inside, G.Col color)
        {
            var outward = (a + b + c) / 3.0 - inside;
            Vec3 n = (b - a).Cross(c - a);
            if (n.Dot(outward) > 0) { s.P.Add(a); s.P.Add(c); s.P.Add(b); }
            else { s.P.Add(a); s.P.Add(b); s.P.Add(c); }
            s.C.Add(color); s.C.Add(color); s.C.Add(color);
        }

        /// <summary>
        /// Splits the quad along the a–c diagonal, so a, b, c and d must run around the perimeter
        /// in order. Crossed input gives overlapping triangles.
        /// </summary>
        private static void Quad(Soup s, Vec3 a, Vec3 b, Vec3 c, Vec3 d, Vec3 inside, G.Col color)
        {
            Tri(s, a, b, c, inside, color);
            Tri(s, a, c, d, inside, color);
        }

        /// <summary>
        /// Packs a sign triple in -1..1 into 0..26, for example (-1,-1,-1) to 0 and (1,1,1) to 26.
        /// Only the eight all-±1 keys are filled here.
        /// </summary>
        private static int Key(int x, int y, int z) => (x + 1) * 9 + (y + 1) * 3 + (z + 1);

        /// <summary>
        /// Builds a chamfered box from 44 triangles: 6 inset faces, 12 edge strips and 8 corner
        /// triangles. Everything is placed around `at` and rotated by the tilt about that centre.
        /// It consumes six RNG draws, one per face shade.
        /// </summary>
        public static void BevelBox(Soup s, Vec3 size, Vec3 at, G.Col color, double r, G.GodotRng rng,
                                    Basis? tiltN = null)
        {
            var tilt = tiltN ?? Basis.IDENTITY;
            var o = size * 0.5;
            // The bevel is limited to 45% of the smallest half-extent so opposite chamfers cannot
            // cross. For a size of (1, 0.2, 1) with r 0.14, the smallest half-extent is 0.1, so r
            // becomes 0.045.
            r = G.GD.minf(r, G.GD.minf(o.x, G.GD.minf(o.y, o.z)) * 0.45);
            if (r < 0.008) { PlainBox(s, size, at, color, rng, tilt); return; }

            // For each corner, slot `axis` holds the corner pulled in by r along the other two
            // axes. That point lies on the face perpendicular to `axis`.
            Vec3[][] p = new Vec3[27][];
            var corners = new List<int>();
            foreach (int i in PM) foreach (int j in PM) foreach (int k in PM)
            {
                var sg = new Vec3(i, j, k);
                int key = Key(i, j, k);
                p[key] = new[]
                {
                    at + tilt * (new Vec3(o.x, o.y - r, o.z - r) * sg),
                    at + tilt * (new Vec3(o.x - r, o.y, o.z - r) * sg),
                    at + tilt * (new Vec3(o.x - r, o.y - r, o.z) * sg),
                };
                corners.Add(key);
            }
            G.Col chamfer = color.Lightened(0.07);

            // Each face takes slot `axis` of the four corners on its side. The u/v loops fill the
            // ring as (-,-), (-,+), (+,-), (+,+).
            for (int axis = 0; axis < 3; axis++)
                foreach (int sign in PM)
                {
                    var ring = new List<Vec3>(4);
                    foreach (int u in PM) foreach (int v in PM)
                    {
                        int[] cc = new int[3];
                        cc[axis] = sign;
                        cc[(axis + 1) % 3] = u;
                        cc[(axis + 2) % 3] = v;
                        ring.Add(p[Key(cc[0], cc[1], cc[2])][axis]);
                    }
                    double shade = RngX.Rr(rng, -0.05, 0.05);
                    // Indices 0, 1, 3, 2 walk that ring around its perimeter, which Quad requires.
                    Quad(s, ring[0], ring[1], ring[3], ring[2], at, Shade(color, shade));
                }

            // Each of the 12 edges runs along `axis` between the corner with sign -1 and the
            // corner with sign +1. The strip joins those corners' points on the two faces
            // perpendicular to ta and tb.
            for (int axis = 0; axis < 3; axis++)
            {
                int ta = (axis + 1) % 3, tb = (axis + 2) % 3;
                foreach (int u in PM) foreach (int v in PM)
                {
                    int[] c1 = new int[3];
                    c1[ta] = u; c1[tb] = v; c1[axis] = -1;
                    int[] c2 = (int[])c1.Clone();
                    c2[axis] = 1;
                    var e1 = p[Key(c1[0], c1[1], c1[2])];
                    var e2 = p[Key(c2[0], c2[1], c2[2])];
                    Quad(s, e1[ta], e2[ta], e2[tb], e1[tb], at, chamfer);
                }
            }
            // The three inset points of each corner close the remaining triangular gap.
            foreach (int key in corners)
            {
                var cp = p[key];
                Tri(s, cp[0], cp[1], cp[2], at, chamfer);
            }
        }

        /// <summary>
        /// Builds a sharp box of 12 triangles, each face shaded at random within ±0.04 and drawn
        /// against `at` as its interior point. It consumes six RNG draws, like BevelBox.
        /// </summary>
        public static void PlainBox(Soup s, Vec3 size, Vec3 at, G.Col color, G.GodotRng rng, Basis? tiltN = null)
        {
            var tilt = tiltN ?? Basis.IDENTITY;
            var o = size * 0.5;
            double[] sides = { -1, 1 };
            for (int axis = 0; axis < 3; axis++)
            foreach (double sign in sides)
            {
                var ring = new List<Vec3>(4);
                foreach (double u in sides) foreach (double v in sides)
                {
                    double[] cc = new double[3];
                    cc[axis] = sign;
                    cc[(axis + 1) % 3] = u;
                    cc[(axis + 2) % 3] = v;
                    ring.Add(at + tilt * new Vec3(cc[0] * o.x, cc[1] * o.y, cc[2] * o.z));
                }
                double shade = RngX.Rr(rng, -0.04, 0.04);
                Quad(s, ring[0], ring[1], ring[3], ring[2], at, Shade(color, shade));
            }
        }

        /// <summary>
        /// The result is centred on the origin, and seedAt only seeds the RNG. Plaster and "other"
        /// colours fall through to a plain bevelled box.
        /// </summary>
        public static Soup Box(Vec3 size, G.Col color, Vec3 seedAt)
        {
            string kind = Kind(color);
            if (kind == "glow")
            {
                // Only roughly lantern-sized glow boxes become lanterns. Any other glow box
                // returns null, so callers must handle a missing mesh.
                if (size.x >= 0.3 && size.x <= 0.7 && size.z >= 0.3 && size.z <= 0.7 && size.y >= 0.35 && size.y <= 0.75)
                    return Lantern(size, color, RngAt(seedAt));
                return null;
            }
            var s = new Soup();
            var rng = RngAt(seedAt);
            float small = Math.Min(size.x, Math.Min(size.y, size.z));
            // Pieces whose largest side is under 0.12 or whose smallest side is under 0.05 skip
            // bevels and splitting entirely.
            if (Math.Max(size.x, Math.Max(size.y, size.z)) < 0.12 || small < 0.05)
            {
                PlainBox(s, size, Vec3.ZERO, color, rng);
                return s;
            }
            if (kind == "wood")
            {
                WoodBox(s, size, color, rng);
            }
            else if (kind == "stone" && size.y < 1.0 && size.x >= 1.6 && size.z >= 1.6)
            {
                Flagstones(s, size, color, rng);
            }
            else if (kind == "stone" && size.y >= 0.9 && Math.Min(size.x, size.z) >= 0.45 &&
                     Math.Max(size.x, size.z) >= 1.4)
            {
                // wall-like: bonded masonry; a tall square pier stays plain
                Masonry(s, size, color, rng);
            }
            else
            {
                // The bevel scales with the thinnest side. A smallest side of 0.5 gives 0.07, and
                // anything under about 0.14 is held at the 0.02 floor.
                var r = G.GD.clampf(small * 0.14, 0.02, 0.14);
                BevelBox(s, size, Vec3.ZERO, color, r, rng);
            }
            return s;
        }

        /// <summary>
        /// Builds a lantern from a shrunken glowing core, four iron corner posts at 92% of the
        /// half-extent, a base plate, a wider top plate, a four-sided cap and a small box above the
        /// cap.
        /// </summary>
        private static Soup Lantern(Vec3 size, G.Col glow, G.GodotRng rng)
        {
            var s = new Soup();
            G.Col iron = G.Col.Html("2b2420");
            var hs = size * 0.5;
            PlainBox(s, size * new Vec3(0.8f, 0.82f, 0.8f), Vec3.ZERO, glow, rng);
            foreach (double sx in new[] { -1.0, 1.0 })
            foreach (double sz in new[] { -1.0, 1.0 })
                PlainBox(s, new Vec3(0.05, size.y, 0.05), new Vec3(sx * hs.x * 0.92, 0, sz * hs.z * 0.92), iron, rng);
            BevelBox(s, new Vec3(size.x * 1.15, 0.06, size.z * 1.15), new Vec3(0, -hs.y, 0), iron, 0.015, rng);
            BevelBox(s, new Vec3(size.x * 1.2, 0.07, size.z * 1.2), new Vec3(0, hs.y, 0), iron, 0.015, rng);
            // The cap's peak rises 42% of the lantern height above the top face.
            var apex = new Vec3(0, hs.y + size.y * 0.42, 0);
            var corners = new[]
            {
                new Vec3(-hs.x * 1.1, hs.y + 0.03, -hs.z * 1.1), new Vec3(hs.x * 1.1, hs.y + 0.03, -hs.z * 1.1),
                new Vec3(hs.x * 1.1, hs.y + 0.03, hs.z * 1.1), new Vec3(-hs.x * 1.1, hs.y + 0.03, hs.z * 1.1)
            };
            // The reference point sits at the base of the cap, so the four sloped triangles are
            // wound as facing away from the lantern.
            for (int i = 0; i < 4; i++)
                Tri(s, corners[i], corners[(i + 1) % 4], apex, new Vec3(0, hs.y, 0), iron.Lightened(0.06));
            PlainBox(s, new Vec3(0.12, 0.12, 0.04), apex + new Vec3(0, 0.07, 0), iron, rng);
            return s;
        }

        /// <summary>
        /// Chooses among three layouts. Flat wide pieces, and pieces thin in z or x, become
        /// separate boards. Big blocks become alternating log courses. Everything else becomes one
        /// bevelled box.
        /// </summary>
        private static void WoodBox(Soup s, Vec3 size, G.Col color, G.GodotRng rng)
        {
            // The split axis is the horizontal axis the boards are laid across. It is z for flat
            // tops and x-thin panels, and x for z-thin panels.
            if (size.y < 0.42 && size.x >= 0.6 && size.z >= 0.6) { Boards(s, size, color, rng, 2); return; }
            if (size.z < 0.3 && size.x >= 0.6 && size.y >= 0.6) { Boards(s, size, color, rng, 0); return; }
            if (size.x < 0.3 && size.z >= 0.6 && size.y >= 0.6) { Boards(s, size, color, rng, 2); return; }
            if (size.y >= 1.2 && size.x >= 1.5 && size.z >= 1.5)
            {
                // Courses are about 0.42 high with at least two. A height of 2.0 gives round(4.76)
                // = 5 courses of 0.4 each.
                long courses = G.GD.maxi(G.GD.roundi(size.y / 0.42), 2);
                double ch = (double)size.y / courses;
                for (long i = 0; i < courses; i++)
                {
                    double y = -size.y * 0.5 + ch * (i + 0.5);
                    bool even = i % 2 == 0;
                    // Even courses overhang 0.18 per side in x and are inset in z, and odd courses
                    // do the reverse, so the logs cross at the corners.
                    var sz = new Vec3(size.x + (even ? 0.36 : -0.06), ch - 0.02,
                                      size.z + (even ? -0.06 : 0.36));
                    G.Col color_ = Shade(color, RngX.Rr(rng, -0.09, 0.07));
                    BevelBox(s, sz, new Vec3(0, y, 0), color_, ch * 0.3, rng);
                }
                return;
            }
            BevelBox(s, size, Vec3.ZERO, color, G.GD.clampf(Math.Min(size.x, Math.Min(size.y, size.z)) * 0.18, 0.02, 0.1), rng);
        }

        /// <summary>
        /// Cuts the box into boards across `split`, each slightly resized, shifted, tilted and
        /// shaded.
        /// </summary>
        private static void Boards(Soup s, Vec3 size, G.Col color, G.GodotRng rng, int split)
        {
            double across = size[split];
            // Board width is drawn once per call. With across 1.2 and a draw of 0.36, you get 3
            // boards of width 0.4 and a gap of min(0.035, 0.048) = 0.035, centred at -0.4, 0 and
            // 0.4.
            long bd = G.GD.maxi(G.GD.roundi(across / RngX.Rr(rng, 0.3, 0.42)), 1);
            double bw = across / bd;
            double gap = G.GD.minf(0.035, bw * 0.12);
            for (long i = 0; i < bd; i++)
            {
                var sz = size;
                sz[split] = (float)(bw - gap);
                int other = split == 0 ? 2 : 0;
                sz[other] = (float)(size[other] * RngX.Rr(rng, 0.97, 1.02));
                var at = Vec3.ZERO;
                at[split] = (float)(-across * 0.5 + bw * (i + 0.5));
                at[other] = (float)RngX.Rr(rng, -0.04, 0.04);
                // `il` is the thickness axis. It is y for flat pieces, otherwise the thinner of z
                // and x, so the thickness is varied along an axis different from the split.
                int il = size.y < 0.42 ? 1 : (size.z < size.x ? 2 : 0);
                sz[il] = (float)(size[il] * RngX.Rr(rng, 0.82, 1.0));
                at[il] = (float)(((double)size[il] - sz[il]) * (il == 1 ? 0.5 : RngX.Rr(rng, -0.5, 0.5)));
                // Boards on flat pieces always end flush with the bottom face whatever their
                // thickness.
                if (il == 1) at.y = (float)(-(size.y - sz.y) * 0.5);
                float tx = (float)RngX.Rr(rng, -0.012, 0.012);
                float ty = (float)RngX.Rr(rng, -0.02, 0.02);
                float tz = (float)RngX.Rr(rng, -0.012, 0.012);
                // Small Euler tilts of up to about ±0.02 rad keep the boards from looking
                // machine-aligned.
                Basis tilt = Basis.FromEuler(new Vec3(tx, ty, tz));
                G.Col c = Shade(color, RngX.Rr(rng, -0.1, 0.08));
                BevelBox(s, sz, at, c, G.GD.minf(0.025, sz[il] * 0.2), rng, tilt);
            }
        }

        /// <summary>
        /// Lays a floor of bevelled stones in rows along z, with a darkened slab underneath that
        /// shows through the joints.
        /// </summary>
        private static void Flagstones(Soup s, Vec3 size, G.Col color, G.GodotRng rng)
        {
            // Very dark colours are lightened first so the joints, darkened by 0.4, stay
            // distinguishable.
            if (V(color) < 0.3) color = color.Lightened(0.12);
            var bs = new Vec3(size.x - 0.04, size.y * 0.8, size.z - 0.04);
            // The slab is 80% of the height and dropped by 10%, so it stays below the stone tops.
            PlainBox(s, bs, new Vec3(0, -size.y * 0.1, 0), color.Darkened(0.4), rng);

            long rows = G.GD.maxi(G.GD.roundi(size.z / RngX.Rr(rng, 1.0, 1.5)), 1);
            double rd = (double)size.z / rows;
            // Stones average about 1.2 wide, so rows × width / 1.2 estimates the stone count.
            // Above 160, the row count is reset to about 192 / width. For a 20×20 floor, 16 rows
            // (about 266 stones) become 10 rows of depth 2.0.
            if (rows * size.x / 1.2 > 160) // keep flagstone floors flat-light cheap
            {
                rows = G.GD.maxi(G.GD.roundi(192.0 / size.x), 1);
                rd = (double)size.z / rows;
            }
            for (long ri = 0; ri < rows; ri++)
            {
                double z = -size.z * 0.5 + rd * (ri + 0.5);
                double x = -size.x * 0.5;
                // The walk stops within 0.1 of the right edge. A stone that would leave less than
                // 0.4 is stretched to the edge so no sliver remains.
                while (x < size.x * 0.5 - 0.1)
                {
                    double w = RngX.Rr(rng, 0.8, 1.6);
                    double x0 = x, x1 = G.GD.minf(x + w, size.x * 0.5);
                    if (size.x * 0.5 - x1 < 0.4) x1 = size.x * 0.5;
                    x = x1;
                    var ss = new Vec3(x1 - x0 - 0.06, size.y * 0.35, rd - 0.06);
                    // Stones stand 35% of the height proud of the top face, with a small random up
                    // or down offset.
                    double sy = size.y * 0.5 - ss.y * 0.5 + RngX.Rr(rng, -0.03, 0.02);
                    var at = new Vec3((x0 + x1) * 0.5, sy, z);
                    G.Col c = Shade(color, RngX.Rr(rng, -0.12, 0.1));
                    BevelBox(s, ss, at, c, 0.04, rng);
                }
            }
        }

        /// <summary>
        /// Builds a wall of staggered bevelled blocks along its longer horizontal axis, around a
        /// darkened core that fills the joints.
        /// </summary>
        private static void Masonry(Soup s, Vec3 size, G.Col color, G.GodotRng rng)
        {
            if (V(color) < 0.3) color = color.Lightened(0.12);
            var bs = size - new Vec3(0.1f, 0.06f, 0.1f);
            PlainBox(s, bs, Vec3.ZERO, color.Darkened(0.42), rng);

            bool along_x = size.x >= size.z;
            double len = along_x ? size.x : size.z;
            double depth = along_x ? size.z : size.x;
            var courses = new List<double>();
            double h = 0;
            // Course heights are drawn from 0.6 to 1.1. For a height of 2.0, draws of 0.8 and 0.9
            // would leave 0.3, so the second course absorbs it and becomes 1.2.
            while (h < size.y - 0.01)
            {
                double ch = G.GD.minf(RngX.Rr(rng, 0.6, 1.1), size.y - h);
                if (size.y - h - ch < 0.35) ch = size.y - h; // avoid a stub top course
                courses.Add(ch);
                h += ch;
            }
            long ncourses = courses.Count;
            // Blocks target a fifth of the wall length, clamped to 1.1–2.6. If that would mean
            // over 110 blocks, the width is raised until the estimate equals 110.
            double bw = G.GD.clampf(len / 5.0, 1.1, 2.6);
            if (ncourses * len / bw > 110) bw = ncourses * len / 110.0;
            double cy = -size.y * 0.5;
            for (int ci = 0; ci < ncourses; ci++)
            {
                double ch = courses[ci];
                double ccy = cy + ch * 0.5;
                cy += ch;
                // Each course starts a random 0.2–0.7 block before the wall end, which staggers
                // the vertical joints between courses.
                double x = -len * 0.5 - bw * RngX.Rr(rng, 0.2, 0.7);
                bool top = ci == ncourses - 1 && ncourses >= 3;
                while (x < len * 0.5 - 0.05)
                {
                    double w = bw * RngX.Rr(rng, 0.6, 1.4);
                    double x0 = G.GD.maxf(x, -len * 0.5), x1 = G.GD.minf(x + w, len * 0.5);
                    x += w;
                    // Pieces clipped to under 0.2 are skipped, but x has already advanced, so the
                    // rest of the course keeps its spacing.
                    if (x1 - x0 < 0.2) continue;
                    // Only the top course of walls with three or more courses loses blocks, about
                    // 22% of them.
                    if (top && RngX.Rf(rng) < 0.22) continue; // parapet crumble
                    double dz = RngX.Rr(rng, -0.02, 0.09);
                    double sh = ch - 0.06 - RngX.Rr(rng, 0.0, 0.05);
                    var sz = new Vec3(x1 - x0 - 0.06, sh, depth + dz);
                    double y0 = ccy - RngX.Rr(rng, 0.0, 0.02);
                    var at = new Vec3((x0 + x1) * 0.5, y0, RngX.Rr(rng, -0.02, 0.02));
                    // For walls running along z, the size is swapped and the block's run position
                    // moves into z. The placement then uses the course centre ccy directly.
                    if (!along_x) { sz = new Vec3(sz.z, sz.y, sz.x); at = new Vec3(0, ccy, at.x); }
                    Basis tt = Basis.Yaw(RngX.Rr(rng, -0.015, 0.015));
                    G.Col c = Shade(color, RngX.Rr(rng, -0.14, 0.11));
                    BevelBox(s, sz, at, c, 0.07, rng, tt);
                }
            }
        }

        /// <summary>
        /// `bottom` and `top` are radii, and the shape spans -height/2 to +height/2 around the
        /// origin. Glow shapes that are not cone-like flames return null.
        /// </summary>
        public static Soup Cylinder(double bottom, double top, double height, long sides, G.Col color, Vec3 seedAt)
        {
            string kind = Kind(color);
            var s = new Soup();
            var rng = RngAt(seedAt, 7);
            if (kind == "glow")
            {
                if (top <= 0.01 && height >= 0.6 && bottom >= 0.25 && bottom <= 2.0)
                    Flame(s, bottom, height, color, rng);
                else return null;
            }
            else if (kind == "wood" && height >= 0.6 && height <= 1.4 && bottom >= 0.28 && bottom <= 0.65 &&
                     Math.Abs(top - bottom) < 0.05 && height / bottom >= 1.4)
                Barrel(s, bottom, height, color, rng);
            else if (kind == "wood" && height <= 0.25 && bottom >= 0.3 && bottom < 0.9 && Math.Abs(top - bottom) < 0.05)
                Wheel(s, bottom, height, color, rng);
            else
            {
                // Shapes wider than 0.12 get at least 6 sides. Thinner ones keep the requested
                // count.
                sides = G.GD.maxi(sides, bottom > 0.12 ? 6 : sides);
                if (height < 0.6 && bottom >= 0.9 && Math.Abs(top - bottom) < bottom * 0.15 && kind == "wood")
                    PlankDisc(s, bottom, height, color, rng);
                else if (height < 2.6 && bottom >= 1.4 && bottom >= height && Math.Abs(top - bottom) < bottom * 0.2 &&
                         kind == "stone")
                    FlagDisc(s, bottom, top, height, (int)sides, color, rng);
                else if (kind == "stone" && height >= 1.0 && bottom >= 0.4 && top > 0)
                {
                    // Stone columns are split into drums about 0.95 tall. A height of 3.0 gives 3
                    // drums of 1.0, each shortened by 0.04 and lifted 0.02 to leave joints, each
                    // with its own radius jitter and rotation.
                    long courses = G.GD.maxi(G.GD.roundi(height / 0.95), 1);
                    double ch = height / courses;
                    for (long ci = 0; ci < courses; ci++)
                    {
                        double t0 = (double)ci / courses, t1 = (double)(ci + 1) / courses;
                        double r0 = G.GD.lerpf(bottom, top, t0) * RngX.Rr(rng, 0.97, 1.02);
                        double r1 = G.GD.lerpf(bottom, top, t1) * RngX.Rr(rng, 0.97, 1.02);
                        double turn = RngX.Rf(rng) * Gpi * 2;
                        G.Col sc = Shade(color, RngX.Rr(rng, -0.1, 0.08));
                        Drum(s, r0, r1, -height * 0.5 + ch * ci + 0.02, ch - 0.04, (int)sides, turn, sc,
                             color.Darkened(0.15), rng);
                    }
                }
                else
                {
                    // Wood ends get a lighter cap colour. Other materials, including stone cones
                    // that fail the column test's top > 0, get a darker one.
                    G.Col end = kind == "wood" ? color.Lightened(0.28) : color.Darkened(0.1);
                    Drum(s, bottom, top, -height * 0.5, height, (int)sides, RngX.Rf(rng) * Gpi * 2, color, end, rng);
                }
            }
            return s;
        }

        /// <summary>
        /// Draws five tapering tubes from a common base at -h/2. Tongue 0 is the centred
        /// full-height one. The other four sit at 0.45 r on roughly evenly spaced angles and reach
        /// 50–75% of h.
        /// </summary>
        private static void Flame(Soup s, double r, double h, G.Col color, G.GodotRng rng)
        {
            const int tongues = 5;
            for (int li = 0; li < tongues; li++)
            {
                double ang = Gpi * 2 * li / tongues + RngX.Rr(rng, -0.3, 0.3);
                bool center = li == 0;
                var offset = center ? Vec3.ZERO : new Vec3(Math.Cos(ang), 0, Math.Sin(ang)) * r * 0.45;
                double lh = h * (center ? 1.0 : RngX.Rr(rng, 0.5, 0.75));
                double lr = r * (center ? 0.65 : 0.4);
                double wx = RngX.Rr(rng, -0.15, 0.15), wz = RngX.Rr(rng, -0.15, 0.15);
                // Each tongue leans by up to 15% of its height in x and z, reaching 40% of that
                // lean at its middle point.
                var drift = new Vec3((float)wx, 0, (float)wz) * lh;
                ShapeMesh tube = Shapes.Tube(
                    new List<Vec3>
                    {
                        offset - new Vec3(0, h * 0.5, 0),
                        offset + new Vec3(0, -h * 0.5 + lh * 0.45, 0) + drift * 0.4,
                        offset + new Vec3(0, -h * 0.5 + lh, 0) + drift
                    },
                    new[] { lr, lr * 0.7, 0 }, 5, 1);
                // `cool` drops green and blue, and `hot` boosts red and green, each channel capped
                // at 1.
                G.Col cool = new G.Col(color.r, (float)(color.g * 0.75), (float)(color.b * 0.5), color.a);
                G.Col hot = new G.Col((float)Math.Min(color.r * 1.05, 1.0), (float)Math.Min(color.g * 1.4, 1.0), color.b,
                                      color.a);
                for (int i = 0; i < tube.Points.Count; i += 3)
                {
                    s.P.Add(tube.Points[i]);
                    s.P.Add(tube.Points[i + 1]);
                    s.P.Add(tube.Points[i + 2]);
                    // Each triangle takes one colour, blended by the Shares value of its first
                    // vertex.
                    G.Col c = cool.Lerp(hot, tube.Shares[i]);
                    s.C.Add(c); s.C.Add(c); s.C.Add(c);
                }
            }
        }

        /// <summary>
        /// Stacks five 10-sided bands whose radii follow the bulging profile in `stops`. Every band
        /// draws its own end caps.
        /// </summary>
        private static void Barrel(Soup s, double r, double h, G.Col color, G.GodotRng rng)
        {
            G.Col iron = G.Col.Html("3a3330");
            // Each row is a height fraction and a radius factor. For r 0.4 and h 1.0, band 0 runs
            // from y -0.5 to -0.3 with its radius going from 0.344 to 0.388.
            double[,] stops = { { -0.5, 0.86 }, { -0.3, 0.97 }, { -0.1, 1.04 }, { 0.1, 1.04 }, { 0.3, 0.97 }, { 0.5, 0.86 } };
            for (int i = 0; i < 5; i++)
            {
                double y0 = stops[i, 0] * h, y1 = stops[i + 1, 0] * h;
                // Bands 1 and 3 are iron hoops, pushed out 2% so they stand proud of the staves.
                bool iring = i == 1 || i == 3;
                double r0 = r * stops[i, 1] * (iring ? 1.02 : 1.0);
                double r1 = r * stops[i + 1, 1] * (iring ? 1.02 : 1.0);
                G.Col c = iring ? iron : Shade(color, RngX.Rr(rng, -0.06, 0.06));
                Drum(s, r0, r1, y0, y1 - y0, 10, 0, c, color.Lightened(0.18), rng);
            }
        }

        /// <summary>
        /// Builds a flat wheel: 10 rim blocks, a hub drum 1.5 times the wheel thickness, and 6
        /// spokes.
        /// </summary>
        private static void Wheel(Soup s, double r, double h, G.Col color, G.GodotRng rng)
        {
            const int n = 10;
            for (int i = 0; i < n; i++)
            {
                double a0 = Gpi * 2 * i / n, a1 = Gpi * 2 * (i + 1) / n;
                double mid = (a0 + a1) * 0.5;
                // Each rim block is the chord of one tenth of the circle plus 0.02 so neighbours
                // overlap. For r 0.5, that is 0.309 + 0.02 ≈ 0.329.
                double inner = 2.0 * r * Math.Sin(Gpi / n) + 0.02;
                BevelBox(s, new Vec3(inner, h, r * 0.16), new Vec3(Math.Cos(mid), 0, Math.Sin(mid)) * r * 0.92,
                         color.Darkened(0.12), 0.02, rng, Basis.Yaw(-mid + Gpi / 2));
            }
            Drum(s, r * 0.18, r * 0.18, -h * 0.75, h * 1.5, 8, 0, color.Darkened(0.25), color.Lightened(0.1), rng);
            for (int i = 0; i < 6; i++)
            {
                double a = Gpi * 2 * i / 6;
                // Spokes 0.8 r long, centred at 0.5 r, span from 0.1 r to 0.9 r.
                BevelBox(s, new Vec3(r * 0.8, h * 0.5, r * 0.07), new Vec3(Math.Cos(a), 0, Math.Sin(a)) * r * 0.5,
                         color, 0.012, rng, Basis.Yaw(-a));
            }
        }

        /// <summary>
        /// Places a darker 10-sided base under parallel planks that are cut to the circle and laid
        /// flush with the top.
        /// </summary>
        private static void PlankDisc(Soup s, double r, double h, G.Col color, G.GodotRng rng)
        {
            Drum(s, r * 0.94, r * 0.94, -h * 0.5, h * 0.6, 10, 0, color.Darkened(0.35), color.Darkened(0.3), rng);
            // For r 1.0 and a draw of 0.4, you get 5 planks of width 0.4, centred at -0.8, -0.4,
            // 0, 0.4 and 0.8 along z.
            long n = G.GD.maxi(G.GD.roundi(2.0 * r / RngX.Rr(rng, 0.32, 0.42)), 2);
            double bw = 2.0 * r / n;
            for (long i = 0; i < n; i++)
            {
                double x = -r + bw * (i + 0.5);
                // Plank length is the circle's chord at that offset, so the outer planks at ±0.8
                // get 2×sqrt(0.36) = 1.2. Chords under 0.3 are dropped.
                double d = 2.0 * Math.Sqrt(G.GD.maxf(r * r - x * x, 0.0)) * RngX.Rr(rng, 0.96, 1.02);
                if (d < 0.3) continue;
                double bh = h * RngX.Rr(rng, 0.35, 0.45);
                double tx = RngX.Rr(rng, -0.05, 0.05);
                G.Col c = Shade(color, RngX.Rr(rng, -0.1, 0.08));
                BevelBox(s, new Vec3(d, bh, bw - 0.04), new Vec3(tx, h * 0.5 - bh * 0.5, x), c, 0.025, rng);
            }
        }

        /// <summary>
        /// Builds a paved platform: a darkened base drum, then a centre stone and a ring of wedge
        /// stones in the top `caps` layer.
        /// </summary>
        private static void FlagDisc(Soup s, double r, double rTop, double h, int sides, G.Col color, G.GodotRng rng)
        {
            // The paving layer is 0.3 thick, or 45% of the height on low discs. Paving uses the
            // smaller of the two radii, while the base still starts at the larger one.
            double caps = G.GD.minf(0.3, h * 0.45);
            r = G.GD.minf(r, rTop);
            Drum(s, G.GD.maxf(r, rTop), r * 0.98, -h * 0.5, h - caps, Math.Max(sides, 8), 0,
                 color.Darkened(0.22), color.Darkened(0.4), rng);
            double topY = h * 0.5 - caps;
            double r1 = r * 0.42;
            // Wedges around the ring are about 1.6 long, clamped to 6–18. For r 2.0, round(7.85)
            // gives 8.
            long n = G.GD.clampi(G.GD.roundi(Gpi * 2 * r / 1.6), 6, 18);
            double turn = RngX.Rf(rng) * Gpi * 2;
            G.Col centerColor = Shade(color, RngX.Rr(rng, -0.08, 0.08));
            Drum(s, r1 - 0.03, r1 - 0.05, topY, caps, (int)n, turn, centerColor, color.Lightened(0.04), rng);
            for (long i = 0; i < n; i++)
            {
                // Each wedge is narrowed at both ends by an angle that shrinks as the count and
                // the radius grow. For r 2 and n 8, that is about 0.028 rad per side.
                double a0 = turn + Gpi * 2 * i / n + Gpi * 2 * 0.012 / n * 6 / G.GD.maxf(r, 1.0);
                double a1 = turn + Gpi * 2 * (i + 1) / n - Gpi * 2 * 0.012 / n * 6 / G.GD.maxf(r, 1.0);
                G.Col c = Shade(color, RngX.Rr(rng, -0.12, 0.1));
                double topc = topY + caps + RngX.Rr(rng, -0.03, 0.02);
                var bot = new[]
                {
                    new Vec3(Math.Cos(a0) * (r1 + 0.03), topY, Math.Sin(a0) * (r1 + 0.03)),
                    new Vec3(Math.Cos(a1) * (r1 + 0.03), topY, Math.Sin(a1) * (r1 + 0.03)),
                    new Vec3(Math.Cos(a1) * (r - 0.04), topY, Math.Sin(a1) * (r - 0.04)),
                    new Vec3(Math.Cos(a0) * (r - 0.04), topY, Math.Sin(a0) * (r - 0.04)),
                };
                var tp = new Vec3[4];
                for (int k = 0; k < 4; k++) tp[k] = new Vec3(bot[k].x, (float)topc, bot[k].z);
                var inside = new Vec3(Math.Cos((a0 + a1) * 0.5) * (r1 + r) * 0.5, (topY + topc) * 0.5,
                                      Math.Sin((a0 + a1) * 0.5) * (r1 + r) * 0.5);
                // Only the top and four sides of each wedge are drawn, against a point inside the
                // wedge.
                Quad(s, tp[0], tp[1], tp[2], tp[3], inside, c);
                for (int k = 0; k < 4; k++)
                {
                    int k1 = (k + 1) % 4;
                    Quad(s, bot[k], bot[k1], tp[k1], tp[k], inside, c.Darkened(0.12));
                }
            }
        }

        /// <summary>Tapered-or-straight drum with end caps, built outward-facing</summary>
        public static void Drum(Soup s, double r0, double r1, double y0, double h, int sides, double turn,
                                G.Col color, G.Col endColor, G.GodotRng rng)
        {
            // Emits `sides` wall quads, a bottom fan and, unless the top radius is about zero, a
            // top fan. With both caps that is 4 × sides triangles, so 5 sides give 60 positions.
            // It consumes one RNG draw per side.
            double y1 = y0 + h;
            // The centre of the drum's axis is the interior point for the walls, and each cap fan
            // uses the opposite cap's centre.
            var inside = new Vec3(0, y0 + h * 0.5, 0);
            var bot = new Vec3[sides];
            var top = new Vec3[sides];
            for (int i = 0; i < sides; i++)
            {
                double a = turn + Gpi * 2 * i / sides;
                bot[i] = new Vec3(Math.Cos(a) * r0, y0, Math.Sin(a) * r0);
                top[i] = new Vec3(Math.Cos(a) * r1, y1, Math.Sin(a) * r1);
            }
            for (int i = 0; i < sides; i++)
            {
                int i1 = (i + 1) % sides;
                double shade = RngX.Rr(rng, -0.07, 0.06);
                Quad(s, bot[i], bot[i1], top[i1], top[i], inside, Shade(color, shade));
            }
            var cb = new Vec3(0, y0, 0);
            var ct = new Vec3(0, y1, 0);
            for (int i = 0; i < sides; i++)
            {
                int i1 = (i + 1) % sides;
                Tri(s, cb, bot[i], bot[i1], ct, endColor);
                // A near-zero top radius makes a cone, so the degenerate top fan is skipped.
                if (r1 > 0.001) Tri(s, ct, top[i], top[i1], cb, endColor);
            }
        }

        /// <summary>
        /// The "tent" and "awning" styles bypass colour analysis, including the glow check. Other
        /// glow colours return null. Colours that are neither planky nor shingly become a wall-less
        /// sagging cloth.
        /// </summary>
        public static Soup Roof(Vec3 size, G.Col color, Vec3 seedAt, string style = "auto")
        {
            string kind = Kind(color);
            if (style == "tent" || style == "awning")
            {
                var cs = new Soup();
                Tent(cs, size, color, RngAt(seedAt, 13), walls: style == "tent");
                return cs;
            }
            float h = H(color), sv = S(color), v = V(color);
            // Wood, stone and strongly saturated reddish hues near either end of the H range get
            // overlapping planks. The `shinglish` ranges get thick full-length shingle rows.
            bool tentish = kind == "wood" || kind == "stone"
                || (h < 0.07 && sv > 0.3) || h > 0.93 && sv > 0.3;
            bool shinglish = h >= 0.08 && h < 0.16 && sv > 0.3 && sv < 0.62 && v >= 0.55
                || h >= 0.18 && h < 0.45 && sv < 0.45 && v < 0.5;
            if (kind == "glow") return null;

            var s = new Soup();
            var rng = RngAt(seedAt, 13);
            var hs = size * 0.5;
            if (!(tentish || shinglish)) { Tent(s, size, color, rng, walls: false); return s; }

            G.Col gable = color.Darkened(0.35);
            var bl = new Vec3(-hs.x * 0.94, -hs.y, 0);
            var br = new Vec3(hs.x * 0.94, -hs.y, 0);
            var top = new Vec3(0, hs.y * 0.94, 0);
            // Each gable uses the opposite end as its interior point, so both are wound as facing
            // out along z.
            foreach (double z in new[] { -hs.z * 0.97, hs.z * 0.97 })
                Tri(s, bl + new Vec3(0, 0, z), br + new Vec3(0, 0, z), top + new Vec3(0, 0, z),
                    new Vec3(0, 0, -z), gable);
            // The underside quad uses a point above as its interior, so it is wound as facing
            // down.
            Quad(s, bl + new Vec3(0, 0, -hs.z * 0.97), br + new Vec3(0, 0, -hs.z * 0.97),
                 br + new Vec3(0, 0, hs.z * 0.97), bl + new Vec3(0, 0, hs.z * 0.97),
                 new Vec3(0, hs.y, 0), gable.Darkened(0.2));

            // Planks are shorter (0.5 per row) and thinner than shingles (0.62 per row).
            double over = tentish ? 0.5 : 0.62;
            double depth = tentish ? 0.1 : 0.24;
            foreach (double sgn in new[] { -1.0, 1.0 })
            {
                var back = new Vec3(sgn * hs.x, -hs.y, 0);
                var apex = new Vec3(0, hs.y, 0);
                var dir = apex - back;
                double len = dir.Length();
                var along = (back - apex).Normalized();
                // The slope normal is flipped when needed so it always points upward, away from
                // the roof body.
                var nrm = (new Vec3(sgn * dir.y, -sgn * dir.x, 0)).Normalized() * sgn;
                if (nrm.y < 0) nrm = -nrm;
                // lean is the slope angle, and it is the same on both sides. For a 4×2
                // cross-section, atan2(2, 2) gives π/4.
                double lean = Math.Atan2(dir.y, -sgn * dir.x);
                // Rows cover the slope length at `over` spacing, with at least 2. Half-size (2, 1)
                // gives a length of 2.83, so planks get ceil(5.66) = 6 rows.
                long n = G.GD.maxi((long)ceili(len / over), 2);
                for (long i = 0; i < n; i++)
                {
                    double t = (i + 0.5) / n;
                    // Each lower row sits 0.015 further out along the normal, so it lies on top of
                    // the row above.
                    Vec3 spot = apex + along * len * t + nrm * (depth * 0.5 + 0.015 * i);
                    // Rows are 22% longer than their spacing, so they overlap down the slope.
                    double tlen = len / n * 1.22;
                    Basis tilt = Basis.AxisAngle(new Vec3(0, 0, 1), -sgn * lean - sgn * 0.06);
                    G.Col c = Shade(color, RngX.Rr(rng, -0.08, 0.06) - 0.05 * (i % 2));
                    if (tentish)
                    {
                        long bands = G.GD.maxi(G.GD.roundi(size.z / 0.55), 1);
                        double bz = (double)size.z / bands;
                        for (long z = 0; z < bands; z++)
                        {
                            // Odd rows shift their bands by a quarter band to stagger the joints.
                            // The end bands are never shifted, so the gable edges stay flush.
                            double off = -hs.z + bz * (z + 0.5) + (i % 2 == 1 ? bz * 0.25 : -bz * 0.25) *
                                (z == 0 || z == bands - 1 ? 0 : 1);
                            var at = spot + new Vec3(0, 0, off);
                            G.Col cc = Shade(c, RngX.Rr(rng, -0.05, 0.05));
                            BevelBox(s, new Vec3(tlen, depth, bz - 0.04), at, cc, 0.02, rng, tilt);
                        }
                    }
                    else
                    {
                        float ox = (float)RngX.Rr(rng, -0.03, 0.03), oy = (float)RngX.Rr(rng, -0.08, 0.08);
                        var at = spot + new Vec3(0, ox, oy);
                        double td = depth * RngX.Rr(rng, 0.85, 1.15);
                        // Shingle rows are single boxes spanning the full depth plus up to 0.25 of
                        // random overhang.
                        double tz = size.z + RngX.Rr(rng, 0, 0.25);
                        BevelBox(s, new Vec3(tlen, td, tz), at, c, 0.07, rng, tilt);
                    }
                }
            }
            G.Col ridge = tentish ? color.Darkened(0.3) : color.Darkened(0.15);
            // The ridge cap runs the full depth plus 0.15 just above the peak.
            BevelBox(s, new Vec3(0.34, 0.26, size.z + 0.15), new Vec3(0, hs.y + 0.08, 0), ridge, 0.05, rng);
            return s;
        }

        /// <summary>
        /// Draws two sloped cloth sides of three strips each, from the eaves up to a ridge that
        /// sags toward mid-length. It then adds either a reversed underside or gable walls with a
        /// doorway and poles.
        /// </summary>
        private static void Tent(Soup s, Vec3 size, G.Col color, G.GodotRng rng, bool walls)
        {
            var hs = size * 0.5;
            // The sag is 12% of the height at z 0 and falls to zero at both ends.
            Func<double, double> sag = z => 0.12 * size.y * (1.0 - Math.Abs(z / hs.z));
            var inside = new Vec3(0, -hs.y * 0.3, 0);
            int N = 3;
            foreach (double side in new[] { -1.0, 1.0 })
                for (int i = 0; i < N; i++)
                {
                    double z0 = -hs.z + size.z * (double)i / N, z1 = -hs.z + size.z * (double)(i + 1) / N;
                    var low = new Vec3(side * hs.x, -hs.y, z0);
                    var lowNext = new Vec3(side * hs.x, -hs.y, z1);
                    var apexA = new Vec3(0, hs.y - sag(z1), z1);
                    var apexB = new Vec3(0, hs.y - sag(z0), z0);
                    // The +x side is drawn 0.06 darker than the −x side.
                    G.Col c = Shade(color, RngX.Rr(rng, -0.05, 0.04) - (side > 0 ? 0.06 : 0));
                    Quad(s, low, lowNext, apexA, apexB, inside, c);
                }
            // Awnings copy every triangle drawn so far with its second and third vertices swapped
            // and its colour darkened by 25%, so the cloth also has a face wound the other way.
            if (!walls)
            {
                int before = s.P.Count;
                for (int i = 0; i < before; i += 3)
                {
                    s.P.Add(s.P[i]); s.P.Add(s.P[i + 2]); s.P.Add(s.P[i + 1]);
                    G.Col d = s.C[i].Darkened(0.25);
                    s.C.Add(d); s.C.Add(d); s.C.Add(d);
                }
                return;
            }
            Tri(s, new Vec3(-hs.x, -hs.y, -hs.z), new Vec3(hs.x, -hs.y, -hs.z), new Vec3(0, hs.y, -hs.z),
                Vec3.ZERO, color.Darkened(0.12));
            // The front wall is two triangles that leave a gap between ±0.25 of the half-width for
            // the doorway.
            Tri(s, new Vec3(-hs.x, -hs.y, hs.z), new Vec3(-hs.x * 0.25, -hs.y, hs.z), new Vec3(0, hs.y, hs.z),
                Vec3.ZERO, color.Darkened(0.08));
            Tri(s, new Vec3(hs.x * 0.25, -hs.y, hs.z), new Vec3(hs.x, -hs.y, hs.z), new Vec3(0, hs.y, hs.z),
                Vec3.ZERO, color.Darkened(0.08));
            // The dark door panel sits 0.03 inside the front. Its interior point lies outside the
            // tent, so it is wound opposite to the walls.
            Tri(s, new Vec3(-hs.x * 0.25, -hs.y, hs.z - 0.03), new Vec3(hs.x * 0.25, -hs.y, hs.z - 0.03),
                new Vec3(0, hs.y * 0.35, hs.z - 0.03), new Vec3(0, 0, hs.z + 1), G.Col.Html("1c1714"));
            G.Col pole = G.Col.Html("4a3828");
            foreach (double side in new[] { -hs.z - 0.05, hs.z + 0.05 })
            {
                Drum(s, 0.06, 0.05, -hs.y, size.y + 0.35, 5, 0, pole, pole.Lightened(0.2), rng);
                int before = s.P.Count;
                // A 5-sided pole with a non-zero top radius is exactly 60 positions, so the last
                // 60 are the pole just drawn. They are shifted to just past that end of the tent.
                for (int i = before - 5 * 12; i < before; i++) s.P[i] = s.P[i] + new Vec3(0, 0, side);
            }
        }

        /// <summary>
        /// Builds a unit shape and scales it by `scale` and `radius`. Stone gets chiselled cuts,
        /// the `shinglish` hue range gets a rippled blob, and everything else gets a lump. Each
        /// triangle is coloured by which way it faces.
        /// </summary>
        public static Soup Ball(double radius, G.Col color, Vec3 scale, Vec3 seedAt)
        {
            string kind = Kind(color);
            if (kind == "glow") return null;
            var rng = RngAt(seedAt, 21);
            ShapeMesh shape;
            G.Col shadow = color.Darkened(0.25), crown = color.Lightened(0.1);
            float hh = H(color), hs_ = S(color), hv = V(color);
            if (kind == "stone")
            {
                // 6 to 9 cuts per stone, drawn from the salted RNG.
                long cuts = rng.RandiRange(6, 9);
                shape = Shapes.Chisel(rng, Vec3.ONE, cuts, 5, 8);
            }
            else if (hh >= 0.08 && hh < 0.16 && hs_ > 0.3 && hs_ < 0.62 && hv >= 0.55)
            {
                double phase = RngX.Rf(rng) * 9;
                shape = Shapes.Blob(5, 10, dir =>
                {
                    double m = 1.0 + 0.06 * Math.Sin(dir.x * 13 + phase) * Math.Sin(dir.z * 11 + phase * 1.3);
                    // The upper half is stretched by 1.15 and the lower half squashed to 0.35. The
                    // lower part is widened by up to 18%, with a ±6% ripple over the whole shape.
                    double ygm = dir.y * (dir.y > 0 ? 1.15 : 0.35);
                    double wn = 1.0 + 0.18 * G.GD.maxf(-dir.y, 0.0);
                    return new Vec3(dir.x * wn, ygm, dir.z * wn) * m;
                });
                shadow = color.Darkened(0.3);
                crown = color.Lightened(0.12);
            }
            else
                shape = Shapes.Lump(Vec3.ONE, 0.16, RngX.Rf(rng) * 9, 4, 8);
            var s = new Soup();
            List<Vec3> pts = shape.Points;
            for (int i = 0; i < pts.Count; i += 3)
            {
                Vec3 p0 = pts[i] * scale * radius;
                Vec3 p1 = pts[i + 1] * scale * radius;
                Vec3 p2 = pts[i + 2] * scale * radius;
                s.P.Add(p0); s.P.Add(p1); s.P.Add(p2);
                // Normals come from the already-scaled triangle, so stretched balls shade by their
                // real slope. n.y 1 gives the crown colour, -1 the shadow colour and 0 an even
                // mix, plus a ±0.04 per-triangle jitter.
                Vec3 n = -(p1 - p0).Cross(p2 - p0).Normalized();
                G.Col c = shadow.Lerp(crown, G.GD.clampf(n.y * 0.5 + 0.5, 0.0, 1.0));
                c = Shade(c, RngX.Rr(rng, -0.04, 0.04));
                s.C.Add(c); s.C.Add(c); s.C.Add(c);
            }
            return s;
        }
    }
}
