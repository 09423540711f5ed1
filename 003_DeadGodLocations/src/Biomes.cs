/*
 * Keeps a fixed table of seven biome records, each pairing a scene key and a Risk of Rain 2 stage
 * scene name with English and Russian titles and subtitles and with the sky, fog and sun colours,
 * fog distances and sun intensity for that biome. ByScene finds a record by its scene key.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;

namespace DeadGodLocations
{
    /// <summary>7 биомов: Луга, Грибная пещера, Каньоны, Болота,
    /// Снежные горы, Вулкан, Мёртвые земли.</summary>
    public class Biome
    {
        /// <summary>
        /// Equals the record's position in All, 0 to 6, so All[b.index] gives back the same record.
        /// </summary>
        public int index;
        public string scene;
        public string en, ru;
        public string enSub, ruSub;
        /// <summary>
        /// A base-game stage scene name such as golemplains, kept apart from the scene key.
        /// </summary>
        public string vanilla;
        public Color sky;
        public Color fog;
        public Color sun;           // направленный свет
        /// <summary>
        /// Fog distances in world units; every entry keeps fogStart below fogEnd, from 10–240 for
        /// Swamps to 50–450 for Canyons.
        /// </summary>
        public float fogStart, fogEnd, sunIntensity;
    }

    public static class Biomes
    {
        /// <summary>
        /// The array reference is readonly but its elements and their fields are not, so a change
        /// to any record is seen by every caller.
        /// </summary>
        public static readonly Biome[] All =
        {
            new Biome { index = 0, scene = "dgl_meadows",  vanilla = "golemplains", en = "Meadows",         ru = "Луга",              enSub = "Lake of the Severed Hand", ruSub = "Озеро отсечённой руки",
                sky = new Color(0.56f, 0.72f, 0.88f), fog = new Color(0.91f, 0.83f, 0.71f), sun = new Color(1.0f, 0.93f, 0.80f),
                fogStart = 40f, fogEnd = 420f, sunIntensity = 1.3f },
            new Biome { index = 1, scene = "dgl_forest",   vanilla = "rootjungle",  en = "Mushroom Hollow",   ru = "Грибная пещера",    enSub = "Grotto of the Ribs",       ruSub = "Грот рёбер",
                sky = new Color(0.55f, 0.66f, 0.62f), fog = new Color(0.72f, 0.78f, 0.74f), sun = new Color(1.0f, 0.92f, 0.78f),
                fogStart = 20f, fogEnd = 300f, sunIntensity = 1.0f },
            new Biome { index = 2, scene = "dgl_canyons",  vanilla = "goolake",     en = "Canyons",         ru = "Каньоны",          enSub = "Maze of the Leg",     ruSub = "Лабиринт ноги",
                sky = new Color(0.78f, 0.70f, 0.58f), fog = new Color(0.92f, 0.82f, 0.64f), sun = new Color(1.0f, 0.88f, 0.70f),
                fogStart = 50f, fogEnd = 450f, sunIntensity = 1.4f },
            new Biome { index = 3, scene = "dgl_swamp",    vanilla = "foggyswamp",  en = "Swamps",          ru = "Болота",           enSub = "Mire of the Arm",     ruSub = "Топь руки",
                sky = new Color(0.50f, 0.56f, 0.50f), fog = new Color(0.65f, 0.70f, 0.60f), sun = new Color(0.95f, 0.95f, 0.85f),
                fogStart = 10f, fogEnd = 240f, sunIntensity = 0.9f },
            new Biome { index = 4, scene = "dgl_snow",     vanilla = "frozenwall",  en = "Snowy Mountains",  ru = "Снежные горы",     enSub = "Peak of the Spine",   ruSub = "Пик позвоночника",
                sky = new Color(0.70f, 0.78f, 0.88f), fog = new Color(0.86f, 0.90f, 0.94f), sun = new Color(0.95f, 0.97f, 1.0f),
                fogStart = 30f, fogEnd = 380f, sunIntensity = 1.2f },
            new Biome { index = 5, scene = "dgl_volcano",  vanilla = "dampcavesimple", en = "Volcano",         ru = "Вулкан",           enSub = "Crater of the Jaw",   ruSub = "Кратер челюсти",
                sky = new Color(0.35f, 0.22f, 0.20f), fog = new Color(0.55f, 0.36f, 0.30f), sun = new Color(1.0f, 0.60f, 0.40f),
                fogStart = 20f, fogEnd = 320f, sunIntensity = 1.0f },
            new Biome { index = 6, scene = "dgl_deadlands", vanilla = "skymeadow",   en = "Dead Lands",      ru = "Мёртвые земли",    enSub = "Isles of the Skull",  ruSub = "Острова черепа",
                sky = new Color(0.62f, 0.58f, 0.70f), fog = new Color(0.74f, 0.70f, 0.77f), sun = new Color(1.0f, 0.90f, 0.85f),
                fogStart = 40f, fogEnd = 420f, sunIntensity = 1.1f },
        };

        /// <summary>
        /// Linear scan with ordinal, case-sensitive string equality; the scene keys are all
        /// distinct, so at most one record matches. An unknown key or null finds nothing and
        /// returns null, so callers must check the result.
        /// </summary>
        public static Biome ByScene(string scene)
        {
            foreach (var b in All) if (b.scene == scene) return b;
            return null;
        }
    }
}
