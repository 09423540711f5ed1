/*
 * This adds a label showing the biome name and world number to the HUD's top-left corner and to
 * the bottom of the pause screen. Attach builds each label and its text component. A SeedLabel on
 * the label rebuilds the text every frame and writes it only when it changes. The text is empty on
 * scenes that Biomes does not recognise.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DeadGodLocations
{
    public static class SeedHud
    {
        public static void Init()
        {
            // метка мира в левом верхнем углу HUD
            On.RoR2.UI.HUD.Awake += (orig, self) =>
            {
                // The original Awake runs first, so the HUD's containers exist before the label is
                // attached.
                orig(self);
                try
                {
                    // This falls back to the HUD's own transform when it has no main container.
                    var parent = self.mainContainer != null ? self.mainContainer.transform : self.transform;
                    Attach(parent, new Vector2(0.0f, 1.0f), new Vector2(14, -10), 20f);
                    Plugin.Log.LogInfo("[DGL] метка мира добавлена в HUD: " + parent.name);
                }
                catch (System.Exception e) { Plugin.Log.LogError("[DGL] HUD: " + e); }
            };
            // и внизу экрана паузы
            On.RoR2.UI.PauseScreenController.Awake += (orig, self) =>
            {
                orig(self);
                // A larger font is used on the pause screen, centred 40 units above the bottom
                // edge.
                try { Attach(self.transform, new Vector2(0.5f, 0.0f), new Vector2(0, 40), 28f); }
                catch (System.Exception e) { Plugin.Log.LogError("[DGL] пауза: " + e); }
            };
        }

        private static void Attach(Transform parent, Vector2 anchor, Vector2 offset, float size)
        {
            var go = new GameObject("DGL Seed Label");
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = anchor;
            // Because the anchor and pivot are the same point, the offset is measured from that
            // corner or edge of the parent.
            rt.pivot = anchor;
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(900, 80);
            var txt = go.AddComponent<HGTextMeshProUGUI>();
            txt.fontSize = size;
            // Left-anchored labels align to the top-left. The others align to the bottom centre.
            txt.alignment = anchor.x < 0.25f ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Bottom;
            txt.color = new Color(1, 1, 1, 0.85f);
            // Turning off raycasts stops the label from blocking clicks on the UI underneath.
            txt.raycastTarget = false;
            var label = go.AddComponent<SeedLabel>();
            label.text = txt;
        }
    }

    public class SeedLabel : MonoBehaviour
    {
        public TextMeshProUGUI text;
        private string last;

        private void Update()
        {
            string t = "";
            // The biome is looked up by the active scene's name each frame, so the label clears
            // itself on scenes that are not generated.
            var b = Biomes.ByScene(SceneManager.GetActiveScene().name);
            if (b != null && StageBuilder.Current != null)
            {
                bool ru = Content.IsRussian(Language.currentLanguageName);
                t = ru ? $"{b.ru} · мир #{StageBuilder.CurrentSeed}" : $"{b.en} · world #{StageBuilder.CurrentSeed}";
                // особенность мира — второй строкой
                var trait = WorldTraits.Text(b.ru, ru);
                // The world trait goes on a second line in a smaller, tinted font, and only when
                // there is one.
                if (!string.IsNullOrEmpty(trait)) t += "\n<size=75%><color=#ffd27a>" + trait + "</color></size>";
            }
            // Assigning text only when it changes avoids rebuilding the text mesh every frame.
            if (t != last) { last = t; text.text = t; }
        }
    }
}
