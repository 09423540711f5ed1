/*
 * Replaces scene loading for scene names that map to a biome with a generated stage. The hook
 * returns an Op, whose constructor starts a background world computation and then runs Load
 * through Runner. Load swaps the loaded scenes for a fresh empty one and waits for that
 * computation. It builds the stage one step per frame and only then reports isDone. After the
 * stage appears, it enables the director, spawns loot, may prefetch the next stage's world and
 * posts the world name to chat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DeadGodLocations;

/// <summary>Подменяет загрузку сцены своего биома постройкой сгенерированного этапа.</summary>
public static class GeneratedScene
{
    /// <summary>
    /// When set, Load starts computing the following biome's world once the current stage is up.
    /// </summary>
    public static bool PrefetchNext;

    public static void Init()
    {
        On.RoR2.Networking.NetworkManagerSystem.GetAsyncOpFromSceneDef += GetAsyncOp;
    }

    private static NetworkManager.IChangeSceneAsyncOperation GetAsyncOp(
        On.RoR2.Networking.NetworkManagerSystem.orig_GetAsyncOpFromSceneDef orig,
        RoR2.Networking.NetworkManagerSystem self, string newSceneName, bool isPreload)
    {
        Biome biome = Biomes.ByScene(newSceneName);
        // Scenes with no matching biome use the game's own loading unchanged.
        if (biome == null) return orig(self, newSceneName, isPreload);
        Plugin.Log.LogInfo(string.Format("[DGL] загрузка своей сцены {0} preload={1}", newSceneName, isPreload));
        return new Op(biome);
    }

    public class Op : NetworkManager.IChangeSceneAsyncOperation
    {
        private readonly Biome biome;

        public bool isDone { get; private set; }

        public bool allowSceneActivation { get; set; }

        public Op(Biome biome)
        {
            this.biome = biome;
            try
            {
                // Uses the same seed as the PrefetchReady wait in Load, so both refer to one
                // pending key. Shaft biomes are never prefetched.
                if (Worlds.Prefetch != null && Run.instance && !Shaft.Handles(biome))
                    Worlds.Prefetch(biome.index, Worlds.SeedFor(biome, Run.instance.stageClearCount));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[DGL] фоновый расчёт не стартовал: " + ex.Message);
            }
            Runner.Run(Load());
        }

        private IEnumerator Load()
        {
            // StartCoroutine runs up to the first yield immediately, so this moves all scene work
            // to the next frame, after the constructor has returned.
            yield return null;

            // Loaded scenes are listed before CreateScene so the new scene is not among them. Each
            // old scene is then unloaded and awaited in turn.
            var loaded = new List<Scene>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (s.isLoaded) loaded.Add(s);
            }
            Scene scene = SceneManager.CreateScene(biome.scene);
            SceneManager.SetActiveScene(scene);
            foreach (Scene old in loaded)
            {
                if (old.IsValid() && old.isLoaded && old != scene)
                {
                    AsyncOperation op = SceneManager.UnloadSceneAsync(old);
                    while (op != null && !op.isDone) yield return null;
                }
            }
            AsyncOperation unload = Resources.UnloadUnusedAssets();
            while (unload != null && !unload.isDone) yield return null;

            // PrefetchReady is true when nothing is pending, so this loop ends at once if no
            // prefetch started. 90 seconds of unscaled time is the upper bound.
            if (Worlds.PrefetchReady != null && Run.instance && !Shaft.Handles(biome))
            {
                int ws = Worlds.SeedFor(biome, Run.instance.stageClearCount);
                float waited = 0f;
                while (!Worlds.PrefetchReady(biome.index, ws) && waited < 90f)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                Plugin.Log.LogInfo(string.Format("[DGL] мир считался в фоне, ждал {0:0.0} с", waited));
            }

            float t0 = Time.realtimeSinceStartup;
            IEnumerator steps = StageBuilder.BuildSteps(biome);
            while (true)
            {
                bool moved;
                // MoveNext is stepped by hand because C# forbids yield return inside a try block
                // that has a catch. A throwing step ends the build, but the stage is still marked
                // done.
                try
                {
                    moved = steps.MoveNext();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[DGL] ошибка постройки этапа: " + ex);
                    break;
                }
                if (!moved) break;
                yield return null;
            }

            GameObject director = StageBuilder.Result;
            Plugin.Log.LogInfo(string.Format("[DGL] этап {0} построен за {1:0} мс", biome.scene, (Time.realtimeSinceStartup - t0) * 1000f));
            GC.Collect();
            yield return null;
            // isDone is set only after building. The director then waits up to 30 seconds for
            // Stage.instance, plus one more frame, before it is enabled.
            isDone = true;
            float wait = 0f;
            while (!Stage.instance && wait < 30f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return null;
            if (director) director.SetActive(true);

            try
            {
                if (StageBuilder.Current != null) SiteLoot.Spawn(StageBuilder.Current);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[DGL] места: " + ex);
            }

            try
            {
                if (Shaft.Handles(biome)) Shaft.SpawnLoot(StageBuilder.CurrentSeed);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[DGL] шахта, сундуки: " + ex);
            }

            // at is -1 without a run or when this biome is not in the mode's order, which skips
            // the next-stage prefetch.
            int at = Run.instance ? Array.IndexOf(GameMode.Order(Run.instance), biome.index) : -1;
            if (PrefetchNext && at >= 0 && at + 1 < Biomes.All.Length && Worlds.Prefetch != null
                && !Shaft.Handles(Biomes.All[GameMode.Order(Run.instance)[at + 1]]))
            {
                Biome next = Biomes.All[GameMode.Order(Run.instance)[at + 1]];
                // Uses the clear count plus one as the seed input, so the key can match the one
                // computed when that stage loads with a count one higher.
                Worlds.Prefetch(next.index, Worlds.SeedFor(next, Run.instance.stageClearCount + 1));
            }

            try
            {
                bool ru = Content.IsRussian(Language.currentLanguageName);
                string name = ru ? biome.ru : biome.en;
                Chat.AddMessage(string.Format("<color=#e8c88a>{0} - {1} #{2}</color>", name, ru ? "мир" : "world", StageBuilder.CurrentSeed));
                string traits = WorldTraits.Text(biome.ru, ru);
                if (traits != null) Chat.AddMessage("<color=#c8e0a0>" + traits + "</color>");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[DGL] чат: " + ex.Message);
            }

            Plugin.Log.LogInfo(string.Format("[DGL] директор включён (ждал этап {0:0.0} с)", wait));
        }
    }
}
