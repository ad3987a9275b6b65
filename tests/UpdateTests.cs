/*
 * Tests serial-number handling and the update-info request against a product set up in the
 * registry and a FairUse.xml file. Each test starts with InstallProduct, which gives the product a
 * unique name, registers its data folder and ProductID, and writes the serials built by Serial
 * into FairUse.xml. Results are read in one of three ways: through SerialNumber's static calls,
 * through the ISerialNumber export found by MEF, or by running the update plug-in in a separate
 * app domain. In that last case the test reads the JSON file the plug-in leaves in the data
 * folder.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Lannetra.Common.Update2X;
using Lannetra.Common.Update2X.Serial;
using Lannetra.Components.GlobalInterfaces;
using Microsoft.Win32;
using Xunit;

namespace Elster.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void SerialsOfTheFairUseFileAreListed()
        {
            // Both serials have license type 1 but different product codes, and the test expects
            // the second one to be reported as additional.
            var product = InstallProduct(
                Serial("LG25-MAIN-0001", "02024", "020240200", 1, "2024-02-01"),
                Serial("MC25-USER-0002", "18007", "180070100", 1, "2024-02-01"));

            var serials = SerialNumber.GetSerialNumbers(product.Name);

            Assert.Equal(new[] { "LG25-MAIN-0001", "MC25-USER-0002" }, serials.Select(s => s.Serial));
            Assert.Equal("02024", serials[0].MaterialNumber);
            Assert.True(serials[0].IsRegular && !serials[0].IsAdditional);
            Assert.True(serials[1].IsAdditional);
            // The InstallationDate 2024-02-01 is expected back in day.month.year form.
            Assert.Equal("01.02.2024", SerialNumberExport().GetInstallDate("LG25-MAIN-0001", product.Name));
        }

        [Fact]
        public void GuaranteeEndsAYearAfterTheLatestActivationNotYetInTheFuture()
        {
            // The activations are 2023-01-10, 2024-03-01 and one 30 days in the future. The future
            // one is skipped, so the latest is 2024-03-01, and the expected end one year and one
            // day later is 2025-03-02.
            var product = InstallProduct(
                Serial("LG24-MAIN-0001", "02024", "020240200", 1, "2023-01-10"),
                Serial("LG25-MAIN-0002", "02024", "020240200", 1, "2024-03-01"),
                Serial("LG26-MAIN-0003", "02024", "020240200", 1, DateTime.Today.AddDays(30).ToString("yyyy-MM-dd")));

            Assert.Equal(new DateTime(2025, 3, 2), SerialNumber.GetValidGaranteeEndDate(product.Name));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Options ProductID=\"LG2025\"/>")]
        public void InstallIsRefusedAtTheLicenceCheck(string optionsXml)
        {
            var product = InstallProduct(Serial("LG25-MAIN-0001", "02024", "020240200", 1, "2024-02-01"));

            // Whether the options are null or carry the installed ProductID, the new serial is
            // refused with a message containing "is invalid". It is not added to the list and no
            // LG2025.pid file is written.
            var ex = Assert.Throws<Exception>(() => SerialNumberExport().InstallNewSerial("LG26-NEW-0009", product.Name, optionsXml));

            Assert.Contains("is invalid", ex.Message);
            Assert.DoesNotContain(SerialNumber.GetSerialNumbers(product.Name), s => s.Serial == "LG26-NEW-0009");
            Assert.False(File.Exists(Path.Combine(product.DataPath, "LG2025.pid")));
        }

        [Theory]
        [InlineData(-30, true)]
        [InlineData(-400, false)]
        public void UpdateInfoHoldsASerialOnlyWithAValidGuarantee(int activatedDaysAgo, bool expected)
        {
            // An activation 30 days ago lies within a year and one 400 days ago does not; only the
            // first puts the serial entry into the JSON.
            var product = InstallProduct(Serial("LG25-MAIN-0001", "02024", "020240200", 1, Day(activatedDaysAgo)));

            var json = RequestUpdateInfo(product, "02024", "");

            Assert.Equal(expected, json.Contains("\"Serial\":\"LG25-MAIN-0001\",\"MaterialNumber\":\"020240200\",\"IsZu\":false,\"Jev\":\"2026\""));
        }

        [Fact]
        public void ExpiredComponentRidesOnTheGuaranteeOfTheMainSerial()
        {
            var product = InstallProduct(
                Serial("LG25-MAIN-0001", "02024", "020240200", 1, Day(-30)),
                Serial("FZ24-COMP-0002", "09173", "091730200", 1, Day(-400)));

            // Components are passed as "09173:1". The component activated 400 days ago is still
            // listed, because the main serial was activated 30 days ago.
            var json = RequestUpdateInfo(product, "02024", "09173:1");

            Assert.Contains("\"Serial\":\"FZ24-COMP-0002\"", json);
        }

        private static string Day(int offset)
        {
            return DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");
        }

        private static string Serial(string number, string material, string fullMaterial, int licenseType, string activation)
        {
            // The activation date is written to both InstallationDate and GuaranteeActivationDate,
            // so the tests cannot set the two apart.
            return $"<Serial Number=\"{number}\" ProductCode=\"{material}\" FullProductCode=\"{fullMaterial}\" LicenseType=\"{licenseType}\" " +
                   $"InstallationDate=\"{activation}\" GuaranteeActivationDate=\"{activation}\"/>";
        }

        /// <summary>Installs a product as its setup would: data path, FairUse product id and FairUse.xml.</summary>
        private static (string Name, string DataPath) InstallProduct(params string[] serials)
        {
            // A new name per call keeps each test's registry keys and files apart, since nothing
            // removes them after a test.
            var name = "UpdateTest-" + Guid.NewGuid().ToString("N");
            var dataPath = TestEnvironment.NewFolder("update");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Tallatix\" + name + @"\Verzeichnisse"))
            {
                key.SetValue("Daten", dataPath);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Tallatix\" + name + @"\Fairuse"))
            {
                key.SetValue("ProductID", "LG2025");
            }
            File.WriteAllText(Path.Combine(dataPath, "FairUse.xml"),
                "<FairUse><Product Id=\"LG2025\">" + string.Concat(serials) + "</Product></FairUse>");
            return (name, dataPath);
        }

        /// <summary>The host's MEF import of the serial-number export.</summary>
        private static ISerialNumber SerialNumberExport()
        {
            // A new container is built on SerialNumber's assembly for each call; GetExportedValue
            // throws unless exactly one ISerialNumber export is found.
            return new CompositionContainer(new AssemblyCatalog(typeof(SerialNumber).Assembly)).GetExportedValue<ISerialNumber>();
        }

        /// <summary>
        /// Runs the host's update-info request in a host folder (its own app domain) that holds the
        /// program's assemblies and the update plug-in, and returns the JSON the plug-in wrote.
        /// </summary>
        private static string RequestUpdateInfo((string Name, string DataPath) product, string material, string components)
        {
            var hostFolder = TestEnvironment.NewFolder("host");
            var binFolder = Path.GetDirectoryName(typeof(UpdateTests).Assembly.Location);
            // Every dll next to the test assembly is copied, so the host domain loads the program
            // and plug-in from its own ApplicationBase.
            foreach (var dll in Directory.GetFiles(binFolder, "*.dll"))
            {
                File.Copy(dll, Path.Combine(hostFolder, Path.GetFileName(dll)));
            }

            var host = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = hostFolder });
            try
            {
                // The request crosses into the host domain as a string array through SetData, and
                // the static callback reads it back there.
                host.SetData("request", new[] { product.Name, material, components });
                host.DoCallBack(RequestUpdateInfoInHost);
            }
            finally
            {
                // Unloading in finally releases the host domain even when the plug-in throws.
                AppDomain.Unload(host);
            }
            var file = Path.Combine(product.DataPath, "UpdateInfoLocal.json");
            // A missing file yields an empty string, so content checks fail instead of throwing.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        private static void RequestUpdateInfoInHost()
        {
            var request = (string[])AppDomain.CurrentDomain.GetData("request");
            // The request arguments are passed in order: product name, material number, the fixed
            // "2025", the component list and "25.00".
            new Update20RequestInfo().CheckAvailableAndCreateNewsFromParameter(request[0], request[1], "2025", request[2], "25.00");
        }
    }
}
