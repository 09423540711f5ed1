/*
 * Keeps bodies from being lost in the shaft. Every 0.25 s ShaftSafe's Update does two things. On
 * the server it teleports living monsters that fell below y -38 back beside a saved spot. On each
 * peer it saves, per player, the foot position when that player stands stably on a wide "Ledge "
 * or "Arena " collider. ShaftCatcher is a trigger that flings an entering player upward and, after
 * 0.9 s, calls ShaftSafe.Return to put them on their saved spot or on the catcher's fallback. The
 * static spots dictionary is shared by all instances and cleared whenever a ShaftSafe is enabled.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    public class ShaftSafe : MonoBehaviour
    {
        /// <summary>
        /// Static and keyed by body; entries are removed only by OnEnable's Clear.
        /// </summary>
        static readonly Dictionary<CharacterBody, Vector3> spots = new Dictionary<CharacterBody, Vector3>();
        float tick;
        bool logged;

        private void OnEnable() => spots.Clear();

        void Update()
        {
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 0.25f;
            if (NetworkServer.active)
            {
                // Monsters return to whichever saved player spot the enumerator yields first, or
                // to Shaft.Spawn when none is saved.
                Vector3 spawn = Shaft.Spawn;
                foreach (var kv in spots)
                {
                    spawn = kv.Value;
                    break;
                }
                var gone = new List<CharacterBody>();
                foreach (var b in CharacterBody.readOnlyInstancesList)
                {
                    if (!b || !b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Monster) continue;
                    if (!b.healthComponent || !b.healthComponent.alive) continue;
                    if (b.transform.position.y >= -38f) continue;
                    gone.Add(b);
                }
                for (int i = 0; i < gone.Count; i++)
                {
                    // Returned monsters are spread 3 units around the spot at i*2.1 radians and
                    // lifted 2, so they do not stack; i=0 lands 3 along +x.
                    var pos = spawn + new Vector3(Mathf.Cos(i * 2.1f), 0f, Mathf.Sin(i * 2.1f)) * 3f + Vector3.up * 2f;
                    TeleportHelper.TeleportBody(gone[i], pos, false);
                    if (gone[i].characterMotor) gone[i].characterMotor.velocity = Vector3.zero;
                    var rb = gone[i].GetComponent<Rigidbody>();
                    if (rb && !rb.isKinematic) rb.velocity = Vector3.zero;
                    Plugin.Log.LogInfo($"[DGL] шахта: враг {gone[i].name} упал в пропасть, возвращён к {pos}");
                }
            }
            // Not gated by NetworkServer.active, so each peer records spots for the players it
            // sees.
            foreach (var pcm in PlayerCharacterMasterController.instances)
            {
                var b = pcm && pcm.master ? pcm.master.GetBody() : null;
                if (!b || !b.characterMotor || !b.healthComponent || !b.healthComponent.alive)
                    continue;
                var motor = b.characterMotor;
                if (!logged)
                {
                    logged = true;
                    float g = Mathf.Abs(Physics.gravity.y);
                    // Logged once per component. The height is jumpPower²/2g; for example, power
                    // 15 under gravity 30 gives 3.75 m.
                    Plugin.Log.LogInfo($"[DGL] прыжок героя: сила {b.jumpPower:0.0}, тяжесть {g:0.0}, " +
                        $"высота прыжка {b.jumpPower * b.jumpPower / (2 * g):0.00} м, бег {b.moveSpeed:0.0} м/с, " +
                        $"прыжков {b.maxJumpCount}");
                }
                if (!motor.isGrounded || !motor.Motor.GroundingStatus.IsStableOnGround) continue;
                var foot = b.footPosition;
                // Feet below y -6 are never saved.
                if (foot.y < -6f) continue;
                // The ray starts 0.6 above the foot and reaches 1.9 below it.
                var origin = foot + Vector3.up * 0.6f;
                if (!Physics.Raycast(origin, Vector3.down, out var hit, 2.5f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) continue;
                var n = hit.collider.name;
                // && binds tighter than ||, so the body is skipped when the name starts with
                // neither prefix, or when it starts with "Arena Fill".
                if (!n.StartsWith("Ledge ") && !n.StartsWith("Arena ") || n.StartsWith("Arena Fill")) continue;
                bool wide = true;
                // Eight probes at 45° steps (0.7854 rad), 4.5 out and cast 3.5 down from 1.5 up. A
                // probe that hits nothing, or hits more than 1.6 from the foot height, rejects the
                // spot.
                for (int k = 0; k < 8 && wide; k++)
                {
                    float a = k * 0.7854f;
                    var p = foot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4.5f + Vector3.up * 1.5f;
                    if (!Physics.Raycast(p, Vector3.down, out var h2, 3.5f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore) || Mathf.Abs(h2.point.y - foot.y) > 1.6f) wide = false;
                }
                if (wide) spots[b] = foot;
            }
        }

        public static void Return(CharacterBody body, Vector3 fallback)
        {
            if (!body) return;
            var pos = spots.TryGetValue(body, out var p) ? p : fallback;
            // Lifted 1.2 so the body lands on the ledge rather than in it.
            TeleportHelper.TeleportBody(body, pos + Vector3.up * 1.2f, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }

    public class ShaftCatcher : MonoBehaviour
    {
        public Vector3 fallback;
        /// <summary>
        /// Per-catcher timestamps; a player re-entering within 2 s is ignored.
        /// </summary>
        readonly Dictionary<CharacterBody, float> last = new Dictionary<CharacterBody, float>();

        void OnTriggerEnter(Collider other)
        {
            var body = other.GetComponent<CharacterBody>();
            var motor = other.GetComponent<CharacterMotor>();
            if (!body || !motor || !body.isPlayerControlled) return;
            if (last.TryGetValue(body, out float t) && Time.time - t < 2f) return;
            last[body] = Time.time;
            Util.PlaySound("Play_env_geyser_launch", gameObject);
            // The sound plays on every peer and the buff is added on the server; only the peer
            // with motor authority goes on to launch the body.
            if (NetworkServer.active) body.AddTimedBuff(JunkContent.Buffs.IgnoreFallDamage, 6f);
            if (!motor.hasEffectiveAuthority) return;
            // Sets velocity to 55 upward, ForceUnground keeps ground snapping from cancelling the
            // launch, and resetting jumpCount restores the player's jumps.
            motor.velocity = Vector3.up * 55f;
            motor.Motor.ForceUnground(0.1f);
            motor.jumpCount = 0;
            StartCoroutine(Back(body));
        }

        System.Collections.IEnumerator Back(CharacterBody body)
        {
            // Waits 0.9 s into the flight before Return teleports the body.
            yield return new WaitForSeconds(0.9f);
            ShaftSafe.Return(body, fallback);
        }
    }
}
