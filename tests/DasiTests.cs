/*
 * Drives the ELSTER backup module the way the host's backup tool does. Each call sets the material
 * number, PC migration and the Elster flag, names the data directory, then runs one action against
 * a backup folder. A backup writes a certificate report under the backup folder's Elster
 * subfolder, and a restore into a fresh directory copies the certificate back and writes it into
 * that directory's configuration. The CanDo actions answer through the same Elster property that a
 * backup or restore reads as input. The data directories are built and read back through the
 * ELSTER configuration in the data server.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterDasi;
using Xunit;

namespace Elster.Tests
{
    /// <summary>
    /// The host's backup tool calling the ELSTER backup module for the standard edition of a
    /// payroll product, as a PC migration.
    /// </summary>
    public class DasiTests
    {
        /// <summary>
        /// Assigned to MaterialNummer on every module instance these tests create.
        /// </summary>
        private const string MaterialNumber = "09002";
        /// <summary>
        /// Action codes and the application id passed to DoAction.
        /// </summary>
        private const int Backup = 0, AfterRestore = 1, CanDoBackup = 6, CanDoRestore = 7, AppStandard = 1;

        /// <summary>A data directory whose ELSTER configuration names the given certificate files.</summary>
        private static string NewDataDirectory(params string[] certificates)
        {
            // The configured certificate paths may lie outside this directory; the tests keep them
            // in separate dasi-cert folders.
            var dataDir = TestEnvironment.NewFolder("dasi-data");
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataDir))
            {
                var config = ConfigDataProvider.Create(dataServer);
                config.SetSoftwareCertificates(certificates.Select(c => new XElement("HistoryItem", c)));
                config.Save(dataServer);
            }
            return dataDir;
        }

        private static string[] Certificates(string dataDir)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataDir))
            {
                // Gives back the path stored in each HistoryItem, in configuration order.
                return ConfigDataProvider.Create(dataServer).SoftwareCertificates.Select(c => c.Value).ToArray();
            }
        }

        /// <summary>
        /// Uses -1 as the firm id; the Theory below shows that firm id 7 makes the module do
        /// nothing. Returns the module so that callers can read Elster after the action.
        /// </summary>
        private static ElsterExternDasiMethods Run(int action, string dataDir, string dasiPath, bool elster, int appId = AppStandard)
        {
            // Elster is set before the action, as input to a backup or restore, and read
            // afterwards when the action is a CanDo check.
            var dasi = new ElsterExternDasiMethods { MaterialNummer = MaterialNumber, PCMigration = true, Elster = elster };
            dasi.SetParam("DataDirectory", dataDir);
            dasi.DoAction(action, dasiPath, appId, -1, null);
            return dasi;
        }

        [Fact]
        public void BackupWithCertificateIsRestoredIntoAFreshDataDirectory()
        {
            var certificate = Path.Combine(TestEnvironment.NewFolder("dasi-cert"), "firma.pfx");
            // A known content, so the restore can be checked by reading the file back.
            File.WriteAllText(certificate, "pfx");
            var source = NewDataDirectory(certificate);
            var dasiPath = TestEnvironment.NewFolder("dasi-backup");

            Run(Backup, source, dasiPath, true);

            // With Elster on, the backup reports on the certificates it took in Zertifikate.xml.
            var backupReport = XDocument.Load(Path.Combine(dasiPath, "Elster", "Zertifikate.xml")).Root;
            Assert.Equal("true", backupReport.Element("Success").Value);
            // The report names the certificate by file name only.
            Assert.Equal("firma.pfx", backupReport.Descendants("Certificate").Single().Element("Name").Value);

            // The new computer has neither the certificate nor any ELSTER data yet.
            File.Delete(certificate);
            // A fresh folder with no ELSTER configuration in it.
            var target = TestEnvironment.NewFolder("dasi-restore");

            Run(AfterRestore, target, dasiPath, true);

            // The certificate comes back at its original full path, which the restore can only get
            // from the backup.
            Assert.Equal("pfx", File.ReadAllText(certificate));
            // The fresh directory's configuration now names exactly that one path.
            Assert.Equal(new[] { certificate }, Certificates(target));
            var restoreReport = XDocument.Load(Path.Combine(dasiPath, "Elster", "ZertifikateRuesi.xml")).Root;
            Assert.Equal("true", restoreReport.Element("Success").Value);
        }

        [Fact]
        public void RestoreWithoutCertificatesClearsThemFromTheConfiguration()
        {
            var certificate = Path.Combine(TestEnvironment.NewFolder("dasi-cert"), "firma.pfx");
            File.WriteAllText(certificate, "pfx");
            var dasiPath = TestEnvironment.NewFolder("dasi-backup");
            // Elster off: the certificate is left out of the backup, and no report is written.
            Run(Backup, NewDataDirectory(certificate), dasiPath, false);
            Assert.False(File.Exists(Path.Combine(dasiPath, "Elster", "Zertifikate.xml")));

            var target = TestEnvironment.NewFolder("dasi-restore");
            Run(AfterRestore, target, dasiPath, false);

            // A restore with Elster off leaves the target configuration without any certificate.
            Assert.Empty(Certificates(target));
        }

        [Fact]
        public void CanDoChecksSayWhetherCertificatesCanMove()
        {
            var certificate = Path.Combine(TestEnvironment.NewFolder("dasi-cert"), "firma.pfx");
            File.WriteAllText(certificate, "pfx");
            var withCertificate = NewDataDirectory(certificate);
            // The configuration names a file that is never created.
            var missingCertificate = NewDataDirectory(Path.Combine(TestEnvironment.NewFolder("dasi-cert"), "gone.pfx"));

            Assert.True(Run(CanDoBackup, withCertificate, TestEnvironment.NewFolder("dasi-backup"), false).Elster);
            // A configured certificate that does not exist makes the backup check answer false.
            Assert.False(Run(CanDoBackup, missingCertificate, TestEnvironment.NewFolder("dasi-backup"), false).Elster);

            var dasiPath = TestEnvironment.NewFolder("dasi-backup");
            var emptyBackup = TestEnvironment.NewFolder("dasi-backup");
            Run(Backup, withCertificate, dasiPath, true);
            // Backs up the directory whose certificate is missing, producing a backup that the
            // restore check below turns down.
            Run(Backup, missingCertificate, emptyBackup, true);
            Assert.True(Run(CanDoRestore, TestEnvironment.NewFolder("dasi-restore"), dasiPath, false).Elster);
            Assert.False(Run(CanDoRestore, TestEnvironment.NewFolder("dasi-restore"), emptyBackup, false).Elster);
        }

        /// <summary>
        /// Either an application id other than AppStandard, or a single firm id, makes both calls
        /// do nothing.
        /// </summary>
        [Theory]
        [InlineData(3, -1)]
        [InlineData(AppStandard, 7)]
        public void OtherApplicationOrSingleFirmDoesNothing(int appId, int firmaId)
        {
            var certificate = Path.Combine(TestEnvironment.NewFolder("dasi-cert"), "firma.pfx");
            File.WriteAllText(certificate, "pfx");
            var dataDir = NewDataDirectory(certificate);
            var dasiPath = TestEnvironment.NewFolder("dasi-backup");
            // Elster is not set here, so it can only become true if CanDoBackup sets it.
            var dasi = new ElsterExternDasiMethods { MaterialNummer = MaterialNumber, PCMigration = true };
            dasi.SetParam("DataDirectory", dataDir);

            dasi.DoAction(CanDoBackup, dasiPath, appId, firmaId, null);
            dasi.DoAction(Backup, dasiPath, appId, firmaId, null);

            Assert.False(dasi.Elster);
            // The backup wrote nothing into the backup folder.
            Assert.Empty(Directory.GetFileSystemEntries(dasiPath));
        }
    }
}
