using System.Collections.Generic;
using System.Text;
using Hourglass.Audio;
using Hourglass.Core;
using Hourglass.Visual;
using Jotunn.Managers;
using UnityEngine;

namespace Hourglass.Gameplay
{
    /// <summary>
    /// The piece: shows a nearby station's remaining time as sand, turns over
    /// when a cycle completes and chimes on events. The watched station is
    /// pinned in the piece's own ZDO.
    /// </summary>
    public class HourglassPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>The synced key the pinned furniture's place is stored under; ZPinPrefab its prefab.</summary>
        public static readonly int ZPin = "hg_pin".GetStableHashCode();
        /// <summary>
        /// Prefab hash 0 means no pin. The position alone cannot tell this, because Vector3.zero is
        /// a valid place.
        /// </summary>
        public static readonly int ZPinPrefab = "hg_pinprefab".GetStableHashCode();

        public static readonly List<HourglassPiece> All = new List<HourglassPiece>();

        /// <summary>Within this of the saved place, the station there is the pinned one.</summary>
        private const float PinTolerance = 0.3f;
        private const float ScanEvery = 2f;

        /// <summary>Seconds between reads of the watched station.</summary>
        private const float ReadEvery = 0.25f;

        /// <summary>Variant prefab name; an unknown one falls back to the first variant.</summary>
        public string VariantPrefab;

        private ZNetView _nview;
        private Piece _piece;
        private SandglassVisual _glass;
        private Variant _variant;
        private MonoBehaviour _station;
        private readonly SandClock _clock = new SandClock();
        private List<MonoBehaviour> _near = new List<MonoBehaviour>();
        private bool _hasCycle;
        private Cycle _cycle = Cycle.Idle;
        private float _nextScan, _nextRead;

        // Counters for debugging.
        internal int Turns, Chimes;
        /// <summary>
        /// Counts what the last scan found in reach.
        /// </summary>
        internal int InReach => _near.Count;

        internal MonoBehaviour Station => _station;
        internal Cycle Current => _cycle;
        internal SandClock Clock => _clock;
        internal SandglassVisual Glass => _glass;

        // --- Unity lifecycle -------------------------------------------

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _glass = GetComponentInChildren<SandglassVisual>();
            // A missing or unknown variant name falls back to the first variant, so _variant is
            // never null.
            _variant = Variant.Get(VariantPrefab) ?? Variant.All[0];

            // Without a ZDO or a screen, Update never runs and the piece stays out of All.
            if (_nview == null || _nview.GetZDO() == null || GUIManager.IsHeadless())
            {
                enabled = false;
                return;
            }

