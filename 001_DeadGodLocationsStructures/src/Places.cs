/*
 * Builds decorated landmark places such as rest camps, altars, enemy camps, lairs, merchant
 * stalls, caches and ruins, plus totems, beast skulls, dead trees and rubble, by issuing shape,
 * box, ball and cylinder calls to a Kit. Each place method picks a layout from its variant number,
 * and any value other than 1 or 2 (0 included) is handed to the matching Buildings method.
 * Kit.Place re-anchors the pieces that follow, so Place has to come before the pieces meant for
 * that spot. The random generator is drawn from in a fixed order, so adding, removing or
 * reordering draws changes every later choice from the same seed.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>Dressing/placement helpers and the larger places: camps, altars, lairs, merchant yard, caches, ruins, dead trees.</summary>
public static class Places
{
    const double PI = Math.PI, TAU = Math.PI * 2;
    static Col C(string hex) => Col.Html(hex);
    static Vec3 V(double x, double y, double z) => new(x, y, z);

    /// <summary>
    /// Shared palette. The four-argument colours carry an alpha as their last value, used here for
    /// the faint glow pieces.
    /// </summary>
    static readonly Col BONE = Col.Html("e2dccb");
    static readonly Col CLOTH_RED = Col.Html("8a3b32");
    static readonly Col GLOW_BLUE = new(0.55, 0.85, 1, 0.2);
    static readonly Col GLOW_GREEN = new(0.5, 1, 0.6, 0.25);
    static readonly Col B_BONE = Col.Html("e6dfcc");
    static readonly Col B_OLD = Col.Html("a8987a");
    static readonly Col B_DARK = Col.Html("161214");
    static readonly Col B_HORN = Col.Html("4a4038");

    // ---------------------------------------------------------------- Rest

    public static void Rest(Kit kit, GodotRng rng, long variant)
    {
        if (variant == 1) // rock overhang + bedrolls
        {
            // The random yaw turns the whole camp, so the later positions are local offsets inside
            // that turned frame.
            kit.Place(V2.ZERO, rng.Rf() * TAU);
            kit.Ball(4.6, Col.Html("77706a"), V(0, 3.6, -4.2), V(1.6, 0.8, 1));
            kit.Ball(3.0, Col.Html("6a645d"), V(-5, 1.4, -3.6), V(1, 1, 1.1));
            kit.Ball(2.6, Col.Html("837b72"), V(5.2, 1.2, -3.8), V(1.1, 0.9, 1));
            // The rock balls get one combined collision box, composed with kit.Base so it follows
            // the same placement and yaw as the rocks drawn just before it.
            kit.Solids.Add((V(13, 4, 5), kit.Base * new Xf(Basis.IDENTITY, V(0, 2, -4.6))));
            Buildings.Campfire(kit);
            // Two bedrolls, one either side of the fire, each yawed by side * 0.1, which comes to
            // plus or minus 0.26 rad so they sit slightly splayed.
            foreach (double side in new[] { -2.6, 2.6 })
            {
                kit.Box(V(0.9, 0.16, 2.0), side < 0 ? Col.Html("a04a3a") : C(""),
                    V(side, 0.08, -1.6), false, V(0, side * 0.1, 0));
            }
            // Log pile made from integer division and modulo: i = 0..2 form the bottom row at y
            // 0.15 and z -1, -0.7, -0.4, and i = 3 and 4 stack at y 0.41 over the first two.
            for (int i = 0; i < 5; i++)
            {
                kit.Cylinder(0.14, 0.14, 1.2, 5, Buildings.WOOD,
                    V(4.2, 0.15 + 0.26 * (i / 3), -1 + 0.3 * (i % 3)), false, V(0, 0, PI / 2));
            }
            // Re-anchoring here moves the lantern post away from the camp centre, and it takes no
            // yaw argument.
            kit.Place(new V2(3.5, 4.5));
            kit.Cylinder(0.12, 0.12, 3.6, 5, Buildings.DARK_WOOD, V(0, 1.8, 0));
            kit.Box(V(0.45, 0.55, 0.45), new Col(1, 0.82, 0.45, 0.3), V(0, 3.7, 0));
        }
        else if (variant == 2) // raised platform with a fire on top
        {
            kit.Place(V2.ZERO, rng.Rf() * TAU);
            // Four stilts at the platform corners. They are 3.2 tall and centred at y 1.6, so
            // their tops meet the deck centred at y 3.3.
            foreach (var p in new[] { V(-2.2, 1.6, -2.2), V(2.2, 1.6, -2.2), V(-2.2, 1.6, 2.2), V(2.2, 1.6, 2.2) })
                kit.Cylinder(0.2, 0.2, 3.2, 5, Buildings.DARK_WOOD, p, true);
            kit.Box(V(5.2, 0.25, 5.2), Buildings.WOOD, V(0, 3.3, 0), true);
            // Ramp board, tilted 0.82 rad about x so it runs from the ground up to the deck edge.
            kit.Box(V(0.9, 0.12, 4.4), Buildings.WOOD, V(0, 1.65, 4.2), true, V(0.82, 0, 0));
            kit.Cylinder(0.8, 0.55, 0.5, 6, C(""), V(0, 3.7, 0));
            kit.Cylinder(0.6, 0.0, 1.8, 5, Buildings.FIRE, V(0, 4.8, 0));
            kit.Smoke(V(0, 5.6, 0));
            for (int i = 0; i < 3; i++)
                kit.Cylinder(0.45, 0.45, 1.0, 8, C(""), V(-1 + i * 1.0, 0.5, -0.6), true);
            kit.Place(new V2(5, 1), 0.6);
            kit.Cylinder(0.3, 0.3, 2.4, 6, Buildings.WOOD, V(0, 0.3, 0), true, V(PI / 2, 0, 0));
        }
        else
        {
            Buildings.RestCamp(kit, rng);
        }
    }

    // ---------------------------------------------------------------- Altar

    public static void Altar(Kit kit, GodotRng rng, long variant)
    {
        if (variant == 1) // bone spire with leaning spikes
        {
            kit.Place(V2.ZERO);
            kit.Cylinder(4.8, 5.2, 0.35, 10, Buildings.DARK_STONE, V(0, 0.17, 0), true);
            kit.Cylinder(0.9, 0.5, 6.5, 6, BONE, V(0, 3.4, 0), true);
            // Six bone spikes spaced evenly with up to 0.2 rad of jitter. Each tilt axis is built
            // from the spike's own angle, so every spike leans along its own direction around the
            // spire.
            for (int i = 0; i < 6; i++)
            {
                double a = TAU * i / 6 + rng.Rr(-0.2, 0.2);
                double topY = rng.Rr(5.0, 7.5);
                kit.Cylinder(0.30, 0.08, 4.2, 5, BONE,
                    V(Math.Cos(a) * 1.6, topY, Math.Sin(a) * 1.6), false, V(Math.Sin(a) * 0.9, 0, -Math.Cos(a) * 0.9));
                // The glow balls sit farther out than the spike bases (radius 3.0 against 1.6) and
                // 0.4 above each spike's drawn height, near where the lean carries the tips.
                kit.Ball(0.32, GLOW_BLUE, V(Math.Cos(a) * 3.0, topY + 0.4, Math.Sin(a) * 3.0));
            }
            kit.Box(V(1.8, 0.7, 1.1), Buildings.STONE, V(0, 0.7, 2.6), true);
            kit.Ball(0.3, GLOW_BLUE, V(0, 1.3, 2.6));
            kit.Cylinder(0.12, 0.02, 8, 5, new Col(0.6, 0.9, 1, 0.55), V(0, 11, 0));
        }
        else if (variant == 2) // stepped obelisk
        {
            kit.Place(V2.ZERO);
            kit.Cylinder(4.4, 4.8, 0.5, 8, Buildings.STONE, V(0, 0.25, 0), true);
            kit.Cylinder(3.0, 3.2, 0.5, 8, Buildings.DARK_STONE, V(0, 0.75, 0));
            kit.Cylinder(1.1, 0.5, 9, 4, Buildings.DARK_STONE, V(0, 5.5, 0), true);
            kit.Cylinder(0.5, 0.0, 1.4, 4, GLOW_BLUE, V(0, 10.7, 0));
            for (int i = 0; i < 8; i++)
            {
                double a = TAU * i / 8;
                // Eight glow orbs ring the obelisk. Their height 4.0 + 1.8·sin(2a) steps through
                // 4.0, 5.8, 4.0, 2.2 and repeats, because 2a advances by a quarter turn each time.
                kit.Ball(0.30, GLOW_BLUE, V(Math.Cos(a) * 2.6, 4.0 + 1.8 * Math.Sin(a * 2), Math.Sin(a) * 2.6), V(0.6, 1.5, 0.6));
            }
            for (int i = 0; i < 4; i++)
            {
                double a = TAU * i / 4 + 0.4;
                // Four flat slabs at radius 6.5, offset 0.4 rad from the axes. The yaw -a + PI/2
                // turns each slab according to its angle around the centre.
                kit.Box(V(1.0, 0.2, 2.2), Buildings.STONE, V(Math.Cos(a) * 6.5, 0.1, Math.Sin(a) * 6.5), false, V(0, -a + PI / 2, 0));
            }
            kit.Cylinder(0.12, 0.02, 8, 5, new Col(0.6, 0.9, 1, 0.55), V(0, 15, 0));
        }
        else
        {
            Buildings.Altar(kit, rng);
        }
    }

    // ---------------------------------------------------------------- Enemy camp

    public static void EnemyCamp(Kit kit, GodotRng rng, V2 toward, long variant)
    {
        if (variant == 1) // tower + tents
        {
            kit.Place(V2.ZERO);
            Buildings.Tower(kit, 8.0);
            kit.Box(V(2.4, 1.5, 0.06), Col.Html("b0392e"), V(1.6, 10.5, 0));
            for (int i = 0; i < 10; i++)
            {
                double a = TAU * i / 10;
                // Slots within 0.4 rad of the toward direction are skipped, which leaves an
                // opening. Slots are 0.628 rad apart, so one exactly on toward drops only itself,
                // while toward falling midway (0.314 from both) drops two.
                if (Math.Abs(GX.angle_difference(a, GX.Angle(toward))) < 0.4) continue;
                kit.Place(V2.FromAngle(a) * 11.5, -a);
                for (int k = 0; k < 3; k++)
                    kit.Cylinder(0.16, 0.0, 3.0, 4, Buildings.DARK_WOOD, V(-1 + k, 0.9, 0), false, V(0.9, 0, 0));
                kit.Cylinder(0.14, 0.14, 3.4, 5, Buildings.DARK_WOOD, V(0, 0.5, -0.6), true, V(0, 0, PI / 2));
            }
            for (int s = 0; s < 2; s++)
            {
                // Two tents behind the camp, on the side opposite toward, 0.7 rad either side of
                // it. The (s * 2 - 1) term maps s = 0, 1 to -1, +1.
                V2 p = V2.FromAngle(GX.Angle(toward) + Math.PI + (s * 2 - 1) * 0.7) * 6.5;
                // Atan2 of the negated position yaws each tent according to the direction back to
                // the camp centre.
                kit.Place(p, Math.Atan2(-p.x, -p.y));
                // The second tent is darkened by 0.12 and the first not at all, so the pair differ
                // in shade.
                kit.Roof(V(3.8, 2.6, 4.6), CLOTH_RED.Darkened(0.12 * s), V(0, 1.3, 0), Vec3.ZERO, "tent");
                kit.Solids.Add((V(3.2, 2.4, 4.2), kit.Base * new Xf(Basis.IDENTITY, V(0, 1.2, 0))));
            }
            // The campfire sits 5 units along toward, inside the opening left in the ring of
            // tents.
            kit.Place(V2.FromAngle(GX.Angle(toward)) * 5.0);
            Buildings.Campfire(kit);
        }
        else if (variant == 2) // broken stone walls
        {
            for (int i = 0; i < 6; i++)
            {
                double a = TAU * i / 6 + rng.Rr(-0.2, 0.2);
                // Same opening rule as the tower camp, with a 0.45 rad window over six jittered
                // wall slots.
                if (Math.Abs(GX.angle_difference(a, GX.Angle(toward))) < 0.45) continue;
                kit.Place(V2.FromAngle(a) * 10.5, -a + PI / 2);
                double h = rng.Rr(2.4, 5.0);
                // Each wall's height is random and its box is centred at h/2, so the base rests at
                // ground level. The dark cap block sits on top and is shifted to one end.
                kit.Box(V(6, h, 1.1), Buildings.STONE, V(0, h * 0.5, 0), true);
                kit.Box(V(2, 1.0, 1.1), Buildings.DARK_STONE, V(-2, h + 0.5, 0));
                // Banners hang only on even-numbered slots, and a skipped slot loses its banner
                // too.
                if (i % 2 == 0) kit.Box(V(1.6, 2.4, 0.06), Col.Html("b0392e"), V(1, h - 1.0, 0.6));
            }
            kit.Place(V2.ZERO);
            Buildings.Campfire(kit);
            // weapon rack
            kit.Place(new V2(4, -3), 0.4);
            // Six thin poles on a 0.9 ring, capped by the two discs below, one at the top and one
            // at the ground.
            for (int i = 0; i < 6; i++)
            {
                double a = TAU * i / 6;
                kit.Cylinder(0.06, 0.06, 2.4, 4, C(""), V(Math.Cos(a) * 0.9, 1.2, Math.Sin(a) * 0.9));
            }
            kit.Cylinder(1.0, 1.0, 0.15, 6, C(""), V(0, 2.45, 0));
            kit.Cylinder(1.0, 1.0, 0.15, 6, C(""), V(0, 0.08, 0), true);
            // enemy banner pole
            kit.Place(new V2(-4.5, 2.5));
            kit.Cylinder(0.14, 0.10, 9, 5, Buildings.DARK_WOOD, V(0, 4.5, 0), true);
            kit.Box(V(2.2, 1.4, 0.06), Col.Html("b0392e"), V(1.2, 8.0, 0));
        }
        else
        {
            Buildings.EnemyCamp(kit, rng, toward);
        }
    }

    // ---------------------------------------------------------------- Lair

    public static void Lair(Kit kit, GodotRng rng, V2 toward, long variant)
    {
        // Variant 2 has no layout of its own and is drawn as the bone cairn.
        if (variant == 2) variant = 1;
        if (variant == 1) // bone cairn
        {
            kit.Place(V2.ZERO);
            // Fourteen poles ring radius 5.5. Every third (i = 0, 3, 6, 9, 12) is bone and the
            // rest dark wood. The random dip adds to the yaw, varying each pole's lean around the
            // ring.
            for (int i = 0; i < 14; i++)
            {
                double a = TAU * i / 14;
                double len = rng.Rr(4.0, 6.0);
                double dip = rng.Rr(0.6, 1.1);
                kit.Cylinder(0.35, 0.25, len, 5, i % 3 == 0 ? BONE : Buildings.DARK_WOOD,
                    V(Math.Cos(a) * 5.5, 0.9, Math.Sin(a) * 5.5), i % 2 == 0, V(PI / 2 - 0.35, -a + dip, 0));
            }
            for (int i = 0; i < 4; i++)
            {
                double a = TAU * i / 4 + 0.5;
                kit.Ball(0.8, GLOW_GREEN, V(Math.Cos(a) * 1.6, 0.8, Math.Sin(a) * 1.6), V(0.8, 1.2, 0.8));
            }
            kit.Cylinder(4.6, 4.9, 0.5, 10, C(""), V(0, 0.2, 0));
            // Six loose bones scattered on the positive-z side only, x in -8..8 and z in 6.5..9,
            // each lying flat with a random yaw.
            for (int i = 0; i < 6; i++)
            {
                double len = rng.Rr(0.8, 1.8);
                kit.Cylinder(0.08, 0.05, len, 4, BONE,
                    V(rng.Rr(-8, 8), 0.12, rng.Rr(6.5, 9)), false, V(PI / 2, rng.Rf() * TAU, 0));
            }
        }
        else
        {
            Buildings.Lair(kit, rng, toward);
        }
        // Every nonzero variant gets the totem, including values passed to Buildings.Lair. It
        // stands 15 units out along toward, rotated 0.55 rad off it.
        if (variant != 0)   // totem marker just past the perimeter
        {
            kit.Place(toward.Rotated(0.55) * 15.0, Math.Atan2(toward.x, toward.y));
            Totem(kit, rng, Buildings.DARK_WOOD);
        }
    }

    // ---------------------------------------------------------------- Merchant

    public static void Merchant(Kit kit, GodotRng rng, Col tone, long variant)
    {
        if (variant == 1) // domed round trader
        {
            kit.Place(V2.ZERO, rng.Rf() * TAU);
            kit.Cylinder(4.2, 4.2, 2.2, 8, C(""), V(0, 1.1, 0), true);
            kit.Cylinder(4.6, 0.2, 2.8, 8, Col.Html("d9b040"), V(0, 3.6, 0));
            kit.Cylinder(0.08, 0.08, 2.0, 4, Buildings.DARK_WOOD, V(0, 5.8, 0));
            kit.Box(V(1.4, 0.8, 0.05), Col.Html("e2b93a"), V(0.7, 6.3, 0));
            kit.Box(V(2.2, 2.0, 0.3), C(""), V(0, 1.0, 4.1));
            kit.Box(V(3.0, 0.06, 4.0), Col.Html("a04a3a"), V(0, 0.05, 6.2));
            var crates = new[] { Buildings.WOOD, Col.Html("8a6844"), C("") };
            // Crates at x -3, 0, 3. The modulo binds before the multiply, so z runs 5.6, 6.4, 5.6
            // and the middle crate sits back.
            for (int i = 0; i < 3; i++)
                kit.Box(V(1.0, 0.8, 0.8), crates[i], V(-3.0 + i * 3.0, 0.4, 5.6 + i % 2 * 0.8), true);
            // lantern on a post
            kit.Cylinder(0.12, 0.12, 3.4, 5, Buildings.DARK_WOOD, V(3.2, 1.7, 7));
            kit.Box(V(0.45, 0.55, 0.45), new Col(1, 0.82, 0.45, 0.3), V(3.2, 3.5, 7));
        }
        else if (variant == 2) // open awning stall
        {
            kit.Place(V2.ZERO, rng.Rf() * TAU);
            kit.Box(V(7, 0.5, 6), Buildings.WOOD, V(0, 0.25, 0), true);
            foreach (Vec3 p in new[] { V(-3.2, 0, -2.7), V(3.2, 0, -2.7), V(-3.2, 0, 2.7), V(3.2, 0, 2.7) })
            {
                kit.Cylinder(0.12, 0.12, 3.6, 5, Buildings.DARK_WOOD, p + V(0, 1.8, 0));
                kit.Box(V(0.4, 0.5, 0.4), new Col(1, 0.82, 0.45, 0.3), p + V(0, 3.7, 0));
            }
            kit.Roof(V(7.4, 1.4, 6.4), Col.Html("d9b040"), V(0, 4.3, 0), Vec3.ZERO, "awning");
            kit.Box(V(4, 0.95, 1.0), Buildings.DARK_WOOD, V(0, 0.97, 1.6), true);
            // The caller's tone becomes the last of five wares, so the stall shows the colour it
            // was given. The balls step 0.7 apart from x -1.4 to 1.4.
            var stock = new[] { Col.Html("c8553d"), Col.Html("d9b040"), Col.Html("6f9440"), C(""), tone };
            for (int i = 0; i < 5; i++)
                kit.Ball(0.2, stock[i], V(-1.4 + i * 0.7, 1.6, 1.6));
            for (int i = 0; i < 3; i++)  // sacks
                kit.Ball(0.6, Col.Html("b89c58"), V(-2.2 + i * 1.2, 0.9, -1.6), V(1, 0.7, 1.2));
        }
        else
        {
            Buildings.Merchant(kit, rng, tone);
        }
    }

    // ---------------------------------------------------------------- Cache

    public static void Cache(Kit kit, GodotRng rng, long variant)
    {
        if (variant == 1) // tipped-over cart
        {
            kit.Place(V2.ZERO, rng.Rf() * TAU);
            // Cart bed rolled 0.55 rad about z. One wheel lies flat on the ground, and the other
            // is turned PI/2 + 0.55 so it stays upright against the tilted bed.
            kit.Box(V(2.0, 0.5, 3.6), Buildings.WOOD, V(0, 0.9, 0), true, V(0, 0, 0.55));
            kit.Cylinder(0.65, 0.65, 0.14, 8, Buildings.DARK_WOOD, V(1.8, 0.1, 1.6));
            kit.Cylinder(0.65, 0.65, 0.14, 8, Buildings.DARK_WOOD, V(-0.9, 1.4, -1.2), false, V(0, 0, PI / 2 + 0.55));
        }
        else if (variant == 2) // small grave with a marker
        {
            kit.Place(V2.ZERO, rng.Rf() * TAU);
            // Marker post with two short angled arms and a skull and bone at its foot, set near
            // the back of the plot.
            kit.Cylinder(0.35, 0.18, 4.2, 5, C(""), V(0, 2.1, -1.2), true);
            kit.Cylinder(0.14, 0.04, 2.2, 4, C(""), V(0.7, 3.8, -1.2), false, V(0, 0, -0.9));
            kit.Cylinder(0.14, 0.04, 1.8, 4, C(""), V(-0.6, 3.3, -1.2), false, V(0, 0, 0.8));
            kit.Ball(0.28, BONE, V(0, 0.75, -0.6), V(1, 0.9, 1.1));
            kit.Box(V(0.6, 0.7, 0.3), BONE, V(0, 0.35, -0.75), false, V(-0.3, 0, 0));
            kit.Box(V(0.1, 1.4, 0.04), C(""), V(-1.2, 0.6, 0.3), false, V(0, 0, 0.15));
            kit.Box(V(0.5, 0.08, 0.08), Col.Html("c9a23a"), V(-1.3, 1.2, 0.3), false, V(0, 0, 0.15));
        }
        else
        {
            Buildings.Cache(kit, rng);
        }
    }

    // ---------------------------------------------------------------- Ruins

    public static void Ruins(Kit kit, GodotRng rng)
    {
        kit.Place(V2.ZERO, rng.Rf() * TAU);
        // collapsed floor strip
        for (int i = 0; i < 5; i++)
            for (int k = 0; k < 4; k++)
            {
                // Each of the 5 x 4 floor tiles survives with probability 0.75. The shade (i + k)
                // % 3 cycles darkening through 0, 0.08 and 0.16 in diagonal bands.
                if (rng.Rf() < 0.75)
                    kit.Box(V(2.9, 0.2, 2.9), Buildings.STONE.Darkened(0.08 * ((i + k) % 3)),
                        V(-6 + i * 3, 0.1, -4.5 + k * 3));
            }
        // two rows of pillars, mixed heights
        for (int i = 0; i < 5; i++)
            foreach (double z in new[] { -6.6, 6.6 })
            {
                // Pillar heights are random in 1.6..6.5. Only those above 5.2 get a capital, set
                // on top at h + 0.2.
                double h = rng.Rr(1.6, 6.5);
                kit.Cylinder(0.6, 0.5, h, 6, Buildings.STONE, V(-6 + i * 3, h * 0.5, z), true);
                if (h > 5.2) kit.Box(V(1.5, 0.4, 1.5), Buildings.DARK_STONE, V(-6 + i * 3, h + 0.2, z));
            }
        // back gate + arc of shrinking slabs
        foreach (double z in new[] { -2.0, 2.0 })
            kit.Box(V(1.2, 6.0, 1.4), Buildings.STONE, V(9.5, 3.0, z), true);
        kit.Box(V(1.4, 1.2, 5.6), Buildings.DARK_STONE, V(9.5, 6.6, 0));
        // Nine slabs take nine twelfths of a circle, angles 0 to 240 degrees, which leaves the arc
        // open. Heights fall from 7.0 to 2.2 (7.0 - 8 · 0.6).
        for (int i = 0; i < 9; i++)
        {
            double a = TAU * i / 12;
            double h = 7.0 - i * 0.6;
            kit.Box(V(2.0, h, 0.9), Buildings.STONE.Darkened(0.06 * (i % 2)),
                V(-10.5 + Math.Cos(a) * 3.4, h * 0.5, Math.Sin(a) * 3.4), true, V(0, -a + PI / 2, 0));
        }
    }

    // ---------------------------------------------------------------- Totem

    static List<Vec3> L(params Vec3[] p) => new(p);

    /// <summary>Skull-on-pole marker with a crossbar and hanging horns.</summary>
    public static void Totem(Kit kit, GodotRng rng, Col wood)
    {
        // The pole is a smoothed, slightly crooked four-point spine with tapering radii, starting
        // 0.3 below ground and rising to 4.7.
        kit.Shape(
            Shapes.Tube(Shapes.Smooth(L(V(0, -0.3, 0), V(0.12, 1.6, 0.05), V(-0.08, 3.2, -0.04), V(0.05, 4.7, 0)), 3),
                new[] { 0.16, 0.13, 0.11, 0.07 }, 5, 1.0),
            wood.Darkened(0.15), Xf.IDENTITY, wood, 0.035);
        kit.Shape(Shapes.Tube(L(V(-0.75, 3.75, 0), V(0, 3.6, 0), V(0.7, 3.35, 0)), new[] { 0.06, 0.08, 0.06 }, 4, 1.0), wood);
        // Two horns hang from the crossbar. The offset 3.6 - s * 0.13 gives y 3.73 on the left and
        // 3.47 on the right, following the crossbar's downward slope from 3.75 to 3.35.
        foreach (double s in new[] { -1.0, 1.0 })
        {
            double len = rng.Rr(0.7, 1.3);
            Vec3 o = V(s * 0.55, 3.6 - s * 0.13, 0);
            var horn = Shapes.Tube(L(o, o + V(0.03, -len * 0.5, 0.04), o + V(-0.02, -len, 0)),
                new[] { 0.13, 0.11, 0.02 }, 4, 0.15);
            kit.Shape(horn, C("").Darkened(rng.Rr(0, 0.2)), Xf.IDENTITY, C("5c2620"), 0.035);
        }
        // The skull is scaled to 0.24, pitched 0.25 rad and set at y 4.75, on the pole's top at
        // 4.7. It gets no jaw.
        Skull(kit, new Xf(Basis.FromEuler(V(0.25, 0, 0)).Scaled(Vec3.ONE * 0.24), V(0, 4.75, -0.1)), rng, jaw: false);
    }

    /// <summary>Horned beast skull, optionally with its lower jaw.</summary>
    public static void Skull(Kit kit, Xf at, GodotRng rng, bool jaw)
    {
        // The cranium is a blob whose radius grows by up to 0.15 toward -z, so the back is wider.
        // It is stretched 1.3 upward, squashed 0.75 downward and scaled 1.85 along z. For dir =
        // (0, 1, 0) the point is (0, 1.3, 0), and the ripple is 1 there because sin(0) = 0.
        kit.Shape(Shapes.Blob(6, 10, dir =>
        {
            double r = 1.55 + 0.15 * GD.maxf(-dir.z, 0);
            double y = dir.y * (dir.y > 0 ? 1.3 : 0.75);
            double wob = 1 + 0.05 * Math.Sin(dir.x * 7) * Math.Sin(dir.z * 5 + 1);
            return new Vec3(dir.x * r, y, dir.z * 1.85) * wob;
        }), B_OLD, at, B_BONE, 0.035);
        // The snout runs along +z from 0.9 to 4.5, thinning from radius 1.3 to 0.5 and dipping
        // slightly.
        kit.Shape(Shapes.Tube(L(V(0, -0.05, 0.9), V(0, -0.2, 2.2), V(0, -0.32, 3.5), V(0, -0.42, 4.5)),
            new[] { 1.3, 1.05, 0.8, 0.5 }, 7, 0.62), B_BONE.Darkened(0.04), at, B_BONE, 0.035);
        foreach (double s in new[] { -1.0, 1.0 })
        {
            kit.Shape(Shapes.Tube(Shapes.Smooth(L(V(s * 0.35, 0.72, 1.55), V(s, 0.95, 1.35), V(s * 1.6, 0.55, 0.75)), 3),
                new[] { 0.2, 0.26, 0.16 }, 5, 1.0), B_BONE, at);
            kit.Shape(Shapes.Tube(Shapes.Smooth(L(V(s * 1.55, -0.2, 0.3), V(s * 1.5, -0.35, 1.5), V(s, -0.4, 2.4)), 3),
                new[] { 0.24, 0.2, 0.14 }, 5, 1.0), B_OLD, at, B_BONE, 0.035);
            // Two dark lumps per side, one at the eye position (±0.98, 0.2, 1.28) and one at the
            // nostril position (±0.2, -0.12, 4.25) near the snout tip.
            kit.Shape(Shapes.Lump(V(0.5, 0.42, 0.5), 0, 0, 3, 7), B_DARK, at * new Xf(Basis.IDENTITY, V(s * 0.98, 0.2, 1.28)), B_DARK, 0);
            kit.Shape(Shapes.Lump(V(0.2, 0.18, 0.36), 0, 0, 3, 6), B_DARK, at * new Xf(Basis.IDENTITY, V(s * 0.2, -0.12, 4.25)), B_DARK, 0);
            // Seven teeth per side run from the back of the jaw to the snout (t = i / 6). Tooth 5
            // is a fang, 0.95 long with a 0.2 base, against 0.34..0.5 for the rest.
            for (int i = 0; i < 7; i++)
            {
                double t = i / 6.0;
                double len = i == 5 ? 0.95 : GD.lerpf(0.34, 0.5, t);
                Vec3 q = V(s * GD.lerpf(1.02, 0.42, t), GD.lerpf(-0.82, -0.95, t), GD.lerpf(1.5, 4.3, t));
                kit.Shape(Shapes.Tube(L(q, q + V(s * 0.04, -len, 0.05)), new[] { i != 5 ? 0.13 : 0.20, 0.02 }, 4, 1),
                    B_BONE, at, C("f4efe2"), 0.035);
            }
            var horn0 = Shapes.Smooth(L(V(s * 0.95, 0.85, -0.4), V(s * 2.2, 1.5, -1.0), V(s * 3.0, 2.5, -2.4), V(s * 2.7, 3.6, -3.8), V(s * 2.0, 4.2, -4.4)), 3);
            // Because && short-circuits, Rf is drawn only for the right horn, so each skull
            // consumes exactly one draw. The right horn keeps only a slice of its curve half the
            // time and gets a lighter tip colour.
            if (s > 0 && rng.Rf() < 0.5)
                kit.Shape(Shapes.Tube(Shapes.Slice(horn0, 0, 6), new[] { 0.5, 0.42, 0.36 }, 6, 1.0), B_BONE.Darkened(0.1), at, B_HORN.Lightened(0.25), 0.035);
            else
                kit.Shape(Shapes.Tube(horn0, new[] { 0.5, 0.42, 0.30, 0.16, 0.03 }, 6, 1.0), B_BONE.Darkened(0.1), at, B_HORN, 0.035);
        }
        // With no jaw requested, nothing below is drawn and no further random draws happen.
        if (!jaw) return;
        // The jaw frame is offset down and back from the skull and tilted slightly, so the jaw
        // hangs apart from the upper teeth.
        Xf jj = at * new Xf(Basis.FromEuler(V(0.12, 0.16, -0.05)), V(0.35, -1.2, 0.3));
        foreach (double s in new[] { -1.0, 1.0 })
        {
            kit.Shape(Shapes.Tube(Shapes.Smooth(L(V(s * 1.35, 0.75, -0.3), V(s * 1.3, -0.1, 0.2), V(s * 0.95, -0.2, 2.2), V(s * 0.18, -0.15, 4.1)), 3),
                new[] { 0.24, 0.30, 0.24, 0.20 }, 5, 0.7), B_OLD, jj, B_BONE, 0.035);
            for (int i = 0; i < 6; i++)
            {
                double t = i / 5.0;
                Vec3 q = V(s * GD.lerpf(1.02, 0.3, t), GD.lerpf(0, 0.02, t), GD.lerpf(1.2, 3.9, t));
                // Lower teeth point upward. Tooth 4 of six is a 0.75 tusk and the others are 0.36.
                kit.Shape(Shapes.Tube(L(q, q + V(0, i == 4 ? 0.75 : 0.36, 0)), new[] { 0.12, 0.02 }, 4, 1),
                    B_BONE, jj, C("f4efe2"), 0.035);
            }
        }
    }

    // ---------------------------------------------------------------- Dead trees (outside rim)

    public static void DeadTrees(Kit kit, GodotRng rng, int count, double near, double far)
    {
        Col wood = C("");
        for (int i = 0; i < count; i++)
        {
            // Trees share the ring evenly by slot, each jittered by up to 0.3 of a slot, with a
            // distance drawn uniformly between near and far.
            var at = V2.FromAngle(TAU * (i + rng.Rr(-0.3, 0.3)) / count) * rng.Rr(near, far);
            kit.Place(at, rng.Rf() * TAU);
            double h = rng.Rr(5.0, 9.0);
            Vec3 lean = new((float)rng.Rr(-1.2, 1.2), 0, (float)rng.Rr(-1.2, 1.2));
            // The trunk starts 0.5 below ground. Its lean offset grows through 0.2, 0.7 and the
            // full amount at the top, so the trunk bends progressively rather than tilting
            // straight.
            var trunk = Shapes.Smooth(L(V(0, -0.5, 0), V(0, h * 0.35, 0) + lean * 0.2, V(0, h * 0.7, 0) + lean * 0.7, V(0, h, 0) + lean), 3);
            kit.Shape(Shapes.Tube(trunk, new[] { 0.5, 0.36, 0.24, 0.07 }, 6, 1.0), wood.Darkened(0.2), Xf.IDENTITY, wood.Lightened(0.1), 0.035);
            // One upright collision block per tree, covering the unleaned trunk height.
            kit.Block(V(0.9, h, 0.9), V(0, h * 0.5, 0));
            long branches = rng.RandiRange(3, 5);
            for (long k = 0; k < branches; k++)
            {
                // Branches start at a random smoothed trunk point, skipping the first three and
                // the last, so none grow from the base or the very tip.
                var p = trunk[(int)rng.RandiRange(3, trunk.Count - 2)];
                // The y component of 0.3..0.9 keeps every branch aimed upward. The curve's end
                // then rises a further len * 0.35.
                Vec3 aim = new((float)rng.Rr(-1, 1), (float)rng.Rr(0.3, 0.9), (float)rng.Rr(-1, 1));
                Vec3 dir = aim.Normalized();
                double len = rng.Rr(1.6, 3.6);
                var br = Shapes.Smooth(L(p, p + dir * len * 0.5 + V(0, 0.2, 0), p + dir * len + V(0, len * 0.35, 0)), 3);
                kit.Shape(Shapes.Tube(br, new[] { 0.16, 0.1, 0.03 }, 4, 1.0), wood, Xf.IDENTITY, wood.Lightened(0.15), 0.035);
            }
        }
    }

    // ---------------------------------------------------------------- Rubble (avenue shoulders)

    public static void Rubble(Kit kit, GodotRng rng, Col rock, V2 face, double wide, double lng, double back, double gap, int count)
    {
        // side is face turned a quarter turn, giving a local x axis across the avenue while face
        // is its z axis.
        V2 side = new(face.y, -face.x);
        for (int i = 0; i < count; i++)
        {
            double a = TAU * i / count + rng.Rr(-0.1, 0.1);
            // Rocks sit on an ellipse, half-width wide across and lng along face, pulled back by
            // back. Slots near a = PI/2, the point farthest along face, are dropped. With count 12
            // and gap 0.5, the slot at PI/2 goes, and a neighbour 0.52 away is dropped only if its
            // ±0.1 jitter brings it under 0.5.
            if (Math.Abs(GX.angle_difference(a, Math.PI / 2)) < gap) continue;
            double x = Math.Cos(a) * wide * rng.Rr(0.9, 1.15);
            double z = -back + Math.Sin(a) * lng * rng.Rr(0.9, 1.1);
            kit.Place(side * x + face * z, rng.Rf() * TAU);
            Vec3 sz = new((float)rng.Rr(1.2, 3.4), (float)rng.Rr(0.8, 2.4), (float)rng.Rr(1.2, 3));
            var mesh = Shapes.Chisel(rng, sz, 7, 5, 8);
            Col c = rock.Darkened(rng.Rr(0.05, 0.3));
            kit.Shape(mesh, c, new Xf(Basis.IDENTITY, V(0, sz.y * 0.2, 0)), rock.Lightened(0.08), 0.035);
            // Only rocks wider than 2.4 get a collision block, enlarged 1.4 times.
            if (sz.x > 2.4) kit.Block(sz * 1.4, V(0, sz.y * 0.3, 0));
        }
    }
}
