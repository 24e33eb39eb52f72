/*
 * Applies the extra effects of complete sets for the local player only. A Player.Update postfix,
 * throttled to TickEvery, fires running sparks for eikthyr and heals a mosskin wearer who stands
 * still. Other postfixes heal on a successful block for elder, strike back at attackers for
 * bonemass and moder, burst flame at low health for fader, and add hunt speed. Slain handles the
 * kill effects. Timers are static fields compared with Time.time, and all damage goes through
 * Strike and Bite with the player as attacker.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The powers complete sets grant beyond plain numbers, dealt out by the local player.
/// </summary>
[HarmonyPatch]
internal static class LootSetsPowers
{
    /// How often the lingering effects are handed out. Four times a second is ample for a
    /// drain over a second or two, and it keeps the per-frame cost at one comparison.
    private const float TickEvery = 0.25f;

    /// <summary>
    /// Cooldown between spark bursts. It is only checked on ticks, so 0.75 works out to every third
    /// tick while running.
    /// </summary>
    private const float SparkEvery = 0.75f;
    private const float SparkReach = 3f;
    private const float SparkBite = 6f;

    /// <summary>
    /// Flat health healed on each successful block with the elder set.
    /// </summary>
    private const float RootHeal = 4f;

    private const float RotReach = 6f;
    private const float RotBite = 20f;

    private const float FrostReach = 5f;
    private const float FrostBite = 18f;

    private const float EmberReach = 4f;
    private const float EmberBite = 35f;

    /// <summary>
    /// Health fraction below which the fader flame can trigger, checked after each hit lands.
    /// </summary>
    private const float FlameBelow = 0.3f;
    /// <summary>
    /// Seconds between flame bursts.
    /// </summary>
    private const float FlameEvery = 60f;
    private const float FlameReach = 5f;
    private const float FlameBite = 70f;
    /// <summary>
    /// Fraction of max health healed by the flame.
    /// </summary>
    private const float FlameHeal = 0.2f;

    /// <summary>
    /// Seconds standing still before the mosskin heal starts.
    /// </summary>
    private const float StillAfter = 2f;
    /// <summary>
    /// Fraction of max health per second, applied each tick scaled by TickEvery. At 200 max health
    /// that is 200 × 0.02 × 0.25 = 1 health per tick.
    /// </summary>
    private const float StillHeal = 0.02f;

    private const float HuntFor = 6f;
    /// <summary>
    /// Added to the equipment movement modifier while the hunt window is open.
    /// </summary>
    private const float HuntSpeed = 0.15f;

    /// <summary>
    /// Fraction of max health healed per kill with the redone set.
    /// </summary>
    private const float RageHeal = 0.06f;

    private static float _nextTick;
    private static float _nextSpark;
    private static float _nextFlame;
    /// <summary>
    /// Seconds the player has held still. Any movement, attack or lack of sets resets it.
    /// </summary>
    private static float _stillFor;

    /// Until when the Hunt's speed boost lasts after a slain foe.
    private static float _huntUntil;
    /// <summary>
    /// Position at the previous tick, used to judge stillness.
    /// </summary>
    private static Vector3 _lastAt;

    /// The set is complete, and this player is the one wearing it.
    private static bool Wears(Player player, string id) => LootSets.Complete(player, id);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void Tick(Player __instance)
    {
        if (!LootSets.On || __instance == null || __instance != Player.m_localPlayer
            || __instance.IsDead())
        {
            return;
        }

        var now = Time.time;
        if (now < _nextTick)
        {
            return;
        }

        // The next tick is scheduled before any work, so an early return still keeps the spacing.
        _nextTick = now + TickEvery;
        var sets = LootSets.WornSets(__instance);
        // With no sets, _lastAt is not refreshed, so the next tick compares against an older
        // position.
        if (sets.Count == 0)
        {
            _stillFor = 0f;
            return;
        }

        // TryGetValue leaves the count at 0 when the set is not worn.
        sets.TryGetValue("eikthyr", out var storm);
        sets.TryGetValue("mosskin", out var mosskin);

        if (storm >= LootSets.Full && __instance.IsRunning() && now >= _nextSpark)
        {
            _nextSpark = now + SparkEvery;
            Sparks(__instance);
        }

        var at = __instance.transform.position;
        // A squared move under 0.0025, that is under 0.05 units since the last tick, without
        // attacking counts as standing still.
        var holding = (at - _lastAt).sqrMagnitude < 0.0025f && !__instance.InAttack();
        _lastAt = at;

        if (mosskin < LootSets.Full || !holding)
        {
            _stillFor = 0f;
            return;
        }

        // After eight still ticks, _stillFor reaches 2 and healing begins on that same tick.
        _stillFor += TickEvery;
        if (_stillFor >= StillAfter && __instance.GetHealth() < __instance.GetMaxHealth())
        {
            __instance.Heal(__instance.GetMaxHealth() * StillHeal * TickEvery, false);
        }
    }

    /// <summary>
    /// The visual effect plays only if at least one enemy was hit.
    /// </summary>
    private static void Sparks(Player player)
    {
        var hit = Strike(player, player.transform.position, SparkReach, HitData.DamageType.Lightning, SparkBite);
        if (hit > 0)
        {
            LegendFx.Show("fx_chainlightning_hit", player.transform.position, Quaternion.identity, 0.6f, 1f, FxNear.Ground);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static void RootsDrink(Humanoid __instance, bool __result)
    {
        // A false __result means the block failed, so no heal.
        if (!__result || !LootSets.On || __instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }

        var player = (Player)__instance;
        if (!player.IsDead() && Wears(player, "elder"))
        {
            player.Heal(RootHeal, true);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static void Struck(Character __instance, HitData hit)
    {
        // Runs on this client's copy of the damage call and acts only when the local player is the
        // one struck.
        if (!LootSets.On || hit == null || __instance == null || __instance != Player.m_localPlayer
            || __instance.IsDead())
        {
            return;
        }

        var player = (Player)__instance;
        var attacker = hit.GetAttacker();
        // Only a living enemy other than the player can be struck back, and its distance is taken
        // at the moment of the hit.
        if (attacker != null && attacker != player && !attacker.IsDead()
            && BaseAI.IsEnemy(player, attacker))
        {
            var gap = Vector3.Distance(attacker.transform.position, player.transform.position);

            if (gap <= RotReach && Wears(player, "bonemass"))
            {
                Bite(player, attacker, player.transform.position, HitData.DamageType.Poison, RotBite);
            }

            if (gap <= FrostReach && Wears(player, "moder"))
            {
                Bite(player, attacker, player.transform.position, HitData.DamageType.Frost, FrostBite);
                LegendFx.Show("fx_fenring_icenova", attacker.transform.position, Quaternion.identity, 0.4f, 1.5f, FxNear.Ground);
            }
        }

        // Not tied to the attacker. At 40 of 150 health, the fraction 0.27 is below 0.3 and the
        // burst fires, then waits 60 seconds.
        if (Time.time >= _nextFlame && player.GetHealthPercentage() < FlameBelow && Wears(player, "fader"))
        {
            _nextFlame = Time.time + FlameEvery;
            Strike(player, player.transform.position, FlameReach, HitData.DamageType.Fire, FlameBite);
            player.Heal(player.GetMaxHealth() * FlameHeal, true);
            LegendFx.Show("fx_fireball_staff_explosion", player.transform.position, Quaternion.identity, 1.2f, 2f, FxNear.Ground);
            player.Message(MessageHud.MessageType.Center, Loc.T("lset_flame"));
        }
    }

    /// Called when the player slays a foe: a fire burst where it fell, a burst of speed,
    /// or a heal, depending on the complete sets worn.
    internal static void Slain(Player player, Vector3 at)
    {
        if (!LootSets.On || player == null || player.IsDead())
        {
            return;
        }

        // Uses the raw counts from the shared buffer, not LootSets.Complete.
        var sets = LootSets.WornSets(player);
        if (sets.Count == 0)
        {
            return;
        }

        sets.TryGetValue("yagluth", out var ember);
        sets.TryGetValue("ulfarr", out var game);
        sets.TryGetValue("redone", out var god);

        if (ember >= LootSets.Full)
        {
            Strike(player, at, EmberReach, HitData.DamageType.Fire, EmberBite);
            LegendFx.Show("fx_fireball_staff_explosion", at, Quaternion.identity, 0.8f, 2f, FxNear.Ground);
        }

        if (game >= LootSets.Full)
        {
            // A new kill resets the window to six seconds from now; windows do not stack.
            _huntUntil = Time.time + HuntFor;
        }

        if (god >= LootSets.Full)
        {
            player.Heal(player.GetMaxHealth() * RageHeal, true);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    private static void HuntSpeedUp(Player __instance, ref float __result)
    {
        // _huntUntil starts at 0, so there is no boost until a kill with a complete ulfarr set.
        if (!LootSets.On || __instance == null || __instance != Player.m_localPlayer
            || Time.time >= _huntUntil)
        {
            return;
        }

        __result += HuntSpeed;
    }

    /// Damages every enemy that is not a player within reach, in the kind given, and returns
    /// how many were hit.
    private static int Strike(Player player, Vector3 at, float reach, HitData.DamageType kind, float amount)
    {
        // Targets are gathered first and damaged in a second pass, so damage that may kill happens
        // outside the loop over the game's character list.
        Near.Clear();
        foreach (var other in Character.GetAllCharacters())
        {
            if (other == null || other == player || other.IsPlayer() || other.IsDead())
            {
                continue;
            }

            if (!BaseAI.IsEnemy(player, other))
            {
                continue;
            }

            // Squared distances skip a square root: a reach of 3 compares against 9.
            if ((other.transform.position - at).sqrMagnitude > reach * reach)
            {
                continue;
            }

            Near.Add(other);
        }

        foreach (var other in Near)
        {
            Bite(player, other, at, kind, amount);
        }

        var count = Near.Count;
        Near.Clear();
        return count;
    }

    private static void Bite(Player player, Character target, Vector3 from, HitData.DamageType kind, float amount)
    {
        if (target == null || amount <= 0f)
        {
            return;
        }

        var hit = new HitData();
        // The raw amount is scaled by LootRarity.StrengthScale before being added as the given
        // damage kind.
        LootRarity.AddKind(ref hit.m_damage, LootRarity.KindIndex(kind), amount * LootRarity.StrengthScale);
        hit.m_point = target.GetCenterPoint();
        var away = target.transform.position - from;
        away.y = 0f;
        // The push is horizontal and points away from the origin. A target standing on the origin
        // takes the player's facing instead.
        hit.m_dir = away.sqrMagnitude > 0.001f ? away.normalized : player.transform.forward;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.SetAttacker(player);

        target.Damage(hit);
    }

    /// <summary>
    /// Scratch list reused by Strike, emptied before and after each use.
    /// </summary>
    private static readonly List<Character> Near = new List<Character>(16);
}
