// Stand-in for BepInEx: limits on a setting's value (a clamped range or a list of allowed values).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract string ToDescriptionString();

        // The value an entry ends up holding when given this value.
        internal abstract object Fix(object value, object defaultValue);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        internal override object Fix(object value, object defaultValue)
        {
            T v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // An unlisted value leaves the entry on its default.
        internal override object Fix(object value, object defaultValue)
        {
            return value is T v && AcceptableValues.Contains(v) ? value : defaultValue;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigEntryBase.Serialize(x)));
        }
    }
}
