/*
 * Runs a timed group heal. Pour starts it only when the player is alive and no brew is running; it
 * sets the end time, grants Stamina and hands the Steep coroutine to Supporters.Run. Steep ticks
 * once a second for about Lasts seconds. Each tick heals the wielder, players that PowerApi.CanHit
 * refuses, and tamed characters within Radius by an equal slice of HealOf times their max health.
 * Pouring reads the shared end time, so a second pour is refused until the first ends; Forget
 * clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using JetBrains.Annotations;
using CysaRa.Api;
using CysaRa.Content;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content;

/// <summary>Brewing power: a full bar held on the form key pours tea that heals the wielder, friends and tames near over time.</summary>
internal sealed class TeaTime
{
    /// <summary>
    /// Raised only after Pour passes its checks.
    /// </summary>
    [UsedImplicitly] internal int Cups;

    internal float Hold = 0.8f;
    internal float Radius = 10f;
    internal float Lasts = 6f;
    internal float Heal = 0.3f;
    internal float GrownHeal = 0.5f;
    internal float Stamina = 20f;
    internal string Gather = "fx_DvergerMage_Support_start";
    internal string Look = "vfx_Potion_health_medium";
    internal string Sound = "sfx_dverger_heal_finish";
    internal Color Tint = new Color(0.95f, 0.88f, 0.7f, 1f);
    internal float Glow = 0.5f;

    private float _until;

    /// <summary>
    /// True until Lasts seconds after the last pour; after Forget it is false, since Time.time is
    /// never below zero.
    /// </summary>
    internal bool Pouring => Time.time < _until;

    internal float HealOf(ItemDrop.ItemData item) =>
        Mathf.Lerp(Heal, GrownHeal, Telroria.Growth(item));

    internal void Forget() => _until = 0f;

    /// <summary>The key let go on a full bar with the form key: the brew starts.</summary>
    internal bool Pour(Player player, ItemDrop.ItemData item)
    {
        // A running brew makes this return false, so Telroria.Charge spends no charge on a second
        // pour mid-brew.
        if (player == null || item == null || player.IsDead() || Pouring)
        {
            return false;
        }
        _until = Time.time + Lasts;
        Cups++;
        LegendKit.Shout(player, "legend_telroria_tea_time");
        OdinsTwinBlades.Show(Sound, player.GetCenterPoint());
        Telroria.Look(Gather, player.transform.position, scale: 0.8f, tint: Tint,
            glow: Glow);
        player.AddStamina(Stamina);
        Supporters.Run(Steep(player, item));
        return true;
    }

    private IEnumerator Steep(Player player, ItemDrop.ItemData item)
    {
        // The share is read once at the start, so growth changing mid-brew does not alter the
        // heal.
        float share = HealOf(item);
        // One tick per second: Lasts 6 gives 6 ticks; a Lasts of 0.4 rounds to 0 and is raised to
        // 1.
        int ticks = Mathf.Max(1, Mathf.RoundToInt(Lasts));
        var steep = new WaitForSeconds(1f);
        for (int t = 0; t < ticks; t++)
        {
            if (player == null || player.IsDead())
            {
                yield break;
            }
            try
            {
                // The centre is re-read each tick, so the heal area follows the wielder as they
                // move.
                Vector3 at = player.transform.position;
                // Each healed character gets Round(max health × share / ticks) per tick: max
                // health 200, share 0.3 and 6 ticks give 10 per tick, 60 in all.
                foreach (Character who in Character.GetAllCharacters())
                {
                    if (who == null || who.IsDead())
                    {
                        continue;
                    }
                    if ((who.transform.position - at).sqrMagnitude > Radius * Radius)
                    {
                        continue;
                    }
                    // Kept for healing: the wielder, players the power may not hit, and tamed
                    // characters; all others are skipped.
                    if (who != player && !(who.IsPlayer() && !PowerApi.CanHit(
                            player, who, hitPlayers: true)) && !who.IsTamed())
                    {
                        continue;
                    }
                    // Each heal shows its own number.
                    who.Heal(Mathf.Round(who.GetMaxHealth() * share / ticks),
                        showText: true);
                    // Effects only on even ticks (0, 2, 4 of 6), which halves how many are
                    // spawned.
                    if (t % 2 == 0)
                    {
                        Telroria.Look(Look, who.transform.position, scale: 0.6f,
                            tint: Tint, glow: 0f);
                    }
                }
            }
            catch (Exception e)
            {
                // A throw ends the heal early; Pouring still stays true until its end time.
                LegendKit.Warn("the tea went cold", e);
                yield break;
            }
            yield return steep;
        }
    }

    internal string Forge()
    {
        Forget();
        return ", and a full bar held on the form key plants the broom for tea: everyone near heals over "
               + Lasts.ToString("0", CultureInfo.InvariantCulture) + " s";
    }

    internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_telroria_tea",
        Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(HealOf(item) * 100f).ToString(CultureInfo.InvariantCulture),
        Lasts.ToString("0", CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
}
