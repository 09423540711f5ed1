using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>The look of each world: its path colours and its giants (huge trees and mushrooms).</summary>
public static class Style
{
    static Col C(string hex) => Col.Html(hex);
    static Vec3 V(double x, double y, double z) => new Vec3(x, y, z);

    /// <summary>The path and path-centre colours of a world.</summary>
    public static (Col path, Col center) Look(string title)
    {
        switch (title)
        {
            case "Лес": return (C("5e4d3a"), C("7a664c"));
            case "Каньоны": return (C("b98a5c"), C("d2a676"));
            case "Болота": return (C("5a5240"), C("6e6650"));
            case "Снежные горы": return (C("9aa4b0"), C("c4ccd4"));
            case "Вулкан": return (C("3a3234"), C("4e4446"));
            case "Мёртвые земли": return (C("6e6878"), C("8a8494"));
            default: return (C("8a7350"), C("a68c64"));
        }
    }

    /// <summary>
    /// One mesh a kind of giant, instanced at each of its spots ({pos, baseY, scale, yaw}), with a solid
    /// trunk. Big mushrooms go out as world-space "giant" pieces, since their caps become colliders.
    /// Returns how many giants stand.
    /// </summary>
    public static int Place(LocationData data, Built built)
    {
        int count = 0;
        foreach (var kv in data.GiantSpots)
        {
            var kit = new Kit(data, Vec3.ZERO);
            double trunk = Giant(kit, kv.Key, out double height);
            var mesh = new Built();
            kit.Build(mesh, "giant");
            var set = new GiantSet { Name = kv.Key, Vertices = mesh.Pieces[0].Vertices, Colors = mesh.Pieces[0].Colors, Indices = mesh.Pieces[0].Indices };
            if (trunk > 0) built.Giants.Add(set);
            foreach (object[] spot in kv.Value)
            {
                V2 pos = (V2)spot[0];
                double y = (double)spot[1], scale = (double)spot[2], yaw = spot.Length > 3 ? (double)spot[3] : 0;
                var at = new Xf(Basis.Yaw(yaw).Scaled(Vec3.ONE * scale), V(pos.x, y, pos.y));
                count++;
                if (trunk > 0)
                {
                    set.Instances.Add(at);
                    built.Cylinders.Add(new SolidCylinder
                    {
                        Origin = V(pos.x, y + height * scale * 0.5, pos.y), Radius = (float)(trunk * scale), Height = (float)(height * scale),
                    });
                    continue;
                }
                kit.Base = at;
                Giant(kit, kv.Key, out _);
                kit.Build(built, "giant");
                built.Pieces[built.Pieces.Count - 1].Name = kv.Key;
            }
        }
        return count;
    }

    /// <summary>Draws one giant of a kind at kit.Base; gives the radius of its solid trunk (0 for a mushroom) and its height.</summary>
    static double Giant(Kit kit, string kind, out double height)
    {
        switch (kind)
        {
            case "big_shroom":
                height = 10;
                kit.Shape(Shapes.Tube(new List<Vec3> { V(0, -1, 0), V(0.3, 4, 0.2), V(0, 10, 0) }, new[] { 1.6, 1.1, 1.2 }, 8, 1),
                    C("b4abd6").Darkened(0.15), null, C("b4abd6"), 0.035);
                kit.Shape(Shapes.Lump(V(6, 2.6, 6), 0.05, 1.3, 5, 12), C("7e6a9a").Darkened(0.2), new Xf(Basis.IDENTITY, V(0, 10.5, 0)),
                    C("7e6a9a").Lightened(0.1), 0.035);
                return 0;
            case "sequoia":
                return Tree(kit, height = 48, 2.6, 4, C("7a4a32"), C("2f4a2c"));
            case "mangrove":
                for (int i = 0; i < 6; i++)
                {
                    V2 d = V2.FromAngle(Math.PI * 2 * i / 6 + 0.3);
                    kit.Shape(Shapes.Tube(Shapes.Smooth(new List<Vec3> { V(d.x * 0.8, 4, d.y * 0.8), V(d.x * 4, 3, d.y * 4), V(d.x * 6.5, -1.5, d.y * 6.5) }, 3),
                        new[] { 0.6, 0.4 }, 5, 1), C("4a3a2a"), null, C("5d4f3a"), 0.035);
                }
                return Tree(kit, height = 22, 1.5, 3, C("5d4f3a"), C("4f6a3c"));
            default:
                return Tree(kit, height = 26, 1.8, 3, C("6a5038"), C("4f7a3a"));
        }
    }

    /// <summary>A tapering trunk with lumps of leaves in its upper third.</summary>
    static double Tree(Kit kit, double height, double radius, int crowns, Col bark, Col leaf)
    {
        kit.Shape(Shapes.Tube(Shapes.Smooth(new List<Vec3> { V(0, -2, 0), V(0.3, height * 0.4, -0.2), V(-0.2, height * 0.75, 0.3), V(0, height, 0) }, 3),
            new[] { radius * 1.3, radius, radius * 0.7, radius * 0.2 }, 10, 1), bark.Darkened(0.15), null, bark.Lightened(0.1), 0.035);
        for (int i = 0; i < crowns; i++)
        {
            double t = (double)i / crowns, r = radius * (3.2 - 1.6 * t);
            kit.Shape(Shapes.Lump(V(r, r * 0.7, r), 0.12, i * 2.1, 5, 12), leaf.Darkened(0.15),
                new Xf(Basis.IDENTITY, V(Math.Sin(i * 2.4) * radius, height * (0.68 + 0.3 * t), Math.Cos(i * 2.4) * radius)), leaf.Lightened(0.1), 0.035);
        }
        return radius;
    }
}
