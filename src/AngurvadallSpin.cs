/*
 * Two components for the sword. AngurvadallSpin turns its object about a local axis at a fixed
 * rate. AngurvadallGlow reads a Target level each frame and eases a shown level toward it. That
 * one value drives rune, body and edge emission through LegendLit, a point light, the ember and
 * haze rates, and a small outward lift of the runes at full charge. Start must find a runes child
 * with at least one rune before Update does anything.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // Revolves a glyph on its own axis.
    internal sealed class AngurvadallSpin : MonoBehaviour
    {
        internal Vector3 Axis = Vector3.forward;
        internal float Speed = 540f;

        private void Update()
        {
            // Speed is in degrees per second about Axis in local space; the default 540 is one and
            // a half turns a second.
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
        }
    }

    // The blade of Angurvadall. The runes, the body and the edge glow
    // along the colour ramp, lit per renderer through LegendLit, with a
    // point light, embers and heat haze on top.
    internal sealed class AngurvadallGlow : MonoBehaviour
    {
        /// <summary>
        /// The wanted glow level, set from outside; Update clamps it to 0..1.
        /// </summary>
        internal float Target;
        internal Color[] Ramp = AngurvadallLooks.DefaultRamp;
        internal float LiftBy = 0.03f;
        /// <summary>
        /// When set, the light shines at full strength and Kindle fires sparks on newly lit runes;
        /// otherwise the light is cut to 70%.
        /// </summary>
        internal bool Local;

        /// <summary>
        /// _runes, _order, _away and _home are parallel lists with one entry per rune, filled
        /// together in Start.
        /// </summary>
        private readonly System.Collections.Generic.List<Renderer> _runes = new System.Collections.Generic.List<Renderer>(16);
        private readonly System.Collections.Generic.List<int> _order = new System.Collections.Generic.List<int>(16);
        private readonly System.Collections.Generic.List<Vector3> _away = new System.Collections.Generic.List<Vector3>(16);
        private readonly System.Collections.Generic.List<Vector3> _home = new System.Collections.Generic.List<Vector3>(16);
        private Renderer _edge;
        private Renderer _body;
        private Light _light;
        private ParticleSystem _embers;
        private ParticleSystem _haze;
        /// <summary>
        /// -1 marks that nothing has been shown yet, so the first Update jumps straight to the
        /// target instead of easing up from zero.
        /// </summary>
        private float _shown = -1f;
        private float _lift;
        /// <summary>
        /// The number of fully lit ordinals in the previous frame, used to spot a newly lit rune.
        /// </summary>
        private int _lit;
        private bool _ready;
        private bool _resting;

        /// <summary>
        /// Hides the -1 marker from callers.
        /// </summary>
        internal float Shown { get { return Mathf.Max(0f, _shown); } }

        private void Start()
        {
            Transform runes = AngurvadallLooks.Find(transform, "runes");
            Transform model = AngurvadallLooks.Find(transform, "model");
            // The body may be absent; the blade can still glow through its runes.
            _body = model != null ? model.GetComponent<MeshRenderer>() : null;
            if (runes == null)
            {
                return;
            }
            Vector3 point = Vector3.zero;
            int placed = 0;
            for (int i = 0; i < runes.childCount; i++)
            {
                Transform child = runes.GetChild(i);
                MeshRenderer mesh = child.GetComponent<MeshRenderer>();
                MeshFilter filt = child.GetComponent<MeshFilter>();
                if (mesh == null || filt == null || filt.sharedMesh == null)
                {
                    continue;
                }
                if (child.name == "Edge")
                {
                    _edge = mesh;
                    continue;
                }
                // A child counts only if its name starts with Rune_ and has at least two more
                // characters. The character at index 6 becomes the ordinal, so Rune_A3 gives 3,
                // clamped to 0..7.
                if (!child.name.StartsWith("Rune_", System.StringComparison.Ordinal) || child.name.Length < 7)
                {
                    continue;
                }
                int ordinal = child.name[6] - '0';
                Bounds bounds = filt.sharedMesh.bounds;
                _runes.Add(mesh);
                _order.Add(Mathf.Clamp(ordinal, 0, 7));
                // A rune whose mesh centre is on the positive z side lifts forward and the others
                // lift backward, so each moves away from the blade's middle.
                _away.Add(bounds.center.z >= 0f ? Vector3.forward : Vector3.back);
                _home.Add(child.localPosition);
                point += bounds.center;
                placed++;
            }
            if (placed == 0)
            {
                return;
            }
            // The lamp and particles sit at the mean rune centre, with z set to 0 to place it in
            // the blade's mid-plane.
            point /= placed;
            point.z = 0f;
            GameObject lamp = new GameObject("MP_AngurvadallLamp");
            lamp.transform.SetParent(runes, false);
            lamp.transform.localPosition = point;
            lamp.layer = gameObject.layer;
            _light = FxCalm.Calm(lamp.AddComponent<Light>());
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.intensity = 0f;
            _light.range = 3f;
            LegendFx.Far(_light);
            _embers = AngurvadallLooks.Embers(runes, point, gameObject.layer);
            _haze = AngurvadallLooks.Haze(runes, point, gameObject.layer);
            _ready = true;
        }

        private void Update()
        {
            if (!_ready)
            {
                return;
            }
            float target = Mathf.Clamp01(Target);
            // Rises at 0.9 per second and falls at 0.35, so a full charge builds in about 1.1 s
            // and fades over about 2.9 s.
            _shown = _shown < 0f
                ? target
                : Mathf.MoveTowards(_shown, target, Time.deltaTime * (target > _shown ? 0.9f : 0.35f));
            float show = _shown;
            // Once both shown and lift reach zero, one more frame runs to write zero emission.
            // Later frames then return early and clear _lit, so the next rise sparks again.
            if (show <= 0f && _lift <= 0f)
            {
                if (_resting)
                {
                    _lit = 0;
                    return;
                }
                _resting = true;
            }
            else
            {
                _resting = false;
            }
            Color tone = AngurvadallLooks.Tone(Ramp, show);
            float clock = Time.time;
            int farly = 0;
            for (int i = 0; i < _runes.Count; i++)
            {
                int ordinal = _order[i];
                // Runes light in ordinal order across the range. At show 0.3, 8 × 0.3 = 2.4, so
                // ordinals 0 and 1 are full and ordinal 2 is at 0.4.
                float active = Mathf.Clamp01(8f * show - ordinal);
                if (active >= 0.99f)
                {
                    farly = Mathf.Max(farly, ordinal + 1);
                }
                // A slow Perlin flicker between 0.88 and 1, offset for each rune so they do not
                // pulse together.
                float jitter = 0.88f + 0.12f * Mathf.PerlinNoise(clock * 3.1f + ordinal * 1.7f, i * 0.37f);
                float gain = 1.2f + 3.5f * show;
                LegendLit.Emit(_runes[i], tone * (active * gain * jitter * 2.2f));
            }
            // Runes lift only near full charge; the lift rises at 1.6 per second and drops faster,
            // at 3.
            bool full = show >= 0.97f;
            _lift = Mathf.MoveTowards(_lift, full ? 1f : 0f, Time.deltaTime * (full ? 1.6f : 3f));
            for (int i = 0; i < _runes.Count; i++)
            {
                float breathe = _lift > 0f ? 0.004f * Mathf.Sin(clock * 2.3f + _order[i] * 0.9f) : 0f;
                // The offset is recomputed from _home every frame, so it never builds up and
                // returns to rest when _lift is 0.
                _runes[i].transform.localPosition = _home[i] + _away[i] * ((LiftBy + breathe) * _lift);
            }
            // Body glow fades in between shown 0.2 and 0.6 and the edge between 0.6 and 0.9, so
            // the blade lights from the runes to the body to the edge.
            float bodyGain = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.6f, show)) * (0.5f + 1.5f * show);
            LegendLit.Emit(_body, tone * bodyGain * 2.4f);
            float edgeGain = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.9f, show)) * (2f + 2f * show);
            LegendLit.Emit(_edge, new Color(1f, 0.86f, 0.66f) * edgeGain * (0.92f + 0.08f * Mathf.Sin(clock * 7f)));
            if (_light != null)
            {
                _light.color = tone;
                _light.intensity = Mathf.InverseLerp(0.15f, 1f, show) * (1.4f + 0.3f * Mathf.Sin(clock * 11f)) * (Local ? 1f : 0.7f);
                _light.range = 1.5f + 2.5f * show;
            }
            // Embers start between 0.3 and 0.6 at up to 22 per second, then add up to 40 more
            // between 0.8 and 1, reaching 62 at full.
            AngurvadallLooks.Rate(_embers, tone, Mathf.InverseLerp(0.3f, 0.6f, show) * 22f + Mathf.InverseLerp(0.8f, 1f, show) * 40f);
            AngurvadallLooks.Rate(_haze, Color.white, Mathf.InverseLerp(0.35f, 0.6f, show) * 10f);
            // When the count of fully lit runes grows, sparks fire on the forward-lifting rune of
            // the highest new ordinal. If several ordinals light in one frame, only the top one
            // sparks.
            if (Local && farly > _lit)
            {
                for (int i = 0; i < _runes.Count; i++)
                {
                    if (_order[i] == farly - 1 && _away[i] == Vector3.forward)
                    {
                        AngurvadallLooks.Kindle(_runes[i].bounds.center);
                    }
                }
            }
            _lit = farly;
        }
    }
}
