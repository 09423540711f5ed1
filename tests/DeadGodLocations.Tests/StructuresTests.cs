/*
 * Tests for building structures from generated location data. One test builds every world index
 * and checks mesh validity, giant counts, that a rebuild is identical, bridge coverage and torii
 * pillar alignment. The other tests check the rule for wooden bridges in the forest, how placed
 * parts are turned into world space, and that Kit.Spot gives up when no ground is free.
 */
using System;
using System.Linq;
using DeadGodLocations.Gen;
using DeadGodLocations.Structures;
using Xunit;

namespace DeadGodLocations.Tests;

public class StructuresTests
{
    /// <summary>
    /// Fingerprint of a build: each piece's kind, vertex count and middle vertex, then the solid
    /// and giant counts, so two builds can be compared as strings.
    /// </summary>
    static string Print(Built b) => string.Join(";", b.Pieces.Select(p => p.Kind + p.Vertices.Length + p.Vertices[p.Vertices.Length / 2]))
        + b.Solids.Count + b.GiantCount;

    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)]
    public void BuildsEveryWorld(int loc)
    {
        LocationData data = Generator.Make(loc, 1);
        Built b = Structures.Structures.Build(data, loc, 1);
        Assert.NotEmpty(b.Pieces);
        foreach (Piece p in b.Pieces)
        {
            Assert.NotEmpty(p.Vertices);
            Assert.Equal(p.Vertices.Length, p.Colors.Length);
            Assert.Equal(0, p.Indices.Length % 3);
            Assert.All(p.Indices, i => Assert.InRange(i, 0, p.Vertices.Length - 1));
        }
        Assert.NotEmpty(b.Solids);
        int spots = data.GiantSpots.Values.Sum(l => l.Count);
        Assert.Equal(spots, b.GiantCount);
        // Each giant spot ends up either as an instance in a Giants group or as a piece of kind
        // "giant".
        Assert.Equal(spots, b.Giants.Sum(g => g.Instances.Count) + b.Pieces.Count(p => p.Kind == "giant"));
        // A fresh generator run with the same arguments must give an identical build.
        Assert.Equal(Print(b), Print(Structures.Structures.Build(Generator.Make(loc, 1), loc, 1)));
        // Every bridge the generator lays is built, wooden ones and the forest's rope ones too.
        Assert.All(data.Bridges, br => Assert.Contains(b.Pieces, p => p.Kind == "bridge"
            && p.Vertices.Any(v => new V2(v.x, v.z).DistanceTo(br.From.Lerp(br.To, 0.5)) < 3)));
        // A torii's two pillars stand across the road it spans, one on either side.
        var pillars = b.Cylinders.Where(c => c.Radius == 0.45f && c.Height == 6.5f).Select(c => new V2(c.Origin.x, c.Origin.z)).ToList();
        // Pillars are taken in consecutive pairs whose midpoint sits on a road point that is not
        // the road's last one. The dot product near zero means the pillar pair crosses the road at
        // a right angle.
        for (int k = 0; k < pillars.Count; k += 2)
        {
            V2 gate = (pillars[k] + pillars[k + 1]) * 0.5;
            V2[] road = data.Paths.First(l => l.Any(p => p.DistanceTo(gate) < 0.01));
            int i = Array.FindIndex(road, p => p.DistanceTo(gate) < 0.01);
            Assert.InRange((pillars[k + 1] - pillars[k]).Normalized().Dot((road[i + 1] - road[i]).Normalized()), -0.01, 0.01);
        }
    }

    [Fact]
    public void KeepsAWoodenBridgeInTheForestWhileFewerThanTwoStoneBridgesAreShorter()
    {
        var data = new LocationData { Title = "Лес" };
        foreach (double length in new[] { 30.0, 10.0, 20.0, 20.0 })
            data.Bridges.Add(new Bridge { From = V2.ZERO, To = new V2(length, 0), Stone = true });
        // The lengths 30, 10, 20, 20 expect false, true, true, false. A bridge keeps its wooden
        // one only while fewer than two others are shorter, and a tie counts the earlier bridge as
        // shorter. The second 20 therefore counts both 10 and the first 20.
        Assert.Equal(new[] { false, true, true, false }, data.Bridges.Select(br => Structures.Structures.KeepsWoodenBridge(data, br)));
        // Under another title the rule no longer applies, so even the longest bridge keeps its
        // wooden one.
        data.Title = "Луга";
        Assert.True(Structures.Structures.KeepsWoodenBridge(data, data.Bridges[0]));
    }

    [Fact]
    public void TurnedPartsLandWhereTheMathsSays()
    {
        var kit = new Kit(new LocationData(), new Vec3(100, -2, 100));
        // The part is placed at (3, 0) and turned by π/2, so the box's local z offset of 2 turns
        // onto world x: 100 + 3 + 2 = 105.
        kit.Place(new V2(3, 0), Math.PI / 2);
        var b = new Built();
        kit.Box(new Vec3(1, 1, 1), Buildings.STONE, new Vec3(0, 0.5, 2), true, new Vec3(0, Math.PI / 2, 0));
        kit.Build(b, "place");
        kit.Cylinder(0.5, 0.5, 4, 8, Buildings.STONE, new Vec3(0, 1, 0), true, new Vec3(Math.PI / 2, -Math.PI / 2, 0));
        kit.Build(b, "place");
        Near(new Vec3(105, 0.5, 100), b.Solids[0].Origin);
        Near(new Vec3(0, 0, -1), b.Solids[0].Z);
        Near(new Vec3(103, 1, 100), b.Solids[1].Origin);
        Near(new Vec3(0, 0, 1), b.Solids[1].Y);
        Vec3[] v = b.Pieces[0].Vertices;
        // The box's 36 vertices form 12 triangles, and every normal must point toward the box
        // centre.
        for (int i = 0; i < 36; i += 3) // the box's faces are wound inward
            Assert.True((v[i + 1] - v[i]).Cross(v[i + 2] - v[i]).Dot(new Vec3(105, 0.5, 100) - v[i]) > 0);
        v = b.Pieces[1].Vertices;
        Assert.InRange(v.Max(p => p.z) - v.Min(p => p.z), 3.9, 4.1);
    }

    [Fact]
    public void SpotIsInfWhenNoGroundIsFree()
    {
        var data = new LocationData();
        var kit = new Kit(data, new Vec3(100, 0, 100));
        Near(new Vec3(0, 0, 10), new Vec3(kit.Spot(90, 10).x, 0, kit.Spot(90, 10).y));
        // A path distance of zero everywhere leaves no free ground, so Spot returns V2.INF.
        Array.Fill(data.PathDist, 0f);
        Assert.Equal(V2.INF, kit.Spot(90, 10));
    }

    static void Near(Vec3 want, Vec3 got) => Assert.True(want.DistanceTo(got) < 1e-3, $"{want} != {got}");
}
