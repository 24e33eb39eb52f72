/*
 * Brings a placed decoration to life as the local player approaches. Every half second it measures
 * the distance and wakes within 20 units, then animates the Look child, an optional Brew child and
 * the brightness according to Token. Within 6 units a living player triggers a localized chat
 * line, gated by a 12-second cooldown shared by all spirits and a 120-second cooldown per
 * networked object, and the line never repeats the last one for that token and time of day.
 * Leaving range calls Settle, which restores the rest pose and resting brightness.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    internal sealed class VetrSpirit : MonoBehaviour
    {
        internal const string GlowName = "vetr_spirit_glow";

        internal const float TalkReach = 6f;

        internal const float WakeReach = 20f;

        internal const float Cooldown = 120f;

        internal const float Gap = 12f;

        internal const int LinesEach = 3;

        internal static readonly string[] Tokens = new string[8] { "skulllantern", "disirshrine", "ravencandelabra", "witchcauldron", "helstone", "watcher", "bonethrone", "hangings" };

        /// <summary>
        /// Token chooses the animation branch and the line keys, and an empty Token disables the
        /// component in Start.
        /// </summary>
        public string Token = "";

        /// <summary>
        /// Look is a child path resolved with transform.Find, which is a path lookup rather than a
        /// deep search.
        /// </summary>
        public string Look = "";

        public float Height = 1.5f;

        /// <summary>
        /// This map is static and keyed by the networked object's id, so the 120-second cooldown
        /// persists across component instances for the same object.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> NextLine = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Stores the last line index per token and day or night, and a missing entry reads as 0,
        /// which matches no index.
        /// </summary>
        private static readonly Dictionary<string, int> LastLine = new Dictionary<string, int>(StringComparer.Ordinal);

        private static float _nextAny;

        private ZNetView _view;

        private Transform _model;

        private Quaternion _rest;

        private Transform _brew;

        private Vector3 _brewRest;

        private Light _glow;

        private float _glowBase;

        private VetrFlicker _flicker;

        private bool _awake;

        /// <summary>
        /// _want is the target closeness in 0..1, and _near eases toward it in Animate.
        /// </summary>
        private float _want;

        private float _near;

        /// <summary>
        /// _flare and _shake jump to 1 when a line is spoken, then decay in Animate.
        /// </summary>
        private float _flare;

        private float _shake;

        private float _seed;

        private float _nextCheck;

        /// <summary>
        /// Unknown tokens get 1.5, the same as Height's default.
        /// </summary>
        internal static float HeightFor(string token)
        {
            switch (token)
            {
                case "skulllantern":
                    return 0.9f;
                case "disirshrine":
                    return 1f;
                case "ravencandelabra":
                    return 2f;
                case "witchcauldron":
                    return 1.2f;
                case "helstone":
                    return 1.8f;
                case "watcher":
                    return 2.4f;
                case "bonethrone":
                    return 1.8f;
                case "hangings":
                    return 0.4f;
                default:
                    return 1.5f;
            }
        }

        /// <summary>
        /// For example, watcher at night with index 2 gives vetr_say_watcher_night2.
        /// </summary>
        internal static string LineKey(string token, bool night, int index)
        {
            return "vetr_say_" + token + (night ? "_night" : "_day") + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamps roll to 1..3 and, if it equals last, steps cyclically to the next index. For
        /// example, last 3 and roll 3 give 3 % 3 + 1 = 1, and last 1 and roll 1 give 2.
        /// </summary>
        internal static int NextIndex(int last, int roll)
        {
            int num = Mathf.Clamp(roll, 1, 3);
            if (num != last)
            {
                return num;
            }
            return num % 3 + 1;
        }

        private void Start()
        {
            if (VetrLooks.Headless())
            {
                base.enabled = false;
                return;
            }
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid() || string.IsNullOrEmpty(Token))
            {
                base.enabled = false;
                return;
            }
            _model = (string.IsNullOrEmpty(Look) ? null : base.transform.Find(Look));
            if (_model != null)
            {
                _rest = _model.localRotation;
                _brew = VetrLooks.FindDeep(_model, "Brew");
                if (_brew != null)
                {
                    _brewRest = _brew.localPosition;
                }
            }
            Transform transform = VetrLooks.FindDeep(base.transform, "vetr_spirit_glow");
            _glow = ((transform != null) ? transform.GetComponent<Light>() : null);
            if (_glow != null)
            {
                _glowBase = _glow.intensity;
            }
            _flicker = GetComponent<VetrFlicker>();
            _seed = Random.value * 10f;
            // The first check comes up to one second after Start, which staggers spirits.
            _nextCheck = Time.time + Random.value;
            // The spirit starts asleep, in its rest pose and at resting brightness.
            Settle();
        }

        private void Update()
        {
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.5f;
                Check();
            }
            if (_awake)
            {
                Animate(Time.deltaTime);
            }
        }

        private void Check()
        {
            Player localPlayer = Player.m_localPlayer;
            // If Vetr.On is false or there is no local player, the distance becomes infinite and
            // the spirit sleeps.
            float num = ((Vetr.On && localPlayer != null) ? Vector3.Distance(localPlayer.transform.position, base.transform.position) : float.MaxValue);
            bool flag = num <= 20f;
            // Settle runs once on falling asleep, and nothing is touched while the spirit stays
            // asleep.
            if (_awake && !flag)
            {
                _awake = false;
                Settle();
                return;
            }
            _awake = flag;
            if (flag)
            {
                // This is a linear ramp from 0 at 20 units to 1 at 6 units, so 13 units gives 0.5,
                // and anything closer is clamped to 1.
                _want = Mathf.Clamp01((20f - num) / 14f);
                if (num <= 6f && !localPlayer.IsDead())
                {
                    TryTalk();
                }
            }
        }

        private void TryTalk()
        {
            if (Time.time < _nextAny || Chat.instance == null || Hud.instance == null)
            {
                return;
            }
            ZDO zDO = (_view.IsValid() ? _view.GetZDO() : null);
            if (zDO == null)
            {
                return;
            }
            ZDOID key = zDO.m_uid;
            if (NextLine.TryGetValue(key, out var value) && Time.time < value)
            {
                return;
            }
            // Once more than 256 objects are tracked, the whole map is dropped, and every object
            // may speak again.
            if (NextLine.Count > 256)
            {
                NextLine.Clear();
            }
            // Both cooldowns start here: this object waits 120 seconds, and every spirit waits 12
            // seconds.
            NextLine[key] = Time.time + 120f;
            _nextAny = Time.time + 12f;
            bool flag = EnvMan.IsNight();
            string key2 = Token + (flag ? "_night" : "_day");
            LastLine.TryGetValue(key2, out var value2);
            // The integer Range excludes its upper bound, so the roll is 1, 2 or 3.
            int num = NextIndex(value2, UnityEngine.Random.Range(1, 4));
            LastLine[key2] = num;
            // The text is the localized key for this token, time of day and index, anchored Height
            // above the object.
            Chat.instance.SetNpcText(base.gameObject, Vector3.up * Height, 20f, 6f, "", Loc.T(LineKey(Token, flag, num)), false);
            // Animate decays flare over 2 seconds and shake over about 0.83 seconds.
            _flare = 1f;
            _shake = 1f;
        }

        private void Settle()
        {
            _want = 0f;
            _near = 0f;
            _flare = 0f;
            _shake = 0f;
            if (_model != null)
            {
                _model.localRotation = _rest;
            }
            if (_brew != null)
            {
                _brew.localPosition = _brewRest;
            }
            // Resting brightness is 0.35 for helstone, watcher and bonethrone, which matches the
            // base level their Animate branches start from, and 1 for every other token.
            Shine((Token == "helstone" || Token == "watcher" || Token == "bonethrone") ? 0.35f : 1f);
        }

        private void Animate(float dt)
        {
            // _near moves 0.8 per second, so a full wake from 0 to 1 takes 1.25 seconds.
            _near = Mathf.MoveTowards(_near, _want, dt * 0.8f);
            _flare = Mathf.MoveTowards(_flare, 0f, dt * 0.5f);
            _shake = Mathf.MoveTowards(_shake, 0f, dt * 1.2f);
            // _seed offsets the phase, so identical decorations do not move in step.
            float num = Time.time + _seed;
            string token = Token;
            switch (token)
            {
                case "skulllantern":
                    Turn(0f, Mathf.Sin(num * 41f) * 6f * _shake, Mathf.Sin(num * 33f) * 3f * _shake);
                    Shine(1f + 0.5f * _near + 1.5f * _flare);
                    break;
                case "disirshrine":
                    Shine(1f + 0.8f * _near + 0.15f * _near * Mathf.Sin(num * 1.3f) + _flare);
                    break;
                case "ravencandelabra":
                    Shine(1f + 0.4f * _near + 1.6f * _flare);
                    break;
                case "witchcauldron":
                {
                    float num2 = Mathf.Sin(num * 3.2f) * 0.5f + 0.5f;
                    // Bob amplitude is 0.3 when far, reaches 1.0 fully near, and gains up to 0.8
                    // more after speech; the brew rises by at most 0.035 times that amplitude.
                    float num3 = 0.3f + 0.7f * _near + 0.8f * _flare;
                    if (_brew != null)
                    {
                        _brew.localPosition = _brewRest + Vector3.up * (0.035f * num2 * num3);
                    }
                    Turn(0f, 0f, Mathf.Sin(num * 27f) * 1.2f * _shake);
                    Shine(1f + 0.6f * num2 * num3);
                    break;
                }
                case "helstone":
                    Shine(0.35f + _near * (1f + 0.5f * Mathf.PerlinNoise(num * 5f, _seed)) + 1.5f * _flare);
                    break;
                case "watcher":
                    Turn(Mathf.Sin(num * 0.7f) * 1.2f, 0f, Mathf.Sin(num * 0.9f) * 2.2f + Mathf.Sin(num * 23f) * 2f * _shake);
                    Shine(0.35f + 1.2f * _near + 1.5f * _flare);
                    break;
                case "bonethrone":
                    Turn(Mathf.Sin(num * 25f) * 1.5f * _shake, 0f, Mathf.Sin(num * 31f) * 1.5f * _shake);
                    Shine(0.35f + _near * (1f + 0.3f * Mathf.Sin(num * 2f)) + 1.5f * _flare);
                    break;
                case "hangings":
                {
                    // Wind falls back to 0.3 when EnvMan.instance is null, and stronger wind
                    // widens the slow sway.
                    float num4 = ((EnvMan.instance != null) ? EnvMan.instance.GetWindIntensity() : 0.3f);
                    Turn(0f, 0f, Mathf.Sin(num * 1.3f) * (1f + 3f * num4) + Mathf.Sin(num * 3.1f) * 0.5f + Mathf.Sin(num * 19f) * 2f * _shake);
                    break;
                }
            }
        }

        private void Turn(float x, float y, float z)
        {
            if (_model != null)
            {
                // The offset is applied on top of the rest rotation, so Turn(0, 0, 0) restores the
                // rest pose.
                _model.localRotation = _rest * Quaternion.Euler(x, y, z);
            }
        }

        /// <summary>
        /// A VetrFlicker on the same object takes priority through Boost. Otherwise the glow is
        /// scaled from the intensity captured at Start, and with neither present nothing changes.
        /// </summary>
        private void Shine(float level)
        {
            if (_flicker != null)
            {
                _flicker.Boost = level;
            }
            else if (_glow != null)
            {
                _glow.intensity = _glowBase * level;
            }
        }
    }
}
