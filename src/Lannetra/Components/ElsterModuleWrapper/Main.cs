/*
 * Bridges a host application to the Elster database and transmission components, taking tax cases
 * in as dynamic objects and XML configuration. SendTaxCases follows one of two paths. If any LStB
 * case is waiting for a protocol or delayed, it gathers protocols and returns them; otherwise it
 * writes the cases to the Elster database and stamps each one with its assigned Guid. Fetch and
 * FetchStatusInfoLstb read cases back by Guid through a data server that is disposed once the call
 * ends. The Elstam methods are called in order: add, then send, then confirm. The send step
 * depends on a flag set by the add step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterAppAdaptor.Contrib;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterModuleWrapper
{
    [SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling"
        )]
    [SuppressMessage(
        "Microsoft.Design",
        "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
    public partial class Main : IDisposable
    {
        const string Verfahren = "Verfahren";

        const string DatenArt = "DatenArt";

        const string Vorgang = "Vorgang";

        const string ElsdatScaleOptionSingle = "SINGLE";
        const string ElsdatScaleOptionPause = "PAUSE";

        /// <summary>
        /// Set by AddNewElstamTaxCase and read by SendElstamTaxCase, so the result of the last add
        /// decides whether the next send is skipped. It stays as set until the next add call on
        /// this instance.
        /// </summary>
        bool DatabaseUpdateSuppressedWhileSendingElstam = false;

        private bool _disposed = false;

        [SuppressMessage(
            "Microsoft.Performance",
            "CA:Avoid excessive class coupling")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:Avoid excessive class coupling")]
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic")]
        public IEnumerable<dynamic> SendTaxCases(XmlNode application, IEnumerable<dynamic> sendCases, Version expectedMinimumElsterVersion, IntPtr parentWindow)
        {
            // Both option flags are cleared before the database update runs, so stale values from
            // an earlier call do not leak into this one.
            Options.ElsterDbUpdateRanButLogeNotInitialized = false;

            Options.IsUpdateDialogLocked = false;

            if (!RunDbUpdateWithDataPathFromApplication(application))
                return Enumerable.Empty<dynamic>();

            if (sendCases == null)
                throw new ArgumentNullException("sendCases");
            if (application == null)
                throw new ArgumentNullException("application");

            AssureExpectedMinimumElsterVersion(expectedMinimumElsterVersion);

            Log.Info(CultureInfo.CurrentCulture, "SendTaxCases Input: application{0}", application.InnerXml);

            var hasUpdatedDaten = false;

            List<dynamic> sendCasesAsList = sendCases.ToList();

            try
            {
                var protocols = new System.Text.StringBuilder(string.Empty);
                // Only the protocol path is handled here. LStB cases in state WaitingForProtocol
                // or Delayed are collected; every other case is left for the database path below.
                foreach (var taxCase in sendCasesAsList)
                {
                    string taxType = taxCase.TaxTypeString.ToString();

                    string state = taxCase.TaxStatus.ToString();

                    if ((taxType == "LStB") && ((state == "WaitingForProtocol") || (state == "Delayed")))
                    {
                        // Set before the Guid is checked, so a matching case with an empty Guid
                        // still routes the call to GetLstbProtocols, even though nothing is added
                        // to the list.
                        hasUpdatedDaten = true;

                        var id = (Guid)taxCase.TaxCaseGuid;
                        var protocol = taxCase.Protocol.ToString();

                        // An empty protocol skips the version normalization but is still passed to
                        // AdjustProtocolState.
                        if (!string.IsNullOrEmpty(protocol))
                        {
                            protocol = SendingDataXmlOperations.AssureElsterDatenabholungVersion17(protocol);
                        }

                        AdjustProtocolState(application, protocol, id);

                        if (id != Guid.Empty)
                        {
                            // Builds a comma-separated Guid list with no leading comma. For Guids
                            // A then B, the list grows from "A" to "A,B".
                            if (protocols.Length != 0)
                            {
                                protocols.Append(",");
                            }

                            protocols.Append(id);
                        }
                    }
                }

                // Returns early, so the database write below never runs for a batch that contains
                // a protocol case.
                if (hasUpdatedDaten)
                    return GetLstbProtocols(protocols, application, sendCasesAsList);
            }
            catch (OutOfMemoryException)
            {
                // The message is cut to at most 30 characters. "OutOfMem: SendTaxCases" has 22
                // characters and is kept whole. After logging, execution falls through to the
                // database path.
                var msg = string.Format(CultureInfo.CurrentCulture, "OutOfMem: {0}", MethodBase.GetCurrentMethod().Name);
                Log.Trace(msg.Substring(0, Math.Min(30, msg.Length)));
            }

            // Reached when no protocol case matched or when memory ran out during the loop.
            var guids = SetSendCasesToElsterDatabase(application, sendCasesAsList, parentWindow);

            // Zip pairs Guids and cases by position and stops at the shorter sequence. With 3
            // cases and 2 Guids, only the first 2 cases get a Guid and an info protocol.
            foreach (var value in guids.Zip(sendCasesAsList, Tuple.Create))
            {
                var id = value.Item1;
                dynamic sendCase = value.Item2;

                sendCase.TaxCaseGuid = id;

                SetInfoProtocolToTaxCase(application, sendCase);
            }

            return sendCasesAsList;
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic")]
        public IEnumerable<dynamic> Fetch(XmlNode application, IEnumerable<Guid> guids)
        {
            // The default namespace string maps to ElsterNamespaceVersion.First in the overload
            // below.
            return Fetch(application, guids, "ElsterNamespaceV01");
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic"),
         SuppressMessage(
         "Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "elsterNamespaceVersion")]
        public IEnumerable<dynamic> Fetch(XmlNode application, IEnumerable<Guid> guids, string elsterNamespaceVersion)
        {
            Options.IsUpdateDialogLocked = false;

            // If the update check fails, an empty sequence is returned instead of an error, so
            // callers cannot tell this apart from finding no Guids.
            if (!ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(Specifica.GetDataPath(application), Specifica.GetProgramId(application)))
                return Enumerable.Empty<dynamic>();

            // Only the exact string "ElsterNamespaceV01" selects First. Any other value, including
            // null, selects Second.
            var namespaceVersion = (elsterNamespaceVersion == "ElsterNamespaceV01")
                                       ? ElsterDbDeclarations.ElsterNamespaceVersion.First
                                       : ElsterDbDeclarations.ElsterNamespaceVersion.Second;

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                var retVal = new List<dynamic>();

                // AddRange enumerates the query while still inside the using block, so every
                // per-Guid fetch runs before the data server is disposed. Cases that come back
                // null are dropped, so the result can be shorter than guids but keeps their order.
                retVal.AddRange(guids
                                   .Select(guid => Fetch(dataServer, guid, namespaceVersion))
                                   .Where(taxCase => taxCase != null));
                return retVal;
            }
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic")]
        public IEnumerable<dynamic> FetchStatusInfoLstb(XmlNode application, IEnumerable<Guid> guids)
        {
            return FetchStatusInfoLstb(application, guids, "ElsterNamespaceV01");
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic"),
         SuppressMessage(
         "Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "elsterNamespaceVersion")]
        public IEnumerable<dynamic> FetchStatusInfoLstb(XmlNode application, IEnumerable<Guid> guids, string elsterNamespaceVersion)
        {
            // Unlike Fetch, this method leaves Options.IsUpdateDialogLocked unchanged before
            // running the update check.
            if (!ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(Specifica.GetDataPath(application), Specifica.GetProgramId(application)))
                return new List<dynamic>();

            var namespaceVersion = (elsterNamespaceVersion == "ElsterNamespaceV01")
                                       ? ElsterDbDeclarations.ElsterNamespaceVersion.First
                                       : ElsterDbDeclarations.ElsterNamespaceVersion.Second;

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                var retVal = new List<dynamic>();

                retVal.AddRange(guids
                    .Select(guid => FetchStatusInfoLstb(dataServer, guid, namespaceVersion))
                    .Where(taxCase => taxCase != null));
                return retVal;
            }
        }

        
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic")]
        public Guid AddNewElstamTaxCase(string metadata, string payload)
        {
            Options.IsUpdateDialogLocked = false;

            // The ElsDat node in the metadata is what drives the database update check.
            var elsdatXmlNode = XmlUtils.GetNodeFromXmlPath(metadata, "ElsDat");

            if (!RunDbUpdateWithDataPathFromMetadata(elsdatXmlNode))
            {
                // Guid.Empty signals to the caller that nothing was added. The flag makes the
                // following SendElstamTaxCase return without sending.
                DatabaseUpdateSuppressedWhileSendingElstam = true;
                return Guid.Empty;
            }

            DatabaseUpdateSuppressedWhileSendingElstam = false;

            // A fresh adapter is prepared with the metadata on every call and disposed afterwards,
            // so no adapter state carries over between add, send and confirm.
            using (var elsterApplicationAdaptor = new ElsterApplicationAdapter())
            {
                elsterApplicationAdaptor.Prepare(metadata);
                return elsterApplicationAdaptor.AddNew(payload, metadata);
            }
        }

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic")]
        public void SendElstamTaxCase(String metadata, Guid taxCase, IntPtr parentWindow)
        {
            // When the last add was suppressed, the update dialog is locked and the taxCase Guid
            // is ignored.
            if (DatabaseUpdateSuppressedWhileSendingElstam)
            {
                Options.IsUpdateDialogLocked = true;
                return;
            }

            using (var elsterApplicationAdaptor = new ElsterApplicationAdapter())
            {
                elsterApplicationAdaptor.Prepare(metadata);
                elsterApplicationAdaptor.Send(parentWindow, taxCase);
            }
        }
        
        [SuppressMessage(
            "Microsoft.Performance",
            "CA1822:MarkMembersAsStatic")]
        public void ConfirmElstamTaxCase(String metadata, Guid taxCase)
        {
            using (var elsterApplicationAdaptor = new ElsterApplicationAdapter())
            {
                    elsterApplicationAdaptor.Prepare(metadata);

                    // Confirms under tax type ElsterAntwort. It does not check the suppression
                    // flag, so it runs even after a suppressed add.
                    elsterApplicationAdaptor.Confirm(ElsterDbDeclarations.TaxType.ElsterAntwort, taxCase);
            }
        }
    }
}
