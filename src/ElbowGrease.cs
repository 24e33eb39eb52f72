/*
 * Tracks a chain of landed blows and turns it into attack speed and bonus hits. Landed counts each
 * blow and restarts the count when more than Window seconds have passed since the previous one.
 * Every Every-th blow plays an effect on the foe and deals an extra hit built from LegendKit.Roll
 * with ShareOf. Faster turns the live count into a speed bonus of Step per blow, capped by MostOf,
 * and gives zero once the window has lapsed. MostOf and ShareOf blend base and grown values by
 * Telroria.Growth, and Forge clears the chain before building its text.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using CysaRa.Api;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Polishing charm: chained blows quicken the arm, and every few landings shine the foe with a bonus hit.</summary>
internal sealed class ElbowGrease
{
    /// <summary>
    /// Raised once per Every-th landing that has a foe.
    /// </summary>
    [UsedImplicitly] internal int Shines;

    internal float Window = 3f;
    internal float Step = 0.05f;
    internal float Most = 0.15f;
    internal float GrownMost = 0.25f;
    internal int Every = 4;
    internal float Share = 0.2f;
    internal float GrownShare = 0.8f;
    internal float Pvp = 0.5f;
    internal string Look = "vfx_HitSparks";
    internal Color Shine = new Color(1f, 1f, 0.95f, 1f);

    private int _blows;
    private float _lastAt;

    internal float MostOf(ItemDrop.ItemData item) =>
        Mathf.Lerp(Most, GrownMost, Telroria.Growth(item));

    internal float ShareOf(ItemDrop.ItemData item) =>
        Mathf.Lerp(Share, GrownShare, Telroria.Growth(item));

    /// <summary>The attack speed the chain adds right now, capped.</summary>
    internal float Faster(ItemDrop.ItemData item)
    {
        if (Time.time - _lastAt > Window)
        {
            return 0f;
        }
        // Example: 3 blows at Step 0.05 give 0.15; at growth 0 the cap is also 0.15, so a fourth
        // blow adds nothing more.
        return Mathf.Min(_blows * Step, MostOf(item));
    }

    internal void Forget()
    {
        _blows = 0;
        _lastAt = 0f;
    }

    /// <summary>Called once per landed blow. The Every-th shines the foe.</summary>
    internal void Landed(Player player, ItemDrop.ItemData item, Character foe)
    {
        // A gap longer than Window restarts the chain before this blow counts, so the blow after a
        // lapse becomes blow 1.
        if (Time.time - _lastAt > Window)
        {
            _blows = 0;
        }
        _lastAt = Time.time;
        _blows++;
        // Mathf.Max makes a zero or negative Every shine on every blow instead of dividing by
        // zero; with Every 4, blows 4, 8 and 12 shine.
        if (foe == null || _blows % Mathf.Max(1, Every) != 0)
        {
            return;
        }
        Shines++;
        Telroria.Look(Look, foe.GetCenterPoint(), scale: 0.6f, tint: Shine, glow: 0.5f);
        Telroria.Hit(player, item, foe,
            bite: Telroria.Bite(LegendKit.Roll(player, item, ShareOf(item)), mop: false),
            push: 10f, stagger: 1f, way: foe.transform.position - player.transform.position, pvp: Pvp);
    }

    internal string Forge()
    {
        Forget();
        return ", and a chain swings faster with every hit, the "
               + Every.ToString(CultureInfo.InvariantCulture)
               + "th landing a polish shine";
    }

    internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_telroria_grease",
        Mathf.RoundToInt(Step * 100f).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(MostOf(item) * 100f).ToString(CultureInfo.InvariantCulture),
        Every.ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture));
}
