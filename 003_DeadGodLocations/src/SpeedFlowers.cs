using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    // "Speed Flowers": a player entering one gets Whip Boost for 6 s.
    public class SpeedFlowers : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            // The buff is added only on the server; a client's own trigger event does nothing.
            if (!NetworkServer.active) return;
            var body = other.GetComponent<CharacterBody>();
            if (!body || !body.isPlayerControlled) return;
            body.AddTimedBuff(RoR2Content.Buffs.WhipBoost, 6f);
            Util.PlaySound("Play_item_proc_bounce", gameObject);
        }
    }
}
