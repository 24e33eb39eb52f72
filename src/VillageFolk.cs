/*
 * Registers two village characters with Jotunn and patches the game so village fireplaces and
 * crafting stations skip some of their usual checks. Register runs only once: it builds the
 * villager, then the trader, then calls VillageBanner.Register. The villager comes from
 * VikingBody.Build, or from a clone of the Dverger if that returns null. It loses its taming,
 * companion and loot parts and gets a calm MonsterAI, while the trader is a Haldor clone with
 * empty stock and lines taken from localisation tokens. The Harmony patches in VillageKeep call
 * Ours, which caches one verdict per component and rechecks an unsure verdict every ten seconds.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Fills the Hearth with people.
///
/// The villager is built from the player body, or cloned from the Dverger when that fails, and is made peaceful and
/// lootless. The trader is a clone of Haldor with his stock taken away and his own lines.
/// </summary>
internal static class VillageFolk
{
  private const string BaseTrader  = "Haldor";
  private const string BaseVillager = "Dverger";

  /// <summary>
  /// Set before any building starts, so a repeat call returns at once and a step that fails is not
  /// tried again in this session.
  /// </summary>
  private static bool _done;

  internal static void Register()
  {
    if (_done) return;
    _done = true;

    RegisterVillager();
    RegisterTrader();

    VillageBanner.Register();
  }

  private static void RegisterVillager()
  {
    var prefab = VikingBody.Build("MP_Villager");
    // Captured before the Dverger fallback replaces prefab, because the item clearing and the
    // final log message both depend on where the prefab came from.
    var fromBody = prefab != null;
    if (prefab == null) prefab = PrefabManager.Instance.CreateClonedPrefab("MP_Villager", BaseVillager);
    if (prefab == null)
    {
      Plugin.Log.LogWarning("Could not build a villager from the player body or the Dverger, so the village would stand empty.");
      return;
    }

    var character = prefab.GetComponent<Character>();
    if (character != null)
    {
      character.m_name = Loc.Token("village_villager");
      character.m_faction = Character.Faction.Players;
      character.m_group = "CysaRaHearthguard";
    }

    var humanoid = prefab.GetComponent<Humanoid>();
    // Only a body built from the player has its starting and random gear emptied. A Dverger clone
    // keeps its own items.
    if (humanoid != null && fromBody)
    {
      humanoid.m_defaultItems = new GameObject[0];
      humanoid.m_randomArmor = new GameObject[0];
      humanoid.m_randomSets = new Humanoid.ItemSet[0];
      humanoid.m_randomItems = new Humanoid.RandomItem[0];
    }

    var tameable = prefab.GetComponent<Tameable>();
    // The true argument lets Unity destroy a component on a prefab asset rather than on a live
    // scene object.
    if (tameable != null) Object.DestroyImmediate(tameable, true);

    var companion = prefab.GetComponent<CompanionBehaviour>();
    if (companion != null) Object.DestroyImmediate(companion, true);

    var drop = prefab.GetComponent<CharacterDrop>();
    if (drop != null)
    {
      // A null drop list counts as zero, so Clear is only reached when the list exists and has
      // entries.
      var count = drop.m_drops?.Count ?? 0;
      if (count > 0)
      {
        drop.m_drops.Clear();
        Plugin.Log.LogInfo($"Took {count} creature drop(s) off the villager, so nobody can farm the village for loot.");
      }
    }

    var ai = prefab.GetComponent<MonsterAI>();
    if (ai != null)
    {
      // The villager never attacks player structures, never hunts, cannot be angered, reacts only
      // at short range and wanders within 6 m every 20 s.
      ai.m_attackPlayerObjects = false;
      ai.m_aggravatable = false;
      ai.m_enableHuntPlayer = false;
      ai.m_alertRange = 8f;
      ai.m_viewRange = 12f;
      ai.m_maxChaseDistance = 14f;
      ai.m_randomMoveRange = 6f;
      ai.m_randomMoveInterval = 20f;
      ai.m_afraidOfFire = false;
      ai.m_avoidFire = false;
      ai.m_avoidWater = true;
      ai.m_fleeIfLowHealth = 0f;
      ai.m_fleeIfNotAlerted = false;
    }

    var znet = prefab.GetComponent<ZNetView>();
    // A persistent view keeps spawned villagers in the world save rather than dropping them when
    // the zone unloads.
    if (znet != null) znet.m_persistent = true;

    prefab.AddComponent<FolkDress>().Kind = 1;
    VillageTalk.Attach(prefab);

    var creature = new CustomCreature(prefab, false, new CreatureConfig { Faction = Character.Faction.Players });
    if (CreatureManager.Instance.AddCreature(creature))
      Plugin.Log.LogInfo("Registered the villager" + (fromBody ? " from the player body." : " from the Dverger."));
  }

  private static void RegisterTrader()
  {
    var prefab = PrefabManager.Instance.CreateClonedPrefab("MP_VillageTrader", BaseTrader);
    if (prefab == null)
    {
      Plugin.Log.LogWarning($"Could not clone '{BaseTrader}'; the village trader will be unavailable. This usually means the game renamed the prefab in an update.");
      return;
    }

    var trader = prefab.GetComponent<Trader>();
    if (trader == null)
    {
      Plugin.Log.LogWarning("The cloned trader has no Trader part, so the village trader is left out.");
      // Removes the half-configured clone so no copy of Haldor without a Trader part is left
      // behind.
      Object.Destroy(prefab);
      return;
    }

    trader.m_name = Loc.Token("village_trader_name");
    // New empty lists replace the lists copied from Haldor, so none of his stock, use items or
    // conditional dialogue carries over.
    trader.m_items = new List<Trader.TradeItem>();
    trader.m_useItems = new List<Trader.TraderUseItem>();
    trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();
    // Lines("village_trader_talk", 3) gives the tokens for village_trader_talk_0, _1 and _2.
    trader.m_randomTalk = Lines("village_trader_talk", 3);
    trader.m_randomGreets = Lines("village_trader_greet", 3);
    trader.m_randomGoodbye = Lines("village_trader_bye", 2);
    trader.m_randomStartTrade = Lines("village_trader_open", 2);
    trader.m_randomBuy = Lines("village_trader_bought", 2);
    trader.m_randomSell = Lines("village_trader_sold", 2);
    trader.m_randomGiveItemNo = Lines("village_trader_no", 1);
    trader.m_randomUseItemAlreadyRecieved = Lines("village_trader_no", 1);

    var znet = prefab.GetComponent<ZNetView>();
    if (znet != null) znet.m_persistent = true;

    var snap = prefab.GetComponent<SnapToGround>();
    // An existing SnapToGround is kept with its own offset. A new one is added only when the clone
    // has none.
    if (snap == null)
    {
      snap = prefab.AddComponent<SnapToGround>();
      snap.m_offset = 0f;
      Plugin.Log.LogInfo("The village trader had nothing to put him on the ground, so he now snaps to it the way the villagers fall to it.");
    }
    else
    {
      Plugin.Log.LogInfo($"The village trader already snaps to the ground, with an offset of {snap.m_offset:0.00} m.");
    }

    // A failed AddPrefab is only logged, so Register still goes on to register the banner.
    try
    {
      PrefabManager.Instance.AddPrefab(prefab);
      Plugin.Log.LogInfo("Registered the village trader from 'Haldor'.");
    }
    catch (System.Exception ex)
    {
      Plugin.Log.LogWarning($"Could not register the village trader: {ex.Message}");
    }
  }

  private static List<string> Lines(string key, int count)
  {
    var lines = new List<string>();
    for (var index = 0; index < count; index++) lines.Add(Loc.Token($"{key}_{index}"));
    return lines;
  }
}

/// <summary>
/// A CysaRa piece behaves differently from a player one wherever the game keeps the two apart. A village fire is
/// kept fed and is neither choked by terrain nor put out by rain, and a village bench works under the open sky.
/// </summary>
[HarmonyPatch]
internal static class VillageKeep
{
  /// <summary>
  /// Seconds between two attempts to judge a component whose verdict is not yet settled.
  /// </summary>
  private const float AskAgain = 10f;

  /// <summary>
  /// Weakly keyed, so a cached verdict does not keep a destroyed piece's component alive.
  /// </summary>
  private static readonly ConditionalWeakTable<Component, Verdict> Verdicts = new ConditionalWeakTable<Component, Verdict>();
  private static readonly AccessTools.FieldRef<Fireplace, bool> Blocked = SafeAccess.FieldRef<Fireplace, bool>("m_blocked");
  private static readonly AccessTools.FieldRef<Fireplace, bool> Wet = SafeAccess.FieldRef<Fireplace, bool>("m_wet");
  private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView = SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
  /// <summary>
  /// A positive value under this ZDO key marks a piece as belonging to the village, regardless of
  /// its creator.
  /// </summary>
  private static readonly int AddHash = StringExtensionMethods.GetStableHashCode("MP_VillageAdd");

  /// <summary>
  /// Latched by the first exception in Ours. From then on, every piece is treated as a player
  /// piece.
  /// </summary>
  private static bool _broken;

  internal static bool Ours(Component part)
  {
    if (part == null || _broken) return false;

    try
    {
      var verdict = Verdicts.GetValue(part, _ => new Verdict());
      // Settled verdicts are returned for good. An unsure one is judged at t=100 with Next=110,
      // answers from cache at t=105, and is judged again at t=110.
      if (verdict.Settled || Time.time < verdict.Next) return verdict.Ours;

      verdict.Next = Time.time + AskAgain;
      verdict.Ours = Judge(part, out var sure);
      verdict.Settled = sure;
      return verdict.Ours;
    }
    catch (System.Exception ex)
    {
      _broken = true;
      Plugin.Log.LogWarning($"Could not tell village pieces from player pieces, so village fires and benches act like any other this session: {ex.Message}");
      return false;
    }
  }

  private static bool Judge(Component part, out bool sure)
  {
    // Left false when there is no valid net view or no zone location, so those pieces are judged
    // again after AskAgain.
    sure = false;

    var znet = part.GetComponent<ZNetView>();
    if (znet == null || !znet.IsValid()) return false;

    // Checked first, so the ZDO mark wins over the creator and location tests below.
    if (znet.GetZDO().GetInt(AddHash, 0) > 0)
    {
      sure = true;
      return true;
    }

    var piece = part.GetComponent<Piece>();
    if (piece == null)
    {
      // A component without a Piece counts as a village piece only if it is a fireplace with
      // endless fuel that cannot be turned off.
      sure = true;
      var fire = part as Fireplace;
      return fire != null && fire.m_infiniteFuel && !fire.m_canTurnOff;
    }

    // Any non-zero creator id means a player built it, and that answer is settled.
    if (piece.GetCreator() != 0L)
    {
      sure = true;
      return false;
    }

    var location = Location.GetZoneLocation(part.transform.position);
    if (location == null) return false;

    sure = true;
    // An unowned piece inside a zone location counts as a village piece when VillageTiers gives
    // that location's prefab a tier of zero or more.
    return VillageTiers.TierOfLocation(Utils.GetPrefabName(location.gameObject)) >= 0;
  }

  [HarmonyPrefix]
  [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
  private static void BenchUnderTheSky(CraftingStation __instance)
  {
    // Runs before CheckUsable so the roof requirement is already off when the game checks it. The
    // flag stays false on that station afterwards.
    if (__instance != null && __instance.m_craftRequireRoof && Ours(__instance))
      __instance.m_craftRequireRoof = false;
  }

  [HarmonyPostfix]
  [HarmonyPatch(typeof(Fireplace), "CheckUnderTerrain")]
  private static void HearthNeverChokes(Fireplace __instance)
  {
    // Postfix undoes the game's result. Ours is asked only when the fire is actually blocked,
    // which keeps lookups off the common path.
    if (Blocked != null && __instance != null && Blocked(__instance) && Ours(__instance))
      Blocked(__instance) = false;
  }

  [HarmonyPostfix]
  [HarmonyPatch(typeof(Fireplace), "CheckWet")]
  private static void HearthNeverDrowns(Fireplace __instance)
  {
    // Same order as the terrain patch: the game sets wet first, and a village fire then has it
    // cleared.
    if (Wet != null && __instance != null && Wet(__instance) && Ours(__instance))
      Wet(__instance) = false;
  }

  [HarmonyPostfix]
  [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
  private static void HearthKeptFed(Fireplace __instance)
  {
    // Fires with no fuel capacity are skipped before the more costly Ours lookup.
    if (FireView == null || __instance == null || __instance.m_maxFuel <= 0f || !Ours(__instance)) return;

    var znet = FireView(__instance);
    // Only the owner of the ZDO writes the fuel value, so clients that do not own the fire leave
    // it alone.
    if (znet == null || !znet.IsValid() || !znet.IsOwner()) return;

    var zdo = znet.GetZDO();
    // With m_maxFuel 10, a fire at 9.6 fuel is left as it is, and one at 9.4 is topped back up to
    // 10.
    if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel - 0.5f)
      zdo.Set(ZDOVars.s_fuel, __instance.m_maxFuel);
  }

  private sealed class Verdict
  {
    /// <summary>
    /// Settled means Judge was sure. Next is the Time.time at which an unsure verdict may be judged
    /// again.
    /// </summary>
    public bool Settled;
    public bool Ours;
    public float Next;
  }
}
