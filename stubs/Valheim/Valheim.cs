// Stands in for Valheim's own classes (assembly_valheim, global namespace) as far as the plug-in
// and its self test use them. The network objects, the stations and the texts behave for real;
// the world-tour members (menu, profile, camera, HUD, placement) are plain fields and no-ops.
// Vanilla.StartWorld builds the small set of vanilla content the plug-in names.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A fixed string hash (FNV-1a, 32 bit), the same in every run and process.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

// ---------------------------------------------------------------- network objects

/// <summary>The synced ZDO keys the stations and the plug-in use.</summary>
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    /// <summary>A fire's state: 1 (or unset) burning, 0 put out.</summary>
    public static readonly int s_state = "state".GetStableHashCode();
}

/// <summary>
/// A networked object's data: values by key hash and the prefab hash. Numbers convert between
/// int, long and float on reading; a missing key gives the default.
/// </summary>
public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly int _prefab;

    public ZDO(int prefab) { _prefab = prefab; }

    public int GetPrefab() => _prefab;

    public void Set(int key, int value) => _values[key] = value;
    public void Set(int key, long value) => _values[key] = value;
    public void Set(int key, float value) => _values[key] = value;
    public void Set(int key, string value) => _values[key] = value;
    public void Set(int key, Vector3 value) => _values[key] = value;

    public int GetInt(int key, int defaultValue = 0) => Number(key, out double v) ? (int)v : defaultValue;
    public long GetLong(int key, long defaultValue = 0L) => Number(key, out double v) ? (long)v : defaultValue;
    public float GetFloat(int key, float defaultValue = 0f) => Number(key, out double v) ? (float)v : defaultValue;
    public string GetString(int key, string defaultValue = "") => _values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    public Vector3 GetVec3(int key, Vector3 defaultValue) => _values.TryGetValue(key, out object v) && v is Vector3 p ? p : defaultValue;

    private bool Number(int key, out double value)
    {
        value = 0;
        if (!_values.TryGetValue(key, out object v)) return false;
        if (v is int i) value = i;
        else if (v is long l) value = l;
        else if (v is float f) value = f;
        else return false;
        return true;
    }
}

/// <summary>
/// Gives a live object its ZDO on Awake (unless m_forceDisableInit, as for a placement ghost).
/// There is no other peer: every ZDO is this one's own.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    private ZDO _zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        _zdo = new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());
    }

    private void OnDestroy() => _zdo = null;

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null;
    public void ClaimOwnership() { }

    /// <summary>Ends the ZDO at once and destroys the object.</summary>
    public void Destroy()
    {
        _zdo = null;
        Object.Destroy(gameObject);
    }
}

/// <summary>The network clock: m_netTime in seconds, advanced by each frame's time.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Starts ten days in, so times a little in the past are valid DateTimes.</summary>
    public double m_netTime = 864000.0;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
}

/// <summary>The prefabs by name; adding a GameObject to m_prefabs registers it.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}

/// <summary>The item prefabs by name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
}

// ---------------------------------------------------------------- items and pieces

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    public bool GetPieceIndex(Piece p, out int index, out Piece.PieceCategory category)
    {
        index = p != null ? m_pieces.IndexOf(p.gameObject) : -1;
        category = p != null ? p.m_category : Piece.PieceCategory.Misc;
        return index >= 0;
    }

    public void SetCategory(Piece.PieceCategory category) { }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_allowedInDungeons;
}

public class CraftingStation : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_supports = true;
    public GameObject[] m_fragmentRoots;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// ---------------------------------------------------------------- characters

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
}

public class Character : MonoBehaviour
{
    /// <summary>Stand-in: the text of the last Message shown to this character (null before any).</summary>
    public string LastMessage { get; private set; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => LastMessage = msg;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return item != null;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item == m_rightItem) m_rightItem = null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item == m_rightItem;
}

/// <summary>
/// The local player. Only the message, the inventory and the equipped tool's piece table do
/// something; placement, camera and hover are plain fields and no-ops.
/// </summary>
public class Player : Humanoid
{
    public enum PlacementStatus { Valid }

    public static Player m_localPlayer;

    public Rigidbody m_body;
    public Transform m_eye;
    public bool m_noPlacementCost;
    public int m_placeRotation;
    public int m_placeRayMask;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public float m_lookPitch;

    private readonly Inventory _inventory = new Inventory();

    /// <summary>The build table of the equipped tool, null without one.</summary>
    public PieceTable m_buildPieces => m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;

