// The loader's stand-in, configuration (working): AcceptableValueList, a value that must be one of a list (else the first).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
            : base(typeof(T))
        {
            if (acceptableValues == null)
            {
                throw new ArgumentNullException(nameof(acceptableValues));
            }
            if (acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T typed && AcceptableValues.Any(acceptable => acceptable.Equals(typed));
        }

        public override string ToDescriptionString()
        {
            // This stub formats each value through TomlTypeConverter, where BepInEx uses each
            // value's ToString.
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(acceptable => TomlTypeConverter.ConvertToString(acceptable, typeof(T))));
        }
    }
}
