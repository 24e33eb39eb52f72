// The engine's plain stand-in: a sound source; it holds its values and plays nothing, but is "playing" for its clip's length.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;
        private readonly List<AudioSourceCurveType> _curveTypes = new List<AudioSourceCurveType>();
        private readonly List<AnimationCurve> _curves = new List<AnimationCurve>();

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public int priority { get; set; } = 128;

        public float spatialBlend { get; set; }

        public float spread { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        public bool bypassReverbZones { get; set; }

        public bool ignoreListenerPause { get; set; }

        public bool ignoreListenerVolume { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!_playing)
                {
                    return false;
                }
                if (!loop && clip != null && clip.length > 0f && Elapsed >= clip.length)
                {
                    _playing = false;
                }
                return _playing;
            }
        }

        private float Elapsed => (Time.time - _startedAt) * Mathf.Abs(pitch);

        public float time
        {
            get
            {
                if (!isPlaying)
                {
                    return 0f;
                }
                float elapsed = Elapsed;
                return clip != null && clip.length > 0f && loop ? elapsed % clip.length : elapsed;
            }
            set => _startedAt = Time.time - value / Mathf.Max(Mathf.Abs(pitch), 0.0001f);
        }

        /// <summary>
        /// This sets playing even with no clip, so isPlaying then stays true until Stop, whereas
        /// Unity plays nothing when clip is null.
        /// </summary>
        public void Play()
        {
            _playing = true;
            _startedAt = Time.time;
        }

        public void Stop()
        {
            _playing = false;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which plays the clip once alongside whatever
        /// the source is playing; in Unity the second overload also scales it by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            int at = _curveTypes.IndexOf(type);
            if (at >= 0)
            {
                _curves[at] = curve;
            }
            else
            {
                _curveTypes.Add(type);
                _curves.Add(curve);
            }
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread
    }
}
