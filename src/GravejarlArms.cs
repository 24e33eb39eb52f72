using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Gives each of the Gravejarl's weapons the look of a magic one: a pale blue glow on
/// its parts and a light over the blade.
/// </summary>
internal static class GravejarlArms
{
    /// <summary>The name of the light object, by which it is found again.</summary>
    internal const string GlowName = "MP_GravejarlGlow";
    /// <summary>
    /// Rage reuses this colour for phase 1 and below.
    /// </summary>
    internal static readonly Color Calm = new Color(0.35f, 0.75f, 1f, 1f);

    /// <summary>
    /// Makes every part of one of his weapons glow and puts a light over the blade.
    ///
    /// The light is made here and found again by name, so the bloodlust can recolour and
    /// brighten it; a weapon that already has it is left alone.
    /// </summary>
    internal static void Enchant(GameObject weapon)
    {
        if (weapon == null)
            return;

        /* Everything goes on the weapon's attach node, or on its root when it has none. */
        Transform? mount = weapon.transform.Find("attach");
        Transform firm = mount != null ? mount : weapon.transform;
        // The light's presence marks a weapon as done, so calling Enchant again does nothing.
        if (firm.Find(GlowName) != null)
            return;

        int edges = 0;
        /* Own copies of the materials, so the shared ones are left as they are. */
        OwnedLooks own = OwnedLooks.On(firm.gameObject);
        foreach (Renderer part in firm.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material metal in own.Own(part))
            {
                if (metal == null)
                    continue;
                metal.EnableKeyword("_EMISSION");
                metal.SetColor("_EmissionColor", Calm * 1.4f);
            }
            // This counts renderers, not materials.
            edges++;
        }

        GameObject burns = new GameObject(GlowName);
        // false keeps local values, so the position below is measured from the mount.
        burns.transform.SetParent(firm, false);
        burns.transform.localPosition = new Vector3(0f, 0.5f, 0f);

        /* Handed to FxCalm first, like the other lights of the fight. */
        Light lamp = FxCalm.Calm(burns.AddComponent<Light>());
        lamp.type = LightType.Point;
        lamp.color = Calm;
        lamp.range = 3f;
        lamp.intensity = 1.3f;
        lamp.shadows = LightShadows.None;

        Plugin.Detail("The Gravejarl's " + weapon.name + " is enchanted: " + edges
            + " part(s) glow and a light burns on the blade.");
    }
}
