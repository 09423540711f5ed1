/*
 * Clones ClassicRun into a hidden, persistent template that is a pickable run mode with its own
 * name token, network asset id and starting scene. It also keeps a per-run order of biomes, either
 * fixed or shuffled from the run seed. Hooks redirect each next stage to the following biome in
 * that order, then to moon2. Create must run before RegisterNetwork, which registers only the
 * prefab that Create made.
 */
using System.IO;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DeadGodLocations
{
    // режим игры — копия ClassicRun со своим именем и первой сценой
    public static class GameMode
    {
        public const string RunName = "DeadGodRun";
        public static GameObject prefab;

        /// <summary>
        /// Returns null and logs an error when ClassicRun cannot be loaded.
        /// </summary>
        public static GameObject Create()
        {
            var classic = UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab").WaitForCompletion();
            if (!classic)
            {
                Plugin.Log.LogError("[DGL] не нашёл ClassicRun.prefab");
                return null;
            }
            // The inactive parent keeps the clone inactive as a template, and DontDestroyOnLoad
            // keeps it across scene loads.
            holder = new GameObject("DGL Prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            prefab = Object.Instantiate(classic, holder.transform);
            prefab.name = RunName;
            // свой assetId, чтобы копия не совпала с ClassicRun при регистрации в сети
            var net = prefab.GetComponent<NetworkIdentity>();
            // The id is the MD5 hex of a fixed string, 32 hex digits for a 128-bit NetworkHash128.
            // Every client computes the same id.
            if (net) net.m_AssetId = NetworkHash128.Parse(Hash32("com.galveno.deadgodlocations/DeadGodRun"));

            var run = prefab.GetComponent<Run>();
            run.nameToken = "DGL_GAMEMODE_NAME";
            run.userPickable = true;
            run.startingSceneGroup = Content.Collection(new[] { Content.First });
            // Clears the scene list so the starting scene comes from startingSceneGroup.
            run.startingScenes = System.Array.Empty<SceneDef>();
            return prefab;
        }

        public static void RegisterNetwork()
        {
            if (prefab) ClientScene.RegisterPrefab(prefab);
        }

        // порядок миров кампании: фиксированный или перемешанный (конфиг). Кешируется на забег
        public enum LocationOrder { Fixed, Shuffled }
        /// <summary>
        /// Cached against the Run reference, so a new run rebuilds the order.
        /// </summary>
        static int[] order; static Run orderRun;
        public static int[] Order(Run run)
        {
            if (order != null && orderRun == run) return order;
            orderRun = run;
            order = new int[Biomes.All.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            if (Plugin.OrderConfig != null && Plugin.OrderConfig.Value == LocationOrder.Shuffled)
            {
                var rng = new Xoroshiro128Plus(run.seed ^ 0x5EEDUL);
                // Fisher–Yates with j in [1, i], which leaves the first and last biomes in place.
                // With five biomes, only positions 1–3 move.
                for (int i = order.Length - 2; i > 0; i--)
                {
                    int j = rng.RangeInt(1, i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }
            }
            Plugin.Log.LogInfo("[DGL] порядок миров: " + string.Join(", ", System.Linq.Enumerable.Select(order, i => Biomes.All[i].scene)));
            return order;
        }

        // забег этого режима узнаётся по имени объекта
        public static bool IsActive => Run.instance && Run.instance.gameObject.name.StartsWith(RunName);

        // свой порядок миров: позиция в цепочке берётся по сцене начавшегося этапа
        static int lastPos = -1;
        public static void HookChain()
        {
            Run.onRunStartGlobal += _ => lastPos = -1;
            Stage.onServerStageBegin += stage =>
            {
                if (!IsActive) return;
                var name = stage && stage.sceneDef ? stage.sceneDef.cachedName : "";
                var ord = Order(Run.instance);
                // Takes the last matching position. A scene that is not in the order leaves
                // lastPos unchanged.
                for (int i = 0; i < ord.Length; i++) if (Biomes.All[ord[i]].scene == name) lastPos = i;
            };
            On.RoR2.Run.PickNextStageScene += (orig, self, choices) =>
            {
                // The original picks first, and its choice is then overridden. Non-stage scenes
                // and the moon are left alone.
                orig(self, choices);
                if (!IsActive || !self.nextStageScene) return;
                var now = self.nextStageScene;
                if (now.sceneType != SceneType.Stage) return;
                if (now.cachedName == "moon2" || now.cachedName == "moon") return;
                // первый этап без Stage: lastPos ещё с прошлого забега
                if (self.stageClearCount == 0 && !Stage.instance) lastPos = -1;
                // с какой сцены идём — по последней загруженной
                var ord = Order(self);
                var cur = SceneCatalog.mostRecentSceneDef;
                if (cur) for (int i = 0; i < ord.Length; i++) if (Biomes.All[ord[i]].scene == cur.cachedName) lastPos = i;
                int pos = lastPos + 1;
                // After the last biome comes moon2. With five biomes and lastPos 4, pos is 5 and
                // the run goes to the moon.
                var next = pos < ord.Length ? Content.sceneDefs[Biomes.All[ord[pos]].scene] : SceneCatalog.FindSceneDef("moon2");
                // Keeps the original choice when nothing is found or when it already matches.
                if (!next || next == now) return;
                Plugin.Log.LogInfo("[DGL] цепочка: вместо " + now.cachedName + " следующий этап " + next.cachedName);
                self.nextStageScene = next;
            };
        }

        static GameObject holder;

        /// <summary>
        /// Returns the lowercase hex MD5 of the UTF-8 string.
        /// </summary>
        static string Hash32(string s)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var b = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
            var sb = new System.Text.StringBuilder();
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
