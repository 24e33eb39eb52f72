using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // What a light reaches with, and how hard it burns, at run time.
    //
    // Both values rest on the game reshaping a light while it can be seen: a LightLod keeps its own
    // base range, and a LightFlicker rewrites the intensity every frame around its own base. So a
    // plain write to range and intensity lasts for a few frames and is then corrected, which is why
    // the real value belongs in the component the game reads it from rather than on the light. The
    // private fields are looked up by name through SafeAccess, so a changed private field switches
    // the feature off rather than breaking the build.
    internal static class LightTune
    {
        private static readonly AccessTools.FieldRef<LightLod, float> LodRange = SafeAccess.FieldRef<LightLod, float>("m_baseRange");
        private static readonly AccessTools.FieldRef<LightFlicker, float> FlickerBase = SafeAccess.FieldRef<LightFlicker, float>("m_baseIntensity");

        // The lamp's own reach and strength, or 0 when there is no light.
        internal static float BaseRange(Light light)
        {
            if (light == null) return 0f;
            LightLod lod = light.GetComponent<LightLod>();
            // A zero base range is taken as unset and falls through to the light's own range.
            if (lod != null && lod.m_lightLod && LodRange != null && LodRange(lod) > 0f) return LodRange(lod);
            return light.range;
        }

        internal static float BaseStrength(Light light)
        {
            if (light == null) return 0f;
            LightFlicker f = light.GetComponent<LightFlicker>();
            // The flicker base is only trusted while the light is active. An inactive light has
            // not been driven by the flicker, so its own intensity is the value that stands.
            if (f != null && FlickerBase != null && light.gameObject.activeInHierarchy) return FlickerBase(f);
            return light.intensity;
        }

        // The base is remembered in the LOD component; the light itself is only written where no
        // such base is kept, where the light is not active, or where it would otherwise reach
        // further than asked.
        internal static void Reach(Light light, float range)
        {
            if (light == null || float.IsNaN(range) || range < 0f) return;
            LightLod lod = light.GetComponent<LightLod>();
            bool kept = lod != null && lod.m_lightLod && LodRange != null;
            if (kept) LodRange(lod) = range;
            // An active light kept by a LOD is written only when it shrinks, so a smaller reach
            // shows now, while a larger one grows in through the LOD without a jump.
            if (!kept || !light.gameObject.activeInHierarchy || light.range > range) light.range = range;
        }

        internal static void Strength(Light light, float intensity)
        {
            if (light == null || float.IsNaN(intensity) || intensity < 0f) return;
            LightFlicker f = light.GetComponent<LightFlicker>();
            if (f != null && FlickerBase != null) FlickerBase(f) = intensity;
            // An active flickering light is left to pick up the new base on its next frame.
            if (f == null || !light.gameObject.activeInHierarchy) light.intensity = intensity;
        }

        // Moving the intensity is the flicker's one job, so a pulse is written in its own terms: the
        // speed and depth it asks for, with the wander switched off so the pulse repeats exactly.
        internal static void Pulse(Light light, float speed, float depth)
        {
            if (light == null) return;
            foreach (LightFlicker f in light.GetComponents<LightFlicker>())
            {
                f.m_flickerSpeed = speed;
                f.m_flickerIntensity = depth;
                // Movement is set to zero so the pulse repeats exactly instead of wandering.
                f.m_movement = 0f;
            }
        }

        // Keeps the lamp lit out to the given distance, without narrowing what a LOD already
        // covers further out.
        internal static void SeenFrom(Light light, float metres)
        {
            if (light == null) return;
            // Max means this never lowers a LOD distance that is already larger.
            foreach (LightLod lod in light.GetComponents<LightLod>()) lod.m_lightDistance = Mathf.Max(lod.m_lightDistance, metres);
        }
    }
}
