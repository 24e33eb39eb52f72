using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Keeps a floor of each item in the nearby chests when crafting counts or takes from them:
/// one amount for every item, optionally overridden per item.
/// </summary>
internal static class CraftReserve
{
  internal static Synced<int> LeaveInChests;
  internal static Synced<string> LeavePerItem;

  private static string _raw;
  /// <summary>
  /// Starts at -1, which no clamped value can equal, so the first For always parses the table.
  /// </summary>
  private static int _fallback = -1;
  private static Dictionary<string, int> _table = new Dictionary<string, int>(StringComparer.Ordinal);
  /// <summary>
  /// Per shared name, the resolved floor; emptied whenever the table or the fallback changes.
  /// </summary>
  private static readonly Dictionary<string, int> Cache = new Dictionary<string, int>(StringComparer.Ordinal);

  private static int Fallback
  {
    // Clamped to 0 through 100000; a negative setting means no floor.
    get { return LeaveInChests == null ? 0 : Mathf.Clamp(LeaveInChests.Value, 0, 100000); }
  }

  private static string Raw
  {
    get { return LeavePerItem == null ? "" : LeavePerItem.Value ?? ""; }
  }

  /// <summary>Is there anything to keep? Nothing set, nothing changed.</summary>
  internal static bool On
  {
    get { return Fallback > 0 || Raw.Trim().Length > 0; }
  }

  /// <summary>How many of this item to leave in the chests before crafting or building takes any.</summary>
  internal static int For(string sharedName)
  {
    if (string.IsNullOrEmpty(sharedName) || !On) return 0;

    var fallback = Fallback;
    var raw = Raw;
    // The table is parsed again only when the text or the fallback changes, and the cache is
    // emptied with it.
    if (raw != _raw || fallback != _fallback)
    {
      var bad = new List<string>();
      _table = ReserveMath.Parse(raw, bad);
      _raw = raw;
      _fallback = fallback;
      Cache.Clear();
      // Each unreadable entry is logged once per change of the text, not on every lookup.
      foreach (var wrong in bad) Plugin.Log.LogWarning("Crafting leaves per item: couldn't read \"" + wrong + "\". Write it like Wood:50, with a whole number.");
    }
    // With no per-item entries every item gets the fallback, and nothing is cached.
    if (_table.Count == 0) return fallback;

    int cached;
    if (Cache.TryGetValue(sharedName, out cached)) return cached;
    var kept = ReserveMath.Keep(_table, fallback, Names(sharedName));

    // Remembered once the game is loaded; before that, the next question just asks again.
    if (Localization.instance != null && ObjectDB.instance != null) Cache[sharedName] = kept;
    return kept;
  }

  /// <summary>
  /// Every name the player might set a floor under for an item: its prefab name, its token
  /// without "$item_", its localized name and the shared name itself.
  /// </summary>
  internal static string[] Names(string sharedName)
  {
    // "$item_wood" gives the token "wood"; a name without the prefix is used whole.
    var token = sharedName.StartsWith("$item_", StringComparison.Ordinal) ? sharedName.Substring(6) : sharedName;
    return new[] { PrefabOf(sharedName), token, PerType.Localized(sharedName), sharedName };
  }

  private static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>(StringComparer.Ordinal);
  private static ObjectDB _prefabsFrom;

  private static string PrefabOf(string sharedName)
  {
    var db = ObjectDB.instance;
    if (db == null || db.m_items == null) return "";
    // An empty map is also rebuilt, in case it was filled before the item list was loaded.
    if (_prefabsFrom != db || Prefabs.Count == 0)
    {
      // ObjectDB is new on every load, so the sharedName -> prefab map is rebuilt against the current one.
      Prefabs.Clear();
      _prefabsFrom = db;
      foreach (var prefab in db.m_items)
      {
        var name = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
        // When two prefabs share a name, the first one listed keeps it.
        if (!string.IsNullOrEmpty(name) && !Prefabs.ContainsKey(name)) Prefabs[name] = prefab.name;
      }
    }
    string prefabName;
    // An item with no prefab gives an empty name, which matches no entry.
    return Prefabs.TryGetValue(sharedName, out prefabName) ? prefabName : "";
  }

  /// <summary>Nearby crafting counts with the floor taken off — what the recipe row shows as chest material.</summary>
  internal static int Count(Vector3 position, float range, string sharedName, int quality = -1)
  {
    // Items the pull rules keep are not counted at all.
    if (CraftPullRules.Keeps(sharedName)) return 0;
    var chests = Nearby.ForCrafting(position, range);
    var exact = Nearby.CountIn(chests, sharedName, quality);
    var floor = For(sharedName);
    // With no floor or nothing of this quality nearby, the exact count stands as it is.
    if (floor <= 0 || exact <= 0) return exact;

    // The floor counts across every quality, so the total of all qualities is read alongside
    // whenever a floor is in play.
    var anyQuality = quality < 0 ? exact : Nearby.CountIn(chests, sharedName, -1);
    return ReserveMath.Spare(exact, anyQuality, floor);
  }

  /// <summary>How many of the nearby amount the floor keeps out of reach.</summary>
  internal static int Kept(Vector3 position, float range, string sharedName)
  {
    // Items the pull rules keep are kept whole.
    if (CraftPullRules.Keeps(sharedName)) return Nearby.CountIn(Nearby.ForCrafting(position, range), sharedName, -1);
    var floor = For(sharedName);
    if (floor <= 0) return 0;
    // Every quality is counted here, matching how the floor is applied.
    var nearby = Nearby.CountIn(Nearby.ForCrafting(position, range), sharedName, -1);
    return ReserveMath.Kept(nearby, floor);
  }

  /// <summary>
  /// Take from the nearby chests, but no more than the floor leaves behind.
  /// </summary>
  internal static int Take(Vector3 position, float range, string sharedName, int wanted)
  {
    // Items the pull rules keep are never taken.
    if (CraftPullRules.Keeps(sharedName)) return 0;
    var chests = Nearby.ForCrafting(position, range);
    var floor = For(sharedName);
    // The amount asked for is cut to what lies above the floor across all qualities; with no floor
    // it is passed on unchanged.
    if (floor > 0) wanted = Mathf.Min(wanted, ReserveMath.Spare(Nearby.CountIn(chests, sharedName, -1), floor));
    return Nearby.TakeFrom(chests, sharedName, wanted);
  }
}
