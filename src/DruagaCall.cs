using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// A staff power: a skull thrown in a low arc. Where it lands, Draugadrottinn.RaiseAt raises
// the recently dead; if nothing rises, it bursts against the creatures around it.
internal sealed class MoundCall
{
    internal float Share = 0.3f;
    internal float Speed = 24f;
    internal float Arc = 0.16f;
    internal float Gravity = 6f;
    internal float Range = 34f;
    internal float Radius = 4.5f;
    internal float Window = 45f;
    internal int Most = 3;
    internal float Life = 20f;
    internal float Blast = 3f;
    internal float BurstShare = 0.35f;
    internal float Push = 30f;
    internal float Eitr = 16f;
    internal string Source = "Greydwarf_throw_projectile";
    internal string Skull = "TrophySkeleton";
    internal string Cast = "sfx_skull_summon_skeleton";
    internal string Land = "vfx_bonepile_destroyed";
    internal string Crack = "sfx_bonepile_destroyed";
    internal string Rise = "fx_summon_skeleton_spawn";
    internal string Raise = "sfx_skeleton_rise";

    internal GameObject Made;

    // Builds the skull projectile and adapts the staff's attack, returning the description tail.
    internal string Forge(Legend legend, ItemDrop.ItemData.SharedData shared)
    {
        Made = DraugaLooks.SkullShot(legend.Prefab + "_Skull", Source, Skull);
        if (Made == null)
        {
            return "";
        }

        var p = Made.GetComponent<Projectile>();
        p.m_gravity = Gravity;
        p.m_drag = 0f;
        p.m_aoe = 0f;

        // A slightly wider hit ray; the skull never stays after a hit and ignores water.
        p.m_rayRadius = 0.25f;
        p.m_stayAfterHitStatic = false;
        p.m_stayAfterHitDynamic = false;
        p.m_canHitWater = false;

        // The attack itself fires nothing; its cast effects are dimmed.
        if (shared != null && shared.m_attack != null)
        {
            // Cloned before changing, so the attack shared with other staff items is left as it
            // was.
            shared.m_attack = shared.m_attack.Clone();
            // The skull is fired from Loose, so the attack itself launches nothing.
            shared.m_attack.m_attackType = Attack.AttackType.None;
            shared.m_attack.m_attackEitr = Eitr;
            shared.m_attack.m_attackHealth = 0f;
            shared.m_attack.m_attackHealthPercentage = 0f;
            shared.m_attack.m_startEffect = DraugaLooks.Quiet(shared.m_attack.m_startEffect);
            shared.m_attack.m_triggerEffect = DraugaLooks.Quiet(shared.m_attack.m_triggerEffect);
        }

        return ", a skull thrown in a low arc that stands up whatever died where it lands, with "
            + DraugaLooks.Dim.ToString() + " of the staff's own cast effect(s) dimmed";
    }

    internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (Made == null || player == null || item == null || player.IsDead())
        {
            return;
        }

        player.transform.rotation = player.GetLookYaw();
        var origin = player.GetCenterPoint() + Vector3.up * 0.35f + player.transform.forward * 0.4f;

        // The aim, lifted a little into an arc.
        var dir = player.GetAimDir(origin);
        if (dir.sqrMagnitude < 0.01f)
        {
            dir = player.transform.forward;
        }

        dir.Normalize();
        // Arc tilts the aim upward before renormalising; 0.16 raises it by about 9 degrees on
        // level ground.
        dir = (dir + Vector3.up * Arc).normalized;

        // The reach scales with the item's growth, and the skull's lifetime covers it.
        var reach = Range * LegendGrowth.Reach(item);

        // One roll, split into blunt and spirit damage.
        float rolled = LegendKit.Roll(player, item, Share);
        HitData.DamageTypes damage = new HitData.DamageTypes
        {
            m_blunt = Mathf.Round(rolled * 0.7f),
            m_spirit = Mathf.Round(rolled * 0.3f)
        };

        // Lifetime is 1.6 times the flight time over the reach plus 0.8 s, so gravity's slowing
        // still leaves it time to land; e.g. a reach of 34 gives about 3.07 s.
        var made = LegendKit.Shoot(Made, player, item, origin + dir * 0.5f, dir, Speed, damage, Push, reach / Mathf.Max(1f, Speed) * 1.6f + 0.8f);
        if (made == null)
        {
            return;
        }

        // The landing handler closes over this player and item, so raises and bursts are credited
        // to the caster.
        made.m_onHit = (met, point, water) => Landed(player, item, point, water);
        DraugaLooks.Sound(Cast, origin);
    }

    // Raises the dead where the skull lands; if nothing rises, a burst strikes those around it.
    private void Landed(Player player, ItemDrop.ItemData item, Vector3 point, bool water)
    {
        // A water landing does nothing.
        if (player == null || item == null || water)
        {
            return;
        }

        try
        {
            var centre = LegendKit.Ground(point);
            DraugaLooks.Share(DraugaLook.Pulse, centre, 2.2f, 0.9f, new[] { Land, Crack });

            float grown = LegendGrowth.Grown(item);
            int raised = Draugadrottinn.RaiseAt(player, centre, Radius * LegendGrowth.Reach(item), Window, Most, Life,
                Draugadrottinn.Might(grown), Rise, Raise);

            if (raised > 0)
            {
                LegendKit.Say(player, "legend_draugadrottinn_mound_rose", raised);
            }
            else if (Blast > 0f)
            {
                HitData.DamageTypes burst = new HitData.DamageTypes { m_blunt = LegendKit.Roll(player, item, BurstShare) };
                var touched = new List<Character>(8);
                OdinsTwinBlades.Around(player, centre + Vector3.up * 0.5f, Blast * LegendGrowth.Reach(item), touched);
                foreach (var target in touched)
                {
                    JarlPowers.Strike(player, item, target, burst, Push, 1f, target.transform.position - centre);
                }
            }
        }
        catch (System.Exception e)
        {
            // Logged instead of thrown, since this runs inside the projectile's hit callback.
            LegendKit.Warn("the mound would not answer", e);
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_draugadrottinn_mound",
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture),
            Most.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture));
    }
}

// A recorded death that may later be raised.
internal sealed class Grave
{
    internal string Prefab;
    internal string Name;
    internal Vector3 At;
    internal float When;
    internal bool Mine;
    internal bool Raised;
    internal int Level = 1;
}
