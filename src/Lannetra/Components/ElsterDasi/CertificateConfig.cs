/*
 * Reads and writes the certificate list kept in configuration data for one data server.
 * LoadCertificates lazily yields the software certificates from the stored entries, followed by at
 * most one stick certificate. UpdateSoftwareCertificates rewrites the software entries, and Save
 * persists them through the provider.
 */
using System.Collections.Generic;
using System.Linq;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.DataProvider;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterDasi
{
  internal class CertificateConfig
  {
    private readonly IConfigDataProvider _configData;

    public static CertificateConfig Create(IDataServer dataServer)
    {
      return new CertificateConfig(ConfigDataProvider.Create(dataServer));
    }

    private CertificateConfig(IConfigDataProvider configData)
    {
      _configData = configData;
    }

    public IEnumerable<Certificate> LoadCertificates()
    {
      // With no configuration provider the sequence is simply empty.
      if(_configData == null)
        yield break;

      int i = 0;
      foreach (var certificateNode in _configData.SoftwareCertificates)
      {
        var software = SoftwareCertificate.CreateFromConfig(certificateNode);
        // Only the first stored software certificate can inherit the active certificate
        // properties, and only when it has no info of its own and the active type is Software.
        if (i == 0 && software.Info == null && _configData.ActiveCertificateType == CertificateType.Software)
        {
          software.Info = _configData.GetActiveCertificateProperties();
        }
        yield return software;
        i++;
      }

      var stick = StickCertificate.CreateFromConfig(_configData.StickCertificate);
      if (stick != null)
      {
        yield return stick;
      }
    }

    public void UpdateSoftwareCertificates(IEnumerable<SoftwareCertificate> certificates)
    {
      var historyItems = new List<System.Xml.Linq.XElement>();
      int index = 0;
      // Invalid certificates are dropped and the rest are renumbered from 0 in OrderId order, so
      // the stored entries are contiguous; for example, OrderIds 3 and 1 become indices 1 and 0.
      foreach (var certificate in certificates.Where(c => c.IsValid).OrderBy(c => c.OrderId))
      {
        if (index == 0 && certificate.Info != null && _configData.ActiveCertificateType == CertificateType.Software)
        {
          _configData.SetActiveCertificateProperties(certificate.Info);
        }
        historyItems.Add(certificate.CreateForConfig(index));
        index++;
      }
      _configData.SetSoftwareCertificates(historyItems);
    }

    public void Save(IDataServer dataServer)
    {
      _configData.Save(dataServer);
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
  }
}
