using System;
using System.IO;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterDasi;

namespace Elster.Example
{
    public static partial class Program
    {
        /// <summary>
        /// The host's backup tool: dasi &lt;action&gt; &lt;dataDir&gt; &lt;dasiPath&gt; [materialNumber] [appId] [pcMigration]
        /// with action backup (0), after-restore (1), can-backup (6) or can-restore (7); a PC
        /// migration (the default) moves the certificates too. Prints the answer of a check step, or
        /// the certificate report of a backup or restore.
        /// </summary>
        static int Dasi(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: dasi <0|1|6|7> <dataDir> <dasiPath> [materialNumber=09002] [appId=1] [pcMigration=true]");
                return 2;
            }

            int action = int.Parse(args[0]);
            var dasi = new ElsterExternDasiMethods
            {
                MaterialNummer = args.Length > 3 ? args[3] : "09002",
                PCMigration = args.Length <= 5 || bool.Parse(args[5]),
                // The backup and restore steps take the certificates along when the check step
                // said so; here the host decides up front.
                Elster = action == 0 || action == 1
            };
            dasi.SetParam("DataDirectory", Path.GetFullPath(args[1]));
            dasi.DoAction(action, Path.GetFullPath(args[2]), args.Length > 4 ? int.Parse(args[4]) : 1, -1, null);

            var report = Path.Combine(Path.GetFullPath(args[2]), "Elster", action == 1 ? "ZertifikateRuesi.xml" : "Zertifikate.xml");
            if (action != 0 && action != 1)
            {
                Console.WriteLine("certificates can move: " + dasi.Elster);
            }
            else if (File.Exists(report))
            {
                Console.WriteLine(File.ReadAllText(report));
            }

            return 0;
        }

        /// <summary>
        /// The ELSTER settings step: dasi-certificate &lt;dataDir&gt; [file.pfx] makes the certificate
        /// file the software certificate of the data directory's ELSTER configuration, and lists the
        /// software certificates the configuration names.
        /// </summary>
        static int DasiCertificate(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dasi-certificate <dataDir> [file.pfx]");
                return 2;
            }

            using (var dataServer = DataServerProvider.GetInitializedDataServer(Path.GetFullPath(args[0])))
            {
                if (dataServer == null)
                {
                    Console.WriteLine("the ELSTER database in " + args[0] + " cannot be opened");
                    return 1;
                }

                if (args.Length > 1)
                {
                    var config = ConfigDataProvider.Create(dataServer);
                    config.SetSoftwareCertificates(new[] { new XElement("HistoryItem", Path.GetFullPath(args[1])) });
                    config.Save(dataServer);
                }

                foreach (var certificate in ConfigDataProvider.Create(dataServer).SoftwareCertificates)
                {
                    Console.WriteLine(certificate.Value);
                }
            }

            return 0;
        }
    }
}