    private void Awake()
    {
        m_eye = transform;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    public void UpdateAvailablePiecesList() { }
    public bool IsTeleporting() => false;
    public void SetGodMode(bool godMode) { }
    public void SetGhostMode(bool ghostmode) { }
    public Inventory GetInventory() => _inventory;
    public void SetSelectedPiece(int index) { }
    public void UpdatePlacementGhost(bool flashGuardStone) { }
    public bool TryPlacePiece(Piece piece) => false;
    public void SetLookDir(Vector3 dir) { }
    public void UpdateEyeRotation() { }
    /// <summary>Nothing is hovered without the game's camera and ray.</summary>
    public GameObject GetHoverObject() => null;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    /// <summary>An item by its $token name (or by prefab name with isPrefabName), null when not carried.</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        _items.Find(i => isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name);

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        _items.Add(new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_dropPrefab = prefab });
        return true;
    }
}

/// <summary>Wards: none here, so access is always allowed.</summary>
public class PrivateArea : MonoBehaviour
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

// ---------------------------------------------------------------- stations

/// <summary>
/// Stand-in for the game's cover test: the share of 25 rays (up, 16 around, 8 slanting up) from a
/// point that meet a solid collider of another object within 3 m, found against collider bounds.
/// roof is whether the ray straight up is blocked.
/// </summary>
internal static class Cover
{
    private const float Range = 3f;
    private const float Step = 0.25f;
    private static readonly Vector3[] Rays = MakeRays();

    public static float Get(Vector3 at, Transform self, out bool roof)
    {
        roof = false;
        var near = new List<Collider>();
        foreach (Collider c in Physics.OverlapSphere(at, Range))
            if (c != null && !c.isTrigger && c.transform.root != self.root) near.Add(c);
        if (near.Count == 0) return 0f;
        int blocked = 0;
        for (int r = 0; r < Rays.Length; r++)
        {
            if (!Blocked(near, at, Rays[r])) continue;
            blocked++;
            if (r == 0) roof = true;
        }
        return blocked / (float)Rays.Length;
    }

    private static bool Blocked(List<Collider> near, Vector3 at, Vector3 dir)
    {
        for (float d = Step; d <= Range; d += Step)
            foreach (Collider c in near)
                if (c.bounds.Contains(at + dir * d)) return true;
        return false;
    }

    private static Vector3[] MakeRays()
    {
        var rays = new List<Vector3> { Vector3.up };
        for (int i = 0; i < 16; i++) rays.Add(Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward);
        for (int i = 0; i < 8; i++) rays.Add(Quaternion.Euler(-45f, i * 45f, 0f) * Vector3.forward);
        return rays.ToArray();
    }
}

public class Windmill : MonoBehaviour
{
    /// <summary>Stand-in: the power it gives, 0..1.</summary>
    public float m_power = 1f;

    public float GetPowerOutput() => m_power;
}

public class SmokeSpawner : MonoBehaviour { }

