using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Spins a child on its own axis, for a cast glyph.
    internal sealed class AngurvadallSpin : MonoBehaviour
    {
        /// <summary>
        /// Speed is in degrees per second, about the object's own axis.
        /// </summary>
        internal Vector3 Axis = Vector3.forward;
        internal float Speed = 540f;

        private void Update()
        {
            transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
        }
    }

    // The sword's runes, rings and light, kindled along the hue ramp as the
    // mark climbs; Absolute and Palpatine push every rune
    // clear of the blade, turning the rings and lifting the tongues.
    internal sealed class AngurvadallGlow : MonoBehaviour
    {
        /// <summary>
        /// Target may go outside 0 to 1. It is clamped into that range when read.
        /// </summary>
        internal float Target;
        internal Color[] Ramp = AngurvadallLooks.DefaultRamp;
        internal bool Local;
        /// <summary>
        /// LiftBy is the local distance a rune stands off the blade at full lift.
        /// </summary>
        internal float LiftBy = 0.03f;

        private readonly List<Renderer> _runes = new List<Renderer>(16);
        private readonly List<int> _order = new List<int>(16);
        private readonly List<Vector3> _away = new List<Vector3>(16);
        private readonly List<Vector3> _home = new List<Vector3>(16);
        private Renderer _edge;
        private Renderer _body;
        private Light _light;
        private ParticleSystem _embers;
        private ParticleSystem _haze;
        private float _shown = -1f;
        private float _lift;
        private int _lit;
        private bool _ready;
        // kept at rest: a body that never returns to the spark ends up off it
        private bool _resting;

        internal float Shown
        {
            // _shown is -1 until the first Update, and reads as 0 until then.
            get { return Mathf.Max(0f, _shown); }
        }

        private void Start()
        {
            Transform runes = AngurvadallLooks.Find(transform, "runes");
            Transform body = AngurvadallLooks.Find(transform, "model");
            // The body is looked up even when there are no runes. Without runes, _ready stays
            // false and nothing here animates.
            _body = body != null ? body.GetComponent<MeshRenderer>() : null;
            if (runes == null)
            {
                return;
            }
            Vector3 where = Vector3.zero;
            int parts = 0;
            for (int i = 0; i < runes.childCount; i++)
            {
                Transform part = runes.GetChild(i);
                MeshRenderer r = part.GetComponent<MeshRenderer>();
                MeshFilter mf = part.GetComponent<MeshFilter>();
                if (r == null || mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                if (part.name == "Edge")
                {
                    _edge = r;
                    continue;
                }
                // A rune's order is the seventh character of its name, so "Rune_A3" gives 3. A
                // character that is not a digit is clamped to 0 or 7.
                if (!part.name.StartsWith("Rune_", System.StringComparison.Ordinal) || part.name.Length < 7)
                {
                    continue;
                }
                int tens = part.name[6] - '0';
                Bounds b = mf.sharedMesh.bounds;
                _runes.Add(r);
                _order.Add(Mathf.Clamp(tens, 0, 7));
                // a rune faces its own way in z; the ring he rides is the
                // other drawing, the one facing the swing
                _away.Add(b.center.z >= 0f ? Vector3.forward : Vector3.back);
                _home.Add(part.localPosition);
                where += b.center;
                parts++;
            }
            if (parts == 0)
            {
                return;
            }
            where /= parts;
            where.z = 0f;

            GameObject lampHolder = new GameObject("MP_AngurvadallLamp");
            lampHolder.transform.SetParent(runes, false);
            lampHolder.transform.localPosition = where;
            lampHolder.layer = gameObject.layer;
            _light = FxCalm.Calm(lampHolder.AddComponent<Light>());
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.intensity = 0f;
            _light.range = 3f;
            LegendFx.Far(_light);

            _embers = AngurvadallLooks.Embers(runes, where, gameObject.layer);
            _haze = AngurvadallLooks.Haze(runes, where, gameObject.layer);
            _ready = true;
        }

        private void Update()
        {
            if (!_ready)
            {
                return;
            }
            // the mark eats itself down over this much seconds, and an
            // enemy met at full heat still has to show it catching
            float shown = Target < 0f ? 0f : Target > 1f ? 1f : Target;
            // The first frame jumps straight to the target. After that, the mark rises at 0.9 a
            // second and falls at 0.35, so full to cold takes about 2.9 s.
            _shown = _shown < 0f
                ? shown
                : Mathf.MoveTowards(_shown, shown, Time.deltaTime * (shown > _shown ? 0.9f : 0.35f));
            float heat = _shown;

            if (heat <= 0f && _lift <= 0f)
            {
                if (_resting)
                {
                    // _lit goes back to 0 at rest, so the next climb sounds each rune again.
                    _lit = 0;
                    return;
                }
                // one more pass down to the rest, exactly where the blade
                // holds them - the Shown ramp does not always land on it
                _resting = true;
            }
            else
            {
                _resting = false;
            }
            Color tone = AngurvadallLooks.Tone(Ramp, heat);

            float now = Time.time;
            int frill = 0;
            for (int i = 0; i < _runes.Count; i++)
            {
                int n = _order[i];
                // Rune n kindles across heat n/8 to (n+1)/8. At heat 0.5, rune 3 is full and rune
                // 4 has not started.
                float ring = Mathf.Clamp01(8f * heat - n);
                if (ring >= 0.99f)
                {
                    frill = Mathf.Max(frill, n + 1);
                }
                // a letter that catches fire, and keeps one wick out of phase
                // with the next
                float flicker = 0.88f + 0.12f * Mathf.PerlinNoise(now * 3.1f + n * 1.7f, i * 0.37f);
                LegendLit.Emit(_runes[i], tone * (ring * (1.2f + 3.5f * heat) * flicker * 2.2f));
            }

            // Absolute and Palpatine open the sigil: every rune steps off
            // the blade and out, so what is wound there is read and not
            // only what already stood out. Palpatine is between heat 0.95
            // and the cap, and so shows the widest of all.
            bool open = heat >= 0.97f;
            _lift = Mathf.MoveTowards(_lift, open ? 1f : 0f, Time.deltaTime * (open ? 1.6f : 3f));
            for (int i = 0; i < _runes.Count; i++)
            {
                float breathe = _lift > 0f ? 0.004f * Mathf.Sin(now * 2.3f + _order[i] * 0.9f) : 0f;
                _runes[i].transform.localPosition = _home[i] + _away[i] * ((LiftBy + breathe) * _lift);
            }

            // the rings, and the tongues on top of them: one drawing, the
            // same interlace at four sizes
            float body = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.6f, heat)) * (0.5f + 1.5f * heat);
            LegendLit.Emit(_body, tone * body * 2.4f);
            float tongues = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.9f, heat)) * (2f + 2f * heat);
            LegendLit.Emit(_edge, new Color(1f, 0.86f, 0.66f) * tongues * (0.92f + 0.08f * Mathf.Sin(now * 7f)));

            if (_light != null)
            {
                _light.color = tone;
                // The light starts at heat 0.15 and runs at 70% on a sword the local player is not
                // wielding.
                _light.intensity = Mathf.InverseLerp(0.15f, 1f, heat)
                    * (1.4f + 0.3f * Mathf.Sin(now * 11f)) * (Local ? 1f : 0.7f);
                _light.range = 1.5f + 2.5f * heat;
            }

            // At full heat the embers reach 22 + 40 = 62 a second.
            AngurvadallLooks.Rate(_embers, tone, Mathf.InverseLerp(0.3f, 0.6f, heat) * 22f
                + Mathf.InverseLerp(0.8f, 1f, heat) * 40f);
            // the haze only where it is hot enough to shimmer
            AngurvadallLooks.Rate(_haze, Color.white, Mathf.InverseLerp(0.35f, 0.6f, heat) * 10f);

            // a tongue catching of its own is the moment the mark is heard;
            // only the wielder's own strokes make it, so the sound is theirs
            if (Local && frill > _lit)
            {
                for (int i = 0; i < _runes.Count; i++)
                {
                    if (_order[i] == frill - 1 && _away[i] == Vector3.forward)
                    {
                        AngurvadallLooks.Kindle(_runes[i].bounds.center);
                    }
                }
            }
            _lit = frill;
        }
    }
}
