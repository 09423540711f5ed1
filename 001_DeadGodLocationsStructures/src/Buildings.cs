/*
 * Builds props and whole settlements out of boxes, cylinders, balls, roofs and smoke, all added
 * through the Kit the caller passes in. Each builder first sets a frame, either with kit.Place or
 * by assigning kit.Base, and then gives every part in that frame's local coordinates. Collision
 * comes from the boolean passed after a part's position, or from entries appended to kit.Solids by
 * hand. Settlement builders choose points with kit.Spot, kit.IsFree and kit.RoadLines, skip any
 * point that comes back as V2.INF, and call the single-object builders at each point they keep.
 * All randomness comes from the GodotRng argument, so the order of its draws shapes every later
 * choice.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures
{
    public static class Buildings
    {
        // ----- handy shortcuts -----
        static Col C(string hex) { return Col.Html(hex); }
        static Vec3 V(double x, double y, double z) { return new Vec3(x, y, z); }
        /// <summary>
        /// Shared palette, built once, either from hex strings or from four components. The
        /// builders below reuse it.
        /// </summary>
        public static readonly Col WOOD = Col.Html("7a5a3c");
        public static readonly Col DARK_WOOD = Col.Html("4f3a28");
        public static readonly Col STONE = Col.Html("8c8780");
        public static readonly Col DARK_STONE = Col.Html("5e5a58");
        public static readonly Col PLASTER = Col.Html("d9cdb4");
        public static readonly Col ROOF_RED = Col.Html("a85a44");
        public static readonly Col THATCH = Col.Html("b89c58");
        public static readonly Col FIRE = new Col(1.0, 0.55, 0.15, 0.3);
        public static readonly Col HEART = new Col(1.0, 0.3, 0.42, 0.15);
        static readonly Col LAMP_GLOW = new Col(1.0, 0.82, 0.45, 0.3);
        static readonly Col TILE = Col.Html("57524e");
        static readonly Col TILE_RED = Col.Html("8c3a32");
        static readonly Col LANTERN = Col.Html("f2b25c");
        /// <summary>
        /// PI and TAU (two pi) are written out as doubles for the angle maths. Below, TAU * i / n
        /// spaces n items evenly around a ring.
        /// </summary>
        const double PI = 3.141592653589793;
        const double TAU = 6.283185307179586;

        // ====================================================================
        // single objects
        // ====================================================================

        /// <summary>A signpost with a board, a disc or a diamond, topped by a glowing ball.</summary>
        public static void Sign(Kit kit, Col color, int shape)
        {
            // The post is 11 tall and centred at 5.5, so it spans the ground up to 11, and the
            // ball at 11.3 sits on its top.
            kit.Cylinder(0.16, 0.1, 11.0, 5, DARK_WOOD, V(0, 5.5, 0), true);
            // Same hue as the sign, with the fourth component fixed at 0.3. It is used only for
            // the ball on top.
            Col glow = new Col(color.r, color.g, color.b, 0.3f);
            // shape 0 gives a board with a smaller, darker board below it; 1 gives a disc; any
            // other value falls through to the diamond.
            switch (shape)
            {
                case 0:
                    kit.Box(V(0.08, 2.6, 1.5), color, V(0, 9.4, 0.85));
                    kit.Box(V(0.08, 1.3, 0.9), color.Darkened(0.25), V(0, 8.7, 2.0));
                    break;
                case 1:
                    // An eight-sided cylinder only 0.16 thick, turned a quarter turn about z so
                    // its flat face points sideways like a disc.
                    kit.Cylinder(1.1, 1.1, 0.16, 8, color, V(0, 9.6, 0), false, V(0, 0, PI / 2));
                    break;
                default:
                    // A square plate turned 45 degrees about x, so it stands as a diamond.
                    kit.Box(V(0.1, 1.7, 1.7), color, V(0, 9.6, 0), false, V(PI / 4, 0, 0));
                    break;
            }
            kit.Ball(0.42, glow, V(0, 11.3, 0));
        }

        /// <summary>A bridge from (from,fromY) to (to,toY) in local coords, with posts and lamps at both ends.</summary>
        public static void Span(Kit kit, V2 from, V2 to, double fromY, double toY, bool stone, bool slabs = false)
        {
            // The span is cut into n segments of about 2.5, never fewer than one. A 10-long span
            // gives n = 4 with h = 2.5, while a 1-long span still gets n = 1 with h = 1.
            double len = from.DistanceTo(to);
            V2 dir = (to - from).Normalized();
            // Heading measured from +y toward +x in the ground plane: a span along (0,1) gets yaw
            // 0, and one along (1,0) gets PI/2.
            double yaw = Math.Atan2(dir.x, dir.y);
            int n = (int)Math.Max(len / 2.5, 1);
            double h = len / n;

            // clearance above ground along the straight line
            V2[] offs = new V2[] { V2.ZERO, dir * 1.1, dir * -1.1,
                                   dir.Orthogonal() * 1.4, dir.Orthogonal() * -1.4 };
            // For each of the n + 1 samples, ground stores the highest terrain among the centre
            // and four offsets (1.1 along the span and 1.4 to either side), relative to
            // kit.Origin.y. A narrow dip under the deck therefore does not count as clearance.
            List<float> ground = new List<float>();
            // firstC and lastC bracket the samples where the straight line from fromY to toY runs
            // more than 1.0 above that ground. Both stay -1 if no sample does.
            long firstC = -1, lastC = -1;
            for (long i = 0; i <= n; i++)
            {
                V2 q = from.Lerp(to, i / (double)n);
                // Starts far below any terrain, so the first maxf always takes a real height.
                double g = -1e9;
                foreach (V2 o in offs)
                    g = GD.maxf(g, kit.HeightAt(kit.Origin.x + q.x + o.x, kit.Origin.z + q.y + o.y) - kit.Origin.y);
                ground.Add((float)g);
                double line = GD.lerpf(fromY, toY, i / (double)n);
                if (line - ground[(int)i] > 1.0)
                {
                    if (firstC < 0) firstC = i;
                    lastC = i;
                }
            }
            // lo and hi start one sample outside the clear stretch. They then walk outward while
            // the line is still more than 0.3 above ground, so the lifted part reaches back to
            // where the line nearly meets the terrain. When nothing clears, their values are not
            // used below.
            long lo = Math.Max(firstC - 1, 0);
            while (lo > 0 && GD.lerpf(fromY, toY, lo / (double)n) - ground[(int)lo] > 0.3) lo--;
            long hi = Math.Min(lastC + 1, n);
            while (hi < n && GD.lerpf(fromY, toY, hi / (double)n) - ground[(int)hi] > 0.3) hi++;
            // Sag depth for the lifted deck is 5 percent of the lifted length, capped at 1.1, and
            // zero for slabs. With hi - lo = 8 and h = 2.5 this is min(1.1, 0.05 * 20) = 1.0.
            double maxLift = slabs ? 0.0 : GD.minf(1.1, 0.05 * (hi - lo) * h);

            List<float> deck = new List<float>();
            for (long i = 0; i <= n; i++)
            {
                double t = i / (double)n;
                // Stone spans, and spans that never clear the ground, follow the straight line.
                // Stone ones add a hump of 0.8 * sin(t * PI) that peaks at mid-span.
                if (stone || firstC < 0)
                    deck.Add((float)(GD.lerpf(fromY, toY, t) + (stone ? 0.8 * Math.Sin(t * PI) : 0.0)));
                else if (i <= lo || i >= hi)
                    deck.Add((float)(ground[(int)i] + 0.08));
                else
                {
                    // Inside it, u runs 0 to 1 from lo to hi. The deck follows the chord between
                    // the two end heights and dips by maxLift * sin(PI * u), deepest at the
                    // middle, but never goes below 0.08 above the ground at that sample.
                    double u = (i - lo) / (double)(hi - lo);
                    double arch = maxLift * Math.Sin(PI * u);
                    double lim = GD.lerpf(ground[(int)lo] + 0.08, ground[(int)hi] + 0.08, u) - arch;
                    deck.Add((float)GD.maxf(lim, ground[(int)i] + 0.08));
                }
            }

            // The kit's data title is compared with two fixed strings to pick one of three colour
            // sets for blocks, piers and parapets. With no data, the third set is used.
            string title = kit.Data != null ? kit.Data.Title : "";
            bool anime = title == "Снежные горы";
            bool amber = title == "Каньоны";
            Col stoneC = anime ? C("aab4c4") : (amber ? C("a8704a") : C("3a3336"));
            Col planksC = anime ? C("") : (amber ? C("") : C("332c2f"));
            Col granS = anime ? C("7a8496") : (amber ? C("") : C("2a2426"));

            // One piece per segment. t is the segment's midpoint fraction, pitch comes from the
            // rise between its two deck heights over h, and kit.Base is reset to a yawed frame at
            // the midpoint, so each part below is laid along the span's local z.
            for (long i = 0; i < n; i++)
            {
                double t = (i + 0.5) / n;
                V2 p = from.Lerp(to, t);
                float a = deck[(int)i], b = deck[(int)(i + 1)];
                double pitch = Math.Atan2((double)b - a, h);
                kit.Base = new Xf(Basis.Yaw(yaw), V(p.x, ((double)a + b) * 0.5, p.y));
                if (stone)
                {
                    // Stone blocks are 0.2 longer than h so neighbours overlap. Their shade cycles
                    // through three steps with i % 3.
                    kit.Box(V(5.0, 0.9, h + 0.2), stoneC.Lightened(0.06 * (i % 3)), V(0, -0.4, 0), true, V(-pitch, 0, 0));
                    if (anime) kit.Box(V(4.4, 0.12, h + 0.1), C("eef2f6"), V(0, 0.08, 0), false, V(-pitch, 0, 0));
                    // Every fourth segment (i = 2, 6, 10, …) gets a pier, but only where the drop
                    // from the deck midpoint to the terrain is between 3 and 45. Its column is
                    // exactly that drop tall and hangs from 0.6 under the deck, and a wider cap
                    // sits beneath the deck.
                    if (i % 4 == 2)
                    {
                        double waterY = kit.Origin.y + kit.Base.origin.y;
                        double gy = kit.HeightAt(kit.Origin.x + p.x, kit.Origin.z + p.y);
                        if (waterY - gy > 3 && waterY - gy < 45)
                        {
                            kit.Box(V(2.6, waterY - gy, 2.0), planksC, V(0, -(waterY - gy) * 0.5 - 0.6, 0), true);
                            kit.Box(V(4.6, 1.2, 2.6), stoneC, V(0, -1.4, 0));
                        }
                    }
                    // Parapet blocks at x = ±2.3 on every third segment.
                    if (i % 3 == 0)
                    {
                        kit.Box(V(0.7, 0.9, 0.7), granS, V(-2.3, 0.4, 0));
                        kit.Box(V(0.7, 0.9, 0.7), granS, V(2.3, 0.4, 0));
                    }
                }
                else
                {
                    // Slabs are drawn shorter than h with alternating widths, so gaps show between
                    // them. Each still gets a hand-built collision entry 3.0 wide and h + 0.2 long
                    // in the pitched segment frame, and every other slab hangs an inverted cone
                    // beneath. Slab spans get no rails and no end posts.
                    if (slabs)
                    {
                        kit.Box(V(3.4 - 0.5 * (i % 2), 0.6, h * 0.84), C("8a8494").Darkened(0.08 * (i % 3)), V(0, -0.3, 0), false, V(-pitch, 0, 0));
                        kit.Solids.Add((V(3.0, 0.6, h + 0.2), kit.Base * new Xf(Basis.FromEuler(V(-pitch, 0, 0)), V(0, -0.3, 0))));
                        if (i % 2 == 0)
                            kit.Cylinder(0.5, 0.0, 1.8, 5, new Col(0.72, 0.48, 1.0, 0.6), V(0, -1.5, 0), false, V(PI, 0, 0));
                        continue;
                    }
                    // Wooden decks alternate two plank shades. Each segment then gets a post and a
                    // handrail at x = ±1.25.
                    kit.Box(V(2.6, 0.18, h + 0.15), WOOD.Darkened(0.1 * (i % 2)), V(0, -0.09, 0), true, V(-pitch, 0, 0));
                    foreach (double s in new double[] { -1.25, 1.25 })
                    {
                        kit.Cylinder(0.06, 0.06, 1.1, 4, DARK_WOOD, V(s, 0.5, 0));
                        kit.Box(V(0.05, 0.05, h + 0.15), C("b89c58"), V(s, 1.0, 0), false, V(-pitch, 0, 0));
                    }
                }
            }
            if (slabs)
                return;
            // Each end gets two posts with a ball on top, in the end's own frame at fromY or toY.
            // Stone spans set the posts wider apart (±2.9) than wooden ones (±1.7). kit.Base is
            // left at the last end.
            foreach ((V2 q, double yy) in new (V2, double)[] { (from, fromY), (to, toY) })
            {
                kit.Base = new Xf(Basis.Yaw(yaw), V(q.x, yy, q.y));
                foreach (double s in stone ? new double[] { -2.9, 2.9 } : new double[] { -1.7, 1.7 })
                {
                    kit.Cylinder(0.22, 0.18, 2.4, 5, stone ? DARK_STONE : DARK_WOOD, V(s, 1.0, 0), true);
                    kit.Ball(0.2, stone ? new Col(1.0, 0.75, 0.35, 0.3) : new Col(0.8, 0.75, 1.0, 0.3), V(s, 2.4, 0));
                }
            }
        }

        /// <summary>A cairn of stones with a bench and a flagpole beside it.</summary>
        public static void Lookout(Kit kit)
        {
            // Each kit.Place moves the frame for the parts after it: the cairn at the centre, the
            // bench at (3, 1.5) turned 0.5, then the flagpole at (-3, -1).
            kit.Place(V2.ZERO, 0);
            kit.Ball(0.8, STONE, V(0, 0.4, 0), V(1.3, 0.8, 1.2));
            kit.Ball(0.55, DARK_STONE, V(0.1, 1.05, 0), V(1.2, 0.8, 1.1));
            kit.Ball(0.35, STONE, V(0, 1.55, 0.05));
            kit.Place(new V2(3.0, 1.5), 0.5);
            kit.Box(V(2.2, 0.14, 0.5), WOOD, V(0, 0.55, 0));
            kit.Box(V(0.14, 0.55, 0.4), DARK_WOOD, V(-0.9, 0.27, 0));
            kit.Box(V(0.14, 0.55, 0.4), DARK_WOOD, V(0.9, 0.27, 0));
            // a flagpole off to one side
            kit.Place(new V2(-3, -1), 0);
            kit.Cylinder(0.12, 0.08, 8.0, 5, DARK_WOOD, V(0, 4.0, 0), true);
            kit.Box(V(2.0, 0.9, 0.05), C("d8c36a"), V(1.1, 7.3, 0));
        }

        /// <summary>A small post-and-beam house; <paramref name="broken"/> is the same frame with its roof down.</summary>
        public static void House(Kit kit, double width, double depth, Col wall, Col roofColor, bool broken = false)
        {
            // Walls stand 3 tall from the ground. Instead of the full roof, a broken house gets
            // one slab over the left half, tilted 0.5 about z.
            kit.Box(V(width, 3.0, depth), wall, V(0, 1.5, 0), true);
            if (broken)
                kit.Box(V(width * 0.5, 0.3, depth + 0.6), roofColor, V(-width * 0.25, 3.5, 0), false, V(0, 0, 0.5));
            else
                kit.Roof(V(width + 0.8, 2.2, depth + 0.8), roofColor, V(0, 4.1, 0));
            // The door sits 0.05 past the front wall face at z = depth / 2, so it shows on the
            // surface.
            kit.Box(V(1.1, 2.0, 0.2), DARK_WOOD, V(0, 1.0, depth * 0.5 + 0.05));
        }

        public static void Campfire(Kit kit)
        {
            // ring of stones
            for (int i = 0; i < 9; i++)
            {
                // Nine stones sit at radius 0.95. Their size cycles through 0.26, 0.31 and 0.36
                // with i % 3, and their shade alternates with i % 2.
                double a = TAU * i / 9;
                kit.Ball(0.26 + 0.05 * (i % 3), DARK_STONE.Lightened(0.04 * (i % 2)), V(Math.Cos(a) * 0.95, 0.12, Math.Sin(a) * 0.95), V(1.2, 0.75, 1));
            }
            kit.Cylinder(0.75, 0.75, 0.06, 8, C("2a2220"), V(0, 0.03, 0));
            for (int i = 0; i < 4; i++)
            {
                // Four sticks sit at quarter turns offset by 0.4. Each is tilted by a rotation
                // built from its own angle a, so all four lean the same way relative to the ring's
                // centre, around the fire cone.
                double a = TAU * i / 4 + 0.4;
                kit.Cylinder(0.08, 0.07, 1.1, 5, C("5a4330"), V(Math.Cos(a) * 0.22, 0.38, Math.Sin(a) * 0.22), false, V(Math.Sin(a) * 0.55, 0, -Math.Cos(a) * 0.55));
            }
            kit.Cylinder(0.55, 0, 1.3, 5, FIRE, V(0, 0.85, 0));
            kit.Smoke(V(0, 1.6, 0));
            // resting log to sit on
            kit.Cylinder(0.22, 0.2, 2.0, 7, DARK_WOOD, V(2.2, 0.22, 0.6), false, V(0, 0.5, PI / 2));
        }

        public static void Well(Kit kit)
        {
            // A stone ring 1.0 high with collision, two posts at x = ±1.1, and a small roof whose
            // centre sits at 3.3.
            kit.Cylinder(1.3, 1.3, 1.0, 8, STONE, V(0, 0.5, 0), true);
            kit.Cylinder(0.12, 0.12, 2.4, 4, DARK_WOOD, V(-1.1, 1.7, 0));
            kit.Cylinder(0.12, 0.12, 2.4, 4, DARK_WOOD, V(1.1, 1.7, 0));
            kit.Roof(V(3.0, 1.0, 2.2), ROOF_RED, V(0, 3.3, 0));
        }

        /// <summary>A hunter's perch: four posts, a platform, a roof.</summary>
        public static void Tower(Kit kit, double height)
        {
            // Posts stand at the corners of a 3.2-wide square. Each is height tall and centred at
            // half height, so it rises from the ground to the platform.
            foreach (Vec3 post in new Vec3[] { V(-1.6, 0, -1.6), V(1.6, 0, -1.6), V(-1.6, 0, 1.6), V(1.6, 0, 1.6) })
                kit.Cylinder(0.22, 0.22, height, 5, DARK_WOOD, post + V(0, height * 0.5, 0));
            kit.Box(V(4.4, 0.3, 4.4), WOOD, V(0, height, 0));
            kit.Box(V(4.4, 1.0, 0.15), WOOD, V(0, height + 0.65, 2.1));
            kit.Box(V(4.4, 1.0, 0.15), WOOD, V(0, height + 0.65, -2.1));
            // A four-sided cone turned PI/4, so its faces line up with the square platform.
            kit.Cylinder(3.4, 0, 2.2, 4, DARK_WOOD, V(0, height + 3.3, 0), false, V(0, PI / 4, 0));
            // one collision block for the whole frame
            kit.Box(V(3.6, height, 3.6), DARK_WOOD, V(0, -50, 0), true);
            // The box is drawn 50 below the frame. Its entry, the last in kit.Solids, is then
            // replaced by one of the same size centred at height / 2 in kit.Base, so the collision
            // stands around the posts instead.
            kit.Solids[kit.Solids.Count - 1] = (V(3.6, height, 3.6), kit.Base * new Xf(Basis.IDENTITY, V(0, height * 0.5, 0)));
        }

        /// <summary>A temple column, standing or toppled.</summary>
        public static void Column(Kit kit, double height, Col color, bool fallen = false)
        {
            // A fallen column lies along x at y = 0.6, its own radius, so it rests on the ground.
            // A standing one is centred at half height and capped with a 1.6-wide square.
            if (fallen)
                kit.Cylinder(0.6, 0.6, height, 7, color, V(0, 0.6, 0), true, V(0, 0, PI / 2));
            else
            {
                kit.Cylinder(0.6, 0.6, height, 7, color, V(0, height * 0.5, 0), true);
                kit.Box(V(1.6, 0.4, 1.6), color, V(0, height + 0.2, 0));
            }
        }

        // ----- anime buildings -----

        // a two-storey house: a high stone foundation, plaster walls braced by posts,
        // a big eaved roof, a balcony with a rail, an outside stair, lanterns by the door
        static void AnimeHouse(Kit kit, GodotRng rng)
        {
            // Width 9–12 and depth 7–8.5 are drawn first, and ch and sh are the two storey
            // heights. Every height is built up from the 0.8 stone foundation: the ground-floor
            // walls span 0.8 to 0.8 + ch.
            double width = RngX.Rr(rng, 9.0, 12.0), depth = RngX.Rr(rng, 7.0, 8.5);
            double ch = 4.2, sh = 3.6;
            Col wall = PLASTER.Lightened(0.06).Darkened(RngX.Rr(rng, 0.0, 0.06));
            // Grey tiles 60 percent of the time, otherwise red.
            Col roofC = RngX.Rf(rng) < 0.6 ? TILE : TILE_RED;
            // hw is depth / 2, the z of the front and back wall faces.
            double hw = depth * 0.5;
            kit.Box(V(width + 0.8, 0.8, depth + 0.8), DARK_STONE, V(0, 0.4, 0), true);
            kit.Box(V(width, ch, depth), wall, V(0, 0.8 + ch * 0.5, 0), true);
            // Posts at four fractions of the width on both the front and the back walls.
            foreach (double s in new double[] { -0.5, -0.17, 0.17, 0.5 })
            {
                kit.Box(V(0.32, ch, 0.32), DARK_WOOD, V(width * s, 0.8 + ch * 0.5, hw + 0.02));
                kit.Box(V(0.32, ch, 0.32), DARK_WOOD, V(width * s, 0.8 + ch * 0.5, -hw - 0.02));
            }
            kit.Box(V(width + 0.2, 0.3, depth + 0.2), DARK_WOOD, V(0, 0.8 + ch, 0));          // eaves beam
            kit.Roof(V(width + 2.6, 1.3, depth + 2.6), roofC, V(0, 0.8 + ch + 0.7, 0));
            // second storey
            double w2 = width * 0.78, d2 = depth * 0.78, base2 = 0.8 + ch + 0.6;
            // The upper storey is 78 percent of the lower in both directions and starts 0.6 above
            // the lower wall top, leaving room for the lower roof. For width 10 it is 7.8 wide.
            kit.Box(V(w2, sh, d2), wall, V(0, base2 + sh * 0.5, 0), true);
            foreach (double s in new double[] { -0.5, 0.0, 0.5 })
                kit.Box(V(0.3, sh, 0.3), DARK_WOOD, V(w2 * s, base2 + sh * 0.5, d2 * 0.5 + 0.02));
            // The balcony deck sits just above base2 and projects 2.4 from the upper front wall,
            // with its rail at the outer edge.
            double deckY = base2 + 0.1;
            kit.Box(V(w2, 0.3, 2.4), WOOD, V(0, deckY, d2 * 0.5 + 1.2), true);                 // balcony
            kit.Box(V(w2, 0.9, 0.15), DARK_WOOD, V(0, deckY + 0.6, d2 * 0.5 + 2.35), true);    // rail
            // outside stair from the ground
            int steps = 12;
            // The stair climbs from the foundation top at 0.8 to deckY in 12 equal rises. f runs
            // 1/12 … 12/12, so the top tread is level with the balcony. Each tread steps 0.55 back
            // along z from hw + 1.0, so with depth 8 the stair runs from z = 5 to z = -1.05,
            // beside the right wall at x = width / 2 + 0.9.
            for (int i = 0; i < steps; i++)
            {
                double f = (i + 1.0) / steps;
                kit.Box(V(1.4, 0.25, 0.6), WOOD, V(width * 0.5 + 0.9, 0.8 + (deckY - 0.8) * f, hw + 1.0 - i * 0.55), true);
            }
            // The upper roof's centre is 1.3 above the wall top and it is 2.6 high, so its peak is
            // at base2 + sh + 2.6. The ridge bar sits just on it at + 2.65.
            kit.Roof(V(w2 + 2.4, 2.6, d2 + 2.4), roofC, V(0, base2 + sh + 1.3, 0));
            kit.Box(V(w2 + 2.6, 0.35, 0.35), roofC.Darkened(0.2), V(0, base2 + sh + 2.65, 0), false); // ridge
            // entrance: door and flanking lanterns
            kit.Box(V(1.6, 2.6, 0.18), WOOD, V(0, 2.1, hw + 0.1));
            // Lanterns hang beside the door at x = ±1.4 from short rods, stretched 1.3 times
            // vertically.
            foreach (double s in new double[] { -1.0, 1.0 })
            {
                kit.Box(V(0.06, 0.5, 0.06), DARK_WOOD, V(s * 1.4, 3.9, hw + 0.5), false);
                kit.Ball(0.38, LANTERN, V(s * 1.4, 3.4, hw + 0.5), V(1.0, 1.3, 1.0));
            }
            // Two pale panels on the front wall at ±0.32 of the width.
            foreach (double s in new double[] { -0.32, 0.32 })
                kit.Box(V(1.8, 1.4, 0.1), Col.Html("efe6d2"), V(width * s, 3.2, hw + 0.08));
        }

        /// <summary>A torii gate.</summary>
        public static void Torii(Kit kit)
        {
            // Two pillars at x = ±3.2 with black bases, then three crossbeams from the top down.
            Col red = Col.Html("c0392b"), black = Col.Html("2a2422");
            foreach (double s in new double[] { -1.0, 1.0 })
            {
                kit.Cylinder(0.45, 0.4, 6.5, 8, red, V(s * 3.2, 3.25, 0), true);
                kit.Cylinder(0.6, 0.6, 0.6, 8, black, V(s * 3.2, 0.3, 0));
            }
            kit.Box(V(9.4, 0.6, 0.7), black, V(0, 6.8, 0));
            kit.Box(V(8.2, 0.45, 0.55), red, V(0, 6.2, 0));
            kit.Box(V(7.2, 0.4, 0.45), red, V(0, 5.2, 0));
        }

        /// <summary>A tall stone lantern beside the way.</summary>
        public static void StoneLantern(Kit kit)
        {
            kit.Box(V(0.9, 0.3, 0.9), STONE, V(0, 0.15, 0), true); // base
            kit.Cylinder(0.22, 0.22, 1.1, 6, STONE, V(0, 0.85, 0));
            kit.Box(V(0.8, 0.6, 0.8), STONE.Lightened(0.05), V(0, 1.7, 0)); // cage
            kit.Box(V(0.5, 0.35, 0.82), LANTERN, V(0, 1.7, 0));              // light inside
            // A four-sided cap turned 0.785 (about PI/4), so its corners line up with the square
            // cage.
            kit.Cylinder(0.75, 0.05, 0.6, 4, STONE.Darkened(0.1), V(0, 2.3, 0), false, V(0, 0.785, 0));
        }

        // a cottage: plastered walls on a stone footing, a pitched roof,
        // a chimney that sometimes smokes, a fenced garden behind
        static void Cottage(Kit kit, GodotRng rng)
        {
            // Width 5.6–7.6 and depth 4.6–5.8. hd, half the depth, is the z of the front and back
            // wall faces.
            double w = RngX.Rr(rng, 5.6, 7.6), d = RngX.Rr(rng, 4.6, 5.8);
            Col wall = PLASTER.Darkened(RngX.Rr(rng, 0.0, 0.1));
            // One of four roof colours, picked with RandiRange(0, 3), which includes both ends.
            Col roofC = new Col[] { ROOF_RED, C(""), THATCH, C("") }[rng.RandiRange(0, 3)];
            double hd = d * 0.5;
            // The footing is 0.6 tall, and the walls run from 0.6 to 3.4, reaching just past the
            // eaves beam at 3.3.
            kit.Box(V(w + 0.4, 0.6, d + 0.4), DARK_STONE, V(0, 0.3, 0), true);
            kit.Box(V(w, 2.8, d), wall, V(0, 2.0, 0), true);
            foreach (Vec3 c in new Vec3[] { V(-w * 0.5, 2.0, -hd), V(w * 0.5, 2.0, -hd), V(-w * 0.5, 2.0, hd), V(w * 0.5, 2.0, hd) })
                kit.Box(V(0.28, 2.8, 0.28), DARK_WOOD, c);
            kit.Box(V(w + 0.15, 0.25, d + 0.15), DARK_WOOD, V(0, 3.3, 0));                       // eaves
            // A belt beam at 1.75 splits the wall height. The loop after it adds eight braces (two
            // ends × two sides × two heights), each rolled ±0.62 with the sign flipped by side, so
            // the pairs mirror.
            kit.Box(V(w + 0.1, 0.18, d + 0.1), DARK_WOOD, V(0, 1.75, 0));
            // diagonal braces on the end walls
            foreach (double o in new double[] { -1.0, 1.0 })
                foreach (double s in new double[] { -1.0, 1.0 })
                    foreach ((double wy, double roll) in new (double, double)[] { (1.05, 0.62), (2.55, -0.62) })
                        kit.Box(V(0.12, 1.45, 0.16), DARK_WOOD, V(o * (w * 0.5 + 0.03), wy, s * (hd - 0.75)), false, V(roll * s, 0, 0));
            // The roof's centre sits 1.45 above the eaves, and the ridge bar 1.35 above that.
            kit.Roof(V(w + 1.3, 2.7, d + 1.1), roofC, V(0, 3.3 + 1.45, 0));
            kit.Box(V(0.22, 0.22, d + 1.3), DARK_WOOD, V(0, 3.3 + 1.45 + 1.35, 0), false);     // ridge
            // door with a shallow step
            double doorX = RngX.Rr(rng, -w * 0.2, w * 0.2);
            kit.Box(V(1.1, 2.0, 0.16), WOOD, V(doorX, 1.6, hd + 0.06));
            kit.Box(V(1.4, 0.16, 0.2), DARK_WOOD, V(doorX, 2.7, hd + 0.08), false);
            kit.Box(V(1.8, 0.3, 1.0), STONE, V(doorX, 0.45, hd + 0.6));
            // windows beside the door and on the ends
            foreach ((Vec3 wp, double yaw) in new (Vec3, double)[] { (V(doorX - 1.9, 2.1, hd + 0.05), 0), (V(doorX + 1.9, 2.1, hd + 0.05), 0), (V(w * 0.5 + 0.05, 2.1, 0), PI / 2), (V(-w * 0.5 - 0.05, 2.1, 0.3), PI / 2) })
                if (Math.Abs(wp.x) <= w * 0.5 + 0.2)
                {
                    // There are four candidate windows: two on the front at doorX ± 1.9, and one
                    // on each end wall turned PI/2. A front window is dropped when it falls more
                    // than 0.2 past the wall end. With w = 5.6 and doorX = 1.12, the right window
                    // lands at 3.02, past the limit of 3.0, and is skipped. End windows always
                    // pass.
                    kit.Box(V(0.9, 0.9, 0.12), Col.Html("43372d"), wp, false, V(0, yaw, 0));
                    kit.Box(V(1.05, 0.12, 0.16), DARK_WOOD, wp + V(0, -0.5, 0), false, V(0, yaw, 0));
                    // Shutters and glazing bars rotate their local offsets by the window's yaw, so
                    // they follow the wall they sit on.
                    kit.Box(V(0.3, 0.95, 0.08), Col.Html("d9cdb4"), wp + V(0.62, 0, 0).Rotated(Vec3.UP, yaw), false, V(0, yaw, 0));
                    kit.Box(V(0.3, 0.95, 0.08), Col.Html("d9cdb4"), wp - V(0.62, 0, 0).Rotated(Vec3.UP, yaw), false, V(0, yaw, 0));
                    kit.Box(V(0.07, 0.86, 0.05), DARK_WOOD, wp + V(0, 0, 0.07).Rotated(Vec3.UP, yaw), false, V(0, yaw, 0));
                    kit.Box(V(0.86, 0.07, 0.05), DARK_WOOD, wp + V(0, 0, 0.07).Rotated(Vec3.UP, yaw), false, V(0, yaw, 0));
                }
            // stone stack with a cap and a thread of smoke
            kit.Box(V(0.75, 2.2, 0.75), STONE, V(w * 0.28, 3.3 + 2.1, -d * 0.18));
            // The chimney stack spans 4.3 to 6.5 and the cap sits at 6.55. Smoke rises at 6.9 in
            // 70 percent of cottages.
            kit.Box(V(0.95, 0.2, 0.95), DARK_STONE, V(w * 0.28, 5.5 + 1.05, -d * 0.18));
            if (RngX.Rf(rng) < 0.7)
                kit.Smoke(V(w * 0.28, 6.9, -d * 0.18));
            // a barrel by the door, then a log pile or a bench
            kit.Cylinder(0.45, 0.45, 0.95, 8, WOOD, V(-w * 0.5 + 0.6, 0.95, hd + 0.6)); // barrel
            // In 60 percent of cottages, five logs are piled against the right wall: three on the
            // bottom row and two above, because i / 3 is integer division. The row's position
            // along z comes from i % 3. Otherwise a bench goes by the door.
            if (RngX.Rf(rng) < 0.6)
            {
                for (int i = 0; i < 5; i++)
                    kit.Cylinder(0.22, 0.22, 1.4, 5, C("8a6844"), V(w * 0.5 + 0.5, 0.5 + 0.38 * (i / 3), -1.0 + 0.5 * (i % 3)), false, V(PI / 2, 0, 0));
            }
            else
                kit.Box(V(1.8, 0.14, 0.45), WOOD, V(w * 0.5 - 1.2, 0.95, hd + 0.5));            // bench
            // clothesline between two posts
            if (RngX.Rf(rng) < 0.4)
            {
                // In 40 percent of cottages, a clothesline runs on two posts left of the house,
                // with three cloths hung along it.
                double cy = 1.1;
                kit.Cylinder(0.07, 0.07, 2.2, 4, DARK_WOOD, V(-w * 0.5 - 1.2, cy, -1.5));
                kit.Cylinder(0.07, 0.07, 2.2, 4, DARK_WOOD, V(-w * 0.5 - 1.2, cy, 2.0));
                kit.Box(V(0.03, 0.03, 3.5), DARK_WOOD, V(-w * 0.5 - 1.2, 2.1, 0.25));
                Col[] cloth = new Col[] { Col.Html("eef2f6"), Col.Html("6c8fa8"), Col.Html("d98aa0") };
                for (int i = 0; i < 3; i++)
                    kit.Box(V(0.04, 0.7, 0.6), cloth[i], V(-w * 0.5 - 1.2, 1.7, -0.8 + i * 1.0));
            }
            // a fenced vegetable patch behind
            double yardY = hd + 4.2;
            // Fence posts: the back row runs from x = -3.2 to 3.2 at z = -yardY. The two side rows
            // step back by 0.95 from -d/2 - 0.4, so at i + 2 = 4 they reach -d/2 - 4.2 = -yardY
            // and meet the back corners.
            for (int i = -2; i < 3; i++)
            {
                kit.Box(V(0.14, 1.0, 0.14), WOOD, V(i * 1.6, 0.6, -yardY));
                kit.Box(V(0.14, 1.0, 0.14), WOOD, V(-3.2, 0.6, -d * 0.5 - 0.4 - (i + 2) * 0.95));
                kit.Box(V(0.14, 1.0, 0.14), WOOD, V(3.2, 0.6, -d * 0.5 - 0.4 - (i + 2) * 0.95));
            }
            kit.Box(V(6.5, 0.1, 0.08), WOOD, V(0, 0.9, -yardY));
            kit.Box(V(6.5, 0.1, 0.08), WOOD, V(0, 0.55, -yardY));
            kit.Box(V(0.08, 0.1, 4.0), WOOD, V(-3.2, 0.9, -d * 0.5 - 2.2));
            kit.Box(V(0.08, 0.1, 4.0), WOOD, V(3.2, 0.9, -d * 0.5 - 2.2));
            // Three beds at x = -1.5, 0 and 1.5, each with three plants 0.9 apart.
            foreach (double r in new double[] { -1.5, 0, 1.5 })
            {
                kit.Box(V(1.0, 0.25, 2.6), C("8c3a32"), V(r, 0.28, -d * 0.5 - 2.2), false);
                for (int i = 0; i < 3; i++)
                    kit.Ball(0.22, C("6f9440"), V(r, 0.5, -d * 0.5 - 1.3 - i * 0.9));
            }
        }

        // a windmill: a plastered tower on a stone skirt, a conical roof,
        // one door, a shaft with four sails
        public static void Windmill(Kit kit)
        {
            // The tower tapers from 3.2 to 2.3 over 9, and the cone roof covers 9 to 12.
            kit.Cylinder(3.2, 2.3, 9.0, 8, PLASTER, V(0, 4.5, 0), true);
            kit.Cylinder(3.5, 3.3, 0.8, 8, DARK_STONE, V(0, 0.4, 0));                         // skirt
            kit.Cylinder(2.8, 0.0, 3.0, 8, ROOF_RED, V(0, 10.5, 0));
            kit.Box(V(1.1, 2.0, 0.2), WOOD, V(0, 1.4, 3.15));                                   // door
            // the shaft and the sails
            kit.Cylinder(0.25, 0.25, 1.6, 6, DARK_WOOD, V(0, 8.6, 2.6), false, V(PI / 2, 0, 0));
            // Four arms at quarter turns, offset by 0.4 rad. d is an arm's unit direction in the
            // x-y plane. The bar is centred 3.5 out along d, and the sail 4.2 out, shifted 0.7
            // along the perpendicular (-sin a, cos a). Both sit in front of the shaft near z =
            // 3.3.
            for (int i = 0; i < 4; i++)
            {
                double a = PI / 2 * i + 0.4;
                Vec3 d = V(Math.Cos(a), Math.Sin(a), 0);
                kit.Box(V(7.0, 0.18, 0.12), DARK_WOOD, V(0, 8.6, 3.3) + d * 3.5, false, V(0, 0, a));
                kit.Box(V(5.0, 1.3, 0.06), Col.Html("efe6d2"), V(0, 8.6, 3.36) + d * 4.2 + V(-Math.Sin(a), Math.Cos(a), 0) * 0.7, false, V(0, 0, a));
            }
        }

        // ====================================================================
        // whole settlements
        // ====================================================================

        public static void Village(Kit kit, GodotRng rng)
        {
            // kitOrigin is the kit origin in the ground plane (x, z). Road points are shifted by
            // it, so plots are worked out relative to the settlement centre. slots starts with the
            // centre and LANDMARK_OFFSET, points every later piece keeps clear of.
            V2 kitOrigin = new V2(kit.Origin.x, kit.Origin.z);
            var slots = new List<V2> { V2.ZERO, Kit.LANDMARK_OFFSET };
            // Counts houses across all road lines; no more than 14 are placed in total.
            int buildings = 0;
            foreach (var line in kit.RoadLines)
            {
                // along is the distance walked on this line, and next is the distance at which the
                // next house is tried: first at 16, then 15–19 further after each try.
                double along = 0.0, next = 16.0;
                double side = RngX.Rf(rng) < 0.5 ? 1.0 : -1.0;
                for (int i = 0; i < line.Length - 1; i++)
                {
                    V2 a = line[i] - kitOrigin, b = line[i + 1] - kitOrigin;
                    // Segments with both ends beyond 84 are skipped without adding their length to
                    // along.
                    if (a.Length() > 84.0 && b.Length() > 84.0)
                        continue;
                    along += a.DistanceTo(b);
                    if (along < next || buildings >= 14)
                        continue;
                    // next and side change before the plot checks, so a rejected plot still uses
                    // up its turn and flips the side.
                    next = along + RngX.Rr(rng, 15.0, 19.0);
                    side = -side;
                    V2 dir = (b - a).Normalized();
                    // perp is the segment's left normal times side. The plot sits 12.5–14.5 along
                    // it from the segment start a.
                    V2 perp = new V2(-dir.y, dir.x) * side;
                    V2 plot = a + perp * RngX.Rr(rng, 12.5, 14.5);
                    // A plot is kept only if it lies 22–82 from the centre, more than 10 from any
                    // road (checked in world coordinates), and at least 17 from every reserved
                    // point.
                    if (plot.Length() < 22.0 || plot.Length() > 82.0)
                        continue;
                    if (kit.RoadDistanceAt(kitOrigin.x + plot.x, kitOrigin.y + plot.y) <= 10.0)
                        continue;
                    bool clear = true;
                    foreach (V2 o in slots)
                        if (o.DistanceTo(plot) < 17.0)
                            clear = false;
                    if (!clear)
                        continue;
                    slots.Add(plot);
                    buildings++;
                    // The house faces -perp, back toward the road, with a ±0.12 jitter. AnimeHouse
                    // then draws from the same rng.
                    kit.Place(plot, Math.Atan2((-perp).x, (-perp).y) + RngX.Rr(rng, -0.12, 0.12));
                    AnimeHouse(kit, rng);
                    // The lantern stands 6.5 from the plot toward the road and 3 further along it.
                    // It is not added to slots.
                    kit.Place(plot - perp * 6.5 + dir * 3.0, 0.0);
                    StoneLantern(kit);
                }
            }
            // the windmill stands alone, if a spot is left clear of everything
            foreach (double a3 in new double[] { 300.0, 250.0, 60.0, 120.0 })
            {
                // Bearings are tried in the order 300, 250, 60, 120 at radius 46. kit.Spot returns
                // V2.INF when it finds nothing. The first spot at least 13 from every reserved
                // point gets the windmill, and the loop stops.
                V2 spot = kit.Spot(a3, 46.0);
                bool free = spot != V2.INF;
                foreach (V2 o in slots)
                    if (free && o.DistanceTo(spot) < 13.0)
                        free = false;
                if (!free)
                    continue;
                slots.Add(spot);
                // Turned by -GX.Angle(spot) - PI/2, the same formula the stilt huts use to face
                // the middle.
                kit.Place(spot, -GX.Angle(spot) - PI / 2);
                Windmill(kit);
                break;
            }
            // a torii where a road crosses into the village
            int toriis = 0;
            // At most three gates across all road lines.
            foreach (var line in kit.RoadLines)
            {
                if (toriis >= 3)
                    break;
                for (int i = 0; i < line.Length - 1; i++)
                {
                    V2 a = line[i] - kitOrigin, b = line[i + 1] - kitOrigin;
                    // Only a segment whose ends lie on opposite sides of radius 74 counts. The
                    // first such segment decides for its line: if a reserved point lies within 9
                    // of its start, the line gets no gate.
                    if (!((a.Length() < 74.0) != (b.Length() < 74.0)))
                        continue;
                    V2 dir = (b - a).Normalized();
                    bool free = true;
                    foreach (V2 o in slots)
                        if (o.DistanceTo(a) < 9.0)
                            free = false;
                    if (!free)
                        break;
                    // The gate stands at the segment start, turned along the road with the same
                    // Atan2(x, y) heading used in Span.
                    kit.Place(a, Math.Atan2(dir.x, dir.y));
                    Torii(kit);
                    slots.Add(a);
                    toriis++;
                    break;
                }
            }
            // a well at the square
            V2 spot2 = kit.Spot(50.0, 9.0);
            // The well is placed only if kit.Spot finds a point at bearing 50, distance 9.
            if (spot2 != V2.INF)
            {
                kit.Place(spot2, 0.0);
                Well(kit);
            }
            // a couple of haystacks at the edges
            for (int i = 0; i < 5; i++)
            {
                // Five tries at a random bearing 0–360 and distance 16–50. Each needs 8 clear of
                // reserved points, and haystacks are not added to slots themselves.
                double ang = RngX.Rf(rng) * 360.0, dd = RngX.Rr(rng, 16.0, 50.0);
                V2 spot3 = kit.Spot(ang, dd);
                bool free = spot3 != V2.INF;
                foreach (V2 o in slots)
                    if (free && o.DistanceTo(spot3) < 8.0)
                        free = false;
                if (!free)
                    continue;
                kit.Place(spot3, 0.0);
                kit.Ball(1.4, THATCH, V(0, 0.9, 0), V(1, 0.8, 1));
            }
            // drying racks with a workbench under each
            foreach (double a4 in new double[] { 150.0, 330.0 })
            {
                // Racks at bearings 150 and 330, distance 12. They are not checked against slots.
                V2 yard = kit.Spot(a4, 12.0);
                if (yard == V2.INF)
                    continue;
                kit.Place(yard, -GX.Angle(yard) - PI / 2);
                // Each post is c.y * 2 tall, centred at c.y, so it stands on the ground: 2.2 at
                // the back and 2.6 at the front. The slats above tilt 0.14 about x.
                foreach (Vec3 c in new Vec3[] { V(-1.6, 1.1, -1.1), V(1.6, 1.1, -1.1), V(-1.6, 1.3, 1.1), V(1.6, 1.3, 1.1) })
                    kit.Cylinder(0.08, 0.08, c.y * 2, 4, DARK_WOOD, c);
                for (int i = 0; i < 4; i++)
                    kit.Box(V(0.9, 0.08, 2.9), i % 2 == 0 ? C("b5563f") : C("43372d"), V(-1.35 + i * 0.9, 2.45, 0), false, V(0.14, 0, 0));
                // and a low workbench under them
                kit.Box(V(3.0, 0.9, 1.0), WOOD, V(0, 0.45, 0.6), true);
                kit.Box(V(0.7, 0.6, 0.7), C("8a6844"), V(-1.9, 0.3, -0.6));
                kit.Ball(0.22, C("c8553d"), V(-0.6, 1.05, 0.6));
                kit.Ball(0.22, C("d9b040"), V(0.2, 1.05, 0.7));
                kit.Ball(0.22, C("6f9440"), V(0.9, 1.05, 0.5));
            }
            // a signpost with two boards
            V2 line2 = kit.Spot(240.0, 8.0);
            // A pole with two boards turned 0.4 and -0.9, so they point different ways.
            if (line2 != V2.INF)
            {
                kit.Place(line2, 0.0);
                kit.Cylinder(0.1, 0.1, 2.8, 5, DARK_WOOD, V(0, 1.4, 0));
                kit.Box(V(1.3, 0.3, 0.06), WOOD, V(0.5, 2.4, 0), false, V(0, 0.4, 0));
                kit.Box(V(1.3, 0.3, 0.06), WOOD, V(-0.5, 2.0, 0), false, V(0, -0.9, 0));
            }
            // a cart with the shafts on the ground
            V2 cart = kit.Spot(200.0, 16.0);
            if (cart != V2.INF)
            {
                // The cart gets a random yaw from rng; its four wheels are cylinders turned a
                // quarter turn about z.
                kit.Place(cart, RngX.Rf(rng) * TAU);
                kit.Box(V(1.6, 0.5, 2.6), WOOD, V(0, 0.95, 0), true);
                kit.Box(V(0.1, 0.1, 1.8), DARK_WOOD, V(0.5, 0.8, 2.1));
                kit.Box(V(0.1, 0.1, 1.8), DARK_WOOD, V(-0.5, 0.8, 2.1));
                foreach (Vec3 c in new Vec3[] { V(-0.95, 0.55, 0.7), V(0.95, 0.55, 0.7), V(-0.95, 0.55, -0.7), V(0.95, 0.55, -0.7) })
                    kit.Cylinder(0.55, 0.55, 0.14, 8, DARK_WOOD, c, false, V(0, 0, PI / 2));
                kit.Ball(0.6, THATCH, V(0, 1.45, 0), V(1.1, 0.7, 1.6));
            }
            // a lantern at each corner of the square
            foreach (double a2 in new double[] { 20.0, 110.0, 200.0, 290.0 })
            {
                // Four lantern posts at radius 7, at bearings a quarter turn apart.
                V2 spot4 = kit.Spot(a2, 7.0);
                if (spot4 == V2.INF)
                    continue;
                kit.Place(spot4, 0.0);
                kit.Cylinder(0.1, 0.1, 3.2, 5, DARK_WOOD, V(0, 1.6, 0));
                kit.Box(V(0.4, 0.5, 0.4), new Col(1.0, 0.85, 0.5, 0.35), V(0, 3.3, 0));
            }
        }

        // a camp ringed with stakes: shanties, a tower and a fire
        public static void HunterCamp(Kit kit, GodotRng rng)
        {
            // 72 stakes, one every 5 degrees, on a circle of radius 44, skipped wherever
            // kit.IsFree reports the point taken. A height is drawn from rng only for stakes
            // actually placed.
            for (int i = 0; i < 72; i++)
            {
                V2 p = V2.FromAngle(TAU * i / 72.0) * 44.0;
                if (kit.IsFree(p))
                {
                    kit.Place(p, 0);
                    kit.Cylinder(0.35, 0.1, RngX.Rr(rng, 3.6, 4.6), 5, DARK_WOOD, V(0, 2.0, 0), true);
                }
            }
            // a few shanties around it
            foreach (double a in new double[] { 40.0, 130.0, 220.0, 310.0 })
            {
                // Shanties at four fixed bearings, 22–30 out. The radius is drawn even when Spot
                // then fails.
                V2 p = kit.Spot(a, RngX.Rr(rng, 22.0, 30.0));
                if (p == V2.INF)
                    continue;
                kit.Place(p, -GX.Angle(p) - PI / 2);
                House(kit, 6.5, 5.0, WOOD, DARK_WOOD);
            }
            // a tower to shoot from
            V2 towerSpot = kit.Spot(175.0, 36.0);
            // A 10-tall tower, if a spot exists at bearing 175, distance 36.
            if (towerSpot != V2.INF)
            {
                kit.Place(towerSpot, 0);
                Tower(kit, 10.0);
            }
            // the fire in the middle
            V2 fire = kit.Spot(90.0, 9.0);
            if (fire != V2.INF)
            {
                kit.Place(fire, 0);
                Campfire(kit);
            }
        }

        public static void Forge(Kit kit, GodotRng rng)
        {
            // One sooty colour shared by the works, the bloomery pads and the spires.
            Col blackened = C("2b2527");
            // the works, a little back from the track on higher ground
            V2 spot = kit.Spot(40.0, 26.0);
            // The works appear only if kit.Spot finds a point at bearing 40, distance 26.
            if (spot != V2.INF)
            {
                kit.Place(spot, -GX.Angle(spot) - PI / 2);
                kit.Box(V(16.0, 9.0, 11.0), blackened, V(0, 4.5, 0), true);                 // building
                kit.Box(V(10.0, 5.0, 8.0), C("3a3033"), V(0, 11.5, 0));                     // upper floor
                // The chimney spans 9 to 19, so the glowing ring at 19.2 and the smoke at 19.8 sit
                // on its top.
                kit.Cylinder(1.8, 1.4, 10.0, 6, blackened, V(5.0, 14.0, -2.0));             // chimney
                kit.Cylinder(1.3, 1.3, 0.6, 6, FIRE, V(5.0, 19.2, -2.0));                   // the glowing top
                kit.Smoke(V(5.0, 19.8, -2.0));
                // The hot doorway sits at z = 5.6, just past the building's half-depth of 5.5, on
                // the front face.
                kit.Box(V(3.0, 4.0, 0.3), FIRE, V(0, 2.0, 5.6));                            // the hot doorway
            }
            // some bloomeries around the hill's edge
            foreach (double a in new double[] { 150.0, 215.0, 290.0 })
            {
                // Three bloomeries at fixed bearings, 20–34 out.
                V2 spot2 = kit.Spot(a, RngX.Rr(rng, 20.0, 34.0));
                if (spot2 == V2.INF)
                    continue;
                kit.Place(spot2, 0);
                kit.Cylinder(4.0, 4.4, 0.6, 9, blackened, V(0, 0.3, 0));                    // a stone pad...
                kit.Cylinder(3.3, 3.3, 0.7, 9, new Col(1.0, 0.55, 0.15, 0.3), V(0, 0.32, 0)); // ...the hot heap
            }
            // a scatter of dark spires
            for (int i = 0; i < 9; i++)
            {
                // Nine tries at a random bearing and distance 38–50. Each spire gets a random yaw,
                // a height of 5–9, and the same small fixed tilt.
                double ang = RngX.Rf(rng) * 360.0, d = RngX.Rr(rng, 38.0, 50.0);
                V2 spot3 = kit.Spot(ang, d);
                if (spot3 == V2.INF)
                    continue;
                kit.Place(spot3, RngX.Rf(rng) * TAU);
                kit.Cylinder(1.4, 0.0, RngX.Rr(rng, 5.0, 9.0), 5, blackened, V(0, 3.0, 0), true, V(0.10, 0, 0.12));
            }
        }

        public static void TempleRuins(Kit kit, GodotRng rng)
        {
            Col stone = C("c9a676");
            // The temple appears only if a spot exists at bearing 210, distance 28.
            V2 spot = kit.Spot(210.0, 28.0);
            if (spot != V2.INF)
            {
                kit.Place(spot, -GX.Angle(spot) - PI / 2);
                kit.Box(V(24.0, 1.0, 14.0), stone, V(0, 0.5, 0), true);                      // the temple floor
                kit.Box(V(20.0, 0.6, 10.0), C("b8946a"), V(0, 1.3, 0));                      // the upper step
                // two colonnades along its long sides
                Xf at = kit.Base;
                // at keeps the temple floor frame, and each column's frame is at composed with an
                // offset. The 12 positions (x = -8 … 8 in steps of 3.2, z = ±4) stand on the upper
                // step's top at 1.6 and turn with the temple.
                for (int i = 0; i < 6; i++)                                                   // standing columns
                    foreach (double side in new double[] { -4.0, 4.0 })
                    {
                        kit.Base = at * new Xf(Basis.IDENTITY, V(-8.0 + i * 3.2, 1.6, side));
                        // 70 percent of positions get a column; 40 percent of those are cut to
                        // 4–7.5, and the rest stand a full 7.5.
                        if (RngX.Rf(rng) < 0.7)
                        {
                            double height = RngX.Rf(rng) < 0.4 ? RngX.Rr(rng, 4.0, 7.5) : 7.5;
                            Column(kit, height, stone);
                        }
                    }
                // Also composed from at: the fallen column lies at (4, 0, 10), past the floor's
                // half-depth of 7, turned 0.4.
                kit.Base = at * new Xf(Basis.Yaw(0.4), V(4.0, 0, 10.0));
                Column(kit, 7.0, stone, true);                                               // one toppled, on its side
            }
            // a few lone shrines out over the landscape
            foreach (double a in new double[] { 20.0, 80.0, 130.0, 320.0 })
            {
                // Four shrines at fixed bearings, 22–36 out, each with a six-sided cone roof in
                // one of two colours chosen 50/50.
                V2 spot2 = kit.Spot(a, RngX.Rr(rng, 22.0, 36.0));
                if (spot2 == V2.INF)
                    continue;
                kit.Place(spot2, 0);
                kit.Cylinder(3.2, 0.0, 3.6, 6, RngX.Rf(rng) < 0.5 ? C("b5563f") : C("d8c08a"), V(0, 1.8, 0), true); // pyramid roof
                kit.Cylinder(0.1, 0.1, 4.4, 4, DARK_WOOD, V(0, 2.2, 0));                    // banner pole
            }
        }

        // a fishing village of huts on stilts
        public static void StiltVillage(Kit kit, GodotRng rng)
        {
            foreach (double a in new double[] { 30.0, 100.0, 170.0, 240.0, 310.0 })
            {
                // Five huts at fixed bearings, 22–32 out. A missing spot just leaves that hut out.
                V2 spot = kit.Spot(a, RngX.Rr(rng, 22.0, 32.0));
                if (spot == V2.INF)
                    continue;
                kit.Place(spot, -GX.Angle(spot) - PI / 2);                 // facing the middle
                // The piles are 4 tall, centred at 1.4, so they run from 0.6 below the ground up
                // to 3.4, inside the deck slab (3.2–3.6).
                foreach (Vec3 post in new Vec3[] { V(-3.4, 0, -2.8), V(3.4, 0, -2.8), V(-3.4, 0, 2.8), V(3.4, 0, 2.8) })
                    kit.Cylinder(0.3, 0.3, 4.0, 5, DARK_WOOD, post + V(0, 1.4, 0));        // the piles
                kit.Box(V(8.0, 0.4, 6.8), WOOD, V(0, 3.4, 0));                             // deck
                kit.Box(V(5.5, 2.6, 4.4), C("65543f"), V(0, 4.9, -0.6));                   // little house
                kit.Roof(V(6.4, 2.0, 5.2), C("8c5a43"), V(0, 7.2, -0.6));
                // None of these parts is drawn with collision. The Solids entry after the
                // gangplank covers the hut as one 7 × 3.2 × 5.8 box centred 1.6 up.
                kit.Box(V(1.6, 0.25, 9.0), WOOD, V(0, 1.7, 7.6), false, V(0.39, 0, 0)); // gangplank
                // collision for the hut on its piles
                kit.Solids.Add((V(7.0, 3.2, 5.8), kit.Base * new Xf(Basis.IDENTITY, V(0, 1.6, 0))));
            }
            // a few posts with lantern light around the quiet water
            for (int i = 0; i < 6; i++)
            {
                // Six tries at a random bearing and distance 10–44, each yielding one post with a
                // light ball on top.
                double a = RngX.Rf(rng) * 360.0, d = RngX.Rr(rng, 10.0, 44.0);
                V2 spot = kit.Spot(a, d);
                if (spot == V2.INF)
                    continue;
                kit.Place(spot, 0);
                kit.Cylinder(0.15, 0.15, 3.0, 4, DARK_WOOD, V(0, 1.5, 0));
                kit.Ball(0.4, new Col(0.7, 1.0, 0.6, 0.3), V(0, 3.1, 0));
            }
        }

        public static void RestCamp(Kit kit, GodotRng rng)
        {
            // Every part until the next Place is relative to the camp centre.
            kit.Place(V2.ZERO, 0);
            // the fire
            for (int i = 0; i < 8; i++)
            {
                double a = TAU * i / 8;
                kit.Ball(0.32, STONE, V(Math.Cos(a) * 1.1, 0.18, Math.Sin(a) * 1.1), V(1.2, 0.8, 1));
            }
            // Two logs lie across the fire, turned 0.4 and 2.0 about y, so they cross.
            kit.Cylinder(0.14, 0.14, 1.3, 5, DARK_WOOD, V(0, 0.25, 0), false, V(PI / 2, 0.4, 0));
            kit.Cylinder(0.14, 0.14, 1.3, 5, DARK_WOOD, V(0, 0.3, 0), false, V(PI / 2, 2.0, 0));
            kit.Cylinder(0.45, 0, 1.2, 5, FIRE, V(0, 0.85, 0));
            kit.Cylinder(0.25, 0, 0.8, 4, new Col(1, 0.8, 0.3, 0.2), V(0.15, 0.7, 0.1));
            kit.Smoke(V(0, 1.5, 0));
            // a cast-iron pot on a tripod over it
            for (int i = 0; i < 3; i++)
            {
                // Three legs, a third of a turn apart at radius 0.5, each tilted by a rotation
                // built from its own angle, with the pot hanging at 1.45.
                double a = TAU * i / 3;
                kit.Cylinder(0.05, 0.05, 2.4, 4, DARK_WOOD, V(Math.Cos(a) * 0.5, 1.1, Math.Sin(a) * 0.5), false, V(Math.Sin(a) * 0.42, 0, -Math.Cos(a) * 0.42));
            }
            kit.Cylinder(0.3, 0.22, 0.35, 6, C("43372d"), V(0, 1.45, 0));
            // three logs to sit on around it
            foreach (double a in new double[] { 0.6, 2.6, 4.4 })
            {
                // Sitting logs at radius 3 and angles 0.6, 2.6 and 4.4. V2.FromAngle takes these
                // as radians, while kit.Spot is given bearings in a 0–360 range. Each log is
                // turned by -a.
                kit.Place(V2.FromAngle(a) * 3.0, -a);
                kit.Cylinder(0.3, 0.3, 2.4, 6, WOOD, V(0, 0.3, 0), true, V(PI / 2, 0, 0));
            }
            // a lean-to off to one side
            kit.Place(new V2(-5.5, -3.5), 0.7);
            // The lean-to frame sits at (-5.5, -3.5), turned 0.7. Its roof sheet tilts -0.62 about
            // x from the two posts.
            kit.Cylinder(0.12, 0.12, 2.4, 5, DARK_WOOD, V(-1.6, 1.2, 1.2));
            kit.Cylinder(0.12, 0.12, 2.4, 5, DARK_WOOD, V(1.6, 1.2, 1.2));
            kit.Box(V(4.0, 0.14, 3.4), C("8c5a43"), V(0, 1.5, -0.2), false, V(-0.62, 0, 0));
            // a bedroll under it
            kit.Cylinder(0.3, 0.3, 1.9, 6, C("a04a3a"), V(0, 0.3, -0.4), false, V(0, 0, PI / 2));
            // a crate beside it
            kit.Box(V(0.9, 0.7, 0.7), WOOD, V(2.4, 0.35, 0.3), true);
            // a lamp post
            kit.Place(new V2(4.5, -4.0), 0);
            // A lamp post at (4.5, -4) with a glowing box on top.
            kit.Cylinder(0.12, 0.12, 3.6, 5, DARK_WOOD, V(0, 1.8, 0));
            kit.Box(V(0.45, 0.55, 0.45), new Col(1.0, 0.82, 0.45, 0.3), V(0, 3.7, 0));
            // a flag on a pole
            kit.Place(new V2(-2.0, 5.5), 0);
            // A flag at (-2, 5.5), hung 1.0 to the side near the pole's top.
            kit.Cylinder(0.1, 0.07, 7.5, 5, DARK_WOOD, V(0, 3.75, 0));
            kit.Box(V(1.8, 0.9, 0.05), C("8c5a43"), V(1.0, 6.8, 0));
        }

        public static void Altar(Kit kit, GodotRng rng)
        {
            // One glow colour shared by the altar's hollow and the ball on each standing stone.
            Col glow = new Col(0.55, 0.85, 1.0, 0.2);
            kit.Place(V2.ZERO, 0);
            // stepped stone floor
            kit.Cylinder(5.6, 5.9, 0.4, 10, STONE, V(0, 0.2, 0), true);
            kit.Cylinder(4.0, 4.2, 0.4, 10, DARK_STONE, V(0, 0.6, 0));
            // the altar itself: a low block with a hollow of light on top
            kit.Cylinder(1.0, 1.3, 1.1, 8, STONE, V(0, 1.35, 0), true);
            kit.Ball(0.6, glow, V(0, 2.7, 0), V(0.8, 1.7, 0.8));
            // a tapering pillar of light going up out of sight
            kit.Cylinder(0.14, 0.02, 9.0, 5, new Col(0.6, 0.9, 1.0, 0.55), V(0, 7.5, 0));
            // a standing circle of worked stones
            for (int i = 0; i < 4; i++)
            {
                // Four stones on radius 4.6 at odd multiples of 45 degrees. The third (i == 2) is
                // only 2.2 tall, uncapped, with a toppled drum beside it; the others are 4.4 tall
                // with a cap and a glow ball.
                double a = TAU * i / 4.0 + PI / 4.0;
                Vec3 pos = V(Math.Cos(a) * 4.6, 0.4, Math.Sin(a) * 4.6);
                double hh = i == 2 ? 2.2 : 4.4;
                kit.Cylinder(0.5, 0.42, hh, 6, STONE, pos + V(0, hh * 0.5, 0), true);
                if (i != 2)
                {
                    kit.Box(V(1.2, 0.3, 1.2), DARK_STONE, pos + V(0, hh + 0.15, 0));
                    kit.Ball(0.22, glow, pos + V(0, hh + 0.55, 0));
                }
                else
                    kit.Cylinder(0.42, 0.42, 2.0, 6, STONE, pos + V(1.6, 0.45, 0.6), false, V(0, 0.5, PI / 2)); // toppled
            }
            // standing slabs around the steps
            for (int i = 0; i < 7; i++)
            {
                // Seven slabs, a seventh of a turn apart with ±0.15 jitter, at radius 8–9.5. Each
                // gets a random height of 1–1.7 and a random lean.
                double a = TAU * i / 7.0 + RngX.Rr(rng, -0.15, 0.15);
                kit.Place(V2.FromAngle(a) * RngX.Rr(rng, 8.0, 9.5), -a);
                double h = RngX.Rr(rng, 1.0, 1.7), tilt = RngX.Rr(rng, -0.12, 0.12);
                kit.Box(V(0.8, h, 0.5), DARK_STONE, V(0, 0.6, 0), true, V(0.06, 0, tilt));
            }
        }

        public static void EnemyCamp(Kit kit, GodotRng rng, V2 toVillage)
        {
            Col canvas = C("43372d");
            // bearing is compared below with ring angles in radians, through GX.angle_difference.
            double bearing = GX.Angle(toVillage);
            // the palisade, gap toward the village
            for (int i = 0; i < 30; i++)
            {
                double an = TAU * i / 30.0;
                // Stakes within 0.34 rad of the bearing are left out to make the gate. Stakes are
                // 2π/30 ≈ 0.209 apart, so if the bearing falls exactly on a stake, that stake and
                // both neighbours go, while the next pair (0.419 away) stays.
                if (Math.Abs(GX.angle_difference(an, bearing)) < 0.34)
                    continue;
                kit.Place(V2.FromAngle(an) * 13.0, -an);
                double h = RngX.Rr(rng, 3.2, 4.2);
                kit.Cylinder(0.32, 0.08, h, 5, DARK_WOOD, V(0, h * 0.5, 0), true);
                // A second, shorter stake stands 1.3 behind each one along local z.
                kit.Cylinder(0.3, 0.08, h - 0.4, 5, C("5a4330"), V(0, h * 0.5 - 0.2, 1.3));
            }
            // two stakes leaning out beside the gap
            foreach (double s in new double[] { -1, 1 })
            {
                // Two stakes stand just outside the gap, at bearing ± 0.5 and radius 14.5, leaning
                // by -1 about z.
                kit.Place(V2.FromAngle(bearing + s * 0.5) * 14.5, -bearing);
                kit.Cylinder(0.16, 0.0, 2.6, 4, DARK_WOOD, V(0, 0.8, 0), false, V(0, 0, -1));
            }
            // the fire, and the tents around it facing it
            kit.Place(V2.ZERO, 0);
            // The camp fire reuses Campfire at the centre.
            Campfire(kit);
            for (int i = 0; i < 3; i++)
            {
                // Three tents on the far side from the gap, at bearing + PI and ±0.9 around it,
                // radius 7.5. Each is turned by Atan2(-x, -y) toward the centre and darkened 0.1
                // more than the last. Their collision is added by hand.
                V2 at = V2.FromAngle(bearing + PI + (i - 1) * 0.9) * 7.5;
                kit.Place(at, Math.Atan2(-at.x, -at.y));
                kit.Roof(V(3.8, 2.6, 4.6), canvas.Darkened(0.1 * i), V(0, 1.3, 0), Vec3.ZERO, "tent");
                kit.Box(V(0.1, 2.9, 0.1), DARK_WOOD, V(0, 1.45, 2.3), false); // tent pole
                kit.Solids.Add((V(3.2, 2.4, 4.2), kit.Base * new Xf(Basis.IDENTITY, V(0, 1.2, 0))));
            }
            // their banner on a pole
            kit.Place(V2.FromAngle(bearing + 1.3) * 5.0, 0);
            // The banner pole stands at bearing + 1.3, radius 5.
            kit.Cylinder(0.14, 0.1, 9.0, 5, DARK_WOOD, V(0, 4.5, 0), true);
            kit.Box(V(2.2, 1.4, 0.06), C("b0392e"), V(1.2, 8.0, 0));
            kit.Box(V(1.0, 0.7, 0.06), C("7a2620"), V(1.9, 6.9, 0));
            // a rack of weapons leaning against a post
            kit.Place(V2.FromAngle(bearing - 1.4) * 6.0, bearing);
            // The rack stands at bearing - 1.4, radius 6: two posts, a cross bar, then three
            // spears with stone tips tilted 0.18.
            kit.Box(V(0.12, 1.5, 0.12), DARK_WOOD, V(-1.2, 0.75, 0));
            kit.Box(V(0.12, 1.5, 0.12), DARK_WOOD, V(1.2, 0.75, 0));
            kit.Box(V(2.6, 0.1, 0.1), DARK_WOOD, V(0, 1.4, 0));
            for (int i = 0; i < 3; i++)
            {
                kit.Cylinder(0.04, 0.04, 2.6, 4, WOOD, V(-0.7 + i * 0.7, 1.25, 0.2), false, V(0.18, 0, 0));
                kit.Cylinder(0.1, 0.0, 0.4, 4, STONE, V(-0.7 + i * 0.7, 2.7, 0.44), false, V(0.18, 0, 0));
            }
            // a crate and a barrel at the back
            kit.Place(V2.FromAngle(bearing + PI + 0.2) * 3.5, 0.5);
            // A crate with a smaller one on top, and a barrel, behind the fire at bearing + PI +
            // 0.2.
            kit.Box(V(1.0, 0.9, 1.0), WOOD, V(0, 0.45, 0), true);
            kit.Box(V(0.8, 0.7, 0.8), C("8a6844"), V(0.2, 1.25, 0.1), false, V(0, 0.5, 0));
            kit.Cylinder(0.45, 0.45, 1.0, 8, C("5a4330"), V(1.4, 0.5, 0.2), true);
        }

        public static void Arena(Kit kit, GodotRng rng, Col tone)
        {
            // The stone shades are blended 25 and 20 percent toward tone, so the stage takes on
            // the caller's colour.
            Col stone = STONE.Lerp(tone, 0.25), dark = DARK_STONE.Lerp(tone, 0.2);
            kit.Place(V2.ZERO, 0);
            // a wide stepped stage
            kit.Cylinder(13.5, 14.0, 0.3, 16, dark, V(0, 0.15, 0));
            kit.Cylinder(11.0, 11.0, 0.34, 16, stone, V(0, 0.17, 0));
            kit.Cylinder(6.0, 6.0, 0.38, 12, dark, V(0, 0.19, 0));
            // Three stacked discs, with one flat 19 × 0.34 × 19 collision slab standing in for all
            // of them.
            kit.Solids.Add((V(19, 0.34, 19), kit.Base * new Xf(Basis.IDENTITY, V(0, 0.17, 0))));
            // a ring of tall columns with braziers and banners in turn
            for (int i = 0; i < 8; i++)
            {
                // Eight columns at radius 12.4, offset half a step (TAU / 16) from the axes; a
                // spot that is not free is skipped. Even indices carry a brazier, and odd ones a
                // banner in a lightened tone.
                double a = TAU * i / 8.0 + TAU / 16.0;
                V2 d = V2.FromAngle(a) * 12.4;
                if (!kit.IsFree(d))
                    continue;
                kit.Place(d, -a);
                kit.Cylinder(0.9, 0.75, 5.5, 6, stone, V(0, 2.75, 0), true);       // the column...
                kit.Box(V(2.0, 0.4, 2.0), dark, V(0, 5.7, 0));                     // ...with its capital
                if (i % 2 == 0)          // a brazier burning
                {
                    kit.Cylinder(0.7, 0.5, 0.4, 6, C("2b2527"), V(0, 6.1, 0));
                    kit.Cylinder(0.45, 0.0, 1.3, 5, FIRE, V(0, 6.9, 0));
                }
                else                      // a banner hung from it
                {
                    kit.Box(V(0.12, 2.6, 0.12), DARK_WOOD, V(0, 7.2, 0));
                    kit.Box(V(1.6, 1.0, 0.05), tone.Lightened(0.15), V(0.85, 7.9, 0));
                }
                kit.Box(V(0.7, 1.3, 7.0), dark, V(0, 0.65, 4.4), true, V(0, -0.39, 0)); // the stair toward the centre
            }
        }

        public static void Lair(Kit kit, GodotRng rng, V2 toVillage)
        {
            double bearing = GX.Angle(toVillage);
            // The whole lair turns to the heading of toVillage. bearing is kept for the skull
            // pole, which is placed on its own.
            kit.Place(V2.ZERO, Math.Atan2(toVillage.x, toVillage.y));
            // boulders heaped around a dark opening
            kit.Ball(5.5, C("6c645b"), V(-4.5, 2.2, -3.0), V(1.1, 0.9, 1.0));
            kit.Ball(5.0, C("7d7469"), V(4.5, 2.0, -3.0), V(1.0, 0.9, 1.1));
            kit.Ball(4.6, C("756b61"), V(0, 5.2, -4.0), V(1.5, 0.7, 1.0));
            kit.Ball(3.0, C("877e72"), V(-7.5, 1.0, 1.0), V(1.2, 0.8, 1.0));
            kit.Box(V(4.6, 3.6, 3.0), C("121012"), V(0, 1.8, -2.2));
            // One 15 × 6 × 7 box, centred 3 up and 4.5 back, stands in for the collision of the
            // boulder heap, whose balls are drawn without it.
            kit.Solids.Add((V(15, 6, 7), kit.Base * new Xf(Basis.IDENTITY, V(0, 3, -4.5))));
            // a scatter of spears and bones out front
            for (int i = 0; i < 7; i++)
            {
                // Seven spears at random x within ±5 and z 1–8, laid flat by PI/2 about x, with a
                // random yaw and length.
                double x = RngX.Rr(rng, -5.0, 5.0), z = RngX.Rr(rng, 1.0, 8.0);
                Vec3 p = V(x, 0.12, z);
                double len = RngX.Rr(rng, 0.8, 1.8), dir = RngX.Rf(rng) * TAU;
                kit.Cylinder(0.08, 0.05, len, 4, C("d9b040"), p, false, V(PI / 2, dir, 0));
            }
            kit.Ball(0.45, C("efe6d2"), V(2.0, 0.3, 4.0), V(1.0, 0.8, 1.3));
            // a pole with a skull and crossed bones
            kit.Place(V2.FromAngle(bearing) * 11.0, 0);
            // The pole stands 11 out along bearing, carrying a skull and two crossed bones.
            kit.Cylinder(0.12, 0.08, 4.5, 5, DARK_WOOD, V(0, 2.25, 0));
            kit.Ball(0.5, C("efe6d2"), V(0, 4.6, 0), V(1.0, 0.85, 1.2));
            kit.Box(V(1.4, 0.1, 0.1), C("efe6d2"), V(0, 3.8, 0), false, V(0, 0, 0.3));
            kit.Box(V(1.4, 0.1, 0.1), C("efe6d2"), V(0, 3.8, 0), false, V(0, 0, -0.3));
        }

        public static void Merchant(Kit kit, GodotRng rng, Col tone)
        {
            // The wagon sits at (-3.5, 0), turned 0.3. Its hood is a cylinder laid along z over
            // the bed.
            kit.Place(new V2(-3.5, 0), 0.3);
            // a covered wagon: bed, hood, wheels and shafts
            kit.Box(V(2.0, 0.5, 4.0), WOOD, V(0, 1.1, 0), true);
            kit.Cylinder(1.2, 1.2, 3.8, 8, C("8c5a43"), V(0, 2.0, 0), false, V(PI / 2, 0, 0));
            foreach (Vec3 c in new Vec3[] { V(-1.15, 0.65, 1.3), V(1.15, 0.65, 1.3), V(-1.15, 0.65, -1.3), V(1.15, 0.65, -1.3) })
                kit.Cylinder(0.65, 0.65, 0.14, 8, DARK_WOOD, c, false, V(0, 0, PI / 2));
            kit.Box(V(0.1, 0.1, 2.2), DARK_WOOD, V(0.5, 0.9, 3.0));
            kit.Box(V(0.1, 0.1, 2.2), DARK_WOOD, V(-0.5, 0.9, 3.0));
            // a stall beside it: posts, striped canopy, counter with wares
            kit.Place(new V2(3.0, 0.5), -0.2);
            foreach (Vec3 c in new Vec3[] { V(-1.8, 1.2, -1.2), V(1.8, 1.2, -1.2), V(-1.8, 1.4, 1.2), V(1.8, 1.4, 1.2) })
                kit.Cylinder(0.09, 0.09, c.y * 2, 4, DARK_WOOD, c);
            // Four canopy strips in two alternating colours, tilted 0.14 about x over the uneven
            // posts.
            for (int i = 0; i < 4; i++)
                kit.Box(V(1.0, 0.08, 3.1), i % 2 == 0 ? C("d9b040") : C("efe6d2"), V(-1.5 + i * 1.0, 2.6, 0), false, V(0.14, 0, 0));
            kit.Box(V(3.4, 0.95, 1.0), WOOD, V(0, 0.47, 0.5), true);
            // Five wares on the counter, the last in the caller's tone.
            Col[] wares = new Col[] { C("c8553d"), C("d9b040"), C("6f9440"), C("efe6d2"), tone };
            for (int i = 0; i < 5; i++)
                kit.Ball(0.2, wares[i], V(-1.2 + i * 0.6, 1.1, 0.5));
            // a sack and a barrel
            kit.Box(V(0.9, 0.8, 0.9), C("8a6844"), V(-2.6, 0.4, -0.5), true);
            kit.Cylinder(0.45, 0.45, 1.0, 8, C("5a4330"), V(2.7, 0.5, -0.6), true);
            // a sign pole with a lamp, and a little cooking fire
            kit.Place(new V2(0, -4.5), 0);
            // A sign pole with a board near the top and a lamp box at 3.2.
            kit.Cylinder(0.12, 0.08, 8.0, 5, DARK_WOOD, V(0.0, 4.0, 0));
            kit.Box(V(2.0, 1.0, 0.05), C("e2b93a"), V(1.1, 7.3, 0));
            kit.Box(V(0.45, 0.55, 0.45), LAMP_GLOW, V(0, 3.2, 0.4));
            // The cooking fire reuses Campfire at (0.5, 5).
            kit.Place(new V2(0.5, 5.0), 0);
            Campfire(kit);
        }

        public static void Cache(Kit kit, GodotRng rng)
        {
            // Three rng values are drawn: a yaw for this first Place, then an angle and a distance
            // of 5–8 for the point where the stones go.
            kit.Place(V2.ZERO, RngX.Rf(rng) * TAU);
            V2 at = V2.FromAngle(RngX.Rf(rng) * TAU) * RngX.Rr(rng, 5.0, 8.0);
            kit.Place(at, 0);
            kit.Ball(0.5, STONE, V(0, 0.25, 0), V(1.3, 0.8, 1.2));
            kit.Ball(0.35, DARK_STONE, V(0.05, 0.65, 0), V(1.2, 0.8, 1.1));
            kit.Ball(0.22, STONE, V(0, 0.95, 0.03));
        }

        public static void Portal(Kit kit, V2 toward)
        {
            Col glow = new Col(0.5, 0.9, 1.0, 0.15);
            // The portal turns to the heading of toward, and every part below follows that frame.
            kit.Place(V2.ZERO, Math.Atan2(toward.x, toward.y));
            // plinth and two pillars
            kit.Cylinder(7.0, 7.4, 0.35, 12, DARK_STONE, V(0, 0.17, 0));
            kit.Cylinder(5.2, 5.4, 0.35, 12, STONE, V(0, 0.5, 0));
            // One 10 × 0.7 × 10 collision box stands in for both plinth discs.
            kit.Solids.Add((V(10, 0.7, 10), kit.Base * new Xf(Basis.IDENTITY, V(0, 0.35, 0))));
            foreach (double s in new double[] { -3.2, 3.2 })
            {
                // Each pillar has a base block and two glow panels on its 0.7 side.
                kit.Box(V(1.3, 7.5, 1.3), STONE, V(s, 4.4, 0), true);
                kit.Box(V(1.7, 0.5, 1.7), DARK_STONE, V(s, 1.0, 0));
                kit.Box(V(0.5, 0.5, 0.2), glow, V(s, 3.0, 0.7));
                kit.Box(V(0.5, 0.5, 0.2), glow, V(s, 5.0, 0.7));
            }
            // lintel
            kit.Box(V(9.0, 1.2, 1.5), DARK_STONE, V(0, 8.7, 0));
            kit.Box(V(5.0, 0.6, 1.1), STONE, V(0, 9.6, 0));
            // the light itself
            kit.Box(V(5.1, 7.0, 0.12), new Col(0.45, 0.85, 1.0, 0.4), V(0, 4.4, 0), false);
            kit.Cylinder(0.5, 0, 2.4, 5, new Col(0.6, 0.92, 1.0, 0.4), V(0, 11.2, 0));
            // a pair of lanterns before it
            foreach (Vec3 p in new Vec3[] { V(-5.2, 0.7, 4.0), V(5.2, 0.7, 4.0) })
            {
                // Two lanterns in front, at x = ±5.2, z = 4, each a stone base with a glowing cone
                // on top.
                kit.Cylinder(0.6, 0.45, 1.4, 6, DARK_STONE, p + V(0, 0.7, 0), true);
                kit.Cylinder(0.45, 0, 1.3, 5, new Col(0.5, 0.9, 1.0, 0.25), p + V(0, 2.0, 0), false);
            }
            // a ring of standing stones around it
            for (int i = 0; i < 6; i++)
            {
                // Six standing stones at radius 9.5, a sixth of a turn apart and offset 0.5, each
                // slightly tilted.
                double a = TAU * i / 6.0 + 0.5;
                kit.Place(V2.FromAngle(a) * 9.5, -a);
                kit.Box(V(0.9, 1.6, 0.5), DARK_STONE, V(0, 0.7, 0), true, V(0.06, 0, 0.08));
            }
        }
    }
}
