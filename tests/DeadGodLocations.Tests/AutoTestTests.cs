using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Xunit;

namespace DeadGodLocations.Tests;

// The host stand-in's statics live on between tests, so every case that drives it sits in this one collection.
[Collection("host")]
public class AutoTestTests
{
    /// <summary>Writes the flag file under a fresh BepInEx folder, starts as given and ticks until the script ends; returns the log.</summary>
    static string Run(string script, Action start)
    {
        Paths.BepInExRootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dgl-autotest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(AutoTest.FlagPath, script);
        var log = new StringWriter();
        TextWriter stdout = System.Console.Out;
        System.Console.SetOut(TextWriter.Synchronized(log));
        try
        {
            start();
            // Unscaled time is the real clock, so the wait is bounded in real seconds.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 600 && !log.ToString().Contains("[DGL] скрипт: конец")) EngineLoop.Tick();
        }
        finally { System.Console.SetOut(stdout); }
        return log.ToString();
    }

    [Fact]
    public void ScriptStartsTheRunAndLogsTheStage()
    {
        string log = Run("# the mod's run from the menu\nwait menu\ncmd transition_command \"gamemode DeadGodRun; host 0;\"\n\nwait stage dgl_meadows\nstate\nkill\n", () =>
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            RoR2Application.Boot();
            RoR2Application.OpenTitle();
        });
        Assert.Contains("[DGL] state: scene=dgl_meadows run=True stage=True pcmc=1", log);
        Assert.Contains("[DGL] скрипт: kill", log);
        Assert.Contains("[DGL] скрипт: конец", log);
        Assert.DoesNotContain("не дождался", log);
    }

    [Fact]
    public void UnknownCommandIsSkippedAndUnknownConditionPasses()
    {
        string log = Run("frobnicate now\nwait nowhere\n", () => AutoTest.TryStart(new GameObject("host"), new ManualLogSource("test")));
        Assert.Contains("[DGL] скрипт: неизвестная команда frobnicate now", log);
        Assert.Contains("[DGL] неизвестное условие nowhere", log);
        Assert.Contains("[DGL] скрипт: конец", log);
        Assert.DoesNotContain("не дождался", log);
    }
}
