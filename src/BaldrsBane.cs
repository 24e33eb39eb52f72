using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// Baldr's bane: a homing dart that, striking a foe, strips its oaths and hits the
// harder for each one it carried; if the foe falls, those around it are unsworn.
internal sealed class BaldrsBane
{
    // How long the attack is held, in seconds.
    internal float Hold = 1.2f;

    // The share of the weapon's might the bane itself carries.
    internal float Share = 1.8f;

    // Each oath the struck one still carries adds that much more.
    internal float Per = 0.45f;

    // The flight, and how far it can reach.
    internal float Speed = 40f;
    internal float Range = 55f;

    // How large the dart is shown.
    internal float Scale = 1.5f;

    // The homing given the dart, and how far from the struck one the bloom reaches.
    internal float Turn = 3.5f;
    internal float Spread = 12f;

    // How long the unsworn ones stay so.
    internal float Life = 8f;

    // The cost of one cast.
    internal float Stamina = 10f;
    internal float Eitr = 35f;

    // How long between one cast and the next.
    internal float Cooldown = 18f;

    // What is shot, the charging, the loosing, the striking, the bloom,
    // and the sound of the strike.
    internal string Source = "projectile_splitner_nature";
    internal string Charge = "vfx_greydwarf_shaman_pray";
    internal string Launch = "vfx_crossbow_nature_fire";
    internal string Hit = "fx_vinegreen_destruction";
    internal string Bloom = "vfx_HealthUpgrade";
    internal string Sound = "sfx_tree_fall_hit";

    // The dart prefab, cloned once.
    internal GameObject Made;

    private float _readyAt;
    private float _hummed;

    /// <summary>
    /// Ready is true from the first frame, since Forge sets the cast time back to zero.
    /// </summary>
    internal bool Ready => Time.time >= _readyAt;

    // Make the clone and set its flight; returns the line that tells of it, empty when it fails.
    internal string Forge(Legend legend)
    {
        // Forging again clears both the cooldown and the hum timer, so a rebuilt bane can be cast
        // at once.
        _readyAt = 0f;
        _hummed = 0f;

        // A null clone means the dart cannot be made; the empty line returned then is how a caller
        // tells the failure apart.
        Made = LegendKit.Clone(legend.Prefab + "_Bane", Source, Mistilteinn.Pearl(legend), 3.6f, 5f);
        if (Made == null)
        {
            return "";
        }

        Projectile dart = Made.GetComponent<Projectile>();
        // With no gravity or drag the dart flies straight at a steady Speed, which keeps the reach
        // / Speed lifetime in Loose true to its range.
        dart.m_gravity = 0f;
        dart.m_drag = 0f;
        dart.m_aoe = 0f;
        dart.m_rayRadius = 0.25f;

        // It stays on nothing it hits.
        dart.m_stayAfterHitStatic = false;
        dart.m_stayAfterHitDynamic = false;

        // It does not hit water.
        dart.m_canHitWater = false;

        Made.transform.localScale = Vector3.one * Scale;

        return ", and a full bar looses Baldr's bane, the one dart nothing ever swore against";
    }

    // Tell that the arm is whole, a few times only, and never twice in one breath.
    internal void Hum(Player player, Legend legend, float held)
    {
        // A grip of under 0.2 seconds is taken as no charge at all, and no effect is shown for it.
        if (player == null || held < 0.2f)
        {
            return;
        }

        // At most one charge effect every 0.35 seconds; over the 1.2 second hold that comes to
        // about four.
        if (Time.time - _hummed < 0.35f)
        {
            return;
        }

        _hummed = Time.time;
        Mistilteinn.Hand(legend, Charge, Mistilteinn.Head(player));
    }

    // One shot, once the cost is paid.
    internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (Made == null || player == null || item == null || player.IsDead() || !Ready)
        {
            return false;
        }

        // The stamina and eitr checks both come before either is spent, so a cast that fails costs
        // nothing and starts no cooldown.
        if (!player.HaveStamina(Stamina) || (Eitr > 0f && !player.HaveEitr(Eitr)))
        {
            LegendKit.Say(player, "legend_mistilteinn_bane_tired", Mathf.RoundToInt(Eitr));
            return false;
        }

        player.UseStamina(Stamina);
        if (Eitr > 0f)
        {
            player.UseEitr(Eitr);
        }

        // The cooldown never drops below one second, even when Cooldown is set to zero or less.
        _readyAt = Time.time + Mathf.Max(1f, Cooldown);

        float reach = Range * LegendGrowth.Reach(item);
        Vector3 head = player.GetCenterPoint() + Vector3.up * 0.25f;
        Vector3 target = LegendKit.Aimed(player, reach, out Character mark);
        // With a marked foe the dart aims at its centre, not at the point under the crosshair.
        Vector3 aim = mark != null ? (mark.GetCenterPoint() - head) : (target - head);
        // If the aim point sits almost on the dart's start, the vector is too short to normalize
        // well, so the player's own aim is used.
        if (aim.sqrMagnitude < 0.01f)
        {
            aim = player.GetAimDir(head);
        }

