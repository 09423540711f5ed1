/*
 * Tests how the mod reads world data and sets itself up inside the test host. WorldDataTests
 * writes a world description with SimpleJSON and reads it back through ApplyMeta. ModTests boots
 * the host to the title screen and checks settings and content, the trait hints, the shuffled
 * world order, and the node graph and shaft built for forced seeds. Forced seeds and the order
 * setting are reset in finally blocks so later tests in the shared host start from the defaults.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Navigation;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace DeadGodLocations.Tests;

public class WorldDataTests
{
    /// <summary>
    /// Items go in through JSONNode's implicit string conversion, so every number below is written
    /// as a quoted string and ApplyMeta must read numbers from strings.
    /// </summary>
    static JSONArray A(params JSONNode[] items) { var a = new JSONArray(); foreach (var i in items) a.Add(i); return a; }

    [Fact]
    public void ApplyMetaReadsBackWhatSimpleJsonWrote()
    {
        var j = new JSONObject();
        // For example "42" must come back as the int 42 and "-1.5" as -1.5f.
        j["title"] = "Луга"; j["run_seed"] = "42"; j["liquid"] = "water"; j["liquid_level"] = "-1.5"; j["void_below"] = true;
        j["spawn"] = A("10", "20"); j["altar"] = A("300.5", "400");
        var site = new JSONObject(); site["kind"] = "костёр"; site["pos"] = A("1", "2"); site["radius"] = "6";
        j["sites"] = A(site);
        j["paths"] = A(A(A("0", "0"), A("2", "2"), A("4", "4")));
        var bridge = new JSONObject(); bridge["pos"] = A("5", "6"); bridge["along"] = A("0", "1");
        j["bridges"] = A(bridge);
        var tunnel = new JSONObject(); tunnel["line"] = A(A("1", "1"), A("9", "9")); tunnel["floor"] = "3"; tunnel["top"] = "9"; tunnel["half"] = "2";
        tunnel["open_start"] = true; tunnel["room"] = A("inf", "inf");
        j["tunnels"] = A(tunnel);
        j["floor_spots"] = A(A("1", "2", "3"));
        // A cliff chain is an array of rows of six numbers, read back as one float[] per row.
        j["cliff_chains"] = A(A(A("1", "2", "5", "1", "0", "1")));
        // One giant spot mixes a nested pair with plain numbers; it reads back flat as 7, 8, 1,
        // 1.2 and then NaN from "nan".
        var giants = new JSONObject(); giants["sequoia"] = A(A(A("7", "8"), "1", "1.2", "nan"));
        j["giant_spots"] = giants;

        var d = new WorldData();
        // The object goes through text and is parsed again, so ApplyMeta sees what the writer
        // emitted rather than the nodes built above.
        d.ApplyMeta(JSON.Parse(j.ToString()));
        Assert.Equal(("Луга", 42, -1.5f, true), (d.title, d.runSeed, d.liquidLevel, d.voidBelow));
        Assert.Equal(new Vector2(300.5f, 400), d.altar);
        Assert.Equal(("костёр", new Vector2(1, 2), 6f), (d.sites[0].kind, d.sites[0].pos, d.sites[0].radius));
        Assert.Equal(new Vector2(4, 4), d.paths.Single()[2]);
        Assert.Equal(new Vector2(0, 1), d.bridges.Single().along);
        Assert.Equal((new Vector2(9, 9), 3f, 9f, 2f), (d.tunnels[0].line[1], d.tunnels[0].floor, d.tunnels[0].top, d.tunnels[0].half));
        // open_start has no typed field and is read from the tunnel's raw node.
        Assert.True(d.tunnels[0].raw["open_start"].AsBool);
        Assert.Equal(new Vector3(1, 2, 3), d.floorSpots.Single());
        Assert.Equal(new[] { 1f, 2, 5, 1, 0, 1 }, d.cliffChains.Single().Single());
        float[] g = d.giantSpots["sequoia"].Single();
        Assert.Equal(new[] { 7f, 8, 1, 1.2f }, g.Take(4));
        Assert.True(float.IsNaN(g[4]));
        // "inf" does not parse, so it reads as 0.
        Assert.Equal(0f, WorldData.F(d.tunnels[0].raw["room"][0]));
    }
}

[Collection("host")]
public class ModTests
{
    [Fact]
    public void PluginBindsItsSettingsAndLoadsItsContent()
    {
        Host.Title();
        // These are the defaults: fixed order, grass 0.35 and normal runs off.
        Assert.Equal((GameMode.LocationOrder.Fixed, 0.35f, false), (Plugin.OrderConfig.Value, Plugin.GrassConfig.Value, Plugin.NormalRunsConfig.Value));
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "com.galveno.deadgodlocations.cfg")));
        // Single demands exactly one content pack with scenes named dgl_, and its scenes must
        // follow the order of Biomes.All.
        ContentPack pack = ContentManager.packs.Single(p => p.sceneDefs.Any(s => s.cachedName.StartsWith("dgl_")));
        Assert.Equal(Biomes.All.Select(b => b.scene), pack.sceneDefs.Select(s => s.cachedName));
        Assert.Contains(pack.buffDefs, b => b == WorldTraits.HealBuff);
        Assert.Contains(pack.gameModePrefabs, p => p.name == "DeadGodRun");
    }

    [Fact]
    public void TraitHintShowsForEveryWorldInBothLanguages()
    {
        // b.scene is the assert message, naming the world whose hint is empty.
        foreach (Biome b in Biomes.All)
            foreach (bool ru in new[] { true, false })
                Assert.False(string.IsNullOrEmpty(WorldTraits.Text(b.ru, ru)), b.scene);
    }

    [Fact]
    public void ShuffledOrderKeepsTheFirstAndLastWorld()
    {
        Host.Title();
        var run = new GameObject("run");
        // The Run components added below sit on this inactive object, which finally destroys.
        run.SetActive(false);
        try
        {
            Plugin.OrderConfig.Value = GameMode.LocationOrder.Shuffled;
            // Seeds 1 to 8 each get a new Run component, and Order is read for each one.
            var orders = Enumerable.Range(1, 8).Select(s => { var r = run.AddComponent<Run>(); r.seed = (ulong)s; return GameMode.Order(r); }).ToList();
            // Each order must start with world 0, hold world 6 seventh and sum to 21, the sum of 0
            // through 6.
            Assert.All(orders, o => Assert.Equal((0, 6, 21), (o[0], o[6], o.Sum())));
            // At least one seed must give an order other than 0 to 6, so the setting does shuffle.
            Assert.Contains(orders, o => !o.SequenceEqual(Enumerable.Range(0, 7)));
        }
        finally { Plugin.OrderConfig.Value = GameMode.LocationOrder.Fixed; UnityEngine.Object.Destroy(run); }
    }

    /// <summary>
    /// The last SceneInfo found is taken as the built stage's, and its ground node graph is
    /// returned.
    /// </summary>
    static NodeGraph Ground() => Resources.FindObjectsOfTypeAll<SceneInfo>().Last().groundNodesAsset;

    [Fact]
    public void NodeGraphKeepsToSafeGroundAndTheTeleporterNearTheAltar()
    {
        Host.Title();
        // World 4 is built with forced seed 3, and the seed is cleared even if the build throws.
        Plugin.ForcedSeed = 3;
        try { StageBuilder.Build(Biomes.All[4]); }
        finally { Plugin.ForcedSeed = 0; }
        NodeGraph g = Ground();
        WorldData d = StageBuilder.Current;
        // Snow lies over a void: nothing below -8 m; links join neighbouring cells.
        Assert.All(g.nodes, n => Assert.True(n.position.y > -8f));
        // Each link's ends must lie 1 to 12 apart, measured on the ground plane.
        Assert.All(g.links, l => Assert.InRange(Vector2.Distance(Flat(g.nodes[l.nodeIndexA.nodeIndex].position), Flat(g.nodes[l.nodeIndexB.nodeIndex].position)), 1f, 12f));
        var tele = g.nodes.Where(n => (n.flags & NodeFlags.TeleporterOK) != 0).ToList();
        Assert.NotEmpty(tele);
        // Nodes allowed for the teleporter must exist and all lie within 42 of the altar.
        Assert.All(tele, n => Assert.True(Vector2.Distance(Flat(n.position), d.altar) < 42f));
    }

    /// <summary>
    /// Drops the height, so (x, y, z) becomes (x, z), comparable with the 2D altar position.
    /// </summary>
    static Vector2 Flat(Vector3 p) => new Vector2(p.x, p.z);

    [Fact]
    public void ShaftClimbsFromTheSpawnToTheArenaTheSameWayForASeed()
    {
        Host.Title();
        Plugin.ForcedSeed = 11;
        try
        {
            StageBuilder.Build(Biomes.All[1]);
            var ledges = Shaft.Ledges.Select(l => l.c).ToList();
            Assert.True(ledges.Count >= 20);
            // Each ledge centre must be strictly higher than the one before it.
            Assert.True(ledges.Zip(ledges.Skip(1), (a, b) => b.y > a.y).All(up => up));
            // The first ledge lies no higher than the spawn and at most 2 below it.
            Assert.InRange(Shaft.Spawn.y - ledges[0].y, 0f, 2f);
            WorldData d = StageBuilder.Current;
            var tele = Ground().nodes.Where(n => (n.flags & NodeFlags.TeleporterOK) != 0).ToList();
            Assert.NotEmpty(tele);
            // Teleporter nodes must lie within 13 of the altar and above the top ledge.
            Assert.All(tele, n => Assert.True(Vector2.Distance(Flat(n.position), d.altar) < 13f && n.position.y > ledges[^1].y));

            // A second build with the same forced seed must give the same ledges.
            StageBuilder.Build(Biomes.All[1]);
            Assert.Equal(ledges, Shaft.Ledges.Select(l => l.c));
            // A new Prepare leaves nothing of the build before it.
            Shaft.Prepare(d);
            Assert.Equal(ledges, Shaft.Ledges.Select(l => l.c));
            // Prepare alone yields the same ledges but leaves islands, tunnel paths and finale
            // links empty.
            Assert.Empty(Shaft.IslandSpots); Assert.Empty(Shaft.TunnelPaths); Assert.Empty(Shaft.FinaleLinks);
        }
        finally { Plugin.ForcedSeed = 0; }
    }
}
