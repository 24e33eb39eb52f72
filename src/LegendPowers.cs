/*
 * Holds the tuning values and small helpers for five legend powers: a volley that swaps the
 * weapon's projectile for a red clone with blood hit effects, soul chains, a life tap from chained
 * foes, a blood ritual and a raised demon. Most scaled values run from a base figure to a grown
 * one through Mathf.Lerp on DraririoValgaldr.Growth(item), and several are raised while
 * DraririoValgaldr.InRitual is set. Each Forge method returns a phrase for the item text, or an
 * empty string when its setup fails. Each Describe method builds localized text through Loc.T,
 * with numbers formatted in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// Every cast looses angry souls that hunt the nearest foes.
internal sealed class SoulVolley
{
    internal int Souls = 1;

    internal int GrownSouls = 3;

    internal float Turn = 2.5f;

    internal float GrownTurn = 9f;

    internal float Seek = 14f;

    internal float GrownSeek = 36f;

    internal float Share = 0.45f;

    internal float Speed = 24f;

    internal float Spread = 9f;

    internal float Glow = 2.6f;

    internal Color Tone = new Color(0.95f, 0.07f, 0.05f, 1f);

    // The game's own effects: a blood burst, a blood hit and its sound.
    internal string Burst = "vfx_BloodDeath";

    internal string Splash = "fx_bloodweapon_hit";

    internal string Sound = "sfx_weapons_blood_impact";

    internal GameObject Made;

    // The souls doubled inside a ritual.
    internal int SoulsOf(ItemDrop.ItemData item)
    {
        // Mathf.Lerp clamps growth to 0..1, and RoundToInt rounds halves to even: growth 0.25
        // gives 1.5, which becomes 2, while growth 0.75 gives 2.5, which also becomes 2. Full
        // growth gives 3, or 6 inside a ritual.
        int rooted = Mathf.RoundToInt(Mathf.Lerp(Souls, GrownSouls, DraririoValgaldr.Growth(item)));
        if (!DraririoValgaldr.InRitual)
        {
            return rooted;
        }
        return rooted * 2;
    }

    internal float TurnOf(ItemDrop.ItemData item)
    {
        // Growth 0.5 gives a turn of 5.75 and, below, a seek of 25.
        return Mathf.Lerp(Turn, GrownTurn, DraririoValgaldr.Growth(item));
    }

    internal float SeekOf(ItemDrop.ItemData item)
    {
        return Mathf.Lerp(Seek, GrownSeek, DraririoValgaldr.Growth(item));
    }

    internal string Forge(ItemDrop.ItemData.SharedData shared, Legend legend)
    {
        // A null shared data or a missing projectile both end here with an empty phrase, and the
        // attack is left unchanged.
        GameObject source = shared?.m_attack.m_attackProjectile;
        if (source == null)
        {
            return "";
        }
        // The "(Clone)" suffix is removed, so a projectile that is itself an instance still passes
        // its base name.
        string name = source.name.Replace("(Clone)", "").Trim();
        Made = LegendKit.Clone(legend.Prefab + "_Soul", name, Tone, Glow, 1.2f);
        // The attack projectile is only replaced when the clone was made; otherwise the weapon
        // keeps firing its own projectile.
        if (Made == null)
        {
            return "";
        }
        Bleed(Made);
        // The swap comes after Bleed, so the projectile that gets cast already has the red lights
        // and the blood hit effects.
        shared.m_attack.m_attackProjectile = Made;
        return ", and every cast tears loose angry souls that hunt the nearest foe";
    }

    // Blood looks on hit, and the soul's lights turned red.
    private void Bleed(GameObject made)
    {
        Projectile projectile = made.GetComponent<Projectile>();
        if (projectile == null)
        {
            return;
        }
        // Names whose prefab cannot be found are skipped, so the list may hold fewer than three
        // effects, or none. The new list replaces any hit effects the clone had before.
        List<EffectList.EffectData> looks = new List<EffectList.EffectData>();
        foreach (string look in new string[] { Burst, Splash, Sound })
        {
            GameObject prefab = LegendKit.Prefab(look);
            if (prefab != null)
            {
                looks.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
            }
        }
        projectile.m_hitEffects = new EffectList { m_effectPrefabs = looks.ToArray() };
        // Passing true includes lights on inactive children, so they are red too once they switch
        // on.
        foreach (Light lamp in made.GetComponentsInChildren<Light>(true))
        {
            lamp.color = Tone;
        }
        Plugin.Detail("Supporter legendaries: " + made.name + " bursts in blood, with " + looks.Count + " blood look(s) on hit.");
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_draririo_valgaldr_souls", SoulsOf(item).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(SeekOf(item)).ToString(CultureInfo.InvariantCulture));
    }
}

// Binds foes together in soul chains.
internal sealed class SoulChain
{
    internal int Links = 2;

    internal int GrownLinks = 5;

    internal float Radius = 4f;

    internal float GrownRadius = 9f;

    internal float Lasts = 6f;

    // Share of each echoed hit that flows back to the wielder.
    internal float Echo = 0.25f;

    internal float Reach = 30f;

    internal float Cooldown = 8f;

    internal float Eitr = 20f;

    internal string Look = "vfx_BloodDeath";

    internal string Sound = "sfx_dverger_heal_finish";

    internal UnityEngine.Color Tone = new Color(0.9f, 0.05f, 0.04f, 1f);

    // Two more links inside a ritual.
    internal int LinksOf(ItemDrop.ItemData item)
    {
        // Growth 0 gives 2 links, or 4 in a ritual; full growth gives 5, or 7 in a ritual.
        int rooted = Mathf.RoundToInt(Mathf.Lerp(Links, GrownLinks, DraririoValgaldr.Growth(item)));
        if (!DraririoValgaldr.InRitual)
        {
            return rooted;
        }
        return rooted + 2;
    }

    internal float RadiusOf(ItemDrop.ItemData item)
    {
        // Full growth gives 9, which becomes 13.5 inside a ritual.
        float rooted = Mathf.Lerp(Radius, GrownRadius, DraririoValgaldr.Growth(item));
        if (!DraririoValgaldr.InRitual)
        {
            return rooted;
        }
        return rooted * 1.5f;
    }

    internal string Forge()
    {
        DraririoValgaldr.Forget();
        return ", and the secondary button binds foes together in soul chains";
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        // With the defaults the text gets "6" for the duration and "25" for the echo share; the
        // "0.#" format drops a trailing ".0".
        return Loc.T("legend_power_draririo_valgaldr_chain", LinksOf(item).ToString(CultureInfo.InvariantCulture), Lasts.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(Echo * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

// Chained foes bleed their life into the wielder.
internal sealed class SoulTap
{
    internal float Every = 1f;

    internal float Share = 0.04f;

    internal float GrownShare = 0.12f;

    internal float Heal = 0.5f;

    internal float ShareOf(ItemDrop.ItemData item)
    {
        // Growth 0.5 gives a share of 0.08.
        return Mathf.Lerp(Share, GrownShare, DraririoValgaldr.Growth(item));
    }

    // Drunk twice as deep inside a ritual.
    internal float HealOf()
    {
        if (!DraririoValgaldr.InRitual)
        {
            return Heal;
        }
        return Heal * 2f;
    }

    internal string Forge()
    {
        return ", and chained foes bleed their life into the wielder";
    }

    // A legend without the chain gets the bleeding text.
    internal string Describe(ItemDrop.ItemData item, Legend legend)
    {
        // The text key depends on whether the legend has the chain power. The heal share is shown
        // as a percentage: 50, or 100 inside a ritual.
        return Loc.T(DraririoValgaldr.Unchained(legend) ? "legend_power_soul_tap_bleeding" : "legend_power_draririo_valgaldr_tap", Mathf.RoundToInt(HealOf() * 100f).ToString(CultureInfo.InvariantCulture));
    }
}

// A full bar held on the legend key starts a blood ritual, at a price.
internal sealed class BloodRitual
{
    internal float Hold = 0.7f;

    internal float Price = 0.2f;

    internal float Lasts = 12f;

    internal float NovaRadius = 7f;

    internal float NovaShare = 1.2f;

    internal float Circle = 2.4f;

    internal string Look = "vfx_BloodDeath";

    internal string Sound = "sfx_fader_firebreath_in";

    internal string Forge()
    {
        // With the default of 12, the phrase ends "for 12 s".
        return ", and a full bar held on the legend key starts a blood ritual for " + Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s";
    }

    internal string Describe()
    {
        // A price of 0.2 is shown as 20 and the duration as 12.
        return Loc.T("legend_power_draririo_valgaldr_ritual", Mathf.RoundToInt(Price * 100f).ToString(CultureInfo.InvariantCulture), Lasts.ToString("0.#", CultureInfo.InvariantCulture));
    }
}

// Raises a demon from the legend key, at a heavy price and with a long rest after.
internal sealed class RaiseMorgen
{
    internal float Hold = 1f;

    internal float Price = 0.4f;

    internal float Cooldown = 300f;

    // The stand grows with the item.
    internal float Lasts = 60f;

    internal float GrownLasts = 180f;

    internal float Health = 0.5f;

    internal float GrownHealth = 1.2f;

    internal float Ahead = 3f;

    internal string Demon = "Morgen";

    internal string Rise = "vfx_BloodDeath";

    internal string Vanish = "vfx_wolf_death";

    internal string Sound = "sfx_morgen_alert";

    internal UnityEngine.Color Skin = new Color(0.2f, 0.14f, 0.13f, 1f);

    internal UnityEngine.Color Eyes = new Color(1f, 0.08f, 0.05f, 1f);

    internal float Glow = 2.4f;

    internal GameObject Made;

    internal float LastsOf(ItemDrop.ItemData item)
    {
        // Growth 0.5 gives 120 seconds; health below would be 0.85.
        return Mathf.Lerp(Lasts, GrownLasts, DraririoValgaldr.Growth(item));
    }

    internal float HealthOf(ItemDrop.ItemData item)
    {
        return Mathf.Lerp(Health, GrownHealth, DraririoValgaldr.Growth(item));
    }

    internal string Forge(Legend legend)
    {
        Made = DraririoValgaldr.BuildDemon(legend, this);
        // The phrase uses the name of the built object, so no text is added when no demon could be
        // built.
        if (Made == null)
        {
            return "";
        }
        return ", and crouching on the legend key raises " + Made.name + " at a heavy price";
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        // The cooldown is shown in whole minutes: 300 seconds becomes 5.
        return Loc.T("legend_power_draririo_valgaldr_morgen", Mathf.RoundToInt(Price * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LastsOf(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cooldown / 60f).ToString(CultureInfo.InvariantCulture));
    }
}
