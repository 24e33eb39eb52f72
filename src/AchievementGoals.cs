using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using PlayerStats = PlayerProfile.PlayerStats;

namespace CysaRa.Content;

/// <summary>
/// Which Valheim achievements this character is working towards. Pin up to three and they keep
/// score on a board at the right of the screen.
///
/// The game works out nothing about progress while it runs; it only says when an achievement is
/// unlocked. So the bar is worked out from the same character stats and requirement lists the
/// game unlocks from. The only thing written is the list of pins, stored on the character.
/// </summary>
[HarmonyPatch]
internal static class AchievementGoals
{
    /// <summary>Ticked in the mod's settings, and only for the character it was ticked on.</summary>
    internal static PlayerOption<bool>? Enabled;

    /// <summary>Opens and closes the list.</summary>
    internal static ConfigEntry<KeyboardShortcut>? Key;

    /// <summary>
    /// Stored on the character, so each character keeps its own pins, joined by commas.
    /// </summary>
    internal const string PinsKey = "MP_AchievementGoals";

    /// <summary>The most that can be pinned at once.</summary>
    internal const int MostPins = 3;

    /// <summary>How deep a chain of achievements that need other achievements is followed.</summary>
    private const int DeepestChain = 4;

    /// <summary>
    /// Remembers which game catalogue the cached list was built from, so a new catalogue instance
    /// forces a rebuild.
    /// </summary>
    private static Achievements? _listedFrom;
    /// <summary>
    /// The player the pins were last loaded for; a different local player, or none, reloads them.
    /// </summary>
    private static Player? _pinsFor;
    private static bool _warned;
    private static bool _toldMissing;

    /// <summary>
    /// Moved on when the pins change, so the board knows it has to ask the new answer.
    /// </summary>
    internal static int PinsVersion;

    /// <summary>On only while it is ticked for the character now playing.</summary>
    internal static bool On => Enabled is { Value: true } && !GUIManager.IsHeadless();

    internal static List<string> Pinned => Pins;

    internal static void Tick()
    {
        if (!On)
        {
            if (AchievementGoalsPanel.IsOpen)
            {
                AchievementGoalsPanel.Close();
            }

            AchievementGoalsHud.Hide();
            return;
        }

        Player? player = Player.m_localPlayer;
        // Comparing by reference means a new character or a reloaded world, each with a new Player
        // object, reads its own saved pins before anything shows them.
        if (player != _pinsFor)
        {
            LoadPins(player);
        }

        AchievementGoalsPanel.Tick();
        Keys(player);
        AchievementGoalsHud.Tick(player);
    }

    private static void Keys(Player? player)
    {
        if (Key is null || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value))
        {
            return;
        }

        // The key closes the open list, but not while the game menu is up, so one press does not
        // act on both at once.
        if (AchievementGoalsPanel.IsOpen)
        {
            if (!Menu.IsVisible())
            {
                AchievementGoalsPanel.Close();
            }

            return;
        }

        // Opening is refused with no player, while other UI has focus or while a full window is
        // open.
        if (player == null || Ui.Busy() || Ui.FullWindowOpen())
        {
            return;
        }

