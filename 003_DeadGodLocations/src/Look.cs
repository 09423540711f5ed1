using HG;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace DeadGodLocations
{
    /// <summary>
    /// Small colour and noise helpers shared by the generators.
    /// </summary>
    public static class Look
    {
        /// <summary>A copy of this shade with its value cut by a share.</summary>
        public static Color Darkened(this Color c, float amount)
        {
            // Each channel is scaled by 1 − amount and alpha is kept: (.8, .4, .2) darkened by .25
            // is (.6, .3, .15).
            return new Color(c.r * (1 - amount), c.g * (1 - amount), c.b * (1 - amount), c.a);
        }

        public static Color Lightened(this Color c, float amount)
        {
            // Moves each channel the given share toward 1, with alpha kept: .5 lightened by .5 is
            // .75.
            return new Color(c.r + (1 - c.r) * amount, c.g + (1 - c.g) * amount, c.b + (1 - c.b) * amount, c.a);
        }

        public static Color LerpTo(this Color a, Color b, float t)
        {
            // Unclamped, unlike Color.Lerp, so a t outside 0..1 extrapolates.
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>The colour converted to linear space when the project renders in
        /// linear colour space, and unchanged otherwise.</summary>
        public static Color Lin(this Color c)
        {
            if (QualitySettings.activeColorSpace != ColorSpace.Linear) return c;
            return c.linear;
        }

        /// <summary>Parse a colour written as a hex string, with or without its
        /// leading #.</summary>
        public static Color Html(string hex)
        {
            Color c;
            // A parse failure is not reported to the caller.
            ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out c);
            return c;
        }

        public static float Fract(float x)
        {
            return x - Mathf.Floor(x);
        }

        /// <summary>A hash of one number onto [0, 1).</summary>
        public static float Hash1(float n)
        {
            return Fract(Mathf.Sin(n * 91.3458f) * 47453.5453f);
        }
    }
}
