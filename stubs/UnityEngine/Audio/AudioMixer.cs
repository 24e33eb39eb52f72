// The engine's plain stand-in: a sound mixer and its groups; the mixer holds the values of its exposed parameters.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            _values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (name != null && _values.TryGetValue(name, out value))
            {
                return true;
            }
            value = 0f;
            return false;
        }
    }

    public class AudioMixerGroup : Object
    {
    }
}
