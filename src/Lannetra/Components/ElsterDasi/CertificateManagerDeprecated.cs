/*
 * Keeps a certificate list per app, loaded from a config or from a report, and backs up, restores
 * and reports the software certificates among them. Each load replaces the app's list, then marks
 * its software certificates that equal those of the first app the dictionary enumerates. Backup
 * and restore derive folder names from a running index over the same list order, so restore finds
 * the folders backup wrote. The report methods read the Success flags that backup or restore left
 * on the certificates, so they belong after those calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Lannetra.Components.ElsterDasi
{
  internal class CertificateManagerDeprecated
  {
    /// <summary>
    /// An identifier that was never loaded makes every lookup throw KeyNotFoundException, so
    /// callers can check IsLoadedFor first.
    /// </summary>
    private readonly Dictionary<string, List<Certificate>> _certificates;

    public CertificateManagerDeprecated()
    {
      _certificates = new Dictionary<string, List<Certificate>>();
    }

    public void LoadFromConfig(CertificateConfigDeprecated config, string appIdentifier)
    {
      // ToList materializes the certificates once, so backup, restore and reports all work on the
      // same objects and see the flags those objects carry.
      _certificates[appIdentifier] = config.LoadCertificates().ToList();
      IdentifyDuplicates(appIdentifier);
    }

    public void LoadFromReport(Report report, string appIdentifier)
    {
      _certificates[appIdentifier] = report.GetCertificates(appIdentifier).ToList();
      IdentifyDuplicates(appIdentifier);
    }

    public bool IsLoadedFor(string appIdentifier)
    {
      return _certificates.ContainsKey(appIdentifier);
    }

    public IEnumerable<Certificate> GetCertificates(string appIdentifier)
    {
      return _certificates[appIdentifier];
    }

    public IEnumerable<SoftwareCertificate> GetSoftwareCertificates(string appIdentifier)
    {
      // The filter is lazy, so each enumeration reads the app's current list.
      return _certificates[appIdentifier].Where(c => c is SoftwareCertificate).Cast<SoftwareCertificate>();
    }

    public void BackupCertificates(string appIdentifier, string backupPath)
    {
      // The folder index advances only on success, so skipped or failed certificates leave no gap;
      // duplicates report the shared result and can advance it without copying.
      int i = 0;
      foreach (var softwareCertificate in GetSoftwareCertificates(appIdentifier))
      {
        // Index 0 maps to HistoryItem, 1 to HistoryItem0 and 2 to HistoryItem1, so the first
        // folder has no number and later numbers lag the index by one.
        string destinationPath = Path.Combine(backupPath, "HistoryItemList",
                                              i == 0 ? "HistoryItem" :
                                              string.Format(CultureInfo.InvariantCulture, "{0}{1}", "HistoryItem", i - 1));
        softwareCertificate.Backup(destinationPath);
        if (softwareCertificate.Success)
        {
          i++;
        }
      }
    }

    public void WriteBackupReport(Report report, string appIdentifier)
    {
      // True means no software certificate failed; stick certificates
      // never affect it.
      bool success = true;
      bool showInfo = true;
      foreach (var certificate in GetCertificates(appIdentifier))
      {
        report.AddCertificate(certificate, appIdentifier);

        if (certificate is SoftwareCertificate && !certificate.Success)
        {
          showInfo = false;
          success = false;
        }
      }
      report.Success = success;
      report.ShowInfo = showInfo;
    }

    public void RestoreCertificates(string appIdentifier, string backupPath, string alternativeDestinationPath)
    {
      // Unlike backup, the index advances for every certificate, so folders line up with backup
      // only if each backup succeeded.
      int i = 0;
      foreach (var softwareCertificate in GetSoftwareCertificates(appIdentifier))
      {
        string sourcePath = Path.Combine(backupPath, "HistoryItemList",
                                         i == 0 ? "HistoryItem" :
                                         string.Format(CultureInfo.InvariantCulture, "{0}{1}", "HistoryItem", i - 1));
        // Every certificate gets the same fallback folder, Elster\Zertifikate under
        // alternativeDestinationPath.
        string alternativeDestination = Path.Combine(alternativeDestinationPath, "Elster", "Zertifikate");
        softwareCertificate.Restore(sourcePath, alternativeDestination);
        i++;
      }
    }

    /// <summary>
    /// Every certificate is added to the report. A failed restore clears both flags, while a
    /// successful one that was moved into the Elster directory clears only Success, so the info
    /// stays shown.
    /// </summary>
    public void WriteRestoreReport(Report report, string appIdentifier)
    {
      bool success = true;
      bool showInfo = true;
      foreach (var certificate in GetCertificates(appIdentifier))
      {
        var softwareCertificate = certificate as SoftwareCertificate;
        if (softwareCertificate != null)
        {
          report.AddCertificate(certificate, appIdentifier);

          if (!softwareCertificate.Success)
          {
            success = false;
            showInfo = false;
          }
          else if (softwareCertificate.MovedToElsterDir)
          {
            success = false;
          }
        }
        else
        {
          report.AddCertificate(certificate, appIdentifier);
        }
      }
      report.Success = success;
      report.ShowInfo = showInfo;
    }

    private void IdentifyDuplicates(string appIdentifier)
    {
      // Duplicates are searched only against the first loaded app; with one app loaded there is
      // nothing to compare.
      if (_certificates.Count <= 1)
        return;

      string firstAppIdentifier = _certificates.Keys.First();
      // When the first app is reloaded it is compared with itself, and all its certificates become
      // duplicates.
      var oldCertificates = GetSoftwareCertificates(firstAppIdentifier).ToList();
      // Each matching pair calls AdaptIfDuplicate, so a certificate equal to several earlier ones
      // is adapted once for each match.
      foreach (var softwareCertificate in GetSoftwareCertificates(appIdentifier))
      {
        foreach (var oldCertificate in oldCertificates)
        {
          if (Certificate.AreEqual(oldCertificate, softwareCertificate))
          {
            softwareCertificate.AdaptIfDuplicate(oldCertificate);
          }
        }
      }
    }
  }
}
