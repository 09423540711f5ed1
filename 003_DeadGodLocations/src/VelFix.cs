/*
 * Sets the linear, orbital, orbital-offset and radial curves to zero. Module structs forward
 * writes to their particle system, so the by-value parameter still takes effect.
 */
using UnityEngine;

namespace DeadGodLocations
{
    // Обнулить все скорости модуля
    public static class VelFix
    {
        public static void Same(ParticleSystem.VelocityOverLifetimeModule v)
        {
            ParticleSystem.MinMaxCurve z = new ParticleSystem.MinMaxCurve(0f, 0f);
            v.x = z; v.y = z; v.z = z;
            v.orbitalX = z; v.orbitalY = z; v.orbitalZ = z;
            v.orbitalOffsetX = z; v.orbitalOffsetY = z; v.orbitalOffsetZ = z;
            v.radial = z;
        }
    }
}
