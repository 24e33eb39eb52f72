/*
 * Implements two area powers that share Telroria.Near, Hit and Look. SpringCleaning.Try enforces a
 * growth-scaled cooldown, then either sweeps a ring around the wielder at once or, as the mop,
 * starts the Flood coroutine. Flood steps forward in 1.5 m slices, hitting each target once and
 * soaking it. SweepTheLeg.Sweep has no cooldown: the broom staggers targets within Reach inside a
 * forward fan, and the mop splashes a circle ahead and soaks it. Damage comes from LegendKit.Roll
 * with a growth-blended share, and players take the Pvp fraction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using CysaRa.Api;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The block-swing power: a gust ring around the broom, or a flood wave
/// rolling ahead of the mop.
/// </summary>
internal sealed class SpringCleaning
{
    /// <summary>
    /// Count successful broom sweeps and mop floods respectively.
    /// </summary>
    [UsedImplicitly] internal int Swept;
    [UsedImplicitly] internal int Floods;

    internal float Radius = 10f;
    internal float Share = 0.3f;
    internal float GrownShare = 0.6f;
    internal float Push = 60f;
    internal float Cooldown = 30f;
    internal float GrownCooldown = 18f;
    internal float Reach = 12f;
    internal float Lane = 4f;
    internal float Slow = 0.3f;
    internal float Pvp = 0.5f;
    internal string Look = "vfx_stonegolem_attack_hit";
    internal string Sound = "sfx_frozenking_frozentwirl_wind";
    internal string Wash = "fx_WaterImpact_Big";
    internal string WashSound = "sfx_ship_waterimpact";
    internal Color Dust = new Color(0.82f, 0.8f, 0.76f, 1f);
    internal Color Water = new Color(0.75f, 0.86f, 0.95f, 1f);

    /// <summary>
    /// Time.time from which Try may fire again; 0 after Forget means ready at once.
    /// </summary>
    private float _readyAt;

    internal float ShareOf(ItemDrop.ItemData item) =>
        Mathf.Lerp(Share, GrownShare, Telroria.Growth(item));

    /// <summary>
    /// Example: growth 0.5 gives 24 s, halfway between 30 and 18.
    /// </summary>
    internal float CooldownOf(ItemDrop.ItemData item) =>
        Mathf.Lerp(Cooldown, GrownCooldown, Telroria.Growth(item));

    internal void Forget() => _readyAt = 0f;

    /// <summary>
    /// The swing while blocking: a gust ring around the broom, or as the mop
    /// a wash rolling ahead. Returns false while on cooldown.
    /// </summary>
    internal bool Try(Player player, ItemDrop.ItemData item, bool mop)
    {
        if (player == null || item == null || player.IsDead() || Time.time < _readyAt)
        {
            return false;
        }
        // The cooldown is set before the effect runs, so a throw inside Sweep still uses it up.
        _readyAt = Time.time + CooldownOf(item);
        if (mop)
        {
            Floods++;
            // The flood plays out over several frames through Supporters.Run while Try returns
            // true at once.
            Supporters.Run(Flood(player, item));
        }
        else
        {
            Swept++;
            Sweep(player, item);
        }
        return true;
    }

    private void Sweep(Player player, ItemDrop.ItemData item)
    {
        Vector3 at = player.transform.position;
        OdinsTwinBlades.Show(Sound, at);
        // Twelve dust effects at 30° steps on a ring at 55% of Radius, 5.5 m with Radius 10.
        for (int i = 0; i < 12; i++)
        {
            float ang = Mathf.PI * 2f * i / 12f;
            Telroria.Look(Look, LegendKit.Ground(at + new Vector3(
                Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Radius * 0.55f),
                scale: 0.45f, tint: Dust, glow: 0f);
        }
        LegendKit.Say(player, "legend_telroria_spring_cleaning");
        float share = ShareOf(item);
        // Near already filters to fair targets; each is pushed away from where the wielder stood.
        foreach (Character who in Telroria.Near(player, at, Radius))
        {
            Telroria.Hit(player, item, who,
                bite: Telroria.Bite(LegendKit.Roll(player, item, share), mop: false),
                push: Push, stagger: 1.5f, way: who.transform.position - at, pvp: Pvp);
        }
    }

    private IEnumerator Flood(Player player, ItemDrop.ItemData item)
    {
        // Start and direction are taken once, so the wave keeps its line if the wielder turns or
        // moves.
        Vector3 start = player.transform.position;
        Vector3 way = player.transform.forward;
        way.y = 0f;
        // Forward is flattened; if almost nothing is left (length² under 0.01), world forward is
        // used instead.
        way = way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized;
        Vector3 side = Vector3.Cross(Vector3.up, way);
        OdinsTwinBlades.Show(WashSound, start);
        LegendKit.Say(player, "legend_telroria_mop_flood");
        // The hit circles of neighbouring steps overlap, so this set keeps anyone from being hit
        // twice.
        var struck = new HashSet<Character>();
        float share = ShareOf(item);
        // Example: Reach 12 / 1.5 gives 8 steps, from 1.5 m out to 12 m; never fewer than 2.
        int steps = Mathf.Max(2, Mathf.RoundToInt(Reach / 1.5f));
        for (int i = 1; i <= steps; i++)
        {
            if (player == null || player.IsDead())
            {
                yield break;
            }
            try
            {
                Vector3 at = LegendKit.Ground(start + way * (i * 1.5f));
                for (int side_ = -1; side_ <= 1; side_++)
                {
                    // Three effects per step across the lane, at −40%, 0 and +40% of Lane to the
                    // side.
                    Telroria.Look(Wash, at + side * (side_ * Lane * 0.4f),
                        scale: 0.35f, tint: Water, glow: 0f);
                }
                // Each step hits a circle of half the Lane, 2 m with Lane 4, around the step
                // point.
                foreach (Character who in Telroria.Near(player, at, Lane * 0.5f))
                {
                    if (!struck.Add(who))
                    {
                        continue;
                    }
                    Telroria.Hit(player, item, who,
                        bite: Telroria.Cold(LegendKit.Roll(player, item, share)),
                        push: Push * 0.5f, stagger: 0.8f, way: way, pvp: Pvp);
                    Telroria.Soak(who);
                }
            }
            catch (Exception e)
            {
                LegendKit.Warn("the mop flood ran dry", e);
                yield break;
            }
            // Each step waits 0.06 s, so 8 steps take about half a second.
            yield return new WaitForSeconds(0.06f);
        }
    }

    internal string Forge()
    {
        // Clears the cooldown before returning the text.
        Forget();
        return ", and block with attack sends a gust ring "
               + Radius.ToString("0", CultureInfo.InvariantCulture)
               + " m out, or as the mop a wash wave that soaks and slows";
    }

    internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_telroria_spring",
        Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(CooldownOf(item)).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Reach).ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// The secondary's sweep: the broom staggers everything in a fan in front,
/// the mop splashes a soaking wash a step ahead.
/// </summary>
internal sealed class SweepTheLeg
{
    [UsedImplicitly] internal int Swept;

    internal float Reach = 3f;
    internal float Angle = 120f;
    internal float Splash = 4f;
    internal float Share = 0.2f;
    internal float GrownShare = 0.8f;
    internal float Push = 30f;
    internal float Pvp = 0.5f;
    internal string Look = "vfx_stonegolem_attack_hit";
    internal string Sound = "sfx_stonegolem_attack_wosh";
    internal string Wash = "vfx_MeadSplash";
    internal string WashSound = "sfx_ship_waterimpact";
    internal Color Dust = new Color(0.82f, 0.8f, 0.76f, 1f);
    internal Color Water = new Color(0.8f, 0.9f, 1f, 1f);

    internal float ShareOf(ItemDrop.ItemData item) =>
        Mathf.Lerp(Share, GrownShare, Telroria.Growth(item));

    internal void Sweep(Player player, ItemDrop.ItemData item, bool mop)
    {
        if (player == null || item == null || player.IsDead())
        {
            return;
        }
        Swept++;
        Vector3 at = player.transform.position;
        Vector3 way = player.transform.forward;
        way.y = 0f;
        // Flattened like Flood's direction, with the same world-forward fallback.
        way = way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized;
        float share = ShareOf(item);
        if (mop)
        {
            // The splash centres 1.6 m ahead; everyone within Splash of that point is hit, soaked
            // and pushed away from it.
            Vector3 dot = LegendKit.Ground(at + way * 1.6f);
            OdinsTwinBlades.Show(WashSound, dot);
            for (int i = 0; i < 8; i++)
            {
                float ang = Mathf.PI * 2f * i / 8f;
                Telroria.Look(Wash, dot + new Vector3(
                    Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Splash * 0.5f,
                    scale: 0.5f, tint: Water, glow: 0f);
            }
            foreach (Character who in Telroria.Near(player, dot, Splash))
            {
                Telroria.Hit(player, item, who,
                    bite: Telroria.Bite(LegendKit.Roll(player, item, share), mop: true),
                    push: Push, stagger: 0.8f, way: who.transform.position - dot, pvp: Pvp);
                Telroria.Soak(who);
            }
            return;
        }
        OdinsTwinBlades.Show(Sound, at);
        // Five dust effects spread across the fan: with Angle 120 at −60, −30, 0, 30 and 60
        // degrees, 70% of Reach out.
        for (int i = 0; i < 5; i++)
        {
            float half = Mathf.Lerp(-Angle * 0.5f, Angle * 0.5f, i / 4f);
            Telroria.Look(Look, LegendKit.Ground(at
                + Quaternion.AngleAxis(half, Vector3.up) * way * Reach * 0.7f),
                scale: 0.3f, tint: Dust, glow: 0f);
        }
        foreach (Character who in Telroria.Near(player, at, Reach))
        {
            Vector3 to = who.transform.position - at;
            to.y = 0f;
            // Targets within 0.6 m pass whatever their angle; others must lie within half of Angle
            // from forward, 60° each side with Angle 120.
            if (to.magnitude > 0.6f && Vector3.Angle(way, to) > Angle * 0.5f)
            {
                continue;
            }
            // The broom sweep has no push, only stagger 2, which Hit caps at 1 for players and
            // bosses.
            Telroria.Hit(player, item, who,
                bite: Telroria.Bite(LegendKit.Roll(player, item, share), mop: false),
                push: 0f, stagger: 2f, way: to, pvp: Pvp);
        }
    }

    internal string Forge() =>
        ", and the secondary sweeps the leg and staggers, or as the mop wrings out a splash "
        + Splash.ToString("0", CultureInfo.InvariantCulture) + " m wide";

    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_telroria_sweep",
            Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item))
                .ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Splash).ToString(CultureInfo.InvariantCulture));
}
