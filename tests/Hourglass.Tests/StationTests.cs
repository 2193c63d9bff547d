// Each station kind read into a Cycle: its states and the stalls it reports.
using System;
using Hourglass.Core;
using Hourglass.Gameplay;
using UnityEngine;
using Xunit;

namespace Hourglass.Tests
{
    /// <summary>
    /// Reads each kind of station into a Cycle through Stations.TryRead. It checks the State, Stall
    /// and timing fields as the station's fields and ZDO values change. Each case places its pieces
    /// in a Scene with its own number, and writes ZDO values such as fuel, start time, level and
    /// product straight in. The biome in WorldGenerator is changed for one case and set back in
    /// finally before that case's asserts.
    /// </summary>
    public class StationTests
    {
        /// <summary>
        /// Every read must succeed, so a station that TryRead does not know fails the case here.
        /// </summary>
        private static Cycle Read(MonoBehaviour station)
        {
            Assert.True(Stations.TryRead(station, out var c));
            return c;
        }

        /// <summary>
        /// Both overloads reach the same ZDO through the object's ZNetView.
        /// </summary>
        private static ZDO Zdo(Component c) => Zdo(c.gameObject);
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void Smelter_StallsOnFuelRoofSmokeAndWind_InThatOrder()
        {
            using var s = new Scene(20);
            var smelter = s.Place<Smelter>("smelter", Vector3.zero);
            Assert.Equal(CycleState.Idle, Read(smelter).State);
            smelter.QueueOre("CopperOre", false);
            smelter.m_requiresRoof = true;
            smelter.m_blockedSmoke = true;
            var mill = smelter.gameObject.AddComponent<Windmill>();
            mill.m_power = 0f;
            smelter.m_windmill = mill;

            // Each stall is read and then cleared, so the next one shows. The list's order is
            // therefore the order the reader reports stalls in while several hold at once, each
            // with Rate 0.
            foreach (var stall in new[] { Stall.NoFuel, Stall.NoRoof, Stall.Smoke, Stall.NoWind })
            {
                var c = Read(smelter);
                Assert.Equal((CycleState.Paused, stall, 0f), (c.State, c.Stall, c.Rate));
                if (stall == Stall.NoFuel) smelter.SetFuel(1f);
                // m_requiresRoof is set, so the roof stall lasts until m_haveRoof is true.
                if (stall == Stall.NoRoof) smelter.m_haveRoof = true;
                if (stall == Stall.Smoke) smelter.m_blockedSmoke = false;
                if (stall == Stall.NoWind) mill.m_power = 0.5f;
            }
            var running = Read(smelter);
            // Once running, the rate is the windmill's 0.5 power.
            Assert.Equal((CycleState.Running, Stall.None, 0.5f), (running.State, running.Stall, running.Rate));
        }

        [Fact]
        public void SmelterWithoutOre_RunsOnFuelAlone_OrCountsItsFuelAsTheClock()
        {
            using var s = new Scene(21);
            var fuelOnly = s.Place<Smelter>("smelter", Vector3.zero);
            // With no ore slots and conversion without a source, the smelter runs on fuel alone.
            fuelOnly.m_maxOre = 0;
            fuelOnly.m_noSourceConversion = true;
            Assert.Equal(CycleState.Idle, Read(fuelOnly).State);
            fuelOnly.SetFuel(5f);
            fuelOnly.SetBakeTimer(6f);
            var c = Read(fuelOnly);
            Assert.Equal((CycleState.Running, false, "$item_copper"), (c.State, c.FuelClock, c.Item));
            // One product takes 30 s with 6 s gone, one more waits, and all are done in 75 s.
            Assert.Equal((30f, 6f, 1, 75f), (c.Total, c.Elapsed, c.Waiting, c.AllDone));

            var tub = s.Place<Smelter>("piece_bathtub", new Vector3(10f, 0f, 0f));
            Assert.Equal(CycleState.Idle, Read(tub).State);
            // The tub's clock is its fuel. Its 2.4 units are the current one with 0.4 left plus
            // two waiting, so at 5000 s a unit, 3000 s of the current one are gone and all the
            // fuel lasts 2.4 × 5000 = 12000 s.
            tub.SetFuel(2.4f);
            c = Read(tub);
            Assert.Equal((CycleState.Running, true, "$item_wood", 2), (c.State, c.FuelClock, c.Item, c.Waiting));
            Assert.Equal(5000f, c.Total);
            Assert.Equal(3000f, c.Elapsed, 1);
            Assert.Equal(12000f, c.AllDone, 1);
        }

