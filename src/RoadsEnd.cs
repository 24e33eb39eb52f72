using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>A secondary that lands a ring around the player whose blow grows
/// with how far they have come since they last rested.</summary>
internal sealed class RoadsEnd
{
    /// <summary>
    /// Home is the share of might at zero distance from rest and Far the share at Reach metres or
    /// more; ShareAt moves between them linearly.
    /// </summary>
    internal float Radius = 14f, Home = 0.45f, Far = 2.1f, Reach = 2500f;
    internal float Run = 10f, Cooldown = 12f;
    internal float Push = 70f, Stagger = 3f, Roll = 0.4f;
    internal string Look = "fx_DvergerMage_Nova_ring";
    internal string Hit = "fx_chainlightning_hit";
    internal string Sound = "sfx_frozenking_doubleslam_explosion";
    private float _readyAt;

    internal string Forge(Legend legend)
    {
        // Forging clears the cooldown, so a newly forged weapon can fire at once.
        _readyAt = 0f;
        return
            $", and a sprint into a swing lands the whole road at once in a " +
            $"{Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture)} m " +
            $"ring that grows with the distance from your last rest";
    }

    /// <summary>Caps at Far once the player walks as far as Reach since the
    /// last rest.</summary>
    internal float ShareAt(float gone) =>
        Mathf.Lerp(Home, Far, Mathf.Clamp01(gone / Mathf.Max(1f, Reach)));

    /// <summary>
    /// ran is how long the player has been sprinting; Run is the minimum needed, and a negative Run
    /// counts as zero.
    /// </summary>
    internal bool Try(Player player, ItemDrop.ItemData item, Legend legend, float ran)
    {
        if (player == null || item == null || player.IsDead() ||
            ran < Mathf.Max(0f, Run) || Time.time < _readyAt) return false;
        // The cooldown is set before the wave runs and is never shorter than half a second. A
        // second call during the roll is refused, so two waves cannot overlap.
        _readyAt = Time.time + Mathf.Max(0.5f, Cooldown);
        // The distance is read once here, so the toast and the damage share agree even if resting
        // happens mid-wave.
        float gone = Vegtamr.FromRest(player);
        Supporters.Run(Rolling(player, item, ShareAt(gone)));
        LegendKit.Say(player, "legend_vegtamr_road", Mathf.RoundToInt(gone));
        return true;
    }

    /// <summary>Hits land as the ring reaches each one, so a long road reads as
    /// a wave rather than a detonation. Everything was already inside the
    /// radius when it started, so walking away buys nothing.</summary>
    private IEnumerator Rolling(Player player, ItemDrop.ItemData item, float share)
    {
        Vector3 middle = player.transform.position;
        // LegendGrowth.Reach scales the radius. For example, a reach of 1.5 turns 14 m into 21 m.
        float wide = Radius * LegendGrowth.Reach(item);
        // The roll time is clamped to between 0.05 and 1.5 seconds, so a zero or negative Roll
        // cannot make every hit land on one frame.
        float travel = Mathf.Clamp(Roll, 0.05f, 1.5f);
        VegtamrLooks.Tone(
            LegendFx.Show(Look, middle + Vector3.up * 0.3f, Quaternion.identity,
                LegendFx.Big(0.7f, 1.1f) * wide / 10f, 3f, FxNear.Ground),
            VegtamrLooks.Storm);
        Vegtamr.Show(Sound, middle);
        VegtamrRing.Burst(middle, 0.6f, wide, travel + 0.15f, VegtamrLooks.Storm, 0.22f, 0.12f);
        VegtamrRing.Burst(middle, 0.3f, wide * 0.92f, travel + 0.35f, VegtamrLooks.HelGrey,
            0.5f, 0.02f);
        // Targets are gathered once at the start, so creatures that walk in later are not hit and
        // ones that walk out still are.
        List<Character> hit = new(24);
        OdinsTwinBlades.Around(player, middle + Vector3.up * 0.8f, wide, hit);
        // Nearest first, so the wait loop below only ever moves forward in time. Unsorted, a far
        // target would hold back nearer ones.
        hit.Sort((a, b) =>
        {
            Vector3 fa = a.transform.position - middle;
            float n = fa.sqrMagnitude;
            return n.CompareTo((b.transform.position - middle).sqrMagnitude);
        });
        float started = Time.time;
        foreach (var who in hit)
        {
            // The wave stops if the caster dies or is unloaded mid-roll.
            if (player == null || player.IsDead()) break;
            if (who == null || who.IsDead()) continue;
            // By distance, not count, so the far edge lands last and still
            // inside the roll.
            float due = started + travel *
                Mathf.Clamp01(Vector3.Distance(who.transform.position, middle) / Mathf.Max(1f, wide));
            while (Time.time < due) yield return null;
            // Checked again because the target may have died or been destroyed while the wave
            // travelled.
            if (who == null || who.IsDead()) continue;
            float taken = LegendKit.Roll(player, item, share);
            JarlPowers.Strike(player, item, who, Vegtamr.Road(taken), Push, Stagger,
                who.transform.position - middle);
            VegtamrLooks.Tone(
                LegendFx.Show(Hit, who.GetCenterPoint(), Quaternion.identity, 1f, 2f,
                    FxNear.Push),
                VegtamrLooks.Storm);
        }
    }

    /// <summary>
    /// Shows the distance for the local player even when a different holder is asked about. Without
    /// a local player, the shown distance is zero.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item)
    {
        Player holder = Player.m_localPlayer;
        float gone = holder != null ? Vegtamr.FromRest(holder) : 0f;
        return Loc.T("legend_power_vegtamr_road",
            Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(LegendKit.Might(item) * ShareAt(gone)).ToString(CultureInfo.InvariantCulture),
            Mathf.RoundToInt(gone).ToString(CultureInfo.InvariantCulture));
    }
}
