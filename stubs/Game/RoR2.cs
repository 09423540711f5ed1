// Stand-in for the game's (RoR2) application, content, catalogs, console, run and stage flow (not the game).
// Entry points for the host (example and tests):
//   RoR2Application.Boot()       runs the startup phases (content through the providers, the scene catalog); loadFinished after.
//   RoR2Application.OpenTitle()  opens the title scene whose main menu holds the Eclipse button (MainMenuController).
//   Console.instance.SubmitCmd   "gamemode NAME", "host 0", "transition_command \"...\"": host 0 starts a run of that game mode.
//   Run.nextRunSeed              the seed of the next run (0: from the clock); Language.currentLanguageName is settable.
//   EngineLoop.Tick()            drives the run: the scene load operation, then the Stage with the player's body at a spawn point.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HG.Reflection;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public enum GameInitPhase { Content, Catalogs }

    [AttributeUsage(AttributeTargets.Method)]
    public class InitDuringStartupPhaseAttribute : SearchableAttribute
    {
        public GameInitPhase InitPhase;
        public int SortOrder;
        public InitDuringStartupPhaseAttribute(GameInitPhase phase, int order = 0) { InitPhase = phase; SortOrder = order; }

        // Plain executor: the phase's static methods in SortOrder, maxPerFrame a frame.
        public static IEnumerator Execute(GameInitPhase phase, int maxPerFrame) => On.RoR2.InitDuringStartupPhaseAttribute.Call(phase, maxPerFrame, Plain);
        static IEnumerator Plain(GameInitPhase phase, int maxPerFrame)
        {
            int n = 0;
            foreach (var a in GetInstances<InitDuringStartupPhaseAttribute>().Cast<InitDuringStartupPhaseAttribute>().Where(a => a.InitPhase == phase).OrderBy(a => a.SortOrder))
            {
                ((MethodInfo)a.target).Invoke(null, null);
                if (++n % Math.Max(1, maxPerFrame) == 0) yield return null;
            }
        }
    }

    public static class RoR2Application
    {
        public static bool loadFinished, isLoading;

        public static void Boot()
        {
            isLoading = true;
            foreach (GameInitPhase phase in Enum.GetValues(typeof(GameInitPhase)))
            {
                IEnumerator e = InitDuringStartupPhaseAttribute.Execute(phase, 8);
                // The game spreads startup over frames, but here each phase is drained at once, so
                // Boot returns only after all content and catalogs are done.
                while (e != null && e.MoveNext()) { }
            }
            ExpansionWaiver.Init();
            isLoading = false; loadFinished = true;
        }

        public static void OpenTitle()
        {
            Scene old = SceneManager.GetActiveScene(), title = SceneManager.CreateScene("title");
            SceneManager.SetActiveScene(title);
            if (old.isLoaded) SceneManager.UnloadSceneAsync(old);
            if (!Console.instance) new GameObject("Console").AddComponent<Console>();
            if (LocalUserManager.readOnlyLocalUsersList.Count == 0) ((List<LocalUser>)LocalUserManager.readOnlyLocalUsersList).Add(new LocalUser());
            var menu = new GameObject("MainMenu").AddComponent<MainMenuController>();
            var panel = new GameObject("MainMenuButtonPanel").transform;
            panel.SetParent(menu.transform, false);
            foreach (string token in new[] { "TITLE_SINGLEPLAYER", "TITLE_ECLIPSE" })
            {
                var button = new GameObject("GenericMenuButton (" + token + ")").AddComponent<HGButton>();
                button.transform.SetParent(panel, false);
                var text = new GameObject("Text");
                text.transform.SetParent(button.transform, false);
                text.AddComponent<HGTextMeshProUGUI>();
                text.AddComponent<LanguageTextMeshController>().token = token;
            }
        }
    }

    public class Console : MonoBehaviour
    {
        public static Console instance;
        string gameMode = "ClassicRun";
        void Awake() { instance = this; DontDestroyOnLoad(gameObject); }

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (string part in Split(cmd, ';'))
            {
                var args = Split(part, ' ');
                if (args.Count == 0) continue;
                string arg = args.Count > 1 ? args[1].Trim('"') : "";
                switch (args[0])
                {
                    case "transition_command": SubmitCmd(sender, arg); break;
                    case "gamemode": gameMode = arg; break;
                    case "host": Host(); break;
                    // The game's console also runs its console variables and many other commands,
                    // but here any other word is only reported.
                    default: System.Console.WriteLine("Unknown command " + args[0]); break;
                }
            }
        }

        void Host()
        {
            GameObject prefab = ContentManager.gameModePrefabs.FirstOrDefault(p => p && p.name == gameMode);
            if (!prefab) { System.Console.WriteLine("No game mode " + gameMode); return; }
            NetworkServer.active = true;
            GameObject run = Instantiate(prefab);
            run.name = prefab.name;
            DontDestroyOnLoad(run);
        }

        // Splits on sep outside double quotes.
        static List<string> Split(string s, char sep)
        {
            var list = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in s + sep)
            {
                if (c == '"') quoted = !quoted;
                if (c == sep && !quoted) { if (cur.ToString().Trim().Length > 0) list.Add(cur.ToString().Trim()); cur.Clear(); }
                else cur.Append(c);
            }
            return list;
        }
    }

    public class Language
    {
        public string name;
        public static Language currentLanguage = new Language { name = "en" };
        public static string currentLanguageName { get => currentLanguage.name; set => currentLanguage = new Language { name = value }; }
        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        /// <summary>
        /// The plain path returns the token itself, whereas the game looks it up in the language's
        /// strings and falls back to the token.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => On.RoR2.Language.Call(this, token, (self, t) => t);
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();
        /// <summary>
        /// Messages only go to this list, whereas the game also shows them in the chat window.
        /// </summary>
        public static void AddMessage(string message) => log.Add(message);
    }

    public enum SceneType { Menu, Stage }

    public class AssetReferenceScene : AssetReference
    {
        public AssetReferenceScene(string guid) : base(guid) { }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName, nameToken, subtitleToken, loreToken;
        public SceneType sceneType;
        public bool isOfflineScene, validForRandomSelection = true, shouldIncludeInLogbook = true;
        public int stageOrder;
        public AssetReferenceScene sceneAddress;
        public Color environmentColor;
        public SceneCollection destinationsGroup;
        public UnityEngine.Object mainTrack, bossTrack, portalMaterial, dioramaPrefab;
        public Texture previewTexture;
        public AssetReference previewTextureReference, portalMaterialReference, dioramaPrefabAddress;
    }

    public class SceneCollection : ScriptableObject
    {
        public struct SceneEntry { public SceneDef sceneDef; public float weight; }
        public SceneEntry[] _sceneEntries = new SceneEntry[0];
        public SceneEntry[] sceneEntries => _sceneEntries;
    }

    public class WeightedSelection<T>
    {
        public readonly List<(T value, float weight)> choices = new List<(T, float)>();
        public int Count => choices.Count;
        public void AddChoice(T value, float weight) => choices.Add((value, weight));
        public T Evaluate(float normalized)
        {
            float total = choices.Sum(c => c.weight), at = normalized * total;
            foreach (var c in choices) { if (at < c.weight) return c.value; at -= c.weight; }
            return choices.Count > 0 ? choices[choices.Count - 1].value : default;
        }
    }

    public struct ResourceAvailability
    {
        public bool available;
        event Action onAvailable;
        public void CallWhenAvailable(Action callback) { if (available) callback(); else onAvailable += callback; }
        public void MakeAvailable() { available = true; onAvailable?.Invoke(); onAvailable = null; }
    }

    public static class SceneCatalog
    {
        // The game's own scenes that the mod names; content packs add theirs.
        static readonly string[] vanilla = { "title", "golemplains", "blackbeach", "rootjungle", "goolake", "foggyswamp", "frozenwall", "wispgraveyard", "dampcavesimple", "shipgraveyard", "skymeadow", "moon", "moon2" };
        public static ResourceAvailability availability;
        public static SceneDef mostRecentSceneDef;
        public static List<SceneDef> allSceneDefs = new List<SceneDef>();
        public static SceneDef FindSceneDef(string name) => allSceneDefs.FirstOrDefault(s => s.cachedName == name);

        static SceneCollection Group(string name) => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<SceneCollection>($"RoR2/Base/SceneGroups/{name}.asset").WaitForCompletion();

        [InitDuringStartupPhase(GameInitPhase.Catalogs)]
        static void Init()
        {
            foreach (string n in vanilla)
            {
                var sd = ScriptableObject.CreateInstance<SceneDef>();
                sd.name = sd.cachedName = n;
                sd.sceneType = n == "title" ? SceneType.Menu : SceneType.Stage;
                allSceneDefs.Add(sd);
            }
            // A normal run's stage groups (sgStage1-5, and loopSgStage1-5 alike): two stages of the list above a tier, in its order;
            // each stage leads to the next tier's group, the last tier to moon2.
            for (int tier = 1; tier <= 5; tier++)
                foreach (string key in new[] { "sgStage", "loopSgStage" })
                    Group(key + tier)._sceneEntries = allSceneDefs.Skip(2 * tier - 1).Take(2).Select(d => new SceneCollection.SceneEntry { sceneDef = d, weight = 1f }).ToArray();
            for (int i = 1; i <= 10; i++) allSceneDefs[i].destinationsGroup = Group(i > 8 ? "sgMoon" : "sgStage" + ((i + 1) / 2 + 1));
            Group("sgMoon")._sceneEntries = new[] { new SceneCollection.SceneEntry { sceneDef = FindSceneDef("moon2"), weight = 1f } };
            allSceneDefs.AddRange(ContentManager.packs.SelectMany(p => p.sceneDefs));
            availability.MakeAvailable();
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static ulong nextRunSeed;
        public static event Action<Run> onRunStartGlobal;
        public string nameToken;
        public bool userPickable;
        public SceneCollection startingSceneGroup;
        public SceneDef[] startingScenes = new SceneDef[0];
        public ulong seed;
        public int stageClearCount;
        public SceneDef nextStageScene;
        internal Xoroshiro128Plus stageRng;
        NetworkManager.IChangeSceneAsyncOperation loading;
        SceneDef loadingScene;

        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }

        void Start()
        {
            seed = nextRunSeed != 0 ? nextRunSeed : (ulong)DateTime.Now.Ticks;
            stageRng = new Xoroshiro128Plus(seed);
            if (PlayerCharacterMasterController.instances.Count == 0)
            {
                var player = new GameObject("PlayerMaster");
                DontDestroyOnLoad(player);
                player.AddComponent<CharacterMaster>().teamIndex = TeamIndex.Player;
                player.AddComponent<PlayerCharacterMasterController>();
            }
            onRunStartGlobal?.Invoke(this);
            var first = new WeightedSelection<SceneDef>();
            if (startingSceneGroup) foreach (var e in startingSceneGroup.sceneEntries) first.AddChoice(e.sceneDef, e.weight);
            foreach (var s in startingScenes) first.AddChoice(s, 1f);
            if (first.Count > 0) AdvanceStage(first.Evaluate(stageRng.nextNormalizedFloat));
        }

        public void PickNextStageScene(WeightedSelection<SceneDef> choices)
            => On.RoR2.Run.Call(this, choices, (self, c) => self.nextStageScene = c.Count > 0 ? c.Evaluate(self.stageRng.nextNormalizedFloat) : null);

        public void PickNextStageSceneFromCurrentSceneDestinations()
        {
            var choices = new WeightedSelection<SceneDef>();
            var group = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.destinationsGroup : null;
            if (group) foreach (var e in group.sceneEntries) if (e.sceneDef) choices.AddChoice(e.sceneDef, e.weight);
            PickNextStageScene(choices);
        }

        // Leaves the current stage and loads the scene through the network manager's load operation.
        public void AdvanceStage(SceneDef next)
        {
            if (Stage.instance) { stageClearCount++; Destroy(Stage.instance.gameObject); Stage.instance = null; }
            loadingScene = next;
            loading = NetworkManagerSystem.singleton.GetAsyncOpFromSceneDef(next.cachedName, false);
        }

        void Update()
        {
            if (loading == null || !loading.isDone) return;
            loading = null;
            SceneCatalog.mostRecentSceneDef = loadingScene;
            PickNextStageSceneFromCurrentSceneDestinations();
            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = loadingScene;
            Stage.instance = stage;
            Stage.RaiseBegin(stage);
            var points = FindObjectsOfType<SpawnPoint>();
            Transform at = points.Length > 0 ? points[0].transform : null;
            foreach (var pc in PlayerCharacterMasterController.instances)
                pc.master.SpawnBody(at ? at.position : Vector3.zero, at ? at.rotation : Quaternion.identity);
            new GameObject("HUDSimple").AddComponent<HUD>();
        }

        // The difficulty stays at its start in the stand-in, so costs are the base costs.
        public int GetDifficultyScaledCost(int baseCost) => baseCost;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;
        internal static void RaiseBegin(Stage s) { if (NetworkServer.active) onServerStageBegin?.Invoke(s); }
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static NetworkManagerSystem singleton = new NetworkManagerSystem();

        public NetworkManager.IChangeSceneAsyncOperation GetAsyncOpFromSceneDef(string newSceneName, bool isPreload)
            => On.RoR2.Networking.NetworkManagerSystem.Call(this, newSceneName, isPreload, (self, name, preload) => new SceneLoad(name));

        // Plain load: a new empty scene of that name becomes active and every other scene is unloaded.
        class SceneLoad : NetworkManager.IChangeSceneAsyncOperation
        {
            /// <summary>
            /// The game loads scenes over several frames, but here the scene exists as soon as this
            /// is built, so Run.Update finishes the load on its next call.
            /// </summary>
            public bool isDone => true;
            public bool allowSceneActivation { get; set; }
            public SceneLoad(string name)
            {
                var old = new List<Scene>();
                for (int i = 0; i < SceneManager.sceneCount; i++) old.Add(SceneManager.GetSceneAt(i));
                // Only an empty scene is made here, whereas the game loads the scene's content.
                Scene s = SceneManager.CreateScene(name);
                SceneManager.SetActiveScene(s);
                foreach (Scene o in old) SceneManager.UnloadSceneAsync(o);
            }
        }
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs { public float progress; public void ReportProgress(float p) => progress = p; }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output = new ContentPack(); }
    public class FinalizeAsyncArgs : ProgressArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<GameObject> gameModePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.sceneDefs.Add(src.sceneDefs.ToArray()); dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.gameModePrefabs.Add(src.gameModePrefabs.ToArray()); dest.networkedObjectPrefabs.Add(src.networkedObjectPrefabs.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> packs = new List<ContentPack>();
        public static IEnumerable<GameObject> gameModePrefabs => packs.SelectMany(p => p.gameModePrefabs);

        // The game's own pack holds ClassicRun; then each provider loads, generates and finalizes its pack.
        [InitDuringStartupPhase(GameInitPhase.Content)]
        static void LoadContent()
        {
            var own = new ContentPack { identifier = "RoR2" };
            own.gameModePrefabs.Add(new[] { Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab").WaitForCompletion() });
            packs.Add(own);
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(p.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
        }

        /// <summary>
        /// The game loads providers over frames and reports progress, but here each coroutine, and
        /// any IEnumerator it yields, runs to its end at once, and other yielded values are
        /// skipped.
        /// </summary>
        static void Drain(IEnumerator e) { while (e.MoveNext()) if (e.Current is IEnumerator inner) Drain(inner); }
    }
}
