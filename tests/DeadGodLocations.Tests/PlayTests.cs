using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace DeadGodLocations.Tests;

/// <summary>What happens on a stage: each test plays the mod's run from the menu to a stage and places bodies where a job acts.</summary>
[Collection("host")]
public class PlayTests : IDisposable
{
    // What the frame loop reports of exceptions in Update and coroutines while a test plays; restored after each test.
    static readonly TextWriter stderr = System.Console.Error;
    static StringWriter errors = new StringWriter();
    public void Dispose() => System.Console.SetError(stderr);

    static string Scene => SceneManager.GetActiveScene().name;
    static CharacterBody Player => PlayerCharacterMasterController.instances.Select(p => p.master ? p.master.GetBody() : null).FirstOrDefault(b => b);
    static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();
    static bool Named(string name) => All<Transform>().Any(t => t.name == name);

    /// <summary>The mod's run from its menu button, then on to the scene as the run advances; returns where the log stood.</summary>
    static int Play(string scene)
    {
        Host.Title();
        int from = Host.Log.Length;
        System.Console.SetError(errors = new StringWriter());
        All<HGButton>().Single(b => b.name == "DGL Mode Button").onClick.Invoke();
        Host.Until(() => Scene == "dgl_meadows" && Stage.instance && Player);
        if (scene != Scene)
        {
            Run.instance.AdvanceStage(SceneCatalog.FindSceneDef(scene));
            Host.Until(() => Scene == scene && Stage.instance && Player);
        }
        EngineLoop.Run(0.2f);
        return from;
    }

    /// <summary>Puts the body's feet at the spot, still, on the ground or in the air.</summary>
    static CharacterBody Put(CharacterBody body, Vector3 feet, bool grounded = false)
    {
        body.transform.position = feet;
        body.characterMotor.velocity = Vector3.zero;
        body.characterMotor.Motor.GroundingStatus.IsStableOnGround = grounded;
        return body;
    }

    /// <summary>The feet that put a body's core at the middle of the component's trigger.</summary>
    static Vector3 In(Component c)
    {
        Collider col = c.GetComponent<Collider>();
        Vector3 m = col is BoxCollider b ? b.center : col is SphereCollider s ? s.center : col is CapsuleCollider k ? k.center : Vector3.zero;
        return col.transform.TransformPoint(m) - Vector3.up;
    }

    static CharacterBody Monster(Vector3 feet, TeamIndex team = TeamIndex.Monster)
    {
        var master = new GameObject("Lemurian").AddComponent<CharacterMaster>();
        master.teamIndex = team;
        return Put(master.SpawnBody(feet, Quaternion.identity), feet);
    }

    static WorldTraits.TraitRunner Runner => All<WorldTraits.TraitRunner>().Single(r => r.zones.Count > 0 || !float.IsNaN(r.mireLevel) || r.meteors);

