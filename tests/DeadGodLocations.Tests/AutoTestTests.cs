/*
 * Runs whole scripts through the script runner and checks only the host log. Each test writes a
 * script to the flag file and starts the runner from the title screen. It then reads back the log
 * written since the start, matching the runner's own markers for a finished script, a skipped
 * command or condition, and a wait that gave up.
 */
using System.IO;
using Xunit;

namespace DeadGodLocations.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so these never overlap with the other host
/// tests.
/// </summary>
[Collection("host")]
public class AutoTestTests
{
    /// <summary>Starts AutoTest at the menu with the script in its flag file, as Plugin.Awake does, and ticks until the script ends; returns its log.</summary>
    static string Run(string script)
    {
        Host.Title();
        // Only log text after this offset is searched, so lines left by earlier tests in the
        // shared host cannot satisfy the asserts.
        int from = Host.Log.Length;
        File.WriteAllText(AutoTest.FlagPath, script);
        AutoTest.TryStart(Host.Manager, Plugin.Log);
        Host.Until(() => Host.Log.IndexOf("[DGL] скрипт: конец", from) >= 0, 300);
        // The flag file is removed after the run so a later TryStart does not find this script
        // again.
        File.Delete(AutoTest.FlagPath);
        return Host.Log.Substring(from);
    }

    [Fact]
    public void ScriptStartsTheRunAndLogsTheStage()
    {
        // The script also holds a comment line and a blank line. The asserts want the state line
        // printed once the stage loaded, a logged kill, and no wait that gave up.
        string log = Run("# the mod's run from the menu\nwait menu\ncmd transition_command \"gamemode DeadGodRun; host 0;\"\n\nwait stage dgl_meadows\nstate\nkill\n");
        Assert.Contains("[DGL] state: scene=dgl_meadows run=True stage=True pcmc=1", log);
        Assert.Contains("[DGL] скрипт: kill", log);
        Assert.DoesNotContain("не дождался", log);
    }

    [Fact]
    public void UnknownCommandIsSkippedAndUnknownConditionPasses()
    {
        // Neither the command nor the condition exists. The runner logs each one and carries on,
        // and the unknown wait counts as met rather than timing out.
        string log = Run("frobnicate now\nwait nowhere\n");
        Assert.Contains("[DGL] скрипт: неизвестная команда frobnicate now", log);
        Assert.Contains("[DGL] неизвестное условие nowhere", log);
        Assert.DoesNotContain("не дождался", log);
    }
}
