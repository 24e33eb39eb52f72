/*
 * Draws and keeps one beam of light per legendary cache, keyed by a string id. Place builds a beam
 * on first use, as two world-space lines and a point light under a root that survives scene loads,
 * and repaints it only when its spot, colour or day dimming changes. Keep and Clear destroy beams
 * whose id is no longer wanted or whose root is gone. Colour follows the legend's element, and Dim
 * lowers every alpha and the lamp by day. Any exception while placing turns beams off for the rest
 * of the session and removes those already drawn.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CysaRa.Content
{
    /// <summary>
    /// The beam that marks a legendary cache - two lines of light standing on the ground at its spot, as high as a tower, with
    /// a lamp in its foot that lights what is by it.
    /// </summary>
    internal static class LegendBeams
    {
        /// <summary>
        /// World units from the spot to the top of both lines.
        /// </summary>
        private const float Height = 320f;
        internal const float LampRange = 8f;
        /// <summary>
        /// Lamp intensity at night; by day Set multiplies it by DayDim, giving 2.2 × 0.45 = 0.99.
        /// </summary>
        internal const float LampNight = 2.2f;
        internal const float DayDim = 0.45f;

        /// <summary>
        /// Ordinal, so ids match by exact characters regardless of culture.
        /// </summary>
        private static readonly Dictionary<string, Beam> Beams = new Dictionary<string, Beam>(StringComparer.Ordinal);
        /// <summary>
        /// Reused scratch list, so Keep and Clear remove entries without changing Beams while
        /// enumerating it and without a new list each call.
        /// </summary>
        private static readonly List<string> Gone = new List<string>();
        private static Material _material;
        /// <summary>
        /// Set once the shader is missing or a Place throws; nothing in this class resets it, so
        /// Place returns false from then on.
        /// </summary>
        private static bool _failed;

        private sealed class Beam
        {
            internal GameObject Root;
            internal LineRenderer Core;
            internal LineRenderer Glow;
            internal Light Lamp;
            internal Vector3 At;
            internal Color Colour;
            /// <summary>
            /// The dim factor the beam was last painted with; together with At and Colour it lets
            /// Place skip repainting when nothing changed.
            /// </summary>
            internal float Dim;
        }

        internal static Color ColourOf(Legend legend)
        {
            // A null legend falls back to Physical and so to the default gold.
            switch (legend != null ? legend.Element : HitData.DamageType.Physical)
            {
                case HitData.DamageType.Fire: return new Color(1f, 0.45f, 0.1f);
                case HitData.DamageType.Frost: return new Color(0.45f, 0.85f, 1f);
                case HitData.DamageType.Lightning: return new Color(0.7f, 0.55f, 1f);
                case HitData.DamageType.Poison: return new Color(0.45f, 1f, 0.3f);
                case HitData.DamageType.Spirit: return new Color(1f, 0.95f, 0.75f);
                default: return new Color(1f, 0.78f, 0.3f);
            }
        }

        internal static bool Place(string id, Vector3 at, Color colour)
        {
            if (string.IsNullOrEmpty(id) || _failed)
            {
                return false;
            }

            try
            {
                // A root destroyed elsewhere compares equal to null, so a fresh beam is made and
                // replaces the stale entry.
                if (!Beams.TryGetValue(id, out Beam beam) || beam.Root == null)
                {
                    beam = Make(id, colour);
                    if (beam == null)
                    {
                        return false;
                    }

                    Beams[id] = beam;
                }

                float day = Dim();
                // Repaints only on a move of more than 0.1 units (0.01 is that distance squared),
                // a different colour, or a switch between day and night dimming.
                if ((beam.At - at).sqrMagnitude > 0.01f || beam.Colour != colour ||
                    !Mathf.Approximately(beam.Dim, day))
                {
                    Set(beam, at, colour, day);
                }

                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("Legendary caches: the beam of light over a cache could not be drawn, so caches go without it this session. " +
                                      ex.Message);
                // Clearing here removes the beams already drawn, so none is left half updated.
                Clear();
                return false;
            }
        }

        /// <summary>
        /// 1 at night or when there is no EnvMan, DayDim by day.
        /// </summary>
        internal static float Dim() => EnvMan.instance != null && EnvMan.IsDay() ? DayDim : 1f;

        /// <summary>The lamp lighting one legendary's spot, or nothing when its beam is not lit - at the foot of its two lines.</summary>
        internal static Light LampOf(string id)
        {
            return !string.IsNullOrEmpty(id) && Beams.TryGetValue(id, out Beam beam) && beam.Root != null ? beam.Lamp : null;
        }

        /// <summary>Takes away the beam of every legendary that is no longer placed, or whose beam has been destroyed.</summary>
        internal static void Keep(HashSet<string> wanted)
        {
            if (Beams.Count == 0)
            {
                return;
            }

            Gone.Clear();
            foreach (KeyValuePair<string, Beam> pair in Beams)
            {
                // A null set means nothing is wanted, so every beam goes.
                if (wanted == null || !wanted.Contains(pair.Key) || pair.Value.Root == null)
                {
                    Gone.Add(pair.Key);
                }
            }

            foreach (string id in Gone)
            {
                Drop(id);
            }

            Gone.Clear();
        }

        internal static void Clear()
        {
            Gone.Clear();
            Gone.AddRange(Beams.Keys);
            foreach (string id in Gone)
            {
                Drop(id);
            }

            Gone.Clear();
        }

        private static void Drop(string id)
        {
            if (Beams.TryGetValue(id, out Beam beam))
            {
                if (beam.Root != null)
                {
                    // Destroy happens at the end of the frame, but the entry is removed now, so
                    // the id can be placed again at once.
                    UnityEngine.Object.Destroy(beam.Root);
                }

                Beams.Remove(id);
            }
        }

        private static Beam Make(string id, Color colour)
        {
            Material material = Material();
            if (material == null)
            {
                return null;
            }

            GameObject root = new GameObject("CysaRa_LegendBeam_" + id);
            // Survives scene loads; only Drop, through Keep or Clear, destroys it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            Beam beam = new Beam
            {
                Root = root,
                Core = Line(root, "Core", material, 0.7f),
                Glow = Line(root, "Glow", material, 4.6f)
            };
            GameObject lamp = new GameObject("Lamp");
            lamp.transform.SetParent(root.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 2.5f, 0f);
            beam.Lamp = FxCalm.Calm(lamp.AddComponent<Light>());
            beam.Lamp.type = LightType.Point;
            beam.Lamp.range = LampRange;
            beam.Lamp.intensity = LampNight;
            // The lamp casts no shadows.
            beam.Lamp.shadows = LightShadows.None;
            // An impossible colour and dim make the first Place always differ, so Set paints the
            // new beam.
            beam.Colour = new Color(-1f, -1f, -1f);
            beam.Dim = -1f;
            return beam;
        }

        private static LineRenderer Line(GameObject root, string name, Material material, float width)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            // The core line is narrow (0.7) and the glow line wide (4.6), both from the same
            // material.
            line.widthMultiplier = width;
            line.numCapVertices = 0;
            // View-facing, so the two lines read as a round beam from any side.
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = material;
            return line;
        }

        private static void Set(Beam beam, Vector3 at, Color colour, float dim)
        {
            beam.At = at;
            beam.Colour = colour;
            beam.Dim = dim;
            beam.Root.transform.position = at;
            // The core is the colour moved 30% towards white, so fire (1, 0.45, 0.1) becomes (1,
            // 0.615, 0.37); its alpha runs from 0.75 × dim at the foot to 0.1 × dim at the top,
            // while the glow fades from 0.28 × dim to nothing.
            Paint(beam.Core, at, Color.Lerp(colour, Color.white, 0.3f), 0.75f * dim, 0.1f * dim);
            Paint(beam.Glow, at, colour, 0.28f * dim, 0f);
            if (beam.Lamp != null)
            {
                beam.Lamp.color = colour;
                beam.Lamp.intensity = LampNight * dim;
            }
        }

        private static void Paint(LineRenderer line, Vector3 at, Color colour, float bottom, float top)
        {
            if (line == null)
            {
                return;
            }

            // The beam starts just above the ground and fades out towards its top.
            line.SetPosition(0, at + Vector3.up * 0.2f);
            line.SetPosition(1, at + Vector3.up * Height);
            Gradient gradient = new Gradient();
            // Alpha keeps 80% of its foot value at mid-height, then falls to top; by day the
            // core's foot alpha is 0.75 × 0.45 = 0.3375.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(colour, 0f),
                    new GradientColorKey(colour, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(bottom, 0f),
                    new GradientAlphaKey(bottom * 0.8f, 0.5f),
                    new GradientAlphaKey(top, 1f)
                });
            line.colorGradient = gradient;
        }

        private static Material Material()
        {
            if (_material != null)
            {
                return _material;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                // Marks beams as failed, so later Place calls stop before searching for the shader
                // again.
                _failed = true;
                Plugin.Log.LogWarning("Legendary caches: the beam shader could not be found, so caches go without their beam of light.");
                return null;
            }

            // A render queue of 3100 draws the beams after Unity's standard transparent queue of
            // 3000.
            _material = new Material(shader) { name = "CysaRa_LegendBeam", renderQueue = 3100 };
            return _material;
        }
    }
}
