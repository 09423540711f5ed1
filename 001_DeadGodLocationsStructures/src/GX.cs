using System;
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures;

/// <summary>The Godot global helpers the ported code calls.</summary>
public static class GX
{
    public const double Gpi = Math.PI;

    /// <summary>Vector2.angle: atan2(y, x).</summary>
    public static double Angle(V2 v) => Math.Atan2(v.y, v.x);

    /// <summary>The shortest turn from one angle to another, in [-π, π].</summary>
    public static double angle_difference(double from, double to)
    {
        double d = (to - from) % (Math.PI * 2);
        return (2 * d) % (Math.PI * 2) - d;
    }

    public static double deg_to_rad(double deg) => deg * Math.PI / 180.0;
    public static long ceili(double v) => (long)Math.Ceiling(v);
    public static double signf(double v) => Math.Sign(v);

    public static double fposmod(double x, double y)
    {
        double m = x % y;
        return (m < 0 && y > 0) || (m > 0 && y < 0) ? m + y : m;
    }

    public static float V(Col c) => Math.Max(c.r, Math.Max(c.g, c.b));
    public static float S(Col c) { float v = V(c); return v == 0 ? 0 : (v - Math.Min(c.r, Math.Min(c.g, c.b))) / v; }

    /// <summary>Hue in 0..1, as Color.h.</summary>
    public static float H(Col c)
    {
        float max = V(c), delta = max - Math.Min(c.r, Math.Min(c.g, c.b));
        if (delta == 0) return 0;
        float h = c.r == max ? (c.g - c.b) / delta : c.g == max ? 2 + (c.b - c.r) / delta : 4 + (c.r - c.g) / delta;
        h /= 6;
        return h < 0 ? h + 1 : h;
    }

    public static int RoundI32(double v) => (int)GD.roundi(v);

    /// <summary>A spatial hash of an integer triple, for seeding a per-position rng.</summary>
    public static long HashV3i(int x, int y, int z) => ((long)x * 73856093L) ^ ((long)y * 19349663L) ^ ((long)z * 83492791L);
}

/// <summary>Godot's randf and randf_range on the shared rng, each one draw.</summary>
public static class RngX
{
    public static double Rf(this GodotRng rng) => rng.Randf();
    public static double Rr(this GodotRng rng, double from, double to) => rng.RandfRange(from, to);
}
