using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Every block throws the blow back at the one who struck it as fire.
/// </summary>
internal sealed class SparksOffTheBoss
{
    /// <summary>
    /// Fraction of the absorbed blow carried into the fireball.
    /// </summary>
    internal float Share = 0.5f;
    internal float Base = 0.12f;
    /// <summary>
    /// Cap as a multiple of the weapon's might; Bite never lets it fall below 0.1.
    /// </summary>
    internal float Most = 1.3f;
    /// <summary>
    /// Blocks absorbing less than this throw nothing.
    /// </summary>
    internal float Least = 4f;
    internal float Speed = 30f;
    internal float Range = 40f;
    internal float Turn = 7f;
    internal float Scale = 0.7f;
    internal float Grow = 0.9f;
    internal float Cooldown = 0.12f;
    internal float Push = 25f;

    internal string Source = "Imp_fireball_projectile";
    internal string Cast = "vfx_FlameBall_launch";
    internal string Hit = "fx_Cinder_hit";
    internal string Sound = "sfx_imp_fireball_explode";

    internal GameObject Made;

    /// <summary>What the bolt is painted with.</summary>
    private Texture _paint;
    private float _next;

    internal string Forge(Legend legend, GameObject prefab)
    {
        _next = 0f;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;

        // The board is the same one his wall is made of, so the little
        // fireball wears the thing it was made of.
        _paint = BiflindiLooks.Paint(BiflindiLooks.Board(attach != null ? attach.gameObject : prefab));
        Made = LegendKit.Clone(legend.Prefab + "_Spark", Source, legend.HaloColour,
            2.2f, 2.5f);

        // An empty string adds nothing to the description when the clone could not be made.
        if (Made == null)
            return "";

        // A bolt of his kind does not splash through a pack, does not fall and does not linger where it hits.
        Projectile projectile = Made.GetComponent<Projectile>();
        projectile.m_aoe = 0f;
        projectile.m_gravity = 0f;
        projectile.m_stayAfterHitStatic = false;
        projectile.m_stayAfterHitDynamic = false;

        return ", every block throws the blow back at the one who struck it as fire";
    }

    /// <summary>
    /// A share of what was blocked plus a base of the weapon's might, capped.
    /// </summary>
    internal float Bite(ItemDrop.ItemData item, float absorbed)
    {
        float ceiling = Biflindi.Might(item);
        // Might 100, absorbed 60: min(100 * 1.3, 60 * 0.5 + 100 * 0.12) = min(130, 42) = 42.
        return Mathf.Min(ceiling * Mathf.Max(0.1f, Most), Mathf.Max(0f, absorbed) * Share + ceiling * Base);
    }

    internal void Loose(Player player, ItemDrop.ItemData item, Legend legend, Character attacker, float absorbed)
    {
        if (Made == null || player == null || item == null || player.IsDead() || absorbed < Least
            || Time.time < _next)
        {
            return;
        }

        // The floor of 0.02 s keeps a zero or negative Cooldown from letting every block in a
        // frame fire.
        _next = Time.time + Mathf.Max(0.02f, Cooldown);

        Vector3 from = Biflindi.Boss(player);
        float range = Range * LegendGrowth.Reach(item);

        // The one who just landed it is what the fireball is after.
        Character target = attacker != null && !attacker.IsDead() && attacker != player
            && (attacker.transform.position - player.transform.position).sqrMagnitude <= range * range
            ? attacker : null;

        Vector3 heading = target != null ? target.GetCenterPoint() - from : OdinsRavens.Flat(player.transform.forward);
        // Rounded after the Blocking skill roll, so the damage is a whole number.
        float bite = Mathf.Round(Bite(item, absorbed) * player.GetRandomSkillFactor(Skills.SkillType.Blocking));
        Projectile shot = LegendKit.Shoot(Made, player, item, from, heading,
            Speed, LegendKit.Bite(HitData.DamageType.Fire, bite),
            Push, range / Mathf.Max(1f, Speed) + 0.4f);
        if (shot == null)
            return;

        // A blow that hit hard makes a bigger ball.
        float size = Mathf.Clamp(Scale + Grow * absorbed / 100f, Scale, 2.4f);
        shot.transform.localScale *= size;

        if (target != null)
        {
            LegendSeeker seeker = shot.gameObject.AddComponent<LegendSeeker>();
            seeker.Prey = target;
            seeker.Turn = Turn;
            seeker.Speed = Speed;
        }

        BiflindiLooks.Chip(shot.transform, _paint, legend.HaloColour, 0.1f + 0.05f * size);

        // Copied to locals so the hit callback shows the effect names as they were when this ball
        // was thrown.
        string hit = Hit;
        string sound = Sound;
        shot.m_onHit = (_, point, _water) =>
        {
            Biflindi.Show(hit, point, Mathf.Clamp(size, 0.6f, 1.6f));
            Biflindi.Show(sound, point);
        };

        Biflindi.Hand(Cast, from);
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_biflindi_sparks",
            Mathf.RoundToInt(Share * 100f).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Biflindi.Might(item) * Most).ToString(CultureInfo.InvariantCulture));
    }
}
