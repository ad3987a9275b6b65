using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterBsObjectLibrary;
using Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator;
using Microsoft.Win32;

namespace Elster.Example
{
    public static partial class Program
    {
        private static readonly string[] FormTemplates =
        {
            "elsUStVA", "elsUStDV", "elsLStA", "elsLStB", "elsLStBOverview", "elsEstE", "elsZm", "elsEbilanz",
            "elsEueR", "elsElstamMeldung", "elsElstamListe", "elsUStE", "elsprot"
        };

        /// <summary>
        /// bsview-load dataPath guid|GuidList.xml|Steuerdaten.xml: the items of the
        /// preview/print/save dialog for stored cases (ElsterBSView Init + Load). A Steuerdaten file
        /// is stored first, as the adaptor does when a filing is saved.
        /// </summary>
        static int BsViewLoad(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example.exe bsview-load <dataPath> <guid|GuidList.xml|Steuerdaten.xml>");
                return 2;
            }
            InstallForms();
            using (var dataServer = DataServerProvider.GetInitializedDataServer(args[0]))
            using (var view = new ElsterBSView())
            {
                view.Init(string.Empty, args[0], dataServer);
                view.Load(StoredCases(dataServer, args[1]));
                PrintItems(view);
            }
            return 0;
        }

        /// <summary>
        /// bsview-filing filing.xml taxtype form displayDate: the items of a filing (ElsterBSView
        /// Init2), one per return or LStB certificate; taxtype in lower case (ustva, lsta, lstb, ...),
        /// form the template name (elsUStVA, elsLStB, ...), displayDate as yyyyMMddHHmmss.
        /// </summary>
        static int BsViewFiling(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: Example.exe bsview-filing <filing.xml> <taxtype> <form> <displayDate>");
                return 2;
            }
            var forms = InstallForms();
            using (var view = new ElsterBSView())
            {
                view.Init(string.Empty, string.Empty, null);
                view.Init2(File.ReadAllText(args[0]), Path.Combine(forms, args[2] + ".vmb"), args[1], args[3], ElsterDbDeclarations.PrintActionType.Display);
                PrintItems(view);
            }
            return 0;
        }

        /// <summary>
        /// bsview-export dataPath guid|Steuerdaten.xml out.pdf: prints a stored case to PDF through
        /// the print engine (PdfGenerator.ExportPdf). A Steuerdaten file is stored first.
        /// </summary>
        static int BsViewExport(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe bsview-export <dataPath> <guid|Steuerdaten.xml> <out.pdf>");
                return 2;
            }
            InstallForms();
            using (var dataServer = DataServerProvider.GetInitializedDataServer(args[0]))
            {
                var guid = XElement.Parse(StoredCases(dataServer, args[1])).Element("GUID").Value;
                var taxType = DataServerProvider.GetTaxType(dataServer, Guid.Parse(guid));
                var exported = new PdfGenerator().ExportPdf(guid, args[2], taxType, ElsterDbDeclarations.PrintActionType.Send, dataServer);
                Console.WriteLine(exported && File.Exists(args[2]) ? "written " + args[2] : "not exported");
                return exported ? 0 : 1;
            }
        }

        /// <summary>The GuidList of the argument: a GUID, a GuidList file, or a Steuerdaten file stored now.</summary>
        private static string StoredCases(IDataServer dataServer, string argument)
        {
            if (!File.Exists(argument))
            {
                return "<GuidList><GUID>" + argument + "</GUID></GuidList>";
            }
            var xml = File.ReadAllText(argument);
            if (XElement.Parse(xml).Name != "Steuerdaten")
            {
                return xml;
            }
            string guidXml = null, errorText = null;
            var errorCode = default(ElsterDbDeclarations.ErrorCode);
            dataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, string.Empty, ref guidXml, string.Empty, xml, ref errorCode, ref errorText);
            Console.WriteLine("stored " + guidXml);
            return guidXml;
        }

        private static void PrintItems(ElsterBSView view)
        {
            Console.WriteLine("caption: " + view.Caption);
            foreach (var item in view.ListTaxViews)
            {
                var content = item.Content as string ?? (item.Content is byte[] bytes ? bytes.Length + " bytes" : string.Empty);
                Console.WriteLine("{0} | {1} | {2} | form {3} | save as {4} | {5}", item.DisplayName, item.ViewType, item.ActionType,
                    Path.GetFileName(item.PrintForm ?? string.Empty), item.SaveName, content.Length > 60 ? content.Substring(0, 60) + "..." : content);
            }
        }

        /// <summary>
        /// What the setup does for printing: the forms folder (Verzeichnisse\Formulare) with the
        /// print engine's templates; blank placeholders stand in for the engine's own templates.
        /// The host runs with German regional settings, which the forms' dates and amounts follow.
        /// </summary>
        private static string InstallForms()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string forms;
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Tallatix\Elektronische Steueranmeldung\Verzeichnisse"))
            {
                forms = key.GetValue("Formulare") as string;
                if (string.IsNullOrEmpty(forms))
                {
                    forms = Path.Combine(Path.GetTempPath(), "elster-example-forms");
                    key.SetValue("Formulare", forms);
                }
            }
            Directory.CreateDirectory(forms);
            foreach (var template in FormTemplates)
            {
                var path = Path.Combine(forms, template + ".vmb");
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, string.Empty);
                }
            }
            return forms;
        }
    }
}
