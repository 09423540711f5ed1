/*
 * Runs a scripted self-check inside a live game session. TryStart always logs scene changes, but
 * only when the flag file exists does it disable profile and history saving and attach this
 * component to the host. Start creates the output folder, then runs the script coroutine alongside
 * one that skips the intro cutscene. While godMode is set, Update keeps player bodies invulnerable
 * and at full health. The helpers serve the script: Check tests wait conditions, NearestFoe and
 * FindNear locate targets, SetCamera and FreeCamera share the frozen rig list, KillMonsters clears
 * non-player bodies, and LogState writes a detailed snapshot of the game to the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using RoR2.Navigation;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace DeadGodLocations;

/// <summary>
/// Авто-проверка в реальном запуске игры: включается флаг-файлом
/// BepInEx/config/DeadGodLocations.autotest.txt, прогоняет скрипт,
/// пропускает вступительный ролик и сохранение профиля, пишет
/// состояние игры в лог.
/// The script is the flag file's text, one command a line; blank lines and # comments are skipped:
/// wait menu|pregame|run|stage [scene]|SECONDS, cmd CONSOLE COMMAND, state, kill, god,
/// camera EX EY EZ TX TY TZ (no numbers: free it), shot NAME, walk|fly NAME|foe|hole,
/// dump scene|shaders [MATERIAL KEYS]|keys [FILTER]. Files go to ShotsDir.
/// </summary>
public partial class AutoTest : MonoBehaviour
{
    /// <summary>
    /// Assigned by TryStart before anything else runs; every helper logs through it without a null
    /// check, so it must be set first.
    /// </summary>
    public static ManualLogSource Log;
    /// <summary>
    /// While true, Update reapplies invulnerability and full health to player bodies every frame.
    /// </summary>
    private bool godMode;
    private static bool Autopilot;
    private static Vector3 WalkDir;
    private static readonly List<Vector3> HoleSpots = new List<Vector3> ();
    private static readonly List<Vector3> HoleDirs = new List<Vector3> ();
    /// <summary>
    /// Camera rigs disabled by SetCamera, kept so FreeCamera can re-enable them; repeated SetCamera
    /// calls may add the same rig more than once, which FreeCamera tolerates.
    /// </summary>
    private static readonly List<CameraRigController> frozen = new List<CameraRigController> ();
    /// <summary>
    /// Its existence switches the whole feature on, and per the class summary its text is the
    /// script.
    /// </summary>
    public static string FlagPath => System.IO.Path.Combine (Paths.ConfigPath, "DeadGodLocations.autotest.txt");
    public static string ShotsDir => System.IO.Path.Combine (Paths.BepInExRootPath, "dgl-shots");

    public static void TryStart (GameObject host, ManualLogSource log)
    {
        Log = log;
        // Registered before the flag check, so scene names are logged even in normal play.
        SceneManager.activeSceneChanged += (oldScene, newScene) =>
        {
            Log.LogInfo ("[DGL] scene -> " + newScene.name);
        };
        // Without the flag file nothing is hooked and no component is added.
        if (!File.Exists (FlagPath))
        {
            return;
        }
        Log.LogInfo ("[DGL] AutoTest включён: " + FlagPath);
        // The hook never calls orig and returns true, so callers carry on as if the profile had
        // been saved.
        On.RoR2.SaveSystem.Save += (orig, self, data, blocking) =>
        {
            Log.LogInfo ("[DGL] autotest: сохранение профиля пропущено");
            return true;
        };
        // Empty hook bodies swallow these calls entirely.
        On.RoR2.SaveSystem.SaveLoggedInUserProfiles += (orig, self) => { };
        On.RoR2.SaveSystemSteam.SaveHistory += (orig, self, data, fileName) => { };
        // Unity calls Start on the new component, which begins the script.
        host.AddComponent<AutoTest> ();
    }

    private void Start ()
    {
        // Created before the script coroutine starts, so shots and dumps have somewhere to go; an
        // existing folder is left as is.
        Directory.CreateDirectory (ShotsDir);
        // Both coroutines run side by side, so the script can wait for the menu while SkipIntro
        // deals with the cutscene.
        StartCoroutine (RunScript ());
        StartCoroutine (SkipIntro ());
    }

    /// <summary>Ближайший живой враг в пределах range, видимый с головы</summary>
    private static CharacterBody NearestFoe (CharacterBody me, float range)
    {
        // Starting nearestDist at range means only foes strictly closer than range qualify; null
        // comes back when none do. Example: with range 50, a foe at 20 behind a wall and one at 30
        // in view, the one at 30 is returned.
        CharacterBody nearest = null;
        float nearestDist = range;
        foreach (TeamComponent member in TeamComponent.GetTeamMembers (TeamIndex.Monster))
        {
            CharacterBody body = member ? member.body : null;
            if (body && body.healthComponent && body.healthComponent.alive)
            {
                float dist = Vector3.Distance (body.corePosition, me.corePosition);
                // The line runs from the player's aim origin to the foe's core against world
                // geometry only, ignoring triggers; any hit means terrain blocks the view and the
                // foe is skipped.
                if (dist < nearestDist &&
                    !Physics.Linecast (me.aimOrigin, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    nearest = body;
                    nearestDist = dist;
                }
            }
        }
        return nearest;
    }

    private void Update ()
    {
        // Nothing to do unless god mode was requested.
        if (!godMode)
        {
            return;
        }
        foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
        {
            CharacterBody body = pc.master ? pc.master.GetBody () : null;
            if (body && body.healthComponent)
            {
                // Reapplied every frame, so bodies spawned later, for example on a new stage, are
                // covered too.
                body.healthComponent.godMode = true;
            }
            // Health is also topped up, since damage taken before the flag took effect would
            // otherwise remain.
            if (body && body.healthComponent && body.healthComponent.health < body.healthComponent.fullHealth)
            {
                body.healthComponent.health = body.healthComponent.fullHealth;
            }
        }
    }

    private System.Collections.IEnumerator SkipIntro ()
    {
        while (true)
        {
            string scene = SceneManager.GetActiveScene ().name;
            // Real-time waits ignore Time.timeScale. The skip flag is set once, and only after the
            // application has finished loading.
            if (scene == "intro" || scene == "splash")
            {
                yield return new WaitForSecondsRealtime (2f);
                if (RoR2Application.loadFinished && !IntroCutsceneController.shouldSkip)
                {
                    Log.LogInfo ("[DGL] autotest: пропускаю ролик");
                    IntroCutsceneController.shouldSkip = true;
                }
            }
            // The coroutine ends at the title scene; until then it polls once per real second.
            if (scene == "title")
            {
                yield break;
            }
            yield return new WaitForSecondsRealtime (1f);
        }
    }

    /// <summary>Ближайший активный объект, в имени которого есть part</summary>
    private static GameObject FindNear (string part, Vector3 from)
    {
        // Squared distances avoid square roots. The strict comparison keeps the first object found
        // on a tie, and null is returned when no name matches.
        GameObject nearest = null;
        float nearestSqr = float.MaxValue;
        // Scans every Transform in loaded scenes, so the cost grows with scene size. Matching is a
        // case-insensitive substring test on active objects.
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform> ())
        {
            if (t.gameObject.activeInHierarchy && t.name.IndexOf (part, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                float sqr = (t.position - from).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = t.gameObject;
                }
            }
        }
        return nearest;
    }

    /// <summary>Состояние игры, игроков, врагов, оборудования и памяти в лог</summary>
    public static void LogState ()
    {
        // The (bool) casts use Unity's object truth test, so destroyed objects read false. A null
        // save system leaves saveLoaded blank in the output.
        Log.LogInfo (string.Format (
            "[DGL] state: scene={0} run={1} stage={2} pcmc={3} localUsers={4} netUsers={5} saveLoaded={6} appLoaded={7} appLoading={8} waiver={9}",
            new object[]
            {
                SceneManager.GetActiveScene ().name,
                (bool) Run.instance,
                (bool) Stage.instance,
                PlayerCharacterMasterController.instances.Count,
                LocalUserManager.readOnlyLocalUsersList.Count,
                NetworkUser.readOnlyInstancesList.Count,
                PlatformSystems.saveSystem?.isInitialLoadFinished,
                RoR2Application.loadFinished,
                RoR2Application.isLoading,
                ExpansionWaiver.permittedStages != null
            }));

        // One line per player; hp reads 0 when the master has no body.
        foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
        {
            CharacterBody body = pc.master ? pc.master.GetBody () : null;
            Log.LogInfo (string.Format ("[DGL]   player master={0} body={1} pos={2} hp={3}",
                (bool) pc.master,
                body ? body.name : "none",
                body ? body.transform.position.ToString () : "-",
                body ? body.healthComponent.health : 0f));
        }

        int monsters = 0;
        Dictionary<string, int> monsterKinds = new Dictionary<string, int> ();
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
        {
            if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster)
            {
                monsters++;
                // Dropping "(Clone)" groups instances under their prefab name, so two "Foo(Clone)"
                // bodies log as "Foo x2".
                string kind = body.name.Replace ("(Clone)", "");
                monsterKinds[kind] = monsterKinds.TryGetValue (kind, out int count) ? count + 1 : 1;
            }
        }

        // Unlike NearestFoe, this counts every monster-team body with no alive or line-of-sight
        // test, and measures from the first player only.
        float nearestFoe = float.MaxValue;
        CharacterBody player = PlayerCharacterMasterController.instances.Count > 0 && PlayerCharacterMasterController.instances[0].master
            ? PlayerCharacterMasterController.instances[0].master.GetBody ()
            : null;
        if (player)
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster)
                {
                    nearestFoe = Mathf.Min (nearestFoe, Vector3.Distance (body.corePosition, player.corePosition));
                }
            }
        }
        // Only the untouched float.MaxValue sentinel reaches 1e6, so that case prints as no foe.
        Log.LogInfo ("[DGL]   ближайший враг: " + (nearestFoe < 1e6f ? nearestFoe.ToString ("0") + " м" : "нет"));
        Log.LogInfo (string.Format ("[DGL]   monsters={0} [{1}]", monsters,
            string.Join (", ", monsterKinds.Select (kv => kv.Key + " x" + kv.Value))));

        TeleporterInteraction teleporter = TeleporterInteraction.instance;
        // With a teleporter present, its position is joined with the name of its state type; a
        // null state leaves the name blank.
        Log.LogInfo (string.Format ("[DGL]   teleporter={0} purchasables={1} shrines={2} chests={3}",
            teleporter ? teleporter.transform.position + " state=" + teleporter.currentState?.GetType ().Name : "none",
            InstanceTracker.GetInstancesList<PurchaseInteraction> ().Count,
            InstanceTracker.GetInstancesList<ShrineChanceBehavior> ().Count,
            InstanceTracker.GetInstancesList<ChestBehavior> ().Count));

        Dictionary<string, int> interactables = new Dictionary<string, int> ();
        Dictionary<string, int> onBuildings = new Dictionary<string, int> ();
        foreach (PurchaseInteraction purchase in InstanceTracker.GetInstancesList<PurchaseInteraction> ())
        {
            string name = purchase.name.Replace ("(Clone)", "");
            if (purchase.costType == CostTypeIndex.Money)
            {
                // Money costs are part of the key, so the same object at different prices is
                // counted separately, e.g. "X$25" and "X$50".
                name = name + "$" + purchase.cost;
            }
            interactables[name] = interactables.TryGetValue (name, out int count) ? count + 1 : 1;

            // The ray starts 1.5 m above the pivot and reaches 2.5 m below it. The first world hit
            // whose collider name starts with "roof" or "box" is taken as the support; RaycastAll
            // does not sort its hits.
            RaycastHit[] hits = Physics.RaycastAll (purchase.transform.position + Vector3.up * 1.5f, Vector3.down, 4f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            string support = "земля";
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.name.StartsWith ("roof") || hit.collider.name.StartsWith ("box"))
                {
                    support = hit.collider.name;
                    break;
                }
            }
            // Objects with no such collider count as ground and are left out of this tally.
            if (support != "земля")
            {
                onBuildings[support] = onBuildings.TryGetValue (support, out int onCount) ? onCount + 1 : 1;
            }
        }
        Log.LogInfo ("[DGL]   на постройках: " + string.Join (", ", onBuildings.Select (kv => kv.Key + " x" + kv.Value)));

        // FindObjectsOfTypeAll also returns inactive objects, hence the visibility flag in each
        // line.
        foreach (SeedLabel label in Resources.FindObjectsOfTypeAll<SeedLabel> ())
        {
            Log.LogInfo (string.Format ("[DGL]   метка мира: '{0}' видна={1} путь={2}/{3} шрифт={4} размер={5}",
                new object[]
                {
                    label.text?.text,
                    label.isActiveAndEnabled,
                    label.transform.parent?.name,
                    label.name,
                    label.text?.font?.name,
                    label.text?.rectTransform.rect
                }));
        }

        // Clamping the frame time to 0.0001 s avoids dividing by zero and caps the reading at
        // 10000.
        Log.LogInfo (string.Format ("[DGL]   fps={0:0}", 1f / Mathf.Max (Time.smoothDeltaTime, 0.0001f)));

        // A failure anywhere in the path check becomes a warning, and the memory and interactable
        // lines are still logged.
        try
        {
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph (MapNodeGroup.GraphType.Ground) : null;
            WorldData world = StageBuilder.Current;
            if (graph && teleporter && world != null)
            {
                // world.spawn is a 2D point whose x and y map to world X and Z; the height comes
                // from StageBuilder.GroundY.
                Vector3 spawnPos = new Vector3 (world.spawn.x, StageBuilder.GroundY (world.spawn.x, world.spawn.y, world), world.spawn.y);
                NodeGraph.NodeIndex startNode = graph.FindClosestNode (spawnPos, HullClassification.Human, float.PositiveInfinity);
                NodeGraph.NodeIndex endNode = graph.FindClosestNode (teleporter.transform.position, HullClassification.Human, float.PositiveInfinity);
                graph.GetNodePosition (startNode, out Vector3 startNodePos);
                // The game's pathfinder is asked for a human-hull path with jump 3.5, slope 60 and
                // speed 7; its wasReachable flag is reported next to the search below.
                NodeGraph.PathRequest request = new NodeGraph.PathRequest
                {
                    path = new RoR2.Path (graph),
                    startPos = (NodeGraph.PathRequestPosition) startNode,
                    endPos = (NodeGraph.PathRequestPosition) endNode,
                    hullClassification = HullClassification.Human,
                    maxJumpHeight = 3.5f,
                    maxSlope = 60f,
                    maxSpeed = 7f
                };
                PathTask task = graph.ComputePath (request);

                // A separate breadth-first search over the ground graph from the spawn node. A
                // node's links sit at index..index+size in graph.links, and only the A-to-B
                // direction is followed. A link is taken if hull bit 1 is set and its jump height
                // fits the same 3.5 limit; marking nodes when they are queued ensures each is
                // visited once.
                bool[] reached = new bool[graph.nodes.Length];
                Queue<int> queue = new Queue<int> ();
                reached[startNode.nodeIndex] = true;
                queue.Enqueue (startNode.nodeIndex);
                while (queue.Count > 0)
                {
                    NodeGraph.Node node = graph.nodes[queue.Dequeue ()];
                    for (int k = 0; k < node.linkListIndex.size; k++)
                    {
                        NodeGraph.Link link = graph.links[node.linkListIndex.index + k];
                        if ((link.hullMask & 1) != 0 && link.minJumpHeight <= 3.5f && !reached[link.nodeIndexB.nodeIndex])
                        {
                            reached[link.nodeIndexB.nodeIndex] = true;
                            queue.Enqueue (link.nodeIndexB.nodeIndex);
                        }
                    }
                }
                // The count includes the start node itself.
                int reachable = 0;
                foreach (bool r in reached)
                {
                    if (r)
                    {
                        reachable++;
                    }
                }
                // Reports whether the teleporter's node was reached, the game's verdict, the
                // reachable share of nodes, and how far the spawn point lies from the node the
                // search started at.
                Log.LogInfo (string.Format (
                    "[DGL]   путь до телепорта: {0} (по графу; поиск пути игры: {1}), от высадки достижимо {2} из {3} точек, от высадки до графа {4:0.0} м",
                    new object[]
                    {
                        reached[endNode.nodeIndex] ? "есть" : "НЕТ",
                        task.wasReachable ? "есть" : "нет",
                        reachable,
                        graph.nodes.Length,
                        Vector3.Distance (spawnPos, startNodePos)
                    }));
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning ("[DGL]   путь до телепорта: " + ex.Message);
        }

        // Stays 0 when the process query throws; the empty catch lets the memory line print
        // anyway.
        long workingSet = 0L;
        try
        {
            workingSet = System.Diagnostics.Process.GetCurrentProcess ().WorkingSet64;
        }
        catch
        {
        }
        // Byte counts are integer-divided by 1048576, giving whole MiB rounded down.
        Log.LogInfo (string.Format ("[DGL]   память: процесс {0} МБ, Unity {1} МБ, сеток {2}, текстур {3}, материалов {4}",
            new object[]
            {
                workingSet / 1048576L,
                Profiler.GetTotalAllocatedMemoryLong () / 1048576L,
                Resources.FindObjectsOfTypeAll<Mesh> ().Length,
                Resources.FindObjectsOfTypeAll<Texture2D> ().Length,
                Resources.FindObjectsOfTypeAll<Material> ().Length
            }));
        Log.LogInfo ("[DGL]   interactables: " + string.Join (", ", interactables.Select (kv => kv.Key + " x" + kv.Value)));
    }

    /// <summary>Убить всех живых не из команды игроков</summary>
    private static void KillMonsters ()
    {
        // Iterates a snapshot, so the live list can change during the loop without breaking
        // enumeration. Any body not on the Player team is killed, neutral ones included.
        foreach (CharacterBody body in new List<CharacterBody> (CharacterBody.readOnlyInstancesList))
        {
            if (body && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player &&
                body.healthComponent && body.healthComponent.alive)
            {
                body.healthComponent.Suicide (null, null, default (DamageTypeCombo));
            }
        }
    }

    /// <summary>Заморозить камеры и поставить их в eye с видом на target</summary>
    private static void SetCamera (Vector3 eye, Vector3 target)
    {
        // A disabled rig no longer moves its camera, so the pose set here holds; the far clip of
        // 4000 keeps distant geometry in view.
        foreach (CameraRigController rig in new List<CameraRigController> (CameraRigController.readOnlyInstancesList))
        {
            frozen.Add (rig);
            rig.enabled = false;
            if (rig.sceneCam)
            {
                rig.sceneCam.transform.position = eye;
                rig.sceneCam.transform.rotation = Quaternion.LookRotation (target - eye);
                rig.sceneCam.farClipPlane = 4000f;
            }
        }
    }

    /// <summary>Вернуть камерам управление</summary>
    private static void FreeCamera ()
    {
        foreach (CameraRigController rig in frozen)
        {
            // Rigs destroyed since freezing fail the Unity check and are skipped; the list is
            // cleared in any case.
            if (rig)
            {
                rig.enabled = true;
            }
        }
        frozen.Clear ();
    }

    private static bool Check (string cond)
    {
        // Splits at the first space only, so "stage mymap" gives the keyword "stage" and the scene
        // name "mymap".
        string[] p = cond.Split (' ', 2);
        switch (p[0])
        {
            case "menu":
                // The menu counts as ready only when the controller, the console, a local user and
                // the expansion waiver's stage list all exist.
                return MainMenuController.instance != null && RoR2.Console.instance != null &&
                       LocalUserManager.readOnlyLocalUsersList.Count > 0 && ExpansionWaiver.permittedStages != null;
            case "pregame":
                return PreGameController.instance != null;
            case "run":
                return Run.instance != null;
            case "stage":
                if (Run.instance == null || Stage.instance == null)
                {
                    return false;
                }
                // A scene name, when given, must match the active scene exactly.
                if (p.Length > 1)
                {
                    Scene scene = SceneManager.GetActiveScene ();
                    if (scene.name != p[1])
                    {
                        return false;
                    }
                }
                // The stage is ready only once at least one player master has a spawned body.
                foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
                {
                    if (pc.master != null && pc.master.GetBody () != null)
                    {
                        return true;
                    }
                }
                return false;
            default:
                Log.LogError ("[DGL] неизвестное условие " + cond);
                // An unknown keyword is logged and treated as met, so it never blocks.
                return true;
        }
    }
}