    [Fact]
    public void MeadowsSpringsHealPlayersLootIsPlacedAndTheWatchReports()
    {
        // The site cards cost credits here, so the share shows.
        foreach (string card in new[] { "Chest1/iscChest1", "ShrineCombat/iscShrineCombat", "Barrel1/iscBarrel1", "ShrineChance/iscShrineChance", "TripleShop/iscTripleShop" })
            Addressables.LoadAssetAsync<InteractableSpawnCard>($"RoR2/Base/{card}.asset").WaitForCompletion().directorCreditCost = 20;
        int from;
        try { from = Play("dgl_meadows"); }
        finally
        {
            foreach (string card in new[] { "Chest1/iscChest1", "ShrineCombat/iscShrineCombat", "Barrel1/iscBarrel1", "ShrineChance/iscShrineChance", "TripleShop/iscTripleShop" })
                Addressables.LoadAssetAsync<InteractableSpawnCard>($"RoR2/Base/{card}.asset").WaitForCompletion().directorCreditCost = 0;
        }
        // SiteLoot spends at most a third of the stage's credits and takes what it spent off the director.
        Match m = Regex.Match(Host.Log.Substring(from), @"места: поставлено (\d+) на (\d+) из (\d+)");
        int spent = int.Parse(m.Groups[2].Value), budget = int.Parse(m.Groups[3].Value);
        Assert.True(spent > 0 && spent <= budget / 3);
        Assert.Equal(budget - spent, ClassicStageInfo.instance.sceneDirectorInteractibleCredits);
        // Secrets: the legendary chest on every stage, a large chest on a high spot and a Newt altar.
        Assert.True(Named("GoldChest(Clone)") && Named("Chest2(Clone)") && Named("NewtStatue(Clone)"));

        // A hurt player in a spring heals and shows the spring's buff; a monster beside it does not heal.
        WorldTraits.Zone spring = Runner.zones.First(z => z.kind == WorldTraits.ZoneKind.Heal);
        CharacterBody player = Put(Player, spring.center), foe = Monster(spring.center);
        player.healthComponent.health = foe.healthComponent.health = 30f;
        // A foe far off, stuck in place while its target is away: the watch's minute report names it.
        CharacterBody stuck = Monster(spring.center + new Vector3(40f, 0f, 0f));
        stuck.master.gameObject.AddComponent<BaseAI>().currentEnemy.gameObject = player.gameObject;
        Mesh birds = All<Birds>().Single().gameObject.GetComponentsInChildren<MeshFilter>()[0].sharedMesh;
        Vector3[] was = birds.vertices.ToArray();
        EngineLoop.Run(1f);
        Assert.True(player.healthComponent.health > 35f && player.HasBuff(WorldTraits.HealBuff));
        Assert.Equal(30f, foe.healthComponent.health);
        Assert.NotEqual(was, birds.vertices);
        EngineLoop.Run(60f);
        Assert.Contains("[DGL] враги за минуту: новых 2, застряли 1: PlayerBody у", Host.Log.Substring(from));
        Assert.DoesNotContain("[Error", Host.Log.Substring(from));
        Assert.Equal("", errors.ToString());
    }

    [Fact]
    public void UnderGuardAndUnstuckBringAPlayerBackToTheGround()
    {
        int from = Play("dgl_meadows");
        Vector3 ground = Player.footPosition;
        CharacterBody player = Put(Player, ground, grounded: true);
        EngineLoop.Run(0.5f);
        // Ten metres under the ground with open sky above: back to the last safe spot.
        Put(player, ground + Vector3.down * 10f);
        EngineLoop.Run(1f);
        Assert.Equal(ground + Vector3.up * 1.2f, player.footPosition);
        Assert.Contains("[DGL] страховка: герой под землёй", Host.Log.Substring(from));
        // Held in the air while pressing on: pushed up twice, then taken back to the last stable ground.
        Put(player, ground, grounded: true);
        EngineLoop.Run(0.5f);
        Put(player, ground + Vector3.up * 3f);
        player.inputBank.moveVector = Vector3.forward;
        EngineLoop.Run(8f);
        Assert.Equal(16f, player.characterMotor.velocity.y);
        Assert.Contains("вытолкнут (попытка 2)", Host.Log.Substring(from));
        EngineLoop.Run(3f);
        player.inputBank.moveVector = Vector3.zero;
        Assert.Equal(ground + Vector3.up, player.footPosition);
        Assert.Contains("перенесён на", Host.Log.Substring(from));
    }

