using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Jarl's Bench: a workbench of its own with four pillars that join onto
    // it - the runes, the enchanting table, the anvil and the altar. Once the
    // bench is on and what it waits for is beaten, the mod's own recipes move
    // off the game's tables onto it, and each pillar opens its share of them.
    // Switching it off, or losing the unlock, hands them back.
    //
    // The model, the icon and the pillar positions are read out of
    // cysara_stations, the same bundle the enchanting table reads its own
    // from.
    [HarmonyPatch]
    internal static class JarlsBench
    {
        internal const string BenchPrefab = "MP_JarlsBench";
        internal const string RunesPrefab = "MP_JarlsBench_Runes";
        internal const string EnchantPrefab = "MP_JarlsBench_Enchant";
        internal const string AnvilPrefab = "MP_JarlsBench_Anvil";
        internal const string AltarPrefab = "MP_JarlsBench_Altar";
        internal const string BundleName = "cysara_stations.bundle";
        private const string BenchBase = "piece_workbench";
        // The workbench's extension first, the forge's as the fallback.
        private static readonly string[] PartBases =
        {
            "piece_workbench_ext1",
            "forge_ext1",
        };
        private const string SnapTag = "snappoint";

        // How far a pillar reaches for its bench.
        private const float PartReach = 5f;

        // Where the attachment points sit around the bench, used only if the
        // model's own "attach_ext_N" children are not there.
        private static readonly Vector3[] AttachPoints =
        {
            new Vector3(1.984f, 0f, -0.077f),
            new Vector3(-2.016f, 0f, -0.077f),
            new Vector3(1.834f, 0f, 1.923f),
            new Vector3(-1.866f, 0f, 1.923f),
        };

        internal enum Part { None, Runes, Enchant, Anvil, Altar }

        // What each pillar is, in the order the hammer shows them: what it is
        // called, the model it wears, and what it takes.
        private sealed class Kind
        {
            internal Part Part;
            internal string Prefab;
            internal string Short;
            internal string Token;
            internal RequirementConfig[] Cost;
        }

        // What a moved recipe had before the bench took it.
        private sealed class Kept
        {
            internal CraftingStation Station;
            internal CraftingStation Repair;
            internal int Level;
            internal Part Part;
        }

        private static readonly Kind[] Kinds =
        {
            new Kind
            {
                Part = Part.Runes, Prefab = RunesPrefab, Short = "Runes",
                Token = "jarlsbench_runes",
                Cost = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "FineWood", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 5, Recover = true },
                }
            },
            new Kind
            {
                Part = Part.Enchant, Prefab = EnchantPrefab, Short = "Enchant",
                Token = "jarlsbench_enchant",
                Cost = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Bronze", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 10, Recover = true },
                }
            },
            new Kind
            {
                Part = Part.Anvil, Prefab = AnvilPrefab, Short = "Anvil",
                Token = "jarlsbench_anvil",
                Cost = new[]
                {
                    new RequirementConfig { Item = "Bronze", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Coal", Amount = 4, Recover = true },
                }
            },
            new Kind
            {
                Part = Part.Altar, Prefab = AltarPrefab, Short = "Altar",
                Token = "jarlsbench_altar",
                Cost = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "TrophyDeer", Amount = 1, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 4, Recover = true },
                },
            },
        };

        // What building the bench itself takes.
        private static readonly RequirementConfig[] BenchCost =
        {
            new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
            new RequirementConfig { Item = "Stone", Amount = 6, Recover = true },
            new RequirementConfig { Item = "Flint", Amount = 4, Recover = true },
            new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true },
        };

        // On or off. Switching it off takes the bench and its pillars out of
        // the hammer and hands the recipes back to the game's own tables.
        internal static Synced<bool> Enabled;

        // What has to be beaten before the bench takes any recipes.
        // "none", or leaving it empty, needs nothing.
        internal static Synced<string> Needs;

        // On means the bench also takes the basic kit: the flashbang, the
        // lantern, the backpack, the rope, the whetstones, the saddles and the
        // mossheart. Off leaves those where they are.
        internal static Synced<bool> TakesBasics;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        // A token rather than a fixed string, so the bench's name follows the
        // language the game is playing in.
        internal static string BenchToken { get { return Loc.Token("jarlsbench"); } }

        // The bench as built, or null if it was not.
        private static CraftingStation _station;
        internal static CraftingStation Station { get { return _station; } }

        // The station's list of what is joined to it.
        private static readonly AccessTools.FieldRef<CraftingStation, List<StationExtension>> Attached =
            SafeAccess.FieldRef<CraftingStation, List<StationExtension>>("m_attachedExtensions");

        // Every piece, so it can be switched off as one.
        private static readonly List<Piece> Pieces = new List<Piece>();

        // Token of an extension -> which pillar it is.
        private static readonly Dictionary<string, Part> PartByToken =
            new Dictionary<string, Part>(StringComparer.Ordinal);

        // True once Register has run.
        private static bool _registered;

        // True once the cysara_stations bundle has been found.
        private static bool _bundle;

        // The highest level the bench reaches with all its pillars on.
        private const int TopLevel = 5;

        // Made at the forge and left there.
        private const string StaysAtForge = "IronNails";

        // Items with no pillar of their own that the bench takes.
        private static readonly HashSet<string> Plain = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_Flashbang", "MP_HipLantern", "MP_Backpack", "MP_TravelStone", "MP_Gleipnir",
        };

        // The basic kit, only taken when TakesBasics is on.
        private static readonly HashSet<string> Basics = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_Flashbang", "MP_HipLantern", "MP_Backpack", "MP_TamingRope", "MP_Whetstone_Rough",
            "MP_Whetstone_Fine", "MP_SaddleBoar", "MP_SaddleWolf", "MP_Mossheart",
        };

        // What is laid down at the altar.
        private static readonly HashSet<string> Offerings = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_TornLedger", "MP_Oathring", "MP_DrownedEmber", "MP_Mossheart",
            "MP_WanderersEye", "MP_FourthHorn", "MP_UnfedPortion", "MP_UnpaidRing",
        };

        private static readonly Action<InventoryGui, bool> UpdateCraftingPanel =
            SafeAccess.Call<Action<InventoryGui, bool>>(typeof(InventoryGui), "UpdateCraftingPanel");

        // Every recipe the bench has taken, with what it had before.
        private static readonly Dictionary<Recipe, Kept> Moved = new Dictionary<Recipe, Kept>();

        private static bool _wasMoving;
        private static bool _toldWaiting;

        internal static void Register()
        {
            // Register runs once only; a second call would hook Apply onto the same events again
            // and add a second bench and set of pillars.
            if (_registered) return;
            _registered = true;

            _bundle = Bundles.Present(BundleName);
            Plugin.Detail(_bundle
                ? "Jarl's Bench found the cysara_stations bundle and wears its own models."
                : "Jarl's Bench has no cysara_stations bundle, so it wears the game's own workbench looks for now.");

            try
            {
                MakeBench();
                // Pillars are only made once the bench exists, because each one binds its
                // extension to _station and is built only near BenchPrefab.
                if (_station != null) foreach (Kind kind in Kinds) MakePart(kind);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jarl's Bench could not finish making its pieces, so some may be missing. Everything else is unaffected. " + e);
            }

            // Apply runs again whenever the synced settings change or the game registers items or
            // pieces, so recipes that appear late are still taken.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            // The first Apply may find no ObjectDB yet; it still switches the pieces on or off and
            // waits for the later events to move recipes.
            Apply();
        }

        // The named model out of the bundle, or null.
        private static GameObject Model(string shortName)
        {
            return _bundle ? Bundles.Prefab(BundleName, "MP_StationModel_" + shortName) : null;
        }

        // The named icon out of the bundle, or null.
        private static Sprite Icon(string shortName)
        {
            return _bundle ? Bundles.Sprite(BundleName, "MP_StationIcon_" + shortName) : null;
        }

        // A copy of the first base that exists, under the name given. Null if
        // the name is already taken or none of the bases exists.
        private static GameObject Clone(string name, string[] bases)
        {
            // A name that is already registered returns null, so a second call never makes a
            // duplicate prefab.
            if (PrefabManager.Instance.GetPrefab(name) != null) return null;

            foreach (string p in bases)
            {
                if (PrefabManager.Instance.GetPrefab(p) == null) continue;
                GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, p);
                if (copy != null) return copy;
            }
            Plugin.Log.LogWarning("Jarl's Bench found none of " + String.Join(", ", bases) + " to shape " + name + " from, so it is left out. Everything else is unaffected.");
            return null;
        }

        // Dress a copy in the bundle's model: the base's own looks are hidden,
        // its solid colliders removed, and the model put in their place on the
        // copy's layer.
        private static GameObject Dress(GameObject copy, GameObject look)
        {
            if (copy == null || look == null) return null;
            Vetr.HideBase(copy);

            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
            {
                // Only solid colliders go; trigger colliders stay, since they may still be used by
                // the base.
                if (c != null && !c.isTrigger) UnityEngine.Object.DestroyImmediate(c);
            }

            GameObject model = UnityEngine.Object.Instantiate(look, copy.transform);
            model.name = look.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;
            foreach (Transform bit in model.GetComponentsInChildren<Transform>(true))
            {
                // Every child takes the copy's layer, or the model could be ignored by checks made
                // on the copy's layer.
                bit.gameObject.layer = copy.layer;
            }
            Vetr.Solid(model);
            return model;
        }

        // A place another piece can snap onto.
        private static void Snap(GameObject prefab, Vector3 at)
        {
            var snap = new GameObject("_snappoint")
            {
                tag = SnapTag,
                layer = prefab.layer,
            };
            snap.transform.SetParent(prefab.transform, false);
            snap.transform.localPosition = at;
            // Snap points are kept inactive; the point only needs to sit under the prefab with the
            // tag.
            snap.SetActive(false);
        }

        // The bench that pillars stand on. It is its own station with its own
        // level, built with the hammer at a workbench.
        private static void MakeBench()
        {
            GameObject prefab = Clone(BenchPrefab, new[] { BenchBase });
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                if (prefab != null)
                {
                    Plugin.Log.LogWarning("MP_JarlsBench came out without a crafting station, so Jarl's Bench is left out.");
                    UnityEngine.Object.DestroyImmediate(prefab);
                }
                return;
            }

            // Under its own token, and its own reach.
            station.m_name = BenchToken;
            station.m_rangeBuild = 10f;
            station.m_extraRangePerLevel = 2f;
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_showBasicRecipies = false;
            station.m_useDistance = 2.6f;
            station.m_discoverRange = 6f;

            GameObject model = Dress(prefab, Model("Main"));

            // A snap point for each pillar: where the model says, or where
            // AttachPoints puts it.
            for (int i = 0; i < AttachPoints.Length; i++)
            {
                // The model's attach_ext_N children are numbered from 1, so index i maps to i + 1.
                Transform at = model != null
                    ? model.transform.Find("attach_ext_" + (i + 1))
                    : null;
                Snap(prefab, at != null ? at.localPosition : AttachPoints[i]);
            }

            // The point the pillars' connections run to.
            if (model != null)
            {
                var spot = new GameObject("connection");
                spot.layer = prefab.layer;
                spot.transform.SetParent(prefab.transform, false);
                spot.transform.localPosition = new Vector3(0f, 1.05f, 0f);
                station.m_connectionPoint = spot.transform;
            }

            Piece piece = prefab.GetComponent<Piece>();
            Sprite icon = Icon("Main") ?? (piece != null ? piece.m_icon : null);
            if (icon != null) station.m_icon = icon;

            var custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = BenchToken,
                Description = Loc.Token("jarlsbench_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = CraftingStations.Workbench,
                Icon = icon,
                Requirements = BenchCost,
            });

            if (!PieceManager.Instance.AddPiece(custom) || custom.Piece == null)
            {
                Plugin.Log.LogWarning("Jarl's Bench could not be added to the hammer.");
                return;
            }

            Pieces.Add(custom.Piece);
            // _station is only set once the piece has been added, so a bench that failed leaves
            // the pillars unmade and Moving off.
            _station = station;
        }

        // One pillar, bound to the bench the way the game's own extensions are
        // bound to their station.
        private static void MakePart(Kind kind)
        {
            GameObject prefab = Clone(kind.Prefab, PartBases);
            var extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (extension == null || piece == null)
            {
                if (prefab != null)
                {
                    Plugin.Log.LogWarning(kind.Prefab + " came out without a station extension, so it is left out.");
                    UnityEngine.Object.DestroyImmediate(prefab);
                }
                return;
            }

            extension.m_craftingStation = _station;
            extension.m_maxStationDistance = PartReach;
            // Pillars do not stack and draw no constant connection, so each one counts once toward
            // the level.
            extension.m_stack = false;
            extension.m_continousConnection = false;
            extension.m_connectionOffset = new Vector3(0f, 0.9f, 0f);
            piece.m_spaceRequirement = 1.2f;

            Dress(prefab, Model(kind.Short));

            // The snap point sits at the pillar's own position.
            Snap(prefab, Vector3.zero);

            Sprite icon = Icon(kind.Short) ?? piece.m_icon;
            var custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(kind.Token),
                Description = Loc.Token(kind.Token + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                // Built only near the bench it joins.
                CraftingStation = BenchPrefab,
                Icon = icon,
                Requirements = kind.Cost,
            });

            if (!PieceManager.Instance.AddPiece(custom) || custom.Piece == null)
            {
                Plugin.Log.LogWarning(kind.Prefab + " could not be added to the hammer.");
                return;
            }

            Pieces.Add(custom.Piece);
            // The token is recorded only after a successful add, which is how PartOf can tell
            // these pillars from the game's own.
            PartByToken[Loc.Token(kind.Token)] = kind.Part;
        }

        // Is this Jarl's Bench.
        internal static bool Is(CraftingStation station)
        {
            // Benches are told apart by m_name, which is the bench's token, so any station with
            // that name counts as Jarl's Bench.
            return station != null && _station != null && station.m_name == _station.m_name;
        }

        // The level of a station, or 0 if it is not ours.
        internal static int Level(CraftingStation station)
        {
            return Is(station) ? station.GetLevel() : 0;
        }

        // Which pillar an extension is, or None for any other extension.
        internal static Part PartOf(StationExtension extension)
        {
            var piece = extension != null ? extension.GetComponent<Piece>() : null;
            Part part;
            // Pillars are found by the piece name they were registered under; a pillar that failed
            // to register is never in PartByToken and counts as None.
            return piece != null && PartByToken.TryGetValue(piece.m_name, out part)
                ? part : Part.None;
        }

        // True if this bench has the given pillar joined to it.
        internal static bool Has(CraftingStation station, Part part)
        {
            // With no field access to the attached list, no pillar ever counts as joined.
            if (!Is(station) || part == Part.None || Attached == null) return false;

            // Refresh its list of what is joined to it.
            station.GetExtentionCount();
            List<StationExtension> joined = Attached(station);
            if (joined == null) return false;
            foreach (StationExtension one in joined)
            {
                if (one != null && PartOf(one) == part) return true;
            }
            return false;
        }

        // True if this bench enchants: its Enchant pillar is on it.
        internal static bool Hosts(CraftingStation station)
        {
            return On && Has(station, Part.Enchant);
        }

        // The enchanting bench standing in range of a point, or null.
        internal static CraftingStation HostNear(Vector3 point)
        {
            if (!On || _station == null) return null;
            CraftingStation station = CraftingStation.HaveBuildStationInRange(_station.m_name, point);
            return Hosts(station) ? station : null;
        }

        // The pillars standing on a bench, for its hover text.
        private static string Joined(CraftingStation station)
        {
            var names = new List<string>();
            foreach (Kind kind in Kinds)
            {
                if (Has(station, kind.Part)) names.Add(Loc.Token(kind.Token));
            }
            return String.Join(", ", names.ToArray());
        }

        // The bench names its level, what it is joined to, and whether it
        // enchants.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
        private static void BenchSaysWhatIsJoined(CraftingStation __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            // The extra text is only added near the local player and once localization is ready,
            // since the tokens need it.
            if (!Is(__instance) || player == null || !__instance.InUseDistance(player)
                || Localization.instance == null) return;

            string added = Loc.T("jarlsbench_level", __instance.GetLevel());
            string joined = Joined(__instance);
            added += "\n" + (joined.Length > 0
                ? Loc.T("jarlsbench_joined", joined)
                : Loc.T("jarlsbench_alone"));

            if (!On)
            {
                added += "\n" + Loc.T("jarlsbench_off");
            }
            else if (Enchanting.On && Has(__instance, Part.Enchant))
            {
                added += "\n" + Loc.T("jarlsbench_enchant_here",
                    Loc.T("ench_mode_enchant"));
            }

            __result += "\n" + Localization.instance.Localize(added);
        }

        // A pillar says whether it has found its bench. Other extensions are
        // left as the game wrote them.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationExtension), "GetHoverText")]
        private static void PartSaysWhereItBelongs(StationExtension __instance, ref string __result)
        {
            if (__instance == null || Localization.instance == null
                || PartOf(__instance) == Part.None) return;

            // The hover only tells whether a bench is in reach; it never checks which pillar is
            // already there.
            bool onBench = __instance.FindClosestStationInRange(
                __instance.transform.position) != null;
            string note = onBench
                ? Loc.T("jarlsbench_ext_joined")
                : Loc.T("jarlsbench_ext_far", Mathf.RoundToInt(__instance.m_maxStationDistance));

            __result += "\n" + Localization.instance.Localize(note);
        }

        // The bench cannot be built before it is unlocked.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void BenchWaitsForItsBoss(Piece piece, ref bool __result)
        {
            // Only a successful check for the bench itself is turned down, so the player sees it
            // as unaffordable until it is unlocked.
            if (!__result || piece == null || _station == null
                || piece.m_name != _station.m_name || Unlocked) return;

            __result = false;
        }

        // Whether what the bench waits for has been beaten.
        internal static bool Unlocked
        {
            get
            {
                string needs = Needs == null ? "" : (Needs.Value ?? "").Trim();
                // Leaving it empty, or setting "none" in any letter case, unlocks the bench at
                // once.
                if (needs.Length == 0 || String.Equals(needs, "none", StringComparison.OrdinalIgnoreCase)) return true;
                return BossGates.Beaten(BossGates.KeyOf(needs));
            }
        }

        // True while the bench holds the recipes.
        internal static bool Moving
        {
            get { return On && _station != null && Unlocked; }
        }

        // Whether the bench takes this recipe, and which pillar opens it.
        internal static bool Ours(Recipe recipe, out Part part)
        {
            part = Part.None;
            if (recipe == null || recipe.m_item == null) return false;

            string name = recipe.m_item.gameObject.name;
            // IronNails are checked first, so no rule below can move them off the forge.
            if (name == StaysAtForge) return false;

            if (name == "MP_Runestone" || name.StartsWith("MP_Rune_", StringComparison.Ordinal))
            {
                part = Part.Runes;
                return true;
            }
            if (Offerings.Contains(name))
            {
                part = Part.Altar;
                return true;
            }
            // Legendaries, vault gear and the green lantern ring all need the Anvil pillar.
            if (SupporterLegendaries.Of(recipe.m_item.m_itemData?.m_shared) != null
                || Vault(recipe) || name == "MP_LanternRing_Green")
            {
                part = Part.Anvil;
                return true;
            }
            // Plain items need no pillar; they show as soon as the bench holds them.
            return Plain.Contains(name)
                || name.StartsWith("MP_Whetstone_", StringComparison.Ordinal)
                || name.StartsWith("MP_TamingRope", StringComparison.Ordinal)
                || name.StartsWith("MP_Saddle", StringComparison.Ordinal)
                || Features.IsExtraRecipe(recipe);
        }

        // True for a recipe of the vault's gear.
        private static bool Vault(Recipe recipe)
        {
            foreach (GearKind kind in VaultGear.Kinds)
            {
                if ((kind != null ? kind.Recipes : null) != null
                    && Array.IndexOf(kind.Recipes, recipe) >= 0) return true;
            }
            return false;
        }

        // True for a recipe of the basic kit.
        internal static bool Basic(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null) return false;
            return Basics.Contains(recipe.m_item.gameObject.name) || Features.IsExtraRecipe(recipe);
        }

        private static bool Wanted(Recipe recipe)
        {
            // With TakesBasics off, the basic kit and the extra recipes stay where they are;
            // everything else is still taken.
            return TakesBasics != null && TakesBasics.Value || !Basic(recipe);
        }

        // The bench level a moved recipe needs: the tier of the station it came
        // from, and at least two for anything a pillar opens.
        private static int LevelFor(Part part, CraftingStation from, int level)
        {
            int tier = Tier(from, level);
            // Pillar recipes need at least level 2, so a bench with no pillar at all cannot make
            // them.
            if (part != Part.None) tier = Mathf.Max(2, tier);
            // The result stays between 1 and 4, so quality steps can still climb to TopLevel.
            return Mathf.Clamp(tier, 1, 4);
        }

        private static int Tier(CraftingStation from, int level)
        {
            // Stations not listed here, and recipes with no station, fall to tier 4.
            switch (from != null ? from.gameObject.name : "")
            {
                case BenchBase:
                case "MP_EnchantTable":
                    return 1;
                case "forge":
                case "piece_cauldron":
                case "piece_stonecutter":
                    // At the forge, cauldron and stonecutter: levels 1 to 2 give tier 2, 3 to 4
                    // give tier 3, and above 4 give tier 4.
                    if (level <= 2) return 2;
                    if (level > 4) return 4;
                    return 3;
                default:
                    return 4;
            }
        }

        // Switches the pieces on or off, and moves the recipes onto the bench
        // or hands them back.
        internal static void Apply()
        {
            bool built = On && _station != null;
            foreach (Piece piece in Pieces)
            {
                if (piece != null) piece.m_enabled = built;
            }

            bool moving = Moving;
            // _wasMoving is set before the early return, so Recheck will not call Apply again
            // until Moving really changes, even while the ObjectDB is missing.
            _wasMoving = moving;
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return;

            int taken = 0;
            int given = 0;
            foreach (Recipe recipe in db.m_recipes)
            {
                Part part;
                if (!Ours(recipe, out part)) continue;

                if (moving && Wanted(recipe))
                {
                    // A recipe with no station is made by hand and is left alone; one already on
                    // the bench is skipped so its Kept entry keeps what it had first.
                    if (recipe.m_craftingStation == null || recipe.m_craftingStation == _station) continue;
                    Moved[recipe] = new Kept
                    {
                        Station = recipe.m_craftingStation,
                        Repair = recipe.m_repairStation,
                        Level = recipe.m_minStationLevel,
                        Part = part,
                    };
                    // With no repair station of its own, the recipe is still repaired where it
                    // used to be made, not at the bench.
                    if (recipe.m_repairStation == null) recipe.m_repairStation = recipe.m_craftingStation;
                    // The level is worked out from the old station before the bench takes its
                    // place. For example, a forge recipe at level 3 gets tier 3; an altar offering
                    // from the workbench gets tier 1, raised to 2.
                    recipe.m_minStationLevel = LevelFor(part, recipe.m_craftingStation, recipe.m_minStationLevel);
                    recipe.m_craftingStation = _station;
                    taken++;
                }
                else
                {
                    Kept kept;
                    if (!Moved.TryGetValue(recipe, out kept)) continue;
                    // The recipe is only given back if it still sits on the bench; if something
                    // else has changed its station since, that station stays, but the Kept entry
                    // is dropped in both cases.
                    if (recipe.m_craftingStation == _station)
                    {
                        recipe.m_craftingStation = kept.Station;
                        recipe.m_repairStation = kept.Repair;
                        recipe.m_minStationLevel = kept.Level;
                        given++;
                    }
                    // Removing here is safe because the loop walks db.m_recipes, not Moved.
                    Moved.Remove(recipe);
                }
            }

            if (taken > 0)
                Plugin.Log.LogInfo("Jarl's Bench took over " + taken + " CysaRa recipe(s) from the game's own tables.");
            if (given > 0)
                Plugin.Log.LogInfo("Jarl's Bench gave " + given + " CysaRa recipe(s) back to the game's own tables.");
            if (taken > 0 || given > 0) RefreshOpenList();

            Enchanting.ShowTable();

            // The waiting message is logged once when the bench is built but still locked, and not
            // again on every Apply until the state flips.
            bool waiting = built && !moving;
            if (waiting != _toldWaiting)
            {
                _toldWaiting = waiting;
                if (waiting)
                {
                    Plugin.Log.LogInfo("CysaRa stations is on, but Jarl's Bench needs " + Needs?.Value
                        + " first, so the game's own tables keep the CysaRa recipes until then.");
                }
            }
        }

        private static void Recheck()
        {
            // Boss keys can arrive or be added at any time; Apply only runs when the unlock really
            // changes, which keeps the moves from being repeated.
            if (Moving != _wasMoving) Apply();
        }

        // A moved recipe that a pillar opens needs that pillar on the bench.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "RequiredCraftingStation")]
        private static void PartOpensItsRecipes(Player __instance, Recipe recipe, ref bool __result)
        {
            Kept kept;
            // Only recipes the bench took and still holds are checked; recipes without a pillar
            // and recipes handed back keep the game's own answer.
            if (!__result || recipe == null || Moved.Count == 0 || !Moved.TryGetValue(recipe, out kept)
                || kept.Part == Part.None || recipe.m_craftingStation != _station) return;

            CraftingStation station = __instance.GetCurrentCraftingStation();
            // The pillar only matters while the player stands at Jarl's Bench; at any other
            // station the result is left as it is.
            if (Is(station) && !Has(station, kept.Part)) __result = false;
        }

        // Each quality step of a moved recipe asks one bench level more.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static void BenchLadder(Recipe __instance, int quality, ref int __result)
        {
            if (Moved.Count > 0 && __instance != null && _station != null
                && __instance.m_craftingStation == _station && Moved.ContainsKey(__instance))
            {
                // The first quality asks the recipe's stored level and each step after it one
                // more, up to TopLevel. For example, level 2 at quality 3 gives 2 + 3 - 1 = 4;
                // level 4 at quality 3 gives 6, clamped to 5.
                __result = Mathf.Clamp(Mathf.Max(1, __instance.m_minStationLevel) + quality - 1, 1, TopLevel);
            }
        }

        // The bench lists every moved recipe its pillars open.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static void BenchListsItsOwn(Player __instance, ref List<Recipe> available)
        {
            if (__instance != Player.m_localPlayer || available == null || Moved.Count == 0
                || _station == null) return;

            CraftingStation station = __instance.GetCurrentCraftingStation();
            if (!Is(station) || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;

            bool free = __instance.NoCostCheat();
            if (free)
            {
                // With the no-cost cheat on, the list is cut down to the bench's own recipes so
                // the game's other recipes do not crowd it.
                available.RemoveAll(one => one == null || one.m_craftingStation != _station);
            }

            // The set stops a recipe from being added twice, whether it came from the game's list
            // or from this loop.
            var listed = new HashSet<Recipe>(available);
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                Kept kept;
                if (recipe == null || listed.Contains(recipe) || !recipe.m_enabled || recipe.m_item == null
                    || recipe.m_craftingStation != _station || !Moved.TryGetValue(recipe, out kept)) continue;

                string dlc = recipe.m_item.m_itemData?.m_shared?.m_dlc;
                // Items tied to a DLC that is not installed stay hidden, the same as anywhere else
                // in the game.
                if (!String.IsNullOrEmpty(dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(dlc))) continue;

                // With the cheat on, every moved recipe is listed; otherwise a pillar's recipe
                // only shows once that pillar is on the bench.
                if (free || kept.Part == Part.None || Has(station, kept.Part))
                {
                    available.Add(recipe);
                    listed.Add(recipe);
                }
            }
        }

        // Redraws an open crafting list after recipes moved.
        private static void RefreshOpenList()
        {
            InventoryGui gui = InventoryGui.instance;
            // The list is only redrawn while it is open at a station; otherwise it shows the new
            // recipes when it next opens.
            if (gui == null || UpdateCraftingPanel == null || Player.m_localPlayer == null
                || !InventoryGui.IsVisible() || Player.m_localPlayer.GetCurrentCraftingStation() == null) return;

            try
            {
                UpdateCraftingPanel(gui, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Jarl's Bench moved its recipes but could not redraw the open crafting list; it shows them the next time it opens. " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
        private static void KeysArrived()
        {
            Recheck();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
        private static void KeyAdded()
        {
            Recheck();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Arrived(Player __instance)
        {
            // Spawning runs a full Apply for the local player only, so the recipes match that
            // world's keys and settings.
            if (__instance == Player.m_localPlayer) Apply();
        }
    }
}
