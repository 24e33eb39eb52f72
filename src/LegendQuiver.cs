/*
 * Holds the settings for an arrow-style power along with a Made slot and colours that are set
 * after construction.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace CysaRa.Content;

internal sealed class LegendQuiver
{
    internal readonly string Source;
    internal readonly HitData.DamageType Element;
    internal readonly float Share;
    internal readonly float Speed;
    internal readonly float Drop;
    internal readonly float Radius;
    internal readonly string[] Trails;
    internal readonly float Long;
    internal readonly float Thin;

    internal GameObject Made;
    internal Color Tint = Color.clear;
    internal Color Body = Color.clear;
    internal float Glow = 2f;

    internal LegendQuiver(string source, HitData.DamageType element, float share,
        float speed, float drop, float radius, string[] trails = null, float span = 0f, float thin = 0.1f)
    {
        Source = source;
        Element = element;
        Share = share;
        Speed = speed;
        Drop = drop;
        Radius = radius;
        // A null trails becomes an empty array.
        Trails = trails ?? new string[0];
        // The span argument is stored as Long.
        Long = span;
        Thin = thin;
    }
}
