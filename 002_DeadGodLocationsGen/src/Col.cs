/*
 * Holds an RGBA colour as four 32-bit floats and builds one from hex text. Blending and lightening
 * go through GD.FmaF, so the GD.FusedF switch decides how they round.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    // float32-correct: Godot's colours are 32-bit.

    public struct Col
    {
        public float r, g, b, a;
        public Col(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Col(double r, double g, double b, double a = 1.0) { this.r = (float)r; this.g = (float)g; this.b = (float)b; this.a = (float)a; }

        /// <summary>
        /// Accepts six or eight hex digits, with an optional leading '#', and scales each pair by
        /// 1/255. For example, "#ff8000" gives (1, 0.502, 0, 1). Any other length, or a character
        /// that is not hex, gives opaque black instead of throwing.
        /// </summary>
        public static Col Html(string s)
        {
            int Hex(int at) { return int.Parse(s.Substring(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
            if (s.StartsWith("#"))
                s = s.Substring(1);
            if ((s.Length != 6 && s.Length != 8) || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) return new Col(0f, 0f, 0f);
            float r = Hex(0) / 255f, g = Hex(2) / 255f, b = Hex(4) / 255f;
            float a = s.Length >= 8 ? Hex(6) / 255f : 1f;
            return new Col(r, g, b, a);
        }

        /// <summary>
        /// Computes r + (to.r − r)·w for each channel, alpha included. With r = 0.2, to.r = 0.6 and
        /// w = 0.5 the result is 0.4.
        /// </summary>
        public Col Lerp(Col to, double w)
        {
            float f = (float)w;
            return new Col(FmaF(to.r - r, f, r), FmaF(to.g - g, f, g), FmaF(to.b - b, f, b), FmaF(to.a - a, f, a));
        }
        /// <summary>
        /// Moves each colour channel toward 1 by the given fraction and leaves alpha as it is: 0.5
        /// lightened by 0.2 becomes 0.6.
        /// </summary>
        public Col Lightened(double amount)
        {
            float f = (float)amount;
            return new Col(FmaF(1f - r, f, r), FmaF(1f - g, f, g), FmaF(1f - b, f, b), a);
        }
        /// <summary>
        /// Scales each colour channel by (1 − amount) and leaves alpha as it is: 0.5 darkened by
        /// 0.2 becomes 0.4.
        /// </summary>
        public Col Darkened(double amount)
        {
            float f = (float)amount;
            return new Col(r * (1f - f), g * (1f - f), b * (1f - f), a);
        }

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", r, g, b, a); }
    }
}
