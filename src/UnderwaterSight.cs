using UnityEngine;

namespace CysaRa.Content;

/// <summary>How the water looks to someone underwater: how thick it reads and what colour it takes with depth, and the light that marks a hall from below.</summary>
internal static class UnderwaterSight
{
    /// <summary>
    /// Depths in metres below the surface. Density and Colour both step between these two marks, so
    /// ShallowDepth has to stay above zero and below DeepDepth, or the second lerp divides by zero.
    /// </summary>
    internal const float ShallowDepth = 15f;
    internal const float DeepDepth = 45f;

    /// <summary>
    /// Fog thickness at the surface, at ShallowDepth and from DeepDepth on down. It only ever grows
    /// with depth.
    /// </summary>
    internal const float SurfaceDensity = 0.045f;
    internal const float ShallowDensity = 0.065f;
    internal const float DeepDensity = 0.11f;

    /// <summary>The least light there is, even down at the floor.</summary>
    internal const float Darkest = 0.5f;

    /// <summary>How far above the hall the light is placed.</summary>
    internal const float BeaconHeight = 7f;

    /// <summary>
    /// Light range in metres. The halo's Reach is kept far greater than this, so the glow can be
    /// seen from well beyond where the light itself falls.
    /// </summary>
    internal const float BeaconRange = 16f;
    internal const float BeaconIntensity = 0.7f;
    internal const float BeaconHalo = 5f;
    internal const float BeaconReach = 90f;

    /// <summary>
    /// Tint at the surface, at ShallowDepth and at DeepDepth and below. These are alpha 1 because
    /// the screen is mixed toward them.
    /// </summary>
    internal static readonly Color Shallow = new Color(0.14f, 0.42f, 0.45f, 1f);
    internal static readonly Color Middle = new Color(0.08f, 0.28f, 0.32f, 1f);
    internal static readonly Color Deep = new Color(0.03f, 0.12f, 0.16f, 1f);

    /// <summary>It has to stand out against water and sand alike, so this is pale cyan rather than white.</summary>
    internal static readonly Color BeaconColour = new Color(0.55f, 0.95f, 0.85f, 1f);

    /// <summary>
    /// Worked example: a depth of 30 is halfway from 15 to 45, so the density is 0.065 + 0.5 ×
    /// 0.045, which is 0.0875. Above the surface the depth is negative, the clamp holds it at zero
    /// and the result is SurfaceDensity. Anything past 45 stays at 0.11.
    /// </summary>
    internal static float Density(float depth)
    {
        if (depth <= ShallowDepth)
        {
            return Mathf.Lerp(SurfaceDensity, ShallowDensity, Mathf.Clamp01(depth / ShallowDepth));
        }
        return Mathf.Lerp(ShallowDensity, DeepDensity, Mathf.Clamp01((depth - ShallowDepth) / (DeepDepth - ShallowDepth)));
    }

    /// <summary>What the screen's colours are mixed toward to get the underwater grade, by how far down the player is; with sight, the depth counts for half.</summary>
    internal static Color Colour(float depth, bool sight)
    {
        // Worked example: with sight, a depth of 40 reads as 20, so the colour is a sixth of the
        // way from Middle toward Deep rather than most of the way.
        float reading = sight ? depth * 0.5f : depth;
        if (reading <= ShallowDepth)
        {
            return Color.Lerp(Shallow, Middle, Mathf.Clamp01(reading / ShallowDepth));
        }
        return Color.Lerp(Middle, Deep, Mathf.Clamp01((reading - ShallowDepth) / (DeepDepth - ShallowDepth)));
    }

    /// <summary>Puts a point light with a halo above a hall, once.</summary>
    internal static void AddBeacon(GameObject hall)
    {
        // The beacon's name is the only marker that it exists, so AddBeacon can be called again on
        // the same hall without adding a second light.
        if (hall == null || hall.transform.Find("MPUW_Beacon") != null)
        {
            return;
        }
        GameObject beacon = new GameObject("MPUW_Beacon");
        // Passing false keeps the local position, so the light rides along with the hall wherever
        // it stands.
        beacon.transform.SetParent(hall.transform, false);
        beacon.transform.localPosition = new Vector3(0f, BeaconHeight, 0f);
        Light light = beacon.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = BeaconColour;
        light.range = BeaconRange;
        light.intensity = BeaconIntensity;
        light.shadows = LightShadows.None;
        // Forcing a pixel light means it always lights up in full, rather than being left out when
        // a scene has many lights.
        light.renderMode = LightRenderMode.ForcePixel;
        UnderwaterHalo halo = beacon.AddComponent<UnderwaterHalo>();
        halo.Colour = new Color(BeaconColour.r, BeaconColour.g, BeaconColour.b, 0.12f);
        halo.Size = BeaconHalo;
        halo.Reach = BeaconReach;
    }
}