/// <summary>
/// Smelter, kiln, hot tub: an ore queue ("item0".. and s_queued), fuel and bake timer in the ZDO.
/// Update bakes the head of the queue while fuel, roof, smoke and wind allow, burning
/// m_fuelPerProduct over each m_secPerProduct; a done product drops its ore. With no ore slots
/// it burns its fuel as the clock (m_noSourceConversion off) or makes products from fuel alone.
/// </summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public bool m_noSourceConversion;
    public Windmill m_windmill;
    public bool m_requiresRoof;
    public bool m_haveRoof;
    /// <summary>Plain: set it to block the smoke (the smelter then stands still).</summary>
    public bool m_blockedSmoke;
    public SmokeSpawner m_smokeSpawner;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView _nview;
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
    private static int ItemKey(int i) => ("item" + i).GetStableHashCode();

    private void Awake() => _nview = GetComponent<ZNetView>();

    public int GetQueueSize() => Zdo?.GetInt(ZDOVars.s_queued) ?? 0;
    public string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString(ItemKey(0)) : "";
    public float GetBakeTimer() => Zdo?.GetFloat(ZDOVars.s_bakeTimer) ?? 0f;
    public void SetBakeTimer(float t) => Zdo?.Set(ZDOVars.s_bakeTimer, t);
    public float GetFuel() => Zdo?.GetFloat(ZDOVars.s_fuel) ?? 0f;
    public void SetFuel(float fuel) => Zdo?.Set(ZDOVars.s_fuel, fuel);

    /// <summary>The conversion of an ore (prefab name); "" gives the first one of a fuel-only smelter.</summary>
    public ItemConversion GetItemConversion(string itemName)
    {
        if (string.IsNullOrEmpty(itemName))
            return m_noSourceConversion && m_conversion.Count > 0 ? m_conversion[0] : null;
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    /// <summary>Puts an ore (prefab name) at the end of the queue; effects are not played.</summary>
    public void QueueOre(string name, bool effects)
    {
        ZDO z = Zdo;
        if (z == null) return;
        int n = GetQueueSize();
        z.Set(ItemKey(n), name);
        z.Set(ZDOVars.s_queued, n + 1);
    }

    private void RemoveOneOre()
    {
        ZDO z = Zdo;
        int n = GetQueueSize();
        if (n <= 0) return;
        for (int i = 1; i < n; i++) z.Set(ItemKey(i - 1), z.GetString(ItemKey(i)));
        z.Set(ItemKey(n - 1), "");
        z.Set(ZDOVars.s_queued, n - 1);
    }

    private void Update()
    {
        ZDO z = Zdo;
        if (z == null || !_nview.IsOwner()) return;
        if (m_requiresRoof) Cover.Get(transform.position + Vector3.up, transform, out m_haveRoof);
        if ((m_requiresRoof && !m_haveRoof) || m_blockedSmoke) return;
        float dt = Time.deltaTime * (m_windmill != null ? m_windmill.GetPowerOutput() : 1f);
        if (dt <= 0f) return;
        float fuel = GetFuel();
        float burn = m_fuelPerProduct > 0 && m_secPerProduct > 0f ? dt * m_fuelPerProduct / m_secPerProduct : 0f;
        if (m_maxOre == 0 && !m_noSourceConversion)
        {
            // The fuel itself is the clock (hot tub).
            if (fuel > 0f) SetFuel(Mathf.Max(0f, fuel - burn));
            return;
        }
        if (m_maxOre > 0 && GetQueueSize() <= 0) return;
        if (m_maxFuel > 0)
        {
            if (fuel <= 0f) return;
            SetFuel(Mathf.Max(0f, fuel - burn));
        }
        float t = GetBakeTimer() + dt;
        if (t >= m_secPerProduct)
        {
            t = 0f;
            if (m_maxOre > 0) RemoveOneOre();
        }
        SetBakeTimer(t);
    }
}

/// <summary>
/// Spit and oven: slots in the ZDO (item prefab name, cook timer, status, halted). Update advances
/// the slots while heated (a burning Fireplace within m_fireCheckRadius, or its own fuel): raw
/// turns Done at m_cookTime, Done turns Burnt at twice that when it can overcook. A halted slot
/// does not advance.
/// </summary>
public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 0.75f;
    public bool m_useFuel;
    public bool m_useFueldWhileEmpty;
    public bool m_canOvercookItems = true;
    public float m_secPerFuel = 5000f;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView _nview;
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    private void Awake() => _nview = GetComponent<ZNetView>();

    public float GetFuel() => Zdo?.GetFloat(ZDOVars.s_fuel) ?? 0f;

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool halted)
    {
        ZDO z = Zdo;
        string k = "slot" + slot;
        itemName = z != null ? z.GetString(k.GetStableHashCode()) : "";
        cookedTime = z != null ? z.GetFloat((k + "_time").GetStableHashCode()) : 0f;
        status = z != null ? (Status)z.GetInt((k + "_status").GetStableHashCode()) : Status.NotDone;
        halted = z != null && z.GetInt((k + "_halted").GetStableHashCode()) != 0;
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool halted)
    {
        ZDO z = Zdo;
        if (z == null) return;
        string k = "slot" + slot;
        z.Set(k.GetStableHashCode(), itemName ?? "");
        z.Set((k + "_time").GetStableHashCode(), cookedTime);
        z.Set((k + "_status").GetStableHashCode(), (int)status);
        z.Set((k + "_halted").GetStableHashCode(), halted ? 1 : 0);
    }

    /// <summary>The conversion whose raw or cooked item has this prefab name.</summary>
    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c =>
        (c.m_from != null && c.m_from.gameObject.name == itemName) || (c.m_to != null && c.m_to.gameObject.name == itemName));

    public bool IsFireLit()
    {
        foreach (Collider c in Physics.OverlapSphere(transform.position, m_fireCheckRadius))
        {
            Fireplace f = c != null ? c.GetComponentInParent<Fireplace>() : null;
            if (f != null && f.IsBurning()) return true;
        }
        return false;
    }

    public bool HaveUncookedItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            ItemConversion c = string.IsNullOrEmpty(item) ? null : GetItemConversion(item);
            if (c != null && status == Status.NotDone && c.m_from != null && c.m_from.gameObject.name == item) return true;
        }
        return false;
    }

    private void Update()
    {
        ZDO z = Zdo;
        if (z == null || !_nview.IsOwner()) return;
        float fuel = GetFuel();
        bool fuelHeat = m_useFuel && fuel > 0f && (m_useFueldWhileEmpty || HaveUncookedItem());
        if (!((m_requireFire && IsFireLit()) || fuelHeat)) return;
        float dt = Time.deltaTime;
        if (fuelHeat && m_secPerFuel > 0f) z.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - dt / m_secPerFuel));
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float timer, out Status status, out bool halted);
            if (string.IsNullOrEmpty(item) || halted || status == Status.Burnt) continue;
            if (status == Status.Done && !m_canOvercookItems) continue;
            ItemConversion c = GetItemConversion(item);
            if (c == null) continue;
            timer += dt;
            if (status == Status.NotDone && timer >= c.m_cookTime)
            {
                status = Status.Done;
                if (c.m_to != null) item = c.m_to.gameObject.name;
            }
            else if (status == Status.Done && timer >= 2f * c.m_cookTime) status = Status.Burnt;
            SetSlot(i, item, timer, status, false);
        }
    }
}

