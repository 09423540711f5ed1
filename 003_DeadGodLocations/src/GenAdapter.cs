/*
 * Turns generator output into game world data, either on the calling thread or from a background
 * task started ahead of time. Init fills four delegates on Worlds. Prefetch starts a task for a
 * location and seed, and PrefetchReady reports whether it has finished. Prefetched takes the task
 * out and converts its result, while Generator does all of this synchronously. Both paths go
 * through MakeFull and Convert, and the pending dictionary is the only shared state, always
 * touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

namespace DeadGodLocations;

/// <summary>Связывает генератор миров с игрой: фоновый расчёт и перевод данных в <see cref="WorldData"/>.</summary>
public static class GenAdapter
{
    /// <summary>
    /// Holds background tasks keyed by Key(location, seed). An entry stays until Prefetched removes
    /// it, so each precomputed world is handed out at most once.
    /// </summary>
    private static readonly Dictionary<long, Task<(Gen.LocationData, object)>> pending =
        new Dictionary<long, Task<(Gen.LocationData, object)>>();

    /// <summary>
    /// Packs the location into the high 32 bits and the seed into the low 32. The uint cast stops a
    /// negative seed from sign-extending over the location bits: loc 3 with seed -1 gives
    /// 0x3FFFFFFFF, not -1.
    /// </summary>
    private static long Key(int loc, int seed) => (long)loc << 32 | (uint)seed;

    public static void Init()
    {
        Worlds.Prefetch = (loc, seed) =>
        {
            lock (pending)
            {
                // A repeated request for a key that is still pending is ignored, so the log line
                // below is written only when a new task starts.
                if (pending.ContainsKey(Key(loc, seed))) return;
                pending[Key(loc, seed)] = Task.Run(() => MakeFull(loc, seed));
            }
            Plugin.Log.LogInfo(string.Format("[DGL] заранее считаю мир {0} для локации {1}", seed, loc));
        };

        Worlds.PrefetchReady = (loc, seed) =>
        {
            lock (pending)
            {
                // Returns true when nothing was requested for this key, so a caller polling it
                // does not wait for a world that will never arrive.
                return !pending.TryGetValue(Key(loc, seed), out var task) || task.IsCompleted;
            }
        };

        Worlds.Prefetched = (loc, seed) =>
        {
            Task<(Gen.LocationData, object)> task;
            lock (pending)
            {
                // The entry is removed under the lock so two callers cannot take the same task.
                // Result is read after the lock is released, so waiting on it does not block
                // Prefetch or PrefetchReady.
                if (!pending.TryGetValue(Key(loc, seed), out task)) return null;
                pending.Remove(Key(loc, seed));
            }
            try
            {
                // Blocks if the task has not finished yet. A failure inside the task is rethrown
                // here, logged, and turned into a null return.
                var (data, built) = task.Result;
                Plugin.Log.LogInfo(string.Format("[DGL] мир {0} был посчитан заранее", seed));
                WorldData world = Convert(data, loc, seed);
                world.built = built;
                return world;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[DGL] фоновый расчёт упал: " + ex.Message);
                return null;
            }
        };

        // Performs the same steps as the prefetched path, but synchronously, and times generation
        // plus conversion in milliseconds.
        Worlds.Generator = (location, seed) =>
        {
            float started = Time.realtimeSinceStartup;
            var (data, built) = MakeFull(location, seed);
            WorldData world = Convert(data, location, seed);
            world.built = built;
            Plugin.Log.LogInfo(string.Format("[DGL] генератор: {0} мир {1} за {2:0} мс, попыток {3}, отпечаток {4:x16}",
                data.Title, seed, (Time.realtimeSinceStartup - started) * 1000f, data.Retries, data.Fingerprint()));
            return world;
        };
    }

    /// <summary>
    /// Only the structure step is caught: on failure, built stays null and the location data is
    /// still returned. An exception from Gen.Generator.Make reaches the caller, or the task when
    /// prefetched.
    /// </summary>
    private static (Gen.LocationData, object) MakeFull(int loc, int seed)
    {
        Gen.LocationData data = Gen.Generator.Make(loc, seed, true);
        object built = null;
        try
        {
            built = Structures.Structures.Build(data, loc, seed);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[DGL] постройки не посчитались: " + ex);
        }
        return (data, built);
    }

    private static Vector2 V(Gen.V2 v) => new Vector2(v.x, v.y);

    /// <summary>
    /// Alpha is always forced to 1.
    /// </summary>
    private static Color C(Gen.Col c) => new Color(c.r, c.g, c.b, 1f);

    private static Vector3 V3u(Gen.V3 v) => new Vector3(v.x, v.y, v.z);

    public static WorldData Convert(Gen.LocationData g, int location, int seed)
    {
        // Side length of the square per-cell grid, so size*size = 78961 entries. g.Colors,
        // w.colors and w.deckH must hold at least that many.
        const int size = 281;
        var w = new WorldData { location = location, seed = seed, runSeed = g.RunSeed, title = g.Title, biomeList = g.Biome };
        w.heights = g.Heights;
        for (int i = 0; i < size * size; i++)
            w.colors[i] = C(g.Colors[i]);
        w.blocked = g.Blocked;
        w.deck = g.Deck;
        // Deck heights are used only when they cover the whole grid; otherwise every cell is set
        // to NaN.
        if (g.DeckH != null && g.DeckH.Length == size * size)
            w.deckH = g.DeckH;
        else
            for (int i = 0; i < size * size; i++)
                w.deckH[i] = float.NaN;
        w.pathDist = g.PathDist;
        // Cliff cells of the wrong length become null instead of being kept partially.
        w.cliffCells = g.CliffCells != null && g.CliffCells.Length == size * size ? g.CliffCells : null;
        w.liquid = g.Liquid;
        w.liquidLevel = (float)g.LiquidLevel;
        w.liquidExtent = (float)g.LiquidExtent;
        w.voidBelow = g.VoidBelow;
        w.spawn = V(g.Spawn);
        w.altar = V(g.Altar);
        // A missing god becomes an empty string, which GodPart.Place treats as nothing to place.
        w.god = g.God ?? "";
        w.rockColor = C(g.RockColor);
        w.groundColor = C(g.GroundColor);
        w.farColor = C(g.FarColor);

        foreach (Gen.Bridge br in g.Bridges)
        {
            if (!br.Stone && !br.Sky) continue;
            // pos is the midpoint and along is the unit direction: From (0,0) and To (10,0) give
            // pos (5,0) and along (1,0).
            w.bridges.Add(new WorldData.Bridge
            {
                pos = (V(br.From) + V(br.To)) * 0.5f,
                along = (V(br.To) - V(br.From)).normalized,
                @from = V(br.From),
                to = V(br.To),
                fromH = (float)br.FromH,
                toH = (float)br.ToH,
                wooden = Structures.Structures.KeepsWoodenBridge(g, br)
            });
        }

        foreach (Gen.Site site in g.Sites)
            w.sites.Add(new WorldData.Site { kind = site.Kind, pos = V(site.Pos), radius = (float)site.Radius });

        foreach (Gen.V2[] path in g.Paths)
        {
            var points = new Vector2[path.Length];
            for (int i = 0; i < path.Length; i++)
                points[i] = V(path[i]);
            w.paths.Add(points);
        }

        foreach (var ramp in g.Ramps)
            w.ramps.Add((V(ramp.Item1), V(ramp.Item2), (float)ramp.Item3));

        foreach (Gen.Tunnel tn in g.Tunnels)
        {
            var raw = new SimpleJSON.JSONObject();
            raw["open_start"] = tn.OpenStart;
            raw["open_end"] = tn.OpenEnd;
            var room = new SimpleJSON.JSONArray();
            // When room x is infinite or NaN, both coordinates are written as the string "inf",
            // even if y is finite.
            bool inf = float.IsInfinity(tn.Room.x) || float.IsNaN(tn.Room.x);
            // Invariant culture keeps a dot as the decimal separator on any system locale, so 1.5
            // never becomes "1,5".
            room.Add(inf ? "inf" : tn.Room.x.ToString(CultureInfo.InvariantCulture));
            room.Add(inf ? "inf" : tn.Room.y.ToString(CultureInfo.InvariantCulture));
            raw["room"] = room;
            var color = new SimpleJSON.JSONArray();
            color.Add(tn.Color.r.ToString(CultureInfo.InvariantCulture));
            color.Add(tn.Color.g.ToString(CultureInfo.InvariantCulture));
            color.Add(tn.Color.b.ToString(CultureInfo.InvariantCulture));
            raw["color"] = color;
            w.tunnels.Add(new WorldData.Tunnel
            {
                line = new[] { V(tn.A), V(tn.B) },
                floor = (float)tn.Floor,
                top = (float)tn.Top,
                half = (float)tn.Half,
                raw = raw
            });
        }

        foreach (Gen.Fall gf in g.Falls)
        {
            // hasPond is false when Pond.x is infinite or NaN, but pond is copied either way.
            var fall = new Falls.Fall
            {
                top = V3u(gf.Top),
                dir = V(gf.Out),
                width = (float)gf.Width,
                drop = (float)gf.Drop,
                reach = (float)gf.Reach,
                pool = V3u(gf.Pool),
                poolR = (float)gf.PoolR,
                lava = gf.Lava,
                hasPond = !float.IsInfinity(gf.Pond.x) && !float.IsNaN(gf.Pond.x),
                pond = V3u(gf.Pond)
            };
            foreach (Gen.V3 p in gf.Upper) fall.upper.Add(V3u(p));
            foreach (Gen.V3 p in gf.Lower) fall.lower.Add(V3u(p));
            w.falls.Add(fall);
        }

        foreach (List<double[]> chain in g.CliffChains)
        {
            var converted = new List<float[]>(chain.Count);
            foreach (double[] pt in chain)
            {
                var f = new float[pt.Length];
                for (int i = 0; i < pt.Length; i++)
                    f[i] = (float)pt[i];
                converted.Add(f);
            }
            w.cliffChains.Add(converted);
        }

        return w;
    }
}
