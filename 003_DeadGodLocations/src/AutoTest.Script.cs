/*
 * Runs a test script one line at a time as a coroutine, so waits and autopilot trips can span many
 * frames. A line starts only after the previous command's yield has finished. Go rebuilds the
 * static HoleSpots and HoleDirs lists, picks a target point, and then steers or moves the first
 * player's body each frame through the static Autopilot and WalkDir. Both the condition wait and
 * the autopilot give up after Timeout seconds of real time; the script then continues with its
 * next line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace DeadGodLocations;

public partial class AutoTest
{
    /// <summary>A wait on a condition or an autopilot trip gives up after this many seconds.</summary>
    private const float Timeout = 300f;

    /// <summary>Runs the flag file's lines in order; the command words are listed at the top of AutoTest.cs.</summary>
    private IEnumerator RunScript ()
    {
        // The whole file is read once at the start, so lines added while the script runs are not
        // seen.
        foreach (string raw in File.ReadAllLines (FlagPath))
        {
            string line = raw.Trim ();
            if (line.Length == 0 || line.StartsWith ("#"))
            {
                continue;
            }
            // Only the first space splits off the command: "camera 1 2 3 0 90 0" gives p[0]
            // "camera", arg "1 2 3 0 90 0" and six args.
            string[] p = line.Split (' ', 2);
            string arg = p.Length > 1 ? p[1].Trim () : "";
            string[] args = arg.Split (' ', StringSplitOptions.RemoveEmptyEntries);
            Log.LogInfo ("[DGL] скрипт: " + line);
            switch (p[0])
            {
                case "wait":
                    // A number is a real-time sleep. Any other argument is passed to Check, which
                    // is polled once per frame until it is true or Timeout runs out.
                    if (float.TryParse (arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    {
                        yield return new WaitForSecondsRealtime (seconds);
                        break;
                    }
                    float end = Time.realtimeSinceStartup + Timeout;
                    while (!Check (arg))
                    {
                        if (Time.realtimeSinceStartup > end)
                        {
                            Log.LogWarning ("[DGL] скрипт: не дождался " + arg);
                            // This break leaves only the while loop; the switch's own break then
                            // ends the case, and the script carries on.
                            break;
                        }
                        yield return null;
                    }
                    break;
                case "cmd":
                    RoR2.Console.instance.SubmitCmd (null, arg);
                    break;
                case "state":
                    LogState ();
                    break;
                case "kill":
                    KillMonsters ();
                    break;
                case "god":
                    godMode = true;
                    break;
                case "camera":
                    // A word that is not a number makes float.Parse throw, which stops the script
                    // coroutine. Exactly six values call SetCamera; any other count, including
                    // none, frees the camera.
                    float[] v = args.Select (a => float.Parse (a, CultureInfo.InvariantCulture)).ToArray ();
                    if (v.Length == 6)
                    {
                        SetCamera (new Vector3 (v[0], v[1], v[2]), new Vector3 (v[3], v[4], v[5]));
                    }
                    else
                    {
                        FreeCamera ();
                    }
                    break;
                case "shot":
                    // "shot title" writes title.png under ShotsDir.
                    ScreenCapture.CaptureScreenshot (System.IO.Path.Combine (ShotsDir, arg + ".png"));
                    break;
                case "walk":
                case "fly":
                    // Yielding the started coroutine holds the script until Go returns, that is,
                    // on arrival, timeout or a missing target.
                    yield return StartCoroutine (Go (arg, p[0] == "fly"));
                    break;
                case "dump":
                    // With no arguments, kind is null and the file name is just ".txt"; that kind
                    // matches no branch and falls to the error below.
                    string kind = args.FirstOrDefault (), file = System.IO.Path.Combine (ShotsDir, kind + ".txt");
                    if (kind == "scene")
                    {
                        Inspect.DumpScene (file);
                    }
                    else if (kind == "shaders")
                    {
                        Inspect.DumpShaders (file, args.Skip (1).ToArray ());
                    }
                    else if (kind == "keys")
                    {
                        Inspect.DumpKeys (args.ElementAtOrDefault (1), file);
                    }
                    else
                    {
                        // An unknown dump kind is reported the same way as an unknown command.
                        goto default;
                    }
                    break;
                default:
                    Log.LogError ("[DGL] скрипт: неизвестная команда " + line);
                    break;
            }
        }
        Log.LogInfo ("[DGL] скрипт: конец");
    }

    /// <summary>
    /// Autopilot for the first player's body toward a named object, the nearest foe ("foe") or 10 m into the nearest
    /// tunnel mouth of the shaft ("hole"): walking steers its input, flying moves it straight there at its run speed.
    /// </summary>
    private static IEnumerator Go (string target, bool fly)
    {
        // The b => b test uses Unity's object truth, which skips missing or destroyed bodies; if
        // no player has a body, the result is null.
        CharacterBody body = PlayerCharacterMasterController.instances.Select (pc => pc.master ? pc.master.GetBody () : null).FirstOrDefault (b => b);
        HoleSpots.Clear ();
        HoleDirs.Clear ();
        // Each tunnel path's first point is its mouth, and the direction is from that point toward
        // the second one. This needs every path to have at least two points.
        foreach (List<Vector3> path in Shaft.TunnelPaths)
        {
            HoleSpots.Add (path[0]);
            HoleDirs.Add ((path[1] - path[0]).normalized);
        }
        Vector3 from = body ? body.footPosition : Vector3.zero;
        // Gives the index of the mouth nearest the body's feet by squared distance, or -1 when
        // there are no tunnels.
        int i = Enumerable.Range (0, HoleSpots.Count).OrderBy (k => (HoleSpots[k] - from).sqrMagnitude).DefaultIfEmpty (-1).First ();
        // With no body there is no target. "hole" aims 10 m along the tunnel past its mouth, "foe"
        // takes the nearest foe within 1000, and any other word looks up an object by name near
        // the feet.
        Vector3? to = !body ? null
            : target == "hole" ? (i < 0 ? null : HoleSpots[i] + HoleDirs[i] * 10f)
            : target == "foe" ? NearestFoe (body, 1000f)?.footPosition
            : FindNear (target, from)?.transform.position;
        if (to == null)
        {
            Log.LogWarning ("[DGL] скрипт: не найдено " + target);
            yield break;
        }
        Autopilot = true;
        float end = Time.realtimeSinceStartup + Timeout;
        // Autopilot is static, so clearing it elsewhere also stops this loop, as does the body
        // being destroyed.
        while (Autopilot && body)
        {
            WalkDir = to.Value - body.footPosition;
            // Walking drops the height difference so the input stays horizontal; flying keeps it.
            WalkDir.y = fly ? WalkDir.y : 0f;
            // Stops within 3 m or after the timeout. At 2.9 m, Autopilot becomes false and WalkDir
            // zero, so the last frame sends a zero move or no move at all.
            Autopilot = WalkDir.magnitude > 3f && Time.realtimeSinceStartup < end;
            WalkDir = Autopilot ? WalkDir.normalized : Vector3.zero;
            if (fly)
            {
                // Moves the body moveSpeed × deltaTime toward the target each frame: at 7 m/s and
                // 1/60 s that is about 0.12 m.
                TeleportHelper.TeleportBody (body, body.footPosition + WalkDir * body.moveSpeed * Time.deltaTime);
            }
            else if (body.inputBank)
            {
                body.inputBank.moveVector = WalkDir;
            }
            yield return null;
        }
        Log.LogInfo ("[DGL] скрипт: автопилот у " + (body ? body.footPosition.ToString () : "-") + ", цель " + to.Value);
    }
}
