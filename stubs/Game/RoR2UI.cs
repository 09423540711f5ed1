// Stand-in for the game's (RoR2) UI and TextMeshPro (not the game): menu, HUD and pause screen whose Start/Awake
// run their hooks; text components keep their text; a LanguageTextMeshController shows its token's string.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Bottom }
    public class TMP_FontAsset : Object { }
    public class TMP_Text : Graphic
    {
        /// <summary>
        /// A plain field here, so setting text only stores the string; in TextMeshPro, text is a
        /// property whose setter also marks the layout and mesh for rebuild.
        /// </summary>
        public string text;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TMP_FontAsset font;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : MonoBehaviour { }
}

namespace RoR2.UI
{
    public class HGButton : Button { public string hoverToken; }
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
        void Start() { var t = GetComponent<TMPro.TMP_Text>(); if (t) t.text = Language.GetString(token); }
    }

    public class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        void Awake() => On.RoR2.UI.HUD.Call(this, self =>
        {
            self.mainContainer = new GameObject("MainContainer");
            self.mainContainer.transform.SetParent(self.transform, false);
        });
    }

    public class PauseScreenController : MonoBehaviour
    {
        void Awake() => On.RoR2.UI.PauseScreenController.Call(this, self => { });
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance;
        void Awake() => instance = this;
        void Start() => On.RoR2.UI.MainMenu.MainMenuController.Call(this, self => { });
    }
}
