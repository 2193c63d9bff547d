// The placed glass: which stations it finds, its pin, E's messages, and when it rings or stays silent.
using System.Linq;
using Hourglass.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hourglass.Tests
{
    /// <summary>
    /// Checks the placed glass in a small scene. A Scene is built with its own number and stations
    /// and glasses are placed in it. World.Run or Scene.Run then moves time on so the glass looks
    /// again. After each step the case reads the glass's Station, its pin in the ZDO, Interact and
    /// the hover text, and its Turns and Chimes counts. The sound case changes the Cfg switches and
    /// sets them back in finally, so later cases see the defaults.
    /// </summary>
    public class GlassTests
    {
        [Fact]
        public void FindNear_SortsByDistanceToTheNearestSide_WithFiresLast()
        {
            using var s = new Scene(40);
            var fire = s.Place<Fireplace>("fire_pit", new Vector3(0f, 0f, 0.5f));
            var kiln = s.Place<Smelter>("charcoal_kiln", new Vector3(-2.5f, 0f, 0f));   // side 1.4 m away
            var smelter = s.Place<Smelter>("smelter", new Vector3(2.3f, 0f, 0f));       // side 1.5 m away
            s.Place("piece_beehive", new Vector3(0f, 0f, 6f));                           // out of reach
            s.Place("woodwall", new Vector3(0f, 0f, -1f));                               // no station
            s.Place<Fireplace>("fire_pit", new Vector3(0f, 0f, -2f)).m_infiniteFuel = true; // no clock

            // The reach is 4 m, so the beehive at 6 m drops out, the wall is no station and the
            // infinite-fuel fire has no clock. The kiln and smelter sort by their near sides, 1.4
            // m before 1.5 m. The lit fire comes after both, though its center is only 0.5 m off.
            var near = Stations.FindNear(s.At, 4f);
            Assert.Equal(new MonoBehaviour[] { kiln, smelter, fire }, near);
        }

        [Fact]
        public void Glass_KeepsItsPin_AndWatchesThePinnedStationAgainWhenItIsBackInReach()
        {
            using var s = new Scene(41);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            var kiln = s.Place<Smelter>("charcoal_kiln", new Vector3(4f, 0f, 0f));
            // The glass at 1.5 m is nearer the smelter than the kiln, which is 2.5 m away, so it
            // starts on the smelter.
            var glass = s.Glass("piece_hourglass_wood", new Vector3(1.5f, 0f, 0f));
            var zdo = glass.GetComponent<ZNetView>().GetZDO();
            Assert.Same(smelter, glass.Station);

            // Moved 30 m off, the smelter leaves reach and the glass turns to the kiln, yet the
            // prefab hash pinned in the ZDO still names the smelter. The 2.5 s run gives the glass
            // time to look again.
            smelter.transform.position = s.At + new Vector3(-30f, 0f, 0f);
            World.Run(2.5f);
            Assert.Same(kiln, glass.Station);
            Assert.Equal("smelter".GetStableHashCode(), zdo.GetInt(HourglassPiece.ZPinPrefab));

            // Once the smelter is back in reach, the pin draws the glass to it again.
            smelter.transform.position = s.At;
            World.Run(2.5f);
            Assert.Same(smelter, glass.Station);
        }

        [Fact]
        public void Interact_SaysWhenThereIsNoOtherStation_AndWhenThereIsNone()
        {
            using var s = new Scene(42);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            var glass = s.Glass("piece_hourglass_wood", new Vector3(1.5f, 0f, 0f));
            var player = Player.m_localPlayer;

            // With the smelter as the only station, Interact returns false and says so instead of
            // switching.
            Assert.False(glass.Interact(player, false, false));
            Assert.Equal("There is no other station in reach.", player.LastMessage);

            // The watched station goes: the glass lets go of it.
            Object.DestroyImmediate(smelter.gameObject);
            // Half a second of run lets the glass notice that its station is gone. After that, the
            // hover text and Interact both name the 4 m reach.
            World.Run(0.5f);
            Assert.Null(glass.Station);
            Assert.Equal("Hourglass\n<color=#b0b0b0>No station within 4 m</color>", glass.GetHoverText());
            Assert.False(glass.Interact(player, false, false));
            Assert.Equal("No station within 4 m", player.LastMessage);
        }

        [Fact]
        public void Chime_RingsWhenMoreAreReady_ButNotWhenABurnEnds()
        {
            using var s = new Scene(43);
            var spit = s.Place<CookingStation>("piece_cookingstation", Vector3.zero);
            // The fire pit under the spit gets 5 fuel, so the spit runs rather than standing for
            // want of fire.
            s.Place("fire_pit", Vector3.zero).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
            // Slot 0 is one second short of the 25 s cook time the spit reads in StationTests, so
            // the 1 s run makes one more piece ready and the glass chimes once.
            spit.SetSlot(0, "RawMeat", 24f, CookingStation.Status.NotDone, false);
            spit.SetSlot(1, "RawMeat", 0f, CookingStation.Status.NotDone, false);
            var glass = s.Glass("piece_hourglass_wood", new Vector3(0f, 0f, 1f));
            World.Run(1f);
            Assert.Equal(1, glass.Chimes);

            // Now only a done piece near its burn is left. After 2 s the spit is Idle and the
            // chime count stays at 1.
            spit.SetSlot(0, "CookedMeat", 49f, CookingStation.Status.Done, false);
            spit.SetSlot(1, "", 0f, CookingStation.Status.NotDone, false);
            World.Run(2f);
            Assert.Equal(Hourglass.Core.CycleState.Idle, glass.Current.State);
            Assert.Equal(1, glass.Chimes);
        }

        [Theory]
        [InlineData(false, false, 0.5f)]
        [InlineData(true, true, 0f)]
        public void Sounds_FollowTheirSwitchesAndTheVolume(bool turnSound, bool chime, float volume)
        {
            using var s = new Scene(44);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            smelter.QueueOre("CopperOre", false);
            smelter.QueueOre("CopperOre", false);
            smelter.SetFuel(10f);
            smelter.SetBakeTimer(28f);
            var glass = s.Glass("piece_hourglass_bronze", new Vector3(1.5f, 0f, 0f));
            try
            {
                (Cfg.TurnSound.Value, Cfg.Chime.Value, Cfg.Volume.Value) = (turnSound, chime, volume);
                var heard = s.Run(2f);
                smelter.SetBakeTimer(29f);
                heard.AddRange(s.Run(2f));
                Assert.Equal((1, 1), (glass.Turns, glass.Chimes));
                Assert.Empty(heard);
            }
            finally { (Cfg.TurnSound.Value, Cfg.Chime.Value, Cfg.Volume.Value) = (true, true, 0.5f); }
        }
    }
}
