/*
 * Plays the game host end to end. The first test starts at the title screen, clicks the mod's menu
 * button, waits for each new scene with a living player body, and checks the generated stage. It
 * then skips on with N until the run leaves the dgl_ scenes. The second test checks two cases: a
 * menu without the Eclipse button gets no mod button, and the skip key does nothing while no run
 * exists. The helpers read the active scene on every call, so they follow scene changes.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Navigation;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DeadGodLocations.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, so they never drive the shared host at
/// the same time.
/// </summary>
[Collection("host")]
public class RunTests
{
    static string Scene => SceneManager.GetActiveScene().name;
    /// <summary>
    /// Passing true also searches inactive objects, and names must match exactly at any depth.
    /// </summary>
    static bool Has(string name) => SceneManager.GetActiveScene().GetRootGameObjects().Any(g => g.GetComponentsInChildren<Transform>(true).Any(t => t.name == name));
    /// <summary>
    /// True only when a stage exists and at least one player master has a body, so checks never run
    /// during a load.
    /// </summary>
    static bool Standing => Stage.instance && PlayerCharacterMasterController.instances.Any(p => p.master && p.master.GetBody());

    [Fact]
    public void MenuButtonPlaysTheDeadGodRunThroughEveryStageToTheMoon()
    {
        Host.Title();
        Object.FindObjectsOfType<HGButton>().Single(b => b.name == "DGL Mode Button").onClick.Invoke();
        var scenes = new List<string>();
        for (string last = "title"; ; )
        {
            // Starting from "title", this waits for each new scene rather than rechecking the one
            // just seen.
            Host.Until(() => Scene != last && Standing);
            scenes.Add(last = Scene);
            // The first non-dgl_ scene is recorded before the break, which is how "moon2" ends the
            // list.
            if (!last.StartsWith("dgl_")) break;
            EngineLoop.Run(1f);
            // Each stage stands built: terrain, a ground graph with teleporter nodes, the teleporter, the world named in chat and on the HUD.
            Assert.True(Has("DGL World"));
            // Only the forest is exempt from having a Terrain object.
            Assert.True(last == "dgl_forest" || Has("Terrain"));
            NodeGraph ground = SceneInfo.instance.groundNodesAsset;
            // The graph needs more than 100 nodes and more links than nodes.
            Assert.True(ground.nodes.Length > 100 && ground.links.Length > ground.nodes.Length);
            Assert.Contains(ground.nodes, n => (n.flags & NodeFlags.TeleporterOK) != 0);
            Assert.True(TeleporterInteraction.instance);
            string label = Object.FindObjectsOfType<SeedLabel>().Single().text.text;
            Assert.StartsWith($"{Biomes.ByScene(last).en} · world #{StageBuilder.CurrentSeed}", label);
            Assert.Contains(Chat.log, l => l.Contains($"world #{StageBuilder.CurrentSeed}"));
            // N twice moves on once.
            Input.Press(KeyCode.N); EngineLoop.Tick(); Input.Press(KeyCode.N); EngineLoop.Tick();
        }
        Assert.Equal(new[] { "dgl_meadows", "dgl_forest", "dgl_canyons", "dgl_swamp", "dgl_snow", "dgl_volcano", "dgl_deadlands", "moon2" }, scenes);
    }

    [Fact]
    public void MenuWithoutEclipseAndSkipWithoutRunDoNothing()
    {
        Host.Title();
        int from = Host.Log.Length;
        var bare = new GameObject("Bare Menu").AddComponent<RoR2.UI.MainMenu.MainMenuController>();
        EngineLoop.Tick();
        // Substring(from) limits the search to log lines written during this test.
        Assert.Contains("[DGL] не нашёл кнопку Eclipse в меню", Host.Log.Substring(from));
        Assert.Empty(bare.GetComponentsInChildren<HGButton>(true));
        // At the menu there is no run, so N changes nothing.
        new GameObject("skip").AddComponent<StageSkip>();
        Input.Press(KeyCode.N);
        EngineLoop.Run(1f);
        Assert.Equal("title", Scene);
        Assert.DoesNotContain("[DGL] N:", Host.Log.Substring(from));
    }
}
