using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Collections;
using OpenTelemetry.Proto.Common.V1;

namespace IF.APM.OpenTelemetry.Proto
{
    /// <summary>Reads OTLP attribute lists, ids and timestamps into plain .NET values.</summary>
    public static class ProtoExtensions
    {
        /// <summary>The attribute's value as text, or null when the key is absent.</summary>
        public static string GetStringAttribute(this RepeatedField<KeyValue> attributes, string key)
        {
            var value = attributes.FirstOrDefault(a => a.Key == key)?.Value;
            return value == null ? null : ToObject(value)?.ToString();
        }

        /// <summary>
        /// Strings, booleans, 64-bit integers and doubles keep their type; bytes become lowercase hex and arrays
        /// <c>object[]</c>. A repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, object> ToAttributeDictionary(this RepeatedField<KeyValue> attributes)
        {
            var dictionary = new Dictionary<string, object>(attributes.Count);
            foreach (var attribute in attributes)
                dictionary[attribute.Key] = attribute.Value == null ? null : ToObject(attribute.Value);
            return dictionary;
        }

        /// <summary>Lowercase hex, or "" for no bytes.</summary>
        public static string ToHexString(this ByteString bytes)
            => bytes == null || bytes.IsEmpty ? "" : Convert.ToHexStringLower(bytes.Span);

        /// <summary>Nanoseconds since the Unix epoch as a UTC time, to the 100 ns tick.</summary>
        public static DateTime FromUnixNanos(this ulong unixNanos)
            => DateTime.UnixEpoch.AddTicks((long)(unixNanos / 100));

        private static object ToObject(AnyValue value)
        {
            switch (value.ValueCase)
            {
                case AnyValue.ValueOneofCase.StringValue: return value.StringValue;
                case AnyValue.ValueOneofCase.BoolValue: return value.BoolValue;
                case AnyValue.ValueOneofCase.IntValue: return value.IntValue;
                case AnyValue.ValueOneofCase.DoubleValue: return value.DoubleValue;
                case AnyValue.ValueOneofCase.BytesValue: return value.BytesValue.ToHexString();
                case AnyValue.ValueOneofCase.ArrayValue: return value.ArrayValue.Values.Select(ToObject).ToArray();
                default: return null;
            }
        }
    }
}
