// The words of the hover text: TimeText's clock and rough bands, and the state line per readout.
using Hourglass.Core;
using Hourglass.Gameplay;
using Xunit;

namespace Hourglass.Tests
{
    /// <summary>
    /// Checks the words the hover text is made of. TimeText.Clock and TimeText.Rough are tested on
    /// their own. HourglassPiece.StateLine is then called with hand-built Cycle values for each
    /// Readout and StationKind. World.Load comes first wherever StateLine is called. The language
    /// case sets English back in finally, because Localization.instance is shared. In these cases,
    /// -1 in AllDone, Fuel or BurnIn leaves that part out of the line.
    /// </summary>
    public class TextTests
    {
        /// <summary>
        /// 174.2 s rounds up to 175 s, shown as 2:55, while 60.0004 s stays 1:00. 3725 s is 1 h 2
        /// min 5 s. A negative span shows 0:00 and an infinite one a dash.
        /// </summary>
        [Theory]
        [InlineData(174.2f, "2:55")]      // rounds up
        [InlineData(60.0004f, "1:00")]    // but not on float noise
        [InlineData(3725f, "1:02:05")]
        [InlineData(-3f, "0:00")]
        [InlineData(float.PositiveInfinity, "–")]
        public void Clock_RoundsUp_AndShowsHoursOnlyWhenThereAreAny(float seconds, string text)
        {
            Assert.Equal(text, TimeText.Clock(seconds));
        }

        /// <summary>
        /// The first band ends at 10 s. 150 s is 2.5 minutes, rounded to 3, and 570 s is 9.5
        /// minutes, rounded to 10 in fives. 3150 s is 52.5 minutes, which already counts as an
        /// hour. NaN is never.
        /// </summary>
        [Theory]
        [InlineData(9.9f, RoughSpan.Moment, 0)]
        [InlineData(10f, RoughSpan.UnderMinute, 0)]
        [InlineData(45f, RoughSpan.AboutMinute, 0)]
        [InlineData(150f, RoughSpan.Minutes, 3)]   // 2.5 min rounds away from zero
        [InlineData(570f, RoughSpan.Minutes, 10)]  // from here in fives
        [InlineData(3150f, RoughSpan.Hours, 1)]
        [InlineData(float.NaN, RoughSpan.Never, 0)]
        public void Rough_SortsASpanIntoItsBand(float seconds, RoughSpan span, int count)
        {
            Assert.Equal((span, count), (TimeText.Rough(seconds, out int n), n));
        }

        [Theory]
        [InlineData(Readout.Glance, "the sand runs · 2 more waiting", "stands still – no fuel",
            "done – take it out before it burns")]
        [InlineData(Readout.Rough, "under a minute left · 2 more, all done in about 2 minutes · Coal runs out in under a minute",
            "stands still – no fuel · under a minute left", "done – burns in under a minute")]
        [InlineData(Readout.Exact, "0:20 left · 2 more, all done in 2:00 · Coal runs out in 0:40",
            "stands still – no fuel · 0:20 left", "done – burns in 0:20")]
        public void StateLine_SaysAsMuchAsItsReadoutShows(Readout r, string running, string paused, string burn)
        {
            World.Load();
            // Running: 30 − 10 = 20 s left, 120 s for all and 40 s of coal give 0:20, 2:00 and
            // 0:40 in the exact line. The rough line puts 20 s and 40 s under a minute and 120 s
            // at about 2 minutes.
            var c = new Cycle { State = CycleState.Running, Total = 30f, Elapsed = 10f, Rate = 1f, Waiting = 2,
                AllDone = 120f, Fuel = 40f, FuelItem = "$item_coal", BurnIn = -1f };
            Assert.Equal(running, HourglassPiece.StateLine(c, r, StationKind.Smelter));

            // Paused for fuel, the glance line drops the time. The other two keep the time left
            // but drop the rest.
            c.State = CycleState.Paused;
            c.Stall = Stall.NoFuel;
            c.Rate = 0f;
            Assert.Equal(paused, HourglassPiece.StateLine(c, r, StationKind.Smelter));

            // A burn cycle with 25 − 5 = 20 s to go speaks of burning instead, at 0:20.
            var b = new Cycle { State = CycleState.Running, Burn = true, Total = 25f, Elapsed = 5f, Rate = 1f, Ready = 1,
                BurnIn = 20f, AllDone = -1f, Fuel = -1f };
            Assert.Equal(burn, HourglassPiece.StateLine(b, r, StationKind.Cooking));
        }

