namespace DeadGodLocations
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Networking;
    using RoR2;

    // Falling into the abyss costs a quarter of the survivor's full combined health, at most once every
    // three seconds per survivor.
    public class AbyssHurt : MonoBehaviour
    {
        readonly Dictionary<CharacterBody, float> last = new Dictionary<CharacterBody, float>();

        void OnTriggerEnter(Collider other)
        {
            // Damage and return are decided on the server only.
            if (!NetworkServer.active) { return; }
            var body = other.GetComponent<CharacterBody>();
            if (!body || !body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive) { return; }
            // Each body has its own 3 s cooldown; an entry sooner than that is ignored.
            if (last.TryGetValue(body, out float t) && Time.time - t < 3f) { return; }
            last[body] = Time.time;

            // NonLethal leaves the survivor alive; armour is bypassed so the full quarter lands,
            // e.g. 100 from 400 combined health. Procs are off.
            body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = body.healthComponent.fullCombinedHealth * 0.25f,
                position = body.corePosition,
                damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.BypassOneShotProtection,
                procCoefficient = 0f,
                damageColorIndex = (DamageColorIndex)9,
            });
            // in the cavern, the survivor is sent back up to the first ledge
            if (Cavern.Active && Shaft.Ledges.Count > 0) { ShaftSafe.Return(body, Shaft.Ledges[0].c + Vector3.up); }
            Chat.AddMessage(Content.IsRussian(Language.currentLanguageName)
                ? "<color=#ffab3d>Пропасть забрала часть сил. Оранжевые грибы внизу ловят и бросают обратно.</color>"
                : "<color=#ffab3d>The abyss took its toll. Orange mushrooms below catch you and throw you back.</color>");
        }
    }
}