/// <summary>
/// Content (item prefab hash) and start time (DateTime ticks) in the ZDO. Every m_updateCoverTimer
/// seconds (counting down, then 2 s) it checks its cover: m_hasRoof, and m_exposed under 70 %
/// cover. While it has content but no roof or is exposed, it starts over (the start is now).
/// </summary>
public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public string m_name = "";
    public float m_fermentationDuration = 2400f;
    public bool m_hasRoof;
    public bool m_exposed;
    public float m_updateCoverTimer;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView _nview;
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    private void Awake() => _nview = GetComponent<ZNetView>();

    public int GetContent() => Zdo?.GetInt(ZDOVars.s_content) ?? 0;

    /// <summary>The $token of the content's raw item, "" when empty or unknown.</summary>
    public string GetContentName()
    {
        int content = GetContent();
        ItemConversion c = m_conversion.Find(x => x.m_from != null && x.m_from.gameObject.name.GetStableHashCode() == content);
        return c != null ? c.m_from.m_itemData.m_shared.m_name : "";
    }

    /// <summary>Seconds since the start, -1 when no start is stored.</summary>
    public double GetFermentationTime()
    {
        long start = Zdo?.GetLong(ZDOVars.s_startTime) ?? 0L;
        if (start == 0L || ZNet.instance == null) return -1.0;
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    private void Update()
    {
        ZDO z = Zdo;
        if (z == null || !_nview.IsOwner()) return;
        m_updateCoverTimer -= Time.deltaTime;
        if (m_updateCoverTimer <= 0f)
        {
            m_updateCoverTimer = 2f;
            m_exposed = Cover.Get(transform.position + Vector3.up, transform, out m_hasRoof) < 0.7f;
        }
        if (GetContent() != 0 && (!m_hasRoof || m_exposed) && ZNet.instance != null)
            z.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }
}

/// <summary>
/// Honey level (s_level) and product time (s_product) in the ZDO. Update, in a biome of m_biome
/// (WorldGenerator.Biome) and with cover at most m_maxCover, stamps s_lastTime and adds the time
/// since the last stamp, a honey each m_secPerUnit up to m_maxHoney. As in the game, a hive that
/// stands still leaves s_lastTime as it was, so that time counts once it goes on.
/// </summary>
public class Beehive : MonoBehaviour
{
    public string m_name = "";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public ItemDrop m_honeyItem;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_maxCover = 0.25f;

    private ZNetView _nview;
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    private void Awake() => _nview = GetComponent<ZNetView>();

    public int GetHoneyLevel() => Zdo?.GetInt(ZDOVars.s_level) ?? 0;

    public bool CheckBiome() =>
        WorldGenerator.instance == null || (WorldGenerator.instance.GetBiome(transform.position) & m_biome) != 0;

