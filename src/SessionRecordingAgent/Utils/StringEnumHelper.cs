using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Serialization;

namespace SessionRecordingAgent.Utils
{
    /// <summary>
    /// Maps enum values to and from their [EnumMember] text, falling back to member names, and
    /// provides shared System.Text.Json options that read and write enums as strings.
    /// </summary>
    public static class StringEnumHelper
    {
        // Cached options: one instance, reused everywhere.
        private static JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Every caller gets the same instance. System.Text.Json rejects changes to an options
        /// object once it has been used to serialize, so callers should treat it as read-only.
        /// </summary>
        public static JsonSerializerOptions GetJsonOptions()
            => _jsonOptions;

        /// <summary>
        /// Returns the [EnumMember] string value for the given enum, or its name if none is defined.
        /// </summary>
        public static string GetStringValue<T>(this T enumValue) where T : Enum
        {
            Type type = typeof(T);
            // GetName returns null for a value with no named member, such as a cast integer or a
            // combined flags value. ToString then yields the number or a comma-separated flag
            // list.
            string? nameOfEnum = Enum.GetName(type, enumValue);
            if (nameOfEnum == null)
            {
                return enumValue.ToString();
            }

            FieldInfo? fieldInfo = type.GetField(nameOfEnum);
            if(fieldInfo == null)
            {
                return enumValue.ToString();
            }

            // The first EnumMember attribute wins. An attribute with a null Value falls back to
            // the member name.
            return (fieldInfo.GetCustomAttributes(typeof(EnumMemberAttribute), inherit: false)
                .FirstOrDefault() as EnumMemberAttribute)?.Value ?? enumValue.ToString();
        }

        /// <summary>
        /// Try to parse a string into an enum, supports [EnumMember] and standard names.
        /// Returns null if not found.
        /// </summary>
        public static T? StringValueToEnum<T>(string stringValue, bool ignoreCase = true) where T : struct, Enum
        {
            // 1. Try standard enum parsing
            if (Enum.TryParse<T>(stringValue, ignoreCase, out var result))
                return result;

            // 2. Try mapping via [EnumMember]
            Type type = typeof(T);
            // Names are tried before EnumMember values, so a name wins over an EnumMember value
            // with the same text. Enum.TryParse also accepts numeric text such as "7", even when
            // no member holds that value.
            foreach (var field in type.GetFields())
            {
                // This skips the instance field that holds the underlying value, so only the
                // declared members are compared.
                if (!field.IsStatic) continue;
                // FieldType check: only consider actual enum fields
                if (field.FieldType != type) continue;

                var attr = field.GetCustomAttributes(typeof(EnumMemberAttribute), false)
                    .FirstOrDefault() as EnumMemberAttribute;

                if (attr != null)
                {
                    if (string.Equals(attr.Value, stringValue, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    {
                        return (T)field.GetValue(null)!;
                    }
                }
            }

            // 3. Not found
            return null;
        }

        /// <summary>
        /// True when the text is a member name, numeric text or an EnumMember value, since it goes
        /// through the same lookup.
        /// </summary>
        public static bool IsValidValue<T>(string stringValue, bool ignoreCase = true) where T : struct, Enum
        {
            return StringValueToEnum<T>(stringValue, ignoreCase) != null;
        }

        /// <summary>
        /// Returns the integer value of the given enum.
        /// Usage: EnumType.GetEnumIntValue()
        /// </summary>
        /// <typeparam name="T">Enum type</typeparam>
        /// <param name="enumValue">Enum value</param>
        /// <returns>Integer value of the enum</returns>
        public static int GetEnumIntValue<T>(this T enumValue) where T : struct, Enum
        {
            // Throws OverflowException when the underlying value falls outside the int range, for
            // example a large uint or long member.
            return Convert.ToInt32(enumValue);
        }
    }
}
