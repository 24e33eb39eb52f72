/*
 * Register clones the vanilla workbench into each table kind once, then hooks Apply to config sync
 * and piece registration and AddBorrowed to item registration. AddBorrowed builds or reuses one
 * recipe per Borrow entry in the live ObjectDB and records it in Made. Apply switches the pieces
 * and then calls Gate, which switches every recorded recipe from its setting and optional boss
 * key. Gate also runs each time the inventory panel opens, so recipe state follows settings and
 * boss progress without any other call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Two tables built with the hammer, and the recipes that are made at them.
    /// The piece and recipe parts copy a vanilla table and keep its services;
    /// only the name, the dressing and the list of recipes change.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftStations
    {
        /// <summary>
        /// Prefab names of the two cloned tables; Make looks the station up again by this name to
        /// attach recipes to it.
        /// </summary>
        internal const string ChartPrefab = "MP_ChartTable";
        internal const string BenchPrefab = "MP_RuneBench";
        internal const string SeaChart    = "MP_SeaChart";
        /// <summary>
        /// Every table is a clone of this vanilla prefab; if it cannot be found, no table is made.
        /// </summary>
        private  const string TableBase   = "piece_workbench";

        /// <summary>
        /// Assigned outside this class; while still null, the matching table and its recipes read
        /// as off.
        /// </summary>
        internal static Synced<bool> ChartEnabled;
        internal static Synced<bool> BenchEnabled;

        internal static bool ChartOn => ChartEnabled != null && ChartEnabled.Value;
        /// <summary>
        /// The rune bench also stays off whenever RuneDevices.On is false, even with its own
        /// setting on.
        /// </summary>
        internal static bool BenchOn => BenchEnabled != null && BenchEnabled.Value && RuneDevices.On;

        // ---- the two you build by hand ---------------------------------
        private static readonly Kind[] Kinds =
        {
            new Kind {
                // In a Prop, U runs along the worktop's long side and V across it, both as
                // fractions of half its size; Wide and Turn are passed on unchanged to
                // DragonIncubator.Place.
                Prefab = ChartPrefab, Token = "station_chart",
                Tint = new Color(0.82f, 0.86f, 0.92f, 1f),
                Lamp = new Color(1.0f, 0.78f, 0.5f, 1f), LampStrength = 0.5f,
                Props = new[] {
                    new Prop { Prefab = "DeerHide",     U = -0.10f, V =  0.00f, Wide = 0.75f,  Turn = 8f  },
                    new Prop { Prefab = "Feathers",     U =  0.50f, V =  0.25f, Wide = 0.30f,  Turn = 60f },
                    new Prop { Prefab = "Coal",         U =  0.55f, V = -0.25f, Wide = 0.18f,  Turn = 0f  },
                    new Prop { Prefab = "LeatherScraps",U = -0.62f, V =  0.20f, Wide = 0.35f,  Turn = 80f }
                },
                Cost = Need("Wood", 10, "DeerHide", 4, "Coal", 2),
                On = () => ChartOn
            },
            new Kind {
                Prefab = BenchPrefab, Token = "station_runebench",
                Tint = new Color(0.62f, 0.66f, 0.74f, 1f),
                Lamp = new Color(0.5f, 0.75f, 1.0f, 1f), LampStrength = 0.6f,
                Props = new[] {
                    new Prop { Prefab = "SurtlingCore", U = -0.45f, V =  0.10f, Wide = 0.20f, Turn = 0f  },
                    new Prop { Prefab = "SurtlingCore", U = -0.30f, V = -0.20f, Wide = 0.17f, Turn = 40f },
                    new Prop { Prefab = "FineWood",     U =  0.15f, V =  0.15f, Wide = 0.60f, Turn = 12f },
                    new Prop { Prefab = "Bronze",       U =  0.60f, V = -0.20f, Wide = 0.30f, Turn = 70f }
                },
                Cost = Need("FineWood", 8, "Bronze", 2, "SurtlingCore", 2),
                On = () => BenchOn
            }
        };

        // ---- the recipes made at the two tables -------------------------
        private static readonly Borrow[] Borrowed =
        {
            new Borrow {
                // Needs and Amounts pair up by index, so Amounts must be at least as long as
                // Needs; Gate names a key passed to BossGates.Beaten, and a recipe with none needs
                // no boss.
                Name = "Recipe_MP_SeaChart_ChartTable",
                Item = SeaChart, Station = ChartPrefab, Gate = "",
                Needs  = new[] { "DeerHide", "Coal", "Chitin" },
                Amounts = new[] {  1,          2,      2 },
                On = () => ChartOn && SeaChartsOn()
            },
            new Borrow {
                Name = "Recipe_MP_RuneLeapShield_RuneBench",
                Item = "MP_RuneLeapShield", Station = BenchPrefab, Gate = "defeated_bonemass",
                Needs  = new[] { "Iron", "FineWood", "SurtlingCore", "LeatherScraps" },
                Amounts = new[] {  8,     6,          3,            4 },
                On = () => BenchOn
            },
            new Borrow {
                Name = "Recipe_MP_Rune_Eldflaug_RuneBench",
                Item = "MP_Rune_Eldflaug", Station = BenchPrefab, Gate = "defeated_gdking",
                Needs  = new[] { "Bronze", "SurtlingCore", "FineWood" },
                Amounts = new[] {  4,       2,              4 },
                On = () => BenchOn
            }
        };

        /// <summary>
        /// Maps each recipe this class created or reused to the entry that defines it; Gate reads
        /// it, and AddBorrowed drops keys missing from the current ObjectDB.
        /// </summary>
        private static readonly Dictionary<Recipe, Borrow> Made = new Dictionary<Recipe, Borrow>();

        /// <summary>
        /// Takes alternating item names and amounts; with ("Wood", 10, "DeerHide", 4, "Coal", 2)
        /// the loop runs at i = 0, 2 and 4 and yields three requirements, and a trailing unpaired
        /// value is ignored.
        /// </summary>
        private static Jotunn.Configs.RequirementConfig[] Need(params object[] pairs)
        {
            var list = new List<Jotunn.Configs.RequirementConfig>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                list.Add(new Jotunn.Configs.RequirementConfig
                    { Item = (string)pairs[i], Amount = (int)pairs[i + 1], Recover = true });
            return list.ToArray();
        }

        // Optional: UnderwaterSonar says whether sea charts are on. Read by
        // reflection so this builds without that file; missing, it reads as off.
        private static Func<bool> _charts;
        private static bool _lookedForCharts;

        /// <summary>
        /// The lookup runs only on the first call; whatever it finds, including nothing, is kept
        /// for every later call.
        /// </summary>
        internal static bool SeaChartsOn()
        {
            if (!_lookedForCharts)
            {
                _lookedForCharts = true;
                Type w = typeof(CraftStations).Assembly.GetType("CysaRa.Content.UnderwaterSonar");
                PropertyInfo p = w?.GetProperty("ChartsOn", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                // Only a bool property is bound; anything else leaves _charts null, which reads as
                // off.
                if (p != null && p.PropertyType == typeof(bool))
                    _charts = () => (bool)p.GetValue(null, null);
            }
            // A getter that throws also reads as off, so a fault there only hides the sea chart
            // recipe.
            try { return _charts != null && _charts.Invoke(); }
            catch (Exception) { return false; }
        }

        private static bool _registered;
        /// <summary>
        /// Safe to call more than once because of the flag; a table that fails to build is logged
        /// and skipped so the other still appears.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            foreach (Kind kind in Kinds)
            {
                try { MakeStation(kind); }
                catch (Exception e) { Plugin.Log.LogWarning($"Could not make {kind.Prefab}, so it is left out. Everything else is unaffected. {e.Message}"); }
            }

            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            ItemManager.OnItemsRegistered += AddBorrowed;
            // Runs once now so piece state matches the settings before any of the events fire.
            Apply();
        }

        /// <summary>
        /// Kind.Piece stays null for a table that was never added, so that table is skipped here.
        /// </summary>
        private static void Apply()
        {
            foreach (Kind kind in Kinds)
                if (kind.Piece != null) kind.Piece.m_enabled = kind.On();
            Gate();
        }

        // A disabled recipe simply leaves the panel.
        internal static void Gate()
        {
            // Example: the shield recipe is enabled only when BenchOn is true and
            // BossGates.Beaten("defeated_bonemass") is true; the sea chart recipe has no key, so
            // it needs ChartOn and SeaChartsOn alone.
            foreach (KeyValuePair<Recipe, Borrow> pair in Made)
            {
                if (pair.Key == null) continue;
                pair.Key.m_enabled = pair.Value.On()
                    && (string.IsNullOrEmpty(pair.Value.Gate) || BossGates.Beaten(pair.Value.Gate));
            }
        }

        /// <summary>
        /// Matches by recipe name, and only among recipes recorded in Made.
        /// </summary>
        internal static bool Has(string recipe)
        {
            foreach (Recipe r in Made.Keys)
                if (r != null && r.name == recipe) return true;
            return false;
        }

        // ---- the tables -------------------------------------------------
        private static void MakeStation(Kind kind)
        {
            // A prefab already registered under this name is kept as it is and nothing is cloned
            // again.
            if (PrefabManager.Instance.GetPrefab(kind.Prefab) != null) return; // from an earlier reload
            GameObject b = PrefabManager.Instance.GetPrefab(TableBase);
            if (b == null) return;

            GameObject t = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab, TableBase);
            CraftingStation station = t != null ? t.GetComponent<CraftingStation>() : null;
            // A clone without a CraftingStation is destroyed at once so no half-built prefab stays
            // behind.
            if (station == null) { if (t != null) UnityEngine.Object.DestroyImmediate(t); return; }

            string localised = Loc.Token(kind.Token);
            station.m_name = localised;
            // Neither table needs a roof or a fire to craft, and neither offers the basic recipes.
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_rangeBuild = 10f;

            // Tint and props go on before PaintTable.Draw receives the table.
            Recolour(t, kind.Tint, kind.Prefab);
            Dress(t, kind);

            Piece table = t.GetComponent<Piece>();
            Sprite sprite = PaintTable.Draw(t);
            // One sprite serves both the station and the build piece; without one, the config
            // below keeps the piece's own icon.
            if (sprite != null) { station.m_icon = sprite; if (table != null) table.m_icon = sprite; }

            // The table is placed with the hammer in the crafting category, must be built near a
            // workbench, and costs the kind's list.
            var custom = new CustomPiece(t, false, new PieceConfig
            {
                Name = localised,
                Description = Loc.Token(kind.Token + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = CraftingStations.Workbench,
                Icon = sprite != null ? sprite : (table != null ? table.m_icon : null),
                Requirements = kind.Cost
            });

            // On failure Kind.Piece stays null, and Apply then leaves this table alone.
            if (!PieceManager.Instance.AddPiece(custom) || custom.Piece == null)
            {
                Plugin.Log.LogWarning($"{kind.Prefab} could not be added to the hammer.");
                return;
            }
            kind.Piece = custom.Piece;
        }

        // ---- the recipes ----------------------------------------------------
        // Runs once the items exist; a recipe already in ObjectDB is reused.
        private static void AddBorrowed()
        {
            // Does nothing until ObjectDB holds items, since both product and materials are looked
            // up there.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null || db.m_items == null || db.m_items.Count == 0) return;

            // The cache only grows, so a new ObjectDB must never leave us
            // comparing against the previous world's recipes.
            var stale = new List<Recipe>();
            // Null keys are removed too, along with any recipe the current ObjectDB no longer
            // lists.
            foreach (Recipe held in Made.Keys)
                if (held == null || !db.m_recipes.Contains(held)) stale.Add(held);
            foreach (Recipe held in stale) Made.Remove(held);

            // Each recipe is tried on its own; one that throws is logged at debug level and the
            // rest still go in.
            foreach (Borrow borrow in Borrowed)
            {
                try
                {
                    Recipe r = Make(db, borrow);
                    if (r != null) Made[r] = borrow;
                }
                catch (Exception e) { Plugin.Log.LogDebug($"Station recipe {borrow.Name} was left out: {e.Message}"); }
            }
            // New recipes start disabled, so Gate must run to give them their real state.
            Gate();
        }

        /// <summary>
        /// A recipe already present under the same name is returned as is, so repeated item
        /// registration never adds a duplicate.
        /// </summary>
        private static Recipe Make(ObjectDB db, Borrow borrow)
        {
            foreach (Recipe existing in db.m_recipes)
                if (existing != null && existing.name == borrow.Name) return existing;

            GameObject product     = db.GetItemPrefab(borrow.Item);
            ItemDrop   productItem = product != null ? product.GetComponent<ItemDrop>() : null;
            GameObject stationPrefab = PrefabManager.Instance.GetPrefab(borrow.Station);
            CraftingStation station  = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            // Both the product's ItemDrop and the station's CraftingStation must exist, otherwise
            // there is no recipe and nothing is recorded.
            if (productItem == null || station == null) return null;

            var list = new List<Piece.Requirement>();
            for (int i = 0; i < borrow.Needs.Length; i++)
            {
                GameObject r = db.GetItemPrefab(borrow.Needs[i]);
                ItemDrop rd = r != null ? r.GetComponent<ItemDrop>() : null;
                if (rd == null) return null; // a single missing material and the recipe is left out
                list.Add(new Piece.Requirement { m_resItem = rd, m_amount = borrow.Amounts[i], m_recover = true });
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = borrow.Name;
            recipe.m_item = productItem;
            // One item per craft at station level 1.
            recipe.m_amount = 1;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = 1;
            // Left disabled here; Gate alone decides when it shows.
            recipe.m_enabled = false;
            recipe.m_resources = list.ToArray();
            db.m_recipes.Add(recipe);
            return recipe;
        }

        // ---- dressing ----------------------------------------------------
        private static void Recolour(GameObject root, Color tint, string suffix)
        {
            // Particle renderers are skipped, and only materials with a _Color property are
            // tinted.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || !materials[i].HasProperty("_Color")) continue;
                    // Each change goes on a new Material, so the base table's own material is left
                    // unchanged; colours multiply per channel, for example a red of 0.5 under a
                    // tint red of 0.82 gives 0.41.
                    Material copy = new Material(materials[i]);
                    copy.name = materials[i].name + "_" + suffix;
                    copy.color = materials[i].color * tint;
                    materials[i] = copy;
                }
                // Assigning the array back is what puts the tinted copies on the renderer.
                r.sharedMaterials = materials;
            }
        }

        // The shown bounds of the table, unless its widest solid box collider
        // covers most of them and its top sits clearly lower; then that box.
        private static Bounds Worktop(GameObject table)
        {
            // The collider boxes below are converted into the table's local space, so they can be
            // compared with these bounds in one frame.
            Bounds whole = PaintTable.Shown(table, table.transform);

            Bounds best = new Bounds();
            float bestArea = 0f;
            foreach (BoxCollider raw in table.GetComponentsInChildren<BoxCollider>(true))
            {
                // Trigger colliders and inactive objects are ignored, since props should rest on a
                // solid visible surface.
                if (raw == null || raw.isTrigger || !raw.gameObject.activeSelf) continue;
                Vector3 half = raw.size * 0.5f;
                Bounds b = new Bounds(table.transform.InverseTransformPoint(raw.transform.TransformPoint(raw.center)), Vector3.zero);
                // Bits 0, 1 and 2 of i choose the minus or plus half-size on x, y and z, which
                // covers all eight corners; each corner goes to world space and then into table
                // space, so the child's rotation and scale are taken into account.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = raw.center + new Vector3(
                        (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                    b.Encapsulate(table.transform.InverseTransformPoint(raw.transform.TransformPoint(corner)));
                }
                // The box with the largest footprint, x times z, is taken as the worktop.
                float area = b.size.x * b.size.z;
                if (area > bestArea) { best = b; bestArea = area; }
            }

            // Example: with shown bounds 2.0 wide, a box 1.1 wide fails the 60% test (1.2 is
            // needed), so the shown bounds are used.
            if (bestArea <= 0f || best.size.x < whole.size.x * 0.6f || best.size.z < whole.size.z * 0.6f || best.max.y >= whole.max.y - 0.05f)
                return whole;
            best.max = new Vector3(best.max.x, best.max.y - 0.05f, best.max.z); // not flush with the edge
            return best;
        }

        private static void Dress(GameObject table, Kind kind)
        {
            Bounds top = Worktop(table);
            // A top under 0.1 on either side gets no props and no light.
            if (top.size.x < 0.1f || top.size.z < 0.1f) return;

            // The long side follows the top's own size so this does not
            // depend on the scale sign.
            bool alongX = top.size.x >= top.size.z;
            float half  = (alongX ? top.size.x : top.size.z) * 0.5f;
            float across = (alongX ? top.size.z : top.size.x) * 0.5f;

            // All props and the light hang under one child of the table.
            GameObject holder = new GameObject("MP_StationLook");
            holder.transform.SetParent(table.transform, false);

            foreach (Prop prop in kind.Props)
            {
                Vector3 local = alongX
                    ? new Vector3(prop.U * half, 0f, prop.V * across)
                    : new Vector3(prop.V * across, 0f, prop.U * half);
                // U and V are measured from the centre of the worktop at its top height.
                Vector3 at = new Vector3(top.center.x, top.max.y, top.center.z) + local;
                DragonIncubator.Place(holder.transform, prop.Prefab, at, prop.Wide, 0.25f, prop.Turn);
            }

            // The light hangs 0.35 above the centre of the top, reaches 3 units and casts no
            // shadows.
            GameObject glow = new GameObject("MP_StationGlow");
            glow.transform.SetParent(holder.transform, false);
            glow.transform.localPosition = new Vector3(top.center.x, top.max.y + 0.35f, top.center.z);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = kind.Lamp;
            light.intensity = kind.LampStrength;
            light.range = 3f;
            light.shadows = LightShadows.None;
        }

        // ---- when the panel itself opens ----------------------------------
        [HarmonyPatch(typeof(InventoryGui), "Show"), HarmonyPrefix]
        private static void GateOnOpen() { if (Made.Count > 0) Gate(); }

        private sealed class Prop
        {
            internal string Prefab;
            /// <summary>
            /// U and V are fractions of the worktop's half-sizes; Wide and Turn go straight to
            /// DragonIncubator.Place.
            /// </summary>
            internal float U, V, Wide, Turn;
        }

        private sealed class Kind
        {
            internal string Prefab, Token;
            internal Color Tint, Lamp;
            internal float LampStrength;
            internal Prop[] Props;
            internal RequirementConfig[] Cost;
            internal Func<bool> On;
            /// <summary>
            /// Set only after AddPiece succeeds; Apply reads it to switch the table.
            /// </summary>
            internal Piece Piece;
        }

        private sealed class Borrow
        {
            /// <summary>
            /// Station is a prefab name looked up through PrefabManager; Item and Needs are item
            /// names looked up in ObjectDB.
            /// </summary>
            internal string Name, Item, Station, Gate;
            internal string[] Needs;
            /// <summary>
            /// Read by index alongside Needs, so each amount belongs to the material at the same
            /// position.
            /// </summary>
            internal int[] Amounts;
            internal Func<bool> On;
        }
    }
}
