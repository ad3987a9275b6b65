using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using LxContextHelpManagerLib;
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

        /// <summary>
        /// The host's context help manager, which delivers the Engel items; null while no host
        /// runs, and then nothing is blocked.
        /// </summary>
        public static ILXContextHelpManager ContextHelpManager { get; set; }

        /// <summary>
        /// True when the host holds an active Engel item for the id whose conditions all hold: each
        /// comparison value named by an attribute of the item must have that value (an item that
        /// names none blocks every time). The user is shown the item's text.
        /// </summary>
        public static bool IsBlockedByEngel(IntPtr? parentWnd, string engelId, IEnumerable<ComparisonValue> comparisonValues)
        {
            var manager = ContextHelpManager;
            if (manager == null)
                return false;

            var xml = manager.GetHelpItemXml(engelId, 0);
            if (string.IsNullOrEmpty(xml))
                return false;

            var item = ContextHelpItemHelper.Create(xml);
            if (!item.IsEngel || !item.IsActiveEngel)
                return false;

            var portalItem = XDocument.Parse(xml).Root;
            foreach (var value in comparisonValues ?? Enumerable.Empty<ComparisonValue>())
            {
                var condition = portalItem.Attribute(value.Name);
                if (condition != null && !string.Equals(condition.Value, value.Value, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            var owner = parentWnd.HasValue && parentWnd.Value != IntPtr.Zero ? new Win32Window(parentWnd.Value) : null;
            MessageBox.Show(owner, portalItem.Value.Trim(), "ELSTER", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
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
