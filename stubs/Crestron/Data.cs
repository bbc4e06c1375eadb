// Stand-in for the Crestron SDK (the host, not rebuilt): entity values and log levels, with only the
// members the driver calls, plus what the stand-in host needs to read and print them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public enum DriverEntityValueType { Boolean, Integer, String, Dictionary }

    /// <summary>A property or configuration value: bool, long, double, string, range or dictionary.</summary>
    public readonly struct DriverEntityValue
    {
        private readonly object _value;

        private DriverEntityValue(object value) { _value = value; }
        public DriverEntityValue(bool value) : this((object)value) { }
        public DriverEntityValue(long value) : this((object)value) { }
        public DriverEntityValue(double value) : this((object)value) { }
        public DriverEntityValue(string value) : this((object)value) { }
        public DriverEntityValue(DriverEntityValueRelativeRange value) : this((object)value) { }
        internal DriverEntityValue(IDictionary<string, object> entries) : this((object)entries) { }

        /// <summary>Throws InvalidCastException when the value holds another type.</summary>
        public T GetValue<T>()
        {
            if (_value is T typed) return typed;
            if (_value == null && default(T) == null) return default;
            throw new InvalidCastException($"Value of type {_value?.GetType().Name ?? "null"} is not {typeof(T).Name}.");
        }

        /// <summary>Wraps a member's value the way a reflected entity publishes it.</summary>
        public static DriverEntityValue? FromObject(object value)
        {
            switch (value)
            {
                case null: return null;
                case IDictionary dictionary:
                    return new DriverEntityValue(dictionary.Keys.Cast<object>()
                        .ToDictionary(k => k.ToString(), k => dictionary[k]));
                case bool _: case long _: case double _: case string _: case DriverEntityValueRelativeRange _:
                    return new DriverEntityValue(value);
                default: return new DriverEntityValue(value.ToString());
            }
        }

        public override string ToString()
        {
            switch (_value)
            {
                case IDictionary<string, object> entries:
                    return "{" + string.Join(", ", entries.Select(e => e.Key + ": " + e.Value)) + "}";
                case double d: return d.ToString("0.###", CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                default: return _value?.ToString() ?? "null";
            }
        }
    }

    public sealed class DriverEntityValueRelativeRange
    {
        public DriverEntityValueRelativeRange(double step) { Step = step; }

        public double Step { get; }

        public override string ToString() => "range 0..1 step " + Step.ToString(CultureInfo.InvariantCulture);
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel { Debug, Notice, Error }
}
