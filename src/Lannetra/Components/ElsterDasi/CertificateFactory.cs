/*
 * Turns a certificate element from a report into a SoftwareCertificate or a StickCertificate. The
 * class is chosen by matching the "type" attribute against each CertificateType's bridge
 * identifier, ignoring case. Entries marked unsuccessful, or missing a name or a type, yield null.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterDasi
{
  internal static class CertificateFactory
  {
    public static Certificate CreateFromReport(XElement certificate)
    {
      string success = certificate.TryGetElementValue("Success");
      // A missing Success element counts as success; only an explicit false drops the entry.
      if (success != null && Convert.ToBoolean(success, System.Globalization.CultureInfo.InvariantCulture) == false)
      {
        return null;
      }
      string name = certificate.TryGetElementValue("Name");
      string type = certificate.TryGetAttributeValue("type");
      if (name == null || type == null)
      {
        Log.Warn(System.Globalization.CultureInfo.InvariantCulture, "Certificate info incomplete (\"name\" null? {0}, \"type\" nul? {1})", name == null, type == null);
        return null;
      }

      switch (GetCertificateType(type))
      {
      case CertificateType.Software:
        return SoftwareCertificate.CreateFromReport(certificate, name);
      case CertificateType.Stick:
        return StickCertificate.CreateFromReport(name);
      default:
        // Reached only for a CertificateType other than Software or Stick, because an unknown type
        // string already throws in GetCertificateType.
        throw new ArgumentOutOfRangeException("certificate", type, null);
      }
    }

    private static CertificateType GetCertificateType(string certificateType)
    {
      foreach (CertificateType type in Enum.GetValues(typeof(CertificateType)).Cast<CertificateType>())
      {
        if (string.Equals(type.GetBridgeIdentifier(), certificateType, StringComparison.OrdinalIgnoreCase))
        {
          return type;
        }
      }
      throw new ArgumentOutOfRangeException("certificateType");
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
  }
}