        [Fact]
        public void Spit_CooksOverAFire_ThenCountsDownToBurning()
        {
            using var s = new Scene(22);
            var spit = s.Place<CookingStation>("piece_cookingstation", Vector3.zero);
            spit.SetSlot(0, "RawMeat", 10f, CookingStation.Status.NotDone, false);
            // Slot 1 is already done at 30 s and burns at 50 s, so BurnIn reads 20.
            spit.SetSlot(1, "CookedMeat", 30f, CookingStation.Status.Done, false);
            var c = Read(spit);
            Assert.Equal((CycleState.Paused, Stall.NoFire, "$item_boar_meat"), (c.State, c.Stall, c.Item));

            // A fire pit placed on the spit's spot with 3 fuel counts as the fire beneath.
            var fire = s.Place("fire_pit", Vector3.zero);
            Zdo(fire).Set(ZDOVars.s_fuel, 3f);
            c = Read(spit);
            Assert.Equal((CycleState.Running, false, 25f, 10f), (c.State, c.Burn, c.Total, c.Elapsed));
            Assert.Equal((1, 0, 20f), (c.Ready, c.Waiting, c.BurnIn));

            // With only the done piece left, the cycle becomes the burn countdown, from 25 s to 50
            // s, with 30 − 25 = 5 s gone.
            spit.SetSlot(0, "", 0f, CookingStation.Status.NotDone, false);
            c = Read(spit);
            Assert.Equal((CycleState.Running, true, "$item_boar_meat_cooked", 5f), (c.State, c.Burn, c.Item, c.Elapsed));

            // A burnt piece leaves nothing to watch, so the spit reads Idle.
            spit.SetSlot(1, "CookedMeat", 50f, CookingStation.Status.Burnt, false);
            Assert.Equal(CycleState.Idle, Read(spit).State);
        }

        [Fact]
        public void Oven_StandsWithoutFuel_AndIsDoneWhenNothingIsLeftToBake()
        {
            using var s = new Scene(23);
            var oven = s.Place<CookingStation>("piece_oven", Vector3.zero);
            oven.SetSlot(0, "BreadDough", 20f, CookingStation.Status.NotDone, false);
            oven.SetSlot(1, "Bread", 60f, CookingStation.Status.Done, false);
            var c = Read(oven);
            // While the oven stands, BurnIn reads -1.
            Assert.Equal((CycleState.Paused, Stall.NoFuel, -1f), (c.State, c.Stall, c.BurnIn));

            // The oven's fuel goes into its own ZDO, not into a fire beneath it; 2 units read as a
            // Fuel of 10000.
            Zdo(oven).Set(ZDOVars.s_fuel, 2f);
            c = Read(oven);
            Assert.Equal((CycleState.Running, 1, 10000f), (c.State, c.Ready, c.Fuel));

            // With both slots done, the oven is Done with 2 ready instead of counting down to a
            // burn.
            oven.SetSlot(0, "Bread", 50f, CookingStation.Status.Done, false);
            c = Read(oven);
            Assert.Equal((CycleState.Done, 2), (c.State, c.Ready));
        }

        [Fact]
        public void Fermenter_StandsWithoutRoofOrWhenExposed_AndIsDoneAfterItsTime()
        {
            using var s = new Scene(24);
            var f = s.Place<Fermenter>("fermenter", Vector3.zero);
            Assert.Equal(CycleState.Idle, Read(f).State);
            Zdo(f).Set(ZDOVars.s_content, "MeadBaseTasty".GetStableHashCode());
            // Writes a start time secondsAgo seconds before the network time, stored as ticks.
            void Started(double secondsAgo) =>
                Zdo(f).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-secondsAgo).Ticks);

