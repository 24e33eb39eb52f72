using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The player's own rules for crafting from nearby chests: chests and items named in a list are
/// left alone, locked chests can be kept out, the whole thing can be paused with a key, and what
/// was pulled can be reported.
/// </summary>
[HarmonyPatch]
internal static class CraftPullRules
{
  /// <summary>
  /// At most this many items are named one by one in a pull report; the rest are summed into one
  /// "more" count.
  /// </summary>
  private const int Named = 4;

  /// <summary>
  /// Commas, semicolons and new lines all separate entries, so the list can be typed on one line or
  /// many.
  /// </summary>
  private static readonly char[] Splits = new[] { ',', ';', '\n' };
  /// <summary>
  /// The same words in order, handed to the routing match for items that are not found by an exact
  /// name.
  /// </summary>
  private static string[] _parts = new string[0];
  // The same list as a set, for whole-word lookups of chest and item names.
  private static readonly HashSet<string> Words = new HashSet<string>(StringComparer.Ordinal);

  internal static Synced<string> NeverTakes;

  internal static Synced<bool> LockedKeepOut;

  internal static ConfigEntry<KeyboardShortcut> PauseKey;

  // Opt-in: report what crafting pulled from the chests.
  internal static PlayerOption<bool> SayPulls;

  /// <summary>
  /// The list text last read; compared with the current text so the list is split again only when
  /// it changes.
  /// </summary>
  private static string _raw;

  // Names are matched in the current language, so a language change reads the list again.
  private static string _language;
  /// <summary>
  /// Per shared name, whether the list keeps that item; emptied whenever the list or language is
  /// read again.
  /// </summary>
  private static readonly Dictionary<string, bool> Kept = new Dictionary<string, bool>(StringComparer.Ordinal);

  // What was pulled since the last report, per item.
  private static readonly Dictionary<string, int> Pulled = new Dictionary<string, int>(StringComparer.Ordinal);

  /// <summary>
  /// Flipped only by Toggle; nothing here resets it.
  /// </summary>
  private static bool _paused;
  /// <summary>
  /// Set after the first exception in Watch, which then does nothing more for the rest of the
  /// session.
  /// </summary>
  private static bool _failed;

  internal static bool Paused { get { return _paused; } }

  private static string Raw
  {
    get { return NeverTakes == null ? "" : NeverTakes.Value ?? ""; }
  }

  /// <summary>There is a lock in play and it counts here: the switch is on and the lock's own is on.</summary>
  private static bool LocksCount
  {
    get { return LockedKeepOut != null && LockedKeepOut.Value && ChestLock.On; }
  }

  /// <summary>Is there anything for the rules to act on? The patches ask, so with no rules set
  /// they change nothing.</summary>
  internal static bool ChestRulesOn
  {
    get
    {
      // A changed list or language is read before the answer is given.
      Refresh();
      return LocksCount || Words.Count > 0;
    }
  }

  internal static void Refresh()
  {
    var raw = Raw;
    var language = Loc.Current();
    // Nothing changed: the words and cache stay as they are.
    if (string.Equals(raw, _raw, StringComparison.Ordinal) && string.Equals(language, _language, StringComparison.Ordinal)) return;
    _raw = raw;
    _language = language;
    Kept.Clear();
    Words.Clear();
    var parts = new List<string>();
    foreach (var word in raw.Split(Splits, StringSplitOptions.RemoveEmptyEntries))
    {
      // Entries are trimmed and lowercased, so the list ignores case and surrounding spaces.
      var part = word.Trim().ToLowerInvariant();
      // Whitespace-only entries are empty after trimming and are dropped.
      if (part.Length == 0) continue;
      parts.Add(part);
      Words.Add(part);
    }
    _parts = parts.ToArray();
  }

  /// <summary>Should this item be treated as if no chest held any?</summary>
  internal static bool Keeps(string sharedName)
  {
    if (string.IsNullOrEmpty(sharedName)) return false;
    Refresh();
    if (_parts.Length == 0) return false;
    bool kept;
    if (Kept.TryGetValue(sharedName, out kept)) return kept;
    kept = NamedIn(sharedName) || StorageRoutes.ListWants(_parts, sharedName);

    // Remembered only once the game and its localization are loaded; before that every call decides again.
    if (ObjectDB.instance != null && Localization.instance != null)
    {
      // The cache is emptied whole once it passes 2048 names, which keeps it bounded without
      // tracking use.
      if (Kept.Count > 2048) Kept.Clear();
      Kept[sharedName] = kept;
    }
    return kept;
  }

  /// <summary>Is one of these names behind this item?</summary>
  private static bool NamedIn(string sharedName)
  {
    foreach (var name in CraftReserve.Names(sharedName))
    {
      if (!string.IsNullOrEmpty(name) && Words.Contains(name.Trim().ToLowerInvariant()))
        return true;
    }
    return false;
  }

