using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pieces the game's own files already have and the hammer simply never lists.
    /// "Dvergr and marble pieces" adds a fixed set with its own costs and stations.
    /// A second, optional set and a configurable extra list add more pieces the same way.
    /// A listed piece takes the list's cost and station. "off" in the list keeps a piece
    /// out of the hammer.
    /// </summary>
    [HarmonyPatch]
    internal static class HiddenPieces
    {
        private const string Stonecutter = "piece_stonecutter";
        private const string BlackForge = "blackforge";
        private const string Marble = "BlackMarble";
        private const string Copper = "Copper";
        private const string Yggdrasil = "YggdrasilWood";
        private const string Workbench = "piece_workbench";
        private const string Wood = "Wood";
        private const string Grausten = "Grausten";

        private static readonly Entry[] Entries = new[]
        {
            // Black marble building pieces
            Make("blackmarble_2x2_enforced", Stonecutter, null, Marble, 4, Copper, 2),
            Make("blackmarble_2x2x1", Stonecutter, null, Marble, 6),
            Make("blackmarble_base_2", Stonecutter, null, Marble, 5),
            Make("blackmarble_column_3", Stonecutter, null, Marble, 6),
            Make("blackmarble_floor_large", Stonecutter, null, Marble, 16),
            Make("blackmarble_out_2", Stonecutter, null, Marble, 5),
            Make("blackmarble_slope_1x2", Stonecutter, null, Marble, 3),
            Make("blackmarble_slope_inverted_1x2", Stonecutter, null, Marble, 3),
            Make("blackmarble_stair_corner", Stonecutter, null, Marble, 4),
            Make("blackmarble_stair_corner_left", Stonecutter, null, Marble, 4),

            // Black marble heads
            Make("blackmarble_head_big01", Stonecutter, null, Marble, 4),
            Make("blackmarble_head_big02", Stonecutter, null, Marble, 4),
            Make("blackmarble_head01", Stonecutter, null, Copper, 2),
            Make("blackmarble_head02", Stonecutter, null, Copper, 2),

            // Black marble tiles
            Make("blackmarble_tile_floor_1x1", Stonecutter, null, Marble, 1),
            Make("blackmarble_tile_floor_2x2", Stonecutter, null, Marble, 2),
            Make("blackmarble_tile_wall_1x1", Stonecutter, null, Marble, 1),
            Make("blackmarble_tile_wall_2x2", Stonecutter, null, Marble, 2),
            Make("blackmarble_tile_wall_2x4", Stonecutter, null, Marble, 4),

            // Overgrown black marble, named by their own keys
            Make("blackmarble_creep_4x1x1", Stonecutter, "feata_marble_creep_4x1x1", Marble, 8),
            Make("blackmarble_creep_4x2x1", Stonecutter, "feata_marble_creep_4x2x1", Marble, 12),
            Make("blackmarble_creep_slope_inverted_1x1x2", Stonecutter, "feata_marble_creep_slope_1x1x2",
                Marble, 2),
            Make("blackmarble_creep_slope_inverted_2x2x1", Stonecutter, "feata_marble_creep_slope_2x2x1",
                Marble, 4),
            Make("blackmarble_creep_stair", Stonecutter, "feata_marble_creep_stair", Marble, 8),

            // Dvergr wood pieces
            Make("dvergrprops_wood_floor", BlackForge, "feata_dvergr_wood_floor", Yggdrasil, 2),
            Make("dvergrprops_wood_stair", BlackForge, "feata_dvergr_wood_stair", Yggdrasil, 4),
            Make("piece_dvergr_pole", BlackForge, null, Yggdrasil, 4, Copper, 2),
            Make("piece_dvergr_wood_wall", BlackForge, null, Yggdrasil, 20, Copper, 10),
            Make("piece_dvergr_wood_door", BlackForge, null, Yggdrasil, 8, Copper, 8),
        };

        /// <summary>
        /// The optional second set: dvergr props, goblin pieces, more black marble and
        /// Ashlands grausten pieces, each at its station and with its cost.
        /// </summary>
        private static readonly Entry[] More = new[]
        {
            // Dvergr settlement props
            Make("dvergrprops_table", BlackForge, null, Yggdrasil, 6),
            Make("dvergrprops_chair", BlackForge, null, Yggdrasil, 3),
            Make("dvergrprops_stool", BlackForge, null, Yggdrasil, 2),
            Make("dvergrprops_bed", BlackForge, null, Yggdrasil, 8, "WolfPelt", 2),
            Make("dvergrprops_shelf", BlackForge, null, Yggdrasil, 4),
            Make("dvergrprops_banner", BlackForge, null, "LinenThread", 4),
            Make("dvergrprops_curtain", BlackForge, null, "LinenThread", 4),
            Make("dvergrprops_lantern", BlackForge, null, Copper, 2, "Resin", 2),
            Make("dvergrprops_lantern_standing", BlackForge, null, Copper, 4, "Resin", 2),
            Make("dvergrprops_hooknchain", BlackForge, null, "Chain", 1),

            // Dvergr building bits: beams, poles, stakes and walls
            Make("dvergrprops_wood_beam", BlackForge, null, Yggdrasil, 2),
            Make("dvergrprops_wood_pole", BlackForge, null, Yggdrasil, 2),
            Make("dvergrprops_wood_stake", BlackForge, null, Yggdrasil, 1),
            Make("dvergrprops_wood_stakewall", BlackForge, null, Yggdrasil, 6),
            Make("dvergrprops_wood_wall", BlackForge, null, Yggdrasil, 6),

            // The goblins' roofs, fences, poles and furniture, at the workbench
            Make("goblin_roof_45d", Workbench, null, Wood, 2, "Resin", 1),
            Make("goblin_roof_45d_corner", Workbench, null, Wood, 2, "Resin", 1),
            Make("goblin_roof_cap", Workbench, null, Wood, 1, "Resin", 1),
            Make("goblin_fence", Workbench, null, Wood, 4, "BoneFragments", 2),
            Make("goblin_pole", Workbench, null, Wood, 2),
            Make("goblin_pole_small", Workbench, null, Wood, 1),
            Make("goblin_stairs", Workbench, null, Wood, 4),
            Make("goblin_stepladder", Workbench, null, Wood, 3),
            Make("goblin_woodwall_1m", Workbench, null, Wood, 2),
            Make("goblin_woodwall_2m", Workbench, null, Wood, 4),
            Make("goblin_woodwall_2m_ribs", Workbench, null, Wood, 4, "BoneFragments", 2),
            Make("goblin_banner", Workbench, null, "LeatherScraps", 2, Wood, 1),
            Make("goblin_bed", Workbench, null, Wood, 4, "LeatherScraps", 2),
            Make("goblin_totempole", Workbench, null, Wood, 6, "BoneFragments", 4),

            // One plank of wood, at the bench
            Make("wood_ledge", Workbench, null, Wood, 1),

            // More black marble
            Make("blackmarble_2x2x2", Stonecutter, null, Marble, 12),
            Make("blackmarble_basecorner", Stonecutter, null, Marble, 4),
            Make("blackmarble_post01", Stonecutter, null, Marble, 2),
            Make("blackmarble_pile", Stonecutter, null, Marble, 2),

            // The Ashlands' grausten pieces
            Make("Ashlands_Wall_2x2", Stonecutter, null, Grausten, 6),
            Make("Ashlands_Wall_2x2_top", Stonecutter, null, Grausten, 6),
            Make("Ashlands_Wall_2x2_edge", Stonecutter, null, Grausten, 6),
            Make("Ashlands_Floor", Stonecutter, null, Grausten, 4),
            Make("Ashlands_floor_large", Stonecutter, null, Grausten, 12),
            Make("Ashlands_WallBlock", Stonecutter, null, Grausten, 8),
            Make("Ashlands_Ruins_Floor_3x3", Stonecutter, null, Grausten, 8),
            Make("Ashlands_StairsBroad", Stonecutter, null, Grausten, 8),
        };

        private static Entry Make(string prefab, string station, string key, string item, int amount)
        {
            return new Entry
            {
                Prefab = prefab, Station = station, Key = key,
                Items = new[] { item }, Amounts = new[] { amount }
            };
        }

        private static Entry Make(string prefab, string station, string key,
            string item, int amount, string second, int secondAmount)
        {
            return new Entry
            {
                Prefab = prefab, Station = station, Key = key,
                Items = new[] { item, second }, Amounts = new[] { amount, secondAmount }
            };
        }

        /// <summary>The config settings</summary>
        internal static Synced<bool> MoreOn;
        internal static Synced<string> PieceList;

        /// <summary>Out of sight until a player has walked up to it.</summary>
        internal static Synced<bool> NeedFinding;

        /// <summary>Where each character keeps the names of the pieces it has found.</summary>
        private const string SeenKey = "MP_SeenPieces";

        /// <summary>An adopted piece the world placed gives no resources back when destroyed.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static bool NoWorldRefund(Piece __instance)
        {
            // Player-built copies, and every piece when nothing has been adopted, refund as usual.
            if (__instance == null || Adopted.Count == 0 || __instance.IsPlacedByPlayer())
                return true;
            return !Adopted.Contains(Utils.GetPrefabName(__instance.gameObject));
        }

        /// <summary>An adopted piece the world placed cannot be taken down with the hammer.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static bool NoWorldRemove(Piece piece, ref bool __result)
        {
            if (piece == null || Adopted.Count == 0 || piece.IsPlacedByPlayer() ||
                !Adopted.Contains(Utils.GetPrefabName(piece.gameObject)))
                return true;
            // Returning false skips the game's own check, so the false result stands.
            __result = false;
            return false;
        }

        private sealed class Entry
        {
            public string Prefab;
            public string Station;
            public string Key;
            public string[] Items;
            public int[] Amounts;
        }

        private sealed class Original
        {
            public string Name;
            public CraftingStation Station;
            public Piece.Requirement[] Resources;
        }

        private static readonly Dictionary<Piece, Original> Originals = new Dictionary<Piece, Original>();

        /// <summary>What has been taken into the hammer, and what each entry asks.</summary>
        private static readonly Dictionary<Piece, Entry> Added = new Dictionary<Piece, Entry>();

        /// <summary>The prefabs the game filed itself among its pieces: these are never touched.</summary>
        private static readonly HashSet<GameObject> Vanilla = new HashSet<GameObject>();

        /// <summary>What the extra list adds: the setting parsed, entry by entry.</summary>
        private static readonly List<Entry> Listed = new List<Entry>();

        /// <summary>Prefabs the list wants kept out of the hammer.</summary>
        private static readonly HashSet<string> ListedOff =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The pieces the current character has found; reloaded when the character changes.</summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Every prefab name taken into the hammer.</summary>
        private static readonly HashSet<string> AddedNames = new HashSet<string>(StringComparer.Ordinal);
        private static int _lookMask = -1;
        private static readonly Collider[] Around = new Collider[256];

        /// <summary>The game's own refresh of the pieces a player can build.</summary>
        private static readonly Action<Player> Refresh =
            SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateAvailablePiecesList");

        /// <summary>Prefabs already reported as left out, so each is reported once.</summary>
        private static readonly HashSet<string> Skipped = new HashSet<string>();

        private static readonly HashSet<string> Adopted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The reasons pieces were left out, logged together after each run.</summary>
        private static readonly List<string> SkipLines = new List<string>();

        /// <summary>The extra list parsed; reparsed whenever the setting itself is changed.</summary>
        private static string _listRead;

        private static bool _vanillaRead;

        /// <summary>The player the seen set was brought up for, and the next time it was worth asking.</summary>
        private static Player _seenFor;
        private static float _nextLook;

        private static readonly string[] BuildWords =
        {
            "wall", "floor", "roof", "pole", "beam", "stair", "stake", "post", "fence", "ladder",
            "block", "ledge",
        };

        internal static void Apply()
        {
            if (Plugin.DvergrAndMarblePiecesEnabled == null)
                return;
            bool on = Plugin.DvergrAndMarblePiecesEnabled.Value;
            bool more = MoreOn != null && MoreOn.Value;
            ReadList();
            // The vanilla set must be read before anything is added, or pieces added here would be
            // counted as the game's own and skipped forever after.
            ReadVanilla();
            if (on) AddToHammer(Entries);
            if (more)
            {
                // The second set and whatever the extra list names.
                AddToHammer(More);
                // The extra list is added only with the second set switched on; with it off,
                // listed pieces are neither added nor enabled.
                AddToHammer(Listed.ToArray());
            }
            foreach (KeyValuePair<Piece, Entry> kvp in Added)
            {
                Piece piece = kvp.Key;
                if (piece == null) continue;
                string name = kvp.Value.Prefab;
                // A fixed-set entry wins over the stored entry, so a piece named in both the fixed
                // set and the second set keeps the fixed set's name key.
                Entry own = Entries.FirstOrDefault(entry => string.Equals(entry.Prefab, name,
                    StringComparison.OrdinalIgnoreCase));
                bool fromMore = More.Any(entry => string.Equals(entry.Prefab, name,
                    StringComparison.OrdinalIgnoreCase))
                             || Listed.Any(entry => string.Equals(entry.Prefab, name,
                    StringComparison.OrdinalIgnoreCase));
                // A piece stays on only if a set it belongs to is switched on, and "off" in the
                // extra list beats both; a piece whose sets are all off goes back to its saved
                // name, station and cost.
                bool want = ((own != null && on) || (fromMore && more)) && !ListedOff.Contains(name);
                piece.m_enabled = want;
                if (want)
                    Configure(piece, Override(own ?? kvp.Value));
                else
                    Restore(piece);
            }
        }

        /// <summary>
        /// A piece the extra list names takes the list's cost, and its station if one is given;
        /// the name key stays the entry's own.
        /// </summary>
        private static Entry Override(Entry entry)
        {
            foreach (Entry listed in Listed)
                if (string.Equals(listed.Prefab, entry.Prefab, StringComparison.OrdinalIgnoreCase))
                    return new Entry
                    {
                        Prefab = entry.Prefab,
                        Station = listed.Station ?? entry.Station,
                        Key = entry.Key,
                        Items = listed.Items,
                        Amounts = listed.Amounts,
                    };
            return entry;
        }

        /// <summary>
        /// The game's own pieces, read once straight off the hammer before anything is added.
        /// </summary>
        private static void ReadVanilla()
        {
            if (_vanillaRead || ObjectDB.instance == null) return;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            PieceTable table = hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null || table.m_pieces == null) return;
            // Marked read only once the hammer table exists, so an early call with no ObjectDB
            // tries again next time.
            _vanillaRead = true;
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // A Piece already in Added was put on the hammer here in an earlier run, so it
                // must not be filed as vanilla.
                if (prefab != null && (piece == null || !Added.ContainsKey(piece)))
                    Vanilla.Add(prefab);
            }
        }

        /// <summary>
        /// Re-read only when the setting's own text has changed.
        /// </summary>
        private static void ReadList()
        {
            string text = PieceList == null ? "" : PieceList.Value ?? "";
            // Comparing the raw text means an unchanged setting keeps Listed and ListedOff as they
            // are; the first call always parses because _listRead starts null.
            if (string.Equals(text, _listRead, StringComparison.Ordinal)) return;
            _listRead = text;
            Listed.Clear();
            ListedOff.Clear();
            foreach (string part in text.Split(';'))
            {
                int colon = part.IndexOf(':');
                // A part with no colon, or one starting with it, has no prefab name and is dropped
                // silently.
                if (colon <= 0) continue;
                string name = part.Substring(0, colon).Trim();
                string spec = part.Substring(colon + 1).Trim();
                if (name.Length == 0) continue;
                if (string.Equals(spec, "off", StringComparison.OrdinalIgnoreCase))
                {
                    ListedOff.Add(name);
                    continue;
                }

                // "... at piece_stonecutter": the station named after the last " at ",
                // else the workbench
                string station = null;
                // The last " at " is taken, so "Wood 4 at x at piece_stonecutter" names
                // piece_stonecutter and leaves "Wood 4 at x" as the cost text.
                int at = spec.LastIndexOf(" at ", StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                {
                    station = spec.Substring(at + 4).Trim();
                    spec = spec.Substring(0, at);
                }

                List<string> items = new List<string>();
                List<int> amounts = new List<int>();
                foreach (string cost in spec.Split(','))
                {
                    string[] bits = cost.Trim().Split(new[] { ' ' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // Each cost must be exactly an item name and a positive whole number; anything
                    // else in the part is dropped without a word unless no cost survives.
                    if (bits.Length == 2 && int.TryParse(bits[1], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int amount) && amount > 0)
                    {
                        items.Add(bits[0]);
                        // Amounts are capped, so "Wood 5000" asks for 999.
                        amounts.Add(Math.Min(amount, 999));
                    }
                }
                if (items.Count == 0)
                    Plugin.Detail("Extra piece list: '" + part.Trim() +
                        "' has no cost CysaRa can read, so it is left out. " +
                        "Write it like goblin_fence: Wood 4, BoneFragments 2 at piece_workbench.");
                else
                    Listed.Add(new Entry { Prefab = name, Station = station ?? Workbench,
                        Items = items.ToArray(), Amounts = amounts.ToArray() });
            }
        }

        private static void AddToHammer(Entry[] entries)
        {
            if (ObjectDB.instance == null) return;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            PieceTable table = hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null || table.m_pieces == null) return;

            int added = 0;
            foreach (Entry entry in entries)
            {
                // Asked by name; the game's own hammer pieces are left alone.
                GameObject prefab = PrefabManager.Instance.GetPrefab(entry.Prefab);
                // A prefab the game already lists is never reconfigured, even if an entry names
                // it.
                if (prefab != null && Vanilla.Contains(prefab)) continue;

                if (prefab == null)
                {
                    Skip(entry.Prefab, "is not in this version of the game");
                    continue;
                }
                Piece made = prefab.GetComponent<Piece>();
                if (prefab.GetComponent<WearNTear>() == null || prefab.GetComponent<ZNetView>() == null)
                {
                    Skip(entry.Prefab, "is not a building piece");
                    continue;
                }
                // These checks run before adoption, so a prefab with loot or storage is never
                // given a Piece.
                if (prefab.GetComponent<DropOnDestroyed>() != null ||
                    prefab.GetComponent<Destructible>() != null ||
                    prefab.GetComponent<Container>() != null ||
                    prefab.GetComponent<PrivateArea>() != null ||
                    (made != null && made.m_destroyedLootPrefab != null))
                {
                    // Anything that drops loot or holds items stays out.
                    Skip(entry.Prefab, "drops world loot");
                    continue;
                }

                // A prefab with no Piece of its own is made into one here.
                if (made == null)
                {
                    made = Adopt(prefab, entry);
                    if (made == null)
                    {
                        Skip(entry.Prefab, "could not be made into a building piece");
                        continue;
                    }
                }

                // The first run records the piece's own name, station and cost; later runs must
                // not overwrite them with values this class has set.
                if (!Added.ContainsKey(made))
                {
                    Originals[made] = new Original { Name = made.m_name,
                        Station = made.m_craftingStation, Resources = made.m_resources };
                    Added[made] = entry;
                    AddedNames.Add(prefab.name);
                }
                // The hammer list is checked too, so applying again adds no duplicate and the
                // count only counts new additions.
                if (!table.m_pieces.Contains(prefab))
                {
                    table.m_pieces.Add(prefab);
                    added++;
                }
            }
            if (added > 0)
                Plugin.Log.LogInfo("Added " + added + " of the game's own hidden pieces to the hammer.");
            if (SkipLines.Count > 0)
            {
                Plugin.Log.LogInfo(SkipLines.Count + " of the game's hidden pieces stay out of the hammer: "
                    + string.Join("; ", SkipLines) + ".");
                SkipLines.Clear();
            }
        }

        private static void Skip(string prefab, string reason)
        {
            // A prefab is reported once for the whole session, even if later runs skip it for a
            // different reason.
            if (Skipped.Add(prefab))
                SkipLines.Add("'" + prefab + "' " + reason);
        }

        /// <summary>
        /// Gives a prefab without a Piece one: a name key, a build menu category from its name,
        /// no resources of its own, the place effect of a plain wall, and a drawn icon.
        /// </summary>
        private static Piece Adopt(GameObject prefab, Entry entry)
        {
            try
            {
                string name = prefab.name.ToLowerInvariant();
                // Only the stonecutter counts as stone; any other station gets the wood wall's
                // place effect and the workbench category.
                bool stone = string.Equals(entry.Station, Stonecutter, StringComparison.Ordinal);
                // A substring match, so "goblin_bed" lands in Furniture while "goblin_woodwall_2m"
                // lands in the workbench building category.
                bool building = BuildWords.Any(word => name.Contains(word));

                GameObject reference = PrefabManager.Instance.GetPrefab(stone ? "stone_wall_1x1" : "woodwall");
                Piece like = reference != null ? reference.GetComponent<Piece>() : null;

                Piece piece = prefab.AddComponent<Piece>();
                piece.m_name = Loc.Token("feata_more_" + name);
                piece.m_description = "";
                piece.m_category = !building
                    ? Piece.PieceCategory.Furniture
                    : stone ? Piece.PieceCategory.BuildingStonecutter : Piece.PieceCategory.BuildingWorkbench;
                piece.m_canBeRemoved = true;
                // Resources start empty here; Configure sets the entry's cost afterwards.
                piece.m_resources = new Piece.Requirement[0];
                if (like != null)
                {
                    piece.m_placeEffect = like.m_placeEffect;
                }
                piece.m_icon = Draw(prefab) ?? (like != null ? like.m_icon : null);
                // Only adopted prefabs get the no-refund and no-removal rules below.
                Adopted.Add(prefab.name);
                return piece;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not make " + prefab.name + " a building piece: " + e.Message);
                // AddComponent may have succeeded before the throw, so a half-set Piece is taken
                // off rather than left on the prefab.
                Piece made = prefab.GetComponent<Piece>();
                if (made != null) UnityEngine.Object.DestroyImmediate(made);
                return null;
            }
        }

        private static Sprite Draw(GameObject prefab)
        {
            try
            {
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation, Width = 64, Height = 64
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not draw an icon for " + prefab.name + ": " + e.Message);
                return null;
            }
        }

        private static void Configure(Piece piece, Entry entry)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            for (int i = 0; i < entry.Items.Length; i++)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Items[i]);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // One unknown item leaves the piece untouched: station, cost and name all keep
                // their earlier values.
                if (item == null) return;
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = item, m_amount = entry.Amounts[i],
                    m_amountPerLevel = 0, m_recover = true
                });
            }
            // Asked by name: the station the entry names, if there is one
            GameObject station = PrefabManager.Instance.GetPrefab(entry.Station);
            CraftingStation bench = station != null ? station.GetComponent<CraftingStation>() : null;
            // An unknown or empty station name leaves the piece's current station in place rather
            // than clearing it.
            if (bench != null) piece.m_craftingStation = bench;
            piece.m_resources = requirements.ToArray();
            if (entry.Key != null)
                piece.m_name = Loc.Token(entry.Key);
            else if (string.IsNullOrEmpty(piece.m_name))
                piece.m_name = Loc.Token("feata_more_" + piece.gameObject.name.ToLowerInvariant());
        }

        private static void Restore(Piece piece)
        {
            if (Originals.TryGetValue(piece, out Original original))
            {
                piece.m_name = original.Name;
                piece.m_craftingStation = original.Station;
                piece.m_resources = original.Resources;
            }
        }

        /// <summary>
        /// True for an added piece the current character has not found yet, while finding is required.
        /// </summary>
        internal static bool Hidden(Piece piece)
        {
            // Without the finding setting, or for a piece not added here, nothing is hidden.
            if (piece == null || NeedFinding == null || !NeedFinding.Value || !Added.ContainsKey(piece))
                return false;
            return !Seen.Contains(Utils.GetPrefabName(piece.gameObject));
        }

        /// <summary>
        /// A piece not yet found cannot be built by the local player, unless the rune hearth waives it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece),
            typeof(Player.RequirementMode))]
        private static void NotYetFound(Player __instance, Piece piece,
            Player.RequirementMode mode, ref bool __result)
        {
            // Only the local player's check is narrowed, and only when it would otherwise succeed.
            if (!__result || __instance != Player.m_localPlayer || !Hidden(piece)
                || RuneHearthFree.Waives(__instance, piece, mode))
                return;
            __result = false;
        }

        /// <summary>
        /// Every three seconds while finding is required: any added piece within range of the
        /// player that the world placed counts as found.
        /// </summary>
        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                _seenFor = null;
                return;
            }
            // The set is keyed to the Player object, so a new character or respawned object
            // reloads from its own saved data.
            if (!ReferenceEquals(me, _seenFor))
            {
                // A fresh character: load what it has found before.
                _seenFor = me;
                Seen.Clear();
                if (me.m_customData.TryGetValue(SeenKey, out string saved) && saved != null)
                    foreach (string name in saved.Split(','))
                        if (name.Length > 0)
                            Seen.Add(name);
            }
            // The seen set is loaded before this check, so it is current even while finding is
            // switched off.
            if (NeedFinding == null || !NeedFinding.Value || AddedNames.Count == 0
                || Time.time < _nextLook) return;
            _nextLook = Time.time + 3f;
            if (_lookMask < 0)
                _lookMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");

            // Colliders within 30 metres, up to the buffer's size.
            int meshed = Physics.OverlapSphereNonAlloc(me.transform.position, 30f, Around, _lookMask);
            bool found = false;
            for (int i = 0; i < meshed; i++)
            {
                Piece piece = Around[i] != null ? Around[i].GetComponentInParent<Piece>() : null;
                // A creator of 0 marks a piece the world placed; player-built copies never count
                // as found.
                if (piece == null || piece.GetCreator() != 0) continue;
                string name = Utils.GetPrefabName(piece.gameObject);
                if (Seen.Contains(name) || !AddedNames.Contains(name)) continue;
                Seen.Add(name);
                found = true;
                me.Message(MessageHud.MessageType.TopLeft,
                    CysaRa.Loc.T("collectors_found_piece",
                        Localization.instance.Localize(piece.m_name)));
            }
            if (!found) return;
            // Saved as one comma-joined string and refreshed right away so newly found pieces
            // appear in the build menu.
            me.m_customData[SeenKey] = string.Join(",", Seen);
            Refresh?.Invoke(me);
        }
    }
}
