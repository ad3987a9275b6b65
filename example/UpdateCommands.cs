using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using Lannetra.Common.Update2X;
using Lannetra.Common.Update2X.Serial;
using Lannetra.Components.GlobalInterfaces;
using Microsoft.Win32;

namespace Elster.Example
{
    public static partial class Program
    {
        private const string UpdateProduct = "Tallatix Lohn und Gehalt";

        /// <summary>serials &lt;FairUse.xml&gt; &lt;productId&gt;: the installed serials and the guarantee end date.</summary>
        static int Serials(string[] args)
        {
            InstallFairUse(args[0], args[1]);
            foreach (var s in SerialNumber.GetSerialNumbers(UpdateProduct))
            {
                Console.WriteLine("{0}  {1}  {2}  activated {3:yyyy-MM-dd}", s.Serial, s.FullMaterialNumber,
                    s.IsAdditional ? "additional" : s.IsRegular ? "regular" : "-", s.GuaranteeActivationDate);
            }
            Console.WriteLine("guarantee end date: {0:yyyy-MM-dd}", SerialNumber.GetValidGaranteeEndDate(UpdateProduct));
            return 0;
        }

        /// <summary>install-serial &lt;FairUse.xml&gt; &lt;productId&gt; &lt;serial&gt;: the install goes through the licence check.</summary>
        static int InstallSerial(string[] args)
        {
            InstallFairUse(args[0], args[1]);
            var serialNumber = new CompositionContainer(new AssemblyCatalog(typeof(SerialNumber).Assembly)).GetExportedValue<ISerialNumber>();
            try
            {
                serialNumber.InstallNewSerial(args[2], UpdateProduct, null);
                Console.WriteLine("installed");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("refused: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// update-info &lt;FairUse.xml&gt; &lt;productId&gt; &lt;material&gt; &lt;jev&gt; &lt;components&gt; &lt;version&gt;:
        /// the update-info request; the update plug-ins (Lannetra.*Offline*.dll next to the program) write the JSON.
        /// </summary>
        static int UpdateInfo(string[] args)
        {
            var dataPath = InstallFairUse(args[0], args[1]);
            // The host runs in its program folder, where the update plug-ins sit.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            new Update20RequestInfo().CheckAvailableAndCreateNewsFromParameter(UpdateProduct, args[2], args[3], args[4], args[5]);
            var json = Path.Combine(dataPath, "UpdateInfoLocal.json");
            Console.WriteLine(File.Exists(json) ? File.ReadAllText(json) : "no update information written (no update plug-in next to the program)");
            return 0;
        }

        /// <summary>What the product's setup does: a data folder with the FairUse.xml and the FairUse product id.</summary>
        private static string InstallFairUse(string fairUseXml, string productId)
        {
            var dataPath = Path.Combine(Path.GetTempPath(), "elster-example-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataPath);
            File.Copy(fairUseXml, Path.Combine(dataPath, "FairUse.xml"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Tallatix\" + UpdateProduct + @"\Verzeichnisse"))
            {
                key.SetValue("Daten", dataPath);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Tallatix\" + UpdateProduct + @"\Fairuse"))
            {
                key.SetValue("ProductID", productId);
            }
            return dataPath;
        }
    }
}
