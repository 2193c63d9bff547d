/*
 * Finds production stations near a point and turns each one's live state into a Cycle that holds
 * progress, time left, queue, fuel and the reason for any stall. FindNear overlaps a sphere on the
 * building layers into a shared collider buffer, maps each collider to the station component that
 * owns it, keeps the nearest distance per station, and sorts fires after every other kind. TryRead
 * then picks a Read overload by the component's concrete type; most of these also read the
 * station's networked ZDO. Hits, Dist and HiveChecks are static and reused on every call, so calls
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Hourglass.Core;

namespace Hourglass.Gameplay
{
    internal static class Stations
    {
        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc, so one search sees at most 1024 colliders;
        /// FindNear logs when it fills.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[1024];

        /// <summary>
        /// Seconds copied into Cycle.Tick for each kind; BeehiveTick also sets how long HiveStall
        /// keeps a cached result.
        /// </summary>
        private const float SmelterTick = 1f;
        private const float CookingTick = 1f;
        private const float FermenterTick = 0.25f;
        private const float BeehiveTick = 10f;
        private const float SapTick = 5f;
        private const float FireTick = 2f;

        /// <summary>
        /// Zero means the mask has not been built yet, so it is computed on first use and then
        /// reused.
        /// </summary>
        private static int _mask;
        private static int Mask
        {
            get
            {
                return _mask == 0
                    ? _mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid")
                    : _mask;
            }
        }

        /// <summary>
        /// A fireplace counts only if it burns finite fuel at a positive rate, so infinite-fuel
        /// fires give null and FindNear drops them.
        /// </summary>
        public static StationKind? KindOf(MonoBehaviour c)
        {
            if (c is Smelter) return StationKind.Smelter;
            if (c is CookingStation) return StationKind.Cooking;
            if (c is Fermenter) return StationKind.Fermenter;
            if (c is Beehive) return StationKind.Beehive;
            if (c is SapCollector) return StationKind.Sap;
            Fireplace f = c as Fireplace;
            if (f != null && !f.m_infiniteFuel && f.m_secPerFuel > 0f)
                return StationKind.Fire;
            return null;
        }

        /// <summary>
        /// Walks up from the collider and returns the first kind found in a fixed order, so a
        /// hierarchy holding both a Smelter and a Fireplace yields the Smelter; a Fireplace
        /// returned here can still be rejected by KindOf.
        /// </summary>
        private static MonoBehaviour StationOf(Collider col)
        {
            MonoBehaviour s = col.GetComponentInParent<Smelter>();
            if (s == null) s = col.GetComponentInParent<CookingStation>();
            if (s == null) s = col.GetComponentInParent<Fermenter>();
            if (s == null) s = col.GetComponentInParent<Beehive>();
            if (s == null) s = col.GetComponentInParent<SapCollector>();
            if (s == null) s = col.GetComponentInParent<Fireplace>();
            return s;
        }

        /// <summary>
        /// Smallest collider distance per station for the current search; the sort comparison below
        /// reads it too.
        /// </summary>
        private static readonly Dictionary<MonoBehaviour, float> Dist = new Dictionary<MonoBehaviour, float>();
        public static List<MonoBehaviour> FindNear(Vector3 at, float reach)
        {
            Dist.Clear();
            int n = Physics.OverlapSphereNonAlloc(at, reach, Hits, Mask, QueryTriggerInteraction.Ignore);
            // A full buffer means the overlap may have hit more colliders than it could return.
            if (n == Hits.Length) HourglassPlugin.Log.LogDebug("Station search filled its buffer; some stations may be missed.");
            for (int i = 0; i < n; i++)
            {
                Collider col = Hits[i];
                // Triggers are already excluded by the query; this also drops null slots and
                // triggers.
                if (col == null || col.isTrigger) continue;
                MonoBehaviour c = StationOf(col);
                if (c == null) continue;
                if (!KindOf(c).HasValue) continue;
                ZNetView view = c.GetComponentInParent<ZNetView>();
                // Stations without a valid network view are skipped because TryRead could not read
                // them.
                if (view == null || !view.IsValid()) continue;
                float d = Vector3.Distance(at, Closest(col, at));
                float prev;
                if (!Dist.TryGetValue(c, out prev) || d < prev) Dist[c] = d;
            }
            var list = new List<MonoBehaviour>(Dist.Keys);
            list.Sort((a, b) =>
            {
                // False sorts before true, so non-fire stations come first and each group is
                // ordered by distance; a fire at 1 m follows a smelter at 3 m.
                int fire = (KindOf(a) == StationKind.Fire).CompareTo(KindOf(b) == StationKind.Fire);
                return fire != 0 ? fire : Dist[a].CompareTo(Dist[b]);
            });
            return list;
        }

        /// <summary>
        /// Collider.ClosestPoint works only for box, sphere, capsule and convex mesh colliders, so
        /// non-convex meshes and all other types fall back to the axis-aligned bounds.
        /// </summary>
        private static Vector3 Closest(Collider col, Vector3 at)
        {
            MeshCollider mc = col as MeshCollider;
            if (mc != null && !mc.convex) return col.bounds.ClosestPoint(at);
            if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider || col is MeshCollider)
                return col.ClosestPoint(at);
            return col.bounds.ClosestPoint(at);
        }

        /// <summary>
        /// Prefers the Piece name, then the component's own m_name, then the prefab name; null
        /// gives an empty string.
        /// </summary>
        public static string NameOf(MonoBehaviour c)
        {
            if (c == null) return "";
            Piece p = c.GetComponentInParent<Piece>();
            if (p != null && !string.IsNullOrEmpty(p.m_name)) return p.m_name;
            Smelter s = c as Smelter; if (s != null) return s.m_name;
            CookingStation cs = c as CookingStation; if (cs != null) return cs.m_name;
            Fermenter f = c as Fermenter; if (f != null) return f.m_name;
            Beehive b = c as Beehive; if (b != null) return b.m_name;
            SapCollector h = c as SapCollector; if (h != null) return h.m_name;
            Fireplace fp = c as Fireplace; if (fp != null) return fp.m_name;
            return Utils.GetPrefabName(c.gameObject);
        }

        /// <summary>
        /// Gives false with an Idle cycle for null input, a missing or invalid view, an unhandled
        /// type, or any exception, which is logged as a warning.
        /// </summary>
        public static bool TryRead(MonoBehaviour c, out Cycle cycle)
        {
            cycle = Cycle.Idle;
            if (c == null) return false;
            ZNetView view = c.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            try
            {
                Smelter s = c as Smelter;
                if (s != null) { cycle = Read(s, view.GetZDO()); return true; }
                CookingStation cs = c as CookingStation;
                if (cs != null) { cycle = Read(cs); return true; }
                Fermenter f = c as Fermenter;
                if (f != null) { cycle = Read(f, view.GetZDO()); return true; }
                Beehive b = c as Beehive;
                if (b != null) { cycle = Read(b, view.GetZDO()); return true; }
                SapCollector h = c as SapCollector;
                if (h != null) { cycle = Read(h, view.GetZDO()); return true; }
                Fireplace fp = c as Fireplace;
                if (fp != null) { cycle = Read(fp, view.GetZDO()); return true; }
            }
            catch (Exception e)
            {
                HourglassPlugin.Log.LogWarning("Could not read " + Utils.GetPrefabName(c.gameObject) + ": " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the shared item name, or an empty string for null.
        /// </summary>
        private static string ItemName(ItemDrop d) { return d != null ? d.m_itemData.m_shared.m_name : ""; }

        // --- Smelter -------------------------------------------------------
        //
        // A smelter without an ore queue either runs on fuel alone (no source
        // conversion) or counts its fuel down as the clock.
        private static Cycle Read(Smelter s, ZDO z)
        {
            if (s.m_maxOre == 0 && !s.m_noSourceConversion) return ReadFuelClock(s);
            if (s.m_maxOre == 0) return ReadFuelOnly(s);
            int queue = s.GetQueueSize();
            string q = s.GetQueuedOre();
            // An empty queue reads as Idle even when fuel is loaded.
            if (queue <= 0 || string.IsNullOrEmpty(q)) return Cycle.Idle;
            var ore = s.GetItemConversion(q);
            // Example: queue 3, 30 s per product and a bake timer of 10 give Waiting 2 and AllDone
            // 3*30-10 = 80; Rate is the windmill's power output when there is a windmill.
            var c = new Cycle
            {
                State = CycleState.Running,
                Total = s.m_secPerProduct,
                Elapsed = s.GetBakeTimer(),
                Rate = s.m_windmill != null ? s.m_windmill.GetPowerOutput() : 1f,
                Tick = SmelterTick,
                Item = ItemName(ore != null ? ore.m_from : null),
                Waiting = Math.Max(0, queue - 1),
                AllDone = Math.Max(0f, queue * s.m_secPerProduct - s.GetBakeTimer()),
                Fuel = -1f,
                FuelItem = ItemName(s.m_fuelItem)
            };
            // Fuel stays -1 for smelters with no fuel slot; e.g. 4 fuel at 15 s per unit gives 60
            // s.
            if (s.m_maxFuel > 0) { c.Fuel = s.GetFuel() * FuelSeconds(s); }
            return Stalled(s, c);
        }

        /// <summary>
        /// Seconds one fuel unit lasts; 30 s per product at 2 fuel per product gives 15 s, and 0
        /// fuel per product gives 0 rather than dividing.
        /// </summary>
        private static float FuelSeconds(Smelter s)
        {
            return s.m_fuelPerProduct > 0 ? s.m_secPerProduct / s.m_fuelPerProduct : 0f;
        }

        /// <summary>
        /// The first matching reason wins, in this order: no fuel, no roof, blocked smoke, no wind.
        /// Windmill output at or below 0.001 counts as no wind, and any stall pauses the cycle and
        /// zeroes its rate.
        /// </summary>
        private static Cycle Stalled(Smelter s, Cycle c)
        {
            if (s.m_maxFuel > 0 && s.GetFuel() <= 0f) c.Stall = Stall.NoFuel;
            else if (s.m_requiresRoof && !s.m_haveRoof) c.Stall = Stall.NoRoof;
            else if (s.m_blockedSmoke) c.Stall = Stall.Smoke;
            else if (s.m_windmill != null && c.Rate <= 0.001f) c.Stall = Stall.NoWind;
            if (c.Stall != Stall.None) { c.State = CycleState.Paused; c.Rate = 0f; }
            return c;
        }

        private static Cycle ReadFuelOnly(Smelter s)
        {
            if (s.m_maxFuel > 0 && s.GetFuel() <= 0f) return Cycle.Idle;
            // -1 marks a smelter with no fuel storage, whose run time cannot be bounded.
            float left = s.m_maxFuel > 0 ? s.GetFuel() * FuelSeconds(s) : -1f;
            var c = new Cycle
            {
                State = CycleState.Running,
                Total = s.m_secPerProduct,
                Elapsed = s.GetBakeTimer(),
                Rate = 1f,
                Tick = SmelterTick,
                Item = ItemName(s.GetItemConversion("") != null ? s.GetItemConversion("").m_to : null),
                Waiting = s.m_fuelPerProduct > 0 ? Math.Max(0, (int)(s.GetFuel() / s.m_fuelPerProduct) - 1) : 0,
                AllDone = left,
                Fuel = -1f,
                FuelItem = ItemName(s.m_fuelItem)
            };
            return Stalled(s, c);
        }

        /// <summary>
        /// Treats each fuel unit as one cycle of FuelSeconds length.
        /// </summary>
        private static Cycle ReadFuelClock(Smelter s)
        {
            float fuel = s.GetFuel();
            float sec = FuelSeconds(s);
            // Near-empty fuel or zero seconds per unit reads as Idle.
            if (fuel <= 0.0001f || sec <= 0f) return Cycle.Idle;
            // Rounds the fuel up to whole units; the 0.0001 tolerance keeps float noise such as
            // 3.00001 from counting as 4. With fuel 2.4, whole is 3, Elapsed is 0.6 units' worth
            // and Waiting is 2.
            float whole = (float)Math.Ceiling(fuel - 0.0001f);
            var c = new Cycle
            {
                State = CycleState.Running,
                FuelClock = true,
                Total = sec,
                Elapsed = Math.Max(0f, whole - fuel) * sec,
                Rate = 1f,
                Tick = SmelterTick,
                Item = ItemName(s.m_fuelItem),
                Waiting = Math.Max(0, (int)whole - 1),
                AllDone = fuel * sec,
                Fuel = -1f
            };
            return Stalled(s, c);
        }

        // --- CookingStation ------------------------------------------------
        private static Cycle Read(CookingStation cs)
        {
            // The fire counts as lit if a required fire is burning, or if fuel remains and is
            // spent either while empty or on uncooked items; a station with neither flag set
            // counts as unlit.
            bool fire = (cs.m_requireFire && cs.IsFireLit()) ||
                (cs.m_useFuel && cs.GetFuel() > 0f && (cs.m_useFueldWhileEmpty || cs.HaveUncookedItem()));
            // least tracks the shortest time left in any slot, most the longest remaining raw
            // cook, and burnIn the soonest burn.
            float least = float.MaxValue;
            float most = -1f;
            float burnIn = float.MaxValue;
            int raw = 0;
            int done = 0;
            var best = Cycle.Idle;
            bool any = false;
            for (int i = 0; i < cs.m_slots.Length; i++)
            {
                string item; float timer; CookingStation.Status status; bool halted;
                cs.GetSlot(i, out item, out timer, out status, out halted);
                if (string.IsNullOrEmpty(item) || status == CookingStation.Status.Burnt) continue;
                var conv = cs.GetItemConversion(item);
                if (conv == null || conv.m_cookTime <= 0f) continue;
                // A slot is raw only while NotDone and holding the conversion's source prefab;
                // anything else is a cooked item and counts toward Ready.
                bool cook = status == CookingStation.Status.NotDone && conv.m_from != null && item == conv.m_from.name;
                float total = conv.m_cookTime;
                if (cook) { raw++; most = Math.Max(most, total - timer); }
                else
                {
                    done++;
                    // A slot idled past 2 * cookTime is Burnt.
                    if (!cs.m_canOvercookItems) continue;
                    // With a 20 s cook time and a timer of 30, the item burns in 2*20-30 = 10 s.
                    burnIn = Math.Min(burnIn, 2f * total - timer);
                }
                // For cooked items, progress measures the run toward burning, so left equals the
                // burnIn value from the example above, 10 s.
                float elapsed = cook ? timer : timer - total;
                float left = total - elapsed;
                // The slot with the least time left is shown; on a tie the earlier slot stays.
                if (left >= least) continue;
                least = left; any = true;
                best = new Cycle
                {
                    State = CycleState.Running,
                    Total = total,
                    Elapsed = Mathf.Max(0f, elapsed),
                    Rate = 1f,
                    Tick = CookingTick,
                    Burn = !cook,
                    Item = ItemName(cook ? conv.m_from : conv.m_to)
                };
            }
            // any stays false when every slot is empty, burnt, unconvertible, or cooked on a
            // station that cannot overcook.
            if (!any)
            {
                // Nothing left to cook must not render as an empty station.
                if (done == 0) return Cycle.Idle;
                return new Cycle
                {
                    State = CycleState.Done, Ready = done, AllDone = -1f, Fuel = -1f,
                    BurnIn = -1f, Item = ""
                };
            }
            // The shown slot is left out of the waiting count only when it is raw.
            best.Waiting = best.Burn ? raw : raw - 1;
            // Example: raw slots with 5 s and 12 s left show the 5 s slot, with Waiting 1 and
            // AllDone 12.
            best.AllDone = best.Waiting > 0 ? most : -1f;
            best.Ready = done;
            best.BurnIn = burnIn < float.MaxValue ? burnIn : -1f;
            best.Fuel = cs.m_useFuel ? cs.GetFuel() * cs.m_secPerFuel : -1f;
            best.FuelItem = ItemName(cs.m_fuelItem);
            // An unlit station pauses, blaming fuel on fuel-burning stations and fire otherwise.
            if (!fire)
            {
                best.State = CycleState.Paused;
                best.Stall = cs.m_useFuel ? Stall.NoFuel : Stall.NoFire;
                best.Rate = 0f;
            }
            return best;
        }

        // --- Fermenter -----------------------------------------------------
        private static Cycle Read(Fermenter f, ZDO z)
        {
            // An empty fermenter or a negative fermentation time reads as Idle, and one past its
            // duration reads as Done.
            if (f.GetContent() == 0) return Cycle.Idle;
            double t = f.GetFermentationTime();
            if (t < 0) return Cycle.Idle;
            if (t > f.m_fermentationDuration)
                return new Cycle { State = CycleState.Done, AllDone = -1f, Fuel = -1f, Item = f.GetContentName() };
            var c = new Cycle
            {
                State = CycleState.Running,
                Total = f.m_fermentationDuration,
                Elapsed = (float)t,
                Rate = 1f,
                Tick = FermenterTick,
                Item = f.GetContentName(),
                AllDone = -1f,
                Fuel = -1f
            };
            // A missing roof is reported as NoRoof; a roofed but exposed fermenter is reported as
            // Exposed.
            if (!f.m_hasRoof || f.m_exposed)
            {
                c.State = CycleState.Paused;
                c.Stall = f.m_hasRoof ? Stall.Exposed : Stall.NoRoof;
                c.Rate = 0f;
            }
            return c;
        }

        // --- Beehive -------------------------------------------------------
        private static Cycle Read(Beehive b, ZDO z)
        {
            int lv = b.GetHoneyLevel();
            // A full hive reads as Done whatever its stall state.
            if (lv >= b.m_maxHoney)
                return new Cycle { State = CycleState.Done, AllDone = -1f, Fuel = -1f, Item = ItemName(b.m_honeyItem) };
            float elapsed = z.GetFloat(ZDOVars.s_product, 0f);
            Stall stall = HiveStall(b);
            // A stalled hive shows only its stored progress, with no time added since the last
            // update.
            if (stall == Stall.None)
            {
                long ticks = z.GetLong(ZDOVars.s_lastTime, 0L);
                // While producing, time since the stored last update is added, so the shown progress
                // follows the real clock between the hive's updates. Ticks are DateTime ticks.
                if (ticks > 0) elapsed += (float)Math.Max(0.0, (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds);
            }
            // Elapsed is clamped to one unit, but AllDone uses the unclamped value; with max 4,
            // level 1, 1200 s per unit and elapsed 300, AllDone is 3*1200-300 = 3300.
            var c = new Cycle
            {
                State = CycleState.Running,
                Total = b.m_secPerUnit,
                Elapsed = Math.Min(elapsed, b.m_secPerUnit),
                Rate = 1f,
                Tick = BeehiveTick,
                Item = ItemName(b.m_honeyItem),
                AllDone = Math.Max(0f, (b.m_maxHoney - lv) * b.m_secPerUnit - elapsed),
                Fuel = -1f,
                Stall = stall
            };
            if (stall != Stall.None) { c.State = CycleState.Paused; c.Rate = 0f; }
            return c;
        }

        // CheckBiome and HaveFreeSpace run at most once per beehive tick for each hive.
        private static readonly Dictionary<Beehive, Tuple<float, Stall>> HiveChecks = new Dictionary<Beehive, Tuple<float, Stall>>();
        /// <summary>
        /// A result is reused until BeehiveTick seconds of Time.time have passed; the biome check
        /// runs before the free-space check.
        /// </summary>
        private static Stall HiveStall(Beehive b)
        {
            float now = Time.time;
            Tuple<float, Stall> c;
            if (HiveChecks.TryGetValue(b, out c) && now - c.Item1 < BeehiveTick) return c.Item2;
            Stall s = !b.CheckBiome() ? Stall.Biome : !b.HaveFreeSpace() ? Stall.Crowded : Stall.None;
            // Above 64 entries, hives destroyed since caching (which compare equal to null) are
            // removed before the new entry is added.
            if (HiveChecks.Count > 64)
            {
                var dead = new List<Beehive>();
                foreach (var k in HiveChecks.Keys) if (k == null) dead.Add(k);
                foreach (var k in dead) HiveChecks.Remove(k);
            }
            HiveChecks[b] = new Tuple<float, Stall>(now, s);
            return s;
        }

        private static Cycle Read(SapCollector s, ZDO z)
        {
            int lv = s.GetLevel();
            // A full collector reads as Done.
            if (lv >= s.m_maxLevel)
                return new Cycle { State = CycleState.Done, AllDone = -1f, Fuel = -1f, Item = ItemName(s.m_spawnItem) };
            // Unlike the beehive, no real-clock time is added to the stored progress.
            float elapsed = z.GetFloat(ZDOVars.s_product, 0f);
            var c = new Cycle
            {
                State = CycleState.Running,
                Total = s.m_secPerUnit,
                Elapsed = elapsed,
                Rate = 1f,
                Tick = SapTick,
                Item = ItemName(s.m_spawnItem),
                AllDone = Math.Max(0f, (s.m_maxLevel - lv) * s.m_secPerUnit - elapsed),
                Fuel = -1f
            };
            // The collector's own root is used when set; otherwise the code searches at the
            // collector's position, and the sap run pauses if no root is found or the root cannot
            // drain one unit.
            ResourceRoot root = s.m_root != null ? s.m_root : FindRoot(s.transform.position);
            if (root == null || !root.CanDrain(1f))
            {
                c.State = CycleState.Paused;
                c.Stall = Stall.NoRoot;
                c.Rate = 0f;
            }
            return c;
        }

        private static ResourceRoot FindRoot(Vector3 at)
        {
            // Searches every layer within 0.2 units and returns the first collider whose parents
            // include a ResourceRoot.
            foreach (Collider col in Physics.OverlapSphere(at, 0.2f))
            {
                ResourceRoot r = col.GetComponentInParent<ResourceRoot>();
                if (r != null) return r;
            }
            return null;
        }
        // --- Fireplace -----------------------------------------------------
        private static Cycle Read(Fireplace fp, ZDO z)
        {
            // Fuel is read from the networked ZDO, then run through the same whole-unit clock as
            // ReadFuelClock: fuel 1.5 at 60 s per fuel gives whole 2, Elapsed 30, Waiting 1 and
            // AllDone 90.
            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel <= 0.0001f) return Cycle.Idle;
            float whole = (float)Math.Ceiling(fuel - 0.0001f);
            var c = new Cycle
            {
                State = CycleState.Running,
                FuelClock = true,
                Total = fp.m_secPerFuel,
                Elapsed = Math.Max(0f, whole - fuel) * fp.m_secPerFuel,
                Rate = 1f,
                Tick = FireTick,
                Item = ItemName(fp.m_fuelItem),
                Waiting = Math.Max(0, (int)whole - 1),
                AllDone = fuel * fp.m_secPerFuel,
                Fuel = -1f
            };
            // A fire holding fuel but not burning is paused with the Off stall.
            if (!fp.IsBurning())
            {
                c.State = CycleState.Paused;
                c.Stall = Stall.Off;
                c.Rate = 0f;
            }
            return c;
        }
    }
}
