using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CysaRa.Content
{
    // Where a picked-up item goes: a chest whose laid-over piece marks it carries that kind
    // of gear, stuff other chests already hold finds its own, else the player's reach.
    internal static class StorageRoutes
    {
        internal const int CatchAll = 1;

        // Labels read per container, kept for a few seconds.
        private static readonly Dictionary<int, Label> Labels = new Dictionary<int, Label>();

        // Each kind's keywords, as the game's own word lists.
        private static readonly Dictionary<string, HashSet<string>> Words =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // The words that mark an exception, longest first.
        private static readonly List<string> ExceptWords = new List<string>();
        private static string _wordsLanguage;
        private static int _signMask = -1;

        internal static bool HouseOn => Plugin.HouseChests != null && Plugin.HouseChests.Value;
        internal static bool NeighboursOn => Plugin.ChestsPassToNeighbours != null
            && Plugin.ChestsPassToNeighbours.Value && StepAside.AsideMod("smart_containers") == null;

        // The groups, each with its own word list.
        private static readonly string[] Groups = { "ammo", "weapons", "armour", "tools", "trophies",
            "meads", "seeds", "meat", "food", "ore", "metal", "wood", "stone", "hides", "valuables", "materials", "misc" };

        private static readonly HashSet<string> Metals = new HashSet<string>(StringComparer.Ordinal) {
            "$item_copper", "$item_tin", "$item_bronze", "$item_iron", "$item_silver", "$item_blackmetal", "$item_flametal", "$item_flametalnew" };
        private static readonly HashSet<string> Stones = new HashSet<string>(StringComparer.Ordinal) {
            "$item_stone", "$item_flint", "$item_obsidian", "$item_blackmarble", "$item_grausten", "$item_crystal" };
        private static readonly HashSet<string> Valuables = new HashSet<string>(StringComparer.Ordinal) {
            "$item_coins", "$item_ruby", "$item_amber", "$item_amberpearl", "$item_silvernecklace" };

        // The group an item sorts into: by its type for gear, else by what it is or its name.
        internal static string Group(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData i = item?.m_shared;
            if (i == null) return null;
            string name = i.m_name ?? "";

            switch (i.m_itemType) {
                case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "ammo";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Attach_Atgeir: return "weapons";
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Trinket: case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Legs: return "armour";
                case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Torch: return "tools";
                case ItemDrop.ItemData.ItemType.Trophy: return "trophies";
            }
            // The food checks run before the Consumable test, so food the game calls consumable
            // goes to seeds, meat or food rather than meads. Gear types are settled first by the
            // switch above.
            if (FoodBarrels.IsSeed(item)) return "seeds";
            if (FoodBarrels.IsMeat(item)) return "meat";
            if (FoodBarrels.IsProduce(item)) return "food";
            if (i.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return "meads";
            if (Valuables.Contains(name)) return "valuables";
            if (Metals.Contains(name)) return "metal";
            if (Stones.Contains(name)) return "stone";
            // Names ending in "core" are kept out of ore, and anything naming scrap counts as ore.
            if ((name.EndsWith("ore", StringComparison.Ordinal) && !name.EndsWith("core", StringComparison.Ordinal)) || name.Contains("scrap")) return "ore";
            if (name.Contains("wood") || name.Contains("log") || name.Contains("bark")) return "wood";
            if (name.Contains("hide") || name.Contains("pelt") || name.Contains("leather")) return "hides";
            if (i.m_itemType == ItemDrop.ItemData.ItemType.Material) return "materials";
            return "misc";
        }

        // How well the wanted group fits the item's own.
        private static int GroupFits(string wanted, string group, ItemDrop.ItemData item)
        {
            // The scores order the fits: the same group is 3, meat or seeds asked for as food is
            // 2, and any Material under "materials" is 1. A score of 1 is what HomeFor treats as a
            // loose fit.
            if (wanted == group) return 3;
            if (wanted == "food" && (group == "meat" || group == "seeds")) return 2;
            if (wanted == "materials" && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return 1;
            return 0;
        }

        // Loaded fresh whenever the language changes, trimmed and in lower case.
        private static void LoadWords()
        {
            string language = Loc.Current();
            // Lists are rebuilt only when the language differs or nothing is loaded yet. Every
            // scoring path calls this first, so changing language takes effect on the next lookup.
            if (_wordsLanguage == language && Words.Count > 0) return;
            _wordsLanguage = language;
            Words.Clear();
            ExceptWords.Clear();
            // The markers in the chosen tongue, then the same ones again in
            // English, so a sign written either way still separates.
            foreach (string source in new[] { Loc.T("stor_words_except"), Loc.En("stor_words_except") }) {
            foreach (string part in (source ?? "").Split(',')) {
                string except = part.Trim().ToLowerInvariant();
                // A value still beginning with the key prefix is dropped rather than read as a
                // word, as is an empty entry or one already listed.
                if (except.Length > 0 && !except.StartsWith("stor_words_", StringComparison.Ordinal)
                    && !ExceptWords.Contains(except)) ExceptWords.Add(except);
            }
            }
            // Longest first, so that a marker which contains a shorter one is cut at its full
            // length before the shorter one can match inside it.
            ExceptWords.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (string group in Groups) {
                HashSet<string> words = new HashSet<string>(StringComparer.Ordinal);
                foreach (string source in new[] { Loc.T("stor_words_" + group), Loc.En("stor_words_" + group) }) {
                foreach (string part in (source ?? "").Split(',')) {
                    string word = part.Trim().ToLowerInvariant();
                    if (word.Length > 0 && !word.StartsWith("stor_words_", StringComparison.Ordinal)) words.Add(word);
                }
                }
                Words[group] = words;
            }
        }

        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.CultureInvariant);
        private static readonly char[] Separators = { ',', ';', '/', '\n', '\r', '|', '+', '&', '\\' };

        private static string[] Parts(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new string[0];
            // Markup is stripped out first or a colour shade in a name reads as a word.
            return Tags.Replace(text, " ").Split(Separators)
                .Select(p => p.Trim().ToLowerInvariant())
                .Where(p => p.Length > 0).Distinct().ToArray();
        }

        private static int SignMask
        {
            get
            {
                // -1 marks the mask as not yet built, and it is built once on first use.
                if (_signMask == -1) _signMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
                return _signMask;
            }
        }

        // The sign nailed to this chest, found in a ball around it:
        // a straight trace can slip past a sign at an angle.
        private static Sign SignOf(Container container)
        {
            // The search centres half a unit above the chest's origin with a 1.6 radius, and the
            // nearest sign wins when several are in range.
            Vector3 mid = container.transform.position + Vector3.up * 0.5f;
            Sign best = null; float bestDist = float.MaxValue;
            foreach (Collider collider in Physics.OverlapSphere(mid, 1.6f, SignMask, QueryTriggerInteraction.Ignore)) {
                Sign sign = collider != null ? collider.GetComponentInParent<Sign>() : null;
                if (sign == null) continue;
                float dist = (sign.transform.position - mid).sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; best = sign; }
            }
            return best;
        }

        // The words a container is marked with — its sign, its chest name and its station
        // list — cached for five seconds.
        private sealed class Label { public float Until; public string[] Parts; }
        internal static string[] LabelOf(Container container)
        {
            if (container == null) return new string[0];
            int id = container.GetInstanceID();
            Label label;
            // Cached by instance id. An entry is reused until its five seconds run out, then read
            // again from the sign, name and stations.
            if (Labels.TryGetValue(id, out label) && label.Until > Time.time) return label.Parts;
            string[] parts = new string[0];
            try {
                Sign sign = SignOf(container);
                string name = ChestNames.NameOf(container);
                parts = Parts((sign != null ? sign.GetText() : "") + "," + name)
                    .Concat(LabelStation.PartsOf(container))
                    .Distinct().ToArray();
            } catch (Exception) {
                // When reading fails, an empty label is cached for the usual five seconds, so the
                // chest counts as unworded until then.
                parts = new string[0];
            }
            Labels[id] = new Label { Until = Time.time + 5f, Parts = parts };
            // Only expired entries are pruned, and only once the cache passes 512, so it can stay
            // above that while many entries are still live.
            if (Labels.Count > 512) {
                foreach (int key in Labels.Where(kv => kv.Value.Until < Time.time).Select(kv => kv.Key).ToList())
                    Labels.Remove(key);
            }
            return parts;
        }

        // Whether the player marked this chest to keep to itself — a barrel kind, the label
        // it carries, or a station list naming it.
        internal static bool Labelled(Container container)
        {
            if (FoodBarrels.KindOf(container) != FoodBarrels.Kind.None) return true;
            // With house chests on, any word from the sign, name or stations marks the chest. With
            // them off, only a station list does.
            return HouseOn ? LabelOf(container).Length > 0 : LabelStation.Has(container); }

        // Whether the chest's words say it wants the item — nothing worded, it wants nothing.
        internal static bool LabelWants(Container container, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            FoodBarrels.Kind kind = FoodBarrels.KindOf(container);
            if (kind != FoodBarrels.Kind.None) return FoodBarrels.Accepts(kind, item);
            // With house chests off, signs and chest names are ignored here and only the station
            // words count.
            if (!HouseOn) return PartsWant(LabelStation.PartsOf(container), item);
            return PartsWant(LabelOf(container), item);
        }

        // How close the item's name sits to the chest's words — 0 when nothing is worded.
        internal static int LabelScore(Container container, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || container == null
                || FoodBarrels.KindOf(container) != FoodBarrels.Kind.None) return 0;
            return PartsScore(HouseOn ? LabelOf(container) : LabelStation.PartsOf(container), item);
        }

        // Whether the chest's name lists an item, on display or off.
        internal static bool NamedFor(Container container, string shared)
            { return NamedScore(container, shared) > 0; }

        // How a chest ranks for depositing an item: a close naming first, then already
        // holding the item, then a loose naming.
        internal static int DepositRank(Container chest, string shared)
        {
            if (chest == null || chest.GetInventory() == null || string.IsNullOrEmpty(shared)) return 0;
            int named = NamedScore(chest, shared);
            bool holds = chest.GetInventory().ContainsItemByName(shared);
            // The bits rank the chests. A close naming (score 2 or more) adds 4, already holding
            // the item adds 2, and a loose naming adds 1. Example: named 3 and holding gives 6,
            // holding alone gives 2, and named 1 alone gives 1, so any close naming beats holding.
            return (named > 1 ? 4 : 0) + (holds ? 2 : 0) + (named == 1 ? 1 : 0);
        }

        // How close the named chest's words — chest name and station gear — fit the item;
        // 0 when nothing fits.
        internal static int NamedScore(Container container, string shared)
        {
            if (container == null || string.IsNullOrEmpty(shared)) return 0;
            // With house chests off, the chest name is read directly without the sign, and it is
            // not cached.
            string[] parts = HouseOn
                ? LabelOf(container)
                : Parts(ChestNames.NameOf(container)).Concat(LabelStation.PartsOf(container)).Distinct().ToArray();
            if (parts.Length == 0) return 0;
            ItemDrop.ItemData item = ItemFor(shared);
            if (item != null) return PartsScore(parts, item);
            if (!NameOnly(parts, shared)) return 0;
            // The item is not in the game's list, but its name alone matches.
            return 4;
        }

        // Whether the item's displayed name itself holds the worded item — there is then no
        // item to hold the words against.
        private static bool NameOnly(string[] parts, string shared)
        {
            string item = (Localization.instance != null ? Localization.instance.Localize(shared) : shared).ToLowerInvariant();
            List<string> yes = new List<string>(), unly = new List<string>();
            SplitExcept(parts, yes, unly);
            foreach (string piece in unly) {
                // Exclusions are checked first, so a piece that is both wanted and excluded
                // refuses the item. A piece shorter than 3 characters has to equal the whole name.
                if (piece == item || (piece.Length >= 3 && item.Contains(piece))) return false;
            }
            foreach (string piece in yes) {
                if (piece == item || (piece.Length >= 3 && item.Contains(piece))) return true;
            }
            return false;
        }

        // The game's item for a shared name, found through the prefabs when needed.
        private static readonly Dictionary<string, ItemDrop.ItemData> ByShared =
            new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
        private static ItemDrop.ItemData ItemFor(string shared)
        {
            ItemDrop.ItemData cached;
            // A null result is cached too, so a name the game does not know is not searched for
            // again until the cache is cleared.
            if (ByShared.TryGetValue(shared, out cached)) return cached;
            ItemDrop.ItemData found = null;
            if (ObjectDB.instance != null) {
                foreach (GameObject prefab in ObjectDB.instance.m_items) {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop?.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_name == shared) { found = drop.m_itemData; break; }
                }
                // At over 1024 names the whole cache is dropped instead of trimmed. Nothing is
                // cached while ObjectDB is missing, so a later call can still find the item.
                if (ByShared.Count > 1024) ByShared.Clear();
                ByShared[shared] = found;
            }
            return found;
        }

        // Whether a worded stand names the item — its words try the displayed name and the
        // prefab name both, for a piece named the game's way.
        private static bool PartsWant(string[] parts, ItemDrop.ItemData item) { return PartsScore(parts, item) > 0; }

        // Whether a stand lists an item, worded or not — names, prefab names and words.
        internal static bool ListWants(string[] parts, string shared)
        {
            if (parts == null || parts.Length == 0 || string.IsNullOrEmpty(shared)) return false;
            ItemDrop.ItemData item = ItemFor(shared);
            if (item == null) return NameOnly(parts, shared);
            return PartsWant(parts, item);
        }

        // Wanted words and excluded words told apart, the exception markers read too, either tongue.
        internal static void SplitExcept(string[] parts, List<string> yes, List<string> no)
        {
            LoadWords();
            foreach (string raw in parts) {
                string piece = raw.Trim();
                bool unly = false;
                // Any number of leading '!' or '-' marks the whole piece as excluded, so "!!-ore"
                // reads the same as "-ore".
                while (piece.Length > 0 && (piece[0] == '!' || piece[0] == '-')) { unly = true; piece = piece.Substring(1).Trim(); }
                string rest = "";
                foreach (string marker in ExceptWords) {
                    int at = (" " + piece + " ").IndexOf(" " + marker + " ", StringComparison.Ordinal);
                    // The marker is found in the piece padded with a space on each side, so it
                    // only matches as a whole word. Index "at" in the padded text is where the
                    // marker starts in the piece itself. Example: "wood except fine wood" finds
                    // "except" at 5, which leaves "wood" as the piece and "fine wood" as the rest.
                    // Math.Max and Math.Min keep a marker at the very start or end from cutting
                    // out of range.
                    if (at >= 0) { rest = piece.Substring(Math.Min(piece.Length, at + marker.Length)).Trim(); piece = piece.Substring(0, Math.Max(0, at - 1)).Trim(); break; }
                }
                if (piece.Length > 0) (unly ? no : yes).Add(piece);
                // Everything after a marker is excluded, including anything past a second marker,
                // because both lists passed down are the excluded one.
                if (rest.Length > 0) SplitExcept(new[] { rest }, no, no);
            }
        }

        // The best score a set of words gives an item; no match is 0.
        private static int PartsScore(string[] parts, ItemDrop.ItemData item)
        {
            if (parts.Length == 0 || item?.m_shared == null) return 0;
            LoadWords();
            List<string> yes = new List<string>(), no = new List<string>();
            SplitExcept(parts, yes, no);
            // An excluded word that matches the item rules it out.
            if (no.Count > 0 && Left(yes, no, item)) return 0;
            return Score(yes.ToArray(), item);
        }

        // Which group a word names by, if any.
        private static string GroupWord(string part)
        {
            foreach (KeyValuePair<string, HashSet<string>> pair in Words)
                if (pair.Value.Contains(part)) return pair.Key;
            return null;
        }

        // Whether an excluded word rules the item out. An excluded word of a group that a
        // wanted word also names only counts when the item's name holds it (or its stem);
        // any other excluded word counts when it scores the item at all.
        private static bool Left(List<string> yes, List<string> no, ItemDrop.ItemData item)
        {
            HashSet<string> orts = new HashSet<string>();
            foreach (string part in yes) { string group = GroupWord(part); if (group != null) orts.Add(group); }
            string name = (Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name).ToLowerInvariant();
            foreach (string part in no) {
                string ort = GroupWord(part);
                // When a wanted word names the same group, scoring the exclusion by group would
                // rule out everything wanted. For that reason only a name match counts here, so
                // "wood except fine wood" still takes other wood.
                if (ort != null && orts.Contains(ort)) {
                    // Stems let a plural exclusion match a singular name. "hides" (over 4
                    // characters, ending in "es") becomes "hid", and "logs" (over 3, ending in
                    // "s") becomes "log". A stem under 3 characters is not tried.
                    string stem = part.EndsWith("es", StringComparison.Ordinal) && part.Length > 4 ? part.Substring(0, part.Length - 2)
                        : part.EndsWith("s", StringComparison.Ordinal) && part.Length > 3 ? part.Substring(0, part.Length - 1) : part;
                    if (name.Contains(part) || (stem.Length >= 3 && name.Contains(stem))) return true;
                    continue;
                }
                if (Score(new[] { part }, item) > 0) return true;
            }
            return false;
        }

        // The best score a word list gives an item.
        private static int Score(string[] parts, ItemDrop.ItemData item)
        {
            if (parts.Length == 0) return 0;
            string group = Group(item);
            string name = (Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name).ToLowerInvariant();
            bool stacks = item.m_shared.m_maxStackSize > 1;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name.ToLowerInvariant() : "";

            int best = 0;
            foreach (string part in parts) {
                // An exact display name or prefab name wins outright at 5, above every group fit
                // (3 at most) and every contained name (4), so the loop stops here.
                if (part == name || part == prefab) return 5;
                bool grouped = false;
                foreach (KeyValuePair<string, HashSet<string>> kind in Words) {
                    if (!kind.Value.Contains(part)) continue;
                    grouped = true;
                    best = Math.Max(best, GroupFits(kind.Key, group, item));
                }
                // Only a stackable's name counts as contained; a word that names a group
                // is scored by the group instead.
                if (!grouped && stacks && part.Length >= 3 && name.Contains(part)) best = Math.Max(best, 4);
            }
            return best;
        }

        // Whether a chest will take the item, before the game says the pile did not fit:
        // food barrels, kind chests and stands will not take what they refuse, and a stack
        // already in the chest must have room.
        internal static bool Fits(Container container, ItemDrop.ItemData item)
        {
            Inventory inventory = container?.GetInventory();
            if (inventory == null || item?.m_shared == null) return false;
            if (FoodBarrels.Refuses(inventory, item)) return false;
            // A drawer keeps several stacks of one item and not a thing else.
            if (ItemDrawers.IsDrawer(container) && !ItemDrawers.Accepts(container, item)) return false;
            // A chest needs room for at least one unit. A partial stack is enough.
            return InventoryTools.Room(inventory, item) > 0;
        }

        // The chest a bare pickup belongs to: a food barrel or kind chest meant for its item,
        // else a worded chest keeping one like it, else the nearby chest already holding that
        // item.
        internal static Container HomeFor(ItemDrop.ItemData item, List<Container> chests, Container except = null)
        {
            if (item?.m_shared == null) return null;
            FoodBarrels.Kind wanted = FoodBarrels.BestFor(item);
            Container exact = null, secondBest = null;
            int exactScore = 0;
            foreach (Container chest in chests) {
                if (chest == null || chest == except) continue;
                FoodBarrels.Kind kind = FoodBarrels.KindOf(chest);
                if (kind != FoodBarrels.Kind.None) {
                    if (!FoodBarrels.Accepts(kind, item) || !Fits(chest, item)) continue;
                    // A barrel of the kind best suited to the item ends the search at once. A
                    // barrel that only accepts the item is kept as a fallback, and the first one
                    // seen is the one kept.
                    if (kind == wanted) return chest;
                    if (secondBest == null) secondBest = chest;
                    continue;
                }
                int score = LabelScore(chest, item);
                // Only a strictly higher score replaces the best chest, so on a tie the earliest
                // chest in the list wins. A chest that scores 0 is never picked.
                if (score <= exactScore || !Fits(chest, item)) continue;
                exact = chest; exactScore = score;
            }
            // Only a loose fit — a chest already holding the item wins over it.
            if (exact != null && exactScore <= 1 && secondBest == null) {
                Container holding = TidyHolding(item, chests, except);
                if (holding != null) return holding;
            }
            return exact ?? secondBest;
        }

        // Another worded chest that fits the item more exactly than the one it is sitting in.
        private static Container BetterHome(ItemDrop.ItemData item, List<Container> chests, Container from, int than)
        {
            Container best = null; int bestScore = than;
            foreach (Container chest in chests) {
                if (chest == null || chest == from) continue;
                int score = LabelScore(chest, item);
                // Starting from the source chest's own score, this only moves an item to a chest
                // that fits it strictly better, so two equal chests never swap items back and
                // forth.
                if (score <= bestScore || !Fits(chest, item)) continue;
                best = chest; bestScore = score;
            }
            return best;
        }

        // The chest already holding the item, unless its own words refuse it.
        private static Container TidyHolding(ItemDrop.ItemData item, List<Container> chests, Container from)
        {
            foreach (Container chest in chests) {
                if (chest == null || chest == from || chest.GetInventory() == null) continue;
                // A chest whose words refuse the item is passed over even if it already holds
                // some.
                if (Labelled(chest) && !LabelWants(chest, item)) continue;
                if (chest.GetInventory().ContainsItemByName(item.m_shared.m_name) && Fits(chest, item)) return chest;
            }
            return null;
        }

        // The named chest whose name fits the item best, when house chests are off.
        internal static Container NamedHome(ItemDrop.ItemData item, List<Container> chests)
        {
            if (HouseOn || item?.m_shared == null || chests == null) return null;
            Container best = null; int bestScore = 0;
            foreach (Container chest in chests) {
                if (chest == null || FoodBarrels.KindOf(chest) != FoodBarrels.Kind.None) continue;
                string name = ChestNames.NameOf(chest);
                if (name == null) continue;
                int score = PartsScore(Parts(name), item);
                if (score <= bestScore || !Fits(chest, item)) continue;
                best = chest; bestScore = score;
            }
            return best;
        }

        // The nearby chest already holding something of the item's own group, for stackable
        // items in a group of their own.
        internal static Container Related(ItemDrop.ItemData item, List<Container> chests, Container except = null)
        {
            // Items that hold one per slot are never routed by group.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize <= 1) return null;
            string group = Group(item);
            // "misc" and "materials" are too broad to group by, and an item that does not stack is
            // never routed by group.
            if (group == null || group == "misc" || group == "materials") return null;
            foreach (Container chest in chests) {
                if (chest == null || chest == except || !Fits(chest, item)) continue;
                if (Labelled(chest) && !LabelWants(chest, item)) continue;
                foreach (ItemDrop.ItemData held in chest.GetInventory().GetAllItems())
                    if (held?.m_shared != null && Group(held) == group) return chest;
            }
            return null;
        }

        // The nearby chest already holding the item.
        internal static Container Holding(ItemDrop.ItemData item, List<Container> chests, Container except)
        {
            if (item?.m_shared == null) return null;
            foreach (Container chest in chests) {
                if (chest == null || chest == except || chest.GetInventory() == null) continue;
                if (chest.GetInventory().ContainsItemByName(item.m_shared.m_name) && Fits(chest, item)) return chest;
            }
            return null;
        }

        // One pass of sorting: items in the wrong named chest move to their own, items that
        // fit none of them go to a chest already holding them, and items a better named
        // chest fits more exactly move there.
        internal static int Tidy(Player player)
        {
            if ((!HouseOn && !LabelStation.On) || player == null || Plugin.QuickStackRange == null) return 0;
            List<Container> all = new List<Container>(Nearby.Containers(player.transform.position, Plugin.QuickStackRange.Value));
            // Only a named chest takes items away and sends them home — an unnamed one keeps
            // what was put in it, whatever else sits near.
            List<Container> chests = all.Where(Labelled).ToList();
            int moved = 0;
            foreach (Container source in chests) {
                Inventory inv = source.GetInventory(); if (inv == null) continue;
                bool barrel = FoodBarrels.KindOf(source) != FoodBarrels.Kind.None;
                List<Container> destinations = new List<Container>();
                List<ItemDrop.ItemData> moves = new List<ItemDrop.ItemData>();
                // The inventory is copied first, and the moves are collected before any item is
                // put away, so the inventory is not changed while it is being read.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList()) {
                    if (item?.m_shared == null) continue;
                    Container dest;
                    if (!LabelWants(source, item)) dest = HomeFor(item, chests, source) ?? TidyHolding(item, all, source);
                    else dest = barrel ? null : BetterHome(item, chests, source, LabelScore(source, item));
                    if (dest != null) { destinations.Add(dest); moves.Add(item); }
                }
                if (moves.Count == 0) continue;
                // Ownership of both the source and the destination is claimed before the move, and
                // a move counts only when Put reports more than 0 moved.
                InventoryTools.ClaimOwnership(source);
                for (int i = 0; i < moves.Count; i++) {
                    ItemDrop.ItemData item = moves[i];
                    Container dest = destinations[i];
                    InventoryTools.ClaimOwnership(dest);
                    if (InventoryTools.Put(dest.GetInventory(), inv, item) > 0) moved++;
                }
            }
            return moved;
        }
    }
}
