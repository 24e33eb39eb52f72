using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Makes a cloak hanging off the Gravejarl move with him.
///
/// The cloth follows its wearer through its world velocity and acceleration
/// scales; vertices high on the body stay pinned and the lower ones swing.
/// </summary>
internal static class GravejarlCloth
{
    /// <summary>
    /// Vertices at or above this height are pinned.
    /// </summary>
    private const float PinAbove = 1.3f;
    /// <summary>How far below the pin a vertex keeps full length; between here and the pin it falls off so the cut line is the anchors' and not a crease.</summary>
    private const float Reach = 0.8f;
    /// <summary>How far a hanging vertex is allowed off its skinned position.</summary>
    private const float Swing = 0.32f;

    /// <summary>
    /// Remembers object names already reported, so each cloth holder is logged once per session.
    /// </summary>
    private static HashSet<string> _said;

    /// <summary>
    /// Adds and configures cloth on the holder; does nothing if it already has
    /// cloth.
    /// </summary>
    internal static void Drape(GameObject holder)
    {
        // A holder that already has cloth keeps its settings untouched.
        if (holder == null || holder.GetComponent<Cloth>() != null)
        {
            return;
        }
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
            /*
             * Hanging ends swing, anchors stay. Only the max distance grows
             * with how far a vertex hangs; the collision sphere distance is
             * zeroed everywhere. Measured on vertex heights.
             */
            Vector3[] verts = cloth.vertices;
            ClothSkinningCoefficient[] co = cloth.coefficients;
            int swinging = 0;
            for (int i = 0; i < co.Length && i < verts.Length; i++)
            {
                // Heights are in the holder's local space. Worked example: y = 1.3 or above gives
                // 0 (pinned); y = 0.9 gives 0.5, swinging up to 0.16; y = 0.5 or below gives 1,
                // swinging the full 0.32.
                float hang = Mathf.Clamp01((PinAbove - verts[i].y) / Reach);
                co[i].maxDistance = hang * Swing;
                co[i].collisionSphereDistance = 0f;
                // Vertices with under 5% of the full swing are counted as pinned in the log.
                if (hang > 0.05f)
                {
                    swinging++;
                }
            }
            // Coefficients are copied out, so the edited array must be assigned back to take
            // effect.
            cloth.coefficients = co;
            string what = holder.name;
            if (_said == null)
            {
                _said = new HashSet<string>();
            }
            if (_said.Add(what))
            {
                Plugin.Log.LogInfo("Cloth on " + what + ": " + swinging + " of " + co.Length +
                    " points swing, the rest are pinned above the chest. Every one of those points is simulated every " +
                    "frame, so if a fight costs frames this is the first number to look at.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The Gravejarl's cloth could not be made to hang, so it stays stiff. " +
                "Nothing else is affected. " + e.Message);
        }
    }
}

/// <summary>
/// Gives the Gravejarl's weapon a calm glow: its materials emit, and a light
/// is placed under the weapon's "attach" node, or under the weapon itself when
/// it has none.
/// </summary>
internal static class GravejarlArms
{
    /// <summary>The name of the light object added to the weapon; its presence marks a weapon already enchanted.</summary>
    internal const string GlowName = "MP_GravejarlGlow";

    /// <summary>The calm blue of the glow.</summary>
    internal static readonly Color Calm = new Color(0.35f, 0.75f, 1f);

