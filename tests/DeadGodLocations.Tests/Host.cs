using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace DeadGodLocations.Tests;

/// <summary>
/// The program's start, as the example does it, once a process: BepInEx adds the plugin, the game boots. The stand-in's
/// statics live on between tests, so every test that drives the game sits in the "host" collection and begins at Title().
/// </summary>
static class Host
{
    static readonly StringWriter log = new StringWriter();
    public static GameObject Manager;
    public static string Log => log.ToString();

    public static void Title()
    {
        if (!Manager)
        {
            Paths.BepInExRootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dgl-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            System.Console.SetOut(TextWriter.Synchronized(log));
            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            Manager.AddComponent<Plugin>();
            RoR2Application.Boot();
        }
        // Back to the menu, as quitting a run does.
        if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
        Run.nextRunSeed = 7;
        RoR2Application.OpenTitle();
        EngineLoop.Tick();
        NetworkServer.active = false;
    }

    /// <summary>Ticks until the condition holds; unscaled time is the real clock, so the limit is real seconds.</summary>
    public static void Until(Func<bool> done, double seconds = 300)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) EngineLoop.Tick();
        if (!done()) File.WriteAllText("/tmp/host-timeout.log", Log);
        Assert.True(done(), "timed out");
    }
}

[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection { }
