/*
 * Wraps a FastNoiseLite instance set up as OpenSimplex2S with FBm layering, lacunarity 2 and gain
 * 0.5. A seed, a frequency and an octave count fix the whole field.
 */
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    public sealed class GodotNoise
    {
        readonly FastNoiseLite _n;

        public GodotNoise(int seed, float frequency, int octaves)
        {
            // SetSeed below replaces the seed passed to this constructor.
            _n = new FastNoiseLite(1337);
            _n.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2S);
            _n.SetSeed(seed);
            _n.SetFrequency(frequency);
            _n.SetFractalType(FastNoiseLite.FractalType.FBm);
            _n.SetFractalOctaves(octaves);
            _n.SetFractalLacunarity(2.0f);
            _n.SetFractalGain(0.5f);
            _n.SetFractalWeightedStrength(0.0f);
            _n.SetFractalPingPongStrength(2.0f);
        }

        /// <summary>
        /// Noise at (x, y), evaluated in single precision.
        /// </summary>
        public double Get(double x, double y)
        {
            // Adding 0.0f turns a negative zero into positive zero. Apart from that, the
            // coordinates are only narrowed to float.
            float fx = (float)x + 0.0f;
            float fy = (float)y + 0.0f;
            return _n.GetNoise(fx, fy);
        }
    }
}
