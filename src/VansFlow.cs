/*
 * These are two poison powers. LyngviMire.Well checks the cooldown, then stamina and eitr, pays
 * both and restarts the cooldown. It takes the aimed point, grounds it and hands the Churning
 * coroutine to Supporters.Run, which strikes, poisons and slows whatever stands on a disc, lap
 * after lap, until the mire lapses or the caster falls. VansFlow.Forge clones a projectile prefab
 * and tunes it. Loose then fans several gobs from that clone, and each gob's hit runs Splash,
 * which poisons the foe hit and bursts a smaller share of poison onto the characters around the
 * splash point.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// ================= the mire and the stream =================

// Lyngvi's mire: aimed at the ground, it poisons, slows and pushes whatever
// stands in it for a while, one lap at a time.
internal sealed class LyngviMire
{
    private float _readyAt;

    internal bool Ready => Time.time >= _readyAt;

    // The hold the description quotes, in seconds.
    internal float Hold = 0.6f;

    internal string Forge()
    {
        _readyAt = 0f;
        return ", and the mire of Lyngvi on a held secondary";
    }

    internal bool Well(Player player, ItemDrop.ItemData item)
    {
        if (player == null || item == null) return false;
        if (Time.time < _readyAt)
        {
            LegendKit.Say(player, "legend_gelgja_mire_rest", Mathf.CeilToInt(_readyAt - Time.time));
            return false;
        }
        // Stamina is always required; eitr only when Eitr is above zero.
        if (!player.HaveStamina(Stamina) || (Eitr > 0f && !player.HaveEitr(Eitr)))
        {
            LegendKit.Say(player, "legend_gelgja_mire_tired", Mathf.RoundToInt(Stamina), Mathf.RoundToInt(Eitr));
            return false;
        }
        player.UseStamina(Stamina);
        if (Eitr > 0f) player.UseEitr(Eitr);
        // Set only after both costs are paid, so a refused cast does not start the cooldown.
        _readyAt = Time.time + Cooldown;

        Vector3 at = LegendKit.Ground(LegendKit.Aimed(player, Range * LegendGrowth.Reach(item), out _));
        LegendFx.Show(Look, at, Quaternion.identity, LegendFx.Big(1.4f, 2.2f), 5f, FxNear.Ground);
        OdinsTwinBlades.Show(Sound, at);

        // Well returns as soon as the coroutine starts; the mire runs on without it.
        Supporters.Run(Churning(player, item, at));
        LegendKit.Shout(player, "legend_gelgja_mire_loosed");
        return true;
    }

    // Every lap strikes, poisons and slows whatever stands on the disc, and
    // stirs one churn effect somewhere on it.
    private System.Collections.IEnumerator Churning(Player player, ItemDrop.ItemData item, Vector3 at)
    {
        // Radius and end time are fixed at the cast, so later changes to the item's reach do not
        // resize a mire already running.
        float wide = Radius * LegendGrowth.Reach(item);
        float until = Time.time + Lasts;
        var near = new System.Collections.Generic.List<Character>(16);
        while (Time.time < until)
        {
            // The mire stops early if its caster is gone or dead.
            if (player == null || player.IsDead() || item == null) yield break;
            HitData.DamageTypes dmg = default;
            dmg.m_poison = LegendKit.Roll(player, item, Share);

            OdinsTwinBlades.Around(player, at, wide, near);
            foreach (Character struck in near)
            {
                JarlPowers.Strike(player, item, struck, dmg, Push,
                    0f, struck.transform.position - at);
                OdinsTwinBlades.Ail(struck, Rot);
                OdinsTwinBlades.Ail(struck, Slow);
            }

            // The churn scatters across the disc, flattened on the ground.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // The square root spreads spots evenly over the disc's area rather than bunching them
            // at the centre; a draw of 0.25 lands halfway out.
            float d = wide * Mathf.Sqrt(UnityEngine.Random.value);
            Vector3 spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * d;
            LegendFx.Show(Churn, LegendKit.Ground(spot), Quaternion.identity,
                LegendFx.Big(0.6f, 1f), 4f, FxNear.Ground);
            // Laps are at least 0.25 s apart; with Every 1 and Lasts 8 the first lap fires at once
            // and about eight fire in all.
            yield return new WaitForSeconds(Mathf.Max(0.25f, Every));
        }
    }

    internal float Radius = 9f,
        Range = 28f,
        Lasts = 8f,
        Every = 1.0f,
        Share = 0.22f,
        Push = 10f,
        Stamina = 30f,
        Eitr = 40f,
        Cooldown = 14f;
    internal string Slow = "Tared";
    internal string Rot = "Poison";
    internal string Look = "vfx_BombBlob_explode_poison";
    internal string Churn = "vfx_blob_attack";
    internal string Sound = "sfx_blobtar_attack_spit";

    /// <summary>
    /// Hold is shown with at most one decimal in invariant culture, so 0.6 reads 0.6 and 1.0 reads
    /// 1.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_gelgja_mire",
            Hold.ToString("0.#", CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)),
            Mathf.RoundToInt(Lasts),
            Mathf.RoundToInt(LegendKit.Might(item) * Share),
            Mathf.RoundToInt(Cooldown));
}

// The Van: a fan of poison gobs on every cast; each splash ails the foe it hits
// and bursts on those standing around it.
internal sealed class VansFlow
{
    internal GameObject Made;

    internal string Forge(Legend legend)
    {
        // If the clone fails, Forge adds no clause and Loose does nothing, since both hinge on
        // Made.
        Made = LegendKit.Clone(legend.Prefab + "_Van", Source, legend.HaloColour, 2.2f);
        if (Made == null) return "";
        Projectile proj = Made.GetComponent<Projectile>();
        proj.m_gravity = 1.4f;
        proj.m_drag = 0f;
        proj.m_aoe = 0f;
        proj.m_rayRadius = 0.4f;
        proj.m_doOwnerRaytest = false;
        proj.m_stayAfterHitStatic = false;
        proj.m_stayAfterHitDynamic = false;
        return ", " + "the river Van in " + Spits.ToString(CultureInfo.InvariantCulture) + " gobs on every cast";
    }

    internal void Loose(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (Made == null || player == null || item == null) return;
        float range = Range * LegendGrowth.Reach(item);
        Vector3 from = player.GetCenterPoint() + player.transform.forward * 0.7f;
        Vector3 dir = LegendKit.Aimed(player, range, out _) - from;
        // Falls back to the player's facing when the aim point is within 0.1 m of the muzzle.
        if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
        dir.Normalize();

        HitData.DamageTypes dmg = default;
        dmg.m_poison = LegendKit.Roll(player, item, Share);

        Vector3 sideways = Vector3.Cross(Vector3.up, dir).normalized;
        int n = Mathf.Max(1, Spits);
        for (int i = 0; i < n; i++)
        {
            // t spreads the gobs evenly from -1 to 1: three gobs get -1, 0 and 1, and a single gob
            // flies straight.
            float t = n == 1 ? 0f : (i / (float) (n - 1) - 0.5f) * 2f;
            // Each gob turns by t times Spread about the vertical, so Spread 7 makes a 14-degree
            // fan, and each starts up to 0.35 m to the side.
            Vector3 spin = Quaternion.AngleAxis(t * Spread, Vector3.up) * dir;
            Vector3 start = from + sideways * t * 0.35f;
            Projectile blob = LegendKit.Shoot(Made, player, item, start, spin, Speed, dmg, Push,
                range / Speed + 1.2f);
            if (blob == null) continue;

            blob.m_onHit = (hit, point, water) => Splash(player, item, legend, hit, point, water);
        }
    }

    private void Splash(Player player, ItemDrop.ItemData item, Legend legend,
        Collider hit, Vector3 point, bool water)
    {
        // Gobs landing in water neither splash nor burst.
        if (player == null || item == null || water) return;

        OdinsTwinBlades.Show(Hit, point);
        LegendFx.Show(Burst, point, Quaternion.identity, LegendFx.Big(0.45f, 0.75f), 4f,
            FxNear.Push);

        Character struck = LegendKit.Struck(hit);
        if (struck != null && !struck.IsDead() && LegendPowers.Foe(player, struck))
        {
            OdinsTwinBlades.Ail(struck, Rot);
            Gelgja.Anchor(player, item, legend, struck, point);
        }

        // With Blast at zero or below, the gob still poisons the foe it hit but bursts on nobody.
        if (Blast <= 0f) return;
        HitData.DamageTypes dmg = default;
        dmg.m_poison = LegendKit.Roll(player, item, BurstShare);
        var near = new System.Collections.Generic.List<Character>(8);
        OdinsTwinBlades.Around(player, point, Blast * LegendGrowth.Reach(item), near);
        foreach (Character other in near)
        {
            // The foe hit directly is left out of the burst; when nothing was hit, no one is
            // skipped.
            if (other == struck) continue;
            JarlPowers.Strike(player, item, other, dmg, 8f, 0f,
                other.transform.position - point);
            OdinsTwinBlades.Ail(other, Rot);
        }
    }

    internal int Spits = 3;
    internal float Share = 0.35f,
        Speed = 34f,
        Range = 40f,
        Spread = 7f,
        Push = 15f,
        Blast = 2.2f,
        BurstShare = 0.18f;
    internal string Source = "gjall_spit_projectile";
    internal string Hit = "sfx_blob_hit";
    internal string Burst = "vfx_BombBlob_explode_poison";
    internal string Rot = "Poison";

    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_gelgja_van",
            Spits.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * Share),
            Mathf.RoundToInt(Blast * LegendGrowth.Reach(item)));
}
