using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>An upright solid cylinder (a capsule in the game), centred on Origin.</summary>
public struct SolidCylinder
{
    public Vec3 Origin;
    public float Radius, Height;
}

/// <summary>Where the god's remains lie.</summary>
public sealed class GodMarker
{
    public string Part;
    public Vec3 Position;
    public float Yaw;
}

/// <summary>A jump pad: its power lifts the player by Rise to a floor.</summary>
public sealed class Geyser
{
    public Vec3 Position;
    public float Power, Rise, ColumnHeight;
    public Col Color;
}

/// <summary>
/// The mesh and collider builder for one place. Base is the current frame relative to Origin; every
/// primitive is put at Base · (FromEuler(rot), at), drawn by Detail (or plainly when Detail gives
/// nothing or DetailOn is off) and written out in world space by Build.
/// </summary>
public sealed class Kit
{
    /// <summary>A plot kept free of houses beside the village centre.</summary>
    public static readonly V2 LANDMARK_OFFSET = new V2(24.0, -18.0);

    public readonly LocationData Data;
    public readonly Vec3 Origin;
    public Xf Base = Xf.IDENTITY;
    public bool DetailOn = true;
    public readonly List<(Vec3 size, Xf at)> Solids = new List<(Vec3 size, Xf at)>();
    readonly List<(Vec3 size, Xf at)> extra = new List<(Vec3 size, Xf at)>();
    readonly List<SolidCylinder> cylinders = new List<SolidCylinder>();
    readonly List<V3> smokes = new List<V3>();
    readonly Soup soup = new Soup();

    public Kit(LocationData data, Vec3 origin) { Data = data; Origin = origin; }

    public double HeightAt(double x, double z) => Data.HeightAt(x, z);
    public IEnumerable<V2[]> RoadLines => Data.Paths;
    public double RoadDistanceAt(double x, double z) => Data.PathDistanceAt(x, z);

    /// <summary>Off the roads, off the decks and not far above or below the place.</summary>
    public bool IsFree(V2 local)
    {
        double x = Origin.x + local.x, z = Origin.z + local.y;
        return RoadDistanceAt(x, z) > 3.0 && Data.Deck[LocationData.IndexOf(x, z)] == 0
            && Math.Abs(HeightAt(x, z) - Origin.y) < 8.0;
    }

    /// <summary>A free spot at this bearing (degrees) and distance, or the nearest free bearing within 90°; V2.INF if none.</summary>
    public V2 Spot(double angleDeg, double dist)
    {
        for (int k = 0; k < 13; k++)
        {
            V2 p = V2.FromAngle(GX.deg_to_rad(angleDeg + (k % 2 == 0 ? 1 : -1) * ((k + 1) / 2) * 15.0)) * dist;
            if (IsFree(p)) return p;
        }
        return V2.INF;
    }

    /// <summary>Stands the frame on the ground at a local spot, turned by yaw.</summary>
    public void Place(V2 local, double yaw = 0) =>
        Base = new Xf(Basis.Yaw(yaw), new Vec3(local.x, HeightAt(Origin.x + local.x, Origin.z + local.y) - Origin.y, local.y));

    Xf At(Vec3 at, Vec3 rot) => Base * new Xf(Basis.FromEuler(rot), at);

    public void Box(Vec3 size, Col c, Vec3 at, bool solid = false, Vec3 rot = default)
    {
        Xf xf = At(at, rot);
        Vec3 seed = Origin + xf.origin;
        Soup s = DetailOn ? Detail.Box(size, c, seed) : null;
        if (s == null) Detail.PlainBox(s = new Soup(), size, Vec3.ZERO, c, Detail.RngAt(seed));
        Add(s, xf);
        if (solid) Solids.Add((size, xf));
        else Extra(c, size, xf);
    }

    public void Cylinder(double bottom, double top, double height, int sides, Col c, Vec3 at, bool solid = false, Vec3 rot = default)
    {
        Xf xf = At(at, rot);
        Vec3 seed = Origin + xf.origin;
        Soup s = DetailOn ? Detail.Cylinder(bottom, top, height, sides, c, seed) : null;
        if (s == null) Detail.Drum(s = new Soup(), bottom, top, -height * 0.5, height, sides, 0, c, c, Detail.RngAt(seed, 7));
        Add(s, xf);
        double r = Math.Max(bottom, top);
        var size = new Vec3(r * 2, height, r * 2);
        if (!solid) Extra(c, size, xf);
        else if (Math.Abs(xf.basis.Y.y) > 0.98)
            cylinders.Add(new SolidCylinder { Origin = seed, Radius = (float)r, Height = (float)height });
        else Solids.Add((size, xf));
    }

