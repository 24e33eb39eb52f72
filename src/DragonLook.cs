using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// <para>
    /// A look built from the real <c>Dragon</c> prefab. The animated part of the prefab is copied,
    /// stripped of its scripts, joints, colliders, bodies and audio, its particles and lights switched
    /// off, and painted in the given body and glow colours.
    /// </para>
    /// <para>
    /// Each painted copy is kept per key under an inactive holder, and every look handed out is a
    /// fresh instance of it, scaled to the wanted length.
    /// </para>
    /// </summary>
    internal static class DragonLook
    {
        /// <summary>The prefab the look is copied from.</summary>
        internal const string Source = "Dragon";

        /// <summary>Where the copies made here are kept: an inactive holder of our own.</summary>
        private static GameObject _hold;

        /// <summary>The longest extent of the copy at scale one.</summary>
        private static float _length;

        /// <summary>Dragon looks made, for the diagnostic.</summary>
        internal static int Made;

        /// <summary>
        /// The length used when the measured extent falls outside a sensible range.
        /// </summary>
        private const float Moder = 16f;

        /// <summary>The copy for a key, painted to a body and a glow.</summary>
        private static GameObject Shape(string key, Color body, Color glow, float lit)
        {
            GameObject head;
            // A cached copy is reused. A copy destroyed by Unity compares equal to null, so it is
            // built again and its entry is overwritten.
            if (Shapes.TryGetValue(key, out head) && head != null)
            {
                return head;
            }

            GameObject prefab = LegendKit.Prefab(Source);
            // The true argument also finds an Animator on an inactive child. Without an Animator
            // there is nothing to copy, and the key is not cached.
            Animator host = prefab == null ? null : prefab.GetComponentInChildren<Animator>(true);
            if (host == null)
            {
                return null;
            }

            // The holder is created once and kept inactive, so the copies under it never run
            // scripts or render. DontDestroyOnLoad keeps it and the cached copies alive across
            // scene loads.
            if (_hold == null)
            {
                _hold = new GameObject("MP_DragonLooks");
                _hold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_hold);
            }

            // With false, the copy keeps its local transform under the holder. It is inactive in
            // the hierarchy because its parent is.
            GameObject made = UnityEngine.Object.Instantiate(host.gameObject, _hold.transform, false);
            made.name = "MP_DragonLook_" + key;

            // Stripping comes before painting and measuring, so neither of them touches anything
            // that is about to be removed.
            Strip(made);
            Paint(made, body, glow, lit);

            // The local transform is reset before measuring, so that Measure divides by the root's
            // own scale.
            made.transform.localPosition = Vector3.zero;
            made.transform.localRotation = Quaternion.identity;
            made.transform.localScale = Vector3.one;

            // Every key copies the same prefab, so the extent is measured once, from the first
            // copy, and shared by all keys.
            if (_length <= 0f)
            {
                _length = Measure(made);
            }

            Shapes[key] = made;
            return made;
        }

        /// <summary>
        /// Only the look left: no scripts, joints, colliders, rigid bodies or audio; particles and
        /// lights switched off.
        /// </summary>
        private static void Strip(GameObject made)
        {
            // DestroyImmediate is used so the later searches in this method no longer find these
            // components. Scripts go first.
            foreach (MonoBehaviour sage in made.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(sage);
            }

            // Joints are removed before rigid bodies, because Unity will not remove a Rigidbody
            // while a Joint still requires it.
            foreach (Joint joint in made.GetComponentsInChildren<Joint>(true))
            {
                UnityEngine.Object.DestroyImmediate(joint);
            }

            foreach (Collider hit in made.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(hit);
            }

            foreach (Rigidbody body in made.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }

            foreach (AudioSource sound in made.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(sound);
            }

            // Particle objects are switched off instead of destroyed. Lights are only disabled.
            foreach (ParticleSystem smoke in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                smoke.gameObject.SetActive(false);
            }

            foreach (Light glow in made.GetComponentsInChildren<Light>(true))
            {
                glow.enabled = false;
            }
        }

        /// <summary>
        /// <para>
        /// Painted and lit on a material of our own for every slot, so the prefab's shared materials
        /// are left untouched. The body colour goes to the tint properties, the glow (times the light
        /// level, clamped) to the emission.
        /// </para>
        /// <para>
        /// Particle, trail and line renderers are skipped. Shadows are turned off and skinned meshes
        /// keep updating off screen.
        /// </para>
        /// </summary>
        private static void Paint(GameObject made, Color body, Color glow, float lit)
        {
            foreach (Renderer head in made.GetComponentsInChildren<Renderer>(true))
            {
                if (head is ParticleSystemRenderer || head is TrailRenderer || head is LineRenderer)
                {
                    continue;
                }

                // sharedMaterials hands back an array, so edits to it take effect only when it is
                // assigned back below.
                Material[] skins = head.sharedMaterials;
                for (int i = 0; i < skins.Length; i++)
                {
                    if (skins[i] == null)
                    {
                        continue;
                    }

                    // Each slot gets its own copy of the material, so the prefab's shared
                    // materials stay untouched.
                    Material mine = new Material(skins[i]);
                    mine.name = "MP_DragonSkin";
                    // Only properties the shader has are set. A material with neither tint keeps
                    // its own colour.
                    if (mine.HasProperty(Tint))
                    {
                        mine.SetColor(Tint, body);
                    }

                    if (mine.HasProperty(Tone))
                    {
                        mine.SetColor(Tone, body);
                    }

                    if (mine.HasProperty(LegendLit.Emission))
                    {
                        mine.EnableKeyword("_EMISSION");
                        // The light level is clamped to 0 to 1.5. For example, lit 3 glows as 1.5
                        // times the glow colour, and a negative lit gives no emission.
                        mine.SetColor(LegendLit.Emission, glow * Mathf.Clamp(lit, 0f, 1.5f));
                    }

                    skins[i] = mine;
                }

                // Shadows are off for the look, and skinned meshes keep updating off screen so
                // animation is not frozen.
                head.sharedMaterials = skins;
                head.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                SkinnedMeshRenderer skin = head as SkinnedMeshRenderer;
                if (skin != null)
                {
                    skin.updateWhenOffscreen = true;
                }
            }
        }

        /// <summary>
        /// The longest mesh extent relative to the root's scale, for the scaling; <see cref="Moder" />
        /// when it falls outside two to sixty units.
        /// </summary>
        private static float Measure(GameObject made)
        {
            float longest = 0f;
            Vector3 whole = made.transform.lossyScale;
            foreach (Renderer head in made.GetComponentsInChildren<Renderer>(true))
            {
                Mesh shape = null;
                SkinnedMeshRenderer skin = head as SkinnedMeshRenderer;
                if (skin != null)
                {
                    shape = skin.sharedMesh;
                }
                else
                {
                    MeshFilter mesh = head.GetComponent<MeshFilter>();
                    shape = mesh != null ? mesh.sharedMesh : null;
                }

                if (shape == null)
                {
                    continue;
                }

                Vector3 mine = head.transform.lossyScale;
                // Each mesh size is scaled by its renderer's scale over the root's, which gives
                // the size in the root's units. The 0.0001 floor avoids dividing by a zero scale.
                Vector3 size = Vector3.Scale(
                    shape.bounds.size,
                    new Vector3(
                        mine.x / Mathf.Max(0.0001f, whole.x),
                        mine.y / Mathf.Max(0.0001f, whole.y),
                        mine.z / Mathf.Max(0.0001f, whole.z)));
                longest = Mathf.Max(longest, Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z))));
            }

            // An extent below 2 or above 60 falls back to Moder. For example, 1.2 gives 16, while
            // 24 stays 24.
            return longest < 2f || longest > 60f ? Moder : longest;
        }

        /// <summary>
        /// A new instance of the dragon look, scaled to <paramref name="length" /> and painted in the
        /// given body and glow colours.
        /// </summary>
        internal static DragonLookBody Make(string key, Color body, Color glow, float lit, float length)
        {
            // No look is made while LegendFx.Blind is set.
            if (LegendFx.Blind)
            {
                return null;
            }

            try
            {
                GameObject made = Shape(key, body, glow, lit);
                if (made == null)
                {
                    return null;
                }

                // The instance has no parent, so it is not inactive because of the holder. A copy
                // of the inactive source still starts inactive, which is why it is switched on
                // below.
                GameObject head = UnityEngine.Object.Instantiate(made);
                head.name = "MP_DragonLook";
                // For example, a wanted length of 32 with a measured 16 doubles the scale. Length
                // is floored at 0.2 and the measure at 0.5, so zero or negative values never
                // divide by zero or flip the model.
                head.transform.localScale = head.transform.localScale * (Mathf.Max(0.2f, length) / Mathf.Max(0.5f, _length));
                head.SetActive(true);
                Made++;
                DragonLookBody worn = head.AddComponent<DragonLookBody>();
                worn.Length = length;
                return worn;
            }
            catch (Exception exception)
            {
                // Any failure is logged and gives null, the same as a missing prefab.
                LegendKit.Warn("the dragon look could not be made", exception);
                return null;
            }
        }

        // Painted copies by key, and the ids of the tint properties.
        private static readonly Dictionary<string, GameObject> Shapes =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private static readonly int Tint = Shader.PropertyToID("_Color");
        private static readonly int Tone = Shader.PropertyToID("_TintColor");
    }
}
