/*
 * Vaults the player forward, or backward when they are clearly moving back, to the farthest
 * landing spot that Vegtamr.Landing accepts, then carries them along a raised arc in a coroutine
 * and strikes everything near the landing. Flying is true for the arc and, together with
 * HelGateRide.Riding, stops two movement powers from running at once: Vault refuses while either
 * is set, and HelGateRide.Loose refuses while Flying is set. Cooldown and stamina are charged only
 * once a landing has been found.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The secondary that vaults: it plants the butt and arcs the player
/// forward, over water and low ground, landing in a spin that strikes
/// whatever is near.</summary>
internal sealed class PoleVault
{
    /// <summary>Set while a vault is in the air, so other powers that move
    /// the player can stand aside.</summary>
    internal static bool Flying { get; private set; }

    /// <summary>
    /// Far is scaled by reach and clamped to 2–14 m; Short is the nearest distance tried; Height is
    /// the arc's peak; Flight is its duration in seconds.
    /// </summary>
    internal float Far = 8f, Short = 3f, Height = 2.4f, Flight = 0.5f;
    internal float Radius = 3.6f, Share = 1.1f, Push = 90f, Stagger = 4f;
    internal float Stamina = 8f, Cooldown = 3.5f;
    internal string Start = "sfx_fallenvalkyrie_wingflap";
    internal string Look = "fx_fallenfalkyrie_spin";
    internal string Sound = "sfx_frozenking_frozentwirl_wind";
    internal string Hit = "fx_lightningweapon_hit";
    private float _readyAt;

    internal string Forge(Legend legend)
    {
        _readyAt = 0f;
        Flying = false;
        return $", a secondary that plants the butt and vaults up to " +
               $"{Mathf.RoundToInt(Far).ToString(CultureInfo.InvariantCulture)} m, over water and low ground, landing in a spin";
    }

    /// <summary>
    /// Clears Flying so neither this power nor the ride stays blocked by a set flag.
    /// </summary>
    internal void Forget() => Flying = false;

    internal void Vault(Player player, ItemDrop.ItemData item, Legend legend)
    {
        // Refuses during a vault or a ride so two coroutines never move the player together.
        if (player == null || item == null || player.IsDead() || Flying || HelGateRide.Riding) return;
        if (Time.time < _readyAt)
        {
            // Rounded up, so 0.3 s left reads as 1.
            LegendKit.Say(player, "legend_vegtamr_vault_cooling",
                Mathf.CeilToInt(_readyAt - Time.time));
            return;
        }
        if (!player.HaveStamina(Stamina))
        {
            LegendKit.Say(player, "legend_vegtamr_vault_tired");
            return;
        }
        // Facing decides the way, unless the player is clearly moving
        // backwards, which vaults them back.
        Vector3 from = player.transform.position;
        Vector3 facing = OdinsRavens.Flat(player.transform.forward);
        Vector3 move = OdinsRavens.Flat(player.GetMoveDir());
        // Backward needs real movement, over 0.1 in XZ length, pointing more than 0.35 against the
        // facing.
        Vector3 way = Utils.LengthXZ(player.GetMoveDir()) > 0.1f && Vector3.Dot(move, facing) < -0.35f
            ? -facing : facing;
        float far = Mathf.Clamp(Far * LegendGrowth.Reach(item), 2f, 14f);
        float rise = Mathf.Clamp(Height, 0.5f, 5f);
        // Farthest landing first, stepping back until one fits.
        Vector3 to = from;
        bool can = false;
        // With Far 8 and reach 1, distances 8, 7.5 and so on down to 3 are tried, and the first
        // landing that fits wins; Short is clamped into 1..far.
        for (float n = far; n >= Mathf.Clamp(Short, 1f, far); n -= 0.5f)
        {
            if (!Vegtamr.Landing(from, from + way * n, rise, out to)) continue;
            can = true;
            break;
        }
        // A blocked vault returns before cooldown or stamina are spent.
        if (!can)
        {
            LegendKit.Say(player, "legend_vegtamr_vault_blocked");
            return;
        }
        _readyAt = Time.time + Mathf.Max(0.2f, Cooldown);
        player.UseStamina(Stamina);
        Vegtamr.Show(Start, from);
        VegtamrRing.Burst(from, 0.2f, 1.6f, 0.3f, VegtamrLooks.Storm, 0.08f, 0.1f);
        Supporters.Run(Arc(player, item, from, to, rise, way));
    }

    private IEnumerator Arc(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 to,
                            float lift, Vector3 way)
    {
        // Set before the first frame of movement and cleared in the finally below.
        Flying = true;
        float took = Mathf.Clamp(Flight, 0.2f, 1.2f);
        float began = Time.time;
        // Rotation is held fixed for the whole arc, so a backward vault keeps the player facing
        // forward.
        Quaternion facing = player.transform.rotation;
        // The finally clears Flying whether the loop finishes or the death check exits the
        // coroutine.
        try
        {
            while (true)
            {
                if (player == null || player.IsDead()) yield break;
                float t = Mathf.Clamp01((Time.time - began) / took);
                // The term 4·lift·t·(1−t) is zero at both ends and equals lift at t = 0.5; with
                // lift 2.4, the midpoint is 2.4 m above the straight line.
                Vector3 at = Vector3.Lerp(from, to, t) + Vector3.up * (4f * lift * t * (1f - t));
                CreatureMover.Move(player, at, facing);
                Vegtamr.Settle(player, at.y);
                if (t >= 1f) break;
                yield return null;
            }
        }
        finally { Flying = false; }
        // Checked again, because the arc may have ended through the death check.
        if (player == null || player.IsDead()) yield break;
        Vegtamr.Settle(player, to.y);
        float reach = Radius * LegendGrowth.Reach(item);
        VegtamrLooks.Tone(
            LegendFx.Show(Look, to + Vector3.up * 0.8f, Quaternion.LookRotation(way),
                LegendFx.Big(0.6f, 1f), 2f, FxNear.Ground),
            VegtamrLooks.Storm);
        Vegtamr.Show(Sound, to);
        VegtamrRing.Burst(to, 0.5f, reach, 0.35f, VegtamrLooks.Storm, 0.14f, 0.15f);
        // The landing spin strikes everything around it.
        List<Character> hit = new(12);
        OdinsTwinBlades.Around(player, to + Vector3.up * 0.9f, reach, hit);
        foreach (Character who in hit)
        {
            float taken = LegendKit.Roll(player, item, Share);
            // Each target is pushed away from the landing point.
            JarlPowers.Strike(player, item, who, Vegtamr.Road(taken), Push, Stagger,
                who.transform.position - to);
            VegtamrLooks.Tone(
                LegendFx.Show(Hit, who.GetCenterPoint(), Quaternion.identity, 1f, 2f,
                    FxNear.Push),
                VegtamrLooks.Storm);
        }
    }

    internal string Describe(ItemDrop.ItemData item) => Loc.T(
        "legend_power_vegtamr_vault",
        Mathf.RoundToInt(Far * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
}
