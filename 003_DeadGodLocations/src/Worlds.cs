/*
 * Gives each biome and stage a seed derived from the run seed, then produces that world's data. A
 * prefetched result is tried first, then the Generator delegate. If both give nothing, the world
 * is loaded from the oracle folder using one of three fixed seeds.
 */
using System;
using System.IO;
using RoR2;

namespace DeadGodLocations
{
    public static class Worlds
    {
        public static Func<int, int, WorldData> Generator;  // симуляция (DeadGodLocations.Gen)
        public static Func<int, int, WorldData> Prefetched; // готовая заявка из фонового потока
        public static Action<int, int> Prefetch;
        public static Func<int, int, bool> PrefetchReady;

        /// <summary>
        /// The "oracle" folder beside the plugin's DLL.
        /// </summary>
        public static string OracleDir => System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "oracle");

        public static int SeedFor(Biome biome, int stage)
        {
            // With no run, the clock is used, so the seed differs on every call.
            ulong runSeed = Run.instance ? (ulong)Run.instance.seed : (ulong)DateTime.Now.Ticks;
            ulong h = runSeed ^ (ulong)(biome.index * 7919 + stage * 104729);
            var rng = new Xoroshiro128Plus(h);
            // Always in 1–999999 unless ForcedSeed replaces it.
            int seed = 1 + (int)(rng.nextUint % 999999u);
            if (Plugin.ForcedSeed > 0) seed = Plugin.ForcedSeed;   // отладка: одно зерно на все миры
            return seed;
        }

        // симуляция — основной путь; эталоны из папки oracle рядом с модом — страховка
        public static WorldData Make(Biome biome, out int seed)
        {
            int stage = Run.instance ? Run.instance.stageClearCount : 0;
            seed = SeedFor(biome, stage);
            var d = Generate(biome.index, seed);
            if (d != null) return d;
            int[] fallback = { 1, 2, 3 };     // заведомо работающие зёрна
            // (seed − 1) % 3 picks the fallback; seed 5 maps to index 1 and seed 2. Seeds are ≥ 1,
            // so the index is never negative.
            int safe = fallback[(seed - 1) % fallback.Length];
            seed = safe;
            return WorldData.LoadOracle(OracleDir, biome.index, safe);
        }

        static WorldData Generate(int location, int seed)
        {
            // When Generator is null, prefetched data is not used either, and Make goes straight
            // to the oracle.
            if (Generator == null) return null;
            try
            {
                // An exception from either delegate is logged and yields null, which sends Make to
                // the oracle fallback.
                var pre = Prefetched?.Invoke(location, seed);
                if (pre != null) return pre;
                return Generator(location, seed);
            }
            catch (Exception e) { Plugin.Log.LogError("[DGL] генератор упал: " + e); return null; }
        }
    }
}