    [Fact]
    public void ShaftCatchesThrowsAndGuardsBodies()
    {
        int from = Play("dgl_forest");
        Assert.True(All<ChestBehavior>().Length > 0 || Named("Chest1(Clone)"));
        CharacterBody player = Player;
        float full = player.healthComponent.fullHealth;
        // Speed flowers, the vine, a shroom pad, a catcher: each acts on the player put in it.
        Put(player, In(All<SpeedFlowers>()[0]));
        EngineLoop.Tick();
        Assert.True(player.HasBuff(RoR2Content.Buffs.WhipBoost));
        Put(player, In(All<VineShortcut>()[0]));
        EngineLoop.Tick();
        Assert.Contains(Chat.log, l => l.Contains("Vine dropped"));
        ShroomBounce pad = All<ShroomBounce>().First(p => !p.hasAim);
        Put(player, In(pad));
        EngineLoop.Tick(); EngineLoop.Tick();
        Assert.True(player.characterMotor.velocity.y > 5f && player.HasBuff(JunkContent.Buffs.IgnoreFallDamage));
        // A pusher pad's glowing crown is whole: a ray down half a metre off its middle stops on it.
        Vector3 pusher = Shaft.PusherSpots[0] + Vector3.right * 0.5f;
        Assert.True(Physics.Raycast(pusher, Vector3.down, out RaycastHit crown, 5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore));
        Assert.InRange(crown.distance, 1f, 1.5f);
        // A launcher throws toward its landing, with no air control to bend the arc.
        ShroomBounce launcher = All<ShroomBounce>().First(p => p.hasAim && !p.straightUp);
        Put(player, In(launcher));
        EngineLoop.Tick(); EngineLoop.Tick();
        Vector3 v = player.characterMotor.velocity, to = launcher.aim - player.footPosition;
        Assert.True(v.x * to.x + v.z * to.z > 0f && player.characterMotor.disableAirControlUntilCollision);
        ShaftCatcher catcher = All<ShaftCatcher>()[0];
        Put(player, In(catcher));
        EngineLoop.Tick();
        Assert.Equal(55f, player.characterMotor.velocity.y);
        EngineLoop.Run(1f);
        Assert.Equal(catcher.fallback + Vector3.up * 1.2f, player.footPosition);
        // The abyss takes a quarter of full health, never the last point, and sends the player back to a ledge.
        AbyssHurt abyss = All<AbyssHurt>().Single();
        Put(player, In(abyss));
        EngineLoop.Tick();
        Assert.Equal(full * 0.75f, player.healthComponent.health, 3);
        Assert.True(player.footPosition.y > In(abyss).y + 5f);
        Assert.Contains(Chat.log, l => l.Contains("The abyss took its toll"));
        EngineLoop.Run(3.2f);
        player.healthComponent.health = 5f;
        Put(player, In(abyss));
        EngineLoop.Tick();
        Assert.Equal(1f, player.healthComponent.health);
        // A monster fallen below the shaft is brought back up.
        CharacterBody foe = Monster(new Vector3(0f, -60f, 0f));
        EngineLoop.Run(0.5f);
        Assert.True(foe.footPosition.y > -38f);
        Assert.Contains("упал в пропасть, возвращён", Host.Log.Substring(from));
        Assert.Equal("", errors.ToString());
    }

    [Fact]
    public void QuicksandMireAndIceSlowABody()
    {
        Play("dgl_canyons");
        WorldTraits.Zone sand = Runner.zones.First(z => z.kind == WorldTraits.ZoneKind.Slow);
        Put(Player, sand.center);
        EngineLoop.Run(0.3f);
        Assert.True(Player.HasBuff(RoR2Content.Buffs.Slow50));

        // Deep in the mire a walker gets the stronger slow; a flyer at the same depth none.
        Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("dgl_swamp"));
        Host.Until(() => Scene == "dgl_swamp" && Stage.instance && Player);
        float level = Runner.mireLevel;
        Vector3 deep = new Vector3(Player.footPosition.x, level - 1f, Player.footPosition.z);
        CharacterBody flyer = Monster(deep);
        flyer.isFlying = true;
        Put(Player, deep);
        GuideWisp wisp = All<GuideWisp>()[0];
        Vector3 wispWas = wisp.transform.position;
        EngineLoop.Run(0.3f);
        Assert.True(Player.HasBuff(RoR2Content.Buffs.Slow80) && !flyer.HasBuff(RoR2Content.Buffs.Slow50) && !flyer.HasBuff(RoR2Content.Buffs.Slow80));
        Assert.NotEqual(wispWas, wisp.transform.position);
        // The elder tree's stair climbs through its lower decks: from its steps in the last 3 m under a deck, 1.8 m of head room.
        BoxCollider[] tree = All<Transform>().Single(t => t.name == "Elder Tree").GetComponentsInChildren<BoxCollider>();
        float[] decks = tree.Where(b => Mathf.Abs(b.size.x - 6.5f) < 0.01f).Select(b => b.transform.position.y + 0.25f).Distinct().OrderBy(y => y).Take(2).ToArray();
        Vector3[] under = tree.Where(b => b.size.x == 3.2f).Select(b => b.transform.position + Vector3.up * 0.3f).Where(p => decks.Any(y => p.y > y - 3f && p.y < y - 0.6f)).ToArray();
        Assert.NotEmpty(under);
        Assert.All(under, p => Assert.False(Physics.Raycast(p, Vector3.up, 1.8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)));

