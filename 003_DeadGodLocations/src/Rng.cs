/*
 * The state advances by a 64-bit multiply-add on each call, and the output is built from the
 * previous state, so the constructor's two Next calls mix the seed in before first use.
 */
using System;

namespace DeadGodLocations
{
    /// <summary>
    /// Генератор PCG32 (XSH RR).
    /// </summary>
    public class Rng
    {
        private ulong state;
        private const ulong Inc = 1442695040888963407UL;

        public Rng(long seed)
        {
            state = 0;
            Next();
            state += unchecked((ulong)seed);
            Next();
        }

        public uint Next()
        {
            ulong old = state;
            state = unchecked(old * 6364136223846793005UL + Inc);
            uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xorShifted >> rot) | (xorShifted << (-rot & 31));
        }

        public float Next01() => Next() / 4294967296f;

        public float Range(float a, float b) => a + (b - a) * Next01();

        /// <summary>
        /// Both ends are inclusive; for example, RangeInt(1, 6) returns 1 + Next() % 6.
        /// </summary>
        public int RangeInt(int a, int b) => a + (int)(Next() % (uint)(b - a + 1));
    }
}
