/*
 * Link runs once. It loads the regular and loop scene groups for stages 1-5 through Addressables,
 * records each mod scene's own destinationsGroup, and finds a vanilla follow-up group per tier. On
 * each run start, Apply adds the mod scenes to those groups or removes them. It also points each
 * scene at the vanilla follow-up or back at its recorded group. Apply does nothing until Link has
 * run.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.AddressableAssets;

namespace DeadGodLocations
{
    // Обычный забег (не погружение): миры мода добавляются в группы этапов 1-5 игры,
    // а после мира мода следующий этап берётся из ванильной группы той же ступени.
    public static class VanillaRuns
    {
        // Миры мода и ступень, на которую они встают
        static readonly Dictionary<string, int> Tier = new Dictionary<string, int>
        {
            { "dgl_meadows", 1 },
            { "dgl_forest", 2 }, { "dgl_swamp", 2 },
            { "dgl_canyons", 3 }, { "dgl_snow", 3 },
            { "dgl_volcano", 4 },
            { "dgl_deadlands", 5 },
        };
        public const float LootScale = 1.5f;

        /// <summary>
        /// Holds the groups per tier that loaded; a list is empty if both loads fail.
        /// </summary>
        static readonly Dictionary<int, List<SceneCollection>> groups = new Dictionary<int, List<SceneCollection>>();
        /// <summary>
        /// Keeps the destinationsGroup each mod scene had at Link, before Apply overwrites it, so
        /// turning the setting off restores it.
        /// </summary>
        static readonly Dictionary<string, SceneCollection> chain = new Dictionary<string, SceneCollection>();
        static readonly Dictionary<string, SceneCollection> vanillaNext = new Dictionary<string, SceneCollection>();
        static bool linked;

        /// <summary>
        /// True only during a run while GameMode.IsActive is false and the setting exists and is
        /// enabled.
        /// </summary>
        public static bool InNormalRun => Run.instance && !GameMode.IsActive && Plugin.NormalRunsConfig != null && Plugin.NormalRunsConfig.Value;

        public static void Init()
        {
            Run.onRunStartGlobal += run => Apply(run);
        }

        // Группы этапов игры и ванильные переходы после миров мода
        public static void Link()
        {
            if (linked) return;
            // Set before loading, so a failed load is not retried on a later call.
            linked = true;
            for (int tier = 1; tier <= 5; tier++)
            {
                var list = new List<SceneCollection>();
                foreach (string path in new[] { $"RoR2/Base/SceneGroups/sgStage{tier}.asset", $"RoR2/Base/SceneGroups/loopSgStage{tier}.asset" })
                {
                    // A load that throws or returns nothing just leaves that path out.
                    try { var g = Addressables.LoadAssetAsync<SceneCollection>(path).WaitForCompletion(); if (g) list.Add(g); }
                    catch (System.Exception) { }
                }
                groups[tier] = list;
                if (list.Count == 0) Plugin.Log.LogWarning($"[DGL] обычный забег: нет группы этапа {tier}");
            }
            foreach (var kv in Tier)
            {
                SceneDef sd; if (!Content.sceneDefs.TryGetValue(kv.Key, out sd)) continue;
                chain[kv.Key] = sd.destinationsGroup;
                // Ванильный переход: куда ведёт первый этап игры той же ступени
                SceneCollection vanilla = null;
                List<SceneCollection> next;
                if (groups.TryGetValue(kv.Value, out next))
                    foreach (var g in next)
                    {
                        foreach (var e in g.sceneEntries)
                            if (e.sceneDef && e.sceneDef.destinationsGroup) { vanilla = e.sceneDef.destinationsGroup; break; }
                        if (vanilla) break;
                    }
                if (vanilla) vanillaNext[kv.Key] = vanilla;
            }
            Plugin.Log.LogInfo($"[DGL] обычный забег: групп этапов {groups.Count}, переходов {vanillaNext.Count}");
        }

        // Добавить миры мода в группы этапов или убрать их, смотря по настройке
        static void Apply(Run run)
        {
            if (!linked) return;
            bool on = InNormalRun;
            foreach (var kv in Tier)
            {
                SceneDef sd; if (!Content.sceneDefs.TryGetValue(kv.Key, out sd)) continue;
                foreach (var g in groups[kv.Value]) SetEntry(g, sd, on);
                // With the setting on and a vanilla group found, the scene leads into vanilla
                // stages. Otherwise it keeps its recorded group.
                sd.destinationsGroup = on && vanillaNext.TryGetValue(kv.Key, out SceneCollection vnext) ? vnext : chain[kv.Key];
            }
            if (on) Plugin.Log.LogInfo("[DGL] обычный забег: миры мода добавлены к этапам 1-5");
        }

        static void SetEntry(SceneCollection g, SceneDef sd, bool present)
        {
            // A null array counts as empty. The changed list is written back as a new array.
            var list = new List<SceneCollection.SceneEntry>(g._sceneEntries ?? new SceneCollection.SceneEntry[0]);
            int i = list.FindIndex(e => e.sceneDef == sd);
            // Adds with weight 1 only when missing and removes only when present, so repeated runs
            // never duplicate an entry.
            if (present && i < 0) list.Add(new SceneCollection.SceneEntry { sceneDef = sd, weight = 1f });
            else if (!present && i >= 0) list.RemoveAt(i);
            else return;
            g._sceneEntries = list.ToArray();
        }
    }
}
