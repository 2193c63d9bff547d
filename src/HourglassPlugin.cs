/*
 * Plugin entry point: on load it records its instance, logger and install folder, binds the
 * config, registers the texts and pieces, applies every Harmony patch in the assembly and starts
 * the self test. Unloading removes the patches again.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Hourglass.Dev;
using Jotunn.Utils;

namespace Hourglass
{
    [BepInPlugin("zap.hourglass", "Hourglass", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class HourglassPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.hourglass";
        public const string PluginName = "Hourglass";
        public const string PluginVersion = "1.0.0";

        public static HourglassPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        /// <summary>Path of a file in the "Assets" folder next to the DLL.</summary>
        public static string AssetPath(string fileName)
        {
            // A null PluginDir becomes an empty string, so the result is then the relative path
            // Assets/fileName.
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Must come before Pieces.Init, which subscribes to SettingChanged of the entries
            // bound here and would find them null otherwise.
            Cfg.Bind(Config);
            Lang.Register();
            Pieces.Init();

            _harmony = new Harmony(PluginGuid);
            // This also picks up the nested patch classes, such as the one in Pieces that
            // reapplies the config when a world starts.
            _harmony.PatchAll(typeof(HourglassPlugin).Assembly);

            SelfTest.TryStart(gameObject);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