        AchievementGoalsPanel.Open();
    }

    /// <summary>
    /// Runs before the network shuts down, so leaving a world drops the board and the pins before
    /// the next character loads.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    [HarmonyPrefix]
    private static void OnShutdown()
    {
        AchievementGoalsPanel.Close();
        AchievementGoalsHud.Forget();
        // Clearing the owner and bumping the version makes the next Tick reload pins and the board
        // rebuild its rows.
        _pinsFor = null;
        Pins.Clear();
        PinsVersion++;
    }

    // The list ----------------------------------------------------------------

    private static readonly List<Achievement> Ordered = new();
    private static readonly Dictionary<string, Achievement> ById = new(StringComparer.Ordinal);

    /// <summary>
    /// Every achievement the game lists, once each: by tier first, and within one tier, the
    /// order the game lists them in.
    /// </summary>
    internal static List<Achievement> All()
    {
        Achievements source = Achievements.m_instance;
        if (source == null)
        {
            // Tell it once, so an empty list is not a mystery.
            if (!_toldMissing)
            {
                _toldMissing = true;
                Plugin.Log.LogInfo(
                    "Achievement goals: the game has not set up its achievements yet, so the list is empty for now.");
            }

            return Ordered;
        }

        // The list is reused only while the catalogue is the same object and was read with
        // something in it; an empty read is tried again on later calls.
        if (source == _listedFrom && Ordered.Count > 0)
        {
            return Ordered;
        }

        _listedFrom = source;
        Ordered.Clear();
        ById.Clear();

        // The tier is read from each achievement's icon name (01, 02, …), and sorting by it
        // puts achievements of one tier beside one another.
        List<KeyValuePair<int, Achievement>> keyed = new();
        if (source.m_achievementLists != null)
        {
            foreach (AchievementList list in source.m_achievementLists)
            {
                if (list == null || list.m_achievements == null)
                {
                    continue;
                }

                foreach (Achievement achievement in list.m_achievements)
                {
                    // Entries with no id are skipped, and an id seen in an earlier list keeps its
                    // first place, so each achievement appears once.
                    if (achievement == null || string.IsNullOrEmpty(achievement.m_id) ||
                        ById.ContainsKey(achievement.m_id))
                    {
                        continue;
                    }

                    ById[achievement.m_id] = achievement;
                    // The key is tier × 1000 plus the running count. Tier 2 at position 5 gives
                    // 2005, which sorts after any tier 1 key. The ordering holds only while fewer
                    // than 1000 are read.
                    keyed.Add(new KeyValuePair<int, Achievement>(
                        (Tier(achievement) * 1000) + keyed.Count, achievement));
                }
            }
        }

        // Keys are unique, so an unstable sort still keeps the game's order inside a tier.
        keyed.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (KeyValuePair<int, Achievement> entry in keyed)
        {
            Ordered.Add(entry.Value);
        }

        Plugin.Log.LogInfo("Achievement goals: read " + Ordered.Count + " achievements from the game.");
        return Ordered;
    }

    /// <summary>The two digits in front of the locked icon's name; 99 where there are none.</summary>
    private static int Tier(Achievement achievement)
    {
        string? folder = achievement.m_iconLocked != null ? achievement.m_iconLocked.name : null;
        // An icon named "03_…" gives 3. A missing icon, a name shorter than two characters or a
        // non-numeric start gives 99, so those sort last.
        return folder != null && folder.Length >= 2
               && int.TryParse(
                   folder.Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture,
                   out int order)
                   ? order
                   : 99;
    }

    internal static Achievement? Find(string? id)
    {
        // Called for its side effect of filling ById; with no catalogue yet, every id comes back
        // null.
        _ = All();
        return id != null && ById.TryGetValue(id, out Achievement achievement) ? achievement : null;
    }

    /// <summary>This character's profile, where the game keeps its stats.</summary>
    internal static PlayerProfile? Profile()
    {
        return Game.instance != null ? Game.instance.GetPlayerProfile() : null;
    }

    /// <summary>
    /// The stats are kept in one bucket per difficulty requirement.
    /// </summary>
    private static PlayerStats? Bucket(PlayerProfile? profile, DifficultyRequirement difficulty)
    {
        if (profile == null || profile.m_playerStats == null)
        {
            return null;
        }

        int index = (int)difficulty;
        // A difficulty whose number falls outside the profile's array gives no bucket, and the
        // achievement then counts only its chained requirements.
        return index < 0 || index >= profile.m_playerStats.Length
            ? null
            : profile.m_playerStats[index];
    }

    internal static PlayerStats? Bucket(Achievement? achievement)
    {
        return achievement != null ? Bucket(Profile(), achievement.m_difficultyRequirement) : null;
    }

    /// <summary>One modifier's kills of each enemy.</summary>
    internal static Dictionary<string, float>? Enemies(PlayerStats? stats, KillModifiers modifier)
    {
        int index = (int)modifier;
        // Any missing stats, table or out-of-range modifier gives null, which Met below reads as
        // not met with value 0.
        return stats != null && stats.m_enemyStats != null && index >= 0 && index < stats.m_enemyStats.Length
            ? stats.m_enemyStats[index]
            : null;
    }

    /// <summary>Compares one counted value to a target.</summary>
    internal static bool Met(Dictionary<string, float>? dict, string? key, float amount, RequirementOperator how, out float value)
    {
        value = 0f;
        // A missing key counts as 0 and not met, even for "less than" or "not equals" targets that
        // 0 would pass.
        return dict != null && key != null && dict.TryGetValue(key, out value) && Met(value, amount, how);
    }

    internal static bool Met(float value, float amount, RequirementOperator how)
    {
        // Any operator not listed, greater-than-or-equal among them, falls to "at least".
        return how switch
        {
            RequirementOperator.LessThanEquals => value <= amount,
            RequirementOperator.Equals => value == amount,
            RequirementOperator.NotEquals => value != amount,
            _ => value >= amount
        };
    }

    /// <summary>
    /// How far one requirement is along, from 0 to 1. Only "at least"-style ones give anything
    /// in between; the rest count as met or not.
    /// </summary>
    private static float Part(bool met, float value, float amount, RequirementOperator how)
    {
        if (met)
        {
            return 1f;
        }

        // Only an "at least" target above zero gives partial credit. At 30 of 120 the part is
        // 0.25. Every other operator jumps from 0 to 1.
        return how == RequirementOperator.GreaterThanEquals && amount > 0f
            ? Mathf.Clamp01(value / amount)
            : 0f;
    }

    private static void Add(ref Tally tally, bool met, float value, float amount, RequirementOperator how, Unit unit)
    {
        tally.Total++;
        if (met)
        {
            tally.Met++;
        }

        tally.Share += Part(met, value, amount, how);
        // The first requirement sets the numbers shown. Any second one turns the numeric display
        // off, so the board falls back to "met of total".
        if (tally.Total == 1)
        {
            // A target of 1 or less is a yes/no requirement and is shown as a count, not as "0 /
            // 1".
            tally.Numeric = how == RequirementOperator.GreaterThanEquals && amount > 1f;
            tally.Value = value;
            tally.Target = amount;
            tally.Unit = unit;
        }
        else
        {
            tally.Numeric = false;
        }
    }

    private static void AddAll(ref Tally tally, List<Achievement.DictStatRequirement>? list, Dictionary<string, float>? dict)
    {
        if (list == null)
        {
            return;
        }

        for (int i = 0; i < list.Count; i++)
        {
            Achievement.DictStatRequirement requirement = list[i];
            bool met = Met(dict, requirement.m_stat, requirement.m_amount, requirement.m_operator, out float value);
            Add(ref tally, met, value, requirement.m_amount, requirement.m_operator, Unit.None);
        }
    }

    /// <summary>Which unit a stat is kept in, by the game's numbers for its stats.</summary>
    internal static Unit UnitOf(PlayerStatType stat)
    {
        int id = (int)stat;
        // These ids are the game's numeric stat numbers, matched by value, so a renumbering in the
        // game would move a stat into the wrong unit.
        if ((id >= 16 && id <= 20) || id == 150)
        {
            return Unit.Distance;
        }

        return id == 130 || id == 131 ? Unit.Height : Unit.None;
    }

    /// <summary>
    /// How far the character's stats have got towards one achievement. Other achievements it
    /// needs are counted in turn, down to <see cref="DeepestChain"/> levels.
    /// </summary>
    internal static Tally Count(Achievement achievement)
    {
        return Count(achievement, Profile(), 0);
    }

    private static Tally Count(Achievement achievement, PlayerProfile? profile, int depth)
    {
        Tally tally = new();
        if (achievement == null)
        {
            return tally;
        }

        PlayerStats? stats = Bucket(profile, achievement.m_difficultyRequirement);
        if (stats != null)
        {
            if (achievement.m_statTrigger != null)
            {
                for (int i = 0; i < achievement.m_statTrigger.Count; i++)
                {
                    Achievement.PlayerStatRequirement requirement = achievement.m_statTrigger[i];
                    float value = 0f;
                    // Stat triggers have only an "at or above" amount, so they are always scored
                    // as GreaterThanEquals.
                    bool met = stats.m_stats != null && stats.m_stats.TryGetValue(requirement.m_stat, out value)
                               && value >= requirement.m_amountAboveEquals;
                    Add(ref tally, met, value, requirement.m_amountAboveEquals, RequirementOperator.GreaterThanEquals,
                        UnitOf(requirement.m_stat));
                }
            }

            AddAll(ref tally, achievement.m_knownWorldTriggers, stats.m_knownWorlds);
            AddAll(ref tally, achievement.m_knownWorldKeysTriggers, stats.m_knownWorldKeys);
            AddAll(ref tally, achievement.m_knownCommandsTriggers, stats.m_knownCommands);

            if (achievement.m_enemyStatsTriggers != null)
            {
                for (int i = 0; i < achievement.m_enemyStatsTriggers.Count; i++)
                {
                    Achievement.EnemyStatRequirement requirement = achievement.m_enemyStatsTriggers[i];
                    bool met = Met(Enemies(stats, requirement.m_modifier), requirement.m_stat, requirement.m_amount,
                        requirement.m_operator, out float value);
                    Add(ref tally, met, value, requirement.m_amount, requirement.m_operator, Unit.None);
                }
            }

            AddAll(ref tally, achievement.m_itemPickupTriggers, stats.m_itemPickupStats);
            AddAll(ref tally, achievement.m_itemCraftTriggers, stats.m_itemCraftStats);
            AddAll(ref tally, achievement.m_pickableTriggers, stats.m_pickableStats);
            AddAll(ref tally, achievement.m_foodEatenTriggers, stats.m_foodEatenStats);
            AddAll(ref tally, achievement.m_piecePlacedTriggers, stats.m_piecesPlacedStats);
        }

        if (achievement.m_otherAchievementTriggers != null)
        {
            for (int i = 0; i < achievement.m_otherAchievementTriggers.Count; i++)
            {
                Achievement other = achievement.m_otherAchievementTriggers[i];
                // Chains are followed at most DeepestChain levels deep. A requirement past that
                // counts as unmet, which also stops an achievement that needs itself from looping.
                bool met = other != null && depth < DeepestChain && Count(other, profile, depth + 1).Done;
                // A chained achievement is all or nothing: 1 of 1 when done, else 0.
                Add(ref tally, met, met ? 1f : 0f, 1f, RequirementOperator.GreaterThanEquals, Unit.None);
            }
        }

        // An achievement with no countable requirements is done when the game says it is.
        tally.Share = tally.Total > 0 ? tally.Share / tally.Total :
            achievement.m_unlocked ? 1f : 0f;
        // With requirements, done means all are met by the stats, whether or not the game has
        // unlocked it yet.
        tally.Done = tally.Total > 0 ? tally.Met >= tally.Total : achievement.m_unlocked;
        return tally;
    }

    /// <summary>
    /// Whether the game is counting achievements right now at all. Where it cannot be asked,
    /// this says yes.
    /// </summary>
    internal static bool Counting()
    {
        try
        {
            // Any throw is logged once, then treated as "counting", so the board keeps working.
            return Achievements.CanGetAchievements(false);
        }
        catch (Exception error)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogInfo(
                    "Achievement goals could not ask the game whether it counts achievements right now, so it says nothing about it: " +
                    error.Message);
            }

            return true;
        }
    }

    /// <summary>The game's name, as the sheet and the announcement show it, in yours.</summary>
    internal static string Name(Achievement? achievement)
    {
        return achievement != null ? SagaRecord.Localize(achievement.m_name) : "";
    }

    /// <summary>A word behind a "$key", read now, so the next language is used.</summary>
    internal static string Word(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return "";
        }

        if (token[0] != '$')
        {
            return token;
        }

        string value = SagaRecord.Localize(token);
        // A result that is empty, bracketed or still starts with '$' is taken as untranslated, and
        // the key without its '$' is shown instead.
        return string.IsNullOrEmpty(value) || value[0] == '[' || value[0] == '$'
            ? token.Substring(1)
            : value;
    }

    /// <summary>One stat's name, in the game's own words for it where it has them.</summary>
    internal static string StatName(PlayerStatType stat)
    {
        string name = stat.ToString();

        // Ours first, for the stats that carry one; the game's own stat names below are the rest.
        string key = "goals_stat_" + name;
        // Checked against the English table, so a key defined only in another language is not
        // used.
        if (Loc.Has("English", key))
        {
            return Loc.T(key);
        }

        string value = SagaRecord.Localize("$stat_" + name);
        return string.IsNullOrEmpty(value) || value[0] == '[' || value[0] == '$' ? Spaced(name) : value;
    }

    /// <summary>"EpicLoot" becomes "Epic loot"; the game's stat names are all CamelCase.</summary>
    private static string Spaced(string name)
    {
        StringBuilder sb = new(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Every capital after the first letter starts a new lower-case word, so a run of
            // capitals such as "HP" becomes "H p".
            if (i > 0 && char.IsUpper(c))
            {
                sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    internal enum Unit
    {
        None,

        Distance,

        Height,
    }

    /// <summary>Distances in kilometres, heights in whole metres, the rest as whole counts.</summary>
    internal static string Number(float value, Unit unit)
    {
        switch (unit)
        {
            case Unit.Distance:
                // Distances are divided by 1000 for kilometres with one decimal: 12345 shows as
                // 12.3.
                return Loc.T("goals_km", (value / 1000f).ToString("0.0", CultureInfo.InvariantCulture));
            case Unit.Height:
                return Loc.T("goals_m", Mathf.FloorToInt(value).ToString(CultureInfo.InvariantCulture));
            default:
                return Mathf.FloorToInt(value).ToString("N0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One difficulty's name as the game spells it; its own name where the game has none.</summary>
    internal static string Difficulty(DifficultyRequirement difficulty)
    {
        // NormalOrHigher has no menu key of its own and borrows the one for normal.
        string id = difficulty == DifficultyRequirement.NormalOrHigher
            ? "normal"
            : difficulty.ToString().ToLowerInvariant();
        string value = SagaRecord.Localize("$menu_modifier_" + id);
        return string.IsNullOrEmpty(value) || value[0] == '[' ? difficulty.ToString() : value;
    }

    /// <summary>
    /// Which ones have been chosen for this character, in the order they were chosen, so each
    /// keeps its place on the board.
    /// </summary>
    private static readonly List<string> Pins = new(MostPins);

    internal static bool IsPinned(string? id)
    {
        return id != null && Pins.Contains(id);
    }

    /// <summary>
    /// Adds one while there is room and it is not pinned yet. Returns whether it was added.
    /// </summary>
    internal static bool Pin(string id)
    {
        Player? player = Player.m_localPlayer;
        // Refused with no player, an empty id, a duplicate or all MostPins taken. Nothing is saved
        // then.
        if (player == null || string.IsNullOrEmpty(id) || Pins.Contains(id) || Pins.Count >= MostPins)
        {
            return false;
        }

        Pins.Add(id);
        SavePins(player);
        return true;
    }

    internal static void Unpin(string id)
    {
        Player? player = Player.m_localPlayer;
        if (player == null || !Pins.Remove(id))
        {
            return;
        }

        SavePins(player);
    }

    private static void LoadPins(Player? player)
    {
        _pinsFor = player;
        Pins.Clear();
        // Bumped even when nothing is stored, so the board clears rows left from the character
        // before.
        PinsVersion++;

        string value = player != null ? SagaRecord.Get(player, PinsKey) : "";
        if (value.Length == 0)
        {
            return;
        }

        foreach (string part in value.Split(','))
        {
            string id = part.Trim();
            // Blanks, repeats and anything past MostPins in the saved text are dropped, so a
            // hand-edited value cannot exceed the limit.
            if (id.Length > 0 && !Pins.Contains(id) && Pins.Count < MostPins)
            {
                Pins.Add(id);
            }
        }
    }

    private static void SavePins(Player player)
    {
        // Ids are joined by commas with no escaping, so an id containing a comma would split into
        // two on the next load.
        SagaRecord.Set(player, PinsKey, string.Join(",", Pins.ToArray()));
        PinsVersion++;
    }

    /// <summary>One achievement's running score, for the panel and the board.</summary>
    internal struct Tally
    {
        /// <summary>The requirements met, and how many there are.</summary>
        public int Met;

        /// <summary>
        /// How many requirements were counted; 0 means the game's own unlocked flag decides Done.
        /// </summary>
        public int Total;

        /// <summary>How far along the whole is, 0 to 1, for the bar.</summary>
        public float Share;

        /// <summary>
        /// A single counted requirement with a target, shown as numbers; the rest, as the
        /// count of requirements met.
        /// </summary>
        public bool Numeric;

        /// <summary>
        /// The first requirement's current value, its target and its unit, meaningful only while
        /// Numeric is set.
        /// </summary>
        public float Value;
        public float Target;
        public Unit Unit;

        public bool Done;
    }
}
