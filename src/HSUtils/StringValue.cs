using System;
using System.Reflection;

namespace HSUtils
{
    /// <summary>
    /// Display text for an enumeration member, read back with ToStringValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class StringValueAttribute : Attribute
    {
        public string StringValue { get; }

        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }

    public static class StringValueExtension
    {
        /// <summary>
        /// The [StringValue] text of an enumeration member; the member's name when it has none, and
        /// the number when the value names no member.
        /// </summary>
        public static string ToStringValue(this Enum value)
        {
            if (value == null)
                return string.Empty;

            string name = Enum.GetName(value.GetType(), value);
            if (name == null)
                return value.ToString();

            FieldInfo field = value.GetType().GetField(name);
            StringValueAttribute attrib = field?.GetCustomAttribute<StringValueAttribute>(false);

            return (attrib != null) ? attrib.StringValue : name;
        }
    }
}
