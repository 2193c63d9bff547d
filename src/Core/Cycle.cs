using System;

namespace Hourglass.Core
{
    public enum CycleState { Idle, Running, Paused, Done }

    public struct Cycle
    {
        public CycleState State;
        public Stall Stall;

        /// <summary>What takes the time, in station-seconds.</summary>
        public float Total;

        /// <summary>Station-seconds consumed.</summary>
        public float Elapsed;

        /// <summary>Station-seconds per real second, 0 when stalled.</summary>
        public float Rate;

        public float Tick;

        public bool Burn;

        public float BurnIn;

        public bool FuelClock;

        /// <summary>Time span of the whole remaining work, -1 when there isn't one.</summary>
        public float AllDone;

        /// <summary>Seconds of fuel left in it. -1 when the station doesn't burn.</summary>
        public float Fuel;

        /// <summary>Human-readable fuel. Empty otherwise.</summary>
        public string FuelItem;
        public int   Ready;
        public string Item;
        public int    Waiting;

        /// <summary>0..1 fraction, 1 once it's done or idle.</summary>
        public float Fraction
        {
            get
            {
                // Idle, Done and a non-positive Total all read as full, so a zero-length craft
                // never divides by zero.
                if (State == CycleState.Idle || State == CycleState.Done || Total <= 0f) return 1f;
                return Clamp01(Elapsed / Total);
            }
        }

        /// <summary>Station-seconds left in the craft.</summary>
        public float Left => Math.Max(0f, Total - Elapsed);

        /// <summary>Real seconds until it's done. +infinity when stalled.</summary>
        public float LeftReal => Real(Left);

        /// <summary>Station-seconds as real time at the current rate.</summary>
        public float Real(float stationSeconds)
            => Rate > 0.0001f ? stationSeconds / Rate : float.PositiveInfinity;

        /// <summary>
        /// Fuel of -1 means no burning and is never short. Otherwise fuel is short when it ends
        /// more than half a second before the work does, using Left when AllDone is -1. For
        /// example, Fuel 10 and Left 12 gives 10 &lt; 11.5, so it is short.
        /// </summary>
        public bool FuelShort => Fuel >= 0f && Fuel < (AllDone >= 0f ? AllDone : Left) - 0.5f;

        /// <summary>
        /// The -1 sentinels keep FuelShort false and mark "no span". Item is empty rather than
        /// null.
        /// </summary>
        public static Cycle Idle => new Cycle { State = CycleState.Idle, AllDone = -1f, Fuel = -1f, BurnIn = -1f, Item = "" };

        public static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
    }
}
