/*
 * Turns the location's path polylines into one ribbon mesh draped on the terrain, and decides
 * which wooden bridges the forest keeps. BuildPaths lays a row of six points across each path
 * sample, heights taken from data.HeightAt plus a small lift. It then joins consecutive rows into
 * five coloured lanes. Segments over decks or liquid are skipped, and every path goes into a
 * single "path" piece, or none.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;
using GD = DeadGodLocations.Gen.GD;
using GN = DeadGodLocations.Gen.GodotNoise;
using LD = DeadGodLocations.Gen.LocationData;

namespace DeadGodLocations.Structures;

using P = Piece;
using static GX;
using static RngX;

public static partial class Structures
{
    private const double PI = 3.141592653589793;
    private const double TAU = 6.283185307179586;

    /// <summary>
    /// Every stone or sky bridge is built, and a wooden one where this holds: outside the forest
    /// always, in the forest while fewer than two stone or sky bridges are shorter; ties in length
    /// go to list order.
    /// </summary>
    public static bool KeepsWoodenBridge(LD data, Bridge bridge)
    {
        // Outside the "Лес" title every wooden bridge stays.
        if (data.Title != "Лес") return true;
        double length = (bridge.To - bridge.From).Length();
        int shorter = 0;
        // Bridges of equal length count only when earlier in data.Bridges, so two of one length
        // never both count each other. E.g. with stone bridges of 30, 40 and 50 m, a 45 m wooden
        // bridge sees two shorter and is dropped; a 35 m one sees one and stays.
        foreach (Bridge other in data.Bridges)
            if (!ReferenceEquals(other, bridge) && (other.Stone || other.Sky))
            {
                double otherLength = (other.To - other.From).Length();
                if (otherLength < length
                    || (otherLength == length && data.Bridges.IndexOf(other) < data.Bridges.IndexOf(bridge)))
                    shorter++;
            }
        return shorter < 2;
    }

    private static void BuildPaths(LD data, Built built)
    {
        // Fixed seed 0, so path widths and shades don't depend on the run seed.
        var noise = new GN(0, 0.11f, 5);
        var (pathColor, centerColor) = Style.Look(data.Title);
        var vertices = new List<Vec3>();
        var colors = new List<Col>();
        var indices = new List<int>();
        // Offsets in units of half-width; the outer pair (magnitude above 1.5) is placed past the
        // edge by the verge instead of by scaling.
        double[] offsets = { -2.0, -1.0, -0.42, 0.42, 1.0, 2.0 };

        for (int path = 0; path < data.Paths.Count; path++)
        {
            V2[] points = data.Paths[path];
            bool trail = data.PathIsTrail[path];
            var rows = new List<Vec3[]>();
            var dry = new List<bool>();

            for (int n = 0; n < points.Length; n++)
            {
                V2 point = points[n];
                // Central difference of the neighbours; the first and last points fall back to a
                // one-sided difference.
                V2 tangent = points[Math.Min(n + 1, points.Length - 1)] - points[Math.Max(n - 1, 0)];
                V2 side = new V2(-tangent.y, tangent.x).Normalized();
                // At zero noise a road puts inner columns at ±0.8 m, edges at ±1.9 m and verges at
                // ±3.1 m.
                double halfWidth = (trail ? 0.75 : 1.9) + 0.3 * noise.Get(point.x, point.y);
                double verge = (trail ? 0.5 : 1.2) + 0.5 * noise.Get(point.x * 2.0 + 90.0, point.y * 2.0);
                double wobble = 0.3 * noise.Get(point.y * 3.0, point.x * 3.0);
                var row = new Vec3[6];
                for (int i = 0; i < 6; i++)
                {
                    double offset = offsets[i];
                    double across = offset * halfWidth;
                    // Lift falls from 0.11 m at the centre to 0.06 at the edges and 0.025 at the
                    // verge, so the ribbon is crowned and its rim nearly meets the ground.
                    double lift = 0.11;
                    if (Math.Abs(offset) > 1.5)
                    {
                        across = signf(offset) * (halfWidth + verge) + wobble * 1.6;
                        lift = 0.025;
                    }
                    else if (Math.Abs(offset) > 0.9)
                    {
                        across += wobble;
                        lift = 0.06;
                    }
                    V2 at = point + side * across;
                    row[i] = V(at.x, data.HeightAt(at.x, at.y) + lift, at.y);
                }
                rows.Add(row);
                // Dry means off any bridge deck and, when there is liquid, more than 0.15 above
                // its level.
                dry.Add(data.Deck[LD.IndexOf(point.x, point.y)] == 0
                    && (data.Liquid == "none" || data.HeightAt(point.x, point.y) > data.LiquidLevel + 0.15));
            }

            for (int n = 0; n < points.Length - 1; n++)
            {
                // Both ends must be dry, so paths break where they cross decks or water.
                if (!dry[n] || !dry[n + 1])
                    continue;
                double shade = 0.5 + 0.5 * noise.Get(points[n].x * 0.5 + 40.0, points[n].y * 0.5);
                Col ground = data.Colors[LD.IndexOf(points[n].x, points[n].y)];
                // Lane 2 is the centre strip; lanes 0 and 4 are verges blended at least halfway
                // toward the ground colour.
                for (int lane = 0; lane < 5; lane++)
                {
                    Col color = lane == 2
                        ? centerColor.Lerp(pathColor, 0.35 + 0.3 * shade)
                        : pathColor.Lightened(0.04 + 0.08 * shade);
                    if (trail)
                        color = pathColor.Lerp(centerColor, 0.25).Lightened(0.05 * shade);
                    if (lane == 0 || lane == 4)
                        color = pathColor.Lerp(ground, 0.5 + 0.2 * shade);
                    int first = vertices.Count;
                    vertices.Add(rows[n][lane]);
                    vertices.Add(rows[n][lane + 1]);
                    vertices.Add(rows[n + 1][lane]);
                    vertices.Add(rows[n + 1][lane + 1]);
                    for (int k = 0; k < 4; k++)
                        colors.Add(color);
                    // Each quad is listed in both windings, so it shows from either side.
                    indices.AddRange(new[]
                    {
                        first, first + 1, first + 2, first + 1, first + 3, first + 2,
                        first, first + 2, first + 1, first + 1, first + 2, first + 3,
                    });
                }
            }
        }

        if (vertices.Count == 0)
            return;
        built.Pieces.Add(new P
        {
            Kind = "path",
            Origin = Vec3.ZERO,
            Vertices = vertices.ToArray(),
            Colors = colors.ToArray(),
            Indices = indices.ToArray(),
        });
    }
}
