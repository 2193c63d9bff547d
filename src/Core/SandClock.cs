using System;

namespace Hourglass.Core
{
    /// <summary>
    /// What the display draws: an ease towards the last reading from the station,
    /// extrapolated along its slope for at most AheadTicks ticks. The shown value never
    /// moves backwards, except on a turn, when it starts over from empty.
    /// </summary>
    public sealed class SandClock
    {
        /// <summary>Smallest drop of a reading below the shown value that counts as a turn.</summary>
        public const float TurnDrop = 0.04f;

        /// <summary>Gap above which the display catches up at PourSpeed instead of easing.</summary>
        public const float PourGap = 0.12f;

        /// <summary>Fraction per second used to catch up a large gap.</summary>
        public const float PourSpeed = 0.6f;

        /// <summary>Least fraction per second used to ease a small gap.</summary>
        public const float CreepSpeed = 0.15f;

        /// <summary>Ticks' worth the reading may be extrapolated ahead of itself.</summary>
        public const float AheadTicks = 1.5f;

        /// <summary>Takes a new reading. Returns true when it is a turn.</summary>
        public bool Read(float now, float fraction, float slope, float tickShare)
        {
            fraction = Cycle.Clamp01(fraction);
            bool first = !_hasReading;
            _hasReading = true;
            // The read time moves only when the value changes, so repeated equal readings keep
            // extrapolating from the first of them, up to the AheadTicks cap.
            if (first || Math.Abs(fraction - _reading) > 1e-6f) _readAt = now;
            _reading = fraction;
            _slope = Math.Max(0f, slope);
            _tick  = Math.Max(0f, tickShare);
            Running = _slope > 0f && fraction < 1f;
            // The first reading snaps the display instead of easing there from full.
            if (first) { Shown = fraction; return false; }

            // The turn threshold is the larger of TurnDrop and two tick shares, capped at 0.5.
            // This keeps a reading that lags the extrapolated display from counting as a turn.
            // With a tick share of 0.05 the threshold is 0.1.
            if (fraction < Shown - Math.Max(TurnDrop, Math.Min(0.5f, _tick * 2f)))
            {
                // A turn: the glass starts over from empty.
                Shown = 0f;
                return true;
            }
            return false;
        }

        public bool Running { get; private set; }

        /// <summary>The displayed value.</summary>
        public float Shown { get; private set; } = 1f;

        float _slope;
        float _readAt;
        float _tick;
        float _reading = 1f;
        bool  _hasReading;

        /// <summary>One display step.</summary>
        public void Step(float now, float dt)
        {
            if (!_hasReading) return;
            // The target is the reading pushed along its slope since it last changed, never more
            // than 1.5 ticks ahead. For example, reading 0.4, slope 0.02/s, 10 s elapsed and tick
            // 0.05 gives min(0.2, 0.075), so the target is 0.475.
            float src = _reading + Math.Max(0f, Math.Min((now - _readAt) * _slope, _tick * AheadTicks));
            if (src < 0f) src = 0f;
            if (src > 1f) src = 1f;
            float gap = src - Shown;
            // The display only ever rises here. Only a turn in Read lowers it.
            if (gap <= 0f) return;

            if (gap > PourGap)
            {
                Shown = Math.Min(src, Shown + PourSpeed * dt);
                return;
            }
            // The step is the largest of three rates: a share of the gap that grows with dt, the
            // station's own slope, and the creep floor. Clamping to src means it never overshoots.
            float rate = Math.Max(Math.Max(gap * Math.Min(1f, dt * 4f), _slope * dt),
                                  CreepSpeed * dt);
            Shown = Math.Min(src, Shown + rate);
        }

        public void Reset()
        {
            // The next Read counts as a first reading and snaps Shown.
            _hasReading = false;
        }
    }
}
