using System;
using System.Collections.Generic;
using Hourglass.Gameplay;
using Hourglass.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hourglass
{
    /// <summary>
    /// The four hourglasses: one table piece and one wall piece per material.
    /// They are cloned from wood_beam, and each clone takes the colliders of
    /// its own variant.
    /// </summary>
    public static class Pieces
    {
        /// <summary>
        /// Every glass is a clone of this vanilla piece; Reskin then strips its look and colliders.
        /// </summary>
        private const string BasePrefab = "wood_beam";
        private const string Category = "Crafting";

        /// <summary>The menu sprite of each variant, keyed by prefab name.</summary>
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        /// <summary>The registered prefab of each variant.</summary>
        private static readonly Dictionary<Variant, GameObject> Registered = new Dictionary<Variant, GameObject>();

        /// <summary>
        /// Must run after Cfg.Bind, since it subscribes to the config entries' change events.
        /// </summary>
        public static void Init()
        {
            // Vanilla prefabs must exist before wood_beam can be cloned; Add unsubscribes itself
            // after the first call.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            // When the server pushes its admin-only values, the costs and stations are rebuilt
            // from the synced config.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyConfig();

            // Recipe and station changes are applied right away.
            Cfg.StationWood.SettingChanged += (s, e) => ApplyConfig();
            Cfg.StationBronze.SettingChanged += (s, e) => ApplyConfig();
            foreach (var v in Variant.All) v.Recipe.SettingChanged += (s, e) => ApplyConfig();
        }

        /// <summary>
        /// Writes the current config onto the pieces when a world starts.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart { private static void Postfix() => ApplyConfig(); }

        /// <summary>
        /// Rewrites cost and station of every registered piece from the current config; it can run
        /// many times, on each change, sync and world start.
        /// </summary>
        public static void ApplyConfig()
        {
            // Without a loaded ObjectDB the item names cannot be resolved, so it waits for the
            // world-start call.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;

            foreach (var kv in Registered)
            {
                var v = kv.Key;
                // A failure on one variant is logged and the rest are still updated.
                try
                {
                    var piece = kv.Value != null ? kv.Value.GetComponent<Piece>() : null;
                    if (piece == null) continue;

                    var resources = new List<Piece.Requirement>();
                    foreach (var r in RecipeOf(v))
                    {
                        // An item name unknown to the ObjectDB is skipped with a warning, so a
                        // typo removes that one cost rather than the whole recipe.
                        var item = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>();
                        if (item == null)
                        {
                            HourglassPlugin.Log.LogWarning(v.Prefab + " recipe: unknown item '" + r.Item + "'.");
                            continue;
                        }
                        resources.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_recover = true });
                    }
                    // If no item resolves, the piece keeps its earlier cost instead of becoming
                    // free.
                    if (resources.Count > 0) piece.m_resources = resources.ToArray();

                    var st = (v.Station.Value ?? "").Trim();
                    // An empty station name means the piece can be built anywhere.
                    if (st.Length == 0)
                    {
                        piece.m_craftingStation = null;
                    }
                    else
                    {
                        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(st) : null;
                        var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                        // An unknown station name leaves the previous station in place and only
                        // logs.
                        if (station != null) piece.m_craftingStation = station;
                        else HourglassPlugin.Log.LogWarning(v.Prefab + ": unknown crafting station '" + st + "'.");
                    }
                }
                catch (Exception e)
                {
                    HourglassPlugin.Log.LogWarning("Could not apply the recipe of " + v.Prefab + ": " + e.Message);
                }
            }

            // Refreshes the local player's build menu so that new costs and stations show without
            // a relog.
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        }

        /// <summary>The recipe of one variant, falling back to its default on an invalid entry.</summary>
        private static List<RequirementConfig> RecipeOf(Variant v)
        {
            // An entry with no usable part, for example an empty string or only broken pairs,
            // falls back to the variant's default recipe.
            var result = ParseRecipe(v.Recipe.Value, v.Prefab);
            if (result.Count > 0) return result;

            HourglassPlugin.Log.LogWarning("No valid entry in the recipe of " + v.Prefab + "; using the default.");
            return ParseRecipe(v.DefaultRecipe, v.Prefab);
        }

        /// <summary>
        /// Called once; the finally block unsubscribes even when registration throws, so a later
        /// trigger does not register the glasses twice.
        /// </summary>
        private static void Add()
        {
            try
            {
                Mats.Init();
                foreach (var v in Variant.All) AddOne(v);
            }
            catch (Exception e)
            {
                HourglassPlugin.Log.LogError("Could not register the hourglasses: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddOne(Variant v)
        {
            // One visual serves the clone and the icon.
            var visual = HourglassModel.Create(v);
            // The icon is rendered from a copy of this visual before it is moved into the prefab.
            Icons[v.Prefab] = RenderIcon(visual, 128);

            var pieceConfig = new PieceConfig
            {
                Name = "$" + v.Token,
                Description = "$" + v.Token + "_desc",
                PieceTable = "Hammer", // the table of the hammer build menu
                Category = Category,   // the row of that menu
                CraftingStation = (v.Station.Value ?? "").Trim(),
                Icon = Icons[v.Prefab],
            };
            // Cost from the config, applied right away and re-applied on config sync.
            foreach (var r in RecipeOf(v)) pieceConfig.AddRequirement(r);

            var piece = new CustomPiece(v.Prefab, BasePrefab, pieceConfig);
            if (piece.PiecePrefab == null)
            {
                HourglassPlugin.Log.LogError("Cloning " + BasePrefab + " failed; no " + v.Prefab + ".");
                // On a failed clone the unused visual is destroyed so it does not stay in the
                // scene.
                UnityEngine.Object.Destroy(visual);
                return;
            }

            Reskin(piece.PiecePrefab, visual, v);

            // With no station configured, any station set during cloning is removed again.
            if (string.IsNullOrWhiteSpace(v.Station.Value)) piece.Piece.m_craftingStation = null;

            PieceManager.Instance.AddPiece(piece);
            Registered[v] = piece.PiecePrefab;
        }

        /// <summary>Replaces wood_beam's meshes and collider with the glass and its own colliders.</summary>
        private static void Reskin(GameObject prefab, GameObject visual, Variant v)
        {
            var t = prefab.transform;
            // Every child of the clone is wood_beam's own look.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);

            // The base colliders go; the glass brings its own.
            foreach (var old in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(old);

            visual.transform.SetParent(t, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // Gives the whole visual tree the prefab's layer, so placement and hits treat the
            // model like the piece.
            SetLayer(visual, prefab.layer);

            // One box collider per bounds of the model.
            foreach (var b in HourglassModel.Colliders(v))
            {
                var box = prefab.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = b.size;
            }

            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All three wear states point at the same visual, so the look never changes with
                // damage.
                wnt.m_new = visual;
                wnt.m_worn = visual;
                wnt.m_broken = visual;
                wnt.m_health = 120f;
                wnt.m_noRoofWear = true;
                wnt.m_noSupportWear = false;
                // With no support given, nothing built on the glass can count on it to stay up.
                wnt.m_supports = false; // a sandglass bears no load
                // No fragments: the glass breaks in place.
                wnt.m_fragmentRoots = null;
            }

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_groundOnly = false;
                piece.m_noInWater = true;
                piece.m_allowedInDungeons = false;
            }

            // The movement component goes on the prefab itself, so it is there
            // in the world, in the preview and on the build-menu root alike.
            prefab.AddComponent<HourglassPiece>().VariantPrefab = v.Prefab;
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform c in go.transform) SetLayer(c.gameObject, layer);
        }

        /// <summary>
        /// Renders an icon of the glass, turned slightly and with the sand partly run.
        /// </summary>
        internal static Sprite RenderIcon(GameObject visual, int px)
        {
            if (GUIManager.IsHeadless()) return null;
            GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(visual);
                copy.transform.position = Vector3.zero;
                copy.transform.rotation = Quaternion.identity;
                var sv = copy.GetComponent<SandglassVisual>();
                // Icon only: the sand is shown 35 % run, and the true flag is passed on to
                // SetProgress along with it.
                if (sv != null) sv.SetProgress(0.35f, true);
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(copy)
                {
                    Rotation = Quaternion.Euler(14f, 0f, 0f) * Quaternion.Euler(0f, 200f, 0f),
                    Width = px,
                    Height = px,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                HourglassPlugin.Log.LogWarning("Icon rendering failed: " + e.Message);
                return null;
            }
            finally
            {
                // The rendering copy is always removed, whether the render succeeded or failed.
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// <summary>
        /// "Item:amount,Item:amount" into the recipe list of a variant;
        /// whitespace ignored, a broken entry is skipped.
        /// </summary>
        public static List<RequirementConfig> ParseRecipe(string recipe, string what)
        {
            var result = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe)) return result;
            // Both ',' and ';' separate entries, and empty entries are dropped, so
            // "Wood:4,,Resin:2" gives two requirements.
            foreach (var part in recipe.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(':');
                // Accepts only "name:positive integer"; "Wood:0", "Wood" or "Wood:2:3" are skipped
                // with a warning.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var n) && n > 0 && kv[0].Trim().Length > 0)
                    result.Add(new RequirementConfig(kv[0].Trim(), n, 0, true));
                else
                    HourglassPlugin.Log.LogWarning("Ignoring invalid recipe entry '" + part + "' for " + what + ".");
            }
            return result;
        }
    }
}
