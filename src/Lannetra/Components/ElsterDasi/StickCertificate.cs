/*
 * Represents a certificate held on a stick, known only by name. Its report element carries type,
 * name, application identifier and success, but no path, id or comment.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterDasi
{
  internal class StickCertificate : Certificate
  {
    private StickCertificate()
    {
    }

    public override CertificateType Type { get { return CertificateType.Stick; } }

    public override XElement CreateForReport(string appIdentifier)
    {
      return
        new XElement("Certificate",
          new XAttribute("type", Type.GetBridgeName()),
          new XElement("Name", Name),
          new XElement("AppIdentifier", appIdentifier),
          new XElement("Success", Convert.ToString(Success, CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture))
        );
    }

    public static StickCertificate CreateFromConfig(string name)
    {
      // A null or empty stored name means there is no stick certificate, and LoadCertificates then
      // yields none.
      if (string.IsNullOrEmpty(name))
        return null;

      return new StickCertificate { Name = name, Path = string.Empty };
    }

    public static StickCertificate CreateFromReport(string name)
    {
      // Path stays unset here, unlike in CreateFromConfig.
      return new StickCertificate { Name = name };
    }
  }
}
