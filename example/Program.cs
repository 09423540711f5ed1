// The host's part (BepInEx's and the game's, over the stand-in in stubs/Game): starts the plugin as BepInEx's
// chainloader does, boots the game, opens the title, clicks the mod's menu button, then plays the run: each stage is
// built, played a few seconds, printed, and left with N, until the run leaves the mod's stages.
// Options: --seed N (the run's seed), --lang ru|en. The BepInEx folder (config, LogOutput.log) is made under the working directory.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DeadGodLocations;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Console = System.Console;
using Path = System.IO.Path;

ulong seed = 7;
string lang = "en";
for (int i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--seed") seed = ulong.Parse(args[i + 1]);
    else if (args[i] == "--lang") lang = args[i + 1];

Paths.BepInExRootPath = Path.Combine(Environment.CurrentDirectory, "BepInEx");
Directory.CreateDirectory(Paths.ConfigPath);
var log = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")) { AutoFlush = true };
var stdout = Console.Out;
Console.SetOut(new Tee(stdout, log));

Language.currentLanguageName = lang;
Run.nextRunSeed = seed;
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

RoR2Application.Boot();
RoR2Application.OpenTitle();
EngineLoop.Tick();
var button = UnityEngine.Object.FindObjectsOfType<HGButton>().FirstOrDefault(b => b.name == "DGL Mode Button");
if (!button) { Console.WriteLine("No DGL Mode Button in the menu"); return 1; }
Console.WriteLine($"== menu: clicked {button.name}");
button.onClick.Invoke();

string last = "title";
int chatSeen = 0;
for (int stage = 1; ; stage++)
{
    // A stage is ready once its scene is active, the Stage exists and the player's body stands in it.
    var clock = System.Diagnostics.Stopwatch.StartNew();
    while (clock.Elapsed.TotalSeconds < 300 && !(Stage.instance && SceneManager.GetActiveScene().name != last && PlayerBody()))
        EngineLoop.Tick();
    string scene = SceneManager.GetActiveScene().name;
    if (scene == last) { Console.WriteLine($"No next stage after {last}"); return 1; }
    last = scene;
    Console.WriteLine($"== stage {stage}: {scene} ({clock.Elapsed.TotalSeconds:0.0} s to load)");
    if (!scene.StartsWith("dgl_")) { Console.WriteLine("== the run has left the mod's stages"); return 0; }
    EngineLoop.Run(3f);
    Print();
    Input.Press(KeyCode.N);
    EngineLoop.Tick();
}

CharacterBody PlayerBody() => PlayerCharacterMasterController.instances.Select(p => p.master ? p.master.GetBody() : null).FirstOrDefault(b => b);

void Print()
{
    var w = StageBuilder.Current;
    if (w != null) Console.WriteLine($"world: {w.title}, seed {StageBuilder.CurrentSeed}");
    foreach (string line in Chat.log.Skip(chatSeen)) Console.WriteLine("chat: " + line);
    chatSeen = Chat.log.Count;
    foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
    {
        Console.WriteLine($"root {root.name}: {root.transform.childCount} children, " +
            $"{root.GetComponentsInChildren<MeshFilter>(true).Sum(f => f.sharedMesh ? f.sharedMesh.vertexCount : 0)} mesh vertices, " +
            $"{root.GetComponentsInChildren<Collider>(true).Length} colliders");
        foreach (Transform child in root.transform)
            if (child.childCount > 0 || child.GetComponent<MeshFilter>())
                Console.WriteLine($"  {child.name}: {child.GetComponentsInChildren<MeshFilter>(true).Sum(f => f.sharedMesh ? f.sharedMesh.vertexCount : 0)} vertices, {child.GetComponentsInChildren<Collider>(true).Length} colliders");
    }
    var info = SceneInfo.instance;
    if (info && info.groundNodesAsset)
        Console.WriteLine($"node graphs: ground {info.groundNodesAsset.nodes.Length} nodes / {info.groundNodesAsset.links.Length} links, " +
            $"air {(info.airNodesAsset ? info.airNodesAsset.nodes.Length : 0)} nodes / {(info.airNodesAsset ? info.airNodesAsset.links.Length : 0)} links");
    Console.WriteLine("spawn points: " + string.Join(" ", UnityEngine.Object.FindObjectsOfType<SpawnPoint>().Select(s => s.transform.position)));
    Console.WriteLine($"player at {PlayerBody().transform.position}");
    Console.WriteLine("teleporter: " + (TeleporterInteraction.instance ? TeleporterInteraction.instance.transform.position.ToString() : "none"));
    // The pause screen, as the game opens it on Escape: the seed label shows on the HUD and there.
    var pause = new GameObject("PauseScreen").AddComponent<RoR2.UI.PauseScreenController>();
    EngineLoop.Tick();
    foreach (var label in UnityEngine.Object.FindObjectsOfType<SeedLabel>())
        Console.WriteLine($"seed label ({label.transform.parent.name}): {label.text.text.Replace("\n", " / ")}");
    UnityEngine.Object.Destroy(pause.gameObject);
    Console.WriteLine("interactables: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>()
        .GroupBy(p => p.name.Replace("(Clone)", "")).OrderBy(g => g.Key).Select(g => $"{g.Key} ×{g.Count()}")));
}

// Writes to the console and to BepInEx's log file, as BepInEx's log listeners do.
class Tee : TextWriter
{
    readonly TextWriter a, b;
    public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
    public override System.Text.Encoding Encoding => a.Encoding;
    public override void Write(char c) { a.Write(c); b.Write(c); }
    public override void Write(string s) { a.Write(s); b.Write(s); }
    public override void WriteLine(string s) { a.WriteLine(s); b.WriteLine(s); }
}