    public bool HaveFreeSpace() => Cover.Get(transform.position + Vector3.up * 0.6f, transform, out _) <= m_maxCover;

    private void Update()
    {
        ZDO z = Zdo;
        if (z == null || !_nview.IsOwner() || ZNet.instance == null || !CheckBiome() || !HaveFreeSpace()) return;
        long now = ZNet.instance.GetTime().Ticks, last = z.GetLong(ZDOVars.s_lastTime, now);
        z.Set(ZDOVars.s_lastTime, now);
        int level = GetHoneyLevel();
        if (level >= m_maxHoney) return;
        float p = z.GetFloat(ZDOVars.s_product) + (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
        if (p >= m_secPerUnit)
        {
            p = 0f;
            z.Set(ZDOVars.s_level, level + 1);
        }
        z.Set(ZDOVars.s_product, p);
    }
}

/// <summary>A sap source; m_level is the settable amount left to drain.</summary>
public class ResourceRoot : MonoBehaviour
{
    public float m_level = 100f;

    public bool CanDrain(float amount) => m_level >= amount;
    public void Drain(float amount) => m_level = Mathf.Max(0f, m_level - amount);
}

/// <summary>
/// Level (s_level) and product time (s_product) in the ZDO. Without m_root it looks for a
/// ResourceRoot within 0.5 m each frame; with one that can give a unit it adds the frame's time
/// and a unit (drained from the root) each m_secPerUnit up to m_maxLevel.
/// </summary>
public class SapCollector : MonoBehaviour
{
    public string m_name = "";
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    public ResourceRoot m_root;

    private ZNetView _nview;
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    private void Awake() => _nview = GetComponent<ZNetView>();

    public int GetLevel() => Zdo?.GetInt(ZDOVars.s_level) ?? 0;

    private void Update()
    {
        ZDO z = Zdo;
        if (z == null || !_nview.IsOwner()) return;
        if (m_root == null)
            foreach (Collider c in Physics.OverlapSphere(transform.position, 0.5f))
                if (c != null && (m_root = c.GetComponentInParent<ResourceRoot>()) != null) break;
        int level = GetLevel();
        if (level >= m_maxLevel || m_root == null || !m_root.CanDrain(1f)) return;
        float p = z.GetFloat(ZDOVars.s_product) + Time.deltaTime;
        if (p >= m_secPerUnit)
        {
            p = 0f;
            m_root.Drain(1f);
            z.Set(ZDOVars.s_level, level + 1);
        }
        z.Set(ZDOVars.s_product, p);
    }
}

/// <summary>
/// Fuel (s_fuel) in the ZDO, m_startFuel on its first Awake; burning unless out of fuel or put
/// out (s_state 0); Update burns a fuel each m_secPerFuel.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "";
    public float m_secPerFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_startFuel;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;

    private ZNetView _nview;
    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        ZDO z = Zdo;
        if (z != null && z.GetFloat(ZDOVars.s_fuel, -1f) < 0f) z.Set(ZDOVars.s_fuel, m_startFuel);
    }

    public bool IsBurning()
    {
        ZDO z = Zdo;
        if (z == null || z.GetInt(ZDOVars.s_state, 1) == 0) return false;
        return m_infiniteFuel || z.GetFloat(ZDOVars.s_fuel) > 0f;
    }

    private void Update()
    {
        ZDO z = Zdo;
        if (z == null || !_nview.IsOwner() || m_infiniteFuel || m_secPerFuel <= 0f || !IsBurning()) return;
        z.Set(ZDOVars.s_fuel, Mathf.Max(0f, z.GetFloat(ZDOVars.s_fuel) - Time.deltaTime / m_secPerFuel));
    }
}

// ---------------------------------------------------------------- world

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { Meadows = 1, Mountain = 4, BlackForest = 8, Plains = 16 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Stand-in: the one biome of the whole world.</summary>
    public Heightmap.Biome Biome { get; set; } = Heightmap.Biome.Meadows;

    public Heightmap.Biome GetBiome(Vector3 point) => Biome;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -30f;

    private void Awake() => instance = this;

    /// <summary>Stand-in: the ground is flat, at height 0.</summary>
    public float GetGroundHeight(Vector3 p) => 0f;
}

/// <summary>The sound mixer; m_masterMixer has the "Master" group with an "SFX" group under it.</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    private void Awake() => instance = this;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>The name without "(Clone)" and what follows it.</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    /// <summary>Stand-in: nothing is saved here.</summary>
    public static void SetSaveDataPath(string path) { }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}