  /// <summary>Is this chest off-limits to crafting — locked and asked to keep out, or named here?</summary>
  internal static bool Skips(Container chest)
  {
    if (chest == null) return false;
    // The lock check comes before Refresh and before the word count, so locked chests are skipped
    // even with an empty list.
    if (LocksCount && ChestLock.Locked(chest)) return true;
    Refresh();
    if (Words.Count == 0) return false;
    var view = Nearby.ViewOf(chest);
    // The name is read from the networked object when there is one, otherwise from the chest's own
    // object.
    var gameObject = view != null ? view.gameObject : chest.gameObject;
    // A chest can be named by its prefab name, for example "piece_chest_wood" in the list.
    if (Words.Contains(Utils.GetPrefabName(gameObject).ToLowerInvariant())) return true;
    var piece = gameObject.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();
    if (piece == null || string.IsNullOrEmpty(piece.m_name)) return false;
    // It can also be named by its localized name; without localization the raw token is compared.
    var localized = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
    return Words.Contains(localized.Trim().ToLowerInvariant());
  }

  /// <summary>Drop from a chest list what this rule keeps hands off.</summary>
  internal static List<Container> Filter(List<Container> chests)
  {
    // With no rules the same list is returned, not a copy.
    if (chests == null || !ChestRulesOn) return chests;
    return chests.FindAll(chest => !Skips(chest));
  }

  /// <summary>Another stack was pulled for crafting — keep the count until it is reported.</summary>
  internal static void Note(string sharedName, int amount)
  {
    // Nothing is counted while reports are off, so turning them on later reports only new pulls.
    if (amount <= 0 || string.IsNullOrEmpty(sharedName) || SayPulls == null || !SayPulls.Value) return;
    int seen;
    Pulled.TryGetValue(sharedName, out seen);
    Pulled[sharedName] = seen + amount;
  }

  /// <summary>What was pulled, localized, most first.</summary>
  internal static string Said()
  {
    var joined = string.Join(", ", Pulled
      .OrderByDescending(kv => kv.Value)
      .Select(kv => Loc.T("qs_item", Localization.instance == null ? kv.Key : Localization.instance.Localize(kv.Key), kv.Value))
      .Take(Named).ToList());
    // With six items pulled, four are listed and the text adds 2 more.
    if (Pulled.Count > Named) joined = Loc.T("qs_more", joined, Pulled.Count - Named);
    return Loc.T("orph_pull_said", joined);
  }

  internal static void Toggle(Player player)
  {
    _paused = !_paused;

    // The chest amounts shown next to a recipe are a cache; after the toggle they are stale.
    CysaRa.Patches.CraftingPatches.Forget();

    if (player != null)
    {
      // The key is named in the pause message so the player knows how to resume.
      var key = PauseKey != null ? PauseKey.Value.ToString() : "";
      player.Message(MessageHud.MessageType.Center, _paused ? Loc.T("orph_pull_paused", key) : Loc.T("orph_pull_back"));
    }
  }

  /// <summary>For the local player: report what was pulled and watch the pause key.</summary>
  [HarmonyPostfix]
  [HarmonyPatch(typeof(Player), "Update")]
  private static void Watch(Player __instance)
  {
    if (__instance == null || __instance != Player.m_localPlayer || _failed) return;

    try
    {
      // Counts are cleared on every frame they exist, reported or not, so a report covers one
      // frame's pulls.
      if (Pulled.Count > 0)
      {
        if (SayPulls != null && SayPulls.Value) __instance.Message(MessageHud.MessageType.TopLeft, Said());
        Pulled.Clear();
      }
      // The pause key works only while crafting from chests is on and no text field has the
      // keyboard.
      if (PauseKey != null && PauseKey.Value.MainKey != KeyCode.None && Plugin.CraftFromNearbyChests != null && Plugin.CraftFromNearbyChests.Value
        && Shortcuts.Down(PauseKey.Value) && InventoryTools.KeysFree()) Toggle(__instance);
    }
    catch (Exception ex)
    {
      _failed = true;
      Plugin.Log.LogError("The crafting from chests rules tripped up. The game carries on, and this is only logged once. " + ex);
    }
  }

  /// <summary>Say on a locked chest that crafting will not count its contents.</summary>
  [HarmonyPostfix]
  [HarmonyPriority(Priority.VeryLow)]
  [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
  private static void HoverText(Container __instance, ref string __result)
  {
    // Added only when the hover text is non-empty, so hidden hover text stays hidden.
    if (string.IsNullOrEmpty(__result) || !LocksCount || !ChestLock.Locked(__instance)) return;
    __result += "\n" + Loc.T("orph_lock_crafting");
  }
}
