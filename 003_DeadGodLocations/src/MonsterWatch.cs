/*
 * Server-side only, samples every monster-team master every 10 seconds and logs a summary every 60
 * seconds. A master counts as stuck on its third consecutive sample in which it moved less than 2
 * m while its current enemy was more than 25 m away. The counters and the list of up to six
 * positions reset after each report, and masters that no longer exist are pruned then.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    // мониторинг врагов: в логе сервера раз в минуту - кто пришёл, кто застрял и где.
    public class MonsterWatch : MonoBehaviour
    {
        /// <summary>
        /// last holds each master's foot position at the previous sample; still counts its
        /// consecutive samples without movement.
        /// </summary>
        private readonly Dictionary<CharacterMaster, Vector3> last = new Dictionary<CharacterMaster, Vector3>();
        private readonly Dictionary<CharacterMaster, int> still = new Dictionary<CharacterMaster, int>();
        private float tick = 10f;
        private float report = 60f;
        private int seen, stuck;
        private readonly List<string> spots = new List<string>();

		private void Update()
		{
			if (!NetworkServer.active) return;
			tick -= Time.deltaTime;
			report -= Time.deltaTime;

			if (tick <= 0f)
			{
				tick = 10f;
				foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
				{
					if (!master || master.teamIndex != TeamIndex.Monster) continue;
					CharacterBody body = master.GetBody();
					if (!body || !body.characterMotor) continue;
					var ai = master.GetComponent<RoR2.CharacterAI.BaseAI>();
					GameObject target = ai && ai.currentEnemy != null ? ai.currentEnemy.gameObject : null;
					Vector3 p = body.footPosition;
					// A monster with no target, or one within 25 m of it, is never counted as
					// stuck.
					bool active = target && Vector3.Distance(target.transform.position, p) > 25f;
					if (last.TryGetValue(master, out Vector3 old) && active && Vector3.Distance(old, p) < 2f)
					{
						still[master] = still.TryGetValue(master, out int s) ? s + 1 : 1;
						// Matching exactly 3 counts a master once per streak; later samples push
						// the count past 3 without recounting, and moving resets it to 0.
						if (still[master] == 3)
						{
							stuck++;
							if (spots.Count < 6) spots.Add($"{body.GetDisplayName()} у ({p.x:0}, {p.y:0}, {p.z:0})");
						}
					}
					else still[master] = 0;
					// A master counts as new the first time it enters last; it stays there until
					// pruned, so it is counted once.
					if (!last.ContainsKey(master)) seen++;
					last[master] = p;
				}
			}

			if (report <= 0f)
			{
				report = 60f;
				if (seen > 0)
					Plugin.Log.LogInfo($"[DGL] враги за минуту: новых {seen}, застряли {stuck}" + (spots.Count > 0 ? ": " + string.Join("; ", spots) : ""));
				seen = 0; stuck = 0; spots.Clear();
				var dead = new List<CharacterMaster>();
				// Destroyed masters test false; they are gathered first because a dictionary
				// cannot be modified while being enumerated.
				foreach (CharacterMaster m in last.Keys) if (!m) dead.Add(m);
				foreach (CharacterMaster m in dead) { last.Remove(m); still.Remove(m); }
			}
		}
    }
}
