/*
 * Tones down the glow of a spirit body's gear, gives it a tinted lamp, a puff cloud and two eyes,
 * and makes it the hover and interaction target for the ring tutorial. Awake registers the body
 * with RingTutorial and OnDestroy takes it out again. Start builds the lamp, the puffs and the
 * eyes in a tone read from the network object. Update runs Calm on a timer, searches for the head
 * bone a few times, has the owner destroy any body that is not the current bearer, and aims the
 * look-at at a nearby local player. LateUpdate then places the eyes on the head.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// The ring tutorial's bearer: a lamp, a cloud of puffs and two glowing eyes on a spirit body,
    /// with the glow of its gear toned down, and a hover text and interaction for the tutorial.
    /// </summary>
    internal sealed class RingBearerBody : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Read in Start for the colour index; on the owner, Update also uses it to destroy a body
        /// that is not the bearer.
        /// </summary>
        private ZNetView _view;
        private Character _character;
        /// <summary>
        /// Its m_lookAt is set every 0.3 s by Update; when this is null, the look-at step is
        /// skipped.
        /// </summary>
        private CharacterAnimEvent _events;
        /// <summary>
        /// The lamp Start makes; Fade writes its intensity, and Calm leaves it lit while putting
        /// out every other light.
        /// </summary>
        private Light _light;
        private Transform _head;
        private Transform _eyeLeft;
        private Transform _eyeRight;
        /// <summary>
        /// The puff cloud; Calm skips renderers under it, so the bearer's own effect is not
        /// switched off.
        /// </summary>
        private ParticleSystem _aura;
        /// <summary>
        /// Time of the next look-at update; starts at zero, so the first Update may set it.
        /// </summary>
        private float _nextLook;
        /// <summary>
        /// Time of the next owner check; every two seconds after the first.
        /// </summary>
        private float _ownCheck;
        private float _headAt;
        /// <summary>
        /// Counts head searches; Update stops searching after five misses, and the eyes then stay
        /// hidden.
        /// </summary>
        private int _headTries;
        private Color _tone;
        /// <summary>
        /// What is left of the lamp, 0 to 1, as set by Fade.
        /// </summary>
        private float _fade = 1f;

        // Calm runs again half a second later for its first seven sweeps, then every second and a half.
        private float _calmAt;
        /// <summary>
        /// Sweeps done so far; decides whether the next one is 0.5 s or 1.5 s away. _calmAt starts
        /// at zero, so the first Update sweeps at once.
        /// </summary>
        private int _calms;

        /// <summary>
        /// True when the name contains "cape" or "wing" in any letter case, as in "Cape_Mat"; a
        /// null name is false.
        /// </summary>
        private static bool Cape(string name)
        {
            return name != null && (name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Renderers already seen, so each is described in the log only once.</summary>
        private readonly System.Collections.Generic.HashSet<Renderer> _calmed =
            new System.Collections.Generic.HashSet<Renderer>();

        /// <summary>Lights already switched off, reported once.</summary>
        private readonly System.Collections.Generic.HashSet<Light> _lightsOff =
            new System.Collections.Generic.HashSet<Light>();

        /// <summary>The matte colour capes and wings are dyed.</summary>
        private static readonly Color AshGrey = new Color(0.30f, 0.29f, 0.28f, 1f);
        /// <summary>
        /// Shader property IDs are looked up once and shared by every bearer.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_Color");
        private static readonly int GlossId = Shader.PropertyToID("_Glossiness");
        private static readonly int MetalId = Shader.PropertyToID("_Metallic");
        private static readonly int MetalGlossId = Shader.PropertyToID("_MetalGloss");

        /// <summary>The lamp's strength; material glows brighter than a little above the glow peak are brought down to it.</summary>
        private const float LampPeak = 0.3f;
        /// <summary>
        /// Emission peaks above 0.16 are scaled down to 0.15; the 0.01 margin means a glow already
        /// brought down to 0.15 is not counted again on later sweeps.
        /// </summary>
        private const float GlowPeak = 0.15f;
        /// <summary>
        /// One block shared by all bearers; it is refilled from each renderer before use, so
        /// nothing carries over between renderers.
        /// </summary>
        private static MaterialPropertyBlock _block;

        /// <summary>Switches off effect renderers and every extra light, dyes capes and wings a matte
        /// ash grey and damps strong material glows, then logs what it changed.</summary>
        private void Calm()
        {
            // done counts changes made in this sweep, and further counts parts that were calmed
            // before and had to be changed again; them lists effects switched off, and saw lists
            // other changes for the log.
            int done = 0, further = 0;
            string them = "", saw = "";
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // The eyes are found by the name Start gives them, so that Calm does not switch
                // them off along with the effects.
                if (r == null || r.name == "ring_bearer_eye" || _aura != null && r.transform.IsChildOf(_aura.transform))
                {
                    continue;
                }

                // Add returns true only the first time a renderer is met, so its details are
                // logged once across all sweeps.
                bool firstSight = _calmed.Add(r);
                switch (r)
                {
                    case ParticleSystemRenderer _:
                    case LineRenderer _:
                    case TrailRenderer _:
                    // Particle, line and trail renderers, and any renderer OdinBody.Unlit accepts,
                    // are treated as effects and hidden rather than toned down.
                    case var _ when OdinBody.Unlit(r):
                        ParticleSystem ps = r.GetComponent<ParticleSystem>();
                        if (ps != null && ps.isPlaying)
                        {
                            // StopEmittingAndClear also removes particles already in the air, so
                            // the effect disappears at once.
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        }

                        // An effect renderer is counted only if it was still on; one found on
                        // again on a later sweep adds to further.
                        if (r.enabled)
                        {
                            r.enabled = false;
                            done++;
                            if (firstSight)
                            {
                                them += (them.Length > 0 ? ", " : "") + Path(r) + " (" + OdinBody.ShaderOf(r) + ")";
                            }
                            else
                            {
                                further++;
                            }
                        }

                        break;
                    default:
                        // kept renderers are only logged; ash marks the whole renderer matte by
                        // its own name, and a single material may still turn matte by its name.
                        bool kept = LegendLit.Skipped(r), ash = Cape(r.name);
                        foreach (Material m in r.materials)
                        {
                            if (m == null)
                            {
                                continue;
                            }

                            // The dye is applied to each material for each matte renderer.
                            bool matte = ash || Cape(m.name);
                            if (firstSight)
                            {
                                Plugin.Log.LogInfo("Ring tutorial: the Last Bearer wears " + Path(r) + " / " + m.name
                                    + " (" + (m.shader != null ? m.shader.name : "none") + ", " + r.GetType().Name
                                    + (r.gameObject.activeInHierarchy ? "" : ", hidden") + ", size "
                                    + r.bounds.size.ToString("F1") + ")"
                                    + (m.HasProperty(TintId) ? " colour " + m.GetColor(TintId).ToString("F2") : "")
                                    + (m.HasProperty(LegendLit.Emission) ? " glow " + m.GetColor(LegendLit.Emission).ToString("F2") : "")
                                    + (m.HasProperty(MetalId) ? " metal " + m.GetFloat(MetalId).ToString("F2") : "")
                                    + (kept ? ", left alone" : matte ? ", made matte ash grey" : "") + ".");
                            }

                            if (kept)
                            {
                                continue;
                            }

                            if (matte)
                            {
                                // The tint is compared first, so done counts only a colour that
                                // actually changed. The emission, gloss and metal settings are
                                // written on every sweep without being counted.
                                if (m.HasProperty(TintId) && m.GetColor(TintId) != AshGrey)
                                {
                                    m.SetColor(TintId, AshGrey);
                                    done++;
                                }

                                if (m.HasProperty(LegendLit.Emission))
                                {
                                    m.SetColor(LegendLit.Emission, Color.black);
                                }

                                if (m.HasProperty(GlossId))
                                {
                                    m.SetFloat(GlossId, 0.1f);
                                }

                                if (m.HasProperty(MetalId))
                                {
                                    m.SetFloat(MetalId, 0f);
                                }

                                if (m.HasProperty(MetalGlossId))
                                {
                                    m.SetFloat(MetalGlossId, 0.1f);
                                }

                                // A matte material skips the glow damping below, because its
                                // emission is already black.
                                continue;
                            }

                            if (!m.HasProperty(LegendLit.Emission))
                            {
                                continue;
                            }

                            Color glow = m.GetColor(LegendLit.Emission);
                            float peak = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                            if (peak > GlowPeak + 0.01f)
                            {
                                // Scales all four channels by the same factor, so the hue is kept.
                                // For example, glow (0.6, 0.3, 0.0) has a peak of 0.6 and a factor
                                // of 0.25, giving (0.15, 0.075, 0).
                                m.SetColor(LegendLit.Emission, glow * (GlowPeak / peak));
                                done++;
                                if (!firstSight)
                                {
                                    further++;
                                }
                            }
                        }

                        // A per-renderer property block can carry its own emission on top of the
                        // materials, so it is damped by the same rule.
                        if (!kept && r.HasPropertyBlock())
                        {
                            _block = _block ?? new MaterialPropertyBlock();
                            r.GetPropertyBlock(_block);
                            if (_block.HasColor(LegendLit.Emission))
                            {
                                Color glow = _block.GetColor(LegendLit.Emission);
                                float peak = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                                if (peak > GlowPeak + 0.01f)
                                {
                                    _block.SetColor(LegendLit.Emission, glow * (GlowPeak / peak));
                                    // The block is written back only when it was damped, so blocks
                                    // already under the peak stay as they were.
                                    r.SetPropertyBlock(_block);
                                    done++;
                                    saw += (saw.Length > 0 ? ", " : "") + Path(r) + " block glow " + glow.ToString("F2");
                                }
                            }
                        }

                        break;
                }
            }

            // Every light but the bearer's own lamp goes out; a bare light object is deactivated too.
            foreach (Light l in GetComponentsInChildren<Light>(true))
            {
                // Lights that are already off are not counted, so a quiet sweep adds nothing to
                // done.
                if (l == null || l == _light || !l.enabled)
                {
                    continue;
                }

                if (_lightsOff.Add(l))
                {
                    saw += (saw.Length > 0 ? ", " : "") + "light " + Path(l) + " " + l.type.ToString()
                        + " intensity " + l.intensity.ToString("F2") + " range " + l.range.ToString("F1")
                        + " colour " + l.color.ToString("F2") + " off";
                }
                else
                {
                    further++;
                }

                l.enabled = false;
                // The object is deactivated only when it holds nothing but the light. An object
                // that has a renderer or children only loses its light.
                if (l.GetComponent<Renderer>() == null && l.transform.childCount == 0)
                {
                    l.gameObject.SetActive(false);
                }

                done++;
            }

            // Sweeps that change nothing write no log, so the repeating timer stays quiet once the
            // gear is calm.
            if (done > 0)
            {
                Plugin.Log.LogInfo("Ring tutorial: the Last Bearer's gear glow is calmed on " + done
                    + " part(s)" + (them.Length > 0 ? ", effects off: " + them : "")
                    + (saw.Length > 0 ? ", also " + saw : "")
                    + (further > 0 ? ", " + further + " of them had turned bright again" : "") + ".");
            }
        }

        /// <summary>Where a calmed part sits in the body, for the log.</summary>
        private string Path(Component part)
        {
            // Builds the name chain up to, but not including, this body, as in
            // "Armature/Hips/cape". A part outside the body walks up to the scene root.
            string path = part.name;
            for (Transform at = part.transform.parent; at != null && at != transform; at = at.parent)
            {
                path = at.name + "/" + path;
            }

            return path;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _events = GetComponentInChildren<CharacterAnimEvent>();

            if (_character != null)
            {
                // Registered here and removed in OnDestroy, so RingTutorial.Bodies holds only live
                // bearer bodies.
                RingTutorial.Bodies.Add(_character);
            }
        }

        private void Start()
        {
            // Without a valid network view, or without a stored colour, the index is -1 for
            // ToneFor.
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            _tone = RingTutorial.ToneFor(zdo != null ? zdo.GetInt("MP_RingBearerColour", -1) : -1);

            _light = LanternLooks.Lamp(transform, new Vector3(0f, 1.6f, -0.4f), _tone, 3f, LampPeak, false);
            // The last argument scales with LanternCalm.Level through Lerp, which clamps. A level
            // of 0 gives 2 and a level of 1 gives 4.
            _aura = LanternLooks.Puffs(transform, new Vector3(0f, 0.9f, 0f), _tone, 1.8f, 0.05f, 0.12f, 0.2f, 0.45f, 20, 4f * Mathf.Lerp(0.5f, 1f, LanternCalm.Level));

            Material lit = LanternLooks.Glow(LanternLooks.Warm(_tone), 0.95f);
            Mesh sphere = LanternLooks.Primitive(PrimitiveType.Sphere);
            // Both eyes start at the body origin; LateUpdate moves them beside the head every
            // frame once it is found.
            _eyeLeft = LanternLooks.Part(transform, sphere, lit, Vector3.zero, Quaternion.identity, Vector3.one * 0.028f).transform;
            _eyeRight = LanternLooks.Part(transform, sphere, lit, Vector3.zero, Quaternion.identity, Vector3.one * 0.028f).transform;
            _eyeLeft.name = "ring_bearer_eye";
            _eyeRight.name = "ring_bearer_eye";

            // Hidden until the head is found.
            _eyeLeft.gameObject.SetActive(false);
            _eyeRight.gameObject.SetActive(false);
            // The first head search waits 0.3 s; later ones are one second apart, up to five
            // tries.
            _headAt = Time.time + 0.3f;
        }

        /// <summary>The colour the lamp, the puffs and the eyes are made in.</summary>
        internal Color Tone { get { return _tone; } }

        /// <summary>The head bone, once found.</summary>
        internal Transform Head { get { return _head; } }

        /// <summary>Dims the lamp by what is left; below half, the puffs stop.</summary>
        internal void Fade(float left)
        {
            _fade = Mathf.Clamp01(left);
            if (_light != null)
            {
                // The same 0.3 as LampPeak, scaled by the calm level and by what is left. For
                // example, a level of 1 and left 0.4 give 0.12.
                _light.intensity = 0.3f * LanternCalm.Level * _fade;
            }

            if (_aura != null && _fade < 0.5f)
            {
                ParticleSystem.EmissionModule emission = _aura.emission;
                // Only the emission rate is set to zero, so puffs already released finish their
                // lives.
                emission.rateOverTime = 0f;
            }
        }

        /// <summary>
        /// Looks for the head bone; once it is found, the eyes are shown. Tried again a second later
        /// while it is missing.
        /// </summary>
        private void FindHead()
        {
            // The try is counted and the next time set before the search, so a miss waits a second
            // for the next try.
            _headTries++;
            _headAt = Time.time + 1f;
            Transform head = Deep(transform, "Head");
            if (head != null)
            {
                _head = head;
                _eyeLeft.gameObject.SetActive(true);
                _eyeRight.gameObject.SetActive(true);
            }
        }

        /// <summary>Depth-first by name from <paramref name="from"/>.</summary>
        private static Transform Deep(Transform from, string name)
        {
            // Pre-order, exact and case-sensitive: from itself is checked first, and the first
            // match in child order wins.
            if (from.name == name)
            {
                return from;
            }

            for (int i = 0; i < from.childCount; i++)
            {
                Transform hit = Deep(from.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        private void Update()
        {
            if (Time.time >= _calmAt)
            {
                _calms++;
                // After the increment, sweeps 1 to 7 schedule the next one 0.5 s ahead, and from
                // the eighth on it is 1.5 s.
                _calmAt = Time.time + (_calms < 8 ? 0.5f : 1.5f);
                Calm();
            }

            // _eyeLeft is null until Start has run, so no search happens before the eyes exist.
            if (_head == null && _headTries < 5 && Time.time >= _headAt && _eyeLeft != null)
            {
                FindHead();
            }

            // One bearer per run: the owner removes any body that is not the current bearer.
            if (Time.time >= _ownCheck)
            {
                _ownCheck = Time.time + 2f;
                // Only the owner destroys, and it returns at once so the rest of Update does not
                // run on a body being removed.
                if (_view != null && _view.IsValid() && _view.IsOwner() && RingTutorial.Bearer != gameObject && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }

            // Looks at the local player when near.
            if (Time.time < _nextLook || _events == null)
            {
                return;
            }

            _nextLook = Time.time + 0.3f;
            Player player = Player.m_localPlayer;
            // Beyond 12 m, or with no local player or eye, the target is set to null, so the gaze
            // is released.
            _events.m_lookAt = player != null && player.m_eye != null && Vector3.Distance(player.transform.position, transform.position) < 12f ? player.m_eye : null;
        }

        /// <summary>
        /// Runs after animation, so the eyes follow the head bone's final pose.
        /// </summary>
        private void LateUpdate()
        {
            if (_head == null || _eyeLeft == null)
            {
                return;
            }

            Transform t = transform;
            // Only the x scale is read, so the offsets assume a uniformly scaled body.
            float scale = t.localScale.x;
            // With a scale of 1, the eyes sit 0.085 up and 0.13 forward of the head bone, 0.08
            // apart along the body's right.
            Vector3 at = _head.position + t.up * (0.085f * scale) + t.forward * (0.13f * scale);
            Vector3 across = t.right * (0.04f * scale);
            _eyeLeft.position = at - across;
            _eyeRight.position = at + across;
        }

        public string GetHoverText()
        {
            // Outside a run, or on a body that is not the bearer, only the name is shown.
            if (RingTutorial.Run == null || RingTutorial.Bearer != gameObject)
            {
                return Loc.T("ringtut_name");
            }

            string hover = Loc.T("ringtut_hover");
            // The hover text is passed through the game's Localization when it exists; otherwise
            // it is shown as Loc returned it.
            return Loc.T("ringtut_name") + "\n" + (Localization.instance != null ? Localization.instance.Localize(hover) : hover);
        }

        public string GetHoverName()
        {
            return Loc.T("ringtut_name");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, other users and bodies that are not the current bearer in a running
            // tutorial all return false.
            if (hold || user != Player.m_localPlayer || RingTutorial.Run == null || RingTutorial.Bearer != gameObject)
            {
                return false;
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Always false, so items used on the bearer are not taken.
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void OnDestroy()
        {
            // Undoes the registration from Awake.
            RingTutorial.Bodies.Remove(_character);
        }
    }
}
