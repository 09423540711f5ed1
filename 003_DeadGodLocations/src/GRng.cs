/*
 * Thin adapter over Gen.GodotRng that offers the same member names as Rng, forwarding each call
 * directly with casts.
 */
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    public class GRng
    {
        private readonly DeadGodLocations.Gen.GodotRng r;
        public GRng(long seed) => r = new DeadGodLocations.Gen.GodotRng(seed);
        public uint Next() => (uint)r.Randi();
        public float Next01() => r.Randf();
        public float Range(float a, float b) => r.RandfRange(a, b);
        public int RangeInt(int a, int b) => (int)r.RandiRange(a, b);
    }
}
