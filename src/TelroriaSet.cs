/*
 * Runs the Telroria powers for the local player from one static class. Tick drives the timed drop
 * markers, the dust burst on dodge start and the home mend. Harmony patches on Player and
 * Character raise run speed, note when a fight happened, and cut stagger and damage on hits taken.
 * Each power is found by scanning worn pieces for a legend class key whose state has the expected
 * rule type and whose role opens. Set powers also count matching pieces and average their growth.
 * Timers and flags are statics shared by all these paths; they are reset when the local Player is
 * destroyed, and the dodge flag is also cleared on death.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  [HarmonyPatch]
  internal static class TelroriaSet
  {
    /// <summary>
    /// This is the near-white tint that Look applies to each effect it spawns.
    /// </summary>
    internal static readonly Color Linen = new Color(0.92f, 0.92f, 0.92f);

    internal static float Growth(ItemDrop.ItemData item) => AllarixUlfhednar.Growth(item);

    /// <summary>
    /// Returns null for a null legend, a missing key or a state of another type, so callers need
    /// only one null check.
    /// </summary>
    static T State<T>(Legend legend, string key) where T : class
    {
      if (legend == null || !legend.Classes.TryGetValue(key, out var state)) return null;
      return state as T;
    }

    /// <summary>
    /// Returns the first worn piece, in WornCached order, that carries the key with a T state and
    /// opens for the role. Later carriers are ignored, so growth is read from that one piece only.
    /// </summary>
    static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
    {
      rule = null;
      if (player == null) return null;
      foreach (var piece in LegendGrowth.WornCached(player))
      {
        var state = State<T>(SupporterLegendaries.Of(piece), key);
        if (state == null || !LegendWaking.Opens(piece, role)) continue;
        rule = state;
        return piece;
      }

      return null;
    }

    static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
      where T : TelroriaSetPower
    {
      rule = null;
      growth = 0f;
      if (player == null) return false;
      var worn = 0;
      var grow = 0f;
      foreach (var piece in LegendGrowth.WornCached(player))
      {
        var state = State<T>(SupporterLegendaries.Of(piece), key);
        if (state == null) continue;
        // The first accepted piece fixes which Set name counts, and later pieces naming another
        // set are skipped. A piece that fails Opens is skipped before it can fix the set.
        if (rule != null && !string.Equals(state.Set, rule.Set, StringComparison.Ordinal)) continue;
        if (!LegendWaking.Opens(piece, role)) continue;
        rule ??= state;
        worn++;
        grow += Growth(piece);
      }

      // The threshold comes from the first accepted rule. For example, three opened pieces with
      // growth 0.2, 0.4 and 0.9 and Pieces 2 return true with growth 0.5. worn is at least one
      // whenever rule is set, so the division never sees zero.
      if (rule == null || worn < rule.Pieces) return false;
      growth = grow / worn;
      return true;
    }

    /// <summary>How many worn pieces this particular set has, whichever pieces they are.</summary>
    internal static int WornOf(string key, string set)
    {
      var player = Player.m_localPlayer;
      if (player == null) return 0;
      var worn = 0;
      foreach (var piece in LegendGrowth.WornCached(player))
      {
        // Unlike Set, this count ignores LegendWaking.Opens and always reads the local player.
        var state = State<TelroriaSetPower>(SupporterLegendaries.Of(piece), key);
        if (state != null && string.Equals(state.Set, set, StringComparison.Ordinal)) worn++;
      }

      return worn;
    }

    static bool Foe(Player player, Character who)
    {
      if (!who.IsPlayer()) return LegendPowers.Foe(player, who);
      return CysaRa.Api.PowerApi.CanHit(player, who, true);
    }

    static void Look(string look, Vector3 at, float scale, FxNear near)
    {
      var effect = LegendFx.Steady(look, at, Quaternion.identity, scale, 2f, near);
      if (effect != null) LegendKit.Drench(effect, Linen, 0.4f, false);
    }

    static bool Home(Player player)
      => player != null && EffectArea.IsPointInsideArea(player.transform.position,
          EffectArea.Type.PlayerBase) != null;

    /// <summary>
    /// This starts far in the past, so the out-of-fight wait in Faster counts as already met before
    /// any fight.
    /// </summary>
    static float _fightAt = -100f;

    /// <summary>
    /// Clears only the dodge edge flag, so the next dodge seen counts as a fresh start.
    /// </summary>
    internal static void Calm() => _dodging = false;

    internal static void Tick()
    {
      var player = Player.m_localPlayer;
      if (player == null || player.IsDead()) { Calm(); return; }
      // The three steps share one try, so an exception in Loot or Dust skips the later steps for
      // that tick.
      try { Loot(player); Dust(player); Mend(player); }
      catch (Exception e) { LegendKit.Warn("the battle dress came untied", e); }
    }

    // ---- tidy mind: a look over loose drops close to you ----

    static float _lootAt;

    static void Loot(Player player)
    {
      if (Time.time < _lootAt || LegendFx.Blind) return;
      // The 3-second wait is set before the piece lookup, so a player without the power is
      // rechecked at most that often. With the power, Every replaces it, never below 1 second.
      _lootAt = Time.time + 3f;
      if (Piece<TidyMind>(player, TidyMindClass.Key, 1, out var rule) == null) return;
      _lootAt = Time.time + Mathf.Max(1f, rule.Every);

      var spot = player.transform.position;
      var tidied = 0;
      foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
      {
        // Drops with a parent transform are skipped. Only top-level drops within Reach get a
        // marker, at most 12 per scan.
        if (drop == null || drop.transform.parent != null) continue;
        if ((drop.transform.position - spot).sqrMagnitude > rule.Reach * rule.Reach) continue;
        Look(rule.Look, drop.transform.position + Vector3.up * 0.3f, 0.3f, FxNear.Push);
        if (++tidied >= 12) break;
      }
    }

    // ---- the dust-off: starting a dodge puffs frost onto foes close by ----

    static bool _dodging;
    internal static int Brushed;
    internal static int Clouds;
    internal static int Mended;

    static void Dust(Player player)
    {
      var now = player.InDodge();
      // Only the tick where InDodge turns true passes, so a dodge held across ticks fires once.
      var started = now && !_dodging;
      _dodging = now;
      if (!started) return;

      // The HeadMaid sparkle plays on each dodge start while its role-3 set is complete,
      // regardless of the dust cooldown below.
      if (Set<HeadMaid>(player, "head_maid", 3, out var tidy, out _))
        Look(tidy.Look, player.transform.position + Vector3.up * 0.8f, 0.4f, FxNear.Push);

      if (Time.time < _dustReady) return;
      if (Piece<DustOff>(player, "dust_off", 1, out var rule) == null) return;

      // The cooldown is taken only once a DustOff piece is found, so dodging without one leaves
      // the dust ready.
      _dustReady = Time.time + rule.Cooldown;
      Clouds++;
      var where = player.transform.position;
      Look(rule.Look, LegendKit.Ground(where), 0.6f, FxNear.Ground);

      foreach (var other in Character.GetAllCharacters())
      {
        if (other == null || other == player || other.IsDead()) continue;
        if (Vector3.Distance(other.transform.position, where) > rule.Radius) continue;
        if (!Foe(player, other)) continue;
        Chill(player, other, rule.Slow);
      }
    }

    static bool _bursting;

    static void Chill(Player player, Character who, float slow)
    {
      // The flag is saved and restored rather than cleared, so nested damage calls keep the outer
      // value. While it is set, Fighting ignores the hit, so the frost burst does not count as
      // combat for the speed bonus.
      var was = _bursting;
      _bursting = true;
      try
      {
        var blow = new HitData();
        // Frost damage scales with slow and has a floor of 1. A slow of 0.25 gives 1, and a slow
        // of 0.5 gives 2.
        blow.m_damage.m_frost = Mathf.Max(1f, slow * 4f);
        blow.m_pushForce = 0f;
        blow.m_blockable = false;
        blow.m_dodgeable = false;
        blow.m_hitType = HitData.HitType.PlayerHit;
        blow.m_point = who.GetCenterPoint();
        blow.m_dir = (who.transform.position - player.transform.position).normalized;
        blow.SetAttacker(player);
        who.Damage(blow);
      }
      finally { _bursting = was; }
    }

    // ---- house proud: pressing the kit from a set you keep whole ----

    static float _mendAt;

    static void Mend(Player player)
    {
      if (Time.time < _mendAt) return;
      // The next check is booked before the home and set tests, so a player away from home waits a
      // full minute for the next try.
      _mendAt = Time.time + 60f;

      if (!Home(player)) return;
      if (!Set<HouseProud>(player, "house_proud", 2, out var rule, out var grew)) return;
      Polish(player, rule.MendOf(grew));
    }

    /// <summary>A share of the listed maximum back onto every worn piece that wears down.</summary>
    static void Polish(Player player, float share)
    {
      if (share <= 0) return;
      foreach (var piece in player.GetInventory().GetEquippedItems())
      {
        if (piece == null || !piece.m_shared.m_useDurability) continue;
        var top = piece.GetMaxDurability();
        // Restores top times share, capped at the maximum. For example, a maximum of 200 and a
        // share of 0.02 add 4.
        piece.m_durability = Mathf.Min(top, piece.m_durability + top * share);
      }

      // This is counted once per call rather than per piece, even when nothing was worn down.
      Mended++;
    }

    // ---- running the morning round: faster while out of a fight ----

    internal static float Faster(Player player)
    {
      // The fixed 8-second gate runs before the piece lookup, and rule.Calm is checked after it.
      // The real wait is therefore the larger of the two, so a Calm of 5 still waits 8.
      if (player == null || Time.time - _fightAt < 8f) return 0f;
      var holder = Piece<SwiftService>(player, "swift_service", 1, out var rule);
      if (holder == null || Time.time - _fightAt < rule.Calm) return 0f;
      return rule.RunOf(Growth(holder));
    }

    internal static void Killed(Player player, Character victim)
    {
      if (player == null || victim == null) return;
      // This uses the same role-3 HeadMaid set as the dodge sparkle and polishes by the averaged
      // growth.
      if (!Set<HeadMaid>(player, "head_maid", 3, out var rule, out var grew)) return;
      Polish(player, rule.MendOf(grew));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor", new Type[] { })]
    static void Stride(Player __instance, ref float __result)
    {
      // Only the local player's factor changes. A bonus of 0.08 multiplies it by 1.08.
      if (__instance == null || __instance != Player.m_localPlayer) return;
      try
      {
        var more = Faster(__instance);
        if (more > 0f) __result *= 1f + more;
      }
      catch (Exception e) { LegendKit.Warn("swift service tripped", e); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static void Fighting(Character __instance, HitData hit)
    {
      var me = Player.m_localPlayer;
      if (__instance == null || hit == null || me == null || __instance == me) return;
      // Only hits the local player deals to others mark a fight. Hits raised by Chill are left out
      // through _bursting.
      if (_bursting || !GameAccess.ByLocal(hit, me)) return;
      _fightAt = Time.time;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static void Taken(Character __instance, HitData hit)
    {
      var player = Player.m_localPlayer;
      if (__instance == null || hit == null || player == null) return;
      if (__instance != player || player.IsDead()) return;

      try
      {
        // Any hit with an attacker marks the fight, even one that does no damage.
        if (hit.GetAttacker() != null) _fightAt = Time.time;

        var holder = Piece<TidyMind>(player, TidyMindClass.Key, 1, out var mind);
        // Stagger is cut before the zero-damage return, so harmless hits get it too. The clamp
        // keeps the factor between 0 and 1; for example, a stagger of 0.2 gives 0.8.
        if (holder != null) hit.m_staggerMultiplier *= 1f - Mathf.Clamp01(mind.StaggerOf(Growth(holder)));

        if (hit.m_damage.GetTotalDamage() <= 0f) return;

        if (Home(player) && Set<HouseProud>(player, "house_proud", 2, out var proud, out var grewHome))
          hit.ApplyModifier(1f - Mathf.Clamp01(proud.CutOf(grewHome)));

        if (Time.time < _spotlessReady) return;
        var carrier = Piece<Spotless>(player, "spotless", 1, out var rule);
        if (carrier == null) return;

        _spotlessReady = Time.time + Mathf.Max(1f, rule.Every);
        hit.ApplyModifier(1f - Mathf.Clamp01(rule.CutOf(Growth(carrier))));
        Brushed++;
        Look(rule.Look, player.GetCenterPoint(), 0.4f, FxNear.Push);
      }
      catch (Exception e) { LegendKit.Warn("the apron caught a stain", e); }
    }

    /// <summary>
    /// Zero means both are ready from the start.
    /// </summary>
    static float _spotlessReady;
    static float _dustReady;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    static void Fallen(Player __instance)
    {
      // Death clears only the dodge flag, and the timers keep running.
      if (__instance != null && __instance == Player.m_localPlayer) Calm();
    }

    /// <summary>The statics outlive a character.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    static void Leaving(Player __instance)
    {
      if (__instance == null || __instance != Player.m_localPlayer) return;
      // Cooldowns return to ready and the fight time returns to the far past, so a new character
      // starts with these powers available.
      Calm();
      _spotlessReady = 0f;
      _dustReady = 0f;
      _mendAt = 0f;
      _fightAt = -100f;
    }
  }
}
