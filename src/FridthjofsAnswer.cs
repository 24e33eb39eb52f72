using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Fridthjofs Anguish. While the key is held, the blade gathers. Loosing it burns a lane of
// fire at the wielder's feet, in the direction they face. The lane is narrow where it
// starts and wider farther out. Anything standing in it burns for as long as the lane
// lasts. Then the blade answers with one bolt per lit rune, each sliding down the same
// lane and lighting its own fire where it strikes.
internal sealed class FridthjofsAnswer
{
    internal float Hold = 1.2f;
    internal float Length = 24f;
    internal float Near = 2f;
    internal float Far = 7f;
    internal float Lasts = 9f;
    internal float Every = 0.5f;
    internal float Share = 0.9f;
    internal float Burn = 0.08f;
    // The rune-shaped bolts that answer the lane.
    internal float Speed = 38f;
    internal float Gap = 0.08f;
    internal float Push = 60f;
    internal float Stamina = 30f;
    internal float Cooldown = 26f;
    internal float Scale = 0.5f;
    internal string Source = "staff_fireball_projectile";
    internal string Charge = "fx_charred_firestaff_chargeup";
    internal string Launch = "fx_fader_meteorsmash";
    internal string Sound = "sfx_trollfire_attack_slam_impact";
    internal string Hit = "fx_Cinder_hit";
    internal GameObject Made;
    private float _readyAt;
    private float _hummed;

    internal bool Ready => Time.time >= _readyAt;

    internal string Forge(Legend legend)
    {
        _readyAt = 0f;
        _hummed = 0f;
        // The answer's bolt is its own clone of the source projectile. It flies straight
        // and does not stay where it hits.
        Made = LegendKit.Clone(
            legend.Prefab + Angurvadall.AnswerTail, Source, legend.HaloColour, 3f, 0f);
        if (Made != null)
        {
            Projectile projectile = Made.GetComponent<Projectile>();
            // No gravity or drag, so the bolt flies straight along the lane for the whole lifetime
            // it is given.
            projectile.m_gravity = 0f;
            projectile.m_drag = 0f;
            projectile.m_aoe = 2.2f;
            projectile.m_rayRadius = 0.35f;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_canHitWater = false;
        }
        return ", and a full bar burns every lit rune down a "
               + Mathf.RoundToInt(Length).ToString(CultureInfo.InvariantCulture)
               + " m lane of fire";
    }

    // While the charge is held, the gathering effect shows in the hand every so often
    // rather than every frame.
    internal void Hum(Player player, float held)
    {
        // The first 0.2 seconds of a hold show nothing, and after that the effect plays at most
        // once every 0.35 seconds.
        if (player == null || held < 0.2f || Time.time - _hummed < 0.35f)
        {
            return;
        }
        _hummed = Time.time;
        Angurvadall.Hand(Charge, Angurvadall.Middle(player));
    }

    internal bool Loose(Player player, ItemDrop.ItemData item, Legend legend, Awakening awake)
    {
        if (player == null || item == null || player.IsDead() || !Ready)
        {
            return false;
        }
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_angurvadall_answer_tired");
            return false;
        }
        player.UseStamina(Stamina);
        // The cooldown is never below 1 second. It starts only after the stamina has been paid.
        _readyAt = Time.time + Mathf.Max(1f, Cooldown);

        // The lit count and the colour are read before Spend, so the bolts use the state from
        // before the awakening spends.
        int lit = awake != null ? awake.Lit(item) : 0;
        Color tone = awake != null
            ? AngurvadallLooks.Tone(awake.Ramp, awake.Level(item))
            : legend.HaloColour;
        awake?.Spend();

        Vector3 way = OdinsRavens.Flat(player.transform.forward);
        // The lane starts 1.2 m in front of the player. All later distances are measured from
        // there.
        Vector3 from = player.transform.position + way * 1.2f;
        float length = Length * LegendGrowth.Reach(item);

