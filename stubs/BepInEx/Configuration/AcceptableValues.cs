// Stand-in for BepInEx's acceptable values: a range clamps a value into [MinValue, MaxValue]; a list
// turns any value not on it into its first entry.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass here; BepInEx's range throws unless the minimum is strictly below
            // the maximum, and it also throws on a null bound.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }

        public override string ToDescriptionString() { return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T)); }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }

        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(x => x.Equals(v)); }

        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T)))); }
    }
}
