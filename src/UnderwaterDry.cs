/*
 * Runs once per decoration, in Start, and does nothing in headless mode or when the piece sits
 * below the water line less Depth. Otherwise it writes dimmed values into each renderer's property
 * block, so the shared materials themselves are left unchanged. It also scales the intensity of
 * every child light. Painted materials are found by shader name prefix and emissive ones by their
 * emission colour.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A decoration placed above the water line is toned down: painted
    // materials lose most of their glow and tint, emissive ones most of
    // their emission, and lights most of their intensity.
    internal sealed class UnderwaterDry : MonoBehaviour
    {
        /// <summary>
        /// Pieces up to 0.6 below the water level still count as above: with the level at 30, any y
        /// above 29.4.
        /// </summary>
        internal const float Depth = 0.6f;

        internal const float DryGlow = 0.04f;
        internal const float DryTint = 0.78f;
        internal const float DryEmission = 0.25f;
        internal const float DryLamp = 0.35f;
        internal const string PaintShader = "CysaRa/VertexColour";

        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static MaterialPropertyBlock _block;

        internal static bool Above(Vector3 at)
        {
            // 30 is used when no ZoneSystem exists yet.
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return at.y > level - Depth;
        }

        private void Start()
        {
            if (UnderwaterAmbience.Headless || !Above(transform.position))
            {
                return;
            }
            // One block is shared by all instances. GetPropertyBlock refills it from each renderer
            // before writing, so overrides already on that renderer are kept.
            _block = _block ?? new MaterialPropertyBlock();
            foreach (Renderer rend in GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null || rend is ParticleSystemRenderer || rend is LineRenderer || rend is TrailRenderer)
                {
                    continue;
                }
                Material[] mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null)
                    {
                        continue;
                    }
                    bool painted = mat.shader != null && mat.shader.name.StartsWith(PaintShader, StringComparison.Ordinal);
                    // Emission counts only when one of its channels exceeds 0.05, and a painted
                    // material is never also treated as emissive.
                    bool emissive = !painted && mat.HasProperty(EmissionId) && mat.GetColor(EmissionId).maxColorComponent > 0.05f;
                    if (!painted && !emissive)
                    {
                        continue;
                    }
                    // A single-material renderer uses the whole-renderer block; otherwise the
                    // block is read and written for material slot i only.
                    if (mats.Length == 1)
                    {
                        rend.GetPropertyBlock(_block);
                    }
                    else
                    {
                        rend.GetPropertyBlock(_block, i);
                    }
                    if (painted)
                    {
                        if (mat.HasProperty(GlowId))
                        {
                            // Glow is capped, never raised: 0.5 becomes 0.04, while 0.02 stays
                            // 0.02.
                            _block.SetFloat(GlowId, Mathf.Min(mat.GetFloat(GlowId), DryGlow));
                        }
                        if (mat.HasProperty(TintId))
                        {
                            Color tint = mat.GetColor(TintId);
                            // A tint of (1, 1, 1, a) becomes (0.78, 0.78, 0.78, a).
                            _block.SetColor(TintId, new Color(tint.r * DryTint, tint.g * DryTint, tint.b * DryTint, tint.a));
                        }
                    }
                    else
                    {
                        // Multiplying a Color by a float scales its alpha as well as its RGB.
                        _block.SetColor(EmissionId, mat.GetColor(EmissionId) * DryEmission);
                    }
                    if (mats.Length == 1)
                    {
                        rend.SetPropertyBlock(_block);
                    }
                    else
                    {
                        rend.SetPropertyBlock(_block, i);
                    }
                }
            }
            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    // This scales whatever intensity the light has at Start; lights made by Lights
                    // go from 1.1 to 0.385, or from 0.8 to 0.28.
                    light.intensity *= DryLamp;
                }
            }
        }
    }
}
