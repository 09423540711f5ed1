/*
 * Starts a looping ambient sound for a biome by loading a game sound bank and posting its event on
 * a new child object. The object keeps the event name, so Replay can post it again, and destroying
 * the object stops its sounds.
 */
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    // Звуковое окружение: банк из игры загружается, событие запускает Util.PlaySound.
    public class Ambience : MonoBehaviour
    {
        string ev;

        /// <summary>
        /// Indexed by the biome's index; the order of entries must match that numbering.
        /// </summary>
        static readonly (string bank, string ev)[] Sets =
        {
            ("zoneLakesDay", "Play_AMB_zone_lakesDay"),
            ("zoneRootJungle", "Play_AMB_zone_rootJungle"),
            ("zoneDesert", "Play_AMB_zone_desert"),
            ("zoneLakesNight", "Play_AMB_zone_lakesNight"),
            ("zoneTundra", "Play_AMB_zone_tundra"),
            ("zoneDampCaveSimple", "Play_AMB_zone_damp_cave_simple"),
            ("zoneWispGraveyard", "Play_AMB_zone_wisp_graveyard"),
        };

        public static void Play(Biome b, Transform parent)
        {
            // Out-of-range indices play nothing and create no object.
            if (b.index < 0 || b.index >= Sets.Length) return;
            var set = Sets[b.index];
            var rc = AkSoundEngine.LoadBank(set.bank, out uint _);

            var go = new GameObject("Ambience");
            go.transform.SetParent(parent, false);
            go.AddComponent<Ambience>().ev = set.ev;

            var pid = Util.PlaySound(set.ev, go);
            // The bank load result and whether PlaySound returned a nonzero playing id are logged.
            Plugin.Log.LogInfo($"[DGL] звук окружения: банк {set.bank} -> {rc}, событие {set.ev} -> {(pid != 0 ? "играет" : "не играет")}");
        }

        public static void Replay(GameObject go)
        {
            var a = go.GetComponent<Ambience>();
            // Does nothing if the object has no Ambience component or its event was never set.
            if (a && a.ev != null) Util.PlaySound(a.ev, go);
        }

        void OnDestroy()
        {
            // Exceptions from the sound engine are ignored so that destruction continues.
            try { AkSoundEngine.StopAll(gameObject); } catch { }
        }
    }
}
