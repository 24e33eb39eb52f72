// The engine's plain stand-in: small asset types (AudioClip, TextAsset, Font, AnimationClip, RuntimeAnimatorController) holding what is given to them.
using System;
using System.Text;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        private AudioClip()
        {
        }

        public delegate void PCMReaderCallback(float[] data);

        public delegate void PCMSetPositionCallback(int position);

        public int samples { get; private set; }

        public int channels { get; private set; } = 1;

        public int frequency { get; private set; } = 44100;

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// Fixed values in this stub; Unity reports the clip's real load type and load state.
        /// </summary>
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        }

        /// <summary>
        /// stream and pcmsetpositioncallback are ignored, and the reader is called once for the
        /// whole buffer, whereas Unity calls a streamed clip's reader again during playback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = Math.Max(1, channels),
                frequency = frequency
            };
            clip._data = new float[Math.Max(0, lengthSamples) * clip.channels];
            if (pcmreadercallback != null && clip._data.Length > 0)
            {
                pcmreadercallback(clip._data);
            }
            return clip;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }
            int start = Math.Max(0, offsetSamples) * channels;
            for (int i = 0; i < data.Length; i++)
            {
                int index = start + i;
                data[i] = _data.Length == 0 ? 0f : _data[index % _data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                return false;
            }
            int start = Math.Max(0, offsetSamples) * channels;
            for (int i = 0; i < data.Length && _data.Length > 0; i++)
            {
                _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }
    }

    public enum AudioClipLoadType
    {
        DecompressOnLoad = 0,
        CompressedInMemory = 1,
        Streaming = 2
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset()
            : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            _bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        internal TextAsset(byte[] bytes)
        {
            _bytes = bytes ?? Array.Empty<byte>();
        }

        public string text => Encoding.UTF8.GetString(_bytes);

        public byte[] bytes => (byte[])_bytes.Clone();

        public long dataSize => _bytes.Length;

        public override string ToString() => text;
    }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public Material material { get; set; }

        public bool dynamic => true;

        public int fontSize { get; set; } = 16;

        public int lineHeight => fontSize + fontSize / 4;

        /// <summary>
        /// Always true in this stub, unlike Unity, which checks whether the font has the character.
        /// </summary>
        public bool HasCharacter(char c) => true;
    }

    public class AnimationClip : Object
    {
        public AnimationClip()
        {
            name = string.Empty;
        }

        public float length { get; set; }

        public WrapMode wrapMode { get; set; }

        public bool legacy { get; set; }

        public bool isLooping { get; set; }

        public bool empty => length <= 0f;

        public Bounds localBounds { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips = Array.Empty<AnimationClip>();
    }
}
