/*
 * Hooks the main menu's Start so that, after the game's own setup, a copy of the Eclipse button is
 * placed right after it and turned into a launcher for a custom game mode. Add finds the Eclipse
 * button by its title token, clones it, swaps the text and hover tokens, replaces the click
 * handler with a console command, and removes components whose type names mention unlocks or
 * Eclipse. Any exception is logged instead of thrown, so the menu still opens if its layout
 * differs.
 */
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DeadGodLocations
{
    public static class MenuButton
    {
        public static void Init()
        {
            On.RoR2.UI.MainMenu.MainMenuController.Start += (orig, self) =>
            {
                // The original Start runs first so the menu hierarchy exists before Add searches
                // it.
                orig(self);
                try { Add(self); }
                catch (Exception e) { Plugin.Log.LogError("[DGL] кнопка меню: " + e); }
            };
        }

        private static void Add(MainMenuController menu)
        {
            // Passing true includes inactive children, so the button is found even while its panel
            // is hidden.
            var texts = menu.GetComponentsInChildren<LanguageTextMeshController>(true);
            LanguageTextMeshController title = texts.FirstOrDefault(l => l.token == "TITLE_ECLIPSE");
            if (!title)
            {
                // Up to 40 distinct tokens are logged so the correct token can be located when the
                // lookup fails.
                Plugin.Log.LogWarning("[DGL] не нашёл кнопку Eclipse в меню: " + string.Join(", ", texts.Select(l => l.token).Distinct().Take(40)));
                return;
            }

            HGButton eclipse = title.GetComponentInParent<HGButton>(true);
            if (!eclipse) { Plugin.Log.LogWarning("[DGL] у Eclipse нет HGButton: " + Path(title.transform)); return; }
            // If a button with this name already sits under the same parent, nothing is added, so
            // repeated calls never stack copies.
            if (eclipse.transform.parent.Find("DGL Mode Button")) return;

            GameObject copy = UnityEngine.Object.Instantiate(eclipse.gameObject, eclipse.transform.parent);
            copy.name = "DGL Mode Button";
            copy.transform.SetSiblingIndex(eclipse.transform.GetSiblingIndex() + 1);

            foreach (LanguageTextMeshController l in copy.GetComponentsInChildren<LanguageTextMeshController>(true))
                if (l.token == "TITLE_ECLIPSE") l.token = "DGL_GAMEMODE_NAME";

            HGButton button = copy.GetComponent<HGButton>();
            button.hoverToken = "DGL_GAMEMODE_DESC";
            // Assigning a new event, rather than adding to it, drops the listeners cloned from the
            // Eclipse button, so a click runs only this command.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() =>
            {
                RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode DeadGodRun; host 0;\"", false);
            });

            foreach (MonoBehaviour mb in copy.GetComponents<MonoBehaviour>())
            {
                string n = mb.GetType().Name;
                // Removal is by substring of the type name, so every component on the root whose
                // name contains either word is destroyed.
                if (n.Contains("Unlockable") || n.Contains("Eclipse")) UnityEngine.Object.Destroy(mb);
            }

            // The clone keeps the source's active state, so it is switched on explicitly.
            copy.SetActive(true);
            Plugin.Log.LogInfo("[DGL] кнопка режима добавлена в меню: " + Path(copy.transform));
        }

        /// <summary>
        /// Builds a slash-separated path from the root down, for example "Root/Panel/Button", for
        /// log lines only.
        /// </summary>
        private static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;
    }
}