/// <summary>
/// The texts per language. Localize replaces each $token with the current language's text,
/// English when that language lacks it, and the bare token (without '$') when none has it.
/// </summary>
public class Localization
{
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    private string _language = "English";

    /// <summary>Made by Vanilla.StartWorld; null before.</summary>
    public static Localization instance { get; internal set; }

    /// <summary>Adds (or replaces) texts by token without '$'; usable before instance exists.</summary>
    internal static void AddTexts(string language, IDictionary<string, string> texts)
    {
        if (!Texts.TryGetValue(language, out var table)) Texts[language] = table = new Dictionary<string, string>();
        foreach (var kv in texts) table[kv.Key] = kv.Value;
    }

    public void SetLanguage(string language) => _language = language;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => Lookup(_language, m.Groups[1].Value) ?? Lookup("English", m.Groups[1].Value) ?? m.Groups[1].Value);
    }

    private static string Lookup(string language, string token) =>
        Texts.TryGetValue(language, out var table) && table.TryGetValue(token, out var s) ? s : null;
}

/// <summary>The running game; Start is what Harmony patches for world start.</summary>
public class Game : MonoBehaviour
{
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

// ---------------------------------------------------------------- world tour (self test only; plain)

public static class FileHelpers
{
    public enum FileSource { Legacy }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { }

    public void SetName(string name) { }
    public bool Save() => true;
}

public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;

    public World(string name, string seed) { m_name = name; m_seedName = seed; }

    public void SaveWorldFWLData(DateTime backupTimestamp) { }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;

    private void Awake() => instance = this;

    public void TransitionToMainScene() { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public string m_debugEnv = "";

    private void Awake() => instance = this;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_amountScale = 1f;

    public void ClearAll() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;

    private void Awake() => instance = this;
}

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }

// ---------------------------------------------------------------- vanilla content

/// <summary>
/// Stand-in: the game's part of starting a world. Each call builds a fresh world (the objects of
/// an earlier call are destroyed first; texts added through Localization.AddTexts are kept).
/// </summary>
public static class Vanilla
{
    private static readonly List<GameObject> Made = new List<GameObject>();
    private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
    private static readonly Dictionary<string, string> English = new Dictionary<string, string> { ["KEY_Use"] = "E" };
    private static Transform _holder;
    private static PieceTable _hammer;

