/*
 * Helpers for sending tax cases: one attaches a PDF info protocol to the application XML, but only
 * for cases whose tax type is "LStA"; one hands a comma-separated GUID list to the data server;
 * one turns each dynamic send case into a string through CreateValidSendCaseString.
 */
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.LstbStateChecker;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterController;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUiLibrary;
using Lannetra.Components.ElsterUtilities;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using VALVAVEL.Core.Diagnostics;

namespace Lannetra.Components.ElsterModuleWrapper
{
    using Lannetra.Components.Elster.DbDeclarations;
    using Lannetra.Components.Elster.DbUpdate.Assistant;
    using Lannetra.Components.Elster.DbUtilities;
    using Lannetra.Components.ElsterAppAdaptor;
    using Lannetra.Components.EricWrapper;

    using Microsoft.Win32;

    public partial class Main : IDisposable
    {
        #region private methods

        private static void SetInfoProtocolToTaxCase(XmlNode application, dynamic sendCase)
        {
            // Comparison is ordinal and case-sensitive, so any other spelling skips the protocol
            // and leaves the application node unchanged.
            var isLStA = ((string)sendCase.TaxTypeString.ToString()) == "LStA";
            if (isLStA)
            {
                var pdfProtocol = (string)sendCase.PdfProtocol;
                SetSinglePdfInfoProtocol(
                        application,
                        sendCase.TaxCaseGuid,
                        pdfProtocol);
            }
        }

        private static void SetListOfSendCasesToElsterDatabase(IDataServer dataServer, string commaSeparatedSendCaseGuids)
        {
            // The string is passed through as given, so the caller must join the GUIDs with
            // commas.
            dataServer.SetListOfSendCases(commaSeparatedSendCaseGuids);
        }

        private static IList<string> CreateValidSendCaseStrings(XmlNode application, IEnumerable<dynamic> localSendCases)
        {
            // The dynamic items are typed as object for Select, and ToList converts every case
            // once, in input order; empty input yields an empty list.
            return localSendCases.Select<object, string>(sendCase => CreateValidSendCaseString(application, sendCase)).ToList();
        }
        #endregion
    }
}
