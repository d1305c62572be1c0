using System;
using System.ComponentModel;
using System.Reflection;

namespace Lorvinor.Elvis.OpcUa
{
    /// <summary>
    /// A <see cref="TypeConverter"/> that is able to convert an enumeration entries to strings by
    /// reading the <see cref="DescriptionAttribute"/> (if any) on the fields of the enumeration type.
    /// </summary>
    /// <typeparam name="T">The enumeration type.</typeparam>
    public class EnumDescriptionTypeConverter<T> : EnumConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnumDescriptionTypeConverter{T}"/> class.
        /// </summary>
        public EnumDescriptionTypeConverter() : base(typeof(T))
        {
        }

        /// <inheritdoc />
        public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // Flags enum values have no field of their own (for example "A, B"), so
                    // GetField finds nothing and the plain ToString text is used instead.
                    var fieldInfo = value.GetType().GetField(value.ToString()!);
                    if (fieldInfo != null)
                    {
                        var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        // An attribute with an empty description also falls back to the field
                        // name.
                        return attributes.Length > 0 && !string.IsNullOrEmpty(attributes[0].Description) ? attributes[0].Description : value.ToString();
                    }

                    return value.ToString();
                }

                // A null value converts to an empty string, never to null.
                return string.Empty;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
