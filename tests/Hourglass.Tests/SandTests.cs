// The sand: SandClock's easing and turns, and SandShape's surfaces and level-volume table.
using System;
using Hourglass.Core;
using Hourglass.Visual;
using UnityEngine;
using Xunit;

namespace Hourglass.Tests
{
    /// <summary>
    /// Checks how the sand moves and what shape it takes. SandClock takes readings through Read,
    /// which reports a turn, and moves its Shown level through Step. SandShape gives the level for
    /// a fill and draws the fill and pile profiles. Two helpers measure volume numerically, Volume
    /// by slicing the inner radius and LatheVolume by turning a profile, and the results are held
    /// against SandShape.SandVolume.
    /// </summary>
    public class SandTests
    {
        [Fact]
        public void SandClock_SnapsToTheFirstReading_AlsoAfterAReset()
        {
            var clock = new SandClock();
            // The first reading is taken as it is: Read reports no turn and Shown jumps to 0.6.
            Assert.False(clock.Read(0f, 0.6f, 0.01f, 0.01f));
            Assert.Equal(0.6f, clock.Shown);
            Assert.True(clock.Running);

            // After Reset the next reading snaps the same way; with 0 as the third argument the
            // clock is not running.
            clock.Reset();
            Assert.False(clock.Read(1f, 0.2f, 0f, 0.01f));
            Assert.Equal(0.2f, clock.Shown);
            Assert.False(clock.Running);
        }

        [Theory]
        [InlineData(0.01f, 0.85f, true)]  // a drop of 0.05 is over TurnDrop
        [InlineData(0.05f, 0.85f, false)] // two ticks (0.1) are the threshold
        [InlineData(0.40f, 0.35f, true)]  // the threshold is capped at 0.5
        public void SandClock_TurnsOnADropOverTheThreshold_AndOtherwiseNeverMovesBack(float tick, float reading, bool turn)
        {
            var clock = new SandClock();
            // The first reading snaps Shown to 0.9. The second drops it by 0.05, or by 0.55 in the
            // last row, where 0.55 beats the capped 0.5.
            clock.Read(0f, 0.9f, 0f, tick);
            Assert.Equal(turn, clock.Read(1f, reading, 0f, tick));
            Assert.Equal(turn ? 0f : 0.9f, clock.Shown);
            // After a turn the sand starts from 0 and pours at PourSpeed. Without a turn it holds
            // at 0.9, and a Step does not lower it.
            clock.Step(1f, 0.1f);
            Assert.Equal(turn ? SandClock.PourSpeed * 0.1f : 0.9f, clock.Shown, 5);
        }

        [Fact]
        public void SandClock_PoursOverALargeGap_EasesASmallOne_AndRunsAheadAtMostOneAndAHalfTicks()
        {
            var clock = new SandClock();
            clock.Read(0f, 0.2f, 0f, 0.05f);
            // The gap of 0.4 is poured across at PourSpeed for the 0.1 s step.
            clock.Read(0f, 0.6f, 0f, 0.05f);
            clock.Step(0f, 0.1f);
            Assert.Equal(0.2f + SandClock.PourSpeed * 0.1f, clock.Shown, 5);

            // From 0.26 the gap to 0.3 is 0.04, and a 0.1 s step closes 0.4 of it, giving 0.276.
            // The 0.26 is the level after the pour, so the two asserts together hold only with
            // PourSpeed at 0.6.
            clock.Read(0f, 0.3f, 0f, 0.05f);
            clock.Step(0f, 0.1f);
            Assert.Equal(0.26f + 0.04f * 0.4f, clock.Shown, 5); // a share of the gap

            clock = new SandClock();
            clock.Read(0f, 0.4f, 0.02f, 0.05f);
            // At 0.02 per second, 20 s would reach 0.8. Shown instead stops 1.5 ticks of 0.05 past
            // the 0.4 reading, at 0.475.
            for (float t = 0f; t < 20f; t += 0.1f) clock.Step(t, 0.1f);
            Assert.Equal(0.475f, clock.Shown, 4);
        }

        private static float Volume(float level)
        {
            // π r² over the height, finely sliced.
            double v = 0;
            const int n = 2000;
            // Midpoint rule: each of the 2000 slices is a disc with radius InnerR at its middle
            // height and thickness level / 2000.
            for (int i = 0; i < n; i++)
            {
                double r = SandShape.InnerR((i + 0.5f) * level / n);
                v += Math.PI * r * r * level / n;
            }
            return (float)v;
        }

        /// <summary>Volume of the body a profile (rising from the axis and back) turns about Y.</summary>
        private static float LatheVolume(Vector2[] p)
        {
            double v = 0;
            // Each segment adds a frustum, π/3 × (r1² + r1·r2 + r2²) × its height; segments where
            // y falls count as negative.
            for (int i = 0; i + 1 < p.Length; i++)
                v += Math.PI / 3 * (p[i].x * p[i].x + p[i].x * p[i + 1].x + p[i + 1].x * p[i + 1].x) * (p[i + 1].y - p[i].y);
            return (float)v;
        }

        [Fact]
        public void SandShape_LevelHoldsTheFillsShareOfTheSand_AndTheFillSurfaceSitsAtIt()
        {
            Assert.Equal(0f, SandShape.LevelForFill(0f));
            // A full glass fills to 0.78 of the height H less Glass.
            Assert.Equal(0.78f * (SandShape.H - SandShape.Glass), SandShape.LevelForFill(1f), 5);
            Assert.Equal(SandShape.SandVolume, Volume(SandShape.LevelForFill(1f)), 7);
            float level = SandShape.LevelForFill(0.3f);
            Assert.Equal(0.3f, Volume(level) / SandShape.SandVolume, 3);

            var pts = new Vector2[SandShape.FillCount];
            Assert.True(SandShape.FillProfile(pts, 0.3f, 0.004f));
            Assert.Equal(level, pts[12].y, 6);                    // the wall's top
            Assert.Equal(level - 0.004f, pts[pts.Length - 1].y, 6); // the dip on the axis
            // The turned profile holds between 0.27 and 0.3 of the sand, a little under the 0.3
            // fill because the surface dips at the center.
            Assert.InRange(LatheVolume(pts) / SandShape.SandVolume, 0.27f, 0.3f);
            // An empty fill draws no surface.
            Assert.False(SandShape.FillProfile(pts, 0f, 0f));
        }

        [Theory]
        [InlineData(0.01f)] // a cone on the floor
        [InlineData(0.5f)]  // a flat layer with a cone on it
        public void SandShape_PileHoldsTheFillsShareOfTheSand(float fill)
        {
            var pts = new Vector2[SandShape.PileCount];
            Assert.True(SandShape.PileProfile(pts, fill, out float top));
            // The pile may hold from 3 percent under to 12 percent over its fill's share.
            Assert.InRange(LatheVolume(pts) / SandShape.SandVolume / fill, 0.97f, 1.12f);
            Assert.Equal(top, pts[pts.Length - 1].y, 6); // the profile ends on the axis at the top
        }

        [Fact]
        public void SandShape_AnEmptyPile_IsHidden_WithItsTopOnTheFloor()
        {
            var pts = new Vector2[SandShape.PileCount];
            Assert.False(SandShape.PileProfile(pts, 0f, out float top));
            // The hidden pile's top is put at -(H - Glass), the floor.
            Assert.Equal(-(SandShape.H - SandShape.Glass), top);
        }
    }
}
