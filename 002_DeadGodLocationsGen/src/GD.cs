/*
 * Gathers the numeric helpers the generator imports statically: clamps, min and max, Godot-style
 * rounding and modulo, smoothstep, and multiply-add helpers. The FusedF and FusedD flags choose
 * how the multiply-add helpers round. CosF and SinF are assignable delegates, and V2's rotation
 * and angle helpers call through them.
 */
using System;
using System.Runtime.CompilerServices;

namespace DeadGodLocations.Gen
{
    public static class GD
    {
        public const double TAU = System.Math.PI * 2.0;
        public const double PI = System.Math.PI;

        /// <summary>
        /// Эмулировать ли FMA в FmaF / FmaD.
        /// </summary>
        public static bool FusedF = false;
        /// <summary>
        /// When true, FmaD hands off to SoftFma.Fma. When false, the product and the sum are each
        /// rounded in double.
        /// </summary>
        public static bool FusedD = false;
        /// <summary>
        /// With FusedF set, the product of the two floats is formed exactly in double and only the
        /// sum is rounded back to float. Otherwise a * b and the addition are each rounded in
        /// float.
        /// </summary>
        public static float FmaF(float a, float b, float c) { return FusedF ? (float)((double)a * b + c) : a * b + c; }
        public static double FmaD(double a, double b, double c) { return FusedD ? SoftFma.Fma(a, b, c) : a * b + c; }

        /// <summary>
        /// Returns a + (b − a)·w, so w = 0 gives a and w = 1 gives b, up to rounding.
        /// </summary>
        public static double lerpf(double a, double b, double w) { return FmaD(b - a, w, a); }
        public static double clampf(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static long clampi(long v, long lo, long hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static double absf(double v) { return System.Math.Abs(v); }
        public static double maxf(double a, double b) { return a > b ? a : b; }
        public static double minf(double a, double b) { return a < b ? a : b; }
        public static long maxi(long a, long b) { return a > b ? a : b; }
        public static long mini(long a, long b) { return a < b ? a : b; }
        public static long absi(long a) { return a < 0 ? -a : a; }

        /// <summary>
        /// Applies the Hermite curve 3x² − 2x³ to the position clamped to [0, 1]: going from 0 to
        /// 10 with s = 5 gives 0.5. Endpoints that are nearly equal would mean dividing by almost
        /// zero, so that case becomes a hard step at the edge, and the order of the edges decides
        /// whether it rises or falls.
        /// </summary>
        public static double smoothstep(double from, double to, double s)
        {
            if (IsEqualApprox(from, to))
            {
                if (from <= to) return s <= from ? 0.0 : 1.0;
                return s <= to ? 1.0 : 0.0;
            }
            double x = clampf((s - from) / (to - from), 0.0, 1.0);
            return x * x * (3 - 2 * x);
        }
        /// <summary>
        /// Uses a relative tolerance of 1e-5·|a&gt; with a floor of 1e-5. For a = 1000, values
        /// within 0.01 match; near zero, values within 0.00001 match. The tolerance scales with a
        /// alone, so swapping the arguments can change the answer.
        /// </summary>
        public static bool IsEqualApprox(double a, double b)
        {
            if (a == b) return true;
            double tolerance = 1e-05 * System.Math.Abs(a);
            if (tolerance < 1e-05) tolerance = 1e-05;
            return System.Math.Abs(a - b) < tolerance;
        }

        /// <summary>Godot round(): away from zero at .5.</summary>
        public static long roundi(double v) { return (long)System.Math.Round(v, MidpointRounding.AwayFromZero); }

        /// <summary>floored modulo (Godot posmod)</summary>
        public static long posmod(long a, long b) { long m = a % b; if ((m < 0 && b > 0) || (m > 0 && b < 0)) m += b; return m; }

        /// <summary>C-style integer division truncates</summary>
        public static long idiv(long a, long b) { return a / b; }

        public static readonly V2 INF2 = new V2(float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>
        /// These are fields rather than methods, so they can be replaced. The argument is a float,
        /// Math.Cos and Math.Sin run in double, and the result is rounded back to float.
        /// </summary>
        public static Func<float, float> CosF = x => (float)System.Math.Cos(x);
        public static Func<float, float> SinF = x => (float)System.Math.Sin(x);

        /// <summary>
        /// Takes the square root in double and rounds the result to float.
        /// </summary>
        public static float Sqrtf(float v) { return (float)System.Math.Sqrt(v); }
    }
}