            // The random offset spreads scans so many glasses loaded together do not all scan on
            // the same frame.
            _nextScan = Time.time + Random.Range(0.1f, 0.6f);
            // The first read comes after the first scan, so a station is chosen before it is read.
            _nextRead = _nextScan + 0.05f;
            All.Add(this);
        }
        private void OnDestroy() => All.Remove(this);

        private Vector3 Center => transform.TransformPoint(HourglassModel.GlassCenter);

        private void Update()
        {
            if (!_nview.IsValid()) return;

            float now = Time.time;
            if (now >= _nextScan) { _nextScan = now + ScanEvery; Scan(); }
            if (now >= _nextRead) { _nextRead = now + ReadEvery; Read(now); }

            _clock.Step(now, Time.deltaTime);
            if (_glass != null && !_glass.IsFlipping)
                _glass.SetProgress(_clock.Shown, _clock.Running);
        }

        /// <summary>
        /// Pick which overlapping station this clock watches: the one named by
        /// the ZDO pin; otherwise the nearest, and (owner only) record it as the pin.
        /// </summary>
        internal void Scan()
        {
            _near = Stations.FindNear(Center, Cfg.Reach.Value);
            MonoBehaviour pinned = Pinned();
            if (pinned == null && _near.Count > 0)
            {
                // The nearest is used while the pin is absent or out of reach. The pin is not
                // overwritten, so a pinned station can come back into reach.
                pinned = _near[0];
                // Record the pick only while nothing is pinned yet.
                if (!HasPin() && _nview.IsOwner()) Pin(pinned);
            }
            if (pinned != _station) Watch(pinned);
        }

        private bool HasPin() => _nview.GetZDO().GetInt(ZPinPrefab, 0) != 0;

        /// <summary>The pinned station in reach, found by the prefab and position saved in the ZDO.</summary>
        private MonoBehaviour Pinned()
        {
            ZDO zdo = _nview.GetZDO();
            int prefab = zdo.GetInt(ZPinPrefab, 0);
            if (prefab == 0) return null;
            Vector3 saved = zdo.GetVec3(ZPin, Vector3.zero);
            foreach (MonoBehaviour c in _near)
            {
                ZNetView nv = c.GetComponentInParent<ZNetView>();
                // Both the prefab and the position must match, because two stations of one kind
                // can stand side by side.
                if (nv != null && nv.IsValid() && nv.GetZDO().GetPrefab() == prefab
                    && Vector3.Distance(nv.transform.position, saved) <= PinTolerance)
                    return c;
            }
            return null;
        }

        private void Pin(MonoBehaviour station)
        {
            ZNetView nv = station.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            _nview.GetZDO().Set(ZPin, nv.transform.position);
            _nview.GetZDO().Set(ZPinPrefab, nv.GetZDO().GetPrefab());
        }

        /// <summary>What the pin now watches. The clock restarts from that station's next read.</summary>
        private void Watch(MonoBehaviour station)
        {
            _station = station;
            // This clears _hasCycle, so switching station does not chime from comparing two
            // different stations.
            _hasCycle = false;
            _clock.Reset();
            // Time.time is always at least 0, so the next Update reads at once.
            _nextRead = 0f; // read immediately
        }

        /// <summary>Read the watched station and let the clock decide where the sand is.</summary>
        internal void Read(float now)
        {
            if (_station == null || !Stations.TryRead(_station, out Cycle cycle))
            {
                // This resets only once. The check on ReferenceEquals catches a destroyed Unity
                // object, which == already reports as null, so Watch(null) is not repeated every
                // read.
                if (!ReferenceEquals(_station, null) || _hasCycle) Watch(null);
                cycle = Cycle.Idle;
            }

            // Progress per second, and how far a single read may move the sand.
            float rate = cycle.State == CycleState.Running && cycle.Total > 0f
                ? cycle.Rate / cycle.Total : 0f;
            // The largest jump one read may take is at least one read period of progress, at no
            // less than 0.05 rate.
            float jump = cycle.Total > 0f
                ? Mathf.Max(cycle.Tick, ReadEvery) * Mathf.Max(cycle.Rate, 0.05f) / cycle.Total : 0f;

            bool flip = _clock.Read(now, cycle.Fraction, rate, jump);

            Vector3 pos = Center;
            if (flip && _glass != null)
            {
                _glass.PlayFlip(0.9f);
                Turns++;
                if (Cfg.TurnSound.Value) Sounds.Play(Sounds.Id.Turn, pos);
            }

            // Chime: a timed cycle (not a burn) has ended, or more items became ready.
            if (_hasCycle)
            {
                // A burn ends by running out, which is not a finish, so it does not chime.
                bool ended = (_cycle.State == CycleState.Running || _cycle.State == CycleState.Paused)
                             && !_cycle.Burn && (cycle.State == CycleState.Idle || cycle.State == CycleState.Done);
                // More items ready than last read counts as a new signal. Ready going down never
                // chimes.
                bool signalled = cycle.Ready > _cycle.Ready;
                if (ended || signalled)
                {
                    Chimes++;
                    if (Cfg.Chime.Value) Sounds.Play(Sounds.Id.Chime, pos);
                }
            }

            _cycle = cycle;
            // A read without a station is no cycle, so the reset above is not repeated.
            _hasCycle = _station != null;
        }

        // --- Hoverable / Interactable ----------------------------------

        public string GetHoverName() => _piece != null ? _piece.m_name : "$hg_piece_hourglass_wood";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";

            StringBuilder sb = new StringBuilder();
            sb.Append(GetHoverName());
            if (_station == null)
            {
                sb.Append("\n<color=#b0b0b0>").Append(Lang.T("hg_none", Cfg.Reach.Value.ToString("0"))).Append("</color>");
                return Localization.instance.Localize(sb.ToString());
            }

            sb.Append('\n').Append(Lang.L(Stations.NameOf(_station)));
            if (!string.IsNullOrEmpty(_cycle.Item) && _cycle.State != CycleState.Idle)
                sb.Append(" · ").Append(Lang.L(_cycle.Item));
            sb.Append("\n<color=#e8d9b0>").Append(StateLine(_cycle, _variant.Readout, Stations.KindOf(_station).GetValueOrDefault())).Append("</color>");
            if (_near.Count > 1)
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(Lang.T("hg_next", _near.Count));
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>The state line, as its pieces; only the parts that apply go on.</summary>
        internal static string StateLine(Cycle c, Readout r, StationKind kind)
        {
            switch (c.State)
            {
                case CycleState.Idle:
                    return Lang.T(kind == StationKind.Fire || c.FuelClock ? "hg_idle_fire" : "hg_idle");
                case CycleState.Done:
                    return Lang.T(kind == StationKind.Beehive || kind == StationKind.Sap ? "hg_done_full" : "hg_done");
            }

            bool glance = r == Readout.Glance; // Glance shows no numbers
            List<string> parts = new List<string>();
            if (c.State == CycleState.Paused)
            {
                parts.Add(Lang.T("hg_stopped", Lang.T("hg_stall_" + c.Stall.ToString().ToLowerInvariant())));
                if (!glance && !c.Burn) parts.Add(Lang.Left(c.Left, r));
            }
            else if (c.Burn)
            {
                parts.Add(glance ? Lang.T("hg_burn_glance")
                    : Lang.T("hg_burn", Lang.In(c.LeftReal, r)));
            }
            else
                parts.Add(glance ? Lang.T("hg_runs") : Lang.Left(c.LeftReal, r));

            if (c.State == CycleState.Running && !glance)
            {
                // Time until everything is done.
                string other = AllDoneText(c, r, kind);
                if (other.Length > 0) parts.Add(other);

                // The fuel runs out before the cycle ends.
                if (c.FuelShort && !c.Burn)
                    parts.Add(Lang.T("hg_fuel_short",
                        string.IsNullOrEmpty(c.FuelItem) ? Lang.T("hg_fuel") : Lang.L(c.FuelItem),
                        Lang.In(c.Real(c.Fuel), r)));
            }
            else if (glance && c.State == CycleState.Running && c.Waiting > 0 && !c.FuelClock)
            {
                // Glance shows how many are waiting instead.
                parts.Add(Lang.T("hg_waiting", c.Waiting));
            }

            // A burning slot counts itself as ready, so one is taken off.
            int ready = c.Burn ? c.Ready - 1 : c.Ready;
            string burnIn = glance || c.BurnIn < 0f || c.Burn ? "" : Lang.In(c.Real(c.BurnIn), r);
            if (ready > 0)
                parts.Add(burnIn.Length == 0
                    ? Lang.T("hg_ready", ready)
                    : Lang.T("hg_ready_burn", ready, burnIn));
            parts.RemoveAll(string.IsNullOrEmpty);
            return string.Join(" · ", parts);
        }

        /// <summary>Time until all queued work is done, or empty.</summary>
        private static string AllDoneText(Cycle c, Readout r, StationKind kind)
        {
            if (c.AllDone < 0f) return "";
            string time = Lang.In(c.Real(c.AllDone), r);
            if (c.FuelClock)
                return c.Waiting > 0 ? Lang.T("hg_alldone_fire", c.Waiting, time) : "";
            if (kind == StationKind.Beehive || kind == StationKind.Sap)
                return Lang.T("hg_alldone_full", 0, time);
            return c.Waiting > 0 ? Lang.T("hg_alldone_load", c.Waiting, time) : "";
        }

        /// <summary>
        /// E cycles the watched station through those in reach, pinning the new
        /// pick.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || _nview == null || !_nview.IsValid()) return false;
            // Returning true without acting marks a ward-denied use as handled.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            Scan();
            if (_near.Count == 0)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("hg_none", Cfg.Reach.Value.ToString("0")));
                return false;
            }
            // Only one station, and it is already watched, so there is nothing to switch to.
            if (_near.Count == 1 && _station == _near[0])
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("hg_msg_only"));
                return false;
            }

            // When the watched station is not in the list, IndexOf gives -1, so the pick starts at
            // _near[0].
            int i = _near.IndexOf(_station);
            MonoBehaviour next = _near[(i + 1) % _near.Count];
            // Only the owner may write the ZDO. The claim has to come before Pin.
            _nview.ClaimOwnership();
            Pin(next);
            Watch(next);
            user.Message(MessageHud.MessageType.Center, Lang.T("hg_msg_watch", Lang.L(Stations.NameOf(next))));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
