// The loader's stand-in, configuration (working): AcceptableValueBase, the rule a setting's value is held to.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>Gives back the value if it is acceptable, otherwise the nearest acceptable one.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The "# Acceptable ..." comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }
}
