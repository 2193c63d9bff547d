// Stands in for Jotunn, the Valheim modding library: its managers for prefabs, pieces, texts, config
// sync, GUI and icon rendering, as far as the plug-in uses them. Nothing is networked or rendered.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

/// <summary>Tags a config entry for the configuration manager; IsAdminOnly entries follow the server.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        Minor,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Name of the tool item whose build table gets the piece ("Hammer").</summary>
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }

        public void AddRequirement(RequirementConfig requirement) => _requirements.Add(requirement);

        /// <summary>Writes the config onto a piece; the items and the station are looked up in the live world.</summary>
        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            if (!string.IsNullOrEmpty(Category) && Enum.TryParse(Category, true, out Piece.PieceCategory category))
                piece.m_category = category;

            var resources = new List<Piece.Requirement>();
            foreach (var r in _requirements)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.Item) : null;
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    Main.Log.LogWarning("Unknown item '" + r.Item + "' in the requirements of " + piece.name + ".");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount });
            }
            piece.m_resources = resources.ToArray();

            // An empty name keeps the station of the base piece.
            if (string.IsNullOrEmpty(CraftingStation)) return;
            var station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CraftingStation) : null;
            piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            if (piece.m_craftingStation == null)
                Main.Log.LogWarning("Unknown crafting station '" + CraftingStation + "' for " + piece.name + ".");
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// Clones the vanilla prefab basePieceName out of the live world and applies the config;
        /// PiecePrefab stays null when there is no such prefab.
        /// </summary>
        public CustomPiece(string name, string basePieceName, PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig.PieceTable;
            var basePrefab = PrefabManager.Instance.GetPrefab(basePieceName);
            if (basePrefab == null)
            {
                Main.Log.LogWarning("No prefab '" + basePieceName + "' to clone for " + name + ".");
                return;
            }
            PiecePrefab = PrefabManager.Instance.CreateClone(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece != null) pieceConfig.Apply(Piece);
            else Main.Log.LogWarning(basePieceName + " has no Piece; " + name + " is not configured.");
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }
    }

    public class CustomLocalization
    {
        /// <summary>Hands the texts (tokens without '$') to the game's Localization.</summary>
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            Localization.AddTexts(language, translations);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject _holder;
        private readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// Called by the game stand-in (Vanilla.StartWorld) once the vanilla prefabs exist. Pieces
        /// added earlier are first put into the new world's table and ZNetScene, as Jotunn does.
        /// </summary>
        internal static void RaiseVanillaPrefabsAvailable()
        {
            PieceManager.Instance.RegisterAll();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A prefab by name: from ZNetScene, then ObjectDB, then the clones made here.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject found = null;
            if (ZNetScene.instance != null) found = ZNetScene.instance.GetPrefab(name);
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            if (found == null && _clones.TryGetValue(name, out var clone)) found = clone;
            return found != null ? found : null; // a destroyed prefab comes back as a true null
        }

        /// <summary>
        /// Copies a prefab under an inactive holder, so the copy gets no Awake and physics ignores it.
        /// </summary>
        internal GameObject CreateClone(string name, GameObject basePrefab)
        {
            if (_holder == null)
            {
                _holder = new GameObject("Jotunn prefabs");
                _holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(basePrefab, _holder.transform);
            clone.name = name;
            _clones[name] = clone;
            return clone;
        }

        public static class Cache
        {
            /// <summary>
            /// An object of type T by name among the known prefabs (ZNetScene, ObjectDB, clones):
            /// their GameObjects, components and renderer materials; null when none.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                foreach (var prefab in Known())
                {
                    if (prefab == null) continue;
                    foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.gameObject is T go && go.name == name) return go;
                        foreach (var c in t.GetComponents<Component>())
                            if (c is T tc && c.name == name) return tc;
                        foreach (var r in t.GetComponents<Renderer>())
                            foreach (var m in r.sharedMaterials)
                                if (m is T tm && m.name == name) return tm;
                    }
                }
                return null;
            }

            private static IEnumerable<GameObject> Known()
            {
                if (ZNetScene.instance != null) foreach (var p in ZNetScene.instance.m_prefabs) yield return p;
                if (ObjectDB.instance != null) foreach (var p in ObjectDB.instance.m_items) yield return p;
                foreach (var p in Instance._clones.Values) yield return p;
            }
        }
    }

    public class PieceManager
    {
        // By prefab name: a piece added again under the same name (a plug-in started anew) replaces the earlier one.
        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// Puts the piece into its tool's build table and into ZNetScene.m_prefabs (now if a world
        /// is loaded, else when the next one starts); false when it has no prefab or table.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null)
            {
                Main.Log.LogWarning("A custom piece without a prefab was not added.");
                return false;
            }
            var name = customPiece.PiecePrefab.name;
            if (_pieces.TryGetValue(name, out var old)) Unregister(old);
            _pieces[name] = customPiece;
            return ObjectDB.instance == null || Register(customPiece);
        }

        internal void RegisterAll()
        {
            foreach (var piece in _pieces.Values) Register(piece);
        }

        private static bool Register(CustomPiece piece)
        {
            var prefab = piece.PiecePrefab;
            if (prefab == null) return false;
            var table = TableOf(piece.PieceTable);
            if (table == null)
            {
                Main.Log.LogWarning("No piece table '" + piece.PieceTable + "' for " + prefab.name + ".");
                return false;
            }
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab))
                ZNetScene.instance.m_prefabs.Add(prefab);
            return true;
        }

        private static void Unregister(CustomPiece piece)
        {
            TableOf(piece.PieceTable)?.m_pieces.Remove(piece.PiecePrefab);
            if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Remove(piece.PiecePrefab);
        }

        /// <summary>The build table of the tool item of that name ("Hammer").</summary>
        private static PieceTable TableOf(string tool)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(tool)) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(tool);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var table = drop != null ? drop.m_itemData?.m_shared?.m_buildPieces : null;
            return table != null ? table : null;
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Stand-in for a sync from the server: sets the admin-only entries of the file (tagged with
        /// ConfigurationManagerAttributes.IsAdminOnly) to the server's values, given as .cfg texts by
        /// key, then raises OnConfigurationSynchronized. Other entries keep their local values.
        /// </summary>
        public void ApplyServerValues(ConfigFile file, IDictionary<string, string> valuesByKey)
        {
            foreach (var entry in file.Entries)
            {
                if (!IsAdminOnly(entry) || !valuesByKey.TryGetValue(entry.Definition.Key, out var text)) continue;
                try { entry.SetSerializedValue(text); }
                catch (Exception e) { Main.Log.LogWarning("Server value of " + entry.Definition + " not applied: " + e.Message); }
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
        }

        private static bool IsAdminOnly(ConfigEntryBase entry)
        {
            foreach (var tag in entry.Description.Tags)
                if (tag is ConfigurationManagerAttributes a && a.IsAdminOnly) return true;
            return false;
        }
    }

    public static class GUIManager
    {
        /// <summary>The hosts here always have a screen (of sorts).</summary>
        public static bool IsHeadless() => false;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>
        /// The renderer is not rebuilt: returns a blank sprite of the asked size (null without a target).
        /// </summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null) return null;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            return Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; } = true;
        }
    }
}
