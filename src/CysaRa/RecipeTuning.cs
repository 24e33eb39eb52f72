/*
 * Retunes crafting recipes in the loaded ObjectDB in two layers. First, the output of each recipe
 * whose item prefab is named Bronze is scaled by a configured factor. Then a user-written list of
 * recipe changes is parsed and applied on top. ApplyToLoadedRecipes is the entry point and hands
 * over to ApplyChanges, which restores every recipe it touched on the last run, parses the text
 * and edits matching recipes through Apply. Static dictionaries keep each Bronze recipe's
 * first-seen amount and a snapshot of each changed recipe, so repeated calls rebuild from those
 * values instead of stacking edits.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection.Emit;
using System.Xml.Serialization;
using Jotunn.Utils;
using UnityEngine;
using System.Runtime;
using static Skills;
using Random = UnityEngine.Random;

namespace CysaRa
{
    internal static class RecipeTuning
    {
        /// <summary>
        /// Compared with the item's prefab name by exact, case-sensitive equality, unlike
        /// change-list names, which match with case ignored.
        /// </summary>
        private const string Bar = "Bronze";

        /// <summary>
        /// First amount seen for each Bronze recipe object, at least 1. Scaling always multiplies
        /// this value, so a new factor does not compound: baseline 2 at factor 3 gives 6, and
        /// factor 2 later gives 4, not 12.
        /// </summary>
        private static readonly Dictionary<Recipe, int> Baselines = new Dictionary<Recipe, int>();
        /// <summary>
        /// Values each recipe had before the change list touched it; filled by Apply and emptied by
        /// Restore.
        /// </summary>
        private static readonly Dictionary<Recipe, Original> Originals = new Dictionary<Recipe, Original>();

        // Recipe changes; lines separated by ; or by line breaks.
        // item = ItemDrop prefab name (ArrowWood, IronNails...),
        // "item xN" = crafted per craft,
        // "item: res n, res n+m" = needs n items, plus m per upgrade level,
        // "item @station level" = crafting station and its minimum level,
        // "item: off" = pull a recipe from the menu.
        // e.g. "ArrowWood x5; IronNails x6; IronNails: Iron 1+1, Coal 1+1"
        internal static Synced<string> RecipeChanges;
        /// <summary>
        /// Text, database and recipe count used on the last run. A count of -1 never matches, so
        /// the first call always applies.
        /// </summary>
        private static string _appliedChanges;
        private static ObjectDB _appliedDb;
        private static int _appliedCount = -1;

        internal static void ApplyToLoadedRecipes()
        {
            ObjectDB instance = ObjectDB.instance;
            // Nothing can be done until the database and its recipes exist and the factor setting
            // is bound.
            if (instance == null || instance.m_recipes == null || Plugin.BronzePerCraft == null)
            {
                return;
            }
            // A factor outside 1..5 is clamped, so 8 acts as 5 and 0 acts as 1.
            int per = Mathf.Clamp(Plugin.BronzePerCraft.Value, 1, 5);
            int changed = 0;
            foreach (Recipe recipe in instance.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != Bar)
                {
                    continue;
                }
                // Only the first sight of a recipe object records its baseline. Later calls reuse
                // it even when m_amount now holds a scaled or change-list value.
                if (!Baselines.TryGetValue(recipe, out int baseline))
                {
                    baseline = Mathf.Max(1, recipe.m_amount);
                    Baselines[recipe] = baseline;
                }
                int want = baseline * per;
                // If the change list already snapshotted this recipe, the snapshot takes the
                // scaled amount, so the next Restore returns to it rather than to the game's
                // value.
                if (Originals.TryGetValue(recipe, out Original saved))
                {
                    saved.Amount = want;
                }
                if (recipe.m_amount != want)
                {
                    recipe.m_amount = want;
                    changed++;
                }
            }
            if (changed > 0)
            {
                Plugin.Log.LogInfo($"Bronze per craft set to {per} on {changed} recipe(s).");
            }
            // A changed Bronze amount forces the change list to rerun, so a Bronze "xN" line is
            // laid over the new amount again.
            ApplyChanges(instance, changed > 0);
        }

        private static void ApplyChanges(ObjectDB db, bool force)
        {
            // When the StepAside check reports this setting as set aside, the text counts as
            // empty. That restores all recipes and applies nothing.
            string text = (RecipeChanges == null || StepAside.IsAside("9 - Crafting and inventory/Recipe changes"))
                ? "" : RecipeChanges.Value ?? "";
            // Skips the work when the text, the database and its recipe count are all unchanged
            // since the last run; the count catches recipes added after loading.
            if (!force && text == _appliedChanges && db == _appliedDb && db.m_recipes.Count == _appliedCount)
            {
                return;
            }
            // Recorded before trying, so a text that throws is not retried on every call until one
            // of these values changes.
            _appliedChanges = text;
            _appliedDb = db;
            _appliedCount = db.m_recipes.Count;
            try
            {
                // Each run starts from the snapshots, so deleting a line from the text undoes its
                // edit.
                Restore(db);
                List<Change> changes = Parse(text);
                // An empty or unreadable text stops here, after the restore above.
                if (changes.Count == 0)
                {
                    return;
                }
                Dictionary<string, CraftingStation> stations = Stations(db);
                int done = 0;
                List<string> missing = new List<string>();
                // Each change is checked against every recipe, so a name shared by several recipes
                // edits all of them, and done counts recipes rather than changes.
                foreach (Change change in changes)
                {
                    bool found = false;
                    foreach (Recipe recipe in db.m_recipes)
                    {
                        if (recipe == null || recipe.m_item == null)
                        {
                            continue;
                        }
                        if (!string.Equals(recipe.m_item.gameObject.name, change.Item, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        found = true;
                        if (Apply(db, recipe, change, stations, missing))
                        {
                            done++;
                        }
                    }
                    // Apply also adds unknown station and resource names to missing, so the log
                    // line lists all three kinds.
                    if (!found)
                    {
                        missing.Add(change.Item);
                    }
                }
                Plugin.Log.LogInfo($"Recipe changes put {changes.Count} change(s) on {done} recipe(s)."
                    + (missing.Count > 0 ? $" Not found: {string.Join(", ", missing.ToArray())}. Names have to be prefab names, like IronNails or ArrowWood." : ""));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Recipe changes could not be applied, so recipes keep the game's values: " + e);
                // Undoes whatever part of the list was applied before the exception.
                Restore(db);
            }
        }

        /// <summary>
        /// Writes each snapshot back into its recipe, skipping entries whose recipe compares equal
        /// to null. It then forgets all snapshots, so the next Apply takes fresh ones.
        /// </summary>
        private static void Restore(ObjectDB db)
        {
            foreach (KeyValuePair<Recipe, Original> original in Originals)
            {
                Recipe recipe = original.Key;
                if (recipe == null)
                {
                    continue;
                }
                Original old = original.Value;
                recipe.m_amount = old.Amount;
                recipe.m_enabled = old.Enabled;
                recipe.m_craftingStation = old.Station;
                recipe.m_minStationLevel = old.Level;
                recipe.m_resources = Copy(old.Resources);
            }
            Originals.Clear();
        }

        /// <summary>
        /// Builds a new requirement object with the same field values for each entry and keeps null
        /// entries as null; a null array yields an empty one. The item references themselves are
        /// shared, not copied.
        /// </summary>
        private static Piece.Requirement[] Copy(Piece.Requirement[] from)
        {
            if (from == null)
            {
                return new Piece.Requirement[0];
            }
            Piece.Requirement[] copy = new Piece.Requirement[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                Piece.Requirement r = from[i];
                copy[i] = r == null ? null : new Piece.Requirement
                {
                    m_resItem = r.m_resItem,
                    m_amount = r.m_amount,
                    m_extraAmountOnlyOneIngredient = r.m_extraAmountOnlyOneIngredient,
                    m_amountPerLevel = r.m_amountPerLevel,
                    m_upgraderResource = r.m_upgraderResource,
                    m_recover = r.m_recover
                };
            }
            return copy;
        }

        /// <summary>
        /// Collects the stations that recipes use, as crafting or repair station, keyed by prefab
        /// object name and by m_name with case ignored. A station no recipe uses cannot be found
        /// here, and a later station with the same key overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, CraftingStation> Stations(ObjectDB db)
        {
            Dictionary<string, CraftingStation> stations = new Dictionary<string, CraftingStation>(StringComparer.OrdinalIgnoreCase);
            foreach (Recipe recipe in db.m_recipes)
            {
                foreach (CraftingStation station in new CraftingStation[] { recipe != null ? recipe.m_craftingStation : null, recipe != null ? recipe.m_repairStation : null })
                {
                    if (station == null)
                    {
                        continue;
                    }
                    stations[station.gameObject.name] = station;
                    if (!string.IsNullOrEmpty(station.m_name))
                    {
                        stations[station.m_name] = station;
                    }
                }
            }
            return stations;
        }

        /// <summary>
        /// Maps short, space-free station words to prefab names. Apply strips spaces first, so
        /// "artisan table" reaches the artisantable entry.
        /// </summary>
        private static readonly Dictionary<string, string> StationWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "workbench", "piece_workbench" }, { "forge", "forge" }, { "stonecutter", "piece_stonecutter" },
            { "artisan", "piece_artisanstation" }, { "artisantable", "piece_artisanstation" }, { "cauldron", "piece_cauldron" },
            { "blackforge", "blackforge" }, { "galdr", "piece_magetable" }, { "galdrtable", "piece_magetable" }, { "magetable", "piece_magetable" },
            { "preptable", "piece_preptable" }, { "foodtable", "piece_preptable" }, { "meadcauldron", "piece_MeadCauldron" }, { "meadketill", "piece_MeadCauldron" }
        };

        /// <summary>
        /// Edits one recipe by one change and returns true whenever the recipe was touched.
        /// Unresolved stations or resources go into missing and are skipped.
        /// </summary>
        private static bool Apply(ObjectDB db, Recipe recipe, Change change, Dictionary<string, CraftingStation> stations, List<string> missing)
        {
            // The snapshot is taken only the first time a recipe is touched after a Restore. Two
            // changes naming the same item therefore stack, and the snapshot still holds the
            // values from before either change.
            if (!Originals.ContainsKey(recipe))
            {
                Originals[recipe] = new Original { Amount = recipe.m_amount, Enabled = recipe.m_enabled, Station = recipe.m_craftingStation, Level = recipe.m_minStationLevel, Resources = Copy(recipe.m_resources) };
            }
            // off disables the recipe and ignores any amount, station or level written on the same
            // line.
            if (change.Off)
            {
                recipe.m_enabled = false;
                return true;
            }
            // 0 means no xN was given.
            if (change.Amount > 0)
            {
                recipe.m_amount = change.Amount;
            }
            if (change.SetStation)
            {
                // An empty station comes from "none" or "hand" and leaves the recipe needing no
                // station.
                if (string.IsNullOrEmpty(change.Station))
                {
                    recipe.m_craftingStation = null;
                }
                else
                {
                    string word = change.Station.Replace(" ", "");
                    string prefab = StationWords.TryGetValue(word, out string named) ? named : word;
                    // Tries the mapped prefab name, then the word as typed, then the "$piece_"
                    // form that can match an m_name. For example, "artisan table" becomes
                    // artisantable and then piece_artisanstation.
                    if (stations.TryGetValue(prefab, out CraftingStation found) || stations.TryGetValue(word, out found) || stations.TryGetValue("$piece_" + word, out found))
                    {
                        recipe.m_craftingStation = found;
                    }
                    else
                    {
                        missing.Add("station " + change.Station);
                    }
                }
            }
            // -1 means no level was written; any level that was given is clamped to 1..10.
            if (change.Level >= 0)
            {
                recipe.m_minStationLevel = Mathf.Clamp(change.Level, 1, 10);
            }
            if (change.Needs != null && change.Needs.Count > 0)
            {
                List<Piece.Requirement> need = new List<Piece.Requirement>();
                // Per-level amounts come from the snapshot, that is, the recipe as it stood before
                // this pass.
                Piece.Requirement[] old = Originals[recipe].Resources;
                foreach (string[] n in change.Needs)
                {
                    GameObject prefab = db.GetItemPrefab(n[0]);
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (item == null)
                    {
                        missing.Add(n[0]);
                        continue;
                    }
                    // Parse keeps only numbers that already parsed as integers, so these calls get
                    // valid text.
                    int cost = int.Parse(n[1], System.Globalization.CultureInfo.InvariantCulture);
                    int perLevel = -1;
                    if (n.Length > 2)
                    {
                        perLevel = int.Parse(n[2], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Without "+m", the per-level amount of the last old requirement with the
                        // same item is kept. If none matches, it stays -1 and becomes 0 below.
                        foreach (Piece.Requirement r in old)
                        {
                            if (r?.m_resItem == item)
                            {
                                perLevel = r.m_amountPerLevel;
                            }
                        }
                    }
                    // Negative amounts are floored at 0. Only item, amount, per-level amount and
                    // recover are set; the other fields keep their defaults.
                    need.Add(new Piece.Requirement { m_resItem = item, m_amount = Mathf.Max(0, cost), m_amountPerLevel = Mathf.Max(0, perLevel), m_recover = true });
                }
                // If every named resource was unknown, the recipe keeps its current requirements.
                if (need.Count > 0)
                {
                    recipe.m_resources = need.ToArray();
                }
            }
            return true;
        }

        /// <summary>
        /// Snapshot of the recipe fields that Apply can change.
        /// </summary>
        private sealed class Original
        {
            public int Amount;
            public bool Enabled;
            public CraftingStation Station;
            public int Level;
            public Piece.Requirement[] Resources;
        }

        /// <summary>
        /// One parsed line. Amount 0 and Level -1 mean unset, SetStation tells whether Station is
        /// written, and an empty Station means no station.
        /// </summary>
        private sealed class Change
        {
            public string Item;
            public int Amount;
            public bool Off;
            public bool SetStation;
            public string Station;
            public int Level = -1;
            public List<string[]> Needs;
        }

        /// <summary>
        /// Turns the text into changes and silently drops what it cannot read. The station part is
        /// cut off first; the part before the colon gives item and xN, and the part after it gives
        /// off or the resource list.
        /// </summary>
        private static List<Change> Parse(string text)
        {
            List<Change> changes = new List<Change>();
            if (string.IsNullOrEmpty(text))
            {
                return changes;
            }
            // Trim also removes the '\r' that Windows line endings leave after splitting on '\n'.
            foreach (string rawLine in text.Split(new char[] { ';', '\n' }))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                Change change = new Change();
                // The last @ splits off the station, so it may follow the resource list, as in
                // "IronNails: Iron 1 @forge 2".
                int at = line.LastIndexOf('@');
                if (at >= 0)
                {
                    change.SetStation = true;
                    string station = line.Substring(at + 1).Trim();
                    line = line.Substring(0, at).Trim();
                    string[] parts = station.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A trailing integer is the level: "forge 2" gives station forge and level 2,
                    // while "artisan table" keeps both words as the station.
                    if (parts.Length > 0 && int.TryParse(parts[parts.Length - 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int lvl))
                    {
                        change.Level = lvl;
                        station = string.Join(" ", parts, 0, parts.Length - 1);
                    }
                    change.Station = string.Equals(station, "none", StringComparison.OrdinalIgnoreCase) || string.Equals(station, "hand", StringComparison.OrdinalIgnoreCase)
                        ? "" : station.Trim();
                    // A bare level such as "@3" leaves the station alone and changes only the
                    // level. "@none 3" still clears the station because a word was typed.
                    if (change.Station.Length == 0 && change.Level >= 0 && station.Length == 0)
                    {
                        change.SetStation = false;
                    }
                }
                string head = line;
                string rest = "";
                // The first colon is used; the station part is already gone from the line.
                int colon = line.IndexOf(':');
                if (colon >= 0)
                {
                    head = line.Substring(0, colon).Trim();
                    rest = line.Substring(colon + 1).Trim();
                }
                string[] pieces = head.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (pieces.Length == 0)
                {
                    continue;
                }
                change.Item = pieces[0];
                // The second word counts as an amount only as x or X followed by an integer, such
                // as "x5"; "x" alone or "5" is ignored. The value is clamped to 1..1000.
                if (pieces.Length > 1 && pieces[1].Length > 1 && (pieces[1][0] == 'x' || pieces[1][0] == 'X')
                    && int.TryParse(pieces[1].Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount))
                {
                    change.Amount = Mathf.Clamp(amount, 1, 1000);
                }
                if (string.Equals(rest, "off", StringComparison.OrdinalIgnoreCase))
                {
                    change.Off = true;
                    changes.Add(change);
                    continue;
                }
                // For example, "Iron 1+1, Coal 2" gives {"Iron","1","1"} and {"Coal","2"}. Only
                // the first two words of each entry are read, and entries without a whole-number
                // cost are dropped.
                if (rest.Length > 0)
                {
                    change.Needs = new List<string[]>();
                    foreach (string one in rest.Split(','))
                    {
                        string[] second = one.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (second.Length >= 2)
                        {
                            string[] cost = second[1].Split('+');
                            if (int.TryParse(cost[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int c))
                            {
                                // If the part after + is not an integer, only the base cost is
                                // kept, so Apply takes the per-level amount from the old recipe.
                                if (cost.Length > 1 && int.TryParse(cost[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int p))
                                {
                                    change.Needs.Add(new[] { second[0], cost[0], cost[1] });
                                }
                                else
                                {
                                    change.Needs.Add(new[] { second[0], cost[0] });
                                }
                            }
                        }
                    }
                }
                // A line with only an item name is still added, and Apply then snapshots the
                // recipe without changing it.
                changes.Add(change);
            }
            return changes;
        }
    }
}
