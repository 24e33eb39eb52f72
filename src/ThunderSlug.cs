/*
 * Replaces a fired bolt with one piercing slug. Forge must run first: it clones the source
 * projectile once into Made, strips gravity, drag and area damage, and returns a description
 * fragment. Loose then destroys the player's bolt and fires Made with scaled damage and a hit
 * callback. Each shot owns a HashSet of the characters it has struck. Bored uses that set to count
 * distinct foes, trigger the hail on the first one and destroy the slug after Pierce of them.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Thymludr loose: one heavy slug that drives through a set number of
/// foes before it is spent.
/// </summary>
internal sealed class ThunderSlug
{
    internal float Share = 1.6f;
    internal float Speed = 95f;
    internal int Pierce = 3;
    internal float Push = 90f;
    internal float Recoil = 14f;
    internal float Scale = 1.6f;
    internal float Range = 90f;

    internal string Source = "DvergerArbalest_projectile";
    internal string Flash = "vfx_ColdBall_launch";
    internal string Report = "sfx_arbalest_fire";
    internal string Hit = "vfx_iceblocker_destroyed";

    internal GameObject Made;

    internal string Forge(Legend legend)
    {
        // Returns an empty string on failure and leaves Made null, so Loose declines every later
        // shot.
        Made = LegendKit.Clone(legend.Prefab + "_Slug", Source, legend.HaloColour, 3.4f, 5f);
        if (Made == null)
        {
            return "";
        }

        Projectile bolt = Made.GetComponent<Projectile>();
        bolt.m_gravity = 0f;
        bolt.m_drag = 0f;
        bolt.m_aoe = 0f;
        bolt.m_rayRadius = 0.3f;
        // Stopping only on terrain lets the slug pass through bodies; Bored ends it by hand
        // instead.
        bolt.m_onlyStopOnTerrain = true;
        bolt.m_stayAfterHitStatic = false;
        bolt.m_stayAfterHitDynamic = false;
        bolt.m_canHitWater = false;
        Made.transform.localScale = Vector3.one * Scale;

        return ", one heavy slug a wind that drives through " + Pierce.ToString(CultureInfo.InvariantCulture) + " bodies";
    }

    internal bool Loose(Player player, ItemDrop.ItemData item, Projectile bolt, Vector3 velocity, Haglskot hail)
    {
        if (Made == null || player == null || item == null || bolt == null)
        {
            return false;
        }

        // When the velocity is near zero, the shot falls back to the player's facing.
        Vector3 forward = velocity.sqrMagnitude > 0.01f ? velocity.normalized : player.transform.forward;
        Vector3 release = bolt.transform.position;
        // The release point is read before the original bolt is removed.
        Thrymludr.Unmake(bolt.gameObject);

        HitData.DamageTypes damage = item.GetDamage();
        // For example, 100 base damage with a skill factor of 0.9 becomes 100 * 1.6 * 0.9 = 144.
        damage.Modify(Share * player.GetRandomSkillFactor(item.m_shared.m_skillType));

        // Lifetime is range over speed: 90 m at 95 m/s is about 0.95 s, scaled by
        // LegendGrowth.Reach.
        float life = Range * LegendGrowth.Reach(item) / Speed;
        Projectile shot = LegendKit.Shoot(Made, player, item, release, forward, Speed, damage, Push, life);
        if (shot == null)
        {
            return false;
        }

        // One set per shot, captured by the callback, so further hits on the same character are
        // ignored.
        HashSet<Character> through = new HashSet<Character>();
        shot.m_onHit = delegate(Collider met, Vector3 point, bool water)
        {
            Bored(player, item, shot, met, point, through, hail);
        };

        OdinsTwinBlades.Hand(Flash, release);
        OdinsTwinBlades.Show(Report, release);
        if (Recoil > 0f)
        {
            // Recoil pushes the player back along the firing line.
            player.ApplyPushback(-forward, Recoil);
        }

        if (hail != null)
        {
            hail.Scatter(player, item, release, forward);
        }
        return true;
    }

    private void Bored(Player player, ItemDrop.ItemData item, Projectile shot, Collider met, Vector3 point, HashSet<Character> through, Haglskot hail)
    {
        if (player == null || item == null)
        {
            return;
        }

        OdinsTwinBlades.Show(Hit, point);
        Character hurt = LegendKit.Struck(met);
        // The hit effect plays at every contact, but non-characters, non-foes and characters
        // already struck stop here.
        if (hurt == null || !LegendPowers.Foe(player, hurt) || !through.Add(hurt))
        {
            return;
        }

        // The hail's landing fires only on the first distinct foe.
        if (through.Count == 1 && hail != null)
        {
            hail.Landed(player, item);
        }

        // Spend the slug by hand once it has gone through Pierce foes.
        if (through.Count >= Mathf.Max(1, Pierce) && shot != null)
        {
            // A Pierce of zero or below still spends the slug at its first foe.
            Thrymludr.Unmake(shot.gameObject);
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        // The shown damage is might times Share, rounded, so a might of 50 reads 80. The range is
        // 90 times Reach, rounded.
        return Loc.T("legend_power_pipe_slug", new object[]
        {
            Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
            Pierce.ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture)
        });
    }
}
