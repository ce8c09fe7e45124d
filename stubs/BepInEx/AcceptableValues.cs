// Stand-in for BepInEx: limits on a setting's value (a clamped range or a list of allowed values).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();

        // The value an entry ends up holding when given this value.
        internal virtual object Fix(object value, object defaultValue) => Clamp(value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must be lower than maxValue");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (MinValue.CompareTo(v) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }

        public override bool IsValid(object value)
        {
            return value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue)
                + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }

            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(x => x != null && x.Equals(v));
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigEntryBase.Serialize(x)));
        }

        // An unlisted value leaves the entry on its default.
        internal override object Fix(object value, object defaultValue) => IsValid(value) ? value : defaultValue;
    }
}
