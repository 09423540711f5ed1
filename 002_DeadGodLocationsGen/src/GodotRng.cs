/*
 * Implements a PCG32 generator seeded the way Godot does, with bounded integers, unit-range floats
 * and range helpers built on top. Output depends only on the seed and the number of draws so far.
 * Callers sharing one instance therefore shift each other's sequences.
 */
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    // PCG32, as in Godot's RandomNumberGenerator.

    public sealed class GodotRng
    {
        const ulong DefaultInc = 1442695040888963407UL;
        ulong _state, _inc, _seed;

        public GodotRng() { Seed = 0; }
        public GodotRng(long seed) { Seed = (ulong)seed; }

        /// <summary>
        /// Setting the seed resets everything: it zeroes the state, sets an odd increment, steps
        /// once, adds the seed and steps again. Reading Seed returns the value last set, not the
        /// current state.
        /// </summary>
        public ulong Seed
        {
            get { return _seed; }
            set
            {
                _seed = value;
                _state = 0;
                // Shifting left and setting bit 0 makes the increment odd.
                _inc = unchecked((DefaultInc << 1) | 1);
                Next();
                _state += value;
                Next();
            }
        }

        public void SetSeed(long seed) { Seed = (ulong)seed; }

        /// <summary>RandomNumberGenerator.randi — PCG32 XSH-RR.</summary>
        public uint Next()
        {
            // Output comes from the state before it advances. The high bits are xor-shifted down
            // to 32 bits, then rotated by the state's top five bits.
            ulong oldstate = _state;
            unchecked
            {
                _state = oldstate * 6364136223846793005UL + _inc;
                uint xorshifted = (uint)(((oldstate >> 18) ^ oldstate) >> 27);
                int rot = (int)(oldstate >> 59);
                return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
            }
        }

        /// <summary>
        /// Value in [0, bound): values below `threshold` are rejected, so there is no modulo bias.
        /// </summary>
        public uint Bounded(uint bound)
        {
            // Computes 2^32 mod bound in uint arithmetic. Rejecting draws below that threshold
            // leaves a number of accepted values that is an exact multiple of bound. For bound = 3
            // the threshold is 1, so only a draw of 0 is retried. A bound of 0 throws
            // DivideByZeroException.
            uint threshold = (0 - bound) % bound;
            while (true)
            {
                uint r = Next();
                if (r >= threshold)
                    return r % bound;
            }
        }

        /// <summary>Godot randi(): a random unsigned 32-bit integer.</summary>
        public long Randi() { return Next(); }

        /// <summary>
        /// Counts leading zero bits: 0x00010000 gives 15, and zero gives 32.
        /// </summary>
        static int Clz(uint x)
        {
            if (x == 0) return 32;
            int c = 0;
            while ((x & 0x80000000u) == 0)
            {
                c++;
                x <<= 1;
            }
            return c;
        }

        /// <summary>Godot randf(): a single-precision float from 0 (inclusive) to 1 (exclusive).</summary>
        public float Randf()
        {
            // The first draw only sets the scale, and each leading zero halves it. With three
            // leading zeros, the result falls between 1/16 and 1/8. The second draw supplies the
            // significant bits, with its top bit forced on. A first draw of zero returns 0.
            uint curbits = Next();
            uint c = curbits;
            if (c == 0) return 0f;
            return Ldexpf((float)(Next() | 0x80000001), -32 - Clz(curbits));
        }

        /// <summary>
        /// Scales in double and rounds to float only once. The exponent here runs from −32 to −63,
        /// so the 2^−60 step runs at most once, when there are more than 28 leading zeros.
        /// </summary>
        static float Ldexpf(float x, int e)
        {
            double xv = x;
            while (e < -60)
            {
                xv *= 8.673617379884035E-19;      // 2^-60
                e += 60;
            }
            xv *= System.Math.Pow(2.0, e);
            return (float)xv;
        }

        public float RandfRange(double from, double to)
        {
            float from_f = (float)from;
            float to_f = (float)to;
            // Computes from + r·(to − from) in float: from 2 to 6 with r = 0.25 gives 3.
            return FmaF(Randf(), to_f - from_f, from_f);
        }

        /// <summary>
        /// Both ends are included, and the argument order does not matter. For (5, 2) it draws
        /// Bounded(4) and adds 2, giving a value from 2 to 5. Both bounds are truncated to int
        /// first.
        /// </summary>
        public long RandiRange(long from, long to)
        {
            int from_i = (int)from;
            int to_i = (int)to;
            if (from_i == to_i)
                return from_i;
            int range = from_i > to_i ? from_i - to_i : to_i - from_i;
            return (int)Bounded((uint)(range + 1)) + (from_i < to_i ? from_i : to_i);
        }
    }
}