            // Started 600 s ago, so 600 of the 2400 s are gone.
            Started(600);
            f.m_hasRoof = true;
            var c = Read(f);
            Assert.Equal((CycleState.Running, "$item_mead_tasty_base", 2400f, 600f), (c.State, c.Item, c.Total, c.Elapsed));
            f.m_exposed = true;
            Assert.Equal((CycleState.Paused, Stall.Exposed), (Read(f).State, Read(f).Stall));
            // Exposure is still set, yet losing the roof shows NoRoof, so the roof stall is
            // reported first.
            f.m_hasRoof = false;
            Assert.Equal((CycleState.Paused, Stall.NoRoof), (Read(f).State, Read(f).Stall));
            // 2401 s is one second past the 2400 s it takes.
            Started(2401);
            Assert.Equal(CycleState.Done, Read(f).State);
        }

        [Fact]
        public void Beehive_StandsInTheWrongBiomeOrWhenCrowded_AndIsDoneWhenFull()
        {
            using var s = new Scene(25);
            var free = s.Place<Beehive>("piece_beehive", Vector3.zero);
            // Producing, the time since its last update counts.
            Zdo(free).Set(ZDOVars.s_product, 300f);
            // 300 s of product plus 100 s since the last update gives 400 s gone.
            Zdo(free).Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
            var c = Read(free);
            Assert.Equal((CycleState.Running, "$item_honey", 4400f), (c.State, c.Item, c.AllDone));
            Assert.Equal(400f, c.Elapsed, 1);

            var crowded = s.Place<Beehive>("piece_beehive", new Vector3(10f, 0f, 0f));
            // A floor one meter above the second hive crowds it.
            s.Place("wood_floor", new Vector3(10f, 1f, 0f));
            Assert.Equal((CycleState.Paused, Stall.Crowded), (Read(crowded).State, Read(crowded).Stall));

            var full = s.Place<Beehive>("piece_beehive", new Vector3(20f, 0f, 0f));
            // At level 4 the hive reads Done.
            Zdo(full).Set(ZDOVars.s_level, 4);
            Assert.Equal(CycleState.Done, Read(full).State);

            // Standing still, it does not.
            var away = s.Place<Beehive>("piece_beehive", new Vector3(30f, 0f, 0f));
            Zdo(away).Set(ZDOVars.s_product, 300f);
            Zdo(away).Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
            // The biome lives in the WorldGenerator instance, so the read happens inside try and
            // Meadows is set back before any assert can fail.
            WorldGenerator.instance.Biome = Heightmap.Biome.Mountain;
            try { c = Read(away); }
            finally { WorldGenerator.instance.Biome = Heightmap.Biome.Meadows; }
            Assert.Equal((CycleState.Paused, Stall.Biome, 0f), (c.State, c.Stall, c.Rate));
            // Elapsed stays at the stored 300, with Rate 0.
            Assert.Equal(300f, c.Elapsed, 1);
        }

        [Fact]
        public void SapCollector_StandsWithoutARoot_AndIsDoneWhenFull()
        {
            using var s = new Scene(26);
            var alone = s.Place<SapCollector>("piece_sapcollector", Vector3.zero);
            Assert.Equal((CycleState.Paused, Stall.NoRoot), (Read(alone).State, Read(alone).Stall));

            // The root is placed where the second collector goes, which lets that collector run.
            s.Place("YggdrasilRoot", new Vector3(10f, 0f, 0f));
            var tapped = s.Place<SapCollector>("piece_sapcollector", new Vector3(10f, 0f, 0f));
            Zdo(tapped).Set(ZDOVars.s_level, 2);
            Zdo(tapped).Set(ZDOVars.s_product, 20f);
            var c = Read(tapped);
            // Level 2 with 20 s of product reads 20 s gone and all done in 460 s.
            Assert.Equal((CycleState.Running, "$item_sap", 20f, 460f), (c.State, c.Item, c.Elapsed, c.AllDone));
            // At level 10 the collector reads Done.
            Zdo(tapped).Set(ZDOVars.s_level, 10);
            Assert.Equal(CycleState.Done, Read(tapped).State);
        }

        [Fact]
        public void Fire_IsIdleWhenOut_AndStandsWhenPutOut()
        {
            using var s = new Scene(27);
            var fire = s.Place<Fireplace>("fire_pit", Vector3.zero);
            Assert.Equal(CycleState.Idle, Read(fire).State);
            Zdo(fire).Set(ZDOVars.s_fuel, 2.5f);
            var c = Read(fire);
            Assert.Equal((CycleState.Running, true, 2, "$item_wood"), (c.State, c.FuelClock, c.Waiting, c.Item));
            // Fuel 2.5 is half of the current unit plus two waiting. The figures fit 5000 s a
            // unit, as with the tub: 2500 s gone and 12500 s in all.
            Assert.Equal((2500f, 12500f), (c.Elapsed, c.AllDone));
            // State 0 in the ZDO puts the fire out with fuel left, which reads as Paused with Off
            // rather than Idle.
            Zdo(fire).Set(ZDOVars.s_state, 0);
            Assert.Equal((CycleState.Paused, Stall.Off), (Read(fire).State, Read(fire).Stall));
        }
    }
}
