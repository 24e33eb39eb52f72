/*
 * Builds four crafting benches and their upgrade modules by cloning game prefabs, retinting their
 * materials, placing props on the worktop and registering them with Jotunn's piece and item
 * managers, plus two alloy bars smelted at the furnace. Register runs the build once, filling
 * lists of created pieces and recipes and two lookups keyed by each station's localized name.
 * Apply then switches those pieces and recipes on or off from the Forge and BuildSites settings.
 * Two Harmony patches on CraftingStation use the name lookup to send a plain use of a bench with a
 * trade to the part panel, and to rewrite its hover text.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Four benches for part crafting: a weaponsmith, an armourer, an alloy furnace and a carpenter. Each is
    /// a tinted clone of the workbench, dressed with a few props on its top, and has one upgrade module of its own.
    /// The alloy furnace also smelts two alloy bars. Using a bench opens the part panel; alt-use opens it as a plain
    /// crafting station.</summary>
    [HarmonyPatch]
    internal static class ForgeStations
    {
        /// <summary>
        /// The four prefab names given to the cloned benches; the furnace name is also the crafting
        /// station the alloy bars are made at.
        /// </summary>
        internal const string WeaponPrefab = "MP_Weaponsmith";
        internal const string ArmourPrefab = "MP_Armourer";
        internal const string FurnacePrefab = "MP_AlloyFurnace";
        internal const string CarpenterPrefab = "MP_Carpenter";

        /// <summary>
        /// Every bench is cloned from this workbench prefab; if it is not loaded, MakeStation makes
        /// no bench at all.
        /// </summary>
        private const string TableBase = "piece_workbench";
        private static readonly Kind[] Kinds =
        {
            new Kind
            {
                // Each entry becomes one bench and, if that succeeds, one upgrade module, in this
                // order. The furnace entry sets no Bench, so it is recorded with a null trade and
                // only opens as a plain station. The carpenter's ForSites puts its bench and
                // module in the shared list, so they also show when build sites are on.
                Prefab = WeaponPrefab,
                Token = "forge_station_weapons",
                Bench = Forge.Bench.Weapons,
                Tint = new Color(0.62f, 0.6f, 0.58f, 1f),
                Props = new[]
                {
                    new Prop { Prefab = "SwordIron", U = -0.45f, V = 0.1f, Wide = 1.1f, Turn = 90f },
                    new Prop { Prefab = "AxeBronze", U = 0.35f, V = -0.2f, Wide = 0.7f, Turn = 20f },
                    new Prop { Prefab = "Hammer", U = 0.6f, V = 0.25f, Wide = 0.4f, Turn = 70f },
                },
                Cost = Need("Wood", 10, "Stone", 6, "Bronze", 2),
                ExtPrefab = "MP_Weaponsmith_Grind",
                ExtToken = "forge_ext_grind",
                ExtBases = new[] { "forge_ext3", "forge_ext2" },
                ExtCost = Need("Stone", 10, "Wood", 4, "Iron", 4),
            },
            new Kind
            {
                Prefab = ArmourPrefab,
                Token = "forge_station_armour",
                Bench = Forge.Bench.Armour,
                Tint = new Color(0.72f, 0.6f, 0.48f, 1f),
                Props = new[]
                {
                    new Prop { Prefab = "HelmetBronze", U = -0.5f, V = 0.05f, Wide = 0.4f, Turn = 30f },
                    new Prop { Prefab = "LeatherScraps", U = 0.05f, V = -0.2f, Wide = 0.45f, Turn = 0f },
                    new Prop { Prefab = "ShieldBronzeBuckler", U = 0.55f, V = 0.15f, Wide = 0.55f, Turn = 80f },
                },
                Cost = Need("Wood", 10, "LeatherScraps", 6, "Bronze", 2),
                ExtPrefab = "MP_Armourer_Rack",
                ExtToken = "forge_ext_rack",
                ExtBases = new[] { "piece_workbench_ext2", "forge_ext2" },
                ExtCost = Need("Wood", 6, "DeerHide", 4, "Iron", 4),
            },
            new Kind
            {
                Prefab = FurnacePrefab,
                Token = "forge_station_furnace",
                Tint = new Color(0.55f, 0.52f, 0.5f, 1f),
                Props = new[]
                {
                    new Prop { Prefab = "Coal", U = -0.4f, V = 0.1f, Wide = 0.35f, Turn = 0f },
                    new Prop { Prefab = "IronScrap", U = 0.3f, V = -0.1f, Wide = 0.35f, Turn = 40f },
                },
                Beside = "smelter",
                Glow = true,
                Cost = Need("Stone", 20, "Wood", 6, "SurtlingCore", 2, "Copper", 2),
                ExtPrefab = "MP_AlloyFurnace_Bellows",
                ExtToken = "forge_ext_bellows",
                ExtBases = new[] { "forge_ext1", "forge_ext2" },
                ExtCost = Need("Wood", 6, "DeerHide", 4, "Iron", 4),
            },
            new Kind
            {
                Prefab = CarpenterPrefab,
                Token = "forge_station_carpenter",
                Bench = Forge.Bench.Carpenter,
                Tint = new Color(0.95f, 0.85f, 0.7f, 1f),
                Props = new[]
                {
                    new Prop { Prefab = "FineWood", U = -0.45f, V = 0f, Wide = 0.6f, Turn = 10f },
                    new Prop { Prefab = "Bow", U = 0.2f, V = 0.15f, Wide = 0.9f, Turn = 90f },
                    new Prop { Prefab = "AxeStone", U = 0.6f, V = -0.2f, Wide = 0.45f, Turn = 60f },
                },
                Cost = Need("Wood", 15, "FineWood", 4, "Flint", 4),
                ExtPrefab = "MP_Carpenter_Adze",
                ExtToken = "forge_ext_adze",
                ExtBases = new[] { "piece_workbench_ext3", "piece_workbench_ext1" },
                ExtCost = Need("FineWood", 6, "Wood", 4, "Bronze", 2),
                ForSites = true,
            },
        };
        /// <summary>
        /// Keyed by the station's localized m_name, with the bench's trade or null as the value; a
        /// name present with a null value marks an own bench that has no trade.
        /// </summary>
        private static readonly Dictionary<string, Forge.Bench?> ByToken = new Dictionary<string, Forge.Bench?>(StringComparer.Ordinal);
        /// <summary>
        /// The localized names of every bench made, with or without a trade; Ours checks membership
        /// here.
        /// </summary>
        private static readonly HashSet<string> Tokens = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<Piece> ForgePieces = new List<Piece>();   // follow Forge
        private static readonly List<Piece> SharedPieces = new List<Piece>();  // follow Forge or BuildSites
        /// <summary>
        /// Recipes of the alloy bars, switched by Apply with the Forge setting.
        /// </summary>
        private static readonly List<Recipe> Made = new List<Recipe>();
        /// <summary>
        /// Set before any work starts, so a second call returns at once even if the first one
        /// failed part way.
        /// </summary>
        private static bool _registered;

        /// <summary>How far a worktop's top is lowered below the shown top before props are set on it.</summary>
        private const float ColliderLip = 0.05f;

        /// <summary>
        /// Mirrors the BuildSites setting, the same flag Apply reads when deciding on shared
        /// pieces.
        /// </summary>
        internal static bool SitesOn => BuildSites.On;

        /// <summary>Pairs of item name and amount, as a recoverable cost.</summary>
        private static RequirementConfig[] Need(params object[] pairs)
        {
            // Reads the arguments two at a time as name, then amount; an odd trailing argument is
            // ignored, and a non-string name or non-int amount throws on the cast. For example,
            // Need("Wood", 10, "Stone", 6) gives two requirements, each marked to be recovered
            // when the piece is taken down.
            var list = new List<RequirementConfig>();
            for (int index = 0; index + 1 < pairs.Length; index += 2)
                list.Add(new RequirementConfig { Item = (string)pairs[index], Amount = (int)pairs[index + 1], Recover = true });
            return list.ToArray();
        }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            // Each bench is built in its own try, so an exception from one kind logs a warning and
            // leaves the others. The module is only attempted when its bench was made, since it
            // must point at that station.
            foreach (Kind kind in Kinds)
            {
                try
                {
                    CraftingStation station = MakeStation(kind);
                    if (station != null && kind.ExtPrefab != null) MakeExtension(kind, station);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"Could not make {kind.Prefab} for part crafting, so it is left out. Everything else is unaffected. {exception.Message}");
                }
            }

            try
            {
                // Steel needs furnace level 1 and darksteel level 2. Both bars share one try, so
                // an exception while making steel also skips darksteel.
                MakeBar("MP_BarSteel", "Iron", "forge_bar_steel", new Color(0.7f, 0.78f, 0.86f, 1f), 1, Need("Iron", 3, "Coal", 2));
                MakeBar("MP_BarDarksteel", "BlackMetal", "forge_bar_darksteel", new Color(0.42f, 0.36f, 0.52f, 1f), 2, Need("BlackMetal", 2, "Silver", 1, "Coal", 2));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Could not make the alloy bars, so the alloy furnace has nothing to smelt this session. {exception.Message}");
            }

            // Apply reruns on config sync and after Jotunn's item and piece registration, and once
            // now, so the enabled flags match the settings at each of those points.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();
        }

        /// <summary>Show or hide the pieces and recipes to match the settings. The prefabs stay registered, so
        /// benches already built are left standing.</summary>
        internal static void Apply()
        {
            // Forge-only pieces follow Forge; shared pieces stay on while either setting is on;
            // null entries are skipped. Turning Forge off also closes any open part panel.
            bool forge = Forge.On;
            bool sites = BuildSites.On;
            foreach (Piece piece in ForgePieces) if (piece != null) piece.m_enabled = forge;
            foreach (Piece piece in SharedPieces) if (piece != null) piece.m_enabled = forge || sites;
            foreach (Recipe recipe in Made) if (recipe != null) recipe.m_enabled = forge;
            if (!forge) ForgePanel.Close();
        }

        /// <summary>Which trade a station is registered for, or null if it has none.</summary>
        internal static Forge.Bench? BenchOf(CraftingStation station)
            => station != null && ByToken.TryGetValue(station.m_name, out Forge.Bench? bench) ? bench : null;

        /// <summary>True for any of this mod's own benches.</summary>
        internal static bool Ours(CraftingStation station) => station != null && Tokens.Contains(station.m_name);

        // ------------------------------------------------------------------

        private static CraftingStation MakeStation(Kind kind)
        {
            // A prefab of this name already existing means the bench was made earlier; returning
            // null also stops Register from cloning a second module.
            if (PrefabManager.Instance.GetPrefab(kind.Prefab) != null) return null; // already made this session
            if (PrefabManager.Instance.GetPrefab(TableBase) == null) return null;

            // If the copy has no CraftingStation it is destroyed, so no half-made prefab is left
            // behind.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab, TableBase);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                if (prefab != null) UnityEngine.Object.DestroyImmediate(prefab);
                return null;
            }

            // The localized name doubles as the key in ByToken and Tokens; this is how the patches
            // later recognise the station from its m_name.
            string name = Loc.Token(kind.Token);
            station.m_name = name;
            // These benches need no roof or fire and show no basic recipes. Building is allowed
            // within 10 units, plus 2 for each level.
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_rangeBuild = 10f;
            station.m_extraRangePerLevel = 2f;
            // Recolour and Dress come before the icon is drawn, so the picture shows the tinted
            // bench with its props.
            Recolour(prefab, kind.Tint, kind.Prefab);
            Dress(prefab, kind);

            Piece piece = prefab.GetComponent<Piece>();
            // A picture of the dressed bench; where none could be drawn the cloned workbench's icon stays.
            Sprite icon = PaintTable.Draw(prefab);
            if (icon != null)
            {
                station.m_icon = icon;
                if (piece != null) piece.m_icon = icon;
            }

            // The bench is placed with the hammer, needs a workbench nearby and costs kind.Cost.
            var custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = name,
                Description = Loc.Token(kind.Token + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = CraftingStations.Workbench,
                Icon = icon,
                Requirements = kind.Cost,
            });
            // If Jotunn refuses the piece, the bench is entered in no list or lookup, and the null
            // return stops its module too.
            if (!PieceManager.Instance.AddPiece(custom) || custom.Piece == null)
            {
                Plugin.Log.LogWarning($"{kind.Prefab} could not be added to the hammer.");
                return null;
            }

            (kind.ForSites ? SharedPieces : ForgePieces).Add(custom.Piece);
            // Written only after a successful AddPiece, so the lookups name only benches that
            // reached the hammer.
            ByToken[name] = kind.Bench;
            Tokens.Add(name);
            return station;
        }

        /// <summary>An upgrade module for the bench that has just been made, cloned from the first existing base
        /// and pointed at that bench.</summary>
        private static void MakeExtension(Kind kind, CraftingStation station)
        {
            // Bases are tried in the order listed. A missing base is skipped and a failed clone
            // moves on to the next, so the first base that clones is used; for the weaponsmith,
            // forge_ext2 is only tried when forge_ext3 yields no prefab.
            GameObject prefab = null;
            foreach (string options in kind.ExtBases)
            {
                if (PrefabManager.Instance.GetPrefab(options) == null) continue;
                prefab = PrefabManager.Instance.CreateClonedPrefab(kind.ExtPrefab, options);
                if (prefab != null) break;
            }
            StationExtension extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // The copy must keep both a StationExtension and a Piece; otherwise it is destroyed
            // and the bench stays without a module.
            if (extension == null || piece == null)
            {
                if (prefab != null) UnityEngine.Object.DestroyImmediate(prefab);
                return;
            }
            // Pointing m_craftingStation at the new bench ties the module to it. It must stand
            // within 5 units of the bench, and m_stack is turned off for it.
            extension.m_craftingStation = station;
            extension.m_maxStationDistance = 5f;
            extension.m_stack = false;
            Recolour(prefab, kind.Tint, kind.ExtPrefab);
            // The module is built near its own bench, since its crafting station is kind.Prefab,
            // and it keeps the cloned base's icon because none is drawn for it.
            var custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(kind.ExtToken),
                Description = Loc.Token(kind.ExtToken + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = kind.Prefab,
                Icon = piece.m_icon,
                Requirements = kind.ExtCost,
            });
            if (PieceManager.Instance.AddPiece(custom) && custom.Piece != null)
                (kind.ForSites ? SharedPieces : ForgePieces).Add(custom.Piece);
        }

        /// <summary>An alloy bar cloned from an existing bar, smelted two at a time at the alloy furnace.</summary>
        private static void MakeBar(string name, string source, string token, Color tint, int level, RequirementConfig[] cost)
        {
            // Skips a bar that already exists this session or whose source bar is missing.
            if (PrefabManager.Instance.GetPrefab(name) != null) return;
            if (PrefabManager.Instance.GetPrefab(source) == null) return;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            Recolour(prefab, tint, name);
            // Name, description and icon are written onto the shared item data as well as into the
            // ItemConfig, so the cloned prefab carries them directly. A drawn icon replaces all of
            // the source's icons.
            ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
            data.m_name = Loc.Token(token);
            data.m_description = Loc.Token(token + "_desc");
            Sprite icon = PaintTable.Draw(prefab);
            if (icon != null) data.m_icons = new[] { icon };
            // Each craft at the furnace yields two bars, and the furnace must be at least at the
            // given level.
            var custom = new CustomItem(prefab, false, new ItemConfig
            {
                Name = Loc.Token(token),
                Description = Loc.Token(token + "_desc"),
                CraftingStation = FurnacePrefab,
                MinStationLevel = level,
                Amount = 2,
                Requirements = cost,
            });
            if (!ItemManager.Instance.AddItem(custom)) { Plugin.Log.LogWarning($"The {name} bar could not be added to the game."); return; }
            // Only a recipe Jotunn actually created is tracked, so Apply can switch it with the
            // Forge setting.
            if (custom.Recipe?.Recipe != null) Made.Add(custom.Recipe.Recipe);
        }

        private static void Recolour(GameObject root, Color tint, string suffix)
        {
            // Each material with a _Color property is copied, renamed with the suffix and tinted,
            // so the source prefab's shared materials stay untouched. The colour is multiplied
            // channel by channel: white under the weaponsmith tint becomes (0.62, 0.6, 0.58), and
            // a tint channel of 1 leaves that channel as it was. Particle renderers are skipped.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                Material[] shared = renderer.sharedMaterials;
                for (int index = 0; index < shared.Length; index++)
                {
                    if (shared[index] == null || !shared[index].HasProperty("_Color")) continue;
                    var material = new Material(shared[index]);
                    material.name = shared[index].name + "_" + suffix;
                    material.color = shared[index].color * tint;
                    shared[index] = material;
                }
                // sharedMaterials hands back a copy of the array, so the edited array must be
                // assigned back for the new materials to take effect.
                renderer.sharedMaterials = shared;
            }
        }

        // ---- shape -----------------------------------------------------

        /// <summary>The top of the table, in the table's own frame, for the props to stand on. It is the solid box
        /// collider with the largest xz footprint, its top lowered by a small lip; where that collider is too small
        /// against the shown bounds, or its top is not below the shown top by at least that lip, the shown bounds
        /// are used instead.</summary>
        private static Bounds Worktop(GameObject table)
        {
            // The shown bounds of the whole table, in its own frame, are the fallback answer.
            Bounds fallback = PaintTable.Shown(table, table.transform);
            var pad = new Bounds();
            float least = 0f;
            // Only solid box colliders whose own GameObject is active count; triggers are skipped.
            foreach (BoxCollider box in table.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box == null || box.isTrigger || !box.gameObject.activeSelf) continue;
                Vector3 half = box.size * 0.5f;
                // The box is measured in the table's frame by moving all eight corners there and
                // growing a bounds around them; bits 0, 1 and 2 of the corner index pick the minus
                // or plus side on x, y and z. Starting at the centre with zero size keeps the
                // frame's origin out of the bounds.
                var bounds = new Bounds(table.transform.InverseTransformPoint(box.transform.TransformPoint(box.center)), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = box.center + new Vector3((corner & 1) == 0 ? -half.x : half.x,
                                                             (corner & 2) == 0 ? -half.y : half.y,
                                                             (corner & 4) == 0 ? -half.z : half.z);
                    bounds.Encapsulate(table.transform.InverseTransformPoint(box.transform.TransformPoint(point)));
                }
                float area = bounds.size.x * bounds.size.z;
                // Keeps the box with the widest xz footprint; a later box of equal area does not
                // replace it.
                if (area > least) { pad = bounds; least = area; }
            }
            // Example with a shown top at 1.0 and width 2.0: a box 1.0 wide fails the 60% test,
            // which needs 1.2. A box 1.8 wide with its top at 0.98 fails the lip test, since 0.98
            // ≥ 0.95. A box 1.8 wide with its top at 0.9 passes, and its top is lowered to 0.85.
            if (least <= 0f || pad.size.x < fallback.size.x * 0.6f || pad.size.z < fallback.size.z * 0.6f
                || pad.max.y >= fallback.max.y - ColliderLip)
                return fallback;
            pad.max = new Vector3(pad.max.x, pad.max.y - ColliderLip, pad.max.z);
            return pad;
        }

        private static void Dress(GameObject table, Kind kind)
        {
            Bounds pad = Worktop(table);
            // A top under 0.1 in either direction gets no props and no side model.
            if (pad.size.x < 0.1f || pad.size.z < 0.1f) return;
            // The longer horizontal side is the long axis; U runs along it and V across, each as a
            // fraction of the half-length. On a pad 2.0 by 1.0 along x and z, the sword at U
            // -0.45, V 0.1 lands 0.45 toward minus x and 0.05 toward plus z from the centre of the
            // top.
            bool alongX = pad.size.x >= pad.size.z;
            float along = (alongX ? pad.size.x : pad.size.z) * 0.5f;
            float across = (alongX ? pad.size.z : pad.size.x) * 0.5f;
            // All props hang under one ForgeLook child of the table, so they move with it.
            var root = new GameObject("ForgeLook");
            root.transform.SetParent(table.transform, false);

            foreach (Prop prop in kind.Props)
            {
                Vector3 at = (alongX ? new Vector3(prop.U * along, 0f, prop.V * across)
                                     : new Vector3(prop.V * across, 0f, prop.U * along));
                var origin = new Vector3(pad.center.x, pad.max.y, pad.center.z) + at;
                PaintTable.Prop(root.transform, prop.Prefab, origin, prop.Wide, prop.Turn, out float _);
            }

            // Only kinds with a side model go on. It is set at height 0 in the table's frame, 0.85
            // past the pad's low end along the long axis.
            if (kind.Beside == null) return;
            Vector3 where = alongX ? new Vector3(pad.min.x - 0.85f, 0f, pad.center.z)
                                    : new Vector3(pad.center.x, 0f, pad.min.z - 0.85f);
            Transform stone = PaintTable.Prop(root.transform, kind.Beside, where, 1.3f, 0f, out float height);
            // A solid box around the side model, on the table's own layer.
            if (stone != null)
            {
                // The side model's shown bounds become a box collider on a child of the table, on
                // the table's layer, so the side model is solid.
                Bounds shown = PaintTable.Shown(stone.gameObject, table.transform);
                var collider = new GameObject("ForgeSolid") { layer = table.layer };
                collider.transform.SetParent(table.transform, false);
                BoxCollider box = collider.AddComponent<BoxCollider>();
                box.center = shown.center;
                box.size = shown.size;
            }
            if (kind.Glow)
            {
                var ember = new GameObject("ForgeEmber");
                ember.transform.SetParent(root.transform, false);
                // The light sits over the side model at 35% of the height PaintTable.Prop reports,
                // but never lower than 0.4: a height of 2 gives 0.7, and a height of 0.8 gives
                // 0.4.
                ember.transform.localPosition = where + new Vector3(0f, Mathf.Max(0.4f, height * 0.35f), 0f);
                var light = ember.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.55f, 0.25f, 1f);
                light.intensity = 0.6f;
                light.range = 3.5f;
                light.shadows = LightShadows.None;
            }
        }

        // ---- use -------------------------------------------------------

        /// <summary>A plain use of one of these benches by the local player opens the part panel.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CraftingStation), "Interact")]
        private static bool OpenTheForge(CraftingStation __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
        {
            // Returning true lets the game's own Interact run. Repeats, alt-use, a disabled Forge
            // and any user other than the local player all get the plain crafting station.
            if (repeat || alt || !Forge.On || user == null || user != Player.m_localPlayer) return true;
            Forge.Bench? bench = BenchOf(__instance);
            // Benches with no trade, such as the furnace, and stations out of use range also fall
            // through to the plain station.
            if (!bench.HasValue || !__instance.InUseDistance(user)) return true;
            ForgePanel.Open(__instance, bench.Value);
            // The panel replaces the normal use: the original Interact is skipped and the reported
            // result is false.
            __result = false;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
        private static void SayHowToForge(CraftingStation __instance, ref string __result)
        {
            // The hover text is replaced under the same checks that open the panel, except repeat
            // and alt, and only when the localizer exists to expand the key names.
            if (!Forge.On || !BenchOf(__instance).HasValue || Player.m_localPlayer == null
                || !__instance.InUseDistance(Player.m_localPlayer) || Localization.instance == null)
                return;
            // The text holds the bench name, the use key for the part panel, the level line and
            // the alt-plus-use keys for the plain station; Localize turns the $KEY_ names into the
            // bound keys.
            string plain = Loc.T("forge_station_level", __instance.GetLevel(true))
                + "\n[<color=yellow><b>$KEY_AltPlace</b></color> + <color=yellow><b>$KEY_Use</b></color>] " + Loc.T("forge_station_plain");
            __result = Localization.instance.Localize(__instance.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                + Loc.T("forge_station_use") + "\n" + plain);
        }

        /// <summary>
        /// One prop on the worktop. U and V are fractions of the pad's half-length and half-width,
        /// so values between -1 and 1 keep its origin on the pad; Prefab, Wide and Turn are handed
        /// to PaintTable.Prop unchanged.
        /// </summary>
        private sealed class Prop
        {
            internal string Prefab;
            internal float U;
            internal float V;
            internal float Wide;
            internal float Turn;
        }

        /// <summary>
        /// Everything MakeStation, Dress and MakeExtension need for one bench: its names, look,
        /// costs, and the module's prefab, name and base choices. ForSites picks the shared piece
        /// list.
        /// </summary>
        private sealed class Kind
        {
            internal string Prefab;
            internal string Token;
            internal Forge.Bench? Bench;     // null: used as a plain station
            internal Color Tint;
            internal Prop[] Props;
            internal string Beside;          // a model set at the side, off the pad
            internal bool Glow;              // a dim light above the side model
            internal RequirementConfig[] Cost;
            internal string ExtPrefab;
            internal string ExtToken;
            internal string[] ExtBases;
            internal RequirementConfig[] ExtCost;
            internal bool ForSites;
        }
    }
}
