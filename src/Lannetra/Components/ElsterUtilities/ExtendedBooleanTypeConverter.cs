/*
 * Lets a boolean property be filled from integers and integer text, not only from the boolean
 * words.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Boolean converter that also reads the registry's numeric flags ("1"/"0") besides
    /// "True"/"False".
    /// </summary>
    public class ExtendedBooleanTypeConverter : BooleanConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var text = value as string;
            int number;
            // Any integer text counts once spaces are trimmed: 1 and " 7 " give true, and 0 gives
            // false. Text that is not an integer, such as True, falls through to the base
            // converter.
            if (text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number != 0;
            }
            if (value is int)
            {
                return (int)value != 0;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Boxed integers are accepted in addition to what BooleanConverter already takes.
            return sourceType == typeof(int) || base.CanConvertFrom(context, sourceType);
        }
    }
}
