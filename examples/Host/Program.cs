// The example host. It plays BepInEx's part (the plug-in loaded as BepInEx loads it, with its
// config in BepInEx/config under the current folder) and Valheim's part (a world with a smelter, a
// kiln and a bronze glass, run frame by frame, then glasses by a fermenter and two hives that stand
// still), and prints what a player would see and hear. When HOURGLASS_SELFTEST has started the
// self test, the host runs frames for it instead, until it quits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Hourglass;
using Hourglass.Gameplay;
using Hourglass.Visual;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Program
    {
        private const float Frame = 0.05f;

        private static void Main()
        {
            // BepInEx's part: its manager object gets the plug-in, so Awake runs.
            new GameObject("BepInEx_Manager").AddComponent<HourglassPlugin>();
            Console.WriteLine("Config: " + HourglassPlugin.Instance.Config.ConfigFilePath);

            // Valheim's part: the world starts (prefabs, Jotunn's event, Game.Start).
            Vanilla.StartWorld();
            if (HourglassPlugin.Instance.GetComponent<Hourglass.Dev.SelfTest>() != null)
            {
                // HOURGLASS_SELFTEST started the self test: it drives, as in the game, until it quits.
                Console.WriteLine("Self test: report in " + Environment.GetEnvironmentVariable("HOURGLASS_SELFTEST"));
                while (Application.RunFrame(Frame)) { }
                return;
            }
            Console.WriteLine("\nThe hammer's Crafting row:");
            foreach (var v in Variant.All)
            {
                var piece = ZNetScene.instance.GetPrefab(v.Prefab).GetComponent<Piece>();
                Console.WriteLine($"  {Localization.instance.Localize(piece.m_name),-22} " +
                    string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)) +
                    " @" + (piece.m_craftingStation != null ? piece.m_craftingStation.name : ""));
            }

            var at = new Vector3(10f, 0f, 10f);
            var smelter = Place("smelter", at).GetComponent<Smelter>();
            Place("charcoal_kiln", at + new Vector3(3.6f, 0f, 0f));
            var glass = Place("piece_hourglass_bronze", at + new Vector3(0.8f, 0f, -1.6f)).GetComponent<HourglassPiece>();
            for (int i = 0; i < 3; i++) smelter.QueueOre("CopperOre", false);
            smelter.SetFuel(10f);
            Console.WriteLine("\nA smelter with three copper ore and coal, a kiln beside it, a bronze glass in front.");

            var visual = glass.GetComponentInChildren<SandglassVisual>();
            var heard = new HashSet<AudioSource>();
            bool flipping = false;
            for (float t = 0f; t <= 100f; t += Frame)
            {
                Application.RunFrame(Frame);
                if (visual.IsFlipping && !flipping) Console.WriteLine($"[{t,5:0.0} s] the glass turns over");
                flipping = visual.IsFlipping;
                foreach (var src in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                    if (src.isPlaying && heard.Add(src)) Console.WriteLine($"[{t,5:0.0} s] sound: {src.clip.name}");
                if (t > 1f && (Math.Abs(t % 10f) < Frame / 2f || Math.Abs(t % 10f - 10f) < Frame / 2f))
                    Console.WriteLine($"[{t,5:0.0} s] {Sand(visual)} | {Plain(glass.GetHoverText())}");
            }

            Console.WriteLine("\nE on the glass:");
            glass.Interact(Player.m_localPlayer, false, false);
            Console.WriteLine("  " + Plain(Player.m_localPlayer.LastMessage));
            for (int i = 0; i < 20; i++) Application.RunFrame(Frame);
            Console.WriteLine("  " + Plain(glass.GetHoverText()));

            Console.WriteLine("\nGlasses by stations that stand still:");
            // A fermenter with a floor for a roof but no walls, started on mead a minute ago.
            var fermenter = Place("fermenter", new Vector3(40f, 0f, 10f));
            Place("wood_floor", new Vector3(40f, 2f, 10f));
            var zdo = fermenter.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_content, "MeadBaseTasty".GetStableHashCode());
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-60).Ticks);
            Watch(new Vector3(40f, 0f, 8.8f));
            // A hive with a floor built close over it, then one where the bees find the wrong land.
            Place("piece_beehive", new Vector3(70f, 0f, 10f));
            Place("wood_floor", new Vector3(70f, 1f, 10f));
            Watch(new Vector3(70f, 0f, 8.8f));
            WorldGenerator.instance.Biome = Heightmap.Biome.Mountain;
            Place("piece_beehive", new Vector3(100f, 0f, 10f));
            Watch(new Vector3(100f, 0f, 8.8f));
        }

        /// <summary>Places a wooden glass there, lets it find its station and prints its hover text.</summary>
        private static void Watch(Vector3 at)
        {
            var glass = Place("piece_hourglass_wood", at).GetComponent<HourglassPiece>();
            for (int i = 0; i < 60; i++) Application.RunFrame(Frame);
            Console.WriteLine("  " + Plain(glass.GetHoverText()));
        }

        /// <summary>How high the sand stands in each bulb, as the sand meshes have it (mm).</summary>
        private static string Sand(SandglassVisual visual)
        {
            string Height(string part)
            {
                var r = visual.GetComponentsInChildren<MeshRenderer>(true).First(m => m.name == part);
                return r.enabled ? (r.GetComponent<MeshFilter>().sharedMesh.bounds.size.y * 1000f).ToString("0") : "0";
            }
            return $"sand {Height("SandTop")} mm above, {Height("SandPile")} mm below";
        }

        private static GameObject Place(string prefab, Vector3 at)
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>The hover text as the player reads it: rich-text tags dropped, one line.</summary>
        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]+>", "").Replace("\n", " | ");
    }
}
