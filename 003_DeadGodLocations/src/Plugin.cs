using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;

namespace DeadGodLocations
{
    // плагин BepInEx: настройки и подключение всех частей мода
    [BepInPlugin("com.galveno.deadgodlocations", "DeadGodLocations", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ManualLogSource Log;
        public static ConfigEntry<GameMode.LocationOrder> OrderConfig;
        public static ConfigEntry<float> GrassConfig;
        public static ConfigEntry<bool> NormalRunsConfig;
        /// <summary>Debug: one seed for all worlds; 0 = off.</summary>
        public static int ForcedSeed;

        void Awake()
        {
            Log = Logger;
            OrderConfig = Config.Bind("General", "LocationOrder", GameMode.LocationOrder.Fixed, "Order of the worlds in a Dead God Lands run: Fixed or Shuffled.");
            GrassConfig = Config.Bind("General", "Grass", 0.35f, "Grass density: 1 = design plan, 0 = none.");
            NormalRunsConfig = Config.Bind("General", "NormalRuns", false, "Add the mod's worlds to the stages of normal runs.");
            // The executor is replaced before the game's startup phases run, and the content
            // provider is added before content loads.
            StartupFix.Init();
            Content.Init();
            GenAdapter.Init();
            GeneratedScene.Init();
            GameMode.HookChain();
            VanillaRuns.Init();
            MenuButton.Init();
            SeedHud.Init();
            Secrets.Init();
            WorldTraits.Init();
            // The game-mode prefab exists once content has loaded, before the catalogs are ready.
            SceneCatalog.availability.CallWhenAvailable(GameMode.RegisterNetwork);
            AutoTest.TryStart(gameObject, Logger);
        }
    }
}
