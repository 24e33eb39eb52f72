/*
 * Gives portals a look of their own in two parts. PortalFrames patches TeleportWorld.Awake and
 * tints the frame of the metal portals named in Tints. It gives each renderer tinted copies of its
 * piece materials, cached per prefab and original material so that portals of one prefab share
 * their copies. PortalGlow is a component added by Attach to tiered portals and to the wood and
 * stone portals. It adds a point light and a ring of sparkles, and it keeps the portal's swirl
 * fade active at a reduced level. Two static maps find the glow from its portal or its swirl fade.
 * Refresh reads the camera, the player and the network state twice a second, while Update and
 * LateUpdate smooth and pulse the levels each frame. OnDestroy removes the map entries.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Tints the frame of each metal portal in its own metal.</summary>
    [HarmonyPatch]
    internal static class PortalFrames
    {
        /// <summary>
        /// When unset, On is false and no portal is painted.
        /// </summary>
        internal static PlayerOption<bool> Enabled;

        /* How much of the tint goes into the frame's own colour. */
        private const float Share = 0.6f;

        /// <summary>
        /// Keyed by prefab name with ordinal comparison. A portal whose prefab is not listed keeps
        /// its frame as it is.
        /// </summary>
        private static readonly Dictionary<string, Color> Tints =
            new Dictionary<string, Color>(StringComparer.Ordinal)
            {
                ["MP_PortalBronze"] = new Color(0.86f, 0.56f, 0.32f),
                ["MP_PortalIron"] = new Color(0.62f, 0.68f, 0.76f),
                ["MP_PortalSilver"] = new Color(0.88f, 0.87f, 0.97f),
                ["MP_PortalStation"] = new Color(0.95f, 0.8f, 0.45f),
                ["MP_PortalBlackMetal"] = new Color(0.34f, 0.42f, 0.37f)
            };

        /// <summary>
        /// Per prefab, maps each original shared material to its tinted copy. A copy is made once
        /// and reused by every later portal of that prefab.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Material, Material>> Made =
            new Dictionary<string, Dictionary<Material, Material>>(StringComparer.Ordinal);

        private static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>Paints a portal whose prefab name has a tint.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static void AfterAwake(TeleportWorld __instance)
        {
            if (!On || __instance == null)
            {
                return;
            }
            try
            {
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                Color tint;
                if (Tints.TryGetValue(prefab, out tint))
                {
                    Paint(__instance.gameObject, prefab, tint);
                }
            }
            catch (Exception e)
            {
                // A failure is logged instead of being thrown out of the Awake postfix.
                Plugin.Detail("Portal frames: could not tint a portal (" + e.Message + ").");
            }
        }

        private static void Paint(GameObject portal, string prefab, Color tint)
        {
            Dictionary<Material, Material> recoloured;
            if (!Made.TryGetValue(prefab, out recoloured))
            {
                recoloured = new Dictionary<Material, Material>();
                Made[prefab] = recoloured;
            }
            // Share moves the multiplier 60% of the way from white to the tint. For bronze (0.86,
            // 0.56, 0.32) this gives (0.916, 0.736, 0.592).
            Color mix = Color.Lerp(Color.white, tint, Share);
            // Passing true includes inactive children, so hidden parts are painted too.
            Renderer[] renderers = portal.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                /* Particles are left as they are. */
                if (renderers[r] is ParticleSystemRenderer)
                {
                    continue;
                }
                // The array is edited and then assigned back, because changing the returned array
                // alone leaves the renderer unchanged.
                Material[] materials = renderers[r].sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original = materials[i];
                    // Only materials whose shader name contains "Piece", in any case, and that
                    // have _Color are tinted.
                    if (original == null || original.shader == null
                        || original.shader.name.IndexOf("Piece", StringComparison.OrdinalIgnoreCase) < 0
                        || !original.HasProperty("_Color"))
                    {
                        continue;
                    }
                    Material copy;
                    if (!recoloured.TryGetValue(original, out copy))
                    {
                        copy = new Material(original) { name = original.name + "_" + prefab };
                        // Multiplies channel by channel, so the frame keeps its shading and only
                        // shifts towards the metal.
                        copy.color = original.color * mix;
                        recoloured[original] = copy;
                    }
                    materials[i] = copy;
                    changed = true;
                }
                // A renderer with no tinted slot is not reassigned.
                if (changed)
                {
                    renderers[r].sharedMaterials = materials;
                }
            }
        }
    }

    /// <summary>
    /// What a portal gets beyond the paint: a point light in its glow colour, a ring of sparkles,
    /// and its swirl effect kept running at a quieter level while nobody asks for it.
    /// </summary>
    internal sealed class PortalGlow : MonoBehaviour
    {
        /// <summary>
        /// One glow per portal. Attach refuses a portal that is already here.
        /// </summary>
        internal static readonly Dictionary<TeleportWorld, PortalGlow> Portals =
            new Dictionary<TeleportWorld, PortalGlow>();
        /* The glow of a portal, found from its swirl fade. */
        internal static readonly Dictionary<EffectFade, PortalGlow> Fades =
            new Dictionary<EffectFade, PortalGlow>();

        /// <summary>
        /// True while Refresh sets the fade active itself, so BeforeFade does not take that call as
        /// the game's request.
        /// </summary>
        private static bool _pushing;
        /// <summary>
        /// When the field cannot be found, the portal always counts as not connected.
        /// </summary>
        private static readonly AccessTools.FieldRef<TeleportWorld, bool> HadTargetRef =
            SafeAccess.FieldRef<TeleportWorld, bool>("m_hadTarget");
        /// <summary>
        /// When the field cannot be found, ApplyEmission does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<TeleportWorld, float> ColorAlphaRef =
            SafeAccess.FieldRef<TeleportWorld, float>("m_colorAlpha");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Compared with the prefab hash stored in the portal's ZDO.
        /// </summary>
        private static readonly int WoodHash = "portal_wood".GetStableHashCode();
        private static readonly int StoneHash = "portal_stone".GetStableHashCode();

        /// <summary>
        /// Sixty metres squared, which is 3600. It is compared with sqrMagnitude, so no square root
        /// is taken.
        /// </summary>
        private const float CullDistanceSqr = 60f * 60f;
        private const float RefreshSeconds = 0.5f;
        private const float PulsePeriod = 2.6f;
        /// <summary>
        /// Also used as the green of the fallback glow, the per-second rate of _step, and the low
        /// end of the swirl sound fade.
        /// </summary>
        private const float EmissionFloor = 0.6f;
        /// <summary>
        /// Caps the live sparkles per portal.
        /// </summary>
        private const int MaxSparkles = 36;

        private TeleportWorld _portal;
        private bool _tiered;
        private Color _glow;
        private Material _material;
        private EffectFade _fade;
        private Light _fadeLight;
        private AudioSource _fadeAudio;
        private ParticleSystem[] _swirl;
        private float[] _swirlRates;
        private float[] _swirlSpeeds;
        /* Its own point light at the swirl's height. */
        private Light _light;
        private float _lightBase;
        private GameObject _sparkleObject;
        private ParticleSystem _sparkles;
        private float _phase;
        private float _nextRefresh;
        /// <summary>
        /// Whether this portal's effects are on, from IsOn at the last refresh.
        /// </summary>
        private bool _on;
        /// <summary>
        /// Light and sparkles are shown only when the effect strength is above zero, the camera is
        /// in range and the model is visible.
        /// </summary>
        private bool _show;
        private bool _near;
        private bool _connected;
        /// <summary>
        /// Whether the swirl fade is being held active against the game. It follows the effect
        /// strength being above zero.
        /// </summary>
        private bool _keepSwirl;
        /// <summary>
        /// The active state the game last asked of the swirl fade.
        /// </summary>
        internal bool SwirlWanted;
        /// <summary>
        /// Rate factor for the swirl particles. _swirlLevel moves towards it at one unit per
        /// second.
        /// </summary>
        private float _swirlTarget = 1f;
        private float _swirlLevel = 1f;
        /// <summary>
        /// Smoothed light multiplier, moving towards 0.7, 1 or 1.35.
        /// </summary>
        private float _level = 0.7f;
        /// <summary>
        /// Smoothed emission multiplier, moving towards 1 or 1.3.
        /// </summary>
        private float _step = 1f;
        private static readonly int UpdateTiming = Timing.Part("PortalGlow.Update, every one of them");
        private static readonly int LateUpdateTiming = Timing.Part("PortalGlow.LateUpdate, every one of them");

        /// <summary>Strength of the effects from the plugin setting, clamped to 0..5, and 1 when there is no setting.</summary>
        private static float Effects
        {
            get
            {
                return Plugin.TieredPortalGlow != null ? Mathf.Clamp(Plugin.TieredPortalGlow.Value, 0f, 5f) : 1f;
            }
        }

        /// <summary>
        /// Adds the glow to a tiered portal, or to the game's wood and stone portals in their own
        /// found-target colour.
        /// </summary>
        internal static void Attach(TeleportWorld portal)
        {
            // Headless instances draw nothing, so they get no component. Each portal gets at most
            // one glow.
            if (portal == null || !portal.enabled || GUIManager.IsHeadless() || Portals.ContainsKey(portal))
            {
                return;
            }
            ZNetView view = portal.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // The prefab hash comes from the ZDO, so a portal without a valid network view is
            // skipped.
            if (zdo == null)
            {
                return;
            }
            int prefab = zdo.GetPrefab();
            bool tiered = TieredPortals.GlowOf(prefab, out Color glow);
            if (!tiered)
            {
                if (prefab != WoodHash && prefab != StoneHash)
                {
                    return;
                }
                glow = portal.m_colorTargetfound;
                /* The colour is brought up to full brightness, keeping its hue. */
                float peak = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                // For instance, (0.5, 0.25, 0.1) has a peak of 0.5 and becomes (1, 0.5, 0.2). A
                // black colour falls back to (1, 0.6, 0.3).
                glow = peak > 0f ? new Color(glow.r / peak, glow.g / peak, glow.b / peak, 1f)
                    : new Color(1f, EmissionFloor, 0.3f, 1f);
            }
            // The fields are set before Start runs, which happens later, so Start sees them.
            PortalGlow component = portal.gameObject.AddComponent<PortalGlow>();
            component._portal = portal;
            component._tiered = tiered;
            component._glow = glow;
            Portals[portal] = component;

            // Without a target-found fade there is no swirl to keep, and BeforeFade never finds
            // this glow.
            if (portal.m_target_found != null)
            {
                component._fade = portal.m_target_found;
                Fades[portal.m_target_found] = component;
            }
        }

        internal static void AfterUpdate(TeleportWorld portal)
        {
            PortalGlow glow;
            // Portals without a glow are ignored.
            if (Portals.TryGetValue(portal, out glow))
            {
                glow.ApplyEmission();
            }
        }

        /// <summary>
        /// Takes the fade's requested state by reference. It records the request, and while the
        /// swirl is kept it turns a request to hide into one to show.
        /// </summary>
        internal static void BeforeFade(EffectFade fade, ref bool active)
        {
            PortalGlow glow;
            if (!_pushing && Fades.TryGetValue(fade, out glow))
            {
                glow.SwirlWanted = active;
                if (glow._keepSwirl)
                {
                    /* The swirl is kept on whatever the game asks. */
                    active = true;
                }
            }
        }

        private void Start()
        {
            // A glow added other than through Attach has no portal and removes itself.
            if (_portal == null)
            {
                Destroy(this);
                return;
            }
            /* A phase per position, so the portals do not pulse together. */
            _phase = Mathf.Repeat(transform.position.x * 0.37f + transform.position.z * 0.61f, PulsePeriod);
            // The random offset spreads the refreshes of many portals over different frames.
            _nextRefresh = Time.time + UnityEngine.Random.value * RefreshSeconds;
            if (_portal.m_model != null)
            {
                // Renderer.material gives this renderer its own instance, so the emission set
                // later stays on this portal.
                _material = _portal.m_model.material;
            }

            Vector3 swirlCentre = transform.position + Vector3.up * 1.5f;
            if (_fade != null)
            {
                _fadeLight = _fade.GetComponentInChildren<Light>(true);
                _fadeAudio = _fade.GetComponentInChildren<AudioSource>(true);
                _swirl = _fade.GetComponentsInChildren<ParticleSystem>(true);
                // The original rates and speeds are saved so Refresh always scales from them and
                // never compounds its own changes.
                _swirlRates = new float[_swirl.Length];
                _swirlSpeeds = new float[_swirl.Length];
                for (int i = 0; i < _swirl.Length; i++)
                {
                    _swirlRates[i] = _swirl[i].emission.rateOverTimeMultiplier;
                    _swirlSpeeds[i] = _swirl[i].main.simulationSpeed;
                }
                swirlCentre = _fade.transform.position;
            }
            // Refresh runs after both are built so it can show or hide them at once.
            BuildLight(swirlCentre);
            BuildSparkles(swirlCentre);
            Refresh();
        }

        private void BuildLight(Vector3 centre)
        {
            GameObject light = new GameObject("MP_PortalGlowLight");
            light.transform.SetParent(transform, false);
            light.transform.position = centre;
            _light = light.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = _glow;
            // A seven metre range with no shadows.
            _light.range = 7f;
            _light.shadows = LightShadows.None;
            _light.renderMode = LightRenderMode.Auto;
            _light.intensity = 0f;
            /* Off until Refresh shows it. */
            _light.enabled = false;
        }

        private void BuildSparkles(Vector3 centre)
        {
            Material material = SparkleMaterial();
            if (material == null)
            {
                return;
            }
            _sparkleObject = new GameObject("MP_PortalSparkles");
            // The object starts inactive and the system is stopped, because Unity does not allow
            // setting duration while a system plays. It stays hidden until Refresh shows it.
            _sparkleObject.SetActive(false);
            _sparkleObject.transform.SetParent(transform, false);
            // Placed 0.8 below the swirl centre along the portal's up, so the sparkles rise
            // through it.
            _sparkleObject.transform.position = centre - transform.up * 0.8f;
            _sparkles = _sparkleObject.AddComponent<ParticleSystem>();
            _sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _sparkles.main;
            main.duration = 5f;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = MaxSparkles;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.05f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.11f);
            // Each sparkle starts between the glow colour and halfway to white.
            main.startColor = new ParticleSystem.MinMaxGradient(_glow, Color.Lerp(_glow, Color.white, 0.5f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.EmissionModule emission = _sparkles.emission;
            emission.rateOverTime = 10f;

            /* A flat box round the piece, drifting slowly upwards. */
            ParticleSystem.ShapeModule shape = _sparkles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.4f, 1.6f, 0.15f);

            ParticleSystem.VelocityOverLifetimeModule velocity = _sparkles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.06f, 0.06f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);

            ParticleSystem.ColorOverLifetimeModule colours = _sparkles.colorOverLifetime;
            colours.enabled = true;
            Gradient fade = new Gradient();
            // Alpha rises to full by 20% of the lifetime, is 0.8 at 70%, and reaches zero at the
            // end.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            colours.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer renderer = _sparkleObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>Reuses a particle material found on the portal itself.</summary>
        private Material SparkleMaterial()
        {
            // A shader with "Particle" in its name is preferred, then any material at all. With
            // none, BuildSparkles adds no sparkles.
            ParticleSystemRenderer[] fromPortal = GetComponentsInChildren<ParticleSystemRenderer>(true);
            foreach (ParticleSystemRenderer renderer in fromPortal)
            {
                if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                    && renderer.sharedMaterial.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return renderer.sharedMaterial;
                }
            }
            foreach (ParticleSystemRenderer renderer in fromPortal)
            {
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    return renderer.sharedMaterial;
                }
            }
            return null;
        }

        private bool IsOn()
        {
            if (_tiered)
            {
                return true;
            }
            // Game portals follow their own setting and are off when it is unset.
            return Plugin.GlowOnGamePortals != null && Plugin.GlowOnGamePortals.Value;
        }

        /// <summary>Everything that reads the network or the player, run twice a second and not every frame.</summary>
        private void Refresh()
        {
            _on = IsOn();
            float share = _on ? Effects : 0f;
            Camera camera = Utils.GetMainCamera();
            // Distance is measured from the main camera. Without a camera nothing is shown.
            bool inRange = camera != null && (camera.transform.position - transform.position).sqrMagnitude < CullDistanceSqr;
            bool onScreen = _portal.m_model == null || _portal.m_model.isVisible;
            _show = share > 0f && inRange && onScreen;
            _connected = HadTargetRef != null && HadTargetRef(_portal);

            Player player = Player.m_localPlayer;
            Transform there = _portal.m_proximityRoot != null ? _portal.m_proximityRoot : transform;
            // Near means within the portal's activation range of its proximity root, or of the
            // portal itself when there is none.
            _near = player != null && (player.transform.position - there.position).sqrMagnitude <= _portal.m_activationRange * _portal.m_activationRange;

            /* The fade is only pushed when keeping the swirl changes. */
            if (_keepSwirl != (share > 0f) && _fade != null)
            {
                _keepSwirl = share > 0f;
                _pushing = true;
                _fade.SetActive(share > 0f || SwirlWanted);
                _pushing = false;
            }

            // The swirl runs at full rate when the game wants it or is not being held.
            bool full = SwirlWanted || !_keepSwirl;
            float quiet = (_connected ? 0.55f : 0.3f) * Mathf.Min(share, 1f);
            // Connected at strength 1 gives 0.55. Unconnected at strength 0.2 gives 0.06, raised
            // to the 0.15 minimum.
            _swirlTarget = full ? 1f : Mathf.Max(quiet, 0.15f);
            if (_swirl != null)
            {
                for (int i = 0; i < _swirl.Length; i++)
                {
                    if (_swirl[i] == null)
                    {
                        continue;
                    }
                    ParticleSystem.EmissionModule rate = _swirl[i].emission;
                    rate.rateOverTimeMultiplier = _swirlRates[i] * _swirlTarget;
                    ParticleSystem.MainModule main = _swirl[i].main;
                    // The swirl speeds up by 1.6 only while the player is near a portal the game
                    // wants swirling.
                    main.simulationSpeed = _swirlSpeeds[i] * (_on && SwirlWanted && _near ? 1.6f : 1f);
                }
            }
            _lightBase = 1.1f * share;

            /* The spark ring is weaker while the portal has no target: a quiet one is told apart
             * from a connected one at a glance. */
            if (_light != null)
            {
                _light.enabled = _show;
            }
            if (_sparkles != null)
            {
                if (_sparkleObject.activeSelf != _show)
                {
                    _sparkleObject.SetActive(_show);
                }
                if (_show)
                {
                    ParticleSystem.EmissionModule emission = _sparkles.emission;
                    // At strength 1 the rate is 15 when near and wanted, 10 when connected, and 7
                    // otherwise. Strength 5 is capped at 14 before the factor.
                    emission.rateOverTimeMultiplier = Mathf.Min(10f * share, 14f)
                        * (SwirlWanted && _near ? 1.5f : _connected ? 1f : 0.7f);
                }
            }
        }

        private void Update()
        {
            long rsp = Timing.Begin();
            try
            {
                float now = Time.time;
                if (now >= _nextRefresh)
                {
                    // The next refresh is timed from now, not from the last schedule, so a late
                    // frame does not bring quick repeats.
                    _nextRefresh = now + RefreshSeconds;
                    Refresh();
                }
                float delta = Time.deltaTime;
                float want = SwirlWanted && _near ? 1.35f : _connected ? 1f : 0.7f;
                // MoveTowards with deltaTime moves the level one unit per second.
                _level = Mathf.MoveTowards(_level, want, delta);
                _step = Mathf.MoveTowards(_step, SwirlWanted && _near ? 1.3f : 1f, delta * EmissionFloor);
                _swirlLevel = Mathf.MoveTowards(_swirlLevel, _swirlTarget, delta);
                if (_light != null && _light.enabled)
                {
                    // The light swings 12% either way over 2.6 seconds, offset by the portal's
                    // phase.
                    float pulse = 1f + 0.12f * Mathf.Sin((now + _phase) * (2f * Mathf.PI) / PulsePeriod);
                    _light.intensity = _lightBase * _level * pulse;
                }
            }
            finally
            {
                Timing.Add(UpdateTiming, rsp);
            }
        }

        /// <summary>Dims the swirl's own light and sound to the swirl level while the swirl is kept.</summary>
        private void LateUpdate()
        {
            long rsp = Timing.Begin();
            try
            {
                if (!_on || !_keepSwirl)
                {
                    return;
                }
                if (_fadeLight != null)
                {
                    // Multiplies the value set earlier in the frame, so the swirl's light follows
                    // _swirlLevel.
                    _fadeLight.intensity *= _swirlLevel;
                }
                if (_fadeAudio != null)
                {
                    // The sound is silent at level 0.6 or below, half at 0.8 and full at 1. A
                    // quiet swirl at 0.55 is muted.
                    _fadeAudio.volume *= Mathf.InverseLerp(EmissionFloor, 1f, _swirlLevel);
                }
            }
            finally
            {
                Timing.Add(LateUpdateTiming, rsp);
            }
        }

        /// <summary>The pulse is a brightness, so the portal drifts between two of its own states instead of blinking.</summary>
        private void ApplyEmission()
        {
            if (!_on || _material == null || ColorAlphaRef == null)
            {
                return;
            }
            Color fallback = _portal.m_colorUnconnected;
            Color tuned = _portal.m_colorTargetfound;
            // Blends from the unconnected colour to the found colour by the portal's own colour
            // alpha.
            Color state = Color.Lerp(fallback, tuned, ColorAlphaRef(_portal));
            float floor = EmissionFloor * (_tiered ? 1f : TieredPortals.Brightness);
            float scale = _step * (1f + 0.05f * Mathf.Sin((Time.time + _phase) * (2f * Mathf.PI) / PulsePeriod));
            // Each channel is at least the found colour times the floor, then scaled by _step and
            // a 5% pulse.
            Color pushed = new Color(
                Mathf.Max(state.r, tuned.r * floor) * scale,
                Mathf.Max(state.g, tuned.g * floor) * scale,
                Mathf.Max(state.b, tuned.b * floor) * scale,
                state.a);
            if (_tiered)
            {
                /* Held under the calm glow cap, scaled by the brightness setting. */
                float calm = Mathf.Min(FxCalm.GlowCap * 0.95f, 0.8f) * Mathf.Max(1f, TieredPortals.Brightness);
                float top = Mathf.Max(pushed.r, Mathf.Max(pushed.g, pushed.b));
                // Scaling every channel by one factor keeps the hue. A top channel of 1.2 with a
                // cap of 0.8 scales everything by two thirds.
                if (top > calm)
                {
                    float k = calm / top;
                    pushed = new Color(pushed.r * k, pushed.g * k, pushed.b * k, pushed.a);
                }
            }
            _material.SetColor(EmissionId, pushed);
        }

        private void OnDestroy()
        {
            // Removing both entries keeps the maps from holding destroyed portals and fades.
            if (_portal != null)
            {
                Portals.Remove(_portal);
            }
            if (_fade != null)
            {
                Fades.Remove(_fade);
            }
        }
    }
}
