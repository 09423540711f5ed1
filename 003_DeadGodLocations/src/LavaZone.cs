/*
 * Deals periodic server-side damage to each living body inside the trigger volume. A
 * per-HealthComponent table of next-tick times limits the rate, and the static OldBounce flag can
 * also launch bodies upward.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    // Лава: пока тело находится в объёме, раз в 0.35 с оно получает
    // урон в 5% полного запаса здоровья (только на сервере).
    public class LavaZone : MonoBehaviour
    {
        /// <summary>
        /// Static, so one setting covers every lava zone at once.
        /// </summary>
        public static bool OldBounce;
        // время следующего урона для каждой цели
        private readonly Dictionary<HealthComponent, float> next =
            new Dictionary<HealthComponent, float>();

        /// <summary>
        /// Unity calls this every physics step for each collider in the trigger. Several colliders
        /// of one body resolve to the same HealthComponent, so they share one tick timer.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            HealthComponent hc = other.GetComponentInParent<HealthComponent>();
            if (!hc || !hc.alive)
            {
                return;
            }
            float nextTick;
            if (next.TryGetValue(hc, out nextTick) && Time.time < nextTick)
            {
                return;
            }
            next[hc] = Time.time + 0.35f;
            // старый режим: лава подбрасывает тело вверх
            if (OldBounce)
            {
                CharacterMotor motor = hc.body ? hc.body.characterMotor : null;
                // Only bodies rising slower than 12 are kicked, so a body already flying upward is
                // not launched again.
                if (motor && motor.velocity.y < 12f)
                {
                    motor.velocity = new Vector3(motor.velocity.x, 18f, motor.velocity.z);
                    motor.Motor.ForceUnground(0.1f);
                }
            }
            // Example: with 1000 full combined health each tick deals 50, about 143 per second at
            // one tick per 0.35 s.
            hc.TakeDamage(new DamageInfo
            {
                damage = hc.fullCombinedHealth * 0.05f,
                position = other.transform.position,
                damageType = DamageType.BypassArmor | DamageType.IgniteOnHit,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.WeakPoint
            });
        }
    }
}
