/*
 * Provides float32 segment helpers: the nearest point on a segment, and whether two segments
 * cross. Their products go through FmaF, so GD.FusedF decides their rounding.
 */
using System;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    // Pure, float32-correct ports of Godot's Geometry2D.

    public static class Geometry2D
    {
        const float GD_CMP_EPSILON = 0.00001f;  // Godot's CMP_EPSILON

        /// <summary>
        /// Projects p onto the line through a and b, then clamps the parameter to the segment. For
        /// a = (0,0), b = (10,0) and p = (3,5), t = 0.3 and the result is (3,0). A segment shorter
        /// than about 1e-10 returns a.
        /// </summary>
        public static V2 ClosestPointToSegment(V2 p, V2 a, V2 b)
        {
            V2 ap = p - a, ab = b - a;
            float ab2 = ab.LengthSquared();
            if (ab2 < 1e-20f)
                return a;
            float t = ab.Dot(ap) / ab2;
            if (t <= 0f) return a;
            if (t >= 1f) return b;
            return a + new V2(ab.x * t, ab.y * t);
        }

        /// <summary>Godot Geometry2D.segment_intersects_segment with all intermediate values in float32.</summary>
        public static bool SegmentIntersectsSegment(V2 fromA, V2 toA, V2 fromB, V2 toB, out V2 result)
        {
            result = default(V2);
            V2 B = toA - fromA;
            V2 C = fromB - fromA;
            V2 D = toB - fromA;
            float bBnAsqrt = B.Dot(B);
            if (bBnAsqrt <= 0)
                return false;
            // Divides by the squared length rather than the length, then rotates C and D into that
            // frame. This puts A on the x axis from 0 to 1, so ABpos below is directly a fraction
            // of A.
            V2 B_normalized = B / bBnAsqrt;
            C = new V2(FmaF(C.x, B_normalized.x, C.y * B_normalized.y), FmaF(C.y, B_normalized.x, -(C.x * B_normalized.y)));
            D = new V2(FmaF(D.x, B_normalized.x, D.y * B_normalized.y), FmaF(D.y, B_normalized.x, -(D.x * B_normalized.y)));
            // If both ends of the second segment lie strictly on one side of A's line, beyond the
            // epsilon, there is no crossing.
            if ((C.y < -GD_CMP_EPSILON && D.y < -GD_CMP_EPSILON) || (C.y > GD_CMP_EPSILON && D.y > GD_CMP_EPSILON))
                return false;

            // Rejects nearly parallel segments, which also keeps the division below from using a
            // near-zero D.y − C.y.
            if (IsEqualApproxF(C.y, D.y))
                return false;

            // Finds the x where the second segment crosses A's line, as a fraction of A. For A
            // from (0,0) to (2,0) and the other segment from (1,−1) to (1,1), C becomes (0.5,−0.5)
            // and D becomes (0.5,0.5). That gives 0.5 and a result of (1,0).
            float ABpos = D.x + (C.x - D.x) * D.y / (D.y - C.y);
            if (ABpos < 0 || ABpos > 1)
                return false;

            result = fromA + B * ABpos;
            return true;
        }

        private static bool IsEqualApproxF(float a, float b)
        {
            if (a == b) return true;
            float tolerance = GD_CMP_EPSILON * Math.Abs(a);
            if (tolerance < GD_CMP_EPSILON) tolerance = GD_CMP_EPSILON;
            return Math.Abs(a - b) < tolerance;
        }
    }
}
