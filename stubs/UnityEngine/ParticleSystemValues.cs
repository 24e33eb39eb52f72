// The engine's plain stand-in: the values a particle system's module holds, by property name (copied with the system on Instantiate).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Serializable]
    internal sealed class ParticleSystemValues
    {
        private List<string> _names = new List<string>();
        private List<object> _values = new List<object>();

        public T Get<T>(T fallback, [CallerMemberName] string name = null)
        {
            int index = _names.IndexOf(name);
            return index >= 0 ? (T)_values[index] : fallback;
        }

        public void Set<T>(T value, [CallerMemberName] string name = null)
        {
            int index = _names.IndexOf(name);
            if (index >= 0)
            {
                _values[index] = value;
            }
            else
            {
                _names.Add(name);
                _values.Add(value);
            }
        }
    }
}
