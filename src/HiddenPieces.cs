/*
 * Adds building prefabs that the hammer does not list to the hammer's piece table, with recipes
 * from two built-in tables and a user list, and can hold them back until the local player has
 * found them near where they stand. Apply parses the list, records the hammer's own prefabs,
 * registers new prefabs through AddToHammer (giving a Piece to prefabs that lack one), then
 * enables and configures each registered piece or restores the fields captured when it was first
 * registered. Tick searches around the local player every three seconds, and Take records each
 * find in the static Seen and FoundKinds sets, which Save writes to and Load reads from the
 * player's m_customData. Hidden, HideUnfound and NotYetFound use those sets to keep unfound pieces
 * out of the hammer and unplaceable. The Harmony prefixes stop world copies of adopted prefabs
 * from refunding or being removed, and stop player-built copies of loot-dropping prefabs from
 * dropping loot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The game ships building pieces it never hands out a recipe for: goblin huts, dvergr
    // furniture, black marble, Ashlands grausten. The prefabs are all there. This puts them in
    // the hammer with recipes of their own when the server allows, puts them back as the game
    // had them when it does not, and can hold them back until the player has found them in the world.
    [HarmonyPatch]
    internal static class HiddenPieces
    {
        /// <summary>
        /// Station prefab names and item names for the cost tables. Configure looks stations up
        /// through PrefabManager and items through ObjectDB. An unknown item leaves the piece
        /// exactly as shipped, and an unknown station only keeps the current station.
        /// </summary>
        private const string Stonecutter = "piece_stonecutter";
        private const string BlackForge = "blackforge";
        private const string Marble = "BlackMarble";
        private const string Copper = "Copper";
        private const string Yggdrasil = "YggdrasilWood";
        private const string Workbench = "piece_workbench";
        private const string Wood = "Wood";
        private const string Grausten = "Grausten";

        /// <summary>
        /// Kind ids. They match the Id fields in Kinds, and they are the suffixes after PlanKey,
        /// the entries of the saved kinds list and the tail of the hidden_found_ message key.
        /// </summary>
        internal const string Fuling = "fuling";
        internal const string Dvergr = "dvergr";
        internal const string MarbleKind = "marble";
        internal const string Ashlands = "ashlands";

        // Prefix of the player's unique key that says the plans of a kind are known.
        internal const string PlanKey = "MP_Plans_";

        // How far around the player the world is searched for hidden pieces.
        internal const float LookRadius = 30f;

        /// <summary>
        /// Second switch. When it is on, Apply adds the More table and the user's Listed rows as
        /// well as Entries.
        /// </summary>
        internal static Synced<bool> MoreOn;

        // A user's own list, "prefab: Item 4, Item 2 at station;prefab:off". A listed cost
        // overrides the built-in one; "off" keeps the piece out of the hammer.
        internal static Synced<string> PieceList;

        // Whether the pieces have to be found in the world before they can be placed.
        // Synced, so the server decides.
        internal static Synced<bool> NeedFinding;

        /// <summary>
        /// Keys in the player's m_customData. The first holds comma-joined seen prefab names and
        /// the second holds comma-joined found kind ids. Save writes them and Load reads them back.
        /// </summary>
        internal const string SeenKey = "MP_SeenPieces";
        internal const string KindsKey = "MP_SeenKinds";

        /// <summary>
        /// The four Piece fields as they were when AddToHammer first registered the piece. They are
        /// captured once, before Configure has changed them, so that Restore can put them back when
        /// the piece is switched off.
        /// </summary>
        private sealed class Original
        {
            public string Name;
            public CraftingStation Station;
            public Piece.Requirement[] Resources;
            public Sprite Icon;
        }

        // A family of hidden pieces, told apart by the start of the prefab name, and the biomes
        // where it stands in the world.
        internal sealed class Kind
        {
            public string Id;
            /// <summary>
            /// Ordinal, case-sensitive name prefixes. KindOf returns the first kind, in the order
            /// of Kinds, that has a matching prefix.
            /// </summary>
            public string[] Starts;
            /// <summary>
            /// A flag set. FoundBy accepts any biome that shares at least one bit with it, so a
            /// dvergr piece counts when found in Mistlands, DeepNorth or AshLands.
            /// </summary>
            public Heightmap.Biome Home;
        }

        /// <summary>
        /// Prefixes such as piece_dvergr_ put rows like piece_dvergr_pole under a kind, so those
        /// prefabs are found for the whole kind at once rather than one prefab at a time.
        /// </summary>
        internal static readonly Kind[] Kinds =
        {
            new Kind { Id = Fuling, Starts = new[] { "goblin_" }, Home = Heightmap.Biome.Plains },
            new Kind { Id = Dvergr, Starts = new[] { "dvergrprops_", "dvergrtown_", "piece_dvergr_" }, Home = Heightmap.Biome.Mistlands | Heightmap.Biome.DeepNorth | Heightmap.Biome.AshLands },
            new Kind { Id = MarbleKind, Starts = new[] { "blackmarble_" }, Home = Heightmap.Biome.Mistlands },
            new Kind { Id = Ashlands, Starts = new[] { "Ashlands_" }, Home = Heightmap.Biome.AshLands },
        };

        // Pieces that never have to be found.
        private static readonly HashSet<string> NoFinding = new HashSet<string>(StringComparer.Ordinal)
        {
            "wood_ledge",
        };

        /// <summary>
        /// One recipe row. Items and Amounts are parallel arrays of equal length, Station is a
        /// prefab name, and Key is optional.
        /// </summary>
        private sealed class Entry
        {
            public string Prefab;
            public string Station;

            // The localisation key of the piece's name, where the game's own name is not used.
            public string Key;
            public string[] Items;
            public int[] Amounts;
        }

        /// <summary>
        /// Shorthand for table rows. The second overload adds a second item and keeps Items and
        /// Amounts at equal length, which Configure relies on when it indexes both by the same i.
        /// </summary>
        private static Entry Make(string prefab, string station, string key, string item, int amount)
        {
            return new Entry { Prefab = prefab, Station = station, Key = key, Items = new[] { item }, Amounts = new[] { amount } };
        }

        private static Entry Make(string prefab, string station, string key, string item, int amount, string second, int secondAmount)
        {
            return new Entry { Prefab = prefab, Station = station, Key = key, Items = new[] { item, second }, Amounts = new[] { amount, secondAmount } };
        }

        /// <summary>
        /// The table behind DvergrAndMarblePiecesEnabled. AddToHammer takes these rows with
        /// curated=true, so prefabs here may carry DropOnDestroyed. A row with a Key gets that key
        /// as its name; a null Key keeps the game's name unless that name is empty.
        /// </summary>
        private static readonly Entry[] Entries =
        {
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
            Make("blackmarble_head_big01", Stonecutter, null, Marble, 4),
            Make("blackmarble_head_big02", Stonecutter, null, Marble, 4),
            Make("blackmarble_head01", Stonecutter, null, Copper, 2),
            Make("blackmarble_head02", Stonecutter, null, Copper, 2),
            Make("blackmarble_tile_floor_1x1", Stonecutter, null, Marble, 1),
            Make("blackmarble_tile_floor_2x2", Stonecutter, null, Marble, 2),
            Make("blackmarble_tile_wall_1x1", Stonecutter, null, Marble, 1),
            Make("blackmarble_tile_wall_2x2", Stonecutter, null, Marble, 2),
            Make("blackmarble_tile_wall_2x4", Stonecutter, null, Marble, 4),

            Make("blackmarble_creep_4x1x1", Stonecutter, "feata_marble_creep_4x1x1", Marble, 8),
            Make("blackmarble_creep_4x2x1", Stonecutter, "feata_marble_creep_4x2x1", Marble, 12),
            Make("blackmarble_creep_slope_inverted_1x1x2", Stonecutter, "feata_marble_creep_slope_1x1x2", Marble, 2),
            Make("blackmarble_creep_slope_inverted_2x2x1", Stonecutter, "feata_marble_creep_slope_2x2x1", Marble, 4),
            Make("blackmarble_creep_stair", Stonecutter, "feata_marble_creep_stair", Marble, 8),

            Make("dvergrprops_wood_floor", BlackForge, "feata_dvergr_wood_floor", Yggdrasil, 2),
            Make("dvergrprops_wood_stair", BlackForge, "feata_dvergr_wood_stair", Yggdrasil, 4),

            Make("piece_dvergr_pole", BlackForge, null, Yggdrasil, 4, Copper, 2),
            Make("piece_dvergr_wood_wall", BlackForge, null, Yggdrasil, 20, Copper, 10),
            Make("piece_dvergr_wood_door", BlackForge, null, Yggdrasil, 8, Copper, 8),
        };

        // The pieces behind the second switch.
        private static readonly Entry[] More =
        {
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
            Make("dvergrprops_wood_beam", BlackForge, null, Yggdrasil, 2),
            Make("dvergrprops_wood_pole", BlackForge, null, Yggdrasil, 2),
            Make("dvergrprops_wood_stake", BlackForge, null, Yggdrasil, 1),
            Make("dvergrprops_wood_stakewall", BlackForge, null, Yggdrasil, 6),
            Make("dvergrprops_wood_wall", BlackForge, null, Yggdrasil, 6),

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

            Make("wood_ledge", Workbench, null, Wood, 1),

            Make("Ashlands_Wall_2x2", Stonecutter, null, Grausten, 6),
            Make("Ashlands_Wall_2x2_top", Stonecutter, null, Grausten, 6),
            Make("Ashlands_Wall_2x2_edge", Stonecutter, null, Grausten, 6),
            Make("Ashlands_Floor", Stonecutter, null, Grausten, 4),
            Make("Ashlands_Ruins_Floor_3x3", Stonecutter, null, Grausten, 8),
            Make("Ashlands_StairsBroad", Stonecutter, null, Grausten, 8),
        };

        // What the hammer had before this mod added anything.
        private static readonly HashSet<GameObject> Vanilla = new HashSet<GameObject>();
        /// <summary>
        /// Set once the hammer table has been read. After that, ReadVanilla never reads the table
        /// again in this session.
        /// </summary>
        private static bool _vanillaRead;
        /// <summary>
        /// The list text that was last parsed. It starts as null, so even an empty list is parsed
        /// on the first call, because "" does not equal null.
        /// </summary>
        private static string _listRead;
        /// <summary>
        /// Rows parsed from PieceList. They serve both as extra pieces and, through Override, as
        /// cost overrides for rows of the built-in tables.
        /// </summary>
        private static readonly List<Entry> Listed = new List<Entry>();
        /// <summary>
        /// Prefab names the list switched off. They are compared ignoring case, so
        /// "Goblin_Fence:off" matches goblin_fence.
        /// </summary>
        private static readonly HashSet<string> ListedOff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Found by this player: the pieces they have stood near and the kinds they have worked out.
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Load rebuilds both sets whenever the player or the saved text changes. _seenText and
        /// _kindsText hold the text they were built from.
        /// </summary>
        private static readonly HashSet<string> FoundKinds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab names of every piece AddToHammer has registered. WorldPiece and Take use it,
        /// case-sensitively, to recognise a registered prefab by name.
        /// </summary>
        private static readonly HashSet<string> AddedNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of registered prefabs that carry DropOnDestroyed. Only rows taken with
        /// curated=true get in here, and NoLootFromBuilt checks this set.
        /// </summary>
        private static readonly HashSet<string> Dropping = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Load's cache key, together with _seenText and _kindsText. The sets are rebuilt only when
        /// the player object or either saved string differs.
        /// </summary>
        private static Player _seenFor;
        private static string _seenText;
        private static string _kindsText;
        /// <summary>
        /// The Time.time value before which Tick skips the sphere search.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// -1 means the mask has not been computed yet; Tick fills it on first use.
        /// </summary>
        private static int _lookMask = -1;
        /// <summary>
        /// Buffer reused by OverlapSphereNonAlloc. When more than 512 colliders are in reach, the
        /// extra ones are not seen on that search.
        /// </summary>
        private static readonly Collider[] Around = new Collider[512];
        /// <summary>
        /// Delegates to Player methods looked up by name. Learn invokes them with ?., so a delegate
        /// that is null is simply skipped.
        /// </summary>
        private static readonly Action<Player> Refresh = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateAvailablePiecesList");
        private static readonly Action<Player> Know = SafeAccess.Call<Action<Player>>(typeof(Player), "UpdateKnownRecipesList");

        // The table of currently-shown pieces, one list per hammer tab.
        private static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> ByCategory =
            SafeAccess.FieldRef<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");

        /// <summary>
        /// Keyed by the Piece component on the prefab held in the hammer table, so the changes
        /// apply to the prefab that placed copies are made from.
        /// </summary>
        private static readonly Dictionary<Piece, Original> Originals = new Dictionary<Piece, Original>();
        /// <summary>
        /// Every Piece that AddToHammer registered, with the row it came from. Apply walks this to
        /// switch each piece on or off, and Hidden treats membership as the mark of a piece that
        /// can be held back.
        /// </summary>
        private static readonly Dictionary<Piece, Entry> Added = new Dictionary<Piece, Entry>();
        /// <summary>
        /// Prefabs already reported, so each prefab's skip reason is logged only once per session.
        /// </summary>
        private static readonly HashSet<string> Skipped = new HashSet<string>();
        /// <summary>
        /// Prefab names that Adopt gave a Piece. The three prefix patches use it to pick out copies
        /// of those prefabs that stand in the world.
        /// </summary>
        private static readonly HashSet<string> Adopted = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Skip messages waiting to be logged. AddToHammer writes them out and clears the list at
        /// the end of each call.
        /// </summary>
        private static readonly List<string> SkipLines = new List<string>();

        // What a wall or a floor is called, for the pieces the game never handed a Piece;
        // everything else is furniture.
        private static readonly string[] BuildWords = { "wall", "floor", "roof", "pole", "beam", "stair", "stake", "post", "fence", "ladder", "block", "ledge" };

        /// <summary>
        /// Yields the prefab names from both built-in tables, Entries first. Rows from the user's
        /// list are not included.
        /// </summary>
        internal static IEnumerable<string> Curated()
        {
            foreach (Entry entry in Entries)
                yield return entry.Prefab;
            foreach (Entry entry in More)
                yield return entry.Prefab;
        }

        /// <summary>
        /// For a prefab that the list also names, matched ignoring case, returns a copy that takes
        /// its Items, Amounts and Station from the first matching list row. ReadList always fills
        /// Station, with piece_workbench as the default. Prefab and Key stay from the built-in row.
        /// Example: "goblin_fence: Wood 6" gives Items {Wood}, Amounts {6} and station
        /// piece_workbench.
        /// </summary>
        private static Entry Override(Entry entry)
        {
            foreach (Entry row in Listed)
            {
                if (string.Equals(row.Prefab, entry.Prefab, StringComparison.OrdinalIgnoreCase))
                    return new Entry { Prefab = entry.Prefab, Station = row.Station ?? entry.Station, Key = entry.Key, Items = row.Items, Amounts = row.Amounts };
            }
            // No list row names this prefab, so the built-in row is used unchanged.
            return entry;
        }

        // Anything the hammer shows before this mod has; the difference is what the mod put in.
        private static void ReadVanilla()
        {
            // Returns until ObjectDB exists, and runs its body at most once.
            if (_vanillaRead || ObjectDB.instance == null) return;
            PieceTable table = Hammer();
            if (table == null || table.m_pieces == null) return;
            // The flag is set only after the table is known to exist, so a call made before the
            // hammer exists is tried again on the next Apply.
            _vanillaRead = true;
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Prefabs already in Added are excluded, so the prefabs this mod registered are
                // not counted as the game's own. Prefabs without any Piece component do count, and
                // AddToHammer then skips them.
                if (prefab != null && (piece == null || !Added.ContainsKey(piece)))
                    Vanilla.Add(prefab);
            }
        }

        // "prefab:cost;prefab:off", read again only when the synced value changes.
        private static void ReadList()
        {
            // A missing config entry or a null value is read as an empty list.
            string text = PieceList != null ? PieceList.Value ?? "" : "";
            // If the text is the same as last time, the parsed Listed and ListedOff are kept as
            // they are.
            if (string.Equals(text, _listRead, StringComparison.Ordinal)) return;
            _listRead = text;
            Listed.Clear();
            ListedOff.Clear();
            foreach (string entryText in text.Split(';'))
            {
                int at = entryText.IndexOf(':');
                // Segments without a colon, or with the colon first, are ignored. This includes
                // the empty segment left by a trailing ';'.
                if (at <= 0) continue;
                string name = entryText.Substring(0, at).Trim();
                string rest = entryText.Substring(at + 1).Trim();
                if (name.Length == 0) continue;
                if (string.Equals(rest, "off", StringComparison.OrdinalIgnoreCase))
                {
                    ListedOff.Add(name);
                    continue;
                }
                string placeFrom = null;
                // The last " at ", with spaces on both sides, splits off the station. So "Wood 4
                // at piece_workbench" gives station piece_workbench and cost text "Wood 4".
                int placeAt = rest.LastIndexOf(" at ", StringComparison.OrdinalIgnoreCase);
                if (placeAt >= 0)
                {
                    placeFrom = rest.Substring(placeAt + 4).Trim();
                    rest = rest.Substring(0, placeAt);
                }
                List<string> items = new List<string>();
                List<int> amounts = new List<int>();
                foreach (string costText in rest.Split(','))
                {
                    // Each cost must be exactly two space-separated words: an item name and a
                    // positive whole number. Anything else is dropped without a message, and
                    // amounts are capped at 999. Example: "Wood 4, BoneFragments 2" gives Items
                    // {Wood, BoneFragments} and Amounts {4, 2}.
                    string[] words = costText.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int amount;
                    if (words.Length == 2 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) && amount > 0)
                    {
                        items.Add(words[0]);
                        amounts.Add(Math.Min(amount, 999));
                    }
                }
                // A row with no readable cost is logged and left out, so it neither overrides a
                // cost nor adds a piece.
                if (items.Count == 0)
                {
                    Plugin.Detail("Extra piece list: '" + entryText.Trim() + "' has no cost CysaRa can read, so it is left out. Write it like goblin_fence: Wood 4, BoneFragments 2 at piece_workbench.");
                    continue;
                }
                // Item names are not checked here; Configure looks them up when the piece is
                // configured.
                Listed.Add(new Entry { Prefab = name, Station = placeFrom ?? Workbench, Key = null, Items = items.ToArray(), Amounts = amounts.ToArray() });
            }
        }

        /// <summary>
        /// Can be called again after settings change. It adds whatever is switched on, then enables
        /// and configures, or disables and restores, every registered piece. Prefabs are never
        /// taken out of m_pieces; switching a piece off only clears m_enabled and restores its
        /// fields.
        /// </summary>
        internal static void Apply()
        {
            // Without the main config entry nothing happens at all, not even restoring.
            if (Plugin.DvergrAndMarblePiecesEnabled == null) return;
            bool pieces = Plugin.DvergrAndMarblePiecesEnabled.Value;
            bool more = MoreOn != null && MoreOn.Value;

            // ReadList runs first so that Listed and ListedOff are current. ReadVanilla runs
            // before this call adds anything to the table.
            ReadList();
            ReadVanilla();
            if (pieces) AddToHammer(Entries, true);
            if (more)
            {
                AddToHammer(More, true);
                // List rows pass curated=false, so a prefab carrying DropOnDestroyed is refused
                // for them.
                AddToHammer(Listed.ToArray(), false);
            }

            // Icons are counted first, so that every piece whose icon is used elsewhere in the
            // hammer gets a picture of its own.
            Dictionary<Sprite, int> uses = IconUses();
            foreach (KeyValuePair<Piece, Entry> pair in Added)
            {
                Piece piece = pair.Key;
                if (piece == null) continue;
                string name = pair.Value.Prefab;
                // The row used for configuring is looked up again by name, so a prefab named in
                // Entries gets its built-in row even if it was first registered from another
                // table.
                Entry curated = Entries.FirstOrDefault(e => string.Equals(e.Prefab, name, StringComparison.OrdinalIgnoreCase));
                bool other = More.Any(e => string.Equals(e.Prefab, name, StringComparison.OrdinalIgnoreCase))
                    || Listed.Any(e => string.Equals(e.Prefab, name, StringComparison.OrdinalIgnoreCase));
                // Example: a prefab that appears only in the list, with pieces on and more off, is
                // disabled. Any name in ListedOff is disabled whatever the switches say.
                bool wanted = ((curated != null && pieces) || (other && more)) && !ListedOff.Contains(name);
                piece.m_enabled = wanted;
                if (wanted)
                {
                    // Configure may return early and leave the shipped recipe. Picture then
                    // decides whether to request an icon.
                    Configure(piece, Override(curated ?? pair.Value));
                    Picture(piece, uses);
                }
                else Restore(piece);
            }
        }

        // The hammer's own piece table.
        private static PieceTable Hammer()
        {
            // Any link in the chain may be missing while the game loads. A gap returns null, and
            // every caller treats that as having no hammer yet.
            if (ObjectDB.instance == null) return null;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }

        // How many pieces in the hammer share each icon.
        private static Dictionary<Sprite, int> IconUses()
        {
            // Counts over every prefab in m_pieces, including pieces that Apply disabled, because
            // m_enabled is not checked.
            Dictionary<Sprite, int> count = new Dictionary<Sprite, int>();
            PieceTable table = Hammer();
            if (table == null || table.m_pieces == null) return count;
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece sample = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (sample == null || sample.m_icon == null) continue;
                int uses;
                // Increments the stored count, or starts it at 1 the first time a sprite is met.
                count[sample.m_icon] = count.TryGetValue(sample.m_icon, out uses) ? uses + 1 : 1;
            }
            return count;
        }

        // A piece without an icon, one whose icon is shared with another hammer piece, or one
        // this mod made into a piece gets a picture of its own.
        private static void Picture(Piece piece, Dictionary<Sprite, int> uses)
        {
            // Example: two hammer prefabs sharing one sprite give a count of 2, so each is passed
            // to MissingIcons.Want. A count of 1 leaves the piece alone unless it lacks an icon or
            // was adopted.
            bool shared = piece.m_icon != null && uses.TryGetValue(piece.m_icon, out int same) && same > 1;
            if (piece.m_icon == null || shared || Adopted.Contains(piece.gameObject.name))
                MissingIcons.Want(piece.gameObject);
        }

        // Whether a piece has no icon or shares its icon with another hammer piece.
        internal static bool PlainIcon(Piece piece)
        {
            // A missing icon counts as plain.
            if (piece == null || piece.m_icon == null) return true;
            int uses = 0;
            PieceTable table = Hammer();
            // With no hammer table, a piece that has an icon is reported as not plain.
            if (table == null || table.m_pieces == null) return false;
            foreach (GameObject pieceObject in table.m_pieces)
            {
                Piece listed = pieceObject != null ? pieceObject.GetComponent<Piece>() : null;
                if (listed != null && listed.m_icon == piece.m_icon) uses++;
            }
            // The piece itself is one of the matches when it is in the table, so a unique icon
            // counts 1 and the method returns false.
            return uses > 1;
        }

        /// <summary>
        /// For each row, the method resolves the prefab, skips it with a logged reason if it is
        /// missing or unsuitable, gives it a Piece if it has none, records its originals on first
        /// registration, and appends it to m_pieces if absent. With curated=true, prefabs that
        /// carry DropOnDestroyed are accepted.
        /// </summary>
        private static void AddToHammer(Entry[] entries, bool curated)
        {
            PieceTable table = Hammer();
            if (table == null || table.m_pieces == null) return;
            int added = 0;
            foreach (Entry entry in entries)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(entry.Prefab);
                // Prefabs the hammer had before this mod are never registered, so Apply never
                // changes their recipe.
                if (prefab != null && Vanilla.Contains(prefab)) continue;
                if (prefab == null)
                {
                    Skip(entry.Prefab, "is not in this version of the game");
                    continue;
                }
                // Already registered and still in the table, so there is nothing to do. A
                // registered prefab that is missing from the table is checked again and put back.
                if (AddedNames.Contains(prefab.name) && table.m_pieces.Contains(prefab)) continue;
                Piece piece = prefab.GetComponent<Piece>();
                // Both WearNTear and ZNetView are required for the prefab to be taken as a
                // building piece.
                if (prefab.GetComponent<WearNTear>() == null || prefab.GetComponent<ZNetView>() == null)
                {
                    Skip(entry.Prefab, "is not a building piece");
                    continue;
                }
                bool drops = prefab.GetComponent<DropOnDestroyed>() != null;
                // Refuses any prefab with Destructible, Container, PrivateArea, Pickable or a
                // destroyed-loot prefab. DropOnDestroyed is refused only for rows that are not
                // curated.
                if ((drops && !curated) || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<Container>() != null
                    || prefab.GetComponent<PrivateArea>() != null || prefab.GetComponent<Pickable>() != null
                    || (piece != null && piece.m_destroyedLootPrefab != null))
                {
                    Skip(entry.Prefab, "drops world loot");
                    continue;
                }
                if (piece == null)
                {
                    piece = Adopt(prefab, entry);
                    if (piece == null)
                    {
                        Skip(entry.Prefab, "could not be made into a building piece");
                        continue;
                    }
                }
                // Originals are captured only the first time a piece is registered, before any
                // Configure call, so Restore always returns to the values it had at registration.
                if (!Added.ContainsKey(piece))
                {
                    Originals[piece] = new Original { Name = piece.m_name, Station = piece.m_craftingStation, Resources = piece.m_resources, Icon = piece.m_icon };
                    Added[piece] = entry;
                    AddedNames.Add(prefab.name);
                }
                if (drops) Dropping.Add(prefab.name);
                if (!table.m_pieces.Contains(prefab))
                {
                    table.m_pieces.Add(prefab);
                    added++;
                }
            }
            // Logged only when this call actually appended prefabs.
            if (added > 0)
                Plugin.Log.LogInfo("Added " + added + " of the game's own hidden pieces to the hammer.");
            if (SkipLines.Count > 0)
            {
                Plugin.Log.LogInfo(SkipLines.Count + " of the game's hidden pieces stay out of the hammer: " + string.Join("; ", SkipLines) + ".");
                SkipLines.Clear();
            }
        }

        /// <summary>
        /// Records only the first reason for each prefab; later reasons are dropped because Skipped
        /// already holds that name.
        /// </summary>
        private static void Skip(string prefab, string reason)
        {
            if (Skipped.Add(prefab))
                SkipLines.Add("'" + prefab + "' " + reason);
        }

        // Gives a prefab the game never made a piece a Piece of its own, placed like a wood or
        // stone wall and with a drawn icon.
        private static Piece Adopt(GameObject prefab, Entry entry)
        {
            try
            {
                string lower = prefab.name.ToLowerInvariant();
                bool stone = string.Equals(entry.Station, Stonecutter, StringComparison.Ordinal);
                // A substring match on the lower-case name. "goblin_woodwall_2m" contains "wall",
                // so it counts as building. A name matching no word becomes Furniture.
                bool building = BuildWords.Any(word => lower.Contains(word));
                // Rows built at the stonecutter borrow the stone wall's place effect and fallback
                // icon; all others borrow the wood wall's.
                GameObject templatePrefab = PrefabManager.Instance.GetPrefab(stone ? "stone_wall_1x1" : "woodwall");
                Piece template = templatePrefab != null ? templatePrefab.GetComponent<Piece>() : null;
                Piece piece = prefab.AddComponent<Piece>();
                piece.m_name = Loc.Token("feata_more_" + lower);
                piece.m_description = "";
                // Building words from a stonecutter row go to stonework; building words from any
                // other station go to the workbench tab.
                piece.m_category = !building ? Piece.PieceCategory.Furniture : stone ? Piece.PieceCategory.BuildingStonework : Piece.PieceCategory.BuildingWorkbench;
                piece.m_canBeRemoved = true;
                piece.m_targetNonPlayerBuilt = false;
                // Starts with no resources; Apply's Configure fills them in from the row.
                piece.m_resources = new Piece.Requirement[0];
                if (template != null) piece.m_placeEffect = template.m_placeEffect;
                piece.m_icon = Draw(prefab) ?? (template != null ? template.m_icon : null);
                // Recorded only after every step has succeeded. On failure, the half-added Piece
                // is destroyed so the prefab is back to having none.
                Adopted.Add(prefab.name);
                return piece;
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("Could not make " + prefab.name + " a building piece: " + error.Message);
                Piece partial = prefab.GetComponent<Piece>();
                if (partial != null) UnityEngine.Object.DestroyImmediate(partial);
                return null;
            }
        }

        /// <summary>
        /// Renders a 64 by 64 isometric sprite of the prefab through Jotunn's RenderManager. Any
        /// exception gives null, and Adopt then falls back to the template's icon.
        /// </summary>
        private static Sprite Draw(GameObject prefab)
        {
            try
            {
                Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 64,
                    Height = 64
                });
                MissingIcons.Settle(icon);
                return icon;
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("Could not draw an icon for " + prefab.name + ": " + error.Message);
                return null;
            }
        }

        // A piece this mod made out of a world prefab gives nothing back unless a player placed it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static bool NoWorldRefund(Piece __instance)
        {
            // Returning true lets the game's DropResources run. It is skipped only for an adopted
            // prefab that no player placed.
            if (__instance == null || Adopted.Count == 0 || __instance.IsPlacedByPlayer()) return true;
            return !Adopted.Contains(Utils.GetPrefabName(__instance.gameObject));
        }

        // A placed piece that drops loot in the world does not drop it when a player built it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static bool NoLootFromBuilt(DropOnDestroyed __instance)
        {
            // Only prefabs in Dropping are considered. A copy that has a Piece and was placed by a
            // player skips OnDestroyed; world copies, and copies without a Piece, drop as usual.
            if (__instance == null || Dropping.Count == 0 || !Dropping.Contains(Utils.GetPrefabName(__instance.gameObject))) return true;
            Piece piece = __instance.GetComponent<Piece>();
            return piece == null || !piece.IsPlacedByPlayer();
        }

        // The world's own copies of a piece this mod made cannot be taken down with the hammer.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static bool NoWorldRemove(Piece piece, ref bool __result)
        {
            // Applies only to adopted prefabs that no player placed. For those, RefuseRemoval is
            // called, the result is forced to false, and the game's own check is skipped.
            if (piece == null || Adopted.Count == 0 || piece.IsPlacedByPlayer() || !Adopted.Contains(Utils.GetPrefabName(piece.gameObject))) return true;
            CysaRa.Patches.BuildPatches.RefuseRemoval();
            __result = false;
            return false;
        }

        /// <summary>
        /// Builds the requirements in row order. Every item must resolve first, or the method
        /// returns before changing the station, resources or name. Each requirement has a fixed
        /// amount (m_amountPerLevel 0) and is marked recoverable.
        /// </summary>
        private static void Configure(Piece piece, Entry entry)
        {
            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            for (int i = 0; i < entry.Items.Length; i++)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(entry.Items[i]);
                ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null) return; // leave the piece as the game ships it
                resources.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = entry.Amounts[i], m_amountPerLevel = 0, m_recover = true });
            }

            // An unknown station name keeps the piece's current station, while the new cost still
            // applies.
            GameObject stationPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(entry.Station);
            CraftingStation station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            if (station != null) piece.m_craftingStation = station;

            piece.m_resources = resources.ToArray();
            // A row key wins. Without one, a piece with no name gets the same feata_more_ token
            // that Adopt uses.
            if (entry.Key != null) piece.m_name = Loc.Token(entry.Key);
            else if (string.IsNullOrEmpty(piece.m_name))
                piece.m_name = Loc.Token("feata_more_" + piece.gameObject.name.ToLowerInvariant());
        }

        /// <summary>
        /// Puts back the four fields captured at first registration and withdraws the icon request.
        /// m_enabled is set by Apply, not here.
        /// </summary>
        private static void Restore(Piece piece)
        {
            Original original;
            if (Originals.TryGetValue(piece, out original))
            {
                piece.m_name = original.Name;
                piece.m_craftingStation = original.Station;
                piece.m_resources = original.Resources;
                piece.m_icon = original.Icon;
            }
            MissingIcons.Unwant(piece.gameObject);
        }

        // Which kind a prefab belongs to, by the start of its name.
        internal static string KindOf(string prefab)
        {
            // Example: "piece_dvergr_pole" matches "piece_dvergr_" and gives "dvergr";
            // "wood_ledge" matches no prefix and gives null.
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (Kind kind in Kinds)
            {
                foreach (string start in kind.Starts)
                    if (prefab.StartsWith(start, StringComparison.Ordinal)) return kind.Id;
            }
            return null;
        }

        /// <summary>
        /// A null or unknown id gives null.
        /// </summary>
        internal static Kind KindById(string id)
        {
            foreach (Kind kind in Kinds)
                if (string.Equals(kind.Id, id, StringComparison.Ordinal)) return kind;
            return null;
        }

        // The kind a piece is found as, when it stands in one of its kind's home biomes.
        internal static string FoundBy(string prefab, Heightmap.Biome biome)
        {
            // Example: a goblin_ prefab measured in the Plains gives "fuling". Measured in the
            // Meadows it gives null, and Take then rejects it, because prefabs that have a kind
            // are never found one by one.
            Kind kind = KindById(KindOf(prefab));
            return kind != null && (kind.Home & biome) != 0 ? kind.Id : null;
        }

        internal static bool NeedsNoFinding(string prefab)
        {
            return prefab != null && NoFinding.Contains(prefab);
        }

        // Whether the player carries the unique key for the kind's plans.
        internal static bool Bought(Player player, string kind)
        {
            // True when the player holds the unique key made of PlanKey plus the kind id, such as
            // "MP_Plans_dvergr".
            if (player == null || string.IsNullOrEmpty(kind)) return false;
            return player.HaveUniqueKey(PlanKey + kind);
        }

        internal static bool KnowsKind(Player player, string kind)
        {
            // Load runs first so that FoundKinds belongs to this player's save.
            Load(player);
            return FoundKinds.Contains(kind) || Bought(player, kind);
        }

        internal static bool Found(Player player, string prefab)
        {
            // Checks run in order: exempt names, then seen prefabs, then the kind, either found or
            // bought as plans.
            if (string.IsNullOrEmpty(prefab) || NoFinding.Contains(prefab)) return true;
            Load(player);
            if (Seen.Contains(prefab)) return true;
            string kind = KindOf(prefab);
            return kind != null && (FoundKinds.Contains(kind) || Bought(player, kind));
        }

        // Whether a piece stays out of the hammer until it is found: a piece this mod added
        // that the player has not found yet, in a world where finding applies.
        internal static bool Hidden(Piece piece)
        {
            // Pieces the game already listed are never hidden, because they are not in Added. With
            // finding switched off, nothing is hidden.
            if (piece == null || NeedFinding == null || !NeedFinding.Value || !Added.ContainsKey(piece)) return false;
            // Always checked against the local player, whichever player is asking.
            return !Found(Player.m_localPlayer, Utils.GetPrefabName(piece.gameObject));
        }

        // Whether the hammer lists anything of a kind, and which icon answers for it: the asked
        // prefab's own when the list has it, otherwise any listed piece of the kind.
        internal static bool KindInHammer(string kind)
        {
            // Only enabled pieces count, so a kind that Apply switched off does not trigger Tick's
            // found message.
            foreach (Piece piece in Added.Keys)
                if (piece != null && piece.m_enabled && string.Equals(KindOf(piece.gameObject.name), kind, StringComparison.Ordinal))
                    return true;
            return false;
        }

        internal static Sprite IconOf(string prefab, string kind)
        {
            Sprite fallback = null;
            foreach (Piece piece in Added.Keys)
            {
                if (piece == null || piece.m_icon == null || !piece.m_enabled || !string.Equals(KindOf(piece.gameObject.name), kind, StringComparison.Ordinal))
                    continue;
                // An exact name match returns at once. Otherwise the first enabled piece of the
                // kind with an icon is kept as the fallback.
                if (string.Equals(piece.gameObject.name, prefab, StringComparison.Ordinal)) return piece.m_icon;
                fallback = fallback ?? piece.m_icon;
            }
            return fallback;
        }

        // Every piece this mod put in the hammer that is switched on.
        internal static IEnumerable<Piece> InHammer()
        {
            // Entries whose Piece component has been destroyed, and pieces that are switched off,
            // are skipped.
            foreach (Piece piece in Added.Keys)
                if (piece != null && piece.m_enabled) yield return piece;
        }

        // What the player has found, kept in the player's own save. A kind that is not known
        // any more is dropped.
        private static void Load(Player player)
        {
            // Both strings stay null when the player, the dictionary or the key is missing.
            string seen = null;
            string kinds = null;
            if (player != null && player.m_customData != null)
            {
                player.m_customData.TryGetValue(SeenKey, out seen);
                player.m_customData.TryGetValue(KindsKey, out kinds);
            }
            // Cache hit: the same player object and the same saved text, so the sets are kept.
            if (ReferenceEquals(player, _seenFor) && string.Equals(seen, _seenText, StringComparison.Ordinal)
                && string.Equals(kinds, _kindsText, StringComparison.Ordinal)) return;
            _seenFor = player;
            _seenText = seen;
            _kindsText = kinds;
            Seen.Clear();
            FoundKinds.Clear();
            if (!string.IsNullOrEmpty(seen))
                foreach (string prefab in seen.Split(','))
                    if (prefab.Length > 0) Seen.Add(prefab);
            if (!string.IsNullOrEmpty(kinds))
                foreach (string kind in kinds.Split(','))
                    if (KindById(kind) != null) FoundKinds.Add(kind);
        }

        private static void Save(Player player)
        {
            // Writes only sets that are not empty, so an empty set leaves any existing key as it
            // was. It also updates the cached text, so the next Load sees no change and keeps the
            // sets.
            if (player == null || player.m_customData == null) return;
            if (Seen.Count > 0)
            {
                _seenText = string.Join(",", Seen);
                player.m_customData[SeenKey] = _seenText;
            }
            if (FoundKinds.Count > 0)
            {
                _kindsText = string.Join(",", FoundKinds);
                player.m_customData[KindsKey] = _kindsText;
            }
        }

        internal static void Reload()
        {
            // Clearing the cached player forces Load to rebuild the sets even when the saved text
            // is unchanged.
            _seenFor = null;
            Load(Player.m_localPlayer);
        }

        internal static void Learned(Player player, string kind)
        {
            // Ignores unknown kind ids. Otherwise it shows the plans message and then refreshes
            // the hammer through Learn.
            if (player == null || KindById(kind) == null) return;
            player.Message(MessageHud.MessageType.Center, Loc.T("plans_read"));
            Learn(player);
        }

        // Refreshes the player's known recipes and available pieces after a find.
        internal static void Learn(Player player)
        {
            if (player == null) return;
            // Known recipes are refreshed before the available pieces. An exception from either
            // one is logged at debug level and swallowed.
            try { Know?.Invoke(player); Refresh?.Invoke(player); }
            catch (Exception error) { Plugin.Log.LogDebug("The hammer could not be refreshed after a find: " + error.Message); }
        }

        /// <summary>
        /// Records one find in the static sets without saving; the caller saves. Returns true only
        /// for something new. Example: the first goblin piece found in the Plains adds "fuling" to
        /// FoundKinds and to kinds; a second goblin piece on the same search returns false.
        /// </summary>
        internal static bool Take(Player player, string prefab, Heightmap.Biome biome, List<string> kinds = null, List<string> names = null)
        {
            Load(player);
            string kind = FoundBy(prefab, biome);
            if (kind != null)
            {
                if (!FoundKinds.Add(kind)) return false;
                kinds?.Add(kind);
                return true;
            }
            // Finds one prefab at a time only for registered prefabs that have no kind, such as
            // wood_ledge or a listed prefab outside every prefix.
            if (KindOf(prefab) == null && AddedNames.Contains(prefab) && Seen.Add(prefab))
            {
                names?.Add(prefab);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after the game's own check. When that check passed, a hidden piece is still refused
        /// for the local player unless RuneHearthFree.Waives returns true for it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void NotYetFound(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result && __instance == Player.m_localPlayer && Hidden(piece) && !RuneHearthFree.Waives(__instance, piece, mode))
                __result = false;
        }

        /// <summary>
        /// Runs after the game rebuilds its available pieces. It removes hidden pieces from the
        /// flat set and from each category tab. It does nothing when placement is free, for players
        /// other than the local one, or when finding is off.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static void HideUnfound(PieceTable __instance, Player player, bool noPlacementCost)
        {
            if (noPlacementCost || __instance == null || player == null || player != Player.m_localPlayer) return;
            if (NeedFinding == null || !NeedFinding.Value || Added.Count == 0) return;

            __instance.m_availablePieces.RemoveWhere(Hidden);
            // The (object) cast compares the field reference to null. A missing field reference
            // leaves the tabs as the game built them.
            List<List<Piece>> byCategory = (object)ByCategory != null ? ByCategory(__instance) : null;
            if (byCategory == null) return;
            foreach (List<Piece> list in byCategory)
                list?.RemoveAll(Hidden);
        }

        // The prefab of a hidden piece standing in the world at or above this transform, unless
        // a player placed it.
        private static string WorldPiece(Transform at)
        {
            // Climbs from the hit collider through at most eight parents, so a collider on a child
            // object still leads to the prefab root that carries the name.
            for (int hop = 0; hop < 8 && at != null; at = at.parent, hop++)
            {
                string prefab = Utils.GetPrefabName(at.gameObject);
                // Names that are neither registered nor of a kind are passed over, and the climb
                // goes on to the parent.
                if (!AddedNames.Contains(prefab) && KindOf(prefab) == null) continue;
                Piece structure = at.GetComponent<Piece>();
                if (structure != null && structure.IsPlacedByPlayer()) return null;
                ZNetView view = at.GetComponent<ZNetView>();
                // A player-placed Piece, or a ZDO with a non-zero creator, marks the object as
                // built, and the hit is dropped.
                if (view != null && view.IsValid() && view.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0) return null;
                return prefab;
            }
            return null;
        }

        // Every three seconds, looks for hidden pieces standing around the player.
        internal static void Tick()
        {
            // Load runs on every call, even between searches, so the cached sets follow the local
            // player's save.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Load(player);
            if (NeedFinding == null || !NeedFinding.Value || Added.Count == 0 || Time.time < _nextLook) return;
            _nextLook = Time.time + 3f;
            if (_lookMask < 0)
                _lookMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
            // Counts hits only on the piece, piece_nonsolid, Default and static_solid layers
            // within LookRadius.
            int hits = Physics.OverlapSphereNonAlloc(player.transform.position, LookRadius, Around, _lookMask);
            WorldGenerator world = WorldGenerator.instance;
            List<string> foundKinds = new List<string>();
            List<string> foundNames = new List<string>();
            for (int i = 0; i < hits; i++)
            {
                Collider hit = Around[i];
                if (hit == null) continue;
                string where = WorldPiece(hit.transform);
                if (where == null) continue;
                // Uses the biome at the hit's position. The player's current biome is used only
                // when the world generator is missing.
                Heightmap.Biome biome = world != null ? world.GetBiome(hit.transform.position) : player.GetCurrentBiome();
                Take(player, where, biome, foundKinds, foundNames);
            }
            if (foundKinds.Count == 0 && foundNames.Count == 0) return;
            // Saved once per search that found something new.
            Save(player);
            foreach (string kind in foundKinds)
                if (KindInHammer(kind)) player.Message(MessageHud.MessageType.Center, Loc.T("hidden_found_" + kind));
            foreach (string name in foundNames)
            {
                // Matched on the prefab's exact name. Only enabled pieces produce a message.
                Piece piece = Added.Keys.FirstOrDefault(p => p != null && p.gameObject.name == name);
                if (piece != null && piece.m_enabled)
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("collectors_found_piece", Localization.instance.Localize(piece.m_name)));
            }
            // Refreshes recipes and available pieces, so the newly found pieces are no longer held
            // back.
            Learn(player);
        }
    }
}
