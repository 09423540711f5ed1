// Stand-in for MMHOOK's On.RoR2.* hook events (not MMHOOK): each event stores its handlers; the game's method
// runs them as a chain (the last added outermost) around its plain behaviour, which each handler gets as orig.
using System.Collections;
using UnityEngine.Networking;
using Plain = RoR2;

namespace On.RoR2
{
    static class Chain
    {
        // Wraps orig in each stored handler in the order added, so the last added runs outermost.
        internal static T Of<T, H>(H handlers, T orig, System.Func<H, T, T> wrap) where H : System.Delegate
        {
            // The chain is rebuilt from the event's current handlers on every call, in the same
            // nesting MMHOOK uses. It runs only where the stub's own method passes through Call;
            // MMHOOK instead detours the game's compiled method, so every call of that method goes
            // through its hooks.
            if (handlers != null) foreach (H h in handlers.GetInvocationList()) orig = wrap(h, orig);
            return orig;
        }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(Plain.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, Plain.Language self, string token);
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken;
        internal static string Call(Plain.Language self, string token, orig_GetLocalizedStringByToken orig)
            => Chain.Of(GetLocalizedStringByToken, orig, (h, o) => (s, t) => h(o, s, t))(self, token);
    }

    public static class Run
    {
        public delegate void orig_PickNextStageScene(Plain.Run self, Plain.WeightedSelection<Plain.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, Plain.Run self, Plain.WeightedSelection<Plain.SceneDef> choices);
        public static event hook_PickNextStageScene PickNextStageScene;
        internal static void Call(Plain.Run self, Plain.WeightedSelection<Plain.SceneDef> choices, orig_PickNextStageScene orig)
            => Chain.Of(PickNextStageScene, orig, (h, o) => (s, c) => h(o, s, c))(self, choices);
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(Plain.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, Plain.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;
        internal static void Call(Plain.CharacterBody self, orig_RecalculateStats orig)
            => Chain.Of(RecalculateStats, orig, (h, o) => s => h(o, s))(self);
    }

    public static class InitDuringStartupPhaseAttribute
    {
        public delegate IEnumerator orig_Execute(Plain.GameInitPhase phase, int maxPerFrame);
        public delegate IEnumerator hook_Execute(orig_Execute orig, Plain.GameInitPhase phase, int maxPerFrame);
        public static event hook_Execute Execute;
        internal static IEnumerator Call(Plain.GameInitPhase phase, int maxPerFrame, orig_Execute orig)
            => Chain.Of(Execute, orig, (h, o) => (p, m) => h(o, p, m))(phase, maxPerFrame);
    }

    public static class SaveSystem
    {
        public delegate bool orig_Save(Plain.SaveSystem self, object data, bool blocking);
        public delegate bool hook_Save(orig_Save orig, Plain.SaveSystem self, object data, bool blocking);
        public static event hook_Save Save;
        internal static bool Call(Plain.SaveSystem self, object data, bool blocking, orig_Save orig)
            => Chain.Of(Save, orig, (h, o) => (s, d, b) => h(o, s, d, b))(self, data, blocking);

        public delegate void orig_SaveLoggedInUserProfiles(Plain.SaveSystem self);
        public delegate void hook_SaveLoggedInUserProfiles(orig_SaveLoggedInUserProfiles orig, Plain.SaveSystem self);
        public static event hook_SaveLoggedInUserProfiles SaveLoggedInUserProfiles;
        internal static void Call(Plain.SaveSystem self, orig_SaveLoggedInUserProfiles orig)
            => Chain.Of(SaveLoggedInUserProfiles, orig, (h, o) => s => h(o, s))(self);
    }

    public static class SaveSystemSteam
    {
        public delegate void orig_SaveHistory(Plain.SaveSystemSteam self, byte[] data, string fileName);
        public delegate void hook_SaveHistory(orig_SaveHistory orig, Plain.SaveSystemSteam self, byte[] data, string fileName);
        public static event hook_SaveHistory SaveHistory;
        internal static void Call(Plain.SaveSystemSteam self, byte[] data, string fileName, orig_SaveHistory orig)
            => Chain.Of(SaveHistory, orig, (h, o) => (s, d, f) => h(o, s, d, f))(self, data, fileName);
    }
}

namespace On.RoR2.Networking
{
    public static class NetworkManagerSystem
    {
        public delegate NetworkManager.IChangeSceneAsyncOperation orig_GetAsyncOpFromSceneDef(Plain.Networking.NetworkManagerSystem self, string newSceneName, bool isPreload);
        public delegate NetworkManager.IChangeSceneAsyncOperation hook_GetAsyncOpFromSceneDef(orig_GetAsyncOpFromSceneDef orig, Plain.Networking.NetworkManagerSystem self, string newSceneName, bool isPreload);
        public static event hook_GetAsyncOpFromSceneDef GetAsyncOpFromSceneDef;
        internal static NetworkManager.IChangeSceneAsyncOperation Call(Plain.Networking.NetworkManagerSystem self, string name, bool preload, orig_GetAsyncOpFromSceneDef orig)
            => Chain.Of(GetAsyncOpFromSceneDef, orig, (h, o) => (s, n, p) => h(o, s, n, p))(self, name, preload);
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(Plain.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, Plain.UI.HUD self);
        public static event hook_Awake Awake;
        internal static void Call(Plain.UI.HUD self, orig_Awake orig)
            => Chain.Of(Awake, orig, (h, o) => s => h(o, s))(self);
    }

    public static class PauseScreenController
    {
        public delegate void orig_Awake(Plain.UI.PauseScreenController self);
        public delegate void hook_Awake(orig_Awake orig, Plain.UI.PauseScreenController self);
        public static event hook_Awake Awake;
        internal static void Call(Plain.UI.PauseScreenController self, orig_Awake orig)
            => Chain.Of(Awake, orig, (h, o) => s => h(o, s))(self);
    }
}

namespace On.RoR2.UI.MainMenu
{
    public static class MainMenuController
    {
        public delegate void orig_Start(Plain.UI.MainMenu.MainMenuController self);
        public delegate void hook_Start(orig_Start orig, Plain.UI.MainMenu.MainMenuController self);
        public static event hook_Start Start;
        internal static void Call(Plain.UI.MainMenu.MainMenuController self, orig_Start orig)
            => Chain.Of(Start, orig, (h, o) => s => h(o, s))(self);
    }
}
