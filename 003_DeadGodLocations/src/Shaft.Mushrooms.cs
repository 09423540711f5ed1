/*
 * Builds the arena's hand-placed dressing and its wall growth as vertex and colour lists that are
 * handed to Emit as meshes, some with a collision vertex list. Fill places each feature at ledge
 * points, wall points or giant-stalk tops, and records the shrine, pusher and flower spots it
 * creates. Mini and GiantY are helpers that Fill calls, and WallLife scatters mushroom clusters
 * away from the ledges, then hangs vines. Fill reads Ledges up to index 17 (signposts on ring 16
 * use the next ledge), and uses giantTops and ChestSpots only when they hold enough entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadGodLocations
{
    public static partial class Shaft
    {
        // A pocket mushroom: a cap on a tapered stem.
        private static void Mini(List<Vector3> v, List<Color> c, Vector3 at, float h, float r, Color cap, bool glow, System.Random rng,
            List<Vector3> solid = null)
        {
            // With a solid list, a six-sided collision hull is added as well as the visible
            // mushroom, whichever visual branch runs below.
            if (solid != null)
            {
                // A filled hexagonal hull with a raised top, so the cap can be stood on.
                float lr = r * 0.8f;
                // apex is on the axis at half the stem height and is passed as the first argument
                // of every hull Tri call.
                var apex = at + Vector3.up * (h * 0.5f);
                // c1 is the raised centre of the hull top: for h 1.2 and r 1.1, lr is 0.88 and c1
                // sits 1.2 + 1.144 = 2.344 above at.
                var c1 = at + Vector3.up * (h + lr * 1.3f);
                // Only the first 400 hull tops are recorded; later ones are not added.
                if (TestMinis.Count < 400) TestMinis.Add(c1);
                for (int g = 0; g < 6; g++)
                {
                    // 1.0472 is about pi/3, so the six segments go once around; each has its own
                    // edge pair e0, e1.
                    float a0 = g * 1.0472f, a1 = (g + 1) * 1.0472f;
                    var e0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * lr;
                    var e1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * lr;
                    // The side walls start 0.2 below at, which sinks the hull into the ground, and
                    // rise to height h.
                    var lo0 = at + e0 + Vector3.down * 0.2f; var lo1 = at + e1 + Vector3.down * 0.2f;
                    var hi0 = at + e0 + Vector3.up * h; var hi1 = at + e1 + Vector3.up * h;
                    // cl is a new list on every segment and is never read, so only the positions
                    // that Tri adds to solid remain.
                    var cl = new List<Color>();
                    // Two triangles close each side quad, and the third fans from the segment's
                    // top edge to c1.
                    Tri(apex, solid, cl, lo0, lo1, hi1, Color.white);
                    Tri(apex, solid, cl, lo0, hi1, hi0, Color.white);
                    Tri(apex, solid, cl, hi0, hi1, c1, Color.white);
                }
            }
            // Both models must exist for the model path; otherwise stem and cap are built from a
            // tube and Cap.
            if (Models.Has("mush_cap") && Models.Has("mush_stem"))
            {
                // yaw is in [0, 6.28) and ty in [0.9, 1.1]; the same pair goes to stem and cap so
                // the two line up.
                float yaw = (float)rng.NextDouble() * 6.28f, ty = 0.9f + 0.2f * (float)rng.NextDouble();
                Models.Place(v, c, "mush_stem", at, r * 1.15f, yaw, ty, h, null, false);
                // The cap is set at 0.97 of the height, so it overlaps the top of the stem.
                Models.Place(v, c, "mush_cap", at + Vector3.up * (h * 0.97f), r, yaw, ty, r * 1.05f, cap, glow, GillBright * 0.85f);
            }
            else
            {
                // The fallback stem tapers from 0.2r to 0.14r with five sides.
                Cavern.Tube(v, c, at, at + Vector3.up * h, r * 0.2f, r * 0.14f, Stem, 5);
                // Passing null as the solid list gives the fallback cap no collision; it sweeps a
                // full 2 pi.
                Cap(v, c, null, at + Vector3.up * h, r, cap, cap * 0.8f, 0f, Mathf.PI * 2f, 0.35f, rng, glow);
            }
        }

        // Hand-placed set dressing for the arena. Returns the number of features placed.
        private static int Fill(Transform parent, System.Random rng)
        {
            // Gives the horizontal unit direction from q toward the shaft axis at q's height; a
            // point on the axis yields a zero vector.
            Vector3 In(Vector3 q)
            {
                var toAxis = Axis(q.y) - q; toAxis.y = 0f;
                return toAxis.normalized;
            }
            // v and c gather every visible triangle for one mesh; solid gets only the ranges
            // copied into it below.
            var v = new List<Vector3>(); var c = new List<Color>(); var solid = new List<Vector3>();
            // count tallies features rather than meshes, and some sections add more than one at
            // once.
            int count = 0;

            // Ribs of a giant skeleton rising from the wall above ledge 9.
            float ribA = Ledges[9].a + 1.45f, ribY = Ledges[9].y + 4f;
            // Six ribs, 0.075 radians apart; len = 13 - |g - 2.5| * 1.6 gives 9 for the outer ribs
            // and 12.2 for ribs 2 and 3.
            for (int g = 0; g < 6; g++)
            {
                float az = ribA + g * 0.075f;
                float len = 13f - Mathf.Abs(g - 2.5f) * 1.6f;
                // The fallback rib runs from 0.5 behind the wall out to 17, curving back down to
                // 0.55 of its length at the tip.
                var p0 = WallPoint(az, ribY - 3f, -0.5f);
                var p1 = WallPoint(az, ribY + len * 0.5f, 7f);
                var p2 = WallPoint(az, ribY + len, 13f);
                var p3 = WallPoint(az + 0.01f, ribY + len * 0.55f, 17f);
                var foot = WallPoint(az, ribY, 0f);
                // inward is flattened to the horizontal before normalizing, and side is inward
                // turned 90 degrees in the xz plane.
                var inward = Axis(ribY) - foot; inward.y = 0f; inward.Normalize();
                var side = new Vector3(-inward.z, 0f, inward.x);
                // When PlaceBasis returns false, three tapering bone tubes stand in for the model;
                // the tint alternates between StepA and StepA + 0.08.
                if (!Models.PlaceBasis(v, c, "rib_big", foot, side * 1.7f, Vector3.up, inward, len, StepA + 0.08f * (g % 2), null))
                {
                    Cavern.Tube(v, c, p0, p1, 0.95f, 0.8f, Bone * 0.9f, 6);
                    Cavern.Tube(v, c, p1, p2, 0.8f, 0.6f, Bone, 6);
                    Cavern.Tube(v, c, p2, p3, 0.6f, 0.22f, Bone * 0.95f, 6);
                }
                // A teal mushroom grows beside ribs 0, 2 and 4, 3 to 6 units out from the wall,
                // with no hull.
                if (g % 2 == 0)
                    Mini(v, c, WallPoint(az + 0.035f, ribY - 2f, 3f + 3f * (float)rng.NextDouble()), 1.2f, 1.1f, CapTeal, false, rng);
            }
            // All six ribs count as one feature.
            count++;

            // Three stalks and a stone bench on ring 12.
            int benchRing = 12;
            // Each stalk gets its own height, and a wider collar 0.9 high at its base.
            float[] heights = { 9f, 5.5f, 11f };
            for (int w = 0; w < 3; w++)
            {
                var at = LedgePoint(benchRing, -0.02f + 0.12f * w, 0.5f - 0.1f * w, 0f);
                Cavern.Tube(v, c, at, at + Vector3.up * heights[w], 1.25f, 1.1f, Hex("9fb0ae") * (0.9f + 0.1f * w), 7);
                Cavern.Tube(v, c, at, at + Vector3.up * 0.9f, 1.7f, 1.5f, Hex("8a9c9a"), 7);
                Shrooms.Stem(parent, at, heights[w], 1.3f);
                for (int k = 0; k < 2; k++)
                    Tuft(v, c, at + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * 3.5f, 1f, rng);
            }
            var bench = LedgePoint(benchRing, 0.2f, 0.62f, 0.5f);
            var benchIn = In(bench);
            var benchSide = new Vector3(-benchIn.z, 0f, benchIn.x);
            // first marks where the bench vertices begin, so only the bench box becomes solid and
            // the stalks do not.
            int first = v.Count;
            Cavern.Box(v, c, bench - benchSide * 3.5f, bench + benchSide * 3.5f + Vector3.up * 0.8f, benchIn, 1.1f, 0.8f, Hex("93a5a3"));
            for (int k = first; k < v.Count; k++) solid.Add(v[k]);
            count++;

            // Vines slung between giants 2 and 3.
            if (giantTops.Count >= 4)
            {
                // Indices 2 and 3 are used, hence the check for four tops; the vine ends hang 26
                // and 30 below the cap tops.
                var from = giantTops[2] + Vector3.down * 26f;
                var to = giantTops[3] + Vector3.down * 30f;
                var vine = Hex("4f8a5c");
                // Six slung vines, each lowered by k * LaunchR, with a 3.5 sag at the midpoint.
                for (int k = 0; k <= 5; k++)
                {
                    var drop = Vector3.down * (k * LaunchR);
                    var mid = Vector3.Lerp(from, to, 0.5f) + drop + Vector3.down * 3.5f;
                    Cavern.Tube(v, c, from + drop, mid, 0.13f, 0.11f, vine * (0.85f + 0.15f * (k % 2)), 4);
                    Cavern.Tube(v, c, mid, to + drop, 0.11f, 0.13f, vine, 4);
                }
                // Eight hanging strands at t = 1/9 to 8/9, lowered by 14t(1 - t), at most 3.5 at
                // mid-span, each 16 long.
                for (int k = 1; k < 9; k++)
                {
                    float t = k / 9f;
                    var pt = Vector3.Lerp(from, to, t) + Vector3.down * (14f * t * (1f - t));
                    Cavern.Tube(v, c, pt, pt + Vector3.down * 16f, 0.09f, 0.08f, vine * 0.9f, 4);
                }
                count++;
            }

            // A spiral of bracket caps climbing giant 1's stalk.
            if (giantTops.Count >= 2)
            {
                var top = giantTops[1];
                // Nine caps, 0.72 radians apart at radius 6.2; k = 0 sits 21.9 below the top and k
                // = 8 sits 5.1 below it. Each is added to solid so it can be climbed.
                for (int k = 0; k < 9; k++)
                {
                    float ang = k * 0.72f + 1f;
                    float y = top.y - 3f - (9 - k) * 2.1f;
                    var at = new Vector3(top.x + Mathf.Cos(ang) * 6.2f, y, top.z + Mathf.Sin(ang) * 6.2f);
                    Cap(v, c, solid, at, 3.6f, Hex("8f8aa0"), Hex("7b7790"), 0f, Mathf.PI * 2f, 0.05f, rng, false);
                }
                count++;
            }

            // Skeletons: on giant 1's cap, by the first chest, and between ledges 7 and 8.
            if (giantTops.Count >= 2)
            {
                // GiantY lifts the body to the cap surface at that offset, plus 0.4.
                var body = giantTops[1] + new Vector3(-7f, 0f, 4f);
                body.y += GiantY(1, body) + 0.4f;
                Skeleton(v, c, body, Vector3.right, 0);
                // Four glowing minis with heights from 0.35 to 0.71, stepping 0.18 along x.
                for (int k = 0; k < 4; k++)
                    Mini(v, c, body + new Vector3(0.2f + 0.18f * k, 0f, k % 2 * 0.3f - 0.15f), 0.35f + 0.12f * k, 0.16f, Moss, true, rng);
            }
            if (ChestSpots.Count > 0)
            {
                // The skeleton sits 1.6 outward from the first chest and 2.2 to its side.
                var chest = ChestSpots[0].Item1;
                var chestIn = In(chest);
                Skeleton(v, c, chest - chestIn * 1.6f + new Vector3(-chestIn.z, 0f, chestIn.x) * 2.2f, chestIn, 1);
            }
            // The body is 45% of the way from the end of ledge 7 to the start of ledge 8, raised
            // by LaunchH; a vine rises from 1.9 to 6 above it.
            var gapBody = Vector3.Lerp(End(Ledges[7], 1, 0f, 0.3f), End(Ledges[8], -1, 0f, 0.3f), 0.45f) + Vector3.up * LaunchH;
            Skeleton(v, c, gapBody, In(gapBody), 2);
            Cavern.Tube(v, c, gapBody + Vector3.up * 1.9f, gapBody + Vector3.up * 6f, 0.07f, 0.07f, Hex("4f8a5c"), 4);

            // A camp on ring 10: rock, a hand reaching out, a lantern and its flame.
            var camp = LedgePoint(10, 0.12f, 0.45f, 1.7f);
            var campIn = In(camp);
            Rock3(v, c, camp, 2.4f, rng);
            var campSide = new Vector3(-campIn.z, 0f, campIn.x);
            // Without the hand model, a thin bone tube points inward from the rock.
            if (!Models.PlaceBasis(v, c, "hand", camp + campIn * 1.35f + Vector3.up * 0.2f, (campIn + Vector3.down * 0.06f).normalized, Vector3.up, campSide, 1.7f, 1f, null))
                Cavern.Tube(v, c, camp + campIn * 1.6f, camp + campIn * LaunchH + Vector3.down * 0.05f, 0.03f, 0.025f, Bone, 4);
            // The lantern's up axis leans 0.3 toward the axis.
            var lampUp = (campIn * 0.3f + Vector3.up).normalized;
            Models.PlaceBasis(v, c, "lantern", camp + campIn * 3.05f + Vector3.up * 0.32f + campSide * 0.1f, lampUp, campSide, Vector3.Cross(lampUp, campSide), 0.6f, 1f, Lantern);
            var flame = camp + campIn * 3f + Vector3.up * 0.3f;
            // The flame is a cone of five glowing triangles of radius 0.22, with a tip 0.3 up.
            for (int k = 0; k < 5; k++)
            {
                float a0 = k / 5f * 6.283f, a1 = (k + 1) / 5f * 6.283f;
                Tri(v, c, flame + Vector3.up * 0.3f, flame + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * 0.22f,
                    flame + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 0.22f, Palette.Glowing(Lantern));
            }
            Cavern.Light(parent, flame + Vector3.up, Lantern, 10f, 1.4f);

            // A fallen miner on ring 4 with a pickaxe.
            var miner = LedgePoint(4, 0.38f, 0.42f, 0f);
            var minerIn = In(miner);
            Skeleton(v, c, miner, minerIn, 1);
            if (!Models.PlaceBasis(v, c, "pickaxe", miner + minerIn * 0.7f + new Vector3(-minerIn.z, 0f, minerIn.x) * 0.5f, minerIn, Vector3.up,
                new Vector3(-minerIn.z, 0f, minerIn.x), 1.25f, 1f, null))
            {
                Cavern.Tube(v, c, miner + minerIn * 0.7f + Vector3.up * 0.05f, miner + minerIn * 1.5f + Vector3.up * 0.1f, 0.03f, 0.03f, Wood, 4);
                Cavern.Tube(v, c, miner + minerIn * 1.5f + Vector3.up * 0.1f, miner + minerIn * 1.5f + new Vector3(-minerIn.z, 0.2f, minerIn.x) * 0.35f,
                    0.035f, 0.01f, Hex("8fa3a6"), 4);
            }
            // These five cover the skeleton, camp and miner sections, which have no increments of
            // their own, and are added whether or not the guarded skeleton branches ran.
            count += 5;

            // Glowing embers and a plank on ring 6.
            var ember = LedgePoint(6, 0.2f, 0.5f, 0.9f);
            // Nine ember triangles 0.7 radians apart, about one turn in all, 0.6 to 2.0 from the
            // centre.
            for (int k = 0; k < 9; k++)
            {
                float ang = k * 0.7f;
                var at = ember + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (0.6f + 1.4f * (float)rng.NextDouble());
                Tri(v, c, at, at + new Vector3(0.5f, 0.02f, 0.2f), at + new Vector3(0.1f, 0.02f, 0.6f), Palette.Glowing(Lantern * 0.8f));
            }
            Cavern.Box(v, c, ember, ember + new Vector3(0.5f, 0.2f, 0.1f), Vector3.forward, 0.16f, 0.3f, Wood * 0.7f);
            Cavern.Light(parent, ember + Vector3.up, Lantern, 9f, 1.2f);
            count++;

            // The shrine: a stepped dais on ring 12 with four glowing posts.
            var shrine = LedgePoint(12, -0.26f, 0.5f, 0f);
            // Two stacked discs form the dais, both solid: radius 4.2 at 0.35 and radius 3 at 0.7,
            // and ShrineSpot at 0.72 rests on the upper one.
            Disc(v, c, solid, shrine + Vector3.up * 0.35f, 4.2f, 0.35f, Slab * 0.8f, Under);
            Disc(v, c, solid, shrine + Vector3.up * 0.7f, 3f, 0.35f, Slab * StepA, Under);
            for (int k = 0; k < 4; k++)
            {
                // Posts are 90 degrees apart from 0.4 radians at radius 3.6, on the lower step
                // outside the upper disc.
                float ang = 0.4f + k * 1.5708f;
                var post = shrine + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 3.6f + Vector3.up * 0.35f;
                Cavern.Tube(v, c, post, post + Vector3.up * 1.1f, 0.3f, 0.24f, Hex("8fa3a3"), 5);
                var gem = post + Vector3.up * 1.35f;
                // Each gem is a double pyramid: four faces up to a tip 0.3 high and four down to
                // 0.25 below, with the lower faces' winding reversed.
                for (int f = 0; f < 4; f++)
                {
                    float b0 = f * 1.5708f, b1 = (f + 1) * 1.5708f;
                    var d0 = new Vector3(Mathf.Cos(b0), 0f, Mathf.Sin(b0)) * 0.2f;
                    var d1 = new Vector3(Mathf.Cos(b1), 0f, Mathf.Sin(b1)) * 0.2f;
                    Tri(v, c, gem + Vector3.up * 0.3f, gem + d0, gem + d1, Palette.Glowing(Moss));
                    Tri(v, c, gem + Vector3.down * 0.25f, gem + d1, gem + d0, Palette.Glowing(Moss * 0.8f));
                }
            }
            for (int k = 0; k < 3; k++)
                Clump(v, c, shrine + new Vector3(Mathf.Cos(k * 2.1f + 1f), 0f, Mathf.Sin(k * 2.1f + 1f)) * 5.2f, 1.1f, rng);
            // ShrineSpot and HasShrine are set here for use outside this method.
            ShrineSpot = shrine + Vector3.up * 0.72f;
            HasShrine = true;
            Cavern.Light(parent, shrine + Vector3.up * 3.5f, GlowTeal, 16f, 1.4f);
            count++;

            // Signposts pointing along the climb and toward the core.
            foreach (int ring in new[] { 4, 8, 16 })
            {
                var post = LedgePoint(ring, 0.3f, 0.12f, 0f);
                // toNext points flat toward the start of the next ledge, so ring 16 needs ledge
                // 17.
                var toNext = End(Ledges[ring + 1], -1, 0f, 0.3f) - post; toNext.y = 0f; toNext.Normalize();
                var toCore = In(post);
                Cavern.Tube(v, c, post, post + Vector3.up * 2.7f, 0.13f, 0.1f, Wood * 0.85f, 5);
                // k tells the two arms apart: the first points along the climb at 2.15 high, the
                // second toward the core at 1.55 and darker.
                int k = 0;
                foreach (var dir in new[] { toNext, toCore })
                {
                    var side = new Vector3(-dir.z, 0f, dir.x);
                    float hgt = 2.15f - 0.6f * k;
                    var back = post + Vector3.up * hgt - dir * 0.25f;
                    var tip = post + Vector3.up * hgt + dir * 1.25f;
                    Cavern.Box(v, c, back, tip, side, 0.04f, 0.42f, Wood * (k == 0 ? 1.05f : 0.9f));
                    // A triangle at the tip forms the arrowhead.
                    Tri(v, c, tip + Vector3.down * 0.12f, tip + Vector3.up * 0.54f, tip + dir * 0.45f + Vector3.up * 0.21f, Wood * (k == 0 ? 1.05f : 0.9f));
                    k++;
                }
                count++;
            }

            // Glowing pools.
            foreach (int ring in new[] { 0, 16 })
            {
                // Pools on rings 0 and 16 receive the solid list, so Pool can add collision.
                var pool = LedgePoint(ring, 0.3f, 0.18f, 0.02f);
                Pool(v, c, pool, 3.8f, rng, solid);
                Cavern.Light(parent, pool + Vector3.up * 2.5f, GlowTeal, 14f, 1.3f);
                count++;
            }

            // A leaning bell mushroom on ring 16.
            var bellFoot = LedgePoint(16, -0.2f, 0.42f, 0f);
            // lean is 1.6 units toward the axis; the stem bends through knee and crown, and the
            // tip hangs 0.9 below the crown.
            var lean = In(bellFoot) * 1.6f;
            var knee = bellFoot + Vector3.up * 6.5f + lean * 0.25f;
            var crown = bellFoot + Vector3.up * 10.5f + lean;
            var bellTip = crown + lean * 0.9f + Vector3.down * 0.9f;
            Cavern.Tube(v, c, bellFoot, knee, 0.9f, 0.6f, Stem, 7);
            Cavern.Tube(v, c, knee, crown, 0.6f, 0.4f, Stem * 0.95f, 7);
            Cavern.Tube(v, c, crown, bellTip, 0.4f, 0.28f, Stem * 0.9f, 6);
            var bellSide = new Vector3(-lean.z, 0f, lean.x).normalized;
            // The bell's up axis is tilted away from lean by about 21 degrees, since atan(0.36 /
            // 0.93) is about 21.
            var bellUp = (Vector3.up * 0.93f - lean.normalized * 0.36f).normalized;
            // The fallback cap sits 9 above the foot rather than at bellTip, and is solid.
            if (!Models.PlaceBasis(v, c, "bell", bellTip, bellSide, bellUp, Vector3.Cross(bellSide, bellUp), 3.4f, 1f, GillBright * 0.9f))
                Cap(v, c, solid, bellFoot + Vector3.up * 9f, 4.2f, Hex("cfe9e2"), Hex("9fd0cc"), 0f, Mathf.PI * 2f, 0.7f, rng, false);
            Cavern.Light(parent, bellTip + Vector3.down * 4f, GlowTeal, 16f, 1.3f);
            Shrooms.Stem(parent, bellFoot, 6.5f, 0.9f);
            count++;

            // Pusher pads: a solid mushroom dome with a glowing crown.
            PusherSpots.Clear();
            // PusherSpots is cleared first, so calling Fill again does not pile up spots.
            foreach (int ring in new[] { 3, 9, 15 })
            {
                // The pad point is 1.2 up, and the dome base is 1.4 below it.
                var pad = LedgePoint(ring, -0.15f, 0.62f, 1.2f);
                var padBase = pad + Vector3.down * 1.4f;
                var hub = padBase + Vector3.up * 0.6f;
                // rr and hh are a profile of six rings, where band i joins ring i to ring i + 1;
                // ring 5 has radius 0 at height 1.7.
                float[] rr = { 4.6f, 4.3f, 3.1f, LaunchH, 1.5f, 0f };
                float[] hh = { 0f, 1.2f, LaunchH, 2.5f, 1.9f, 1.7f };
                Vector3 Pt(int band, float ang) =>
                    padBase + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rr[band] + Vector3.up * hh[band];
                for (int seg = 0; seg < 12; seg++)
                {
                    float a0 = seg / 12f * 6.2832f, a1 = (seg + 1) / 12f * 6.2832f;
                    for (int band = 0; band < 5; band++)
                    {
                        // Bands 0 and 1 are the opaque teal skirt, shaded by segment parity; band
                        // 2 glows dimmer and bands 3 and 4 form the brighter crown.
                        Color col = band < 2 ? Color.Lerp(CapTeal * 0.7f, CapTeal, band * 0.5f) * (seg % 2 == 0 ? 1f : 0.9f)
                            : band == 2 ? Palette.Glowing(Moss * 0.7f)
                            : Palette.Glowing(Moss * (band == 3 ? 1.05f : 1.25f));
                        // Alpha is forced to 1 on the skirt so the lerped, scaled teal stays
                        // opaque.
                        if (band < 2) col.a = 1f;
                        int start = v.Count;
                        // Skirt bands use Tri with hub as the reference point, and crown bands use
                        // TriTo toward a point 8 above the base.
                        if (band < 3)
                        {
                            Tri(hub, v, c, Pt(band, a0), Pt(band + 1, a0), Pt(band + 1, a1), col);
                            Tri(hub, v, c, Pt(band, a0), Pt(band + 1, a1), Pt(band, a1), col * 0.96f);
                        }
                        else
                        {
                            // Band 5 has radius 0, so Pt(5, a0) and Pt(5, a1) are the same point.
                            // Band 4 therefore needs only one triangle per segment, and the first
                            // would have no area.
                            if (band < 4)
                                TriTo(padBase + Vector3.up * 8f, v, c, Pt(band, a0), Pt(band + 1, a0), Pt(band + 1, a1), col);
                            TriTo(padBase + Vector3.up * 8f, v, c, Pt(band, a0), Pt(band + 1, a1), Pt(band, a1), col);
                        }
                        // Every band, crown included, is copied into solid, making the whole dome
                        // collidable.
                        for (int k = start; k < v.Count; k++) solid.Add(v[k]);
                    }
                }
                // The pusher spot is recorded 1.6 above the pad point.
                PusherSpots.Add(pad + Vector3.up * 1.6f);
                Cavern.Light(parent, pad + Vector3.up * 5f, GlowTeal, 18f, 1.6f);
                count++;
            }

            // Gem flower beds.
            FlowerSpots.Clear();
            // Flower beds share the signpost rings but sit at a different point on each.
            foreach (int ring in new[] { 4, 8, 16 })
            {
                var bed = LedgePoint(ring, 0.05f, 0.72f, 0f);
                // Seven flowers 0.9 radians apart, 0.5 to 2.1 out, each 0.7 to 1.3 tall.
                for (int f = 0; f < 7; f++)
                {
                    var at = bed + new Vector3(Mathf.Cos(f * 0.9f), 0f, Mathf.Sin(f * 0.9f)) * (0.5f + 1.6f * (float)rng.NextDouble());
                    float h = 0.7f + 0.6f * (float)rng.NextDouble();
                    if (!Models.Place(v, c, "flower", at, 1.15f, f * 1.1f, 1f, h * 1.25f, null, false, new Color(0.75f, 0.95f, 1f)))
                    {
                        Cavern.Tube(v, c, at, at + Vector3.up * h, 0.05f, 0.04f, Hex("4f8a5c"), 4);
                        var head = at + Vector3.up * h;
                        var petal = Palette.Glowing(new Color(0.75f, 0.95f, 1f));
                        for (int p = 0; p < 5; p++)
                        {
                            // Each petal spans 0.6 of its 72 degree slot, which leaves gaps
                            // between the five petals.
                            float a0 = p / 5f * 6.283f, a1 = (p + 0.6f) / 5f * 6.283f;
                            Tri(v, c, head, head + new Vector3(Mathf.Cos(a0), 0.12f, Mathf.Sin(a0)) * 0.42f,
                                head + new Vector3(Mathf.Cos(a1), 0.12f, Mathf.Sin(a1)) * 0.42f, petal);
                        }
                    }
                }
                FlowerSpots.Add(bed + Vector3.up * 0.8f);
                count++;
            }

            // All of Fill's geometry goes out as one mesh, with solid as its collision.
            Emit(parent, "Arena Fill", v, c, true, solid);
            // FillGame runs only when Capture is false, after the mesh has been emitted.
            if (!Capture) FillGame(parent);
            return count;
        }

        private static float GiantY(int g, Vector3 p)
        {
            // The offset from the giant's top is flattened before it is measured against the
            // radius.
            float rad = giantRad[g];
            Vector3 o = p - giantTops[g]; o.y = 0f;
            // Both models must exist, though only giant_cap is sampled, at the offset in radius
            // units along giantRight and its perpendicular.
            if (Smooth.Has("giant_cap") && Smooth.Has("giant_stem"))
                return rad * Smooth.Height("giant_cap", Vector3.Dot(o, giantRight[g]) / rad,
                    Vector3.Dot(o, Vector3.Cross(giantRight[g], Vector3.up)) / rad);
            // Fallback: t is 0 inside 0.45 of the radius and 1 beyond 0.9, so a radius of 20 gives
            // 1.7 at the centre, falling to 0.4 at the rim.
            float t = Mathf.InverseLerp(0.45f, 0.9f, o.magnitude / rad);
            return 0.1f * rad * Mathf.Lerp(0.85f, 0.2f, t);
        }

        /// <summary>
        /// Read-only views of the giant lists for other code.
        /// </summary>
        public static IReadOnlyList<Vector3> GiantTops => giantTops;
        public static IReadOnlyList<float> GiantRads => giantRad;

        // Mushroom clusters on the wall away from the ledges, then vines hanging off
        // the ledges and the upper wall. Returns the number of cap clusters.
        private static int WallLife(Transform parent, System.Random rng)
        {
            // Every random draw shares rng, so the placements depend on its seed and on call
            // order.
            float Rnd() => (float)rng.NextDouble();
            var v = new List<Vector3>(); var c = new List<Color>(); var tris = new List<Vector3>();
            int caps = 0;

            // Up to 150 tries, stopping once 16 clusters are placed; a cluster counts once however
            // many caps it has.
            for (int tries = 0; tries < 150 && caps < 16; tries++)
            {
                // Heights fall in [12, 322) and the azimuth anywhere around the shaft.
                float y = 12f + Rnd() * 310f;
                float az = Rnd() * Mathf.PI * 2f;
                bool blocked = false;
                foreach (Ledge ledge in Ledges)
                {
                    // da is the wrapped angular difference, in [0, pi].
                    float da = Mathf.Abs(Mathf.Atan2(Mathf.Sin(ledge.a - az), Mathf.Cos(ledge.a - az)));
                    // A spot is rejected within 16 units of a ledge's height and within half its
                    // span plus 0.55 radians.
                    if (Mathf.Abs(ledge.y - y) < 16f && da < ledge.span * 0.5f + 0.55f) { blocked = true; break; }
                }
                if (blocked) continue;
                // Each cluster has 2 to 4 caps, stacked downward 3.5 to 5.5 apart.
                int n = 2 + rng.Next(3);
                // Colours cycle teal, grey-violet, violet by cluster index.
                Color col = caps % 3 == 0 ? CapTeal : caps % 3 == 1 ? Hex("8f8aa0") : CapViolet;
                for (int s = 0; s < n; s++)
                {
                    var at = P(az + (Rnd() - 0.5f) * 0.14f, 93f, y - s * (3.5f + 2f * Rnd()));
                    var toAxis = Axis(at.y) - at;
                    // The caps sweep 1.7 radians either side of the direction to the axis, so they
                    // open toward the centre.
                    float face = Mathf.Atan2(toAxis.z, toAxis.x);
                    // Size is 7 to 12 minus the stack index, so lower caps are smaller and
                    // lighter.
                    Cap(v, c, tris, at, 7f + 5f * Rnd() - s, col * (0.85f + 0.1f * s), col * 0.7f, face - 1.7f, face + 1.7f, 0.05f, rng, false);
                }
                caps++;
            }
            // The caps are emitted with tris, which Cap filled for collision.
            Emit(parent, "Arena Wall Caps", v, c, true, tris);

            var vv = new List<Vector3>(); var vc = new List<Color>();
            Color vineDark = Hex("3f7a52"), vineLight = Hex("4f9a62");
            foreach (Ledge ledge in Ledges)
            {
                // Five vines per ledge, across 90% of its span; at u = 0 the root is at R - 0.95
                // depth, and at the span ends at R - 0.5 depth.
                for (int k = 0; k < 5; k++)
                {
                    float u = Rnd() - 0.5f;
                    var at = P(ledge.a + u * ledge.span * 0.9f,
                        R - ledge.depth * (0.5f + 0.45f * Mathf.Cos(u * Mathf.PI)) * (ledge.big ? 0.9f : 0.95f),
                        ledge.y - (ledge.big ? 3.6f : Lip(ledge.depth) + 0.2f));
                    // The first vine on each ledge gets the last flag set.
                    Cavern.Strand(vv, vc, at, 5f + 14f * Rnd(), 0.09f, vineDark, vineLight, rng, k == 0);
                }
            }
            // 46 strands hang from 390 to 450 up the wall, and every fifth gets the flag.
            for (int k = 0; k < 46; k++)
            {
                float az = Rnd() * Mathf.PI * 2f;
                float y = 390f + Rnd() * 60f;
                Cavern.Strand(vv, vc, WallPoint(az, y, 2.5f), 8f + 22f * Rnd(), 0.1f, vineDark, vineLight, rng, k % 5 == 0);
            }
            // Vines are emitted with the flag off and no collision list.
            Emit(parent, "Wall Vines", vv, vc, false, null);
            return caps;
        }
    }
}
