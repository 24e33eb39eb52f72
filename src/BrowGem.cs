using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>For a while after it kindles, hits gain a bonus share that grows with the item.</summary>
internal sealed class BrowGem
{
    internal float Lasts = 6f;
    internal float Bonus = 0.1f;
    internal float GrownBonus = 0.25f;

    internal string Look = "vfx_HitSparks";

    /// <summary>
    /// Growth goes to Mathf.Lerp, which clamps t to 0–1. Growth 0.5 gives 0.1 + 0.15 × 0.5 = 0.175.
    /// </summary>
    internal float BonusOf(float growth) => Mathf.Lerp(Bonus, GrownBonus, growth);

    /// <summary>Weapon readout: how long it lasts, and the bonus at the item's growth.</summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = DalretorSet.Growth(item);
        // The bonus is shown in percent. At full growth 0.25 × 100 gives 25.
        return Loc.T("legend_power_dalretor_gem", Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(BonusOf(growth) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>Struck below a share of health, a ring of fire bursts out, healing the survivors.</summary>
internal sealed class CoiledWyrm
{
    /// <summary>
    /// Below is a fraction of health. It is shown as Mathf.RoundToInt(0.35 × 100) = 35 percent.
    /// </summary>
    internal float Below = 0.35f;
    internal float Heal = 0.1f;
    internal float GrownHeal = 0.25f;
    internal float Radius = 5f;
    internal float GrownRadius = 8f;

    internal float Spirit = 30f;
    internal float GrownSpirit = 120f;

    internal float Push = 60f;
    internal float Cooldown = 120f;
    /// <summary>
    /// The grown cooldown is lower than the base, so growth shortens it. Growth 0.5 gives Lerp(120,
    /// 90) = 105.
    /// </summary>
    internal float GrownCooldown = 90f;

    internal string Look = "fx_fireskeleton_nova";
    internal string Sound = "sfx_dragon_alerted";
    internal float Pvp = 0.5f;

    internal float HealOf(float growth) => Mathf.Lerp(Heal, GrownHeal, growth);
    internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);
    internal float SpiritOf(float growth) => Mathf.Lerp(Spirit, GrownSpirit, growth);
    internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

    /// <summary>Weapon readout: the threshold, the spirit, the radius, the heal and the cooldown at the item's growth.</summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = DalretorSet.Growth(item);
        return Loc.T("legend_power_dalretor_coil", Mathf.RoundToInt(Below * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(SpiritOf(growth)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(HealOf(growth) * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>A hit lashes out with burning claws, with a reach of their own over the weapon's.</summary>
internal sealed class TalonStep
{
    internal int Claws = 3;
    internal float Length = 2f;
    internal float Lasts = 3f;
    internal float Fire = 15f;
    internal float GrownFire = 60f;
    internal float Cooldown = 4f;
    internal float GrownCooldown = 2f;

    internal string Look = "fx_fireskeleton_nova";
    internal float Pvp = 0.5f;

    internal float FireOf(float growth) => Mathf.Lerp(Fire, GrownFire, growth);
    internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

    /// <summary>Weapon readout: the claw count and how long they last, the fire and the cooldown at the item's growth.</summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = DalretorSet.Growth(item);
        // Lasts and the cooldown are shown with at most one decimal under "0.#". Growth 0.5 gives
        // a cooldown of 3, shown as "3"; 0.25 gives 3.5.
        return Loc.T("legend_power_dalretor_talon", Claws.ToString(CultureInfo.InvariantCulture), Lasts.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(FireOf(growth)).ToString(CultureInfo.InvariantCulture), CooldownOf(growth).ToString("0.#", CultureInfo.InvariantCulture));
    }
}

/// <summary>A wing-beat leap up and forward, on a cooldown.</summary>
internal sealed class DragonWingbeat
{
    internal float Up = 7f;
    internal float Forward = 6f;
    internal float Cooldown = 15f;
    internal float GrownCooldown = 8f;
    internal float Window = 0.4f;

    internal string Look = "fx_DvergerMage_Support_start";
    internal string Sound = "sfx_jump";

    /// <summary>
    /// Growth 1 gives 8 against the base 15.
    /// </summary>
    internal float CooldownOf(float growth) => Mathf.Lerp(Cooldown, GrownCooldown, growth);

    /// <summary>Weapon readout: the cooldown at the item's growth.</summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = DalretorSet.Growth(item);
        return Loc.T("legend_power_dalretor_wingbeat", Mathf.RoundToInt(CooldownOf(growth)).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>A power of the set that needs a number of its pieces worn.</summary>
internal abstract class DalretorSetPower
{
    /// <summary>
    /// The set key and piece count are read by the readouts to show how many pieces are worn
    /// against how many are needed.
    /// </summary>
    internal string Set = "dalretor";
    internal int Pieces = 2;
    internal float Pvp = 0.5f;
}

/// <summary>A set power giving a share that grows with the item, and lowering the fire taken.</summary>
internal sealed class SpiritAndFlame : DalretorSetPower
{
    internal float Share = 0.05f;

    internal float GrownShare = 0.15f;
    /// <summary>
    /// FireTaken is the share of fire still taken. The readout shows the reduction, (1 − 0.75) ×
    /// 100 = 25 percent.
    /// </summary>
    internal float FireTaken = 0.75f;

    internal float ShareOf(float growth) => Mathf.Lerp(this.Share, GrownShare, growth);

    /// <summary>Weapon readout: the pieces worn and needed, the share at the item's growth, and the fire reduction.</summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = DalretorSet.Growth(item);
        return Loc.T("legend_power_dalretor_spirit_flame", DalretorSet.WornOf("spirit_and_flame", Set).ToString(CultureInfo.InvariantCulture), Pieces.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(ShareOf(growth) * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt((1f - FireTaken) * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

/// <summary>The four-piece set power: a fiery blast around the wearer that drives attackers back, on a cooldown.</summary>
internal sealed class SkyDragon : DalretorSetPower
{
    internal bool Bar;
    internal float Radius = 6f;
    internal float GrownRadius = 10f;
    internal float Spirit = 40f;
    internal float GrownSpirit = 160f;
    internal float Push = 80f;
    internal float Cooldown = 20f;
    internal float Window = 3f;
    internal float Near = 3f;
    internal int Fed = 1;
    internal string Look = "fx_fireskeleton_nova";
    internal string Sound = "sfx_dragon_alerted";

    /// <summary>
    /// The base class sets Pieces to 2; this power needs all four.
    /// </summary>
    internal SkyDragon() { Pieces = 4; }

    internal float RadiusOf(float growth) => Mathf.Lerp(Radius, GrownRadius, growth);
    internal float SpiritOf(float growth) => Mathf.Lerp(Spirit, GrownSpirit, growth);

    /// <summary>Weapon readout: the pieces worn and needed, the radius and spirit at the item's growth, and the cooldown.</summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        float growth = DalretorSet.Growth(item);
        // The cooldown here does not scale with growth; only the radius and spirit do. Growth 0.5
        // gives a radius of 8 and a spirit of 100.
        return Loc.T("legend_power_dalretor_sky_dragon", DalretorSet.WornOf("sky_dragon", Set).ToString(CultureInfo.InvariantCulture), Pieces.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(RadiusOf(growth)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(SpiritOf(growth)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
    }
}