        [Fact]
        public void StateLine_FitsItsWordsToTheStationKind()
        {
            World.Load();
            string Line(Cycle c, StationKind k) => HourglassPiece.StateLine(c, Readout.Exact, k);
            // Idle and Done take their words from the station kind.
            Assert.Equal("run out – nothing to do", Line(Cycle.Idle, StationKind.Smelter));
            Assert.Equal("run out – the fire is out", Line(Cycle.Idle, StationKind.Fire));
            Assert.Equal("done – ready to take", Line(new Cycle { State = CycleState.Done }, StationKind.Fermenter));
            Assert.Equal("full – ready to take", Line(new Cycle { State = CycleState.Done }, StationKind.Sap));

            // For the hive, 1200 − 300 = 900 s shows as 15:00, and 4500 s to full as 1:15:00.
            var hive = new Cycle { State = CycleState.Running, Total = 1200f, Elapsed = 300f, Rate = 1f, AllDone = 4500f, Fuel = -1f };
            Assert.Equal("15:00 left · full in 1:15:00", Line(hive, StationKind.Beehive));
            // For the fire, 2500 s left is 41:40, and 12500 s until it is out is 3:28:20.
            var fire = new Cycle { State = CycleState.Running, FuelClock = true, Total = 5000f, Elapsed = 2500f, Rate = 1f,
                Waiting = 2, AllDone = 12500f, Fuel = -1f };
            Assert.Equal("41:40 left · fire out in 3:28:20", Line(fire, StationKind.Fire));
            // For the spit, 25 − 10 = 15 s are left, with one piece done and 20 s to its burn.
            var spit = new Cycle { State = CycleState.Running, Total = 25f, Elapsed = 10f, Rate = 1f, Ready = 1, BurnIn = 20f,
                AllDone = -1f, Fuel = -1f };
            Assert.Equal("0:15 left · 1 done, burns in 0:20", Line(spit, StationKind.Cooking));
            spit.State = CycleState.Paused;
            spit.Stall = Stall.NoFire;
            spit.Rate = 0f; // nothing burns while the spit stands still
            Assert.Equal("stands still – no fire beneath · 0:15 left · 1 done", Line(spit, StationKind.Cooking));
        }

        [Fact]
        public void StateLine_HasTheWordsOfEveryStall_InBothLanguages()
        {
            World.Load();
            var loc = Localization.instance;
            try
            {
                // Every stall except None must have its words in both languages, leaving no raw
                // hg_ key in the line.
                foreach (var language in new[] { "English", "German" })
                {
                    loc.SetLanguage(language);
                    foreach (var stall in System.Enum.GetValues<Stall>())
                    {
                        if (stall == Stall.None) continue;
                        var c = new Cycle { State = CycleState.Paused, Stall = stall, AllDone = -1f, Fuel = -1f };
                        Assert.DoesNotContain("hg_", HourglassPiece.StateLine(c, Readout.Glance, StationKind.Smelter));
                    }
                }
                // In German the paused spit line still ends with the done count, after a middle
                // dot.
                Assert.EndsWith("· 1 fertig", HourglassPiece.StateLine(new Cycle { State = CycleState.Paused, Stall = Stall.NoFire,
                    Total = 25f, Ready = 1, BurnIn = 20f, AllDone = -1f, Fuel = -1f }, Readout.Exact, StationKind.Cooking));
                Assert.Equal("steht still – den Bienen gefällt die Gegend nicht",
                    HourglassPiece.StateLine(new Cycle { State = CycleState.Paused, Stall = Stall.Biome }, Readout.Glance, StationKind.Beehive));
            }
            finally { loc.SetLanguage("English"); }
        }
    }
}