    public void Ball(double r, Col c, Vec3 at, Vec3? scale = null)
    {
        Xf xf = At(at, Vec3.ZERO);
        Vec3 size = scale ?? Vec3.ONE;
        Soup s = DetailOn ? Detail.Ball(r, c, size, Origin + xf.origin) : null;
        if (s == null) Add(Shapes.Lump(size * r, 0, 0, 4, 8), xf, c, c, 0);
        else Add(s, xf);
    }

    public void Roof(Vec3 size, Col c, Vec3 at, Vec3 rot = default, string style = "auto")
    {
        Xf xf = At(at, rot);
        Vec3 seed = Origin + xf.origin;
        Soup s = DetailOn ? Detail.Roof(size, c, seed, style) : null;
        if (s == null) Detail.PlainBox(s = new Soup(), size, Vec3.ZERO, c, Detail.RngAt(seed, 13));
        Add(s, xf);
        Extra(c, size, xf);
    }

    /// <summary>Beams, posts and roofs drawn without a collider get an optional one; glows don't.</summary>
    void Extra(Col c, Vec3 size, Xf xf) { if (c.a >= 0.99) extra.Add((size, xf)); }

    /// <summary>An invisible solid box.</summary>
    public void Block(Vec3 size, Vec3 at, Vec3 rot = default) => Solids.Add((size, At(at, rot)));

    /// <summary>A mesh at Base · at, each triangle blended from c toward tip by its share and shaded by up to ±jitter.</summary>
    public void Shape(ShapeMesh m, Col c, Xf? at = null, Col? tip = null, double jitter = 0) =>
        Add(m, Base * (at ?? Xf.IDENTITY), c, tip ?? c, jitter);

    public void Smoke(Vec3 local) => smokes.Add((V3)(Origin + Base * local));

    void Add(ShapeMesh m, Xf xf, Col c, Col tip, double jitter)
    {
        GodotRng rng = Detail.RngAt(Origin + xf.origin, 3);
        var s = new Soup();
        for (int i = 0; i < m.Points.Count; i += 3)
        {
            double j = rng.Rr(-jitter, jitter);
            Col col = c.Lerp(tip, m.Shares[i]);
            col = j > 0 ? col.Lightened(j) : col.Darkened(-j);
            for (int k = 0; k < 3; k++) { s.P.Add(m.Points[i + k]); s.C.Add(col); }
        }
        Add(s, xf);
    }

    void Add(Soup s, Xf xf)
    {
        foreach (Vec3 p in s.P) soup.P.Add(Origin + xf * p);
        soup.C.AddRange(s.C);
    }

    /// <summary>Writes what the kit holds into built in world space, as one collision body, and empties the kit.</summary>
    public void Build(Built built, string kind)
    {
        bool solid = Solids.Count + cylinders.Count > 0;
        int body = solid ? built.NextBody++ : -1;
        if (!soup.Empty)
        {
            var indices = new int[soup.P.Count];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            built.Pieces.Add(new Piece
            {
                Kind = kind, Vertices = soup.P.ToArray(), Colors = soup.C.ToArray(),
                Indices = indices, VisualOnly = !solid, Body = body,
            });
        }
        foreach (var (size, at) in Solids)
            built.Solids.Add(new SolidBox { Kind = kind, Body = body, Size = size, Basis = at.basis, Origin = Origin + at.origin });
        foreach (var (size, at) in extra)
            built.ExtraSolids.Add(new SolidBox { Kind = kind, Body = body, Size = size, Basis = at.basis, Origin = Origin + at.origin });
        built.Cylinders.AddRange(cylinders);
        built.Smokes.AddRange(smokes);
        soup.P.Clear(); soup.C.Clear(); Solids.Clear(); extra.Clear(); cylinders.Clear(); smokes.Clear();
    }
}