    /// <summary>
    /// Idempotent: a weapon that already carries the glow is left as found.
    /// </summary>
    internal static void Enchant(GameObject weapon)
    {
        if (weapon == null)
        {
            return;
        }
        Transform blade = weapon.transform.Find("attach");
        Transform point = blade != null ? blade : weapon.transform;
        // The glow object is looked for where it would be added, so a second call finds it and
        // leaves the weapon alone.
        if (point.Find(GlowName) != null)
        {
            return;
        }
        int glowing = 0;
        OwnedLooks owned = OwnedLooks.On(point.gameObject);
        foreach (Renderer rend in point.GetComponentsInChildren<Renderer>(true))
        {
            /*
             * Owned copies, so materials shared with other weapons are not
             * changed.
             */
            foreach (Material m in owned.Own(rend))
            {
                if (m == null)
                {
                    continue;
                }
                m.EnableKeyword("_EMISSION");
                // The starting emission uses the same 1.4 factor as phase one in GravejarlRage, so
                // the first phase changes nothing visible.
                m.SetColor("_EmissionColor", Calm * 1.4f);
            }
            // Counts renderers, not materials, so a renderer with only null materials still counts
            // as glowing.
            glowing++;
        }
        GameObject light = new GameObject(GlowName);
        light.transform.SetParent(point, false);
        light.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        Light l = FxCalm.Calm(light.AddComponent<Light>());
        l.type = LightType.Point;
        l.color = Calm;
        l.range = 3f;
        l.intensity = 1.3f;
        l.shadows = LightShadows.None;
        Plugin.Detail("The Gravejarl's " + weapon.name + " is enchanted: " + glowing +
            " part(s) glow and a light burns on the blade.");
    }
}

/// <summary>
/// Shows the Gravejarl's fight phase: his embers, his weapon's glow and its
/// light turn hotter, brighter and wider, and he grows larger, with each phase.
/// </summary>
internal sealed class GravejarlRage : MonoBehaviour
{
    private static readonly Color Hot = new Color(1f, 0.55f, 0.15f, 1f);
    private static readonly Color Bezerk = new Color(1f, 0.18f, 0.08f, 1f);

    /// <summary>How much larger each phase past the first makes him.</summary>
    private const float Swell = 0.07f;
    private Vector3 _base;
    private bool _known;

    internal static void Show(GameObject jarl, int phase)
    {
        if (jarl == null)
        {
            return;
        }
        GravejarlRage rage = jarl.GetComponent<GravejarlRage>();
        if (rage == null)
        {
            rage = jarl.AddComponent<GravejarlRage>();
        }
        rage.Apply(phase);
    }

    private void Apply(int phase)
    {
        if (!_known)
        {
            _known = true;
            // The first call's scale is taken as the base, so later phases grow from it instead of
            // compounding.
            _base = transform.localScale;
        }
        // Phases 1 and below add nothing. Phase 3 gives rows 2: glow 3.6, light intensity 3.7,
        // range 6, scale 1.14 times the base.
        int rows = Mathf.Max(0, phase - 1);
        // Phase 3 and above stay at the hottest colour, while intensity, range and size keep
        // climbing with each phase.
        Color column = phase >= 3 ? Bezerk : phase == 2 ? Hot : GravejarlArms.Calm;
        float glow = 1.4f + rows * 1.1f;
        foreach (Renderer rend in GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers whose object name contains "Ember" are recoloured, and only their
            // first material.
            if (rend == null || !rend.gameObject.name.Contains("Ember"))
            {
                continue;
            }
            Material[] mats = OwnedLooks.On(gameObject).Own(rend);
            if (mats.Length > 0 && mats[0] != null)
            {
                mats[0].SetColor("_EmissionColor", column * glow);
            }
        }
        foreach (Light l in GetComponentsInChildren<Light>(true))
        {
            if (l == null || l.gameObject.name != GravejarlArms.GlowName)
            {
                continue;
            }
            l.color = column;
            l.intensity = 1.3f + rows * 1.2f;
            l.range = 3f + rows * 1.5f;
            /*
             * The weapon's owned materials take the same colour as the light.
             */
            foreach (Renderer rend in l.transform.parent.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in OwnedLooks.On(l.transform.parent.gameObject).Own(rend))
                {
                    if (m != null)
                    {
                        m.SetColor("_EmissionColor", column * glow);
                    }
                }
            }
        }
        // Scale is set from the stored base, not multiplied, so repeating the same phase does not
        // grow him further.
        transform.localScale = _base * (1f + Swell * rows);
    }
}
