using System;
using System.Collections.Generic;
using System.Globalization;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The set of items, recipes and sources the item browser is built from, gathered from
    /// the game itself the first time it is asked for and kept until the game's item list
    /// or language changes.
    /// </summary>
    internal static class ItemIndex
    {
        /// <summary>
        /// Every item the browser shows, sorted by its shown name.
        /// </summary>
        internal static readonly List<Entry> All = new List<Entry>();
        /// <summary>
        /// Keyed by prefab name with ordinal comparison, so two prefabs differing only in case are
        /// separate entries.
        /// </summary>
        internal static readonly Dictionary<string, Entry> ById = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>What there is to do with an item: made by, used in, built with.</summary>
        internal static readonly Dictionary<string, List<Recipe>> MadeBy = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, List<Recipe>> UsedBy = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, List<PieceUse>> BuiltWith = new Dictionary<string, List<PieceUse>>(StringComparer.Ordinal);

        /// <summary>Where an item comes from (From) and what it is made into when something is done to it (Into).</summary>
        internal static readonly Dictionary<string, List<Source>> From = new Dictionary<string, List<Source>>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, List<Source>> Into = new Dictionary<string, List<Source>>(StringComparer.Ordinal);

        /// <summary>The ObjectDB the set was built for, how many items it had then and the language, so the set knows when to rebuild.</summary>
        private static ObjectDB _builtFor;
        /// <summary>
        /// _builtCount starts at -1, which no list count equals, so the first Ready always builds.
        /// Forget resets it for the same reason.
        /// </summary>
        private static int _builtCount = -1;
        private static string _builtLanguage;

        /// <summary>
        /// Turns a loc token into the language the game is playing in, and returns the token
        /// untouched when there is no localisation yet.
        /// </summary>
        internal static string Local(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Drops what the set was built from, so the next ask rebuilds rather than consults.
        /// </summary>
        internal static void Forget()
        {
            _builtFor = null;
            _builtCount = -1;
        }

        /// <summary>
        /// The set, built now if this is the first time it has been wanted or the game's
        /// item list or language has changed since. False while ObjectDB or ZNetScene is
        /// not there yet.
        /// </summary>
        internal static bool Ready()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || ZNetScene.instance == null) return false;

            string language = Loc.Current();
            // A count check catches items added to the same ObjectDB, such as items from other
            // mods registered later. A change that keeps the count the same is not noticed.
            if (_builtFor == db && _builtCount == db.m_items.Count && _builtLanguage == language) return true;

            // The build markers are recorded before the build runs, so a build that throws is not
            // retried on every call. The set stays as far as it got until something changes or
            // Forget is called.
            _builtFor = db;
            _builtCount = db.m_items.Count;
            _builtLanguage = language;

            try
            {
                Build(db);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The item browser could not read everything the game knows, so some sources may be missing: " + e.Message);
            }

            // True is returned even after a failed build, so callers get a partial set rather than
            // none.
            return true;
        }

        private static void Build(ObjectDB db)
        {
            // Every map is cleared first because a rebuild refills them from scratch, and
            // leftovers would double every line.
            All.Clear();
            ById.Clear();
            MadeBy.Clear();
            UsedBy.Clear();
            BuiltWith.Clear();
            From.Clear();
            Into.Clear();

            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop?.m_itemData;
                if (item?.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) continue;
                // The first prefab with a given name wins. A later duplicate in the item list is
                // skipped.
                if (ById.ContainsKey(prefab.name)) continue;
                if (SupporterLegendaries.IsHeld(prefab.name)) continue;

                // A weapon only a monster swings is left out of the catalogue.
                if (MissingIcons.IsCreatureWeapon(prefab)) continue;

                // An item with no icon would be an empty square in the catalogue.
                if (item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0 || item.GetIcon() == null) continue;

                var entry = new Entry
                {
                    Prefab = prefab,
                    Data = item,
                    Name = Local(item.m_shared.m_name)
                };

                All.Add(entry);
                ById[prefab.name] = entry;
            }

            // The sort uses the current culture, ignoring case, so the order follows the player's
            // language rather than raw character codes.
            All.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

            // What can be made out of a thing, out of ObjectDB's recipes.
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null) continue;

                // Recipes are keyed by the result's prefab name, which matches ById keys, so they
                // can be found from an Entry's Id.
                Put(MadeBy, recipe.m_item.gameObject.name, recipe);

                if (recipe.m_resources == null) continue;
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    if (requirement?.m_resItem != null) Put(UsedBy, requirement.m_resItem.gameObject.name, recipe);
                }
            }

            // What can be built out of a thing, out of the build tools' own lists.
            // Several items share one table, so the same piece is met more than once and
            // is counted once.
            var tables = new HashSet<Piece>();
            foreach (Entry entry in All)
            {
                // Only tables reached through an item in All are read, so a tool left out of the
                // catalogue contributes no build uses.
                PieceTable table = entry.Data.m_shared.m_buildPieces;
                if (table?.m_pieces == null) continue;

                foreach (GameObject prefab in table.m_pieces)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null || piece.m_resources == null || !tables.Add(piece)) continue;

                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        if (requirement?.m_resItem == null) continue;
                        Put(BuiltWith, requirement.m_resItem.gameObject.name, new PieceUse
                        {
                            Piece = piece,
                            Amount = requirement.m_amount
                        });
                    }
                }
            }

            // Sources are scanned from every scene prefab, not just items, because drops, stations
            // and traders live on creatures and pieces.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null) Scan(prefab);
            }
        }

        private static void Put<T>(Dictionary<string, List<T>> map, string key, T value)
        {
            if (!map.TryGetValue(key, out List<T> list)) { list = new List<T>(); map[key] = list; }
            list.Add(value);
        }

        /// <summary>
        /// Files a source once: the same item can be reached from more than one prefab with
        /// the same place and detail, and said twice a line would look like two lines.
        /// </summary>
        private static void Note(Dictionary<string, List<Source>> map, GameObject item, string where, string detail, GameObject other = null)
        {
            if (item == null || string.IsNullOrEmpty(where)) return;

            if (map.TryGetValue(item.name, out List<Source> seen))
            {
                foreach (Source s in seen)
                {
                    // Sources match on place and detail only. A second match with a different
                    // Other is dropped, and the first one's Other is kept.
                    if (s.Where == where && s.Detail == detail) return;
                }
            }

            Put(map, item.name, new Source { Where = where, Detail = detail, Other = other });
        }

        private static string Range(int min, int max)
        {
            // Equal bounds print as one number, so min 2 max 2 gives "2", and min 1 max 3 gives
            // "1-3".
            return min == max
                ? min.ToString(CultureInfo.InvariantCulture)
                : min.ToString(CultureInfo.InvariantCulture) + "-" + max.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A chance from 0 to 1 as a percentage, clamped to 0-100.
        /// </summary>
        private static string Percent(float chance)
        {
            // For example, 0.125 gives "12.5%", 0.5 gives "50%", and 1.3 is clamped to "100%".
            return Mathf.Clamp(chance * 100f, 0f, 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// What a prefab is called to the player, taken from whichever component says it,
        /// falling back to a tidied prefab name.
        /// </summary>
        private static string NameOf(GameObject prefab)
        {
            // The components are tried in a fixed order and the first non-empty name wins, so a
            // prefab that is both a creature and a piece is named as the creature.
            Character character = prefab.GetComponent<Character>();
            if (character != null && !string.IsNullOrEmpty(character.m_name)) return Local(character.m_name);

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(piece.m_name)) return Local(piece.m_name);

            MineRock rock = prefab.GetComponent<MineRock>();
            if (rock != null && !string.IsNullOrEmpty(rock.m_name)) return Local(rock.m_name);

            MineRock5 rock5 = prefab.GetComponent<MineRock5>();
            if (rock5 != null && !string.IsNullOrEmpty(rock5.m_name)) return Local(rock5.m_name);

            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null && !string.IsNullOrEmpty(pickable.m_overrideName)) return Local(pickable.m_overrideName);

            Container container = prefab.GetComponent<Container>();
            if (container != null && !string.IsNullOrEmpty(container.m_name)) return Local(container.m_name);

            return Pretty(prefab.name);
        }

        private static string Pretty(string name)
        {
            name = name.Replace("_", " ").Trim();
            // For example, "rock_big" becomes "Rock big". Only the first letter is raised, and an
            // empty or all-underscore name comes back empty.
            return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }

        /// <summary>
        /// What a drop table holds: when a table holds several drops each one's share is its
        /// weight over the total, and the table's own chance is shown when it is below one.
        /// </summary>
        private static void Table(DropTable table, string where, string kind)
        {
            if (table?.m_drops == null || table.m_drops.Count == 0) return;

            float weight = 0f;
            // Every drop's weight counts toward the total, including drops with no item, so a
            // skipped drop still takes its share.
            foreach (DropTable.DropData drop in table.m_drops) weight += drop.m_weight;

            foreach (DropTable.DropData drop in table.m_drops)
            {
                if (drop.m_item == null) continue;

                // For example, weights 1 and 3 show 25% and 75%. A single drop or a zero total
                // shows no share.
                string share = table.m_drops.Count > 1 && weight > 0f
                    ? " " + Loc.T("qol_browser_weight", Percent(drop.m_weight / weight)) : "";
                // The threshold of 0.999 rather than 1 keeps float noise near one from printing
                // "100%".
                string chance = table.m_dropChance < 0.999f
                    ? " " + Loc.T("qol_browser_chance", Percent(table.m_dropChance)) : "";

                // Stack sizes below one are raised to one, so a table left at zero still reads as
                // dropping at least one.
                Note(From, drop.m_item, where, Loc.T(kind, Range(Mathf.Max(1, drop.m_stackMin), Mathf.Max(1, drop.m_stackMax))) + share + chance);
            }
        }

        /// <summary>
        /// What a prefab holds and makes, read off its components: creature drops, things
        /// broken, mined, chopped and picked, containers and loot, smelters, cooking
        /// stations, fermenters, beehives, sap collectors, fires and traders.
        /// </summary>
        private static void Scan(GameObject prefab)
        {
            var creature = prefab.GetComponent<CharacterDrop>();
            if (creature?.m_drops != null)
            {
                string where = NameOf(prefab);
                foreach (CharacterDrop.Drop drop in creature.m_drops)
                {
                    if (drop?.m_prefab != null)
                        Note(From, drop.m_prefab, where, Loc.T("qol_browser_drops", Range(drop.m_amountMin, drop.m_amountMax), Percent(drop.m_chance)));
                }
            }

            DropOnDestroyed broke = prefab.GetComponent<DropOnDestroyed>();
            if (broke != null) Table(broke.m_dropWhenDestroyed, NameOf(prefab), "qol_browser_breaks");

            MineRock rock = prefab.GetComponent<MineRock>();
            if (rock != null) Table(rock.m_dropItems, NameOf(prefab), "qol_browser_mined");

            MineRock5 rock5 = prefab.GetComponent<MineRock5>();
            if (rock5 != null) Table(rock5.m_dropItems, NameOf(prefab), "qol_browser_mined");

            TreeBase tree = prefab.GetComponent<TreeBase>();
            if (tree != null) Table(tree.m_dropWhenDestroyed, NameOf(prefab), "qol_browser_chopped");

            TreeLog log = prefab.GetComponent<TreeLog>();
            if (log != null) Table(log.m_dropWhenDestroyed, NameOf(prefab), "qol_browser_chopped");

            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null && pickable.m_itemPrefab != null)
            {
                string where = NameOf(prefab);
                Note(From, pickable.m_itemPrefab, where, Loc.T("qol_browser_picked", pickable.m_amount.ToString(CultureInfo.InvariantCulture)));
                Table(pickable.m_extraDrops, where, "qol_browser_picked");
            }

            Container container = prefab.GetComponent<Container>();
            // A container that is also a piece is left out, so default items do not make
            // player-built chests look like loot.
            if (container != null && prefab.GetComponent<Piece>() == null)
                Table(container.m_defaultItems, NameOf(prefab), "qol_browser_found");

            LootSpawner loot = prefab.GetComponent<LootSpawner>();
            if (loot != null) Table(loot.m_items, NameOf(prefab), "qol_browser_found");

            var smelter = prefab.GetComponent<Smelter>();
            if (smelter != null)
            {
                string where = Local(smelter.m_name);
                foreach (Smelter.ItemConversion c in smelter.m_conversion)
                {
                    if (c == null || c.m_to == null) continue;
                    if (c.m_from != null)
                    {
                        // A smelter conversion is filed both ways: the product lists the input it
                        // is made from, and the input lists what it turns into, with Other
                        // pointing across.
                        Note(From, c.m_to.gameObject, where, Loc.T("qol_browser_made_from", Local(c.m_from.m_itemData.m_shared.m_name)), c.m_from.gameObject);
                        Note(Into, c.m_from.gameObject, where, Loc.T("qol_browser_turns_into", Local(c.m_to.m_itemData.m_shared.m_name)), c.m_to.gameObject);
                    }
                    else
                    {
                        // A conversion with no input is listed only as produced, since there is
                        // nothing to file under Into.
                        Note(From, c.m_to.gameObject, where, Loc.T("qol_browser_produced"));
                    }
                }

                if (smelter.m_fuelItem != null) Note(Into, smelter.m_fuelItem.gameObject, where, Loc.T("qol_browser_fuel"));
            }

            var kitchen = prefab.GetComponent<CookingStation>();
            if (kitchen != null)
            {
                string where = Local(kitchen.m_name);
                foreach (CookingStation.ItemConversion c in kitchen.m_conversion)
                {
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    string time = FormatTime(c.m_cookTime);
                    Note(From, c.m_to.gameObject, where, Loc.T("qol_browser_cooked", Local(c.m_from.m_itemData.m_shared.m_name), time), c.m_from.gameObject);
                    Note(Into, c.m_from.gameObject, where, Loc.T("qol_browser_cooks_into", Local(c.m_to.m_itemData.m_shared.m_name), time), c.m_to.gameObject);
                }

                // Fuel is listed only when the station burns it. A cooking station with a fuel
                // item set but m_useFuel off adds nothing.
                if (kitchen.m_useFuel && kitchen.m_fuelItem != null) Note(Into, kitchen.m_fuelItem.gameObject, where, Loc.T("qol_browser_fuel"));
            }

            var vat = prefab.GetComponent<Fermenter>();
            if (vat != null)
            {
                string where = Local(vat.m_name);
                foreach (Fermenter.ItemConversion c in vat.m_conversion)
                {
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    Note(From, c.m_to.gameObject, where, Loc.T("qol_browser_fermented", c.m_producedItems, Local(c.m_from.m_itemData.m_shared.m_name)), c.m_from.gameObject);
                    Note(Into, c.m_from.gameObject, where, Loc.T("qol_browser_ferments_into", c.m_producedItems, Local(c.m_to.m_itemData.m_shared.m_name)), c.m_to.gameObject);
                }
            }

            var hive = prefab.GetComponent<Beehive>();
            if (hive != null && hive.m_honeyItem != null) Note(From, hive.m_honeyItem.gameObject, Local(hive.m_name), Loc.T("qol_browser_gathered"));

            var plant = prefab.GetComponent<SapCollector>();
            if (plant != null && plant.m_spawnItem != null) Note(From, plant.m_spawnItem.gameObject, Local(plant.m_name), Loc.T("qol_browser_gathered"));

            var fire = prefab.GetComponent<Fireplace>();
            // A fire that cannot be refilled is skipped, so fires that only burn as decoration do
            // not list their fuel.
            if (fire != null && fire.m_fuelItem != null && fire.m_canRefill) Note(Into, fire.m_fuelItem.gameObject, NameOf(prefab), Loc.T("qol_browser_fuel"));

            var trader = prefab.GetComponent<Trader>();
            if (trader?.m_items != null)
            {
                string where = NameOf(prefab);
                foreach (Trader.TradeItem trade in trader.m_items)
                {
                    if (trade?.m_prefab != null) Note(From, trade.m_prefab.gameObject, where, Loc.T("qol_browser_sold", trade.m_stack, trade.m_price));
                }
            }
        }

        /// <summary>
        /// A duration spelled the way the fermenter timer spells it.
        /// </summary>
        internal static string FormatTime(float seconds)
        {
            return FermenterTimerPatches.Spell(seconds);
        }

        /// <summary>
        /// What a recipe has to stand next to (by hand when it needs no station).
        /// </summary>
        internal static string Station(Recipe recipe)
        {
            if (recipe.m_craftingStation == null) return Loc.T("qol_browser_by_hand");
            string name = Local(recipe.m_craftingStation.m_name);
            // Levels 0 and 1 both show the bare station name. Only a requirement above level one
            // names the level.
            return recipe.m_minStationLevel <= 1 ? name : Loc.T("qol_browser_station_level", name, recipe.m_minStationLevel);
        }

        /// <summary>
        /// One item the game knows: its prefab, its data and its shown name.
        /// </summary>
        internal sealed class Entry
        {
            public GameObject Prefab;
            public ItemDrop.ItemData Data;
            public string Name;

            /// <summary>
            /// Id reads the prefab's name each time, so it throws on a null Prefab rather than
            /// returning a stale name.
            /// </summary>
            public string Id => Prefab.name;
        }

        internal sealed class Source
        {
            public string Where;
            public string Detail;
            public GameObject Other;
        }

        internal sealed class PieceUse
        {
            public Piece Piece;
            public int Amount;
        }
    }
}
