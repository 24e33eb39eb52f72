/*
 * Counts a player's swings and, once enough have passed and the cooldown has run out, fires a
 * tinted projectile whose hit bursts into cold damage on characters near the impact point. The
 * share of might and the cooldown are blended between their base and grown values by the weapon's
 * growth. Forget clears the swing count and timer, and Forge calls it before returning its text.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>A soap bubble shot off every few swings that bursts in a cold splash.</summary>
internal sealed class SoapBubble
{
    /// <summary>Swings between bubbles.</summary>
    internal int Every = 3;

    /// <summary>Portion of the weapon's might a bubble carries.</summary>
    internal float Share = 0.25f;

    /// <summary>Share once the weapon is fully grown.</summary>
    internal float GrownShare = 0.50f;

    internal float Speed = 16f;

    internal float Range = 18f;

    internal float Blast = 3f;

    /// <summary>Pause between bubbles, and between grown ones.</summary>
    internal float Cooldown = 6f;

    internal float GrownCooldown = 3f;

    internal float Push = 5f;

    internal float Scale = 1.1f;

    internal float Pvp = 0.5f;

    internal string Source = "projectile_splitner_nature";

    /// <summary>The cast sound, and the effect and sound of the burst.</summary>
    internal string Cast = "sfx_dverger_ball_start";

    internal string Hit = "vfx_MeadSplash";

    internal string Sound = "sfx_ice_destroyed";

    /// <summary>Ice white and blue.</summary>
    internal Color Tint = new Color(0.86f, 0.92f, 1f, 1f);

    internal float Glow = 0.6f;

    private int _swings;

    private float _next;

    /// <summary>
    /// Counts bubbles fired; Forget leaves it as it is.
    /// </summary>
    internal int Blown;

    internal float ShareOf(ItemDrop.ItemData item) => Mathf.Lerp(Share, GrownShare, Telroria.Growth(item));

    internal float CooldownOf(ItemDrop.ItemData item) => Mathf.Lerp(Cooldown, GrownCooldown, Telroria.Growth(item));

    internal void Forget()
    {
        _swings = 0;
        _next = 0f;
    }

    internal bool Swing(Player player, ItemDrop.ItemData item, bool mop)
    {
        if (player == null || item == null || player.IsDead()) return false;
        _swings++;
        // Swings keep counting while the cooldown runs, so the first swing after it ends fires;
        // Every below 1 acts as 1.
        if (_swings < Mathf.Max(1, Every) || Time.time < _next) return false;
        GameObject ball = LegendKit.Prefab(Source);
        if (ball == null) return false;
        // The count resets only once the prefab is found, so with no prefab every later swing
        // tries again.
        _swings = 0;
        _next = Time.time + CooldownOf(item);
        Vector3 eye = player.GetCenterPoint() + Vector3.up * 0.3f;
        Vector3 dir = player.GetAimDir(eye);
        // A near-zero aim falls back to the character's facing before it is normalized.
        if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
        dir.Normalize();
        // The share is rolled once: the shot carries 40% of it as cold and the burst 60%, so 0.25
        // gives 0.1 and 0.15.
        float share = LegendKit.Roll(player, item, ShareOf(item));
        // The last value is Range over Speed plus 0.1, which is 18 / 16 + 0.1 = 1.225 at the
        // defaults.
        Projectile shot = LegendKit.Shoot(ball, player, item, eye + dir * 0.8f, dir, Speed,
            Telroria.Cold(share * 0.4f), Push, Range / Mathf.Max(1f, Speed) + 0.1f);
        if (shot == null) return false;
        shot.transform.localScale = shot.transform.localScale * Scale;
        if (!LegendFx.Blind) LegendKit.Drench(shot.gameObject, Tint, Glow);
        // The handler captures player, item and share, so the burst uses the values from the
        // moment of firing.
        shot.m_onHit = (Collider collider, Vector3 point, bool water) => { Burst(player, item, point, share * 0.6f); };
        OdinsTwinBlades.Show(Cast, eye);
        Blown++;
        return true;
    }

    private void Burst(Player player, ItemDrop.ItemData item, Vector3 point, float amount)
    {
        Telroria.Look(Hit, point, 0.7f, Tint, Glow);
        OdinsTwinBlades.Show(Sound, point);
        foreach (Character target in Telroria.Near(player, point, Blast))
        {
            // Each target is pushed along the line from the impact point to its own position.
            Telroria.Hit(player, item, target, Telroria.Cold(amount), Push, 0.30f, target.transform.position - point, Pvp);
        }
    }

    internal string Forge()
    {
        Forget();
        return ", a soap bubble off every " + Every.ToString(CultureInfo.InvariantCulture) + "rd swing that bursts in a cold splash";
    }

    internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_telroria_bubble",
        Every.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
        Mathf.RoundToInt(CooldownOf(item)).ToString(CultureInfo.InvariantCulture));
}
