// Stand-in for the game's (RoR2) random generator (not the game's code): xoroshiro128+ seeded through splitmix64.
namespace RoR2
{
    public class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = Rotl(a, 24) ^ b ^ (b << 16);
                s1 = Rotl(b, 37);
                return result;
            }
        }

        public uint nextUint => (uint)(nextUlong >> 32);
        /// <summary>Uniform in [0, 1): the top 24 bits.</summary>
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1 << 24));
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
        /// <summary>Uniform in [min, maxExclusive).</summary>
        public int RangeInt(int min, int maxExclusive) => maxExclusive <= min ? min : min + (int)(nextUlong % (ulong)(maxExclusive - min));
    }
}
