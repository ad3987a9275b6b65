/*
 * Methods of the partial class Main that read and update the ELSTER database through a data server
 * obtained per call from the application XML node. Each method opens its own data server in a
 * using block, so nothing stays open between calls, and most read failures come back as an
 * IOException that wraps the original exception. The certificate check runs the database update
 * first, records telemetry strings in Options, and compares the active certificate with the one
 * stored for a tax case. Other methods read certificate data, delivery dates and counts, and move
 * data provider address fields between config XML and a NameAdress document. The Lstb protocol
 * path writes scale options and the send case list into the database, confirms a send case GUID
 * can be read back, and then transmits.
 */
namespace Lannetra.Components.ElsterModuleWrapper
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using Lannetra.Components.Elster.DataProvider;
    using Lannetra.Components.Elster.DataServer;
    using Lannetra.Components.Elster.DbDeclarations;
    using Lannetra.Components.Elster.TransmissionInterfaces;
    using Lannetra.Components.ElsterAppAdaptor;
    using Lannetra.Components.ElsterInternals;
    using Lannetra.Components.ElsterUiLibrary;
    using Lannetra.Components.ElsterUtilities;
    using VALVAVEL.Core.Diagnostics.LoggingV4;

    public partial class Main : IDisposable
    {
        /// <summary>
        /// Returns false only when the database update fails or the two certificate property sets
        /// differ. If the comparison throws, it returns true and stores the exception message in
        /// Options.CertificateMatches instead of "1" or "0". Before comparing, and only for small
        /// databases, it builds a telemetry string from the four most recently delivered ELSTAM
        /// send cases of the same FirmaId.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We must not crash the app")]
        public bool CurrentCertificateMatchesCertificateUsedInSpecificTaxCase(XmlNode application, Guid taxCase)
        {
            // Do not lock or show any update UI at this place because it might conflict with UI in initial start, for example
            // when license key needs to be set
            Options.IsUpdateDialogLocked = false;

            // The update runs before any data server is opened, so a failed update never touches
            // the database and is reported as a mismatch.
            if (!RunDbUpdateWithDataPathFromApplication(application))
            {
                return false;
            }

            // The try inside this using block only covers work on an already initialized server.
            // An exception from GetInitializedDataServer itself leaves the method instead of being
            // turned into a true result.
            using (var dataServer = GetInitializedDataServer(application))
            {
                try
                {
                    long taxDataCount;
                    dataServer.GetTaxDataCount(out taxDataCount);
                    // A negative option falls back to 1000, so -1 gives a limit of 1000. An option
                    // of 0 skips the telemetry block for any non-negative count, because
                    // taxDataCount < 0 is then required.
                    var maxTaxDataCountToExport = Options.MaxCountOfTaxCasesInTelemetry >= 0 ? Options.MaxCountOfTaxCasesInTelemetry : 1000;
                    // This limits the per-GUID GetField round trips below to databases with fewer
                    // tax cases than the limit.
                    if (taxDataCount < maxTaxDataCountToExport)
                    {
                        // Collect certificate type and date delivered information
                        try
                        {
                            // Any exception in this telemetry block is swallowed by the empty
                            // catch, and the certificate comparison below still runs. For example,
                            // a GUID text shorter than four characters breaks Substring and leaves
                            // Options.CertificateMatchesGivenTaxCase unchanged.
                            string xmlGuidsElstamAn, xmlGuidsElstamAb, xmlGuidsElstamUm, xmlGuidsElstamAl;
                            int listCount;

                            string firmaId;
                            // The FirmaId of the given tax case limits all four GUID lists below
                            // to send cases with that same value.
                            dataServer.GetField(taxCase.ToString(), "FirmaId", out firmaId);

                            // Get list of guids for every TaxType
                            dataServer.GetGuidListWithTaxType(
                                ElsterDbDeclarations.TaxType.ElstamAn, firmaId, out xmlGuidsElstamAn, out listCount);
                            dataServer.GetGuidListWithTaxType(
                                ElsterDbDeclarations.TaxType.ElstamAb, firmaId, out xmlGuidsElstamAb, out listCount);
                            dataServer.GetGuidListWithTaxType(
                                ElsterDbDeclarations.TaxType.ElstamUm, firmaId, out xmlGuidsElstamUm, out listCount);
                            dataServer.GetGuidListWithTaxType(
                                ElsterDbDeclarations.TaxType.ElstamAl, firmaId, out xmlGuidsElstamAl, out listCount);

                            // Parse received XML to CS
                            var csGuidsElstamAn = XmlUtils.BuildCsListFromXmlString(xmlGuidsElstamAn, "GuidList/GUID", ",");
                            var csGuidsElstamAb = XmlUtils.BuildCsListFromXmlString(xmlGuidsElstamAb, "GuidList/GUID", ",");
                            var csGuidsElstamUm = XmlUtils.BuildCsListFromXmlString(xmlGuidsElstamUm, "GuidList/GUID", ",");
                            var csGuidsElstamAl = XmlUtils.BuildCsListFromXmlString(xmlGuidsElstamAl, "GuidList/GUID", ",");

                            // Each non-empty list is appended with a leading comma, so the string
                            // can start with one. With An empty, Ab "x" and Um "y", the result is
                            // ",x,y", which the Trim below turns into "x,y". Empty lists are
                            // skipped, so no doubled commas appear inside.
                            var csList = string.Empty;
                            if (!string.IsNullOrEmpty(csGuidsElstamAn))
                            {
                                csList = csGuidsElstamAn;
                            }

                            if (!string.IsNullOrEmpty(csGuidsElstamAb))
                            {
                                csList = csList + "," + csGuidsElstamAb;
                            }

                            if (!string.IsNullOrEmpty(csGuidsElstamUm))
                            {
                                csList = csList + "," + csGuidsElstamUm;
                            }

                            if (!string.IsNullOrEmpty(csGuidsElstamAl))
                            {
                                csList = csList + "," + csGuidsElstamAl;
                            }

                            // Remove trailing ','
                            csList = csList.Trim(',');

                            // Get more informations from dataserver
                            if (!string.IsNullOrEmpty(csList))
                            {
                                // The combined comma list is rebuilt into a GuidList document with
                                // one GUID child per entry, which the loop below walks.
                                var xmlGuidCollection = XmlUtils.BuildXmlStringFromCsList(csList, "GUID", "GuidList");
                                var xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(xmlGuidCollection);

                                if (xmlDoc != null)
                                {
                                    string dateDelivered, shortTaxType;
                                    var sendCasesWithGuid = new List<Tuple<string, string, DateTime>>();

                                    // Each GUID costs two data server reads, one for DateDelivered
                                    // and one for TaxType. The tax type is reduced to its short
                                    // code before it is stored in the tuple.
                                    foreach (XmlNode xnGuid in xmlDoc.DocumentElement.ChildNodes)
                                    {
                                        dataServer.GetField(xnGuid.InnerText, "DateDelivered", out dateDelivered);
                                        dataServer.GetField(xnGuid.InnerText, "TaxType", out shortTaxType);
                                        shortTaxType = GetShortTaxType(shortTaxType);
                                        // Tuple items are GUID text, short tax type and delivery
                                        // date. OrderByDescending is stable, so equal dates keep
                                        // the An, Ab, Um, Al order in which the lists were joined.
                                        sendCasesWithGuid.Add(new Tuple<string, string, DateTime>(xnGuid.InnerText, shortTaxType, XmlUtils.GetDateFromString(dateDelivered)));
                                    }

                                    // Sort sendCases by dateDelivered (desc)
                                    var sendCasesSortByDateDelivered =
                                        sendCasesWithGuid.OrderByDescending(t => t.Item3).ToList();

                                    // Add the first four lastest sendcases and the first 4 chars of guid
                                    var certificatesMatchesGivenTaxCase = "Param:" + taxCase.ToString().Substring(0, 4);

                                    // The string starts with "Param:" and the first four
                                    // characters of the tax case GUID. It then gets up to four
                                    // "_code:first4" parts, newest first. For example, tax case
                                    // "1a2b…", newest An "9f3e…" and next Al "c0d1…" give
                                    // "Param:1a2b_An:9f3e_AL:c0d1".
                                    if (sendCasesSortByDateDelivered.Count() > 0)
                                    {
                                        certificatesMatchesGivenTaxCase +=
                                            "_" + sendCasesSortByDateDelivered[0].Item2 + ":" + sendCasesSortByDateDelivered[0].Item1.Substring(0, 4);
                                    }

                                    if (sendCasesSortByDateDelivered.Count() > 1)
                                    {
                                        certificatesMatchesGivenTaxCase +=
                                            "_" + sendCasesSortByDateDelivered[1].Item2 + ":" + sendCasesSortByDateDelivered[1].Item1.Substring(0, 4);
                                    }

                                    if (sendCasesSortByDateDelivered.Count() > 2)
                                    {
                                        certificatesMatchesGivenTaxCase +=
                                            "_" + sendCasesSortByDateDelivered[2].Item2 + ":" + sendCasesSortByDateDelivered[2].Item1.Substring(0, 4);
                                    }

                                    if (sendCasesSortByDateDelivered.Count() > 3)
                                    {
                                        certificatesMatchesGivenTaxCase +=
                                            "_" + sendCasesSortByDateDelivered[3].Item2 + ":" + sendCasesSortByDateDelivered[3].Item1.Substring(0, 4);
                                    }

                                    // This is written only when at least one GUID was found.
                                    // Otherwise any earlier value stays in Options.
                                    Options.CertificateMatchesGivenTaxCase = certificatesMatchesGivenTaxCase;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        // no critical error: swallow this error
                    }
                    }

                    // Compares the certificate now active in the config data provider with the
                    // properties stored for the tax case's send case.
                    var certificatePropertiesFromConfigDataProvider = ConfigDataProvider.Create(dataServer).GetActiveCertificateProperties();
                    var certificatePropertiesFromTaxCase =
                        DataServerProvider.GetCertificatePropertiesFromSendCase(dataServer, taxCase);

                    var currentCertificateMatchesCertificateUsedInTaxCase = CertificateProperties.AreEqual(
                        certificatePropertiesFromConfigDataProvider,
                        certificatePropertiesFromTaxCase);

                    // "1" and "0" are the success values of this option. The catch below stores an
                    // exception message in the same option.
                    Options.CertificateMatches = currentCertificateMatchesCertificateUsedInTaxCase ? "1" : "0";

                    return currentCertificateMatchesCertificateUsedInTaxCase;
                }
                catch (Exception ex)
                {
                    // A failed comparison is reported to the caller as a match. Only the message
                    // in Options shows that the check did not complete.
                    Options.CertificateMatches = ex.Message;
                    return true;
                }
            }
        }

        /// <summary>
        /// Maps the three full names to two-letter codes. Every other input, including "ElstamAl",
        /// null or an unknown type, maps to "AL", the only code written in two capitals.
        /// </summary>
        private static string GetShortTaxType(string shortTaxType)
        {
            switch (shortTaxType)
            {
                case "ElstamAn":
                    return "An";
                case "ElstamAb":
                    return "Ab";
                case "ElstamUm":
                    return "Um";
                default:
                    return "AL";
            }
        }

        /// <summary>
        /// Unlike the certificate check, this only tests the update status and does not run an
        /// update. It returns null when that test fails or when there is no active certificate
        /// text. Otherwise it parses the properties' ToString output as XML, and a read or parse
        /// error becomes an IOException.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Member has to be dynamically accessible")]
        public XmlDocument GetCertificateCharacteristics(XmlNode application)
        {
            var dataPath = Specifica.GetDataPath(application);
            var programId = Specifica.GetProgramId(application);
            if (!ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(dataPath, programId))
            {
                return null;
            }

            using (var dataServer = GetInitializedDataServer(application))
            {
                try
                {
                    var activeCertificateProperties = ConfigDataProvider.Create(dataServer).GetActiveCertificateProperties();
                    if (activeCertificateProperties == null ||
                        string.IsNullOrEmpty(activeCertificateProperties.ToString()))
                    {
                        return null;
                    }

                    var certificateProperties = new XmlDocument();
                    certificateProperties.LoadXml(activeCertificateProperties.ToString());

                    return certificateProperties;
                }
                catch (Exception ex)
                {
                    throw new IOException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "The data provider could not be read. {0}",
                            ex.Message),
                        ex);
                }
            }
        }

        /// <summary>
        /// Returns the delivery date of the latest sent ElstamAl case. It returns null when the
        /// update status test fails or when the server returns Guid.Empty, which the code treats as
        /// no such case.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Member has to be dynamically accessible")]
        public DateTime? GetLastDataCollection(XmlNode application)
        {
            if (!ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(Specifica.GetDataPath(application), Specifica.GetProgramId(application)))
            {
                return null;
            }

            using (var dataServer = GetInitializedDataServer(application))
            {
                try
                {
                    var guid = dataServer.GetLatestSendedTaxCase(ElsterDbDeclarations.TaxType.ElstamAl, Guid.Empty);

                    return guid != Guid.Empty
                        ? DataServerProvider.GetDateDelivered(dataServer, guid)
                        : (DateTime?)null;
                }
                catch (Exception ex)
                {
                    throw new IOException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "The data provider could not be read. {0}",
                            ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Runs the database update without locking the update dialog. If the update succeeded but
        /// Options.ElsterDbUpdateRanButLogeNotInitialized is set, it shows a modal German restart
        /// warning with only an OK button. It still returns true in that case.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Member has to be dynamically accessible")]
        public bool ElsterDatabaseUpdateRanSuccessfully(XmlNode application)
        {
            Options.IsUpdateDialogLocked = false;
            var dbUpdateRanSuccessfully = RunDbUpdateWithDataPathFromApplication(application);

            if (dbUpdateRanSuccessfully && Options.ElsterDbUpdateRanButLogeNotInitialized)
            {
                ElsterTaskDialogs.ShowElsterMessageTaskDialog(
                    null,
                    "ELSTER",
                    "Neustart erforderlich",
                    "Bitte schließen und starten Sie die Anwendung neu, damit das ELSTER Datenbankupdate abgeschlossen werden kann." +
                    "\r\n\r\nNach Abschluss des ELSTER Datenbankupdate steht Ihnen der ELSTER-Versand wieder zur Verfügung.",
                    string.Empty,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return dbUpdateRanSuccessfully;
        }

        /// <summary>
        /// A null data server gives a count of 0, and a using block on null skips Dispose. Any
        /// exception, including one from GetInitializedDataServer, becomes an IOException whose
        /// message holds the full exception text after a newline.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Member has to be dynamically accessible")]
        public int GetTaxDataCount(XmlNode application)
        {
            try
            {
                using (var dataServer = GetInitializedDataServer(application))
                {
                    return dataServer == null ?
                        0 :
                        DataServerProvider.GetNumberOfTaxData(dataServer);
                }
            }
            catch (Exception ex)
            {
                throw new IOException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "The data provider could not be accessed:{0}{1}",
                        Environment.NewLine,
                        ex), ex);
            }
        }

        /// <summary>
        /// Logs the inputs and trims commas from both ends of the list. An empty list returns an
        /// empty sequence with no database access. Otherwise it writes the scale option and GUID
        /// list into the database. If no send case GUID can be read back, it returns early without
        /// transmitting. In every non-empty case it returns the same localSendCases instance it was
        /// given.
        /// </summary>
        private static IEnumerable<object> GetLstbProtocols(
            StringBuilder commaSeparatedSendCaseList,
            XmlNode application,
            ICollection<object> localSendCases)
        {
            Log.Info(
                CultureInfo.CurrentCulture,
                "GetLstbProtocols input: commaSeparatedSendCaseList: {0} ",
                new[] { commaSeparatedSendCaseList.ToString() });
            Log.Info(
                CultureInfo.CurrentCulture,
                "GetLstbProtocols input: Application: {0}",
                new[] { application.InnerXml });

            // Trim only removes commas at the ends. The emptiness check below splits with
            // RemoveEmptyEntries, so an input such as ",,," counts as empty.
            var commaSeparatedSendCaseGuids =
                commaSeparatedSendCaseList.ToString().Trim(',');

            // Qucik return if send case guid queue is empty
            if (IsSendCaseGuidQueueEmpty(commaSeparatedSendCaseGuids))
            {
                return Enumerable.Empty<object>();
            }

            // The single-or-pause choice depends on how many local send cases there are, not on
            // how many GUIDs are in the string.
            PrepareElsterModuleForFetchingLstbProtocols(
                commaSeparatedSendCaseGuids,
                application,
                localSendCases.Count);

            // Quick return if send case guids are missing
            if (!AreThereSendCaseGuids(application))
            {
                // If the database did not yield a parsable send case GUID, Transmit is skipped and
                // the collection is returned unchanged by this method.
                return localSendCases;
            }

            var elsterApplication = application.SelectSingleNode("ElsterApplication");

            // Transmit receives both the whole application node and its ElsterApplication child.
            // The child is null when the application has no such child.
            Transmit(application, elsterApplication);

            Log.Info(CultureInfo.CurrentCulture, "GetLstbProtocols output: {0}", new[] { localSendCases.ToString() });

            return localSendCases;
        }

        /// <summary>
        /// A null or empty protocol is a no-op and opens no data server. Otherwise the text goes
        /// into the tax case's PdfInfoProtocol field, and any failure becomes an IOException.
        /// </summary>
        private static void SetSinglePdfInfoProtocol(
            XmlNode application,
            Guid taxCase,
            string protocol)
        {
            if (string.IsNullOrEmpty(protocol))
            {
                return;
            }

            using (var dataServer = GetInitializedDataServer(application))
            {
                try
                {
                    DataServerProvider.SetField(
                        dataServer,
                        taxCase,
                        "PdfInfoProtocol",
                        protocol);
                }
                catch (Exception ex)
                {
                    throw new IOException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "The data provider could not be accessed:{0}{1}",
                            Environment.NewLine,
                            ex), ex);
                }
            }
        }

        /// <summary>
        /// Walks ElsterDaten, Zentrale and DatenBereitsteller relative to configXml, and throws
        /// ArgumentNullException for the first one that is missing. It then builds a new document
        /// whose NameAdress root holds the German-named config values under English element names.
        /// NameSecondLine and StreetNumber are always empty, so any house number stays inside
        /// Street. All values except ProviderIsCompany pass through StringUtil.GetValidEricString.
        /// </summary>
        private static XmlDocument GetDataProviderFromConfigData(XmlNode configXml)
        {
            // Get Node ElsterDaten
            var xnElsterDaten = configXml.SelectSingleNode("ElsterDaten");

            if (xnElsterDaten == null)
            {
                throw new ArgumentNullException(
                    "configXml",
                    "Node ElsterDaten in the configuration data could not be read.");
            }

            // Get Zentrale
            var xnZentrale = xnElsterDaten.SelectSingleNode("Zentrale");

            if (xnZentrale == null)
            {
                throw new ArgumentNullException(
                    "configXml",
                    "Node Zentrale in the configuration data could not be read.");
            }

            // Get DatenBereitsteller
            var xnDatenBereitsteller = xnZentrale.SelectSingleNode("DatenBereitsteller");

            if (xnDatenBereitsteller == null)
            {
                throw new ArgumentNullException(
                    "configXml",
                    "Node DatenBereitsteller in the configuration data could not be read.");
            }

            // Build document
            var xdDataProvider = new XmlDocument();
            // The declaration must be the first node of an XmlDocument, so it is appended before
            // the NameAdress element.
            xdDataProvider.AppendChild(xdDataProvider.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
            Log.Trace(
                CultureInfo.CurrentCulture, 
                "GetDataProviderFromConfigData CreateXmlDeclaration Encoding: {0}", 
                new[] { xdDataProvider });

            // Write node NameAdress
            var xnNameAdress = xdDataProvider.CreateNode(XmlNodeType.Element, "NameAdress", string.Empty);

            if (xnNameAdress == null)
            {
                throw new IOException(
                    "Node NameAdress in the configuration data could not be read.");
            }

            // Each call receives NameAdress by ref along with a value read from the matching
            // German-named child of DatenBereitsteller.
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "Name",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Name")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "NameSecondLine",
                string.Empty);
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "Street",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Strasse")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "StreetNumber",
                string.Empty);
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "PostalCode",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Plz")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "City",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Ort")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "Telephone",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Tel")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "Email",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Email")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "Web",
                StringUtil.GetValidEricString(XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Web")));
            XmlUtils.CreateAppendChildNode(
                xdDataProvider,
                ref xnNameAdress,
                "ProviderIsCompany",
                XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "ProviderIsCompany"));

            // NameAdress becomes the document element only after all its children have been added.
            xdDataProvider.AppendChild(xnNameAdress);

            return xdDataProvider;
        }

        /// <summary>
        /// Reads English-named values from the DatenBereitsteller child of dataProvider and writes
        /// them into the German-named nodes of configData. configDataToReturn is the same object as
        /// configData, so the caller's document is changed in place and also returned.
        /// </summary>
        private static XmlDocument WriteDataProviderToConfigData(XmlNode dataProvider, XmlDocument configData)
        {
            var configDataToReturn = configData;

            // Get Node DatenBereitsteller
            var xnDatenBereitsteller = dataProvider.SelectSingleNode("DatenBereitsteller");

            // Get all values
            var name = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Name");
            var street = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Street");
            var streetNumber = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "StreetNumber");
            var postalCode = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "PostalCode");
            var city = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "City");
            var telephone = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Telephone");
            var email = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Email");
            var web = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "Web");
            var providerIsCompany = XmlUtils.GetStringFromChildNode(xnDatenBereitsteller, "ProviderIsCompany");

            // Get Node ElsterDaten
            var xnElsterDaten = configDataToReturn.SelectSingleNode("ElsterDaten");

            if (xnElsterDaten == null)
            {
                throw new ArgumentNullException(
                    "configData",
                    "Node ElsterDaten in the configuration data could not be read.");
            }

            // Get Zentrale
            var xnZentrale = xnElsterDaten.SelectSingleNode("Zentrale");

            if (xnZentrale == null)
            {
                throw new ArgumentNullException(
                    "configData",
                    "Node Zentrale in the configuration data could not be read.");
            }

            // Get DatenBereitsteller
            var xnDatenBereitsteller2 = xnZentrale.SelectSingleNode("DatenBereitsteller");

            if (xnDatenBereitsteller2 == null)
            {
                throw new ArgumentNullException(
                    "configData",
                    "Node DatenBereitsteller in the configuration data could not be read.");
            }

            // Insert/overwrite the overwriteable values
            var xnName = xnDatenBereitsteller2.SelectSingleNode("Name");
            // Each target node is updated only if it exists. Missing ones are skipped silently,
            // and no nodes are created.
            if (xnName != null)
            {
                xnName.InnerText = name;
            }

            var xnStrasse = xnDatenBereitsteller2.SelectSingleNode("Strasse");
            if (xnStrasse != null)
            {
                // Street and number are joined with one space, so "Hauptstr." and "5" become
                // "Hauptstr. 5". An empty number leaves a trailing space, as in "Hauptstr. ".
                xnStrasse.InnerText = street + " " + streetNumber;
            }

            var xnPlz = xnDatenBereitsteller2.SelectSingleNode("Plz");
            if (xnPlz != null)
            {
                xnPlz.InnerText = postalCode;
            }

            var xnOrt = xnDatenBereitsteller2.SelectSingleNode("Ort");
            if (xnOrt != null)
            {
                xnOrt.InnerText = city;
            }

            var xnTel = xnDatenBereitsteller2.SelectSingleNode("Tel");
            if (xnTel != null)
            {
                xnTel.InnerText = telephone;
            }

            var xnEmail = xnDatenBereitsteller2.SelectSingleNode("Email");
            if (xnEmail != null)
            {
                xnEmail.InnerText = email;
            }

            var xnWeb = xnDatenBereitsteller2.SelectSingleNode("Web");
            if (xnWeb != null)
            {
                xnWeb.InnerText = web;
            }

            var xnProviderIsCompany = xnDatenBereitsteller2.SelectSingleNode("ProviderIsCompany");
            if (xnProviderIsCompany != null)
            {
                xnProviderIsCompany.InnerText = providerIsCompany;
            }

            return configDataToReturn;
        }

        /// <summary>
        /// Asks the data server for send case information and ignores its result code and message.
        /// It returns true only when the first SendCase element anywhere in the response has a
        /// first GUID child whose text parses as a Guid. An empty or malformed response makes
        /// LoadXml throw, and that exception leaves this method.
        /// </summary>
        private static bool AreThereSendCaseGuids(XmlNode application)
        {
            using (var dataServer = GetInitializedDataServer(application))
            {
                string message;

                // Try to get sendCase guids
                var retrieveSendCaseResult = dataServer.GetData(
                    ElsterDbDeclarations.DataProviderActionType.GetSendCasesInformation,
                    string.Empty,
                    out message,
                    string.Empty,
                    out string responseData);

                var multipleSendCaseXml = new XmlDocument();
                multipleSendCaseXml.LoadXml(responseData);

                // The "//SendCase" path selects only the first SendCase in document order. Later
                // SendCase elements are never checked.
                var sendCaseNode = multipleSendCaseXml.SelectSingleNode("//SendCase");

                if (sendCaseNode == null)
                {
                    return false;
                }

                var guids = sendCaseNode.SelectNodes("GUID");

                if (guids == null)
                {
                    return false;
                }

                if (guids.Count == 0)
                {
                    return false;
                }

                var guidItem = guids.Item(0);

                if (guidItem == null)
                {
                    return false;
                }

                if (!Guid.TryParse(guidItem.InnerText, out Guid sendCaseGuid))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// With more than one local send case, the Single scale option is switched off and Pause is
        /// set. With one or zero, Single is set. The GUID list is written afterwards in both cases.
        /// The 100 ms sleep happens after the data server has been disposed.
        /// </summary>
        private static void PrepareElsterModuleForFetchingLstbProtocols(
            string commaSeparatedSendCaseGuids,
            XmlNode application,
            int nrOfLstbProtocolSendCases)
        {
            using (var dataServer = GetInitializedDataServer(application))
            {
                if (nrOfLstbProtocolSendCases > 1)
                {
                    RemoveScaleOptionSingleFromGeneralTableInElsterDatabase(dataServer);
                    SetScaleOptionPauseToGeneralTableInElsterDatabase(dataServer);
                }
                else
                {
                    SetScaleOptionSingleToGeneralTableInElsterDatabase(dataServer);
                }

                SetListOfSendCasesToElsterDatabase(dataServer, commaSeparatedSendCaseGuids);
            }

            Thread.Sleep(100);
        }

        /// <summary>
        /// Returns true when splitting leaves no entries. For example, "" and ",," give 0 entries
        /// and are empty, while "a,,b" gives 2 and is not.
        /// </summary>
        private static bool IsSendCaseGuidQueueEmpty(string commaSeparatedSendCaseGuids)
        {
            return commaSeparatedSendCaseGuids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length < 1;
        }

        /// <summary>
        /// Passes false for the Single option, while the shared setter below passes true.
        /// </summary>
        private static void RemoveScaleOptionSingleFromGeneralTableInElsterDatabase(IDataServer server)
        {
            DataServerProvider.SetChangeScaleOption(
                server,
                ElsdatScaleOptionSingle,
                false);
        }

        private static void SetScaleOptionPauseToGeneralTableInElsterDatabase(IDataServer dataServer)
        {
            SetScaleOptionToGeneralTableInElsterDatabase(dataServer, ElsdatScaleOptionPause);
        }

        private static void SetScaleOptionSingleToGeneralTableInElsterDatabase(IDataServer dataServer)
        {
            SetScaleOptionToGeneralTableInElsterDatabase(dataServer, ElsdatScaleOptionSingle);
        }

        /// <summary>
        /// Shared by the Pause and Single setters, which differ only in the option string they
        /// pass.
        /// </summary>
        private static void SetScaleOptionToGeneralTableInElsterDatabase(
            IDataServer dataServer,
            string value)
        {
            DataServerProvider.SetChangeScaleOption(
                dataServer,
                value,
                true);
        }

        /// <summary>
        /// Metadata is built only from the first local send case, so an empty list fails at index
        /// 0. The send case strings are validated and passed with parentWindow to a new AppAdaptor,
        /// and the returned GUID XML is converted to a collection. Some database error codes yield
        /// Guid.Empty placeholders, and any other error throws an ArgumentException.
        /// </summary>
        private static IEnumerable<Guid> SetSendCasesToElsterDatabase(
            XmlNode application,
            IList<object> localSendCases,
            IntPtr parentWindow)
        {
            Log.Info("Begin SetSendCasesToElsterDatabase");

            // Create MetaData (is equal for all send cases!
            var metaData = CreateMetaData(application, localSendCases[0]);

            // Create SendCase validation check
            var sendCases = CreateValidSendCaseStrings(application, localSendCases);

            // Write Senccase into ElsterDatabase
            IElsterAppAdaptor elsterAppAdaptor = new AppAdaptor();
            elsterAppAdaptor.SetDataList(
                metaData.OuterXml,
                sendCases,
                parentWindow,
                out string guidList,
                out ElsterDbDeclarations.ErrorCode error,
                out string errorMsg);


            // The conversion happens before the switch so the TaxFileAlreadyExists case can return
            // the same collection.
            var guidCollection = Casts.GetGuidCollectionFromXml(guidList);

            switch (error)
            {
                // Do not throw exception when file already exists for send case. The original file is used in
                // DLL for further processing.
                case ElsterDbDeclarations.ErrorCode.TaxFileAlreadyExists:
                    // This returns the GUIDs as in the no-error path but skips the output log
                    // line.
                    return guidCollection;

                case ElsterDbDeclarations.ErrorCode.SendCaseMetaDataExistsInDb:
                case ElsterDbDeclarations.ErrorCode.AccessDatabase:
                case ElsterDbDeclarations.ErrorCode.LockFailed:
                case ElsterDbDeclarations.ErrorCode.UnlockFailed:
                case ElsterDbDeclarations.ErrorCode.DataNeedsUpdateOrLicenseInvalidOrConfigDoesNotExist:
                    // These codes return one Guid.Empty per local send case. For example, three
                    // send cases give three empty GUIDs, so the result keeps the same count as the
                    // input.
                    return Enumerable.Repeat(Guid.Empty, localSendCases.Count);

                case ElsterDbDeclarations.ErrorCode.NoError:
                default:
                    // Any other nonzero code throws, with errorMsg as the message and the numeric
                    // code as the parameter name. For example, code 42 gives a parameter name of
                    // "42".
                    if (error != ElsterDbDeclarations.ErrorCode.NoError)
                    {
                        throw new ArgumentException(errorMsg, ((int)error).ToString(CultureInfo.CurrentCulture));
                    }

                    break;
            }


            // Only the first GUID is logged, and this indexing assumes guidList produced at least
            // one entry.
            Log.Info(CultureInfo.CurrentCulture, "SetSendCasesToElsterDatabase output guid: {0}", new[] { guidCollection[0].ToString() });

            return guidCollection;
        }
    }
}
