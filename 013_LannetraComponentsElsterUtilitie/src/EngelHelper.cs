using System.Globalization;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Values that the "Engel" block rules compare against (certificate, tax type, year).
    /// </summary>
    public static class EngelHelper
    {
        /// <summary>A named value, written invariantly.</summary>
        public sealed class ComparisonValue
        {
            public ComparisonValue(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; private set; }

            public string Value { get; private set; }
        }

        public static ComparisonValue CreateForCertificateRemainingValidity(int remainingValidityInDays)
        {
            return new ComparisonValue("CertificateRemainingValidity", remainingValidityInDays.ToString(CultureInfo.InvariantCulture));
        }

        public static ComparisonValue CreateForCertificateType(CertificateType certificateType)
        {
            return new ComparisonValue("CertificateType", certificateType.ToString());
        }

        public static ComparisonValue CreateForCertificateName(string certificateName)
        {
            return new ComparisonValue("CertificateName", certificateName);
        }

        public static ComparisonValue CreateForTaxType(ElsterTaxType taxType)
        {
            return new ComparisonValue("TaxType", taxType.ToString());
        }

        public static ComparisonValue CreateForYear(int year)
        {
            return new ComparisonValue("Year", year.ToString(CultureInfo.InvariantCulture));
        }
    }
}
