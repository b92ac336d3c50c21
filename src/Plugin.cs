/*
 * Starts the mod: Awake binds config, registers the hunting skill and debug commands, applies
 * Harmony patches and waits for vanilla prefabs, which the visuals, clue, trail and trap prefabs
 * are then built from, while Update polls tree-mark input and ticks raven tips each frame.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimPathfinder.Core;
using ValheimPathfinder.Hunting;
using ValheimPathfinder.Trails;
using ValheimPathfinder.Traps;

namespace ValheimPathfinder
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.brinotor.valheimpathfinder";
        public const string PluginName = "Valheim Pathfinder";
        public const string PluginVersion = "0.3.1";

        /// <summary>
        /// Keyed by the plugin GUID, so UnpatchSelf in OnDestroy removes only this mod's patches.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            PfConfig.Bind(Config);
            HuntingSkill.Register();
            DebugCommands.Register();

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            harmony.PatchAll();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribing first means the prefabs are created once even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Visuals.Init runs before the registries create their prefabs.
            Visuals.Init(PrefabManager.Instance.GetPrefab("piece_sharpstakes"));
            ClueRegistry.CreatePrefabs();
            TrailPainter.CreatePrefab();
            TrapRegistry.CreatePieces();
        }

        private void Update()
        {
            TreeMarks.UpdateInput();
            RavenTips.Tick();
        }

        private void OnDestroy()
        {
            harmony.UnpatchSelf();
        }
    }
}
