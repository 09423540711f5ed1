namespace DeadGodLocations
{
    using UnityEngine;
    using RoR2;

    // Dropping the vine: the first player to walk into the trigger releases it once, showing the hanging
    // section and its launcher and hiding the bud, so there is a quick way back up from below.
    public class VineShortcut : MonoBehaviour
    {
        public GameObject hanging;  // the vine section that holds the lift (off until the drop)
        public GameObject launcher; // the branch it catches on
        public GameObject bud;      // the flower bud above it
        public GameObject knot;
        bool done;

        void OnTriggerEnter(Collider other)
        {
            // The release happens once per instance; every later entry is ignored.
            if (done) { return; }
            var body = other.GetComponent<CharacterBody>();
            // Only a player's body counts, looked up on the entering collider's own object.
            if (!body || !body.isPlayerControlled) { return; }

            // Set before the effects so nothing below can repeat.
            done = true;
            if (hanging) { hanging.SetActive(true); }
            if (launcher) { launcher.SetActive(true); }
            if (bud) { bud.SetActive(false); }
            Util.PlaySound("Play_env_geyser_launch", gameObject);
            Chat.AddMessage(Content.IsRussian(Language.currentLanguageName)
                ? "<color=#7fe8d8>Лиана сброшена: снизу теперь быстрый путь наверх.</color>"
                : "<color=#7fe8d8>Vine dropped: a quick way back up from below.</color>");
        }
    }
}
