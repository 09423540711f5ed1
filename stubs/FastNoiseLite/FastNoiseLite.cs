// Stand-in: a small own replacement of the FastNoiseLite library, written for
// its one caller, 002_DeadGodLocationsGen/src/GodotNoise.cs. It is not the
// library: it holds only the members GodotNoise calls, and its values differ.
// Noise: seeded 2D gradient noise on a skewed triangular (simplex) lattice with
// a wide radial kernel, summed as FBm over octaves and scaled to about -1..1.
using System;

public class FastNoiseLite
{
    public enum NoiseType { OpenSimplex2S }
    public enum FractalType { FBm }

    const float Skew = 0.36602540378f;   // (sqrt(3) - 1) / 2
    const float Unskew = 0.21132486540f; // (3 - sqrt(3)) / 6
    const float Radius2 = 2f / 3f;       // kernel radius squared = lattice edge squared
    const float Scale = 18.0f;           // brings one octave to about -1..1
    const int GradientCount = 24;

    NoiseType _noiseType = NoiseType.OpenSimplex2S;
    FractalType _fractalType = FractalType.FBm;
    int _seed;
    float _frequency = 0.01f;
    int _octaves = 3;
    float _lacunarity = 2f;
    float _gain = 0.5f;
    float _weightedStrength;
    float _pingPongStrength = 2f;

    public FastNoiseLite(int seed) { _seed = seed; }

    public void SetNoiseType(NoiseType t) { _noiseType = t; }
    public void SetSeed(int s) { _seed = s; }
    public void SetFrequency(float f) { _frequency = f; }
    public void SetFractalType(FractalType t) { _fractalType = t; }
    public void SetFractalOctaves(int o) { _octaves = o; }
    public void SetFractalLacunarity(float l) { _lacunarity = l; }
    public void SetFractalGain(float g) { _gain = g; }
    public void SetFractalWeightedStrength(float w) { _weightedStrength = w; }
    // Kept for a ping-pong fractal, which this replacement does not have.
    public void SetFractalPingPongStrength(float p) { _pingPongStrength = p; }

    /// <summary>FBm of simplex-lattice gradient noise at (x, y), about -1..1.</summary>
    public float GetNoise(float x, float y)
    {
        x *= _frequency;
        y *= _frequency;
        float sum = 0f, amplitude = 1f, total = 0f, weight = 1f;
        for (int o = 0; o < Math.Max(1, _octaves); o++)
        {
            float n = Single(_seed + o, x, y);
            sum += n * amplitude * weight;
            total += amplitude;
            // Weighted strength: a low octave value damps the next octave (0 = plain FBm).
            weight = 1f - _weightedStrength * (1f - Math.Min(n + 1f, 2f) * 0.5f);
            amplitude *= _gain;
            x *= _lacunarity;
            y *= _lacunarity;
        }
        return sum / total;
    }

    static float Single(int seed, float x, float y)
    {
        // Skew into lattice space to find the cell, then sum the kernels of the
        // lattice points around it that lie within the radius.
        float s = (x + y) * Skew;
        int i0 = (int)Math.Floor(x + s), j0 = (int)Math.Floor(y + s);
        float value = 0f;
        for (int i = i0 - 1; i <= i0 + 2; i++)
            for (int j = j0 - 1; j <= j0 + 2; j++)
            {
                float t = (i + j) * Unskew;
                float dx = x - (i - t), dy = y - (j - t);
                float a = Radius2 - dx * dx - dy * dy;
                if (a <= 0f) continue;
                double angle = Hash(seed, i, j) % GradientCount * (2 * Math.PI / GradientCount);
                a *= a;
                value += a * a * (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
            }
        return value * Scale;
    }

    static uint Hash(int seed, int i, int j)
    {
        uint h = (uint)seed * 0x9E3779B9u ^ (uint)i * 0x85EBCA6Bu ^ (uint)j * 0xC2B2AE35u;
        h ^= h >> 16;
        h *= 0x7FEB352Du;
        h ^= h >> 15;
        h *= 0x846CA68Bu;
        return h ^ (h >> 16);
    }
}
