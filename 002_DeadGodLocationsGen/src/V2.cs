/*
 * Provides 2D and 3D vectors whose arithmetic stays in 32-bit floats. Scalars passed as double are
 * narrowed before use. Dot products, lengths, rotation and interpolation go through GD.FmaF, so
 * GD.FusedF decides their rounding. Equality compares each component exactly, and INF together
 * with IsInf gives an all-infinite value that can be tested for.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    // float32: all vector math is done in 32-bit floats, as in Godot.

    public struct V2 : IEquatable<V2>
    {
        public float x, y;
        public V2(float x, float y) { this.x = x; this.y = y; }
        public V2(double x, double y) { this.x = (float)x; this.y = (float)y; }
        /// <summary>
        /// Builds a new value on each access, unlike ZERO, which is a stored field.
        /// </summary>
        public static V2 INF => new V2(float.PositiveInfinity, float.PositiveInfinity);

        public static V2 operator +(V2 a, V2 b) { return new V2(a.x + b.x, a.y + b.y); }
        public static V2 operator -(V2 a, V2 b) { return new V2(a.x - b.x, a.y - b.y); }
        public static V2 operator -(V2 a) { return new V2(-a.x, -a.y); }
        /// <summary>
        /// Narrows the scalar to float before multiplying, so a double 0.1 acts as 0.1f.
        /// </summary>
        public static V2 operator *(V2 a, double s) { float f = (float)s; return new V2(a.x * f, a.y * f); }
        public static V2 operator *(double s, V2 a) { float f = (float)s; return new V2(a.x * f, a.y * f); }
        public static V2 operator /(V2 a, double s) { float f = (float)s; return new V2(a.x / f, a.y / f); }

        /// <summary>
        /// Compares exactly: a vector holding NaN is not equal to itself, while 0 and −0 compare
        /// equal.
        /// </summary>
        public static bool operator ==(V2 a, V2 b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(V2 a, V2 b) { return !(a == b); }
        public bool Equals(V2 o) { return this == o; }
        public override bool Equals(object o) { return o is V2 v && this == v; }
        public override int GetHashCode() { return (x.GetHashCode() * 397) ^ y.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y); }

        /// <summary>
        /// Computes x·x + y·y, with the final add fused when GD.FusedF is set.
        /// </summary>
        public float LengthSquared() { return FmaF(x, x, y * y); }
        public float Length() { return Sqrtf(LengthSquared()); }
        public float DistanceSquaredTo(V2 b) { float dx = x - b.x, dy = y - b.y; return FmaF(dx, dx, dy * dy); }
        public float DistanceTo(V2 b) { return Sqrtf(DistanceSquaredTo(b)); }
        public float Dot(V2 b) { return FmaF(x, b.x, y * b.y); }

        /// <summary>
        /// A zero-length vector comes back unchanged, so ZERO stays ZERO instead of becoming NaN.
        /// </summary>
        public V2 Normalized()
        {
            float l = LengthSquared();
            if (l == 0)
                return this;
            l = Sqrtf(l);
            return new V2(x / l, y / l);
        }
        /// <summary>
        /// Turns the vector a quarter turn clockwise in a y-up frame: (1, 0) becomes (0, −1).
        /// </summary>
        public V2 Orthogonal() { return new V2(y, -x); }

        /// <summary>
        /// Rotates by an angle in radians, narrowed to float first: (1, 0) rotated by π/2 gives
        /// about (0, 1).
        /// </summary>
        public V2 Rotated(double by)
        {
            float a = (float)by;
            float sin = GD.SinF(a), cos = GD.CosF(a);
            return new V2(FmaF(x, cos, -(y * sin)), FmaF(x, sin, y * cos));
        }

        /// <summary>
        /// Computes x + (to.x − x)·w for each component.
        /// </summary>
        public V2 Lerp(V2 to, double w)
        {
            float f = (float)w;
            return new V2(FmaF(to.x - x, f, x), FmaF(to.y - y, f, y));
        }

        /// <summary>
        /// Gives the unit vector at that angle: 0 gives (1, 0).
        /// </summary>
        public static V2 FromAngle(double angle)
        {
            float a = (float)angle;
            return new V2(GD.CosF(a), GD.SinF(a));
        }

        /// <summary>
        /// True only when both components are infinite, of either sign; (inf, 0) does not count.
        /// </summary>
        public bool IsInf => float.IsInfinity(x) && float.IsInfinity(y);
        public static readonly V2 ZERO = new V2(0f, 0f);
    }

    public struct V3 : IEquatable<V3>
    {
        public float x, y, z;
        public V3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public V3(double x, double y, double z) { this.x = (float)x; this.y = (float)y; this.z = (float)z; }
        public static V3 INF => new V3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);

        public static bool operator ==(V3 a, V3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(V3 a, V3 b) { return !(a == b); }
        public bool Equals(V3 o) { return this == o; }
        public override bool Equals(object o) { return o is V3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() * 397 ^ y.GetHashCode() * 31 ^ z.GetHashCode(); }

        /// <summary>
        /// Uses plain float squares and sums with no fused step, so GD.FusedF does not affect 3D
        /// distances.
        /// </summary>
        public float DistanceTo(V3 b)
        {
            float dx = b.x - x, dy = b.y - y, dz = b.z - z;
            float xx = dx * dx;
            float yy = dy * dy;
            float zz = dz * dz;
            return Sqrtf(xx + yy + zz);
        }

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z); }
    }
}
