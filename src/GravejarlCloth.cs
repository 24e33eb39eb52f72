using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Cloth hanging on the Gravejarl's body, simulated with Unity's Cloth.
///
/// Points at or above <see cref="PinAbove"/> are held in place; below it each point may
/// swing further the lower it sits, up to <see cref="Swing"/> metres once it is
/// <see cref="Reach"/> metres down.
/// </summary>
internal static class GravejarlCloth
{
    /// <summary>Points at this height or above do not move at all.</summary>
    private const float PinAbove = 1.3f;
    /// <summary>
    /// For example, a point at y 0.9 gets (1.3 − 0.9) / 0.8 = 0.5 and may swing 0.16 m. At y 0.5 or
    /// lower it gets the full 0.32 m.
    /// </summary>
    private const float Reach = 0.8f;
    private const float Swing = 0.32f;

    /// <summary>
    /// Static, keyed by holder name, so each name is logged once for every Gravejarl together.
    /// </summary>
    private static HashSet<string>? _said;

    /// <summary>
    /// Adds a Cloth to <paramref name="holder"/>, unless it has one already, and sets how
    /// far each of its points may swing. Logs the count once per holder name.
    /// </summary>
    internal static void Drape(GameObject holder)
    {
        // An existing Cloth keeps its own settings; nothing is reapplied.
        if (holder == null || holder.GetComponent<Cloth>() != null)
            return;

        try
        {
            Cloth cloth = holder.AddComponent<Cloth>();
            cloth.stretchingStiffness = 0.85f;
            cloth.bendingStiffness = 0.35f;
            cloth.damping = 0.25f;
            cloth.friction = 0.5f;
            cloth.useGravity = true;
            cloth.worldVelocityScale = 0.55f;
            cloth.worldAccelerationScale = 0.7f;

            Vector3[] vertices = cloth.vertices;
            ClothSkinningCoefficient[] coefficients = cloth.coefficients;
            int pinned = 0;
            // The loop stops at the shorter of the two arrays.
            for (int point = 0; point < coefficients.Length && point < vertices.Length; point++)
            {
                // The lower the point, the further it may swing.
                float amount = Mathf.Clamp01((PinAbove - vertices[point].y) / Reach);
                coefficients[point].maxDistance = amount * Swing;
                coefficients[point].collisionSphereDistance = 0f;
                // This counts points allowed more than 5 % of Swing, 0.016 m. It is the "swing"
                // figure in the log line.
                if (amount > 0.05f)
                    pinned++;
            }
            // coefficients hands back a copy, so the changed array must be assigned back to take
            // effect.
            cloth.coefficients = coefficients;

            string name = holder.name;
            _said ??= new HashSet<string>();
            if (_said.Add(name))
                Plugin.Log.LogInfo("Cloth on " + name + ": " + pinned + " of " + coefficients.Length
                    + " points swing, the rest are pinned above the chest. Every one of those points is "
                    + "simulated every frame, so if a fight costs frames this is the first number to look at.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("The Gravejarl's cloth could not be made to hang, so it stays stiff. Nothing else is affected. " + e.Message);
        }
    }
}
