using System;

namespace Hourglass.Core
{
    public enum StationKind { Smelter, Cooking, Fermenter, Beehive, Sap, Fire }
    public enum Readout    { Glance, Rough, Exact }
    public enum Stall
    {
        None, NoFuel, NoWind, NoRoof, Smoke, NoFire, Biome, Crowded, NoRoot, Off,
        Exposed,
    }

    public static class TimeText
    {
        /// <summary>1:23 or 1:02:05, or – when it will never be done.
        /// Rounds up: 2:54.2 is 2:55, so we never claim a station is ready
        /// before it is.</summary>
        public static string Clock(float seconds)
        {
            if (float.IsInfinity(seconds) || float.IsNaN(seconds)) return "–";
            // The small subtraction stops float noise just above a whole second from rounding up a
            // further second. For example, 174.2 gives 175, shown as 2:55.
            long total = (long)Math.Ceiling(Math.Max(0d, seconds) - 1e-3);
            long h = total / 3600, m = (total / 60) % 60, s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
        }

        /// <summary>An uncertain, rounded sentence fragment. count is the number to
        /// speak when the span is Minutes or Hours.</summary>
        public static RoughSpan Rough(float seconds, out int count)
        {
            count = 0;
            if (float.IsInfinity(seconds) || float.IsNaN(seconds)) return RoughSpan.Never;
            if (seconds < 10f) return RoughSpan.Moment;
            if (seconds < 45f) return RoughSpan.UnderMinute;
            if (seconds < 90f) return RoughSpan.AboutMinute;
            if (seconds < 570f)
            {
                // Between 90 and 570 s the count is whole minutes, at least 2. For example, 540 s
                // gives 9.
                count = Math.Max(2, (int)Math.Round(seconds / 60f, MidpointRounding.AwayFromZero));
                return RoughSpan.Minutes;
            }
            if (seconds < 3150f)
            {
                // Between 570 and 3150 s the count is rounded to five minutes, at least 10. For
                // example, 1000 s gives 15, and 570 s gives 10.
                count = Math.Max(10, 5 * (int)Math.Round(seconds / 300f, MidpointRounding.AwayFromZero));
                return RoughSpan.Minutes;
            }
            // From 3150 s on the count is whole hours, at least 1. For example, 3150 s gives 1.
            count = Math.Max(1, (int)Math.Round(seconds / 3600f, MidpointRounding.AwayFromZero));
            return RoughSpan.Hours;
        }
    }
    public enum RoughSpan { Moment, UnderMinute, AboutMinute, Minutes, Hours, Never }
}