        aim.Normalize();

        // The dart starts 0.9 ahead of the head so it does not strike its caster. It carries no
        // damage of its own. Its lifetime is the flight time plus 0.4: a 55 reach at 40 gives
        // about 1.78 seconds.
        Projectile proj = LegendKit.Shoot(Made, player, item, head + aim * 0.9f, aim,
            Speed, default(HitData.DamageTypes), 0f, reach / Speed + 0.4f);
        if (proj == null)
        {
            return false;
        }

        // Homing is added only when a foe was marked and Turn is above zero; any other dart flies
        // straight.
        if (mark != null && Turn > 0f)
        {
            LegendSeeker home = proj.gameObject.AddComponent<LegendSeeker>();
            home.Prey = mark;
            home.Turn = Turn;
            home.Speed = Speed;
        }

        // The flag is captured per dart, so a second hit report from the same dart never strips or
        // strikes twice.
        bool spent = false;

        proj.m_onHit = (met, point, water) =>
        {
            if (spent)
            {
                return;
            }

            spent = true;
            Struck(player, item, legend, met, point, water);
        };

        Mistilteinn.Hand(legend, Launch, head);
        Mistilteinn.Show(legend, "sfx_weapons_nature_enable", head, 1f);
        LegendKit.Shout(player, "legend_mistilteinn_bane");

        return true;
    }

    // Strip the one struck, straight after the blow, if they are a foe.
    private void Struck(Player player, ItemDrop.ItemData item, Legend legend,
        Collider met, Vector3 point, bool water)
    {
        if (player == null || item == null)
        {
            return;
        }

        Mistilteinn.Show(legend, Hit, point, LegendFx.Big(0.9f, 1.3f));
        Mistilteinn.Show(legend, Sound, point, 1f);

        Character who = LegendKit.Struck(met);
        // A water hit, or a hit on something that is not a character, still shows the strike
        // effect and sound, then stops.
        if (water || who == null)
        {
            return;
        }

        if (who.IsDead() || !LegendPowers.Foe(player, who))
        {
            return;
        }

        // Oaths are counted before Bare strips them, so the bonus reflects what the foe carried.
        // With Per 0.45 and three oaths the roll is multiplied by 2.35.
        int oaths = Mistilteinn.Oaths(who);

        Mistilteinn.Bare(who, 2f);
        LegendFlourish.Land(who.transform.position, 5f, legend.HaloColour, 0.4f);

        float amount = LegendKit.Roll(player, item, Share) * (1f + Per * oaths);
        Supporters.Run(Pierce(player, item, legend, who, amount, oaths));
    }

    // Let the dart land, then strike; if the struck one falls, bloom around it.
    private IEnumerator Pierce(Player player, ItemDrop.ItemData item, Legend legend,
        Character who, float amount, int oaths)
    {
        // The brief wait lets the dart's own hit land first; anyone gone or dead by then takes no
        // blow.
        yield return new WaitForSeconds(0.12f);

        if (player == null || item == null || who == null || who.IsDead())
        {
            yield break;
        }

        // The spot and name are read now, while the foe is alive, because the bloom after a kill
        // still needs them.
        Vector3 at = who.GetCenterPoint();
        string name = who.GetHoverName();

        Mistilteinn.Quietly(player, item, who, Mistilteinn.Thorn(amount), 40f, 4f);
        LegendKit.Say(player, "legend_mistilteinn_bane_struck", name, oaths);

        // Give it a moment; bloom only if the struck one fell.
        yield return new WaitForSeconds(0.45f);

        // Only a foe that died, or is gone, causes the bloom; a survivor ends it here.
        if (who != null && !who.IsDead() && who.GetHealth() > 0f)
        {
            yield break;
        }

        if (player == null || player.IsDead())
        {
            yield break;
        }

        LegendFx.Show(Mistilteinn.Tinted(legend, Bloom), at, Quaternion.identity,
            LegendFx.Big(1f, 1.5f), 3f, FxNear.Push);

        var others = new List<Character>(16);
        // Everyone within Spread of where the foe stood is unsworn for Life seconds; the count is
        // then announced, even when it is zero.
        OdinsTwinBlades.Around(player, at, Spread, others);
        foreach (Character other in others)
        {
            Mistilteinn.Unswear(other, Life);
        }

        LegendKit.Shout(player, "legend_mistilteinn_bane_bloom", others.Count);
    }

    // Say the blow.
    internal string Describe(ItemDrop.ItemData item)
    {
        // The first figure is the weapon's might times Share, without any oath bonus; the second
        // is Per as a percentage, so 0.45 shows as 45.
        return Loc.T("legend_power_mistilteinn_bane",
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Per * 100f).ToString(CultureInfo.InvariantCulture));
    }
}