    /// <summary>
    /// Creates the managers (ZNet, ZNetScene, ObjectDB, ZoneSystem, WorldGenerator, AudioMan, the
    /// main menu's FejdStartup, EnvMan, Hud), a main camera with the GameCamera, the local player
    /// with its body, Localization.instance in English, the items and the station
    /// prefabs under an inactive holder; then raises Jotunn's OnVanillaPrefabsAvailable, adds a Game
    /// and runs one frame, so Game.Start has run on return.
    /// </summary>
    public static void StartWorld()
    {
        foreach (GameObject go in Made) if (go != null) Object.DestroyImmediate(go);
        Made.Clear();
        Mats.Clear();

        GameObject main = Live("_Vanilla");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<AudioMan>().m_masterMixer = NewMixer();
        main.AddComponent<FejdStartup>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Hud>();
        WorldGenerator.instance = new WorldGenerator();
        GameObject camera = Live("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        GameObject player = Live("Player");
        player.AddComponent<ZNetView>();
        Rigidbody body = player.AddComponent<Rigidbody>();
        Player.m_localPlayer = player.AddComponent<Player>();
        Player.m_localPlayer.m_body = body;

        GameObject holder = Live("_VanillaPrefabs");
        holder.SetActive(false);
        _holder = holder.transform;
        BuildContent();
        Localization.AddTexts("English", English);
        Localization.instance = new Localization();

        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Live("_GameMain").AddComponent<Game>();
        Application.RunFrame(0.02f);
    }

    private static GameObject Live(string name)
    {
        var go = new GameObject(name);
        Made.Add(go);
        return go;
    }

    private static AudioMixer NewMixer()
    {
        var mixer = new AudioMixer("Master");
        AudioMixerGroup master = mixer.AddGroup("Master");
        mixer.AddGroup("SFX", master);
        mixer.AddGroup("Music", master);
        return mixer;
    }

    private static void BuildContent()
    {
        ItemDrop wood = Item("Wood", "wood", "Wood");
        Item("Resin", "resin", "Resin");
        ItemDrop stone = Item("Stone", "stone", "Stone");
        Item("Bronze", "bronze", "Bronze");
        ItemDrop coal = Item("Coal", "coal", "Coal");
        ItemDrop copperOre = Item("CopperOre", "copperore", "Copper ore");
        ItemDrop ironOre = Item("IronOre", "ironore", "Iron ore");
        ItemDrop copper = Item("Copper", "copper", "Copper");
        ItemDrop iron = Item("Iron", "iron", "Iron");
        ItemDrop rawMeat = Item("RawMeat", "boar_meat", "Boar meat");
        ItemDrop cookedMeat = Item("CookedMeat", "boar_meat_cooked", "Cooked boar meat");
        ItemDrop dough = Item("BreadDough", "bread_dough", "Bread dough");
        ItemDrop bread = Item("Bread", "bread", "Bread");
        ItemDrop pieRaw = Item("LoxPieUncooked", "loxpie_uncooked", "Unbaked lox pie");
        ItemDrop pie = Item("LoxPie", "loxpie", "Lox meat pie");
        ItemDrop honey = Item("Honey", "honey", "Honey");
        ItemDrop sap = Item("Sap", "sap", "Sap");
        ItemDrop meadBase = Item("MeadBaseTasty", "mead_tasty_base", "Tasty mead base");
        Model(Item("BronzeNails", "bronzenails", "Bronze nails").gameObject, "bronzenails");
        Model(Item("IronNails", "ironnails", "Iron nails").gameObject, "ironnails");
        var table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(_holder, false);
        _hammer = table.AddComponent<PieceTable>();
        Item("Hammer", "hammer", "Hammer").m_itemData.m_shared.m_buildPieces = _hammer;

        CraftingStation workbench = Prefab("piece_workbench", "workbench", "Workbench", new Vector3(2f, 1f, 1f), "wood")
            .AddComponent<CraftingStation>();
        Prefab("forge", "forge", "Forge", new Vector3(2f, 1.5f, 1.5f), "stone").AddComponent<CraftingStation>();

        Piece beam = Prefab("wood_beam", "woodbeam", "Wood beam", new Vector3(2f, 0.25f, 0.25f), "wood").GetComponent<Piece>();
        beam.m_craftingStation = workbench;
        beam.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
        Prefab("woodwall", "woodwall", "Wood wall", new Vector3(2f, 2f, 0.25f), "wood");
        Prefab("wood_floor", "woodfloor", "Wood floor 2x2", new Vector3(2f, 0.25f, 2f), "wood");
        Prefab("Cart", "cart", "Cart", new Vector3(1.5f, 1.2f, 2.5f), "cart_wood");
        Prefab("iron_grate", "irongrate", "Iron gate", new Vector3(1f, 2f, 0.2f), "metalwall");
        Prefab("crystal_wall_1x1", "crystalwall1x1", "Crystal wall 1x1", new Vector3(1f, 1f, 0.2f), "crystal_window");

        Smelter smelter = Prefab("smelter", "smelter", "Smelter", new Vector3(1.6f, 2.8f, 1.6f), "stone").AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        smelter.m_maxOre = 10; smelter.m_maxFuel = 20; smelter.m_fuelPerProduct = 2; smelter.m_secPerProduct = 30f;
        smelter.m_fuelItem = coal;
        smelter.m_smokeSpawner = Child(smelter.gameObject, "smoke").AddComponent<SmokeSpawner>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = copperOre, m_to = copper });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ironOre, m_to = iron });

        Smelter kiln = Prefab("charcoal_kiln", "charcoalkiln", "Charcoal kiln", new Vector3(2.2f, 2.4f, 2.2f), "stone").AddComponent<Smelter>();
        kiln.m_name = "$piece_charcoalkiln";
        kiln.m_maxOre = 25; kiln.m_maxFuel = 0; kiln.m_fuelPerProduct = 0; kiln.m_secPerProduct = 15f;
        kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = wood, m_to = coal });

        Smelter tub = Prefab("piece_bathtub", "bathtub", "Hot tub", new Vector3(3f, 1f, 3f), "wood").AddComponent<Smelter>();
        tub.m_name = "$piece_bathtub";
        tub.m_maxOre = 0; tub.m_maxFuel = 10; tub.m_fuelPerProduct = 1; tub.m_secPerProduct = 5000f;
        tub.m_fuelItem = wood;

        Fireplace fire = Prefab("fire_pit", "firepit", "Campfire", new Vector3(1.6f, 0.4f, 1.6f), "stone").AddComponent<Fireplace>();
        fire.m_name = "$piece_firepit";
        fire.m_secPerFuel = 5000f; fire.m_maxFuel = 10f; fire.m_startFuel = 0f; fire.m_fuelItem = wood;

        GameObject spitGo = Prefab("piece_cookingstation", "cookingstation", "Cooking station", new Vector3(1.8f, 1.2f, 0.3f), "wood");
        CookingStation spit = spitGo.AddComponent<CookingStation>();
        spit.m_name = "$piece_cookingstation";
        spit.m_slots = new[] { Child(spitGo, "slot0").transform, Child(spitGo, "slot1").transform };
        spit.m_requireFire = true; spit.m_canOvercookItems = true;
        spit.m_conversion.Add(new CookingStation.ItemConversion { m_from = rawMeat, m_to = cookedMeat, m_cookTime = 25f });

        GameObject ovenGo = Prefab("piece_oven", "oven", "Stone oven", new Vector3(2f, 2f, 2f), "stone");
        CookingStation oven = ovenGo.AddComponent<CookingStation>();
        oven.m_name = "$piece_oven";
        oven.m_slots = new[] { Child(ovenGo, "slot0").transform, Child(ovenGo, "slot1").transform };
        oven.m_requireFire = false; oven.m_useFuel = true; oven.m_canOvercookItems = false;
        oven.m_secPerFuel = 5000f; oven.m_maxFuel = 10; oven.m_fuelItem = wood;
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = dough, m_to = bread, m_cookTime = 50f });
        oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = pieRaw, m_to = pie, m_cookTime = 50f });

        Fermenter ferm = Prefab("fermenter", "fermenter", "Fermenter", new Vector3(1.2f, 1.5f, 1.2f), "wood").AddComponent<Fermenter>();
        ferm.m_name = "$piece_fermenter";
        ferm.m_fermentationDuration = 2400f;
        ferm.m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase });

        Beehive hive = Prefab("piece_beehive", "beehive", "Beehive", new Vector3(0.8f, 1.2f, 0.8f), "wood").AddComponent<Beehive>();
        hive.m_name = "$piece_beehive";
        hive.m_maxHoney = 4; hive.m_secPerUnit = 1200f; hive.m_honeyItem = honey;
        hive.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        hive.m_maxCover = 0.25f;

        SapCollector sapper = Prefab("piece_sapcollector", "sapcollector", "Sap extractor", new Vector3(0.5f, 0.6f, 0.5f), "wood").AddComponent<SapCollector>();
        sapper.m_name = "$piece_sapcollector";
        sapper.m_secPerUnit = 60f; sapper.m_maxLevel = 10; sapper.m_spawnItem = sap;

        // The sap source a collector is placed on (no Piece).
        var root = new GameObject("YggdrasilRoot") { layer = LayerMask.NameToLayer("static_solid") };
        root.transform.SetParent(_holder, false);
        root.AddComponent<ZNetView>();
        root.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1.5f, 1.5f);
        root.AddComponent<ResourceRoot>();
        Model(root, "wood");
        ZNetScene.instance.m_prefabs.Add(root);
    }

    /// <summary>An item prefab "$item_{token}" with an English text.</summary>
    private static ItemDrop Item(string name, string token, string english)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder, false);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + token;
        drop.m_itemData.m_dropPrefab = go;
        English["item_" + token] = english;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.m_prefabs.Add(go);
        return drop;
    }

    /// <summary>
    /// A piece prefab "$piece_{token}" in the hammer's table: ZNetView, Piece, a solid box on the
    /// "piece" layer standing on its origin, WearNTear and a child model with the named material.
    /// </summary>
    private static GameObject Prefab(string name, string token, string english, Vector3 size, string material)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.SetParent(_holder, false);
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + token;
        piece.m_category = Piece.PieceCategory.Misc;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        GameObject model = Model(go, material);
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_new = wnt.m_worn = wnt.m_broken = model;
        English["piece_" + token] = english;
        ZNetScene.instance.m_prefabs.Add(go);
        _hammer.m_pieces.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Model(GameObject parent, string material)
    {
        GameObject model = Child(parent, "model");
        model.AddComponent<MeshFilter>();
        if (!Mats.TryGetValue(material, out Material mat))
            Mats[material] = mat = new Material(Shader.Find("Custom/Piece")) { name = material };
        model.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return model;
    }
}
