/*
 * Turns a location index and a seed into a finished LocationData. The index wraps onto a fixed
 * table of seven biomes, each title picks a bundle of tier options, and Tiers.Build builds the
 * location. Make reruns the build with shifted seeds until Tools.Check passes, and keeps the least
 * bad attempt if none does. It then prepares cliffs on the chosen result. Each attempt's seed
 * comes only from the caller's seed and the attempt number.
 */
using System;
using System.Collections.Generic;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    public static class Generator
    {
        /// <summary>
        /// Sets the display order of locations. The first number is the biome id passed to
        /// Tiers.Build, and it does not follow the index (index 2 is biome 4). Every title here has
        /// a matching case in OptionsFor.
        /// </summary>
        public static readonly Entry[] ORDER = new Entry[]
        {
            new Entry(0, "Луга"), new Entry(1, "Лес"), new Entry(4, "Каньоны"),
            new Entry(5, "Болота"), new Entry(2, "Снежные горы"), new Entry(3, "Вулкан"),
            new Entry(6, "Мёртвые земли"),
        };
        public struct Entry
        {
            public int Biome;
            public string Title;
            public Entry(int biome, string title) { Biome = biome; Title = title; }
        }

        public static int Count => ORDER.Length;

        /// <summary>
        /// Wraps any index with floored modulo, so −1 gives the last entry and 7 gives the first.
        /// </summary>
        public static string TitleOf(int index)
        {
            return ORDER[(int)posmod(index, ORDER.Length)].Title;
        }

        /// <summary>
        /// Tries up to six seeds in turn (seed, seed + 100003, seed + 200006 and so on), snapping
        /// and checking each one. The first that passes is returned, with Retries holding its
        /// attempt number. Otherwise each failure is scored by its reasons and the lowest score
        /// wins. Ties go to the earlier attempt because the comparison is strict.
        /// </summary>
        public static LocationData Make(int locationIndex, int seed, bool prepareCliffs = true)
        {
            LocationData data = null;
            LocationData best = null;
            int bestScore = int.MaxValue;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                data = MakeOnce(locationIndex, seed + attempt * 100003);
                // These Prof marks bracket the snap and the check, so the time for both builds up
                // under "check". Mark(null) closes that section.
                Prof.Mark("check");
                // Snapping runs on each attempt before the check, so the data returned is already
                // snapped whether it passed or not.
                Tools.SnapSites(data, 30.0);
                var check = Tools.Check(data, 196.0);
                Prof.Mark(null);
                if (check.Ok) { data.Retries = attempt; best = data; break; }

                int score = 0;
                foreach (var r in check.Reasons)
                    score += r.StartsWith("до алтаря") ? 1000 : r.StartsWith("алтарь слишком") ? 100 : 1;
                // Retries is written on a candidate when it becomes best, so a fallback result
                // still reports its attempt. The first failing attempt always gets in, because
                // bestScore starts at int.MaxValue.
                if (score < bestScore) { bestScore = score; best = data; best.Retries = attempt; }
            }
            data = best;
            Prof.Mark("cliffs.prepare");
            // Passing false skips Cliffs.Prepare on the chosen data.
            if (prepareCliffs) Cliffs.Prepare(data);
            Prof.Mark(null);
            return data;
        }

        /// <summary>
        /// Builds one candidate with no snapping, checking or cliff preparation. The OptionsFor
        /// lookup cannot miss here, because the title comes from ORDER.
        /// </summary>
        public static LocationData MakeOnce(int index, int seed)
        {
            var e = ORDER[(int)posmod(index, ORDER.Length)];
            return Tiers.Build(seed, e.Biome, e.Title, OptionsFor(e.Title));
        }

        /// <summary>
        /// Reads the arguments as alternating key and value, key first. An odd count reads past the
        /// end of the array, and a key that is not a string fails the cast. Values are stored boxed
        /// exactly as written, so 17 stays an int while 58.0 is a double.
        /// </summary>
        static TierOptions O(params object[] kv)
        {
            TierOptions o = new TierOptions();
            for (int i = 0; i < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            return o;
        }
        /// <summary>
        /// Shorthand for Col.Html, so a malformed string gives opaque black rather than an error.
        /// </summary>
        static Col C(string hex) { return Col.Html(hex); }

        /// <summary>
        /// Maps a title to its option set. A key that one biome lists and another omits is simply
        /// never set for the biome that omits it. An unknown title throws KeyNotFoundException.
        /// </summary>
        public static TierOptions OptionsFor(string title)
        {
            switch (title)
            {
                // The heights arrays differ in length between biomes, from three values to seven.
                // Each array is in ascending order, and Болота's starts below zero.
                case "Луга": return O(
                    "home", "поселение", "god", "hand", "hills", 3.2, "roll", 1.4,
                    "layout", "bowl", "pit", 22.0, "heights", new double[]{ 3, 11, 19, 28, 38 },
                    "cells", 17, "spacing", 58.0, "jitter", 1.0, "sunk", 1, "sunk_m", -1.6,
                    "tunnels", 1, "caves", 1, "stairs", 2, "falls", 4);
                case "Лес": return O(
                    "home", "лагерь охотников", "god", "ribs", "density", 1.2, "hills", 1.6,
                    "layout", "axis", "jitter", 0.8, "heights", new double[]{ 0, 14, 28, 43, 58, 74, 90 },
                    "cells", 26, "spacing", 44.0, "liquid", "clouds", "liquid_level", -70.0,
                    "void", true, "isles", true, "gap", 13.0, "sunk", 6, "sunk_m", -160.0, "edge_m", -160.0,
                    "edge_soft", 3.0, "bridge", "rope", "rope", true, "link_max", 95.0,
                    "tunnels", 1, "caves", 2, "stairs", 4, "spans", 1, "falls", 3,
                    "ground", C("3d6670"), "tint", C(""), "rock", C("5a5480"), "dry", 0.0, "far_color", C(""));
                case "Каньоны": return O(
                    "home", "руины храма", "god", "leg", "liquid", "none", "density", 0.6,
                    "heights", new double[]{ 0, 24, 47 }, "layout", "canyon",
                    "start_tier", 1, "altar_tier", 1, "steep_top", true,
                    "cells", 40, "spacing", 32.0, "jitter", 0.0, "spans", 5, "rope_mix", true,
                    "tunnels", 4, "caves", 3, "stairs", 2,
                    "rock", C("a8744e"), "dry", 0.4, "tint", C("d9a86a"), "far_color", C("c39a64"));
                case "Болота": return O(
                    "home", "посёлок на сваях", "god", "arm",
                    "heights", new double[]{ -0.4, 4, 9, 15 }, "roll", 0.3, "isles", true, "gap", 11.0,
                    "sunk", 4, "sunk_m", -3.0, "bridge", "rope", "caves", 1, "stairs", 1,
                    "cells", 22, "spacing", 50.0, "density", 1.4,
                    "rock", C(""), "tint", C(""), "far_color", C(""));
                case "Снежные горы": return O(
                    "home", "стоянка", "god", "spine", "radial", true, "jitter", 0.8, "peak_power", 1.3,
                    "horns", 6, "heights", new double[]{ 0, 12, 24, 37, 50, 64 }, "density", 0.6,
                    "rock", C(""),
                    "liquid", "clouds", "liquid_level", -70.0, "void", true,
                    "isles", true, "gap", 12.0, "sunk", 3, "sunk_m", -160.0, "edge_m", -160.0,
                    "edge_soft", 3.0, "bridge", "stone", "link_max", 95.0,
                    "cells", 20, "spacing", 50.0, "tunnels", 1, "caves", 2, "stairs", 4,
                    "snow_line", 6.0, "dry", 0.0, "tint", C("e8eef2"), "far_color", C(""));
                case "Вулкан": return O(
                    "home", "кузня", "god", "jaw", "liquid", "lava", "layout", "crater", "pit", 34.0,
                    "stream", true, "jitter", 0.7, "sunk", 4, "sunk_m", -3.0,
                    "heights", new double[]{ 4, 16, 29, 43 }, "cells", 26, "spacing", 44.0, "density", 0.7,
                    "tunnels", 1, "caves", 1, "stairs", 2, "falls", 6,
                    "rock", C(""), "dry", 0.1,
                    "ground", C("332f35"), "tint", C("5c5559"), "far_color", C("2a2426"), "spans", 2);
                case "Мёртвые земли": return O(
                    "home", "руины", "god", "skull", "liquid", "clouds", "liquid_level", -42.0,
                    "void", true, "heights", new double[]{ 0, 12, 25, 39 },
                    "cells", 24, "spacing", 46.0, "isles", true, "gap", 10.0, "sunk", 6, "sunk_m", -120.0,
                    "edge_m", -120.0, "edge_soft", 3.0, "bridge", "rope", "rope", true, "spans", 0,
                    "stairs", 2, "density", 0.6,
                    "rock", C("4c4858"), "dry", 0.1, "ground", C("a39c90"), "tint", C(""));
            }
            throw new KeyNotFoundException(title);
        }
    }
}
