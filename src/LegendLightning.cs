/*
 * Two data holders for bolt and wave powers: settings fixed by the constructor, plus a Made slot
 * that is filled with a built object later.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace CysaRa.Content;

internal sealed class LegendBolt
{
    internal readonly string Source;
    internal readonly HitData.DamageType Element;
    internal readonly float Share;
    internal readonly float Speed;
    internal readonly float Range;
    internal readonly float Radius;

    internal GameObject Made;
    /// <summary>
    /// Clear until a tint is set.
    /// </summary>
    internal Color Tint = Color.clear;
    internal float Glow = 2f;

    internal LegendBolt(string source, HitData.DamageType element, float share,
        float speed, float range, float radius)
    {
        Source = source;
        Element = element;
        Share = share;
        Speed = speed;
        Range = range;
        Radius = radius;
    }
}

internal sealed class LegendWave
{
    internal readonly string Source;
    internal readonly HitData.DamageType Element;
    internal readonly float Share;
    internal readonly float Radius;
    internal readonly float Stamina;
    internal readonly string[] Looks;
    internal readonly float Spread;

    internal GameObject Made;

    internal LegendWave(string source, HitData.DamageType element, float share, float radius, float stamina,
        string[] looks = null, float spread = 1f)
    {
        Source = source;
        Element = element;
        Share = share;
        Radius = radius;
        Stamina = stamina;
        // A null looks becomes an empty array, so readers can loop over Looks without a null
        // check.
        Looks = looks ?? new string[0];
        Spread = spread;
    }
}
