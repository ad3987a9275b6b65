/*
 * Builds a preview for a tax payload. Create opens an EricAccess, asks an ElsterExecuteOperation
 * to preview the payload into a fresh temp PDF path, and returns that path in Pdf when the error
 * code is 0. Any other code goes to CreateEricErrorView instead. That method puts an HTML list of
 * the rule-check errors into Pdf and sets ViewType to PlausibilityError.
 */
using Lannetra.Components.ElsterAccess;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterBsObjectLibrary
{
    public class PreviewObject
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public string Data { get; set; }
        public string Pdf { get; set; }
        public string Taxtype { get; set; }
        public TaxViewType ViewType { get; set; }
        public string DisplayName { get; set; }
        public string SavePath { get; set; }
        public string SaveName { get; set; }

        /// <summary>
        /// Erzeugt das Objekt vom Type PreviewObject 
        /// </summary>
        public static PreviewObject Create(string payload)
        {
            // The using block disposes the access after the preview, also when the call throws.
            using (var ericAccess = new EricAccess())
            {
                var executeOperation = new ElsterExecuteOperation(ericAccess);
                // A new GUID file name per call keeps separate previews from sharing one file.
                var path = GetTmpPdfFilePath();
                var result = executeOperation.ElsterPreview(payload, path);
                return result.ErrorCode == 0
                    ? new PreviewObject { Data = payload, Pdf = path}
                    : CreateEricErrorView(result, payload);
            }
        }

        /// <summary>
        /// Erstellt die PreviewObjekt im Falle eines EricErrorCodes
        /// </summary>
        private static PreviewObject CreateEricErrorView(IProcessResult result, string payload)
        {
            // Create calls this only for nonzero codes, so this null return is reached only by
            // other callers.
            if (result.ErrorCode == 0)
                return null;

            // Stays empty if building the HTML runs out of memory, and the returned object then
            // has an empty Pdf.
            var HtmlOut = string.Empty; 
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("<HTML><BODY>");
                sb.AppendLine("<H3>Die Plausibilitätsprüfung des ELSTER-Moduls meldet folgende Fehler:</H3>");
                sb.AppendLine(result.ErrorText);
                sb.AppendLine("<UL>");
                // Only rule-check items of an IEricBearbeiteVorgang result become list entries.
                // Any other result type leaves the list empty below the error text.
                if (result.ServerResult is IEricBearbeiteVorgang server)
                {
                    foreach (var item in server.Items())
                    { 
                        if (item is IFehlerRegelpruefungTyp server1)
                        {
                            // Both fields are HTML-encoded, so a text such as a<b shows literally
                            // instead of opening a tag.
                            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "<LI>{0}, <STRONG><FONT color=\"red\">{1}</FONT></STRONG></LI>",
                                System.Net.WebUtility.HtmlEncode(server1.FachlicheFehlerId),
                                System.Net.WebUtility.HtmlEncode(server1.Text)));
                        }
                    }
                }
                sb.AppendLine("</UL>");
                sb.AppendLine("</Body></Html>");
                HtmlOut = sb.ToString();
            }
            catch (System.OutOfMemoryException)
            {
                var trace = $"OutOfMem: {MethodBase.GetCurrentMethod().Name}";
                // The trace message is cut to at most 30 characters.
                Log.Trace(trace.Substring(0, Math.Min(30, trace.Length)));
            }
            // Pdf holds HTML markup here, not a file path. ViewType PlausibilityError marks that
            // case.
            return new PreviewObject { Data = payload, ViewType = TaxViewType.PlausibilityError, Pdf = HtmlOut  };
        }

        [SuppressMessage("ReSharper", "LocalizableElement")]
        private static string GetTmpPdfFilePath()
        {
            // CreateDirectory also creates any missing parent folders of ElsterDataDir.
            var tmpPath = Path.Combine(Options.ElsterDataDir, "ElsterPrint");

            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }

            return Path.Combine(tmpPath, $"{Guid.NewGuid()}.pdf");
        }
    }
}