        // On ice the acceleration falls to 0.22 of its base, and comes back off it; the blizzard blows.
        Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("dgl_snow"));
        Host.Until(() => Scene == "dgl_snow" && Stage.instance && Player);
        WorldTraits.Zone ice = Runner.zones.First(z => z.kind == WorldTraits.ZoneKind.Ice);
        CharacterBody player = Put(Player, ice.center);
        EngineLoop.Run(0.3f);
        Assert.Equal(player.baseAcceleration * 0.22f, player.acceleration, 3);
        Put(player, ice.center + Vector3.up * 5f);
        EngineLoop.Run(0.3f);
        Assert.Equal(player.baseAcceleration, player.acceleration);
        Assert.Single(All<Blizzard>());
        Assert.Equal("", errors.ToString());
    }

    [Fact]
    public void VolcanoLavaBurnsPadsThrowAndMeteorsFallWhereTheyWarn()
    {
        int from = Play("dgl_volcano");
        CharacterBody player = Player;
        Vector3 start = player.footPosition;
        float full = player.healthComponent.fullHealth;
        // Lava burns on staying: 5% of full health from the second frame in, then once every 0.35 s.
        Put(player, In(All<LavaZone>().First(z => z.name == "lava burn")));
        EngineLoop.Tick(); EngineLoop.Tick();
        Assert.Equal(full * 0.95f, player.healthComponent.health, 3);
        EngineLoop.Run(1f);
        Assert.Equal(full * 0.85f, player.healthComponent.health, 3);
        player.healthComponent.health = full;
        // A jump pad throws the body up with no fall damage.
        Put(player, In(All<JumpVolume>()[0]));
        EngineLoop.Tick(); EngineLoop.Tick();
        Assert.True(player.characterMotor.velocity.y > 0f && player.HasBuff(JunkContent.Buffs.IgnoreFallDamage));
        // The first meteor shower comes 15 s in, the crater flares with it, and a body at a warning ring is hit for 15% of its health.
        Put(player, start);
        Host.Until(() => Named("Meteor Warning"), 30);
        Assert.Contains(Chat.log, l => l.Contains("Meteor shower!"));
        Assert.True(Named("Crater Rock"));
        Vector3 ring = All<MeteorWarning>()[0].transform.position;
        Put(player, ring);
        EngineLoop.Run(3f);
        Assert.True(player.healthComponent.health <= full * 0.85f + 0.01f);
        Assert.True(All<Light>().Single(l => l.name == "Crater Glow").intensity > 5f);
        Assert.Contains("[DGL] метеоры: волн 22,", Host.Log.Substring(from));
        // The cone closes on itself: where its first and last columns meet, they stand at one height.
        Vector3[] cone = All<MeshCollider>().Single(c => c.name == "volcano solid").sharedMesh.vertices;
        Assert.All(cone.GroupBy(p => (Mathf.Round(p.x * 100f), Mathf.Round(p.z * 100f))), g => Assert.InRange(g.Max(p => p.y) - g.Min(p => p.y), 0f, 0.01f));
        Assert.Equal("", errors.ToString());
    }

    [Fact]
    public void DeadLandsSoulOfASlainFoeSpeedsThePlayerUp()
    {
        Play("dgl_deadlands");
        CharacterBody player = Player;
        Vector3 at = player.footPosition + new Vector3(10f, 0f, 0f);
        // An ally's death leaves no soul; a monster's does, and the player who takes it accelerates a tenth faster.
        Monster(at, TeamIndex.Player).healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
        Assert.False(Named("Soul"));
        Monster(at).healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
        Transform soul = All<Transform>().Single(t => t.name == "Soul");
        Put(player, soul.position - Vector3.up);
        EngineLoop.Tick(); EngineLoop.Tick();
        Assert.False(soul);
        Assert.Equal(player.baseAcceleration * 1.1f, player.acceleration, 3);
    }

    [Fact]
    public void NormalRunsHoldTheModsWorldsOnlyWhileTheOptionIsOn()
    {
        static SceneCollection Group(string name) => Addressables.LoadAssetAsync<SceneCollection>($"RoR2/Base/SceneGroups/{name}.asset").WaitForCompletion();
        static bool Holds(string group, string scene) => Group(group).sceneEntries.Any(e => e.sceneDef.cachedName == scene);
        Host.Title();
        Plugin.NormalRunsConfig.Value = true;
        try
        {
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
            Host.Until(() => Stage.instance && Player);
            Assert.True(Holds("sgStage1", "dgl_meadows") && Holds("loopSgStage2", "dgl_swamp") && Holds("sgStage3", "dgl_snow") && Holds("loopSgStage4", "dgl_volcano") && Holds("sgStage5", "dgl_deadlands"));
            // After a mod world the run goes on through the vanilla stages of the next tier.
            Assert.Same(SceneCatalog.FindSceneDef("golemplains").destinationsGroup, SceneCatalog.FindSceneDef("dgl_meadows").destinationsGroup);
        }
        finally { Plugin.NormalRunsConfig.Value = false; }
        Host.Title();
        RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
        Host.Until(() => Stage.instance && Player);
        Assert.False(Holds("sgStage1", "dgl_meadows"));
        Assert.Contains(SceneCatalog.FindSceneDef("dgl_meadows").destinationsGroup.sceneEntries, e => e.sceneDef.cachedName == "dgl_forest");
    }

    [Fact]
    public void OracleWorldStandsInWhenTheGeneratorThrows()
    {
        var saved = (Worlds.Generator, Worlds.Prefetch, Worlds.PrefetchReady, Worlds.Prefetched);
        string stem = System.IO.Path.Combine(Worlds.OracleDir, "0_1");
        Directory.CreateDirectory(Worlds.OracleDir);
        const int n = 281 * 281;
        float[] heights = Enumerable.Repeat(5f, n).ToArray(), colors = Enumerable.Repeat(0.5f, n * 4).ToArray();
        void F32(string ext, float[] v) { var b = new byte[v.Length * 4]; Buffer.BlockCopy(v, 0, b, 0, b.Length); File.WriteAllBytes(stem + ext, b); }
        F32(".heights.f32", heights); F32(".colors.f32", colors); F32(".deckh.f32", new float[n]);
        File.WriteAllBytes(stem + ".blocked.u8", new byte[n]); File.WriteAllBytes(stem + ".deck.u8", new byte[n]);
        File.WriteAllText(stem + ".json", "{\"title\": \"Луга\", \"run_seed\": \"1\", \"biome\": 0, \"liquid\": \"none\", \"liquid_level\": \"nan\", \"void_below\": false," +
            " \"spawn\": [100, 100], \"altar\": [400, 400], \"god\": \"hand\", \"sites\": [{\"kind\": \"тайник\", \"pos\": [300, 200], \"radius\": 8}]," +
            " \"paths\": [], \"bridges\": [], \"tunnels\": [], \"floor_spots\": [], \"cliff_chains\": [], \"giant_spots\": {}}");
        Plugin.ForcedSeed = 5;
        Worlds.Prefetch = null; Worlds.PrefetchReady = null; Worlds.Prefetched = null;
        Worlds.Generator = (location, seed) => throw new InvalidOperationException("no world");
        try
        {
            // Seed 5 falls back to oracle seed 2 at first: none written, so the stage fails as the code logs it.
            int from = Play("dgl_meadows");
            Assert.Contains("[DGL] генератор упал: System.InvalidOperationException: no world", Host.Log.Substring(from));
            Assert.Contains("[DGL] ошибка постройки этапа", Host.Log.Substring(from));
            // Seed 4 falls back to oracle seed 1, read from the files: the world stands on them.
            Plugin.ForcedSeed = 4;
            Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("dgl_meadows"));
            Host.Until(() => StageBuilder.CurrentSeed == 1 && Stage.instance && Player);
            EngineLoop.Run(0.2f);
            Assert.Equal("Луга", StageBuilder.Current.title);
            Assert.Equal(5f, StageBuilder.Current.HeightAt(300f, 300f));
            Assert.True(Named("Terrain") && TeleporterInteraction.instance);
            Assert.Contains(Chat.log, l => l.Contains("world #1"));
        }
        finally
        {
            (Worlds.Generator, Worlds.Prefetch, Worlds.PrefetchReady, Worlds.Prefetched) = saved;
            Plugin.ForcedSeed = 0;
            foreach (string f in Directory.GetFiles(Worlds.OracleDir, "0_1.*")) File.Delete(f);
        }
    }
}
