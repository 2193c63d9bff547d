/*
 * Binds every player-facing setting of the plugin to the BepInEx config file and keeps the entries
 * in static fields that the rest of the code reads. Bind has to run once before anything touches
 * these fields, because they stay null until then. The build-cost entries are not kept here; each
 * one is stored on its own Variant in Variant.All. Building and reading settings carry an
 * admin-only attribute. The three client settings are bound without it, so each player sets the
 * sounds for themselves.
 */
using BepInEx.Configuration;
using Hourglass.Core;
using Hourglass.Gameplay;

namespace Hourglass
{
    /// <summary>
    /// The player-facing config entries, bound by GUID:
    /// BepInEx/config/zap.hourglass.cfg.
    /// </summary>
    public static class Cfg
    {
        public static ConfigEntry<string> StationWood;
        public static ConfigEntry<string> StationBronze;
        public static ConfigEntry<Readout> ReadoutWood;
        public static ConfigEntry<Readout> ReadoutBronze;
        public static ConfigEntry<float> Reach;
        public static ConfigEntry<bool> Chime;
        public static ConfigEntry<bool> TurnSound;
        public static ConfigEntry<float> Volume;

        public static void Bind(ConfigFile c)
        {
            // One attribute object is shared by every admin-only entry. Jotunn synchronises
            // entries marked this way from the server, and Pieces reapplies recipes and stations
            // when that sync arrives.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // The value is a prefab name that Pieces.ApplyConfig looks up. An empty or whitespace
            // value is not looked up; it removes the station requirement instead.
            StationWood = c.Bind("1 - Building", "StationWood", "piece_workbench",
                new ConfigDescription("Crafting station that has to be near to build the wooden glasses " +
                                      "(prefab name, empty for none).",
                    null, admin));
            StationBronze = c.Bind("1 - Building", "StationBronze", "forge",
                new ConfigDescription("Crafting station that has to be near to build the bronze glasses " +
                                      "(prefab name, empty for none).",
                    null, admin));

            // One build cost per variant, "Item:amount,Item:amount".
            var tokens = new[] { "RecipeWood", "RecipeWoodWall", "RecipeBronze", "RecipeBronzeWall" };
            var names = new[] { "the wooden hourglass", "the wooden wall hourglass",
                                "the bronze hourglass", "the bronze wall hourglass" };
            // tokens and names are matched to Variant.All by position, so index i in both arrays
            // must describe the same variant as Variant.All[i].
            for (int i = 0; i < Variant.All.Length; i++)
            {
                // Pieces subscribes to SettingChanged of each of these entries, so editing a cost
                // reapplies it to the piece without a restart.
                Variant.All[i].Recipe = c.Bind("1 - Building", tokens[i], Variant.All[i].DefaultRecipe,
                    new ConfigDescription("Build cost of " + names[i] + ", \"Item:amount,Item:amount\".",
                        null, admin));
            }

            ReadoutWood = c.Bind("2 - Reading", "ReadoutWood", Readout.Glance,
                new ConfigDescription("What the hover text of a wooden glass says. Glance: no times, you " +
                                      "judge the sand by eye. Rough: rounded times (\"about a minute\"). " +
                                      "Exact: minutes and seconds.",
                    null, admin));
            ReadoutBronze = c.Bind("2 - Reading", "ReadoutBronze", Readout.Exact,
                new ConfigDescription("What the hover text of a bronze glass says (Glance, Rough or " +
                                      "Exact, see ReadoutWood).",
                    null, admin));

            // BepInEx keeps the value inside the range, so Reach stays between 1 and 12 metres
            // whatever is written in the file.
            Reach = c.Bind("2 - Reading", "Reach", 4f,
                new ConfigDescription("A glass watches a station whose nearest side is at most this far " +
                                      "away (m).",
                    new AcceptableValueRange<float>(1f, 12f), admin));

            TurnSound = c.Bind("3 - Client", "TurnSound", true,
                "Play a soft wooden clack when a glass turns over.");
            Chime = c.Bind("3 - Client", "Chime", true,
                "Ring a small bell when a station has finished the last piece of its load.");
            // Like the two entries above, this one has no admin attribute, so it stays per player
            // and is not taken from the server.
            Volume = c.Bind("3 - Client", "Volume", 0.8f,
                new ConfigDescription("Volume of the glass sounds (on top of the game's effect volume).",
                    new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}
