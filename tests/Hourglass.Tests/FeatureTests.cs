// One test per feature of the plug-in, through the plug-in as the host loads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hourglass.Core;
using Hourglass.Dev;
using Hourglass.Gameplay;
using Hourglass.Visual;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hourglass.Tests
{
    /// <summary>
    /// The tests share plug-in state loaded through World.Load, including Cfg values and the
    /// Localization language, so a test that changes either one sets it back in a finally block.
    /// That keeps a failed assert from leaving German text or a changed recipe behind for later
    /// tests that expect the defaults.
    /// </summary>
    public class FeatureTests
    {
        [Fact]
        public void Start_BindsTheConfig_RegistersTheTexts_AndPatchesGameStart()
        {
            // The manager returned here must carry no SelfTest component after an ordinary load.
            var manager = World.Load();

            // Reading the file on disk, not just the bound entries, checks that binding wrote the
            // defaults out. The four Contains lines cover one key of each kind: a number, a
            // station name, a recipe string and a readout choice.
            var file = File.ReadAllText(HourglassPlugin.Instance.Config.ConfigFilePath);
            Assert.Equal(0.5f, Cfg.Volume.Value);
            Assert.Contains("Volume = 0.5", file);
            Assert.Contains("StationBronze = forge", file);
            Assert.Contains("RecipeWoodWall = Wood:3,Resin:4,Stone:1", file);
            Assert.Contains("ReadoutBronze = Exact", file);
            Assert.Null(manager.GetComponent<SelfTest>());

            // Each plug-in token must resolve in English and in German. The language goes back to
            // English in finally because the expected texts in the other tests are English.
            var loc = Localization.instance;
            Assert.Equal("Bronze wall hourglass", loc.Localize("$hg_piece_hourglass_bronze_wall"));
            loc.SetLanguage("German");
            try { Assert.Equal("Bronzene Wandsanduhr", loc.Localize("$hg_piece_hourglass_bronze_wall")); }
            finally { loc.SetLanguage("English"); }

            // A world starting again (Game.Start) writes the config onto the pieces.
            var piece = World.PieceOf("piece_hourglass_wood");
            // Emptying the cost and the station first means the asserts below can only pass if
            // starting the game writes them back from the config.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            // Adding a Game component and running one frame lets its Start run. The object is
            // destroyed straight after so that a second Game does not stay in the scene.
            var game = new GameObject("_Game2").AddComponent<Game>();
            Application.RunFrame(World.Frame);
            Object.DestroyImmediate(game.gameObject);
            // The wood glass costs Wood:2 while the file above holds Wood:3 for the wood wall
            // glass, because each variant has its own recipe key.
            Assert.Equal("Wood:2,Resin:4,Stone:1", World.Cost(piece));
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);
        }

        [Fact]
        public void Pieces_AreRegistered_WithTheirModelColliderIconCostAndStation()
        {
            World.Load();
            // Every variant must appear in the hammer's build table, since that is the list the
            // hammer offers for building.
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (var v in Variant.All)
            {
                var prefab = ZNetScene.instance.GetPrefab(v.Prefab);
                var piece = prefab.GetComponent<Piece>();
                Assert.Contains(prefab, hammer.m_pieces);
                Assert.Equal(Piece.PieceCategory.Crafting, piece.m_category);
                Assert.Equal("$" + v.Token, piece.m_name);
                // World.Cost renders requirements as "Name:amount" joined by commas, so it
                // compares directly with the recipe strings.
                Assert.Equal(v.DefaultRecipe, World.Cost(piece));
                // Wood-framed variants are built at the workbench, and every other frame is built
                // at the forge.
                Assert.Equal(v.Frame == Frame.Wood ? "piece_workbench" : "forge", piece.m_craftingStation.name);
                Assert.NotNull(piece.m_icon);
                // Assert.Same requires the very sprite cached in Pieces.Icons for this prefab, not
                // just an equal one.
                Assert.Same(Pieces.Icons[v.Prefab], piece.m_icon);

                // wood_beam's look and collider are gone; the glass brings its own.
                var children = prefab.transform.Cast<Transform>().Select(t => t.name).ToArray();
                // Exactly one child may remain under the prefab, and it must be named after the
                // variant.
                Assert.Equal(new[] { "Hourglass_" + v.Prefab }, children);
                Assert.NotNull(prefab.GetComponentInChildren<SandglassVisual>(true));
                Assert.Equal(v.Prefab, prefab.GetComponent<HourglassPiece>().VariantPrefab);
                // Colliders are matched by position in the list. The i-th collider on the root
                // must be a BoxCollider with the same center and size as the i-th bounds from
                // HourglassModel.Colliders.
                var boxes = prefab.GetComponents<Collider>();
                var bounds = HourglassModel.Colliders(v);
                Assert.Equal(bounds.Count, boxes.Length);
                for (int i = 0; i < boxes.Length; i++)
                {
                    var box = Assert.IsType<BoxCollider>(boxes[i]);
                    // Passing v.Prefab as the message names the variant that failed.
                    Assert.True(box.center == bounds[i].center && box.size == bounds[i].size, v.Prefab);
                }
            }
        }

        [Fact]
        public void Config_ReachesThePieces_OnAChange_AndOnAServerSync()
        {
            World.Load();
            var wood = World.PieceOf("piece_hourglass_wood");
            var bronze = World.PieceOf("piece_hourglass_bronze_wall");
            try
            {
                // The space after the comma does not survive into the cost, so the recipe entries
                // are trimmed when parsed. An empty station name leaves the piece with no crafting
                // station.
                Variant.All[0].Recipe.Value = "Stone:7, Resin:1";
                Cfg.StationWood.Value = "";
                Assert.Equal("Stone:7,Resin:1", World.Cost(wood));
                Assert.Null(wood.m_craftingStation);

                // Clearing the bronze wall's cost and then applying a sync that carries no values
                // checks that a sync alone writes the config back onto the pieces.
                bronze.m_resources = new Piece.Requirement[0];
                SynchronizationManager.Instance.ApplyServerValues(HourglassPlugin.Instance.Config, new Dictionary<string, string>());
                Assert.Equal("Bronze:3,Resin:4,Stone:1", World.Cost(bronze));
            }
            finally
            {
                // The values are restored in finally, and the asserts after it check that
                // restoring them also reaches the pieces.
                Variant.All[0].Recipe.Value = Variant.All[0].DefaultRecipe;
                Cfg.StationWood.Value = "piece_workbench";
            }
            Assert.Equal("Wood:2,Resin:4,Stone:1", World.Cost(wood));
            Assert.Equal("piece_workbench", wood.m_craftingStation.name);
        }

        [Fact]
        public void Glass_WatchesTheNearestStation_PinsIt_AndInteractCyclesThroughThoseInReach()
        {
            using var s = new Scene(1);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            var kiln = s.Place<Smelter>("charcoal_kiln", new Vector3(4f, 0f, 0f));
            // With the glass at x 1.5, the smelter is 1.5 away and the kiln 2.5 away. The smelter
            // is therefore nearest, and both count as in reach.
            var glass = s.Glass("piece_hourglass_wood", new Vector3(1.5f, 0f, 0f));
            var zdo = glass.GetComponent<ZNetView>().GetZDO();

            Assert.Same(smelter, glass.Station);
            Assert.EndsWith("\n[<color=yellow><b>E</b></color>] Watch another station (2 in reach)", glass.GetHoverText());
            // The pin is kept in the glass's ZDO as two entries: the stable hash of the station's
            // prefab name and the station's position.
            Assert.Equal("smelter".GetStableHashCode(), zdo.GetInt(HourglassPiece.ZPinPrefab));
            Assert.True(zdo.GetVec3(HourglassPiece.ZPin, Vector3.zero) == smelter.transform.position);

            // Interact steps to the next station in reach, shows a message naming it, and rewrites
            // both pin entries.
            Assert.True(glass.Interact(Player.m_localPlayer, false, false));
            Assert.Same(kiln, glass.Station);
            Assert.Equal("The glass watches: Charcoal kiln", Player.m_localPlayer.LastMessage);
            Assert.Equal("charcoal_kiln".GetStableHashCode(), zdo.GetInt(HourglassPiece.ZPinPrefab));
            Assert.True(zdo.GetVec3(HourglassPiece.ZPin, Vector3.zero) == kiln.transform.position);

            // The pick survives the next scans, and E wraps round to the first again.
            World.Run(3f);
            Assert.Same(kiln, glass.Station);
            glass.Interact(Player.m_localPlayer, false, false);
            Assert.Same(smelter, glass.Station);
        }

        [Fact]
        public void Station_IsReadIntoACycle()
        {
            using var s = new Scene(2);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            smelter.QueueOre("CopperOre", false);
            smelter.QueueOre("IronOre", false);
            smelter.SetFuel(3f);
            smelter.SetBakeTimer(10f);

            // Worked reading: the bake timer stands at 10 of a 30 s product, so Elapsed is 10 and
            // Rate is 1. Of the two queued ores, the first is in progress and one is Waiting.
            // AllDone is 50, made of 20 s left plus 30 s for the next ore.
            Assert.True(Stations.TryRead(smelter, out var c));
            Assert.Equal(CycleState.Running, c.State);
            Assert.Equal(Stall.None, c.Stall);
            Assert.Equal("$item_copperore", c.Item);
            Assert.Equal(30f, c.Total);
            Assert.Equal(10f, c.Elapsed);
            Assert.Equal(1f, c.Rate);
            Assert.Equal(1, c.Waiting);
            Assert.Equal(50f, c.AllDone);
            Assert.Equal(45f, c.Fuel); // 3 coal at 2 a product of 30 s
            Assert.Equal("$item_coal", c.FuelItem);
        }

        [Fact]
        public void Sand_FollowsTheReading_AndTheGlassFlipsOnATurn()
        {
            using var s = new Scene(3);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            smelter.QueueOre("CopperOre", false);
            smelter.QueueOre("CopperOre", false);
            smelter.SetFuel(10f);
            smelter.SetBakeTimer(15f);
            var glass = s.Glass("piece_hourglass_bronze", new Vector3(1.5f, 0f, 0f));
            var visual = glass.Glass;
            Assert.InRange(visual.Progress, 0.5f, 0.6f); // 16 s of 30
            Assert.True(visual.IsRunning);
            // The upper sand's mesh stands at the level of what is left in the top bulb.
            var top = visual.GetComponentsInChildren<MeshFilter>(true).First(m => m.name == "SandTop").sharedMesh;
            // LevelForFill takes the share of sand still in the top bulb, which is 1 minus
            // Progress. The mesh top is compared to three decimal places.
            Assert.Equal(SandShape.LevelForFill(1f - visual.Progress), top.bounds.max.y, 3);

            // Setting the timer to 29 of 30 makes the product finish within a few frames. The loop
            // gives up after 60 frames and stops as soon as a flip starts.
            smelter.SetBakeTimer(29f);
            bool flipped = false;
            for (int i = 0; i < 60 && !flipped; i++)
            {
                Application.RunFrame(World.Frame);
                flipped = visual.IsFlipping;
            }
            Assert.True(flipped);
            // Turns counts the finished products the glass has seen, one here.
            Assert.Equal(1, glass.Turns);
            // After 1.5 s the flip is over and the second ore's cycle has only just begun, so
            // Progress is near zero.
            World.Run(1.5f);
            Assert.False(visual.IsFlipping);
            Assert.InRange(visual.Progress, 0f, 0.1f);
        }

        [Fact]
        public void HoverText_TellsTheState_InEachReadout_InEnglishAndGerman()
        {
            using var s = new Scene(4);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            for (int i = 0; i < 3; i++) smelter.QueueOre("CopperOre", false);
            smelter.SetFuel(10f);
            var glass = s.Glass("piece_hourglass_bronze", new Vector3(1.5f, 0f, 0f));
            // The timer is set after the glass is placed, so Read is called to take a fresh
            // reading before the hover text is checked.
            smelter.SetBakeTimer(10f);
            glass.Read(Time.time);
            // State picks the third hover line. The first two lines are the piece name and the
            // station with its item.
            string State() => glass.GetHoverText().Split('\n')[2];

            // Worked Exact line: three ores with the timer at 10 of 30 give 0:20 left and 2 more.
            // All done is 20 + 30 + 30 = 80 s, shown as 1:20.
            Assert.Equal("Bronze hourglass\nSmelter · Copper ore\n<color=#e8d9b0>0:20 left · 2 more, all done in 1:20</color>",
                glass.GetHoverText());
            var loc = Localization.instance;
            try
            {
                // Rough turns both times into words, while Glance only says whether the sand runs
                // and how many wait.
                Cfg.ReadoutBronze.Value = Readout.Rough;
                Assert.Equal("<color=#e8d9b0>under a minute left · 2 more, all done in about a minute</color>", State());
                Cfg.ReadoutBronze.Value = Readout.Glance;
                Assert.Equal("<color=#e8d9b0>the sand runs · 2 more waiting</color>", State());
                loc.SetLanguage("German");
                Assert.Equal("<color=#e8d9b0>der Sand rinnt · danach noch 2</color>", State());
                // Back in Exact, the German text changes the piece name and the state line, while
                // the station and item names stay as in English.
                Cfg.ReadoutBronze.Value = Readout.Exact;
                Assert.Equal("Bronzene Sanduhr\nSmelter · Copper ore\n<color=#e8d9b0>noch 0:20 · 2 weitere, alles fertig in 1:20</color>",
                    glass.GetHoverText());
            }
            finally
            {
                loc.SetLanguage("English");
                Cfg.ReadoutBronze.Value = Readout.Exact;
            }
        }

        [Fact]
        public void Sounds_TheTurnAndTheChime_PlayAtTheGlass()
        {
            using var s = new Scene(5);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            smelter.QueueOre("CopperOre", false);
            smelter.QueueOre("CopperOre", false);
            smelter.SetFuel(10f);
            // The timer at 28 lets the first product finish during the first run, which plays the
            // turn. Setting 29 then finishes the second product during the next run, which plays
            // the chime.
            smelter.SetBakeTimer(28f);
            var glass = s.Glass("piece_hourglass_bronze", new Vector3(1.5f, 0f, 0f));
            var heard = s.Run(2f);
            smelter.SetBakeTimer(29f);
            // Union keeps the first run's order and drops any source that both runs returned.
            heard = heard.Union(s.Run(2f)).ToList();

            Assert.Equal(new[] { "Hourglass_Sound_Turn", "Hourglass_Sound_Chime" }, heard.Select(h => h.name));
            // Both sounds must play at the glass centre in world space, not at the piece's origin.
            var at = glass.transform.TransformPoint(HourglassModel.GlassCenter);
            Assert.All(heard, h => Assert.True(h.transform.position == at));
            Assert.Equal("Hourglass_Turn", heard[0].clip.name);
            Assert.Equal("Hourglass_Chime", heard[1].clip.name);
            // The file's Volume of 0.5 scales each sound's own level, 0.9 for the turn and 0.7 for
            // the chime.
            Assert.Equal(0.5f * 0.9f, heard[0].volume, 4); // Volume from the file
            Assert.Equal(0.5f * 0.7f, heard[1].volume, 4);
        }

        [Fact]
        public void SelfTest_RefusesToStart_WithoutASaveDir()
        {
            World.Load();
            var host = new GameObject("_SelfTestHost");
            // The variable names a real folder, but no -savedir argument is given, so TryStart
            // must refuse, add no component and log the error.
            Environment.SetEnvironmentVariable("HOURGLASS_SELFTEST", Path.GetTempPath());
            try
            {
                using var log = new Log();
                SelfTest.TryStart(host);
                Assert.Null(host.GetComponent<SelfTest>());
                Assert.Contains("Error: Self test needs -savedir <scratch folder>; not starting it.", log.Lines);
            }
            finally
            {
                // Clearing the variable in finally keeps it from reaching the other tests in this
                // process.
                Environment.SetEnvironmentVariable("HOURGLASS_SELFTEST", null);
                Object.DestroyImmediate(host);
            }
        }

        [Fact]
        public void SelfTest_RunsItsWorldTour_InTheExampleHost_AndWritesItsReport()
        {
            // As a user runs it: the built host, the two variables and -savedir in scratch folders.
            string dir = Directory.CreateTempSubdirectory("hourglass-selftest").FullName;
            // The host path comes from swapping tests/Hourglass.Tests for examples/Host in this
            // test's output folder, so the example host has to be built next to the tests.
            string hostDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Hourglass.Tests"),
                Path.Combine("examples", "Host")), "Host.dll");
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(hostDll);
            start.ArgumentList.Add("-savedir");
            start.ArgumentList.Add(Path.Combine(dir, "save"));
            // The report and the save folder both sit inside the fresh temp folder, and the second
            // variable asks for the world part of the run.
            start.Environment["HOURGLASS_SELFTEST"] = Path.Combine(dir, "report");
            start.Environment["HOURGLASS_SELFTEST_WORLD"] = "1";
            using (var process = System.Diagnostics.Process.Start(start))
            {
                // Output is read to the end before waiting so the child cannot stall on a full
                // pipe. The run then has two minutes to exit.
                process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120_000));
            }

            string[] report = File.ReadAllLines(Path.Combine(dir, "report", "report.txt"));
            // The last report line must sum up the counts of passes and fails.
            Assert.Matches(@"^RESULT pass \d+ fail \d+$", report[^1]);
            Assert.Contains("PASS a fresh glass watches the nearest work station: smelter (expected smelter)", report);
            Assert.Contains("PASS mead ready: the bell: Done chimes +1 (expected Done chimes +1)", report);
            // Only what needs the game's hammer placement or the player's hover ray fails here.
            Assert.All(report.Where(l => l.StartsWith("FAIL")), l => Assert.Matches("built on|player's hover finds", l));
        }
    }
}
