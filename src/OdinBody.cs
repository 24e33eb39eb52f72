/*
 * Dresses and styles an Odin NPC, tones down the glow of his gear and spear, turns his head toward
 * the nearby local player, and opens his panel when used. Awake registers the character with
 * NpcGuard and OnDestroy unregisters it. Start dresses him through his ZDO, then calls ApplyLook
 * and Dim. Update repeats both on timers so renderers and lights that show up later still get
 * handled. The _dimmed set makes each renderer pass through Dim only once, so later passes touch
 * only new renderers plus any lights still above the cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using CysaRa.Api;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// Odin's body: dresses him, tones down his glowing gear, turns his head to a nearby player and opens his panel when used.
    /// </summary>
    internal sealed class OdinBody : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Null when the object has no ZNetView; Start checks this before dressing.
        /// </summary>
        private ZNetView _view;
        /// <summary>
        /// Its m_lookAt is the head-turn target Update sets; when no CharacterAnimEvent is found,
        /// the head-turn step is skipped.
        /// </summary>
        private CharacterAnimEvent _events;
        private float _nextLook;
        /// <summary>
        /// Counts the look refreshes done so far; Update stops them after six.
        /// </summary>
        private int _looks;
        /// <summary>
        /// _nextLook, _lookAt and _dimAt all start at zero, so every timer in Update is due on the
        /// first frame.
        /// </summary>
        private float _lookAt;
        private float _dimAt;
        /// <summary>
        /// Renderers Dim has already handled; HashSet.Add returns false for a renderer already in
        /// it, which makes it skip that renderer.
        /// </summary>
        private readonly HashSet<Renderer> _dimmed = new HashSet<Renderer>();
        private static readonly Color Bronze = new Color(0.55f, 0.4f, 0.22f, 1f);
        private static readonly Color RobeRed = new Color(0.42f, 0.12f, 0.1f, 1f);
        private static readonly int TintId = Shader.PropertyToID("_Color");
        private static readonly int GlossId = Shader.PropertyToID("_Glossiness");
        private static readonly int MetalId = Shader.PropertyToID("_Metallic");
        /// <summary>
        /// Cap on the brightest channel of a material's emission colour.
        /// </summary>
        private const float DimPeak = 0.12f;
        /// <summary>
        /// Cap on light intensity.
        /// </summary>
        private const float LightPeak = 0.4f;

        /// <summary>Pale skin, white hair and beard, using the longest wanted styles available.</summary>
        private void ApplyLook()
        {
            VisEquipment look = GetComponent<VisEquipment>();
            // Without VisEquipment there is nothing to style.
            if (look == null)
            {
                return;
            }

            List<string> hairs = VikingBody.Customizations("Hair");
            List<string> beards = VikingBody.Customizations("Beard");
            look.SetModel(0);
            look.SetSkinColor(new Vector3(1f, 0.86f, 0.74f));
            look.SetHairColor(new Vector3(0.95f, 0.95f, 0.93f));
            // An empty list leaves the current hair alone; beards below follow the same rule.
            if (hairs.Count > 0)
            {
                look.SetHairItem(OdinStones.Longest(hairs, OdinStones.HairWanted).GetStableHashCode());
            }

            if (beards.Count > 0)
            {
                look.SetBeardItem(OdinStones.Longest(beards, OdinStones.BeardWanted).GetStableHashCode());
            }
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _events = GetComponentInChildren<CharacterAnimEvent>();
            NpcGuard.Register(GetComponent<Character>());
        }

        private void Start()
        {
            if (_view != null && _view.IsValid())
            {
                OdinStones.Dress(_view.GetZDO());
            }

            ApplyLook();
            Dim();
        }

        private void OnDestroy()
        {
            NpcGuard.Unregister(GetComponent<Character>());
        }

        /// <summary>Turns off effects and lights on the spear, makes headgear, robe and spear materials matte, and caps the emission and light intensity of everything else. Each renderer is handled once.</summary>
        private void Dim()
        {
            int done = 0;
            string names = "";
            // Includes inactive children's renderers only if Unity's default for this call does;
            // any renderer found is checked against _dimmed first.
            foreach (Renderer shown in GetComponentsInChildren<Renderer>())
            {
                if (!_dimmed.Add(shown))
                {
                    continue;
                }

                // Effect-type renderers are switched off only when they sit on the spear; effect
                // renderers elsewhere fall through to the emission cap below.
                if (shown is ParticleSystemRenderer || shown is LineRenderer || shown is TrailRenderer || Unlit(shown))
                {
                    if (OnSpear(shown.transform))
                    {
                        shown.enabled = false;
                        done++;
                        names += (names.Length > 0 ? ", " : "") + shown.name + " (" + ShaderOf(shown) + ") spear effect off";
                        continue;
                    }
                }

                if (OnSpear(shown.transform))
                {
                    names += (names.Length > 0 ? ", " : "") + "spear part " + shown.name + " (" + ShaderOf(shown) + ")";
                }

                // A renderer named "sash" under the spear skips the LegendLit.Skipped test and
                // takes the matte bronze treatment below.
                bool faceBlaze = shown.name == "sash" && OnSpear(shown.transform);
                if (!faceBlaze && LegendLit.Skipped(shown))
                {
                    continue;
                }

                foreach (Material mat in shown.materials)
                {
                    if (mat == null || !mat.HasProperty(LegendLit.Emission))
                    {
                        continue;
                    }

                    Color was = mat.GetColor(LegendLit.Emission);
                    float peak = Mathf.Max(was.r, Mathf.Max(was.g, was.b));
                    bool headgear = mat.name.IndexOf("AdminRegalia_Gear", StringComparison.Ordinal) >= 0;
                    bool robe = shown.name.StartsWith("MageArmorBody", StringComparison.Ordinal);
                    bool haft = faceBlaze || mat.name.IndexOf("Gungnir", StringComparison.Ordinal) >= 0;
                    // Headgear, robe and spear materials lose all emission, go matte and get a
                    // flat tint; the robe gets metallic 0 and red, the others metallic 0.2 and
                    // bronze.
                    if (headgear || robe || haft)
                    {
                        mat.SetColor(LegendLit.Emission, Color.black);
                        Matte(mat, robe ? 0f : 0.2f);
                        string cleared = NoRim(mat);
                        if (cleared.Length > 0)
                        {
                            names += (names.Length > 0 ? ", " : "") + mat.name + " rim cut (" + cleared + ")";
                        }

                        if (mat.HasProperty(TintId))
                        {
                            mat.SetColor(TintId, robe ? RobeRed : Bronze);
                        }

                        done++;
                        names += (names.Length > 0 ? ", " : "") + shown.name + "/" + mat.name + (robe ? " robe red" : " dull bronze");
                        continue;
                    }

                    // Emission already at or under the cap stays as it is.
                    if (peak <= DimPeak)
                    {
                        continue;
                    }

                    // Scales all channels by one ratio, keeping the hue: emission (0.6, 0.3, 0)
                    // has peak 0.6, ratio 0.12/0.6 = 0.2, giving (0.12, 0.06, 0). The ratio stays
                    // below 1 because peak is above DimPeak.
                    mat.SetColor(LegendLit.Emission, was * (DimPeak / peak));
                    done++;
                    names += (names.Length > 0 ? ", " : "") + shown.name + "/" + mat.name + " " + Two(peak) + " to " + Two(DimPeak);
                }
            }

            // Lights are not kept in _dimmed; a capped light sits at exactly LightPeak and fails
            // the check at 169, so repeat passes neither change it nor log it.
            foreach (Light lamp in GetComponentsInChildren<Light>())
            {
                if (lamp.enabled && OnSpear(lamp.transform))
                {
                    lamp.enabled = false;
                    names += (names.Length > 0 ? ", " : "") + "light " + lamp.name + " on the spear off";
                    done++;
                    continue;
                }

                if (lamp.intensity <= LightPeak)
                {
                    continue;
                }

                names += (names.Length > 0 ? ", " : "") + "light " + lamp.name + " " + Two(lamp.intensity);
                lamp.intensity = LightPeak;
                done++;
            }

            // Nothing is logged when a pass changes nothing, so the repeat calls from Update stay
            // quiet once everything is handled.
            if (done > 0)
            {
                Plugin.Log.LogInfo("Odin the Red: dimmed " + done + " glowing part(s): " + names + ".");
            }
        }

        /// <summary>Name of the renderer's shader for the log, or "none".</summary>
        internal static string ShaderOf(Renderer shown)
        {
            // Only the first shared material is reported.
            Material mat = shown != null ? shown.sharedMaterial : null;
            return mat != null && mat.shader != null ? mat.shader.name : "none";
        }

        /// <summary>True for a non-skinned renderer with a particle, additive, unlit or glow material.</summary>
        internal static bool Unlit(Renderer shown)
        {
            // Skinned meshes, such as body and worn gear, never count as effects.
            if (shown == null || shown is SkinnedMeshRenderer)
            {
                return false;
            }

            foreach (Material mat in shown.sharedMaterials)
            {
                // A null material or shader gives an empty name, which matches none of the
                // substrings.
                string shader = mat != null && mat.shader != null ? mat.shader.name : "";
                if (shader.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                    || shader.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                    || shader.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0
                    || (mat != null && mat.name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when the part sits under a transform named after the spear.</summary>
        private bool OnSpear(Transform part)
        {
            // The walk stops at Odin's own transform, so his root's name and anything above it are
            // never checked; the match on "Gungnir" is case-sensitive.
            for (Transform up = part; up != null && up != transform; up = up.parent)
            {
                if (up.name.IndexOf("Gungnir", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Zeroes the shader's rim and fresnel colour and float properties; returns the names cleared.</summary>
        private static string NoRim(Material mat)
        {
            string done = "";
            Shader shader = mat.shader;
            if (shader == null)
            {
                return done;
            }

            for (int p = 0; p < shader.GetPropertyCount(); p++)
            {
                string pname = shader.GetPropertyName(p);
                // Matches property names containing "Rim" or "Fresnel" in any letter case.
                if (pname.IndexOf("Rim", StringComparison.OrdinalIgnoreCase) < 0 && pname.IndexOf("Fresnel", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                ShaderPropertyType type = shader.GetPropertyType(p);
                if (type == ShaderPropertyType.Color)
                {
                    mat.SetColor(pname, Color.black);
                }
                else if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                {
                    mat.SetFloat(pname, 0f);
                }
                else
                {
                    // Textures, vectors and other types are left alone and not listed.
                    continue;
                }

                done += (done.Length > 0 ? " " : "") + pname;
            }
            // Names are separated by spaces; the result is empty when the shader is null or has no
            // such property.
            return done;
        }

        /// <summary>Low gloss and the given metallic value.</summary>
        private static void Matte(Material mat, float metal)
        {
            if (mat.HasProperty(GlossId))
            {
                // Gloss is always 0.2, whatever metal value is passed.
                mat.SetFloat(GlossId, 0.2f);
            }

            if (mat.HasProperty(MetalId))
            {
                mat.SetFloat(MetalId, metal);
            }
        }

        // Two decimals, invariant culture.
        private static string Two(float v)
        {
            // Invariant culture keeps a dot as the decimal mark in the log, e.g. 0.5f gives
            // "0.50".
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Reapplies the look once a second for six seconds, then dims every four seconds; turns his head to the local player when within 12m.</summary>
        private void Update()
        {
            // The first six due frames, one second apart, redo the look and a dim pass together.
            if (_looks < 6 && Time.time >= _lookAt)
            {
                _looks++;
                _lookAt = Time.time + 1f;
                ApplyLook();
                Dim();
            }
            else if (Time.time >= _dimAt)
            {
                _dimAt = Time.time + 4f;
                Dim();
            }

            // The head target is refreshed every 0.3 seconds rather than every frame.
            if (Time.time < _nextLook || _events == null)
            {
                return;
            }

            _nextLook = Time.time + 0.3f;
            Player local = Player.m_localPlayer;
            // Outside 12 metres, or with no local player or eye, the target is cleared to null so
            // he stops looking.
            _events.m_lookAt = local != null && local.m_eye != null && Vector3.Distance(local.transform.position, transform.position) < 12f ? local.m_eye : null;
        }

        public string GetHoverText()
        {
            // The game's Localize turns $KEY_Use into the bound use key.
            return Loc.T("odin_name") + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + Loc.T("odin_hover");
        }

        public string GetHoverName()
        {
            return Loc.T("odin_name");
        }

        /// <summary>Greets the local player and opens the welcome page, unless his arrival is still running.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and anyone but the local player are refused, which lets the game handle
            // the input elsewhere.
            if (hold || user != Player.m_localPlayer)
            {
                return false;
            }

            if (OdinArrival.Running != null)
            {
                // Returns true so the press counts as handled while the arrival runs, yet nothing
                // opens.
                return true;
            }

            // Met is called before the panel opens.
            OdinStones.Met(Player.m_localPlayer);
            OdinPanel.Open(OdinPanel.Page.Welcome);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // He takes no items.
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