        AngurvadallLooks.Lane(from, way, length, Near, Far, tone, Lasts);
        LegendKit.Shout(player, "legend_angurvadall_answer", lit);
        Angurvadall.Show(Launch, from, LegendFx.Big(0.6f, 1f));
        Angurvadall.Show(Sound, from);

        Supporters.Run(Burning(player, item, from, way, length));
        Supporters.Run(Bolts(player, item, legend, lit, tone, way, length));
        return true;
    }

    // The answer: one bolt per lit rune. Each one slides down the lane a little behind the
    // last, fanned out slightly, so they do not all land at once.
    private IEnumerator Bolts(
        Player player, ItemDrop.ItemData item, Legend legend, int lit, Color tone,
        Vector3 way, float length)
    {
        Mesh[] glyphs = AngurvadallLooks.RunesOf(legend);
        for (int i = 0; i < lit; i++)
        {
            // The wait comes before each bolt, including the first. It is kept between 0.02 and
            // 0.5 seconds.
            yield return new WaitForSeconds(Mathf.Clamp(Gap, 0.02f, 0.5f));
            if (Made == null || player == null || player.IsDead())
            {
                yield break;
            }
            Vector3 mouth = player.GetCenterPoint() + Vector3.up * 0.4f;
            // The bolts are spread evenly from -7 to +7 degrees. With 3 runes the angles are -7, 0
            // and +7. A single bolt flies straight ahead.
            Vector3 aim = Quaternion.AngleAxis(
                (lit == 1 ? 0f : i / (float)(lit - 1) - 0.5f) * 14f, Vector3.up) * way;
            Projectile bolt = LegendKit.Shoot(
                Made, player, item, mouth + aim * 1f, aim, Speed,
                Angurvadall.Cut(LegendKit.Roll(player, item, Share), 0.6f),
                Push, length / Speed + 0.1f);
            if (bolt == null)
            {
                continue;
            }
            AngurvadallLooks.Glyph(bolt.gameObject, glyphs != null ? glyphs[i % glyphs.Length] : null,
                tone, Scale, 700f);
            bolt.m_onHit = (_, point, _) => Angurvadall.Show(Hit, point);
        }
    }

    // The fire on the ground, for as long as the lane lasts. On every tick, each live thing
    // standing inside the lane takes its burn.
    private IEnumerator Burning(
        Player player, ItemDrop.ItemData item, Vector3 from, Vector3 way, float length)
    {
        float until = Time.time + Mathf.Clamp(Lasts, 1f, 30f);
        List<Character> near = new(32);
        while (Time.time < until)
        {
            yield return new WaitForSeconds(Mathf.Clamp(Every, 0.2f, 3f));
            if (player == null || player.IsDead())
            {
                yield break;
            }
            // The search circle sits at the lane's middle and reaches past its ends and its widest
            // side.
            OdinsTwinBlades.Around(player, from + way * (length * 0.5f), length * 0.55f + Far, near);
            foreach (Character target in near)
            {
                Vector3 offset = target.transform.position - from;
                float along = Vector3.Dot(offset, way);
                // Half a metre past either end still counts as inside the lane.
                if (along < -0.5f || along > length + 0.5f)
                {
                    continue;
                }
                // The lane widens in a straight line from Near to Far along its length. This
                // checks the distance from the centre line against half that width plus 0.4 m.
                if ((offset - way * along).magnitude
                    > Mathf.Lerp(Near, Far, Mathf.Clamp01(along / length)) * 0.5f + 0.4f)
                {
                    continue;
                }
                JarlPowers.Strike(player, item, target,
                    JarlPowers.Of(HitData.DamageType.Fire, LegendKit.Roll(player, item, Burn)),
                    0f, 0f, Vector3.zero);
            }
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_angurvadall_answer",
            Mathf.RoundToInt(Length * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture));
    }
}
