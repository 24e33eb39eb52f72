// The loader's stand-in, configuration (working): AcceptableValueRange, a value held between a least and a most.
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
            : base(typeof(T))
        {
            if (maxValue == null)
            {
                throw new ArgumentNullException(nameof(maxValue));
            }
            if (minValue == null)
            {
                throw new ArgumentNullException(nameof(minValue));
            }
            if (minValue.CompareTo(maxValue) >= 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            // This stub formats both bounds through TomlTypeConverter, where BepInEx joins them
            // into the text through plain string concatenation.
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }
}
