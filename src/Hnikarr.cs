/*
 * Runs the cliff crossbow legend for the local player. Tick runs each frame while the held weapon
 * needs reloading and carries one of these powers: Sighting shortens each new reload, brace and
 * sight are ticked, the hail key is charged, and Glow, Spin and Grown are published for effects.
 * Harmony patches record every projectile and area effect as it wakes, so Quell and Douse can
 * remove nearby hostile ones. Other patches route secondary attacks to flat calm or bracing, pass
 * energy shots to the overthrow bolt, let the brace see incoming hits, and reset everything on
 * spawn. All state is static and shared.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
  [HarmonyPatch]
  internal static class Hnikarr
  {
    internal const string Prefab = "MP_Legend_Hnikarr";
    internal const string BoltTail = "_Overthrow";
    internal const string CalmTail = "_Calm";
    internal const string HailTail = "_Hail";
    internal const string BecalmedTail = "_Becalmed";

    /// <summary>
    /// Reflected accessors for private fields; each may be null, and the code that uses them checks
    /// for that.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue =
      SafeAccess.FieldRef<Player, List<Player.MinorActionData>>("m_actionQueue");
    private static readonly AccessTools.FieldRef<Projectile, Character> ShotOwner =
      SafeAccess.FieldRef<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Aoe, Character> AreaOwner =
      SafeAccess.FieldRef<Aoe, Character>("m_owner");

    internal static readonly Color Sea = new Color(0.62f, 0.8f, 0.86f, 1f);
    internal static Color Copper { get; set; } = new Color(1f, 0.62f, 0.32f, 1f);

    /// <summary>
    /// Filled by the Awake postfixes; destroyed entries stay until they are pruned during a scan or
    /// when the list grows too long.
    /// </summary>
    private static readonly List<Projectile> Flying = new List<Projectile>(128);
    private static readonly List<Aoe> Burning = new List<Aoe>(32);

    internal static float Glow { get; private set; }
    internal static float Spin { get; private set; }
    internal static float Grown { get; private set; }
    /// <summary>
    /// Starting at -10 makes the time since the last discharge at least 10 s before anything has
    /// fired.
    /// </summary>
    internal static float DischargedAt { get; private set; } = -10f;

    /// <summary>
    /// The last reload action seen, so the Sighting speed-up is applied only once to each action.
    /// </summary>
    private static Player.MinorActionData _wind;
    private static float _keyHeld;
    /// <summary>
    /// Set once Rest has run, so Rest runs once per stretch without the weapon, not every frame.
    /// </summary>
    private static bool _rested;
    private static bool _saidReady;

    internal static void Show(string look, Vector3 at)
    {
      Show(look, at, 1f);
    }

    internal static void Show(string look, Vector3 at, float scale)
    {
      if (!string.IsNullOrEmpty(look)) LegendFx.Show(look, at, Quaternion.identity, scale, 6f, FxNear.Push);
    }

    internal static void Hand(string look, Vector3 at)
    {
      if (!string.IsNullOrEmpty(look)) LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
    }

    internal static void Discharged()
    {
      DischargedAt = Time.time;
    }

    /// <summary>
    /// A valid networked object is destroyed through ZNetScene only by its owner; other clients
    /// leave it alone. Objects without a valid view are destroyed locally.
    /// </summary>
    internal static void Unmake(GameObject made)
    {
      if (made == null) return;
      ZNetView view = made.GetComponent<ZNetView>();
      if (view != null && view.IsValid() && ZNetScene.instance != null)
      {
        if (view.IsOwner()) ZNetScene.instance.Destroy(made);
        return;
      }
      UnityEngine.Object.Destroy(made);
    }

    private static T Power<T>(Legend legend, string name) where T : class
    {
      return LegendLibrary.StateOf<T>(legend, name);
    }

    internal static Sighting SightOf(Legend legend)
    {
      return Power<Sighting>(legend, "sighting");
    }

    internal static OverthrowBolt BoltOf(Legend legend)
    {
      return Power<OverthrowBolt>(legend, "overthrow_bolt");
    }

    internal static bool Braced(Legend legend)
    {
      BraceAndCrank brace = Power<BraceAndCrank>(legend, "brace_and_crank");
      return brace != null && brace.On;
    }

    /// <summary>
    /// True only for the local player holding a weapon that needs reloading and whose legend has at
    /// least one of the five powers; both outputs are set even when false.
    /// </summary>
    private static bool Mine(Player player, out ItemDrop.ItemData held, out Legend legend)
    {
      held = null;
      legend = null;
      if (player == null || player != Player.m_localPlayer) return false;
      held = player.GetCurrentWeapon();
      legend = held != null ? SupporterLegendaries.Of(held) : null;
      if (legend == null || held.m_shared == null || held.m_shared.m_attack == null || !held.m_shared.m_attack.m_requiresReload) return false;
      return Power<OverthrowBolt>(legend, "overthrow_bolt") != null
        || Power<FlatCalm>(legend, "flat_calm") != null
        || Power<BraceAndCrank>(legend, "brace_and_crank") != null
        || Power<Sighting>(legend, "sighting") != null
        || Power<CliffHail>(legend, "cliff_hail") != null;
    }

    /// <summary>
    /// Returns the first reload action with a positive duration in the player's private action
    /// queue, or null.
    /// </summary>
    private static Player.MinorActionData Winding(Player player)
    {
      if (Queue == null || player == null) return null;
      List<Player.MinorActionData> queue = Queue(player);
      if (queue == null) return null;
      for (int i = 0; i < queue.Count; i++)
      {
        Player.MinorActionData one = queue[i];
        if (one != null && one.m_type == Player.MinorActionData.ActionType.Reload && one.m_duration > 0f) return one;
      }
      return null;
    }

    internal static void Tick()
    {
      Player player = Player.m_localPlayer;
      if (player == null) return;
      ItemDrop.ItemData held;
      Legend legend;
      if (!Mine(player, out held, out legend))
      {
        if (!_rested) Rest(player);
        return;
      }
      _rested = false;
      try
      {
        Player.MinorActionData wind = Winding(player);
        Sighting sight = SightOf(legend);
        // Only a newly seen action is scaled: with Quickening 0.5, a 2 s wind becomes 1 s.
        if (wind != null && wind != _wind && sight != null && sight.Held > 0) wind.m_duration *= sight.Quickening;
        _wind = wind;
        BraceAndCrank brace = Power<BraceAndCrank>(legend, "brace_and_crank");
        if (brace != null) brace.Tick(player, wind);
        if (sight != null) sight.Tick(player);
        Storm(player, held, legend);
        Grown = LegendGrowth.Grown(held);
        float becalmed = brace != null ? brace.Charge : 0f;
        float caught = sight != null ? sight.Share : 0f;
        // The brightest source wins: with Grown 1, brace charge 0.3 and no sight share, Glow is
        // 0.55.
        Glow = Mathf.Clamp01(Mathf.Max(Grown * 0.55f, Mathf.Max(becalmed, caught * 0.8f)));
        // Spin is 0 when not reloading, 1 while reloading, and the brace's crank (at least 1)
        // while braced.
        Spin = wind == null ? 0f : (brace != null && brace.On ? Mathf.Max(1f, brace.Crank) : 1f);
      }
      catch (Exception e)
      {
        LegendKit.Warn("the cliff crossbow lost its footing", e);
      }
    }

    /// <summary>
    /// Clears the published values and releases the brace on every legend, because the weapon is no
    /// longer held.
    /// </summary>
    private static void Rest(Player player)
    {
      _rested = true;
      _wind = null;
      _keyHeld = 0f;
      _saidReady = false;
      Glow = 0f;
      Spin = 0f;
      Grown = 0f;
      foreach (Legend legend in SupporterLegendaries.All)
      {
        BraceAndCrank brace = Power<BraceAndCrank>(legend, "brace_and_crank");
        if (brace != null) brace.Let(player, null);
      }
    }

    private static void Storm(Player player, ItemDrop.ItemData held, Legend legend)
    {
      CliffHail hail = Power<CliffHail>(legend, "cliff_hail");
      if (hail == null || hail.Made == null)
      {
        _keyHeld = 0f;
        return;
      }
      bool able = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
        && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
      // If the gate refuses, the charge starts over and the rising message can be shown again.
      if (!LegendHold.Gate(player, "Hnikarr", able, hail.Ready && !hail.Running, null))
      {
        _keyHeld = 0f;
        _saidReady = false;
        return;
      }
      _keyHeld += Time.deltaTime;
      hail.Hum(player, _keyHeld);
      // The hold time is at least 0.2 s, and the rising message comes at half of it: 0.6 s when
      // Hold is 1.2.
      float need = Mathf.Max(0.2f, hail.Hold);
      if (!_saidReady && _keyHeld >= need * 0.5f)
      {
        _saidReady = true;
        LegendKit.Say(player, "legend_hnikarr_hail_rising");
      }
      if (_keyHeld < need) return;
      _keyHeld = 0f;
      _saidReady = false;
      // The shared charge is spent only when the hail actually fires; a refusal such as low
      // stamina costs nothing.
      bool paid = hail.Loose(player, held, legend);
      LegendHold.Loosed("Hnikarr", paid);
      if (paid) LegendCharge.Spend();
    }

    /// <summary>
    /// A shot counts only if this client owns it and its owner is a non-player enemy of the local
    /// player.
    /// </summary>
    private static bool Hostile(Projectile shot)
    {
      if (shot == null || ShotOwner == null) return false;
      ZNetView view = shot.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || !view.IsOwner()) return false;
      Character owner = ShotOwner(shot);
      Player local = Player.m_localPlayer;
      if (owner == null || owner.IsPlayer() || local == null) return false;
      return BaseAI.IsEnemy(owner, local);
    }

    internal static int Quell(Vector3 at, float wide, string fizzle)
    {
      int count = 0;
      float limit = wide * wide;
      // The list is walked backwards so removals keep the indices valid; destroyed entries are
      // dropped along the way. Returns how many shots were removed.
      for (int i = Flying.Count - 1; i >= 0; i--)
      {
        Projectile shot = Flying[i];
        if (shot == null)
        {
          Flying.RemoveAt(i);
          continue;
        }
        // Squared distances are compared with wide squared, which avoids a square root.
        if ((shot.transform.position - at).sqrMagnitude > limit) continue;
        if (!Hostile(shot)) continue;
        Flying.RemoveAt(i);
        if (!string.IsNullOrEmpty(fizzle)) LegendFx.Show(fizzle, shot.transform.position, Quaternion.identity, 0.6f, 1.5f, FxNear.Push);
        Unmake(shot.gameObject);
        count++;
      }
      return count;
    }

    internal static void Douse(Vector3 at, float wide, string steam)
    {
      float limit = wide * wide;
      Player local = Player.m_localPlayer;
      // The local player is put out too when standing within the radius.
      if (local != null && (local.transform.position - at).sqrMagnitude <= limit) Wet(local, steam);
      for (int i = Burning.Count - 1; i >= 0; i--)
      {
        Aoe area = Burning[i];
        if (area == null)
        {
          Burning.RemoveAt(i);
          continue;
        }
        if ((area.transform.position - at).sqrMagnitude > limit) continue;
        if (!Spilled(area, local)) continue;
        Burning.RemoveAt(i);
        if (!string.IsNullOrEmpty(steam)) LegendFx.Show(steam, area.transform.position, Quaternion.identity, 1f, 2f, FxNear.Push);
        Unmake(area.gameObject);
      }
      List<Character> hit = new List<Character>(16);
      if (local != null)
      {
        // Only characters this client owns are put out, matching the ownership rule used for shots
        // and areas.
        OdinsTwinBlades.Around(local, at + Vector3.up * 0.6f, wide, hit);
        foreach (Character one in hit)
        {
          ZNetView view = one.GetComponent<ZNetView>();
          if (view != null && view.IsValid() && view.IsOwner()) Wet(one, steam);
        }
      }
    }

    private static bool Spilled(Aoe area, Player local)
    {
      if (area == null || local == null || area.m_damage.m_fire <= 0f || area.m_ttl <= 0f || AreaOwner == null) return false;
      ZNetView view = area.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || !view.IsOwner()) return false;
      // Fire on building pieces, structures and fireplaces is never removed.
      if (area.GetComponentInParent<Piece>() != null || area.GetComponentInParent<WearNTear>() != null || area.GetComponentInParent<Fireplace>() != null) return false;
      Character owner = AreaOwner(area);
      return owner != null && !owner.IsPlayer() && BaseAI.IsEnemy(owner, local);
    }

    private static void Wet(Character who, string steam)
    {
      SEMan se = who != null ? who.GetSEMan() : null;
      // Does nothing unless the character is burning.
      if (se == null || !se.HaveStatusEffect(SEMan.s_statusEffectBurning)) return;
      se.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
      if (!string.IsNullOrEmpty(steam)) LegendFx.Show(steam, who.GetCenterPoint(), Quaternion.identity, 1f, 2f, FxNear.Push);
    }

    /// <summary>
    /// Every projectile is recorded as it wakes; once the list passes 384 entries, destroyed ones
    /// are pruned first.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Awake")]
    [HarmonyPostfix]
    private static void Launched(Projectile __instance)
    {
      if (__instance == null) return;
      if (Flying.Count > 384) Flying.RemoveAll(delegate (Projectile one) { return one == null; });
      Flying.Add(__instance);
    }

    /// <summary>
    /// Same as for projectiles, pruning destroyed areas once the list passes 256.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Awake")]
    [HarmonyPostfix]
    private static void Spread(Aoe __instance)
    {
      if (__instance == null) return;
      if (Burning.Count > 256) Burning.RemoveAll(delegate (Aoe one) { return one == null; });
      Burning.Add(__instance);
    }

    /// <summary>
    /// A secondary press with a loaded weapon fires flat calm and skips bracing. While braced,
    /// releasing or becoming unable ends the brace quietly, and moving breaks it with a message. A
    /// brace starts only while held, standing still (input under 0.2), on the ground and unloaded.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    [HarmonyPrefix]
    private static void Stirrup(Player __instance, Vector3 movedir, bool secondaryAttack, bool secondaryAttackHold)
    {
      ItemDrop.ItemData held;
      Legend legend;
      if (__instance == null || __instance != Player.m_localPlayer || !Mine(__instance, out held, out legend)) return;
      try
      {
        BraceAndCrank brace = Power<BraceAndCrank>(legend, "brace_and_crank");
        FlatCalm calm = Power<FlatCalm>(legend, "flat_calm");
        bool able = !__instance.IsDead() && !__instance.InDodge() && !__instance.IsAttached()
          && !__instance.IsSwimming() && !__instance.IsTeleporting() && !LegendKit.Busy(__instance);
        bool steady = able && !__instance.InAttack() && !__instance.IsStaggering();
        if (secondaryAttack && steady && calm != null && __instance.IsWeaponLoaded())
        {
          calm.Loose(__instance, held, legend);
          return;
        }
        if (brace == null) return;
        bool still = movedir.sqrMagnitude < 0.04f;
        if (brace.On)
        {
          if (!secondaryAttackHold || !able) brace.Let(__instance, null);
          else if (!still) brace.Let(__instance, "legend_hnikarr_brace_broken");
          return;
        }
        if (secondaryAttackHold && steady && still && !__instance.IsWeaponLoaded() && __instance.IsOnGround())
          brace.Hold(__instance);
      }
      catch (Exception e)
      {
        LegendKit.Warn("the stirrup slipped", e);
      }
    }

    /// <summary>
    /// Only the local player's energy projectiles, fired from the legend weapon currently held,
    /// reach the overthrow bolt.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    [HarmonyPostfix]
    private static void Fired(Projectile __instance, Character owner, Vector3 velocity, ItemDrop.ItemData item)
    {
      if (__instance == null || item == null || owner == null || owner != Player.m_localPlayer) return;
      if (!LegendEnergy.IsEnergy(__instance)) return;
      Player player = owner as Player;
      ItemDrop.ItemData held;
      Legend legend;
      if (!Mine(player, out held, out legend) || held != item) return;
      try
      {
        OverthrowBolt bolt = Power<OverthrowBolt>(legend, "overthrow_bolt");
        if (bolt != null) bolt.Loose(player, item, legend, __instance, velocity);
      }
      catch (Exception e)
      {
        LegendKit.Warn("the overthrow bolt misfired", e);
      }
    }

    /// <summary>
    /// As a prefix, this lets the brace see, and possibly change, a hit on the local player before
    /// it is applied.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPrefix]
    private static void Planted(Character __instance, HitData hit)
    {
      if (__instance == null || hit == null || __instance != Player.m_localPlayer) return;
      Legend legend;
      ItemDrop.ItemData held;
      if (!Mine(__instance as Player, out held, out legend)) return;
      BraceAndCrank brace = Power<BraceAndCrank>(legend, "brace_and_crank");
      if (brace != null) brace.Guarded(hit);
    }

    /// <summary>
    /// On spawn, clears the tracked shots and areas and the transient values, and makes each
    /// legend's brace, sight and hail forget their state.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    [HarmonyPostfix]
    private static void Woke()
    {
      _wind = null;
      _keyHeld = 0f;
      _saidReady = false;
      Glow = 0f;
      Spin = 0f;
      Flying.Clear();
      Burning.Clear();
      foreach (Legend legend in SupporterLegendaries.All)
      {
        BraceAndCrank brace = Power<BraceAndCrank>(legend, "brace_and_crank");
        if (brace != null) brace.Forget();
        Sighting sight = Power<Sighting>(legend, "sighting");
        if (sight != null) sight.Forget();
        CliffHail hail = Power<CliffHail>(legend, "cliff_hail");
        if (hail != null) hail.Forget();
      }
    }
  }
}
