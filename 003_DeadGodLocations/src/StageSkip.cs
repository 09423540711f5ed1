/*
 * On the host, watches for the configured key and advances the run to the next stage, at most once
 * per component instance. When no next scene is set, or it repeats the current scene, one is
 * picked from the current scene's destinations first.
 */
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    // По клавише хост переходит на следующий этап. Если следующий этап ещё
    // не выбран (или совпадает с текущим), он выбирается из назначений
    // текущей сцены.
    public class StageSkip : MonoBehaviour
    {
        public static bool Enabled = true;
        public static KeyCode Key = KeyCode.N;
        /// <summary>
        /// Set once a skip starts, so holding or pressing the key again cannot advance twice
        /// through this instance.
        /// </summary>
        private bool done;

        private void Update()
        {
            if (!Enabled || done || !Input.GetKeyDown(Key))
            {
                return;
            }
            if (!NetworkServer.active || !Run.instance)
            {
                return;
            }
            // A focused TMP input field means the player is typing, for example in chat, so the
            // key press is ignored.
            GameObject es = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (es && es.GetComponent<TMP_InputField>())
            {
                return;
            }
            Run run = Run.instance;
            if (!run.nextStageScene || run.nextStageScene == SceneCatalog.mostRecentSceneDef)
            {
                run.PickNextStageSceneFromCurrentSceneDestinations();
            }
            // Picking can still leave no scene; then done stays false and a later press tries
            // again.
            if (!run.nextStageScene)
            {
                Plugin.Log.LogWarning("[DGL] N: нет следующего этапа");
                return;
            }
            done = true;
            Plugin.Log.LogInfo("[DGL] N: переход на " + run.nextStageScene.cachedName);
            Chat.AddMessage("<color=#ffd166>Переход на следующий этап (N)</color>");
            run.AdvanceStage(run.nextStageScene);
        }
    }
}
