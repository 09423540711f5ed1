/*
 * Every 0.25 seconds, compares each living player body this client has authority over with the
 * terrain height from data. A grounded position no lower than 1.5 below that height, with world
 * collision just under the feet, is stored as safe. A body more than 3 below terrain with nothing
 * overhead is counted as under. After two such ticks it is moved 1.2 above its safe point, or 2
 * above terrain if it has none, and its velocity is cleared.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace DeadGodLocations
{
    // Страховка: герой оказался под землёй — возвращаем туда, где он ещё стоял. Проверка не чаще 4 раз в секунду.
    public class UnderGuard : MonoBehaviour
    {
        public WorldData data;
        readonly Dictionary<CharacterBody, Vector3> safe = new Dictionary<CharacterBody, Vector3>();
        readonly Dictionary<CharacterBody, float> under = new Dictionary<CharacterBody, float>();
        float tick;

        void Update()
        {
            tick -= Time.deltaTime;
            if (tick > 0f) return;
            tick = 0.25f;
            if (data == null) return;
            int mask = LayerIndex.world.mask;
            foreach (var master in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = master && master.master ? master.master.GetBody() : null;
                if (!body || !body.characterMotor || !body.healthComponent || !body.healthComponent.alive || !body.characterMotor.hasEffectiveAuthority) continue;
                Vector3 p = body.footPosition;
                float ground = data.HeightAt(p.x, p.z);
                if (body.characterMotor.isGrounded && p.y > ground - 1.5f && Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 1.5f, mask, QueryTriggerInteraction.Ignore))
                    safe[body] = p;
                // World geometry within 400 units overhead means a cave or overhang, so being
                // below terrain height there is allowed.
                if (p.y >= ground - 3f || Physics.Raycast(p + Vector3.up * 1f, Vector3.up, 400f, mask, QueryTriggerInteraction.Ignore))
                {
                    under.Remove(body); continue;
                }
                // The first tick reaches 0.25 and waits. The second reaches 0.5 and returns the
                // body. A single tick back above ground clears the count.
                under[body] = (under.TryGetValue(body, out float t) ? t : 0f) + 0.25f;
                if (under[body] < 0.5f) continue;
                Vector3 back = safe.TryGetValue(body, out Vector3 s) ? s : new Vector3(p.x, ground + 2f, p.z);
                TeleportHelper.TeleportBody(body, back + Vector3.up * 1.2f, false);
                body.characterMotor.velocity = Vector3.zero;
                under.Remove(body);
                Plugin.Log.LogInfo($"[DGL] страховка: герой под землёй в {p} (земля {ground:0.0}), возвращён в {back}");
            }
        }
    }
}
