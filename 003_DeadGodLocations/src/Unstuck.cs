/*
 * Runs every Step seconds over living player bodies this client controls that are not in a
 * vehicle, and keeps one Track per body. A window starts at the feet whenever input stops and
 * after each check. Once the window is Window seconds old with movement still held, distance from
 * the anchor and the share of airborne ticks decide between pushing and teleporting. Pushes add up
 * across windows. They reset after a teleport, or after 8 seconds pass with no new hover.
 */
using UnityEngine;
using RoR2;
using KinematicCharacterController;
using System.Collections.Generic;

namespace DeadGodLocations
{
    // Страховка: нажимают движение, а герой за окно почти не сдвинулся и большую часть времени провёл
    // в воздухе — его держит стенка. Сначала выталкиваем его вверх, а если это повторяется, —
    // переносим на последнюю точку, где он устойчиво стоял на земле.
    public class Unstuck : MonoBehaviour
    {
        /// <summary>
        /// lastGround is the newest stable-ground foot position. Anchor and anchorTime start the
        /// window, ticks and airTicks count checks in it, and pushes and lastPush track escalation.
        /// </summary>
        class Track { public Vector3 lastGround, anchor; public float anchorTime, lastPush; public int ticks, airTicks, pushes; }
        readonly Dictionary<CharacterBody, Track> tracks = new Dictionary<CharacterBody, Track>();
        float tick;
        public static bool Debug;
        const float Step = 0.25f, Window = 2.5f;

        void Update()
        {
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = Step;
            foreach (var master in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = master && master.master ? master.master.GetBody() : null;
                if (!body || !body.hasEffectiveAuthority || !body.characterMotor || !body.healthComponent || !body.healthComponent.alive || body.currentVehicle) continue;
                CharacterMotor motor = body.characterMotor;
                Vector3 feet = body.footPosition;
                if (!tracks.TryGetValue(body, out Track t)) { t = new Track { lastGround = feet, anchor = feet, anchorTime = Time.time }; tracks[body] = t; }
                bool input = body.inputBank && body.inputBank.moveVector.sqrMagnitude > 0.1f;
                if (motor.isGrounded && motor.Motor.GroundingStatus.IsStableOnGround) t.lastGround = feet;
                else t.airTicks++;
                t.ticks++;
                if (!input) { Restart(t, feet); continue; }
                // Смотрим только из окна: короткое касание не обнуляет зачёт, иначе прыгающий герой не доходил бы до проверки
                if (Time.time - t.anchorTime < Window) continue;
                float moved = Vector3.Distance(feet, t.anchor);
                // Example: 10 checks with 6 airborne gives 6 > 10 / 2 = 5, so moving under 1.5 m
                // counts as hovering. With 11 checks, integer division still needs more than 5.
                bool hover = moved < 1.5f && t.airTicks > t.ticks / 2;
                if (Debug && moved < 1.5f) Plugin.Log.LogInfo($"[DGL] стоит на месте: ноги {feet}, за {Window} с сдвиг {moved:0.0} м, в воздухе {t.airTicks} из {t.ticks} проверок, скорость {motor.velocity}");
                Restart(t, feet);
                if (!hover) { if (Time.time - t.lastPush > 8f) t.pushes = 0; continue; }
                t.pushes++; t.lastPush = Time.time;
                // If the feet are within 0.5 m of the last ground point, a push has no real
                // direction, so the second push already teleports.
                if (t.pushes >= 3 || (Vector3.Distance(t.lastGround, feet) < 0.5f && t.pushes >= 2))
                {
                    TeleportHelper.TeleportBody(body, t.lastGround + Vector3.up * 1f, false);
                    t.pushes = 0;
                    Plugin.Log.LogInfo($"[DGL] застрял у {feet}: перенесён на {t.lastGround}");
                    continue;
                }
                Vector3 d = t.lastGround - feet;
                d.y = 0f;
                // A horizontal gap under 0.5 m (squared, under Step) gives no usable direction, so
                // a random horizontal one is picked.
                if (d.sqrMagnitude < Step) { Vector2 r = Random.insideUnitCircle.normalized; d = new Vector3(r.x, 0f, r.y); }
                // Ungrounding first stops the motor from snapping back to the floor, so the 8
                // sideways and 16 upward velocity takes hold.
                motor.Motor.ForceUnground(0.1f);
                motor.velocity = d.normalized * 8f + Vector3.up * 16f;
                Plugin.Log.LogInfo($"[DGL] застрял у {feet}: вытолкнут (попытка {t.pushes})");
            }
        }

        /// <summary>
        /// Keeps lastGround and the push count.
        /// </summary>
        static void Restart(Track t, Vector3 feet) { t.anchor = feet; t.anchorTime = Time.time; t.ticks = 0; t.airTicks = 0; }
    }
}
