/*
 * Float vector maths on Godot's conventions: Vec3 holds the arithmetic, Basis keeps its three
 * columns as Vec3 values, and Xf pairs a Basis with an origin. Every product composes right to
 * left, so in a * b the right operand acts first, for Basis, Xf and FromEuler alike. Vec3 converts
 * to and from V3 only by copying the three components, and prints through that conversion.
 */
using System;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>Godot's Vector3 in float32: Y up, right-handed.</summary>
public struct Vec3
{
    public float x, y, z;
    /// <summary>
    /// Takes doubles so Math results can be passed straight in; each component is narrowed to float
    /// here, so precision beyond float32 is lost on construction.
    /// </summary>
    public Vec3(double x, double y, double z) { this.x = (float)x; this.y = (float)y; this.z = (float)z; }

    public static readonly Vec3 ZERO = new Vec3(0, 0, 0), ONE = new Vec3(1, 1, 1), UP = new Vec3(0, 1, 0), DOWN = new Vec3(0, -1, 0);

    public float this[int i]
    {
        // Index 0 is x and 1 is y; every other value, including 3 or -1, reads or writes z.
        get { return i == 0 ? x : i == 1 ? y : z; }
        set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
    }

    public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
    /// <summary>
    /// The scale is narrowed to float before multiplying, so the product keeps float32 precision,
    /// as the constructor does.
    /// </summary>
    public static Vec3 operator *(Vec3 a, double s) { float f = (float)s; return new Vec3(a.x * f, a.y * f, a.z * f); }
    public static Vec3 operator *(Vec3 a, Vec3 b) => new Vec3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vec3 operator /(Vec3 a, double s) { float f = (float)s; return new Vec3(a.x / f, a.y / f, a.z / f); }

    public static explicit operator V3(Vec3 v) => new V3(v.x, v.y, v.z);
    public static explicit operator Vec3(V3 v) => new Vec3(v.x, v.y, v.z);

    public float Dot(Vec3 b) => x * b.x + y * b.y + z * b.z;
    public Vec3 Cross(Vec3 b) => new Vec3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
    public float Length() => (float)Math.Sqrt(Dot(this));
    public float DistanceTo(Vec3 b) => (b - this).Length();
    /// <summary>
    /// A zero-length vector comes back unchanged rather than being divided by zero; (3, 0, 4)
    /// becomes (0.6, 0, 0.8).
    /// </summary>
    public Vec3 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
    /// <summary>
    /// w is not clamped: w = 2 from (0,0,0) toward (1,0,0) gives (2,0,0).
    /// </summary>
    public Vec3 Lerp(Vec3 to, double w) => this + (to - this) * w;

    /// <summary>Turned about a unit axis by angle (Rodrigues), right-handed.</summary>
    public Vec3 Rotated(Vec3 axis, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // Assumes a unit axis, which AxisAngle supplies. Turning (0,0,1) about UP by π/2 gives c =
        // 0 and s = 1, UP × (0,0,1) = (1,0,0), and a zero axis term, so the result is (1,0,0).
        return this * c + axis.Cross(this) * s + axis * (axis.Dot(this) * (1 - c));
    }

    public override string ToString() => ((V3)this).ToString();
}

/// <summary>Godot's Basis: a 3×3 matrix whose columns X, Y, Z are the images of the local axes.</summary>
public struct Basis
{
    public Vec3 X, Y, Z;
    public Basis(Vec3 x, Vec3 y, Vec3 z) { X = x; Y = y; Z = z; }

    public static readonly Basis IDENTITY = new Basis(new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1));

    /// <summary>
    /// The vector's components weight the columns, so the identity basis times (2,3,4) is 2·X + 3·Y
    /// + 4·Z = (2,3,4).
    /// </summary>
    public static Vec3 operator *(Basis b, Vec3 v) => b.X * v.x + b.Y * v.y + b.Z * v.z;
    /// <summary>
    /// Each column of b is mapped through a, so (a * b) * v equals a * (b * v).
    /// </summary>
    public static Basis operator *(Basis a, Basis b) => new Basis(a * b.X, a * b.Y, a * b.Z);

    /// <summary>A turn about +Y; +Z goes to (sin a, 0, cos a).</summary>
    public static Basis Yaw(double a) => AxisAngle(Vec3.UP, a);

    public static Basis AxisAngle(Vec3 axis, double angle)
    {
        Vec3 k = axis.Normalized();
        // The columns are the world axes turned about k, which gives the rotation matrix directly.
        return new Basis(IDENTITY.X.Rotated(k, angle), IDENTITY.Y.Rotated(k, angle), IDENTITY.Z.Rotated(k, angle));
    }

    /// <summary>Godot's default YXZ order: Ry · Rx · Rz.</summary>
    public static Basis FromEuler(Vec3 e) =>
        AxisAngle(Vec3.UP, e.y) * AxisAngle(new Vec3(1, 0, 0), e.x) * AxisAngle(new Vec3(0, 0, 1), e.z);

    /// <summary>Scaled along the parent axes (Godot's scaled): each column times s component-wise.</summary>
    public Basis Scaled(Vec3 s) => new Basis(X * s, Y * s, Z * s);
}

/// <summary>Godot's Transform3D: a basis and an origin.</summary>
public struct Xf
{
    public Basis basis;
    public Vec3 origin;
    public Xf(Basis basis, Vec3 origin) { this.basis = basis; this.origin = origin; }

    public static readonly Xf IDENTITY = new Xf(Basis.IDENTITY, Vec3.ZERO);

    /// <summary>
    /// The basis is a.basis * b.basis and the origin is b's origin carried through a, so (a * b) *
    /// v equals a * (b * v).
    /// </summary>
    public static Xf operator *(Xf a, Xf b) => new Xf(a.basis * b.basis, a * b.origin);
    /// <summary>
    /// Basis first, then translation: origin (0,5,0) with the identity basis maps (1,0,0) to
    /// (1,5,0).
    /// </summary>
    public static Vec3 operator *(Xf a, Vec3 v) => a.basis * v + a.origin;
    public Vec3 Xform(Vec3 v) => this * v;
}
