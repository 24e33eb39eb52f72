/*
 * Wires the weapon's powers into the game through Harmony patches. Held recognises the weapon by
 * its drop prefab name and returns its legend, whose powers are fetched by key, and each power is
 * triggered only after LegendWaking.Opens allows it. The attack-trigger prefix routes swings to
 * SweepTheLeg, SpringCleaning or SoapBubble; the Damage prefix and postfix add push and count one
 * landing per attack for ElbowGrease; an animator postfix applies its speed bonus; Tick drives the
 * hold-to-pour charge for TeaTime. The hold and landing fields are shared by these paths and reset
 * on death or when the player is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using JetBrains.Annotations;
using CysaRa.Api;
using CysaRa.Content;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content;

/// <summary>
/// Harmony applies every prefix and postfix below to the named game methods; they run for every
/// character, so each narrows to the local player before acting.
/// </summary>
[HarmonyPatch]
internal static class Telroria
{
    /// <summary>The prefab the supporter mints the mop under.</summary>
    internal const string Prefab = "MP_Legend_Telroria";
    /// <summary>
    /// The key LegendHold tracks this weapon's hold under; Gate and Loosed must both receive the
    /// same name.
    /// </summary>
    private const string HoldName = "Telroria";

    // The attack whose landing was last counted, so one swing counts once.
    private static Attack _lastLanded;
    /// <summary>
    /// Seconds the pour key has been held in the current charge, grown by Time.deltaTime in Charge.
    /// </summary>
    private static float _held;
    /// <summary>
    /// Set once _held reaches the brew's Hold; only a release after that point pours.
    /// </summary>
    private static bool _gathered;
    /// <summary>
    /// True while Hit runs its own Strike, so the Damage patches neither add push nor count a
    /// landing for a power's hit.
    /// </summary>
    private static bool _quiet;

    /// <summary>
    /// Harmony field accessors for private game fields; every use below tests the accessor for null
    /// first.
    /// </summary>
    [UsedImplicitly] private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
    [UsedImplicitly] private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
    [UsedImplicitly] private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
    [UsedImplicitly] private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary = SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");

    /// <summary>
    /// Landings Struck accepted: one per current attack, while hits with no current attack each
    /// count.
    /// </summary>
    internal static int Melee;

    /// <summary>
    /// Zero for no item, otherwise LegendGrowth.Grown held to 0..1, the blend factor every ShareOf,
    /// CooldownOf, HealOf and MostOf lerps with.
    /// </summary>
    internal static float Growth(ItemDrop.ItemData item) =>
        item == null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));

    /// <summary>Part bite, part chill: a frosted blade on the blunt mop or broom.</summary>
    internal static HitData.DamageTypes Bite(float amount, bool mop) => new()
    {
        m_blunt = amount * (mop ? 0.6f : 0.7f),
        m_frost = amount * (mop ? 0.4f : 0.3f)
    };

    /// <summary>Mostly chill, a little blunt.</summary>
    internal static HitData.DamageTypes Cold(float amount) => new()
    {
        m_blunt = amount * 0.3f,
        m_frost = amount * 0.7f
    };

    /// <summary>
    /// Fetches a power's state object from the legend by its key; every caller treats null as the
    /// power being absent.
    /// </summary>
    private static T Power<T>(Legend legend, string name) where T : class =>
        LegendLibrary.StateOf<T>(legend, name);

    /// <summary>Ours by prefab, wherever the weapon came from.</summary>
    internal static bool Ours(ItemDrop.ItemData held) =>
        held != null && held.m_dropPrefab != null && held.m_dropPrefab.name == Prefab;

    /// <summary>Whether the legend is in its greater form, the mop.</summary>
    internal static bool Mop(Legend legend) => legend != null && LegendForms.GreaterOf(legend);

    /// <summary>The held supporter weapon and its legend, if this is our arm.</summary>
    internal static Legend Held(Player player, out ItemDrop.ItemData held)
    {
        // A null player gives a null weapon; a weapon that is not ours still comes back in held,
        // but with a null legend.
        held = player != null ? player.GetCurrentWeapon() : null;
        return Ours(held) ? SupporterLegendaries.Of(held) : null;
    }

    /// <summary>True when the arm in hand is ours, whatever its strength.</summary>
    internal static bool Holds(Player player) => Held(player, out _) != null;

    /// <summary>
    /// May this power land on them: non-players go by the foe check, players
    /// by the power gate.
    /// </summary>
    internal static bool Fair(Player player, Character who)
    {
        // Null, dead and self targets are never fair, so area powers centred on the wielder never
        // strike the wielder.
        if (player == null || who == null || who == player || who.IsDead())
        {
            return false;
        }
        if (!who.IsPlayer())
        {
            return LegendPowers.Foe(player, who);
        }
        return PowerApi.CanHit(player, who, hitPlayers: true);
    }

    /// <summary>The fair targets within a radius of a point.</summary>
    internal static List<Character> Near(Player player, Vector3 at, float radius)
    {
        // The radius is compared squared to skip square roots; a fresh list is built on each call.
        var near = new List<Character>(16);
        float reach = radius * radius;
        foreach (Character who in Character.GetAllCharacters())
        {
            if (who == null || (who.transform.position - at).sqrMagnitude > reach)
            {
                continue;
            }
            if (Fair(player, who))
            {
                near.Add(who);
            }
        }
        return near;
    }

    /// <summary>One tinted effect at a point, skipped when effects are off.</summary>
    internal static void Look(string look, Vector3 at, float scale, Color tint, float glow)
    {
        // An empty effect name or LegendFx.Blind returns before anything spawns.
        if (string.IsNullOrEmpty(look) || LegendFx.Blind)
        {
            return;
        }
        GameObject fx = LegendFx.Show(look, at, Quaternion.identity, LegendFx.Big(scale * 0.8f, scale), 2.5f, FxNear.Push);
        // Tint is applied only with positive glow; callers pass glow 0 for untinted effects.
        if (fx != null && glow > 0f)
        {
            LegendKit.Drench(fx, tint, glow);
        }
    }

    /// <summary>The mop soaks what it touches with the Wet status effect.</summary>
    internal static void Soak(Character who)
    {
        if (who == null || who.IsDead())
        {
            return;
        }
        try
        {
            // The Wet effect is found by the stable hash of its name; a missing SEMan is skipped
            // by ?. and any throw is logged, not raised.
            who.GetSEMan()?.AddStatusEffect("Wet".GetStableHashCode(), true);
        }
        catch (Exception e)
        {
            LegendKit.Warn("the mop could not soak them", e);
        }
    }

    /// <summary>One-foe hit, scaled on players and kept out of this class's own damage patches.</summary>
    internal static void Hit(Player player, ItemDrop.ItemData item, Character who,
        HitData.DamageTypes bite, float push, float stagger, Vector3 way, float pvp)
    {
        if (player == null || item == null || who == null || who.IsDead())
        {
            return;
        }
        // Example: with pvp 0.5 a player takes half damage and half push; non-players take both in
        // full.
        float share = who.IsPlayer() ? pvp : 1f;
        bite.Modify(share);
        // Saved and restored in finally, so the flag clears even if Strike throws, and a nested
        // Hit leaves it set for the outer call.
        bool wasQuiet = _quiet;
        _quiet = true;
        try
        {
            // Players and bosses take at most 1 stagger, so SweepTheLeg's 2 becomes 1 for them.
            JarlPowers.Strike(player, item, who, bite,
                push: push * share,
                stagger: who.IsPlayer() || who.IsBoss() ? Mathf.Min(1f, stagger) : stagger,
                away: way);
        }
        finally
        {
            _quiet = wasQuiet;
        }
    }

    internal static bool Claims(Player player)
    {
        // Only the local player with a filled LegendCharge and a held legend that has a tea_time
        // power claims the key.
        if (player == null || player != Player.m_localPlayer || !LegendCharge.Filled)
        {
            return false;
        }
        return Power<TeaTime>(Held(player, out _), "tea_time") != null;
    }

    internal static void Forget()
    {
        _held = 0f;
        _gathered = false;
        _lastLanded = null;
    }

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        // Returns at once when no charge is under way and the weapon is not in hand; a charge in
        // progress keeps ticking after the weapon leaves the hand, so it is reset below.
        if (player == null || (_held <= 0f && !Holds(player)))
        {
            return;
        }
        try
        {
            // Dying mid-hold ends it.
            if (player.IsDead())
            {
                Forget();
                return;
            }
            TeaTime tea = Power<TeaTime>(Held(player, out ItemDrop.ItemData held), "tea_time");
            // A missing or unopened tea power drops the charge without pouring or spending.
            if (tea == null || !LegendWaking.Opens(held, (int)LegendPower.TeaTime))
            {
                _held = 0f;
                _gathered = false;
                return;
            }
            Charge(player, held, tea);
        }
        catch (Exception e)
        {
            LegendKit.Warn("the tea tray tipped", e);
        }
    }

    /// <summary>
    /// The pour's bookkeeping: while the key holds on a free tray the meter climbs and
    /// the ready gather starts once there; the key's release pours and spends, anything
    /// else cancels.
    /// </summary>
    private static void Charge(Player player, ItemDrop.ItemData held, TeaTime tea)
    {
        // Attacking, swimming, teleporting, staggering, LegendKit.Busy or a running brew all make
        // the tray not free.
        bool free = !player.InAttack() && !player.IsDead()
                    && !player.IsSwimming() && !player.IsTeleporting()
                    && !player.IsStaggering() && !LegendKit.Busy(player)
                    && !tea.Pouring;
        // While Gate passes, time adds up; the gather plays once when _held first reaches Hold
        // (0.8 s as set), then holding on changes nothing.
        if (LegendHold.Gate(player, HoldName, free, ready: true))
        {
            _held += Time.deltaTime;
            if (!_gathered && _held >= tea.Hold)
            {
                _gathered = true;
                Telroria.Look(tea.Gather, player.transform.position, scale: 0.8f,
                    tint: tea.Tint, glow: tea.Glow);
                LegendKit.Say(player, "legend_telroria_tea_gather");
            }
            return;
        }
        // Once Gate stops passing, a release before the gather, or LegendHold.Key() still true,
        // drops the charge without pouring.
        if (!_gathered || LegendHold.Key())
        {
            _held = 0f;
            _gathered = false;
            return;
        }
        // Counters reset before Pour, so a refused pour leaves no charge; Loosed is told the
        // outcome and the bar is spent only on success.
        _held = 0f;
        _gathered = false;
        bool poured = tea.Pour(player, held);
        LegendHold.Loosed(HoldName, poured);
        if (poured)
        {
            LegendCharge.Spend();
        }
    }

    // ——— melee wiring ———————————————————————————————————————————————————

    private static bool Blocking() => Keys.Button("Block") || Keys.Button("JoyBlock");
    /// <summary>
    /// Runs before Attack.OnAttackTrigger; projectile attacks and other characters' attacks are
    /// ignored.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static void Trigger(Attack __instance)
    {
        if (__instance == null || AttackOwner == null || AttackWeapon == null
            || __instance.m_attackType == Attack.AttackType.Projectile)
        {
            return;
        }
        Humanoid owner = AttackOwner(__instance);
        if (owner == null || owner != Player.m_localPlayer)
        {
            return;
        }
        // The attack's weapon must be the held one, so a swing with any other item triggers
        // nothing.
        if (!(owner is Player player) || Held(player, out ItemDrop.ItemData held) is not { } legend
            || AttackWeapon(__instance) != held)
        {
            return;
        }
        try
        {
            bool mop = Mop(legend);
            // Sweep the Leg takes the secondary.
            if (Secondary != null && Secondary(player))
            {
                // The secondary always returns here, so it never also triggers the block gust or
                // the bubble.
                SweepTheLeg kick = Power<SweepTheLeg>(legend, "sweep_the_leg");
                if (kick != null && LegendWaking.Opens(held, (int)LegendPower.SweepTheLeg))
                {
                    kick.Sweep(player, held, mop);
                }
                return;
            }
            // A swing while blocking: a gust ring or, as the mop, a flood wave.
            if (Blocking())
            {
                // Only a successful Try ends the swing here; on cooldown it falls through to the
                // bubble.
                SpringCleaning spring = Power<SpringCleaning>(legend, "spring_cleaning");
                if (spring != null && LegendWaking.Opens(held, (int)LegendPower.SpringCleaning)
                    && spring.Try(player, held, mop))
                {
                    return;
                }
            }
            // Soap Bubble answers every other swing.
            SoapBubble bubble = Power<SoapBubble>(legend, "soap_bubble");
            if (bubble != null && LegendWaking.Opens(held, (int)LegendPower.SoapBubble))
            {
                bubble.Swing(player, held, mop);
            }
        }
        catch (Exception e)
        {
            LegendKit.Warn("the broom slipped", e);
        }
    }

    // A charmed arm swings faster: the animator runs quicker for the chain's landings.
    [HarmonyPostfix, HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
    private static void Quicker(Character ___m_character, Animator ___m_animator)
    {
        // Multiplies the animator speed after Speed sets it, only for the local player mid-attack;
        // Example: a bonus of 0.15 makes speed ×1.15.
        if (___m_animator == null || ___m_character == null
            || ___m_character != Player.m_localPlayer || !___m_character.InAttack())
        {
            return;
        }
        try
        {
            ElbowGrease grease = Power<ElbowGrease>(
                Held(Player.m_localPlayer, out ItemDrop.ItemData held), "elbow_grease");
            if (grease == null || !LegendWaking.Opens(held, (int)LegendPower.ElbowGrease))
            {
                return;
            }
            float buzz = grease.Faster(held);
            if (buzz > 0f)
            {
                ___m_animator.speed *= 1f + buzz;
            }
        }
        catch (Exception e)
        {
            LegendKit.Warn("the elbow grease dried", e);
        }
    }

    /// <summary>
    /// __state records whether the target was alive before the hit; the postfix reads it so only
    /// landings on live targets count.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void Weigh(Character __instance, HitData hit, out bool __state)
    {
        __state = false;
        if (__instance == null || hit == null || __instance.IsDead())
        {
            return;
        }
        Player player = Player.m_localPlayer;
        // Only hits GameAccess.ByLocal credits to the local player, on someone other than the
        // player.
        if (player == null || __instance == player || !GameAccess.ByLocal(hit, player))
        {
            return;
        }
        try
        {
            if (Held(player, out ItemDrop.ItemData held) is not { } legend)
            {
                return;
            }
            // Set before the push step, so a throw there still lets the postfix count the landing.
            __state = __instance.GetHealth() > 0f;
            // Swept off their feet pushes harder, half as much on players.
            SweptOffFeet push = Power<SweptOffFeet>(legend, "swept_off_their_feet");
            // Example: Push 0.2 scales push force by 1.2 on creatures and by 1.1 on players; power
            // hits are skipped through _quiet.
            if (push != null && !_quiet && Fair(player, __instance))
            {
                hit.m_pushForce *= 1f + push.Push * (__instance.IsPlayer() ? 0.5f : 1f);
            }
        }
        catch (Exception e)
        {
            LegendKit.Warn("the broom missed its footing", e);
        }
    }

    /// <summary>
    /// Harmony passes in the prefix's __state; ranged hits, power hits and targets that were not
    /// alive before the hit are skipped.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void Struck(Character __instance, HitData hit, bool __state)
    {
        if (!__state || __instance == null || hit == null || _quiet || hit.m_ranged)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        try
        {
            if (Held(player, out ItemDrop.ItemData held) is not { } legend || !Fair(player, __instance))
            {
                return;
            }
            // One attack striking several targets counts once; with no current attack winding is
            // null and each hit counts.
            Attack winding = CurrentAttack != null ? CurrentAttack(player) : null;
            if (winding != null && winding == _lastLanded)
            {
                return;
            }
            _lastLanded = winding;
            Melee++;
            // Only landings that passed the checks above reach the chain, so one swing adds one
            // blow.
            ElbowGrease grease = Power<ElbowGrease>(legend, "elbow_grease");
            if (grease != null && LegendWaking.Opens(held, (int)LegendPower.ElbowGrease))
            {
                grease.Landed(player, held, __instance);
            }
        }
        catch (Exception e)
        {
            LegendKit.Warn("the chain of chores broke", e);
        }
    }

    // ——— lifespan —————————————————————————————————————————————————————

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnDeath), [])]
    private static void Fallen(Player __instance)
    {
        // On the local player's death, clears the shared hold state and every supporter legend's
        // tea and chain; SpringCleaning's cooldown is left as is.
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Forget();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<TeaTime>(legend, "tea_time")?.Forget();
                Power<ElbowGrease>(legend, "elbow_grease")?.Forget();
            }
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
    private static void Leaving(Player __instance)
    {
        // Before the local player is destroyed, clears all that Fallen does plus the SoapBubble
        // and SpringCleaning state of every supporter legend.
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Forget();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<SoapBubble>(legend, "soap_bubble")?.Forget();
                Power<SpringCleaning>(legend, "spring_cleaning")?.Forget();
                Power<ElbowGrease>(legend, "elbow_grease")?.Forget();
                Power<TeaTime>(legend, "tea_time")?.Forget();
            }
        }
    }
}
