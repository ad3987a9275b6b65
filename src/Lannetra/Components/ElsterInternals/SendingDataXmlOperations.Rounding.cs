using System;

namespace Lannetra.Components.ElsterInternals
{
    public static partial class SendingDataXmlOperations
    {
        /// <summary>
        /// Rounds every decimal or double Kz amount of the payroll tax return to two decimals, so
        /// the serializer writes no trailing digits; the path to it is checked on the way down.
        /// </summary>
        private static void RoundLstaCodeNumbersToDecimal(object xmlValue)
        {
            object lohnsteueranmeldung = GetSteuerfallLohnsteueranmeldung(xmlValue);
            foreach (var property in lohnsteueranmeldung.GetType().GetProperties())
            {
                if (!property.Name.StartsWith("Kz", StringComparison.Ordinal) || !property.CanWrite)
                    continue;

                var value = property.GetValue(lohnsteueranmeldung, null);
                if (value is decimal)
                    property.SetValue(lohnsteueranmeldung, Math.Round((decimal)value, 2, MidpointRounding.AwayFromZero), null);
                else if (value is double)
                    property.SetValue(lohnsteueranmeldung, Math.Round((double)value, 2, MidpointRounding.AwayFromZero), null);
            }
        }
    }
}
