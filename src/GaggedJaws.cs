/*
 * Bite is a cone-shaped poison attack. It refuses while on cooldown or when short of eitr.
 * Otherwise it pays the eitr, restarts the cooldown and shows the bite effect and sound. It then
 * rolls one poison damage and strikes, poisons and anchors every character found within reach
 * whose flattened direction lies inside the cone. Forge clears the cooldown and returns a clause
 * for the item text, and Describe quotes the same reach-scaled numbers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// The gagged jaws on the secondary attack: a poison bite that catches every foe
// in a cone in front of the keeper, staggering and poisoning them.
internal sealed class GaggedJaws
{
    /// <summary>
    /// Time.time at which the next bite may start; zero, as Forge sets it, means ready at once.
    /// </summary>
    private float _readyAt;

    internal string Forge()
    {
        _readyAt = 0f;
        return ", the gagged jaws on the secondary attack";
    }

    internal void Bite(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (player == null || item == null) return;
        // The cooldown is checked before eitr, so a resting bite reports the rest and never the
        // eitr shortage.
        if (Time.time < _readyAt)
        {
            LegendKit.Say(player, "legend_gelgja_jaws_rest", Mathf.CeilToInt(_readyAt - Time.time));
            return;
        }
        if (Eitr > 0f && !player.HaveEitr(Eitr))
        {
            LegendKit.Say(player, "legend_gelgja_jaws_tired", Mathf.RoundToInt(Eitr));
            return;
        }
        if (Eitr > 0f) player.UseEitr(Eitr);
        // The cooldown starts only once the eitr is paid, so a refused bite leaves it untouched.
        _readyAt = Time.time + Cooldown;

        float reach = Range * LegendGrowth.Reach(item);
        Vector3 facing = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
        Vector3 mouth = player.GetCenterPoint() + facing * 0.8f;
        LegendFx.Show(Look, mouth, Quaternion.LookRotation(facing), LegendFx.Big(0.8f, 1.2f), 2.5f, FxNear.Push);
        OdinsTwinBlades.Show(Sound, mouth);

        // Rolled once per bite, so every foe caught takes the same poison.
        HitData.DamageTypes dmg = default;
        dmg.m_poison = LegendKit.Roll(player, item, Share);
        var near = new List<Character>(16);
        OdinsTwinBlades.Around(player, player.GetCenterPoint(), reach, near);
        int caught = 0;
        foreach (Character struck in near)
        {
            Vector3 toward = struck.GetCenterPoint() - player.GetCenterPoint();
            // Height is dropped so the cone test is purely horizontal; Angle is measured each side
            // of facing, so 55 gives a 110-degree bite.
            toward.y = 0f;
            // Anything right on top of the keeper is caught whatever the angle.
            if (toward.sqrMagnitude > 0.01f && Vector3.Angle(facing, toward.normalized) > Angle) continue;
            JarlPowers.Strike(player, item, struck, dmg, Push, Stagger, toward);
            OdinsTwinBlades.Show(Hit, struck.GetCenterPoint());
            OdinsTwinBlades.Ail(struck, Rot);
            Gelgja.Anchor(player, item, legend, struck, struck.GetCenterPoint());
            caught++;
        }
        Plugin.Detail("Supporter legendaries: the gagged jaws closed on " + caught + ".");
    }

    internal string Describe(ItemDrop.ItemData item) =>
        Loc.T("legend_power_gelgja_jaws",
            Mathf.RoundToInt(Range * LegendGrowth.Reach(item)),
            Mathf.RoundToInt(LegendKit.Might(item) * Share),
            Mathf.RoundToInt(Eitr),
            Mathf.RoundToInt(Cooldown));

    internal float Range = 11f,
        Angle = 55f,
        Share = 0.9f,
        Push = 70f,
        Stagger = 2.5f,
        Eitr = 25f,
        Cooldown = 4f;
    internal string Rot = "Poison";
    internal string Look = "fx_fallenvalkyrie_poisonbreath";
    internal string Sound = "sfx_unbjorn_bite_attack";
    internal string Hit = "sfx_wolf_attack_hit";
}
