using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterDasi
{
  /// <summary>
  /// The ELSTER part of a backup (Dasi) and a restore (Rüsi): copies the ELSTER data of an
  /// application's data directory into the backup path and back, and, in a PC migration, the
  /// software certificates of the ELSTER configuration, with a report of what was moved.
  /// In the backup path: Elster\[application id]\Daten holds the data, Elster\[application
  /// id]\Zertifikate the certificates, Elster\Zertifikate.xml the backup report and
  /// Elster\ZertifikateRuesi.xml the restore report.
  /// </summary>
  internal class ElsterDasiAction
  {
    private const string ProApplicationId = "pro";
    private const string BackupFolder = "Elster";
    private const string DataFolder = "Daten";
    private const string CertificateFolder = "Zertifikate";
    private const string BackupReportFile = "Zertifikate.xml";
    private const string RestoreReportFile = "ZertifikateRuesi.xml";

    private CertificateManager _certificateManager = new CertificateManager();
    private Report _report;

    private string _appIdentifier;
    private string _dataPath;
    private string _elsterDataPath;
    private string _dataBackupPath;
    private string _certificateBackupPath;
    private string _backupReportPath;
    private string _restoreReportPath;

    /// <summary>
    /// The data directory the host names; when set it replaces the data path registered for the
    /// application.
    /// </summary>
    public string DataDir { get; set; }

    /// <summary>
    /// The applications of the product with this material number: the pro line's for the pro
    /// edition, the others for the standard edition; none for an unknown material number.
    /// </summary>
    public IEnumerable<Product.Application> GetApplications(string materialNummer, bool isPro)
    {
      // Each action starts here, so certificates and report are gathered anew over its
      // applications.
      _certificateManager = new CertificateManager();
      _report = null;

      var product = string.IsNullOrEmpty(materialNummer) ? null : Product.GetProduct(materialNummer);
      if (product == null)
      {
        Log.Warn(CultureInfo.InvariantCulture, "Elster dasi: unknown material number {0}", materialNummer);
        return Enumerable.Empty<Product.Application>();
      }

      return product.Applications.Where(application => string.Equals(application.Id, ProApplicationId) == isPro).ToList();
    }

    /// <summary>
    /// Prepares the paths for one application. False when the action code is unknown, the data
    /// directory is missing, or there is nothing to work on: no ELSTER data for a backup, no
    /// backup of it for a restore. The edition was chosen in GetApplications and the caller moves
    /// certificates only in a PC migration, so neither isPro nor pcMigration changes the paths.
    /// </summary>
    public bool Setup(Product.Application application, string dasiPath, bool? isCheckStep, bool? isRestoreMode, bool isPro, bool pcMigration)
    {
      if (application == null || isCheckStep == null || isRestoreMode == null || string.IsNullOrEmpty(dasiPath))
      {
        return false;
      }

      _dataPath = string.IsNullOrEmpty(DataDir) ? application.DataPath : DataDir;
      if (string.IsNullOrEmpty(_dataPath) || !Directory.Exists(_dataPath))
      {
        Log.Warn(CultureInfo.InvariantCulture, "Elster dasi: data directory '{0}' of {1} does not exist", _dataPath, application.Id);
        return false;
      }

      _appIdentifier = application.Id;
      _elsterDataPath = FileUtils.GetValidElsterDatabaseSubdirectory(_dataPath);
      string applicationBackupPath = Path.Combine(dasiPath, BackupFolder, application.Id);
      _dataBackupPath = Path.Combine(applicationBackupPath, DataFolder);
      _certificateBackupPath = Path.Combine(applicationBackupPath, CertificateFolder);
      _backupReportPath = Path.Combine(dasiPath, BackupFolder, BackupReportFile);
      _restoreReportPath = Path.Combine(dasiPath, BackupFolder, RestoreReportFile);

      return isRestoreMode.Value ? Directory.Exists(_dataBackupPath) : Directory.Exists(_elsterDataPath);
    }

    public void DoBackup()
    {
      CopyFolder(_elsterDataPath, _dataBackupPath);
    }

    public void DoRestore()
    {
      CopyFolder(_dataBackupPath, _elsterDataPath);
    }

    public void DoCertificateBackup()
    {
      LoadFromConfig();
      _certificateManager.BackupCertificates(_appIdentifier, _certificateBackupPath);
      _report = _report ?? Report.CreateEmpty();
      _certificateManager.WriteBackupReport(_report, _appIdentifier);
      Save(_report, _backupReportPath);
    }

    /// <summary>
    /// Restores the certificates the backup report names for this application, points the
    /// configuration at where they are now and writes the restore report.
    /// </summary>
    public void DoCertificateRestore()
    {
      if (!_certificateManager.IsLoadedFor(_appIdentifier))
      {
        _certificateManager.LoadFromReport(Report.Create(_backupReportPath), _appIdentifier);
      }

      _certificateManager.RestoreCertificates(_appIdentifier, _certificateBackupPath, _dataPath);
      UpdateConfig(_certificateManager.GetSoftwareCertificates(_appIdentifier));
      _report = _report ?? Report.CreateEmpty();
      _certificateManager.WriteRestoreReport(_report, _appIdentifier);
      Save(_report, _restoreReportPath);
    }

    /// <summary>
    /// Removes the software certificates from the restored configuration (Magpie.sdb), so none of
    /// the source computer's remain.
    /// </summary>
    public void ClearCertificatesFromSdb()
    {
      UpdateConfig(Enumerable.Empty<SoftwareCertificate>());
    }

    /// <summary>
    /// True for a known product whose configuration names a software certificate file that is
    /// still there.
    /// </summary>
    public bool CanDoCertificateBackup(string materialNummer)
    {
      if (string.IsNullOrEmpty(materialNummer) || Product.GetProduct(materialNummer) == null)
      {
        return false;
      }

      LoadFromConfig();
      return _certificateManager.GetSoftwareCertificates(_appIdentifier)
                                .Any(c => !string.IsNullOrEmpty(c.Path) && File.Exists(Path.Combine(c.Path, c.Name)));
    }

    /// <summary>
    /// True when the backup report names a software certificate of this application.
    /// </summary>
    public bool CanDoCertificateRestore()
    {
      return File.Exists(_backupReportPath) &&
             Report.Create(_backupReportPath).GetCertificates(_appIdentifier).OfType<SoftwareCertificate>().Any();
    }

    private void LoadFromConfig()
    {
      // Loaded once per application and action: loading the first application again would compare
      // it with itself and mark all its certificates as duplicates.
      if (_certificateManager.IsLoadedFor(_appIdentifier))
      {
        return;
      }

      using (var dataServer = OpenDataServer())
      {
        _certificateManager.LoadFromConfig(CertificateConfig.Create(dataServer), _appIdentifier);
      }
    }

    private void UpdateConfig(IEnumerable<SoftwareCertificate> certificates)
    {
      using (var dataServer = OpenDataServer())
      {
        var config = CertificateConfig.Create(dataServer);
        config.UpdateSoftwareCertificates(certificates);
        config.Save(dataServer);
      }
    }

    private IDataServer OpenDataServer()
    {
      var dataServer = DataServerProvider.GetInitializedDataServer(_dataPath);
      if (dataServer == null)
      {
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The Elster database in '{0}' cannot be opened", _dataPath));
      }

      return dataServer;
    }

    private static void Save(Report report, string filePath)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(filePath));
      report.Save(filePath);
    }

    /// <summary>
    /// Copies every file below one folder into another, replacing files of the same name.
    /// </summary>
    private static void CopyFolder(string source, string destination)
    {
      foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
      {
        string target = Path.Combine(destination, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(file, target, true);
      }

      Log.Info(CultureInfo.InvariantCulture, "Elster dasi: copied '{0}' to '{1}'", source, destination);
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
  }
}
