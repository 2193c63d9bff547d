/*
 * Defines the fixed set of hourglass build pieces, each keyed by its prefab name with a frame
 * material, a wall flag and a default recipe string. Get finds a variant by prefab, Token derives
 * a second name from the prefab, and Station and Readout pick the config for the variant's frame.
 */
using BepInEx.Configuration;
using Hourglass.Core;
using UnityEngine;

namespace Hourglass.Gameplay
{
    // Pure data. The prefab name *is* the variant identity, and a rename is an
    // orphan on every world that built one, so the names stay.
    public sealed class Variant
    {
        public readonly string Prefab;
        public readonly Frame Frame;
        public readonly bool Wall;
        public readonly string DefaultRecipe;
        /// <summary>
        /// The constructor does not set this field, so it stays null until assigned.
        /// </summary>
        public ConfigEntry<string> Recipe;

        private Variant(string prefab, Frame frame, bool wall, string recipe)
        {
            Prefab = prefab; Frame = frame; Wall = wall; DefaultRecipe = recipe;
        }

        /// <summary>
        /// Replaces each "piece_" in the prefab name, so "piece_hourglass_wood" becomes
        /// "hg_piece_hourglass_wood".
        /// </summary>
        public string Token { get { return Prefab.Replace("piece_", "hg_piece_"); } }

        /// <summary>
        /// Recipes are comma-separated Item:count pairs; each wall variant costs one more frame
        /// material than the free-standing one.
        /// </summary>
        public static readonly Variant[] All = new Variant[]
        {
            new Variant("piece_hourglass_wood",       Frame.Wood,   false, "Wood:2,Resin:4,Stone:1"),
            new Variant("piece_hourglass_wood_wall",  Frame.Wood,   true,  "Wood:3,Resin:4,Stone:1"),
            new Variant("piece_hourglass_bronze",     Frame.Bronze, false, "Bronze:2,Resin:4,Stone:1"),
            new Variant("piece_hourglass_bronze_wall",Frame.Bronze, true,  "Bronze:3,Resin:4,Stone:1")
        };

        /// <summary>
        /// Linear scan over All that returns null for an unknown prefab.
        /// </summary>
        public static Variant Get(string prefab)
        {
            foreach (Variant v in All) if (v.Prefab == prefab) return v;
            return null;
        }

        public ConfigEntry<string> Station { get { return Frame == Frame.Wood ? Cfg.StationWood : Cfg.StationBronze; } }
        /// <summary>
        /// Reads the config value on each access, so changes to the setting show up at once.
        /// </summary>
        public Readout Readout { get { return (Frame == Frame.Wood ? Cfg.ReadoutWood : Cfg.ReadoutBronze).Value; } }
    }
}
