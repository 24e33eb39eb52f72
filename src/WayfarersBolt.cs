/*
 * Fires a straight lance from the wielder on each allowed swing and raises a waypoint cairn where
 * the lance ends, keeping a capped, oldest-first list of standing cairns. Forge must run first to
 * build the lance prefab in Made, and Loose does nothing while Made is null. Loose starts the shot
 * and a watcher coroutine that share one landed flag, so exactly one of them calls Raise. Near
 * checks proximity and prunes fallen cairns, Felt throttles its message, and Forget destroys every
 * cairn.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A lance of light leaving the wielder's hand on every swing, and where it comes down a waypoint
/// cairn goes up. Up to Most stand; raising another takes the oldest.
/// </summary>
internal sealed class WayfarersBolt
{
    internal float Share = 0.42f;
    internal float Speed = 52f;
    internal float Range = 30f;
    internal float Cooldown = 0.8f;
    internal float Life = 18f;
    internal int Most = 3;
    internal float Radius = 6f;
    internal float Haste = 0.2f;
    internal float Regen = 0.6f;
    internal float Push = 20f;
    internal float Scale = 1.5f;
    internal string Source = "projectile_splitner_lightning";
    internal string Cast = "sfx_spear_throw";
    internal string Land = "fx_chainlightning_spread";
    internal string Spark = "fx_lightningweapon_hit";

    internal GameObject Made;
    private readonly List<VegtamrCairn> _cairns = new(4);
    private float _next;
    private float _toldAt;

    internal string Forge(Legend legend)
    {
        // Clearing the cooldown lets the first swing after forging fire at once; if the clone
        // fails, the empty description is returned and Made stays null.
        _next = 0f;
        Made = LegendKit.Clone(legend.Prefab + "_Lance", Source, VegtamrLooks.Storm, 3f, 3.5f);
        if (Made == null)
        {
            return "";
        }

        Projectile shot = Made.GetComponent<Projectile>();
        // No gravity or drag keeps the lance straight at constant speed, which is what lets Loose
        // derive its lifetime from range divided by speed.
        shot.m_gravity = 0f;
        shot.m_drag = 0f;
        shot.m_aoe = 0f;
        shot.m_rayRadius = 0.3f;
        shot.m_stayAfterHitStatic = false;
        shot.m_stayAfterHitDynamic = false;
        shot.m_canHitWater = true;
        Made.transform.localScale = Vector3.one * Scale;
        return ", a lance of light off every swing that raises a waypoint cairn where it lands, " + Most.ToString(CultureInfo.InvariantCulture) + " at once";
    }

    internal void Forget()
    {
        foreach (VegtamrCairn one in _cairns)
        {
            if (one != null)
            {
                Object.Destroy(one.gameObject);
            }
        }

        _cairns.Clear();
    }

    /// <summary>Is a waypoint of mine close by?</summary>
    internal bool Near(Vector3 at)
    {
        // Walks backwards so RemoveAt does not skip the next entry, and stops at the first nearby
        // cairn, so cairns later in the walk may stay unpruned.
        for (int i = _cairns.Count - 1; i >= 0; i--)
        {
            VegtamrCairn one = _cairns[i];
            if (one == null || !one.Standing)
            {
                _cairns.RemoveAt(i);
            }
            else if (one.Near(at))
            {
                return true;
            }
        }

        return false;
    }

    internal void Felt(Player player)
    {
        // _toldAt starts at zero, so nothing is said until game time passes 20 seconds, then at
        // most once per 20 seconds.
        if (Time.time - _toldAt < 20f)
        {
            return;
        }

        _toldAt = Time.time;
        LegendKit.Say(player, "legend_vegtamr_cairn_near");
    }

    internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (Made == null)
        {
            return;
        }

        if (player == null || item == null || player.IsDead() || Time.time < _next)
        {
            return;
        }

        // The cooldown is floored at 0.1 seconds, so a zero or negative Cooldown cannot fire every
        // frame.
        _next = Time.time + Mathf.Max(0.1f, Cooldown);
        Vector3 from = player.GetCenterPoint() + Vector3.up * 0.3f;
        Vector3 aim = player.GetAimDir(from);
        // A near-zero aim direction falls back to the player's facing before normalising.
        if (aim.sqrMagnitude < 0.01f)
        {
            aim = player.transform.forward;
        }

        aim.Normalize();

        // Long enough to reach the aim point, a touch longer for the trail behind the tip to finish.
        float life = (Range * LegendGrowth.Reach(item)) / Mathf.Max(1f, Speed) + 0.05f;
        // With Range 30, reach 1 and Speed 52, life is 30 / 52 + 0.05, about 0.63 seconds.
        Projectile shot = LegendKit.Shoot(Made, player, item, from + (aim * 0.9f), aim, Speed, Vegtamr.Road(LegendKit.Roll(player, item, Share)), Push, life);
        if (shot == null)
        {
            return;
        }

        // Whichever ends the shot first — anything it struck, or running out of road — raises the waypoint, once.
        bool[] landed = new bool[1];
        // The flag is a one-element array so this callback and the Spent coroutine see and set the
        // same value.
        shot.m_onHit = (_, point, _) =>
        {
            if (landed[0])
            {
                return;
            }

            landed[0] = true;
            Raise(player, item, point);
        };

        Supporters.Run(Spent(player, item, shot, landed, life));
        Vegtamr.Show(Cast, from);
        Vegtamr.Hand(Spark, from + (aim * 0.6f));
    }

    private IEnumerator Spent(Player player, ItemDrop.ItemData item, Projectile shot, bool[] landed, float life)
    {
        // Watches until 0.04 seconds before the shot's life ends, at least 0.05 seconds, then
        // raises at the last recorded position if nothing landed first; a destroyed shot ends the
        // watch with no cairn.
        float until = Time.time + Mathf.Max(0.05f, life - 0.04f);
        Vector3 last = shot != null ? shot.transform.position : Vector3.zero;
        while (Time.time < until)
        {
            if (shot == null || landed[0])
            {
                yield break;
            }

            last = shot.transform.position;
            yield return null;
        }

        if (landed[0] || player == null)
        {
            yield break;
        }

        landed[0] = true;
        Raise(player, item, last);
    }

    private void Raise(Player player, ItemDrop.ItemData item, Vector3 point)
    {
        if (player == null || item == null)
        {
            return;
        }

        Vector3 at = LegendKit.Ground(point);
        // Ground below the water surface is lifted to the water level so the cairn stands on the
        // surface.
        if (ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel)
        {
            at.y = ZoneSystem.instance.m_waterLevel;
        }

        VegtamrLooks.Tone(LegendFx.Show(Land, at + (Vector3.up * 0.4f), Quaternion.identity, LegendFx.Big(0.6f, 0.9f), 3f, FxNear.Ground), VegtamrLooks.Storm);
        VegtamrRing.Burst(at, 0.4f, Radius, 0.45f, VegtamrLooks.Storm, 0.1f, 0.18f);

        _cairns.RemoveAll(one => one == null || !one.Standing);
        // Most is clamped to 1–6; with Most 3 and three standing, the oldest is destroyed, leaving
        // two before the new one makes three.
        while (_cairns.Count >= Mathf.Clamp(Most, 1, 6))
        {
            VegtamrCairn old = _cairns[0];
            _cairns.RemoveAt(0);
            if (old != null)
            {
                Object.Destroy(old.gameObject);
            }
        }

        // Life is clamped to 2–90 seconds, so the default 18 passes unchanged.
        _cairns.Add(VegtamrCairn.Raise(at, Mathf.Clamp(Life, 2f, 90f), Radius, Spark));
        LegendKit.Say(player, "legend_vegtamr_cairn", _cairns.Count, Mathf.Clamp(Most, 1, 6));
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        // Damage is Might times Share rounded, e.g. 100 × 0.42 gives 42, and Haste 0.2 is shown as
        // 20.
        return Loc.T("legend_power_vegtamr_bolt",
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Haste * 100f).ToString(CultureInfo.InvariantCulture));
    }
}
