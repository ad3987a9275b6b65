// Stands in for the ERiC native library of the tax administration (ericapi with its plugins), in
// managed code. It keeps the settings, writes eric.log, builds the transfer header, checks the XML
// (well-formedness, what the headers need, a few plausibility rules), writes a PDF protocol, opens
// .pfx certificates with their PIN and hands data to be sent to the ELSTER server stand-in
// (ElsterServer), whose answer it returns. Tax-office data and error texts come from the data files
// finanzaemter.csv and fehlertexte.csv, looked up in the library folder and next to this assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;

namespace Lannetra.Components.EricWrapper.NativeBindings
{
    public class EricNativeBindings : IEricNativeBindings
    {
        private static readonly XNamespace Ergebnis = "http://www.elster.de/EricXML/1.1/EricBearbeiteVorgang";
        private static readonly XNamespace V11 = "http://www.elster.de/elsterxml/schema/v11";

        private static readonly Dictionary<string, string> DefaultSettings = new Dictionary<string, string>
        {
            { "basis.test_id_erlaubt", "nein" }, { "log.detailed", "nein" },
            { "http.proxy_host", "" }, { "http.proxy_port", "" }, { "http.proxy_username", "" },
            { "http.proxy_password", "" }, { "http.proxy_auth", "" },
            { "transfer.connect_timeout", "10000" }, { "transfer.response_timeout", "60000" },
            { "transfer.netz.doi", "nein" }, { "validieren.fehler_max", "30" }, { "test.datum", "" },
        };

        /// <summary>Certificate handles are valid for the whole process, as in the library.</summary>
        private static readonly Dictionary<IntPtr, string> CertificatePaths = new Dictionary<IntPtr, string>();
        private static long _lastHandle;

        private readonly string _libPath;
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>(DefaultSettings);
        private string _logPath;
        private EricProgressCallback _progressCallback;

        public EricNativeBindings(string libPath)
        {
            _libPath = libPath;
        }

        public EricFehlerCode EricInitialisiere(string pluginPfad, string logPfad)
        {
            _logPath = logPfad;
            // pluginPfad is only written to the log and no plugins are loaded, whereas ERiC loads
            // its plugins from this folder.
            Log("EricInitialisiere: Plugins aus \"" + pluginPfad + "\"");
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricBeende()
        {
            Log("EricBeende");
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricEinstellungSetzen(string name, string wert)
        {
            if (name == null || !_settings.ContainsKey(name))
            {
                return EricFehlerCode.ERIC_GLOBAL_EINSTELLUNG_NAME_UNGUELTIG;
            }

            _settings[name] = wert ?? string.Empty;
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricEinstellungLesen(string name, out string wert)
        {
            wert = null;
            return name != null && _settings.TryGetValue(name, out wert) ? EricFehlerCode.Success : EricFehlerCode.ERIC_GLOBAL_EINSTELLUNG_NAME_UNGUELTIG;
        }

        public EricFehlerCode EricEinstellungAlleZuruecksetzen()
        {
            foreach (var setting in DefaultSettings)
            {
                _settings[setting.Key] = setting.Value;
            }

            return EricFehlerCode.Success;
        }

        /// <summary>
        /// Puts a new TransferHeader from the arguments in front of the DatenTeil of an Elster
        /// document; bare Nutzdaten are first wrapped into an Elster document. A Nutzdatenblock
        /// without NutzdatenHeader gets one with a running ticket and the data provider.
        /// </summary>
        public EricFehlerCode EricCreateTh(string xml, string verfahren, string datenart, string vorgang, string testmerker,
            string herstellerId, string datenLieferant, string versionClient, string publicKey, out string ergebnis)
        {
            ergebnis = null;
            XDocument input;
            if (!TryParse(xml, LoadOptions.None, out input))
            {
                return EricFehlerCode.ERIC_IO_PARSE_FEHLER;
            }

            var root = input.Root;
            var ns = root.Name.LocalName == "Elster" ? root.Name.Namespace : V11;
            var datenTeil = root.Name.LocalName == "Elster"
                ? root.Element(ns + "DatenTeil")
                : new XElement(ns + "DatenTeil", new XElement(ns + "Nutzdatenblock", new XElement(ns + "Nutzdaten", root)));
            if (datenTeil == null)
            {
                return EricFehlerCode.ERIC_IO_DATENTEILNOTFOUND;
            }

            var ticket = 0;
            foreach (var block in datenTeil.Elements(ns + "Nutzdatenblock").Where(b => b.Element(ns + "NutzdatenHeader") == null))
            {
                block.AddFirst(new XElement(ns + "NutzdatenHeader", new XAttribute("version", "11"),
                    new XElement(ns + "NutzdatenTicket", ++ticket),
                    new XElement(ns + "DatenLieferant", datenLieferant)));
            }

            var header = new XElement(ns + "TransferHeader", new XAttribute("version", "11"),
                new XElement(ns + "Verfahren", verfahren),
                new XElement(ns + "DatenArt", datenart),
                new XElement(ns + "Vorgang", vorgang),
                string.IsNullOrEmpty(testmerker) ? null : new XElement(ns + "Testmerker", testmerker),
                new XElement(ns + "HerstellerID", herstellerId),
                new XElement(ns + "DatenLieferant", datenLieferant),
                new XElement(ns + "Datei",
                    new XElement(ns + "Verschluesselung", "CMSEncryptedData"),
                    new XElement(ns + "Kompression", "GZIP"),
                    new XElement(ns + "TransportSchluessel", publicKey)),
                new XElement(ns + "VersionClient", versionClient));
            ergebnis = new XDocument(new XElement(ns + "Elster", header, datenTeil)).ToString();
            Log("EricCreateTh: " + verfahren + "/" + datenart);
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricBearbeiteVorgang(string datenpuffer, string datenartVersion, EricBearbeitung bearbeitungsFlags,
            EricDruckParameter druckParameter, EricVerschluesselungsParameter cryptoParameter,
            EricTransferParameter transferParameter, ref string rueckgabe, ref string serverantwort)
        {
            var code = Bearbeite(datenpuffer, datenartVersion, bearbeitungsFlags, druckParameter, cryptoParameter, ref rueckgabe, ref serverantwort);
            Log("EricBearbeiteVorgang " + datenartVersion + " (" + bearbeitungsFlags + "): " + (int)code);
            if (_settings["log.detailed"] == "ja")
            {
                Log("Rueckgabe: " + rueckgabe + "\nServerantwort: " + serverantwort);
            }

            return code;
        }

        public EricFehlerCode EricCheckXml(string xml, string datenartVersion, out string fehlertext)
        {
            XDocument document;
            var code = Check(xml, datenartVersion, out document, out fehlertext);
            Log("EricCheckXml " + datenartVersion + ": " + (int)code);
            return code;
        }

        public EricFehlerCode EricGetErrorMessagesFromXmlAnswer(string serverantwort, out string transferticket,
            out string returncodeTh, out string fehlertextTh, out string ndhFehlerXml)
        {
            XNamespace ns = "http://www.elster.de/EricXML/1.0/EricGetErrormessagesFromXMLAnswer";
            var fehler = new XElement(ns + "EricGetErrormessagesFromXMLAnswer");
            transferticket = returncodeTh = fehlertextTh = null;
            ndhFehlerXml = fehler.ToString();
            XDocument answer;
            if (!TryParse(serverantwort, LoadOptions.None, out answer))
            {
                return serverantwort == null ? EricFehlerCode.ERIC_GLOBAL_NULL_PARAMETER : EricFehlerCode.ERIC_IO_PARSE_FEHLER;
            }

            var header = Local(answer.Root, "TransferHeader").FirstOrDefault();
            transferticket = Value(header, "TransferTicket");
            returncodeTh = Value(Local(header, "Rueckgabe").FirstOrDefault(), "Code");
            fehlertextTh = Value(Local(header, "Rueckgabe").FirstOrDefault(), "Text");
            foreach (var rueckgabe in Local(answer.Root, "NutzdatenHeader").SelectMany(h => Local(h, "Rueckgabe")).Where(r => Value(r, "Code") != "0"))
            {
                fehler.Add(new XElement(ns + "Fehler", new XElement(ns + "Code", Value(rueckgabe, "Code")), new XElement(ns + "Meldung", Value(rueckgabe, "Text"))));
            }

            ndhFehlerXml = fehler.ToString();
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricHoleFehlerText(EricFehlerCode fehlerkode, out string fehlertext)
        {
            fehlertext = Fehlertext(_libPath, (int)fehlerkode);
            if (fehlertext == null)
            {
                fehlertext = string.Empty;
                return EricFehlerCode.ERIC_GLOBAL_FEHLERMELDUNG_NICHT_VORHANDEN;
            }

            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricGetHandleToCertificate(out IntPtr zertifikatHandle, out uint pinSupport, string pfadZertifikat)
        {
            zertifikatHandle = IntPtr.Zero;
            pinSupport = 0;
            if (pfadZertifikat == null)
            {
                return EricFehlerCode.ERIC_GLOBAL_NULL_PARAMETER;
            }

            if (!File.Exists(pfadZertifikat))
            {
                return EricFehlerCode.Worn_NoCertificatePath;
            }

            zertifikatHandle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            lock (CertificatePaths)
            {
                CertificatePaths[zertifikatHandle] = pfadZertifikat;
            }

            // A .pfx needs its PIN for the signature key and the encryption key.
            pinSupport = 1 | 2;
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricCloseHandleToCertificate(IntPtr zertifikatHandle)
        {
            lock (CertificatePaths)
            {
                return CertificatePaths.Remove(zertifikatHandle) ? EricFehlerCode.Success : EricFehlerCode.ERIC_CRYPT_E_INVALID_HANDLE;
            }
        }

        public EricFehlerCode EricPruefeZertifikatPin(string pfad, string pin, uint keyType)
        {
            X509Certificate2 certificate;
            return OpenCertificate(pfad, pin, out certificate);
        }

        /// <summary>
        /// The public key is handed out as the Base64 DER certificate that carries it.
        /// </summary>
        public EricFehlerCode EricGetPublicKey(EricVerschluesselungsParameter cryptoParameter, ref string publicKey)
        {
            X509Certificate2 certificate;
            var code = OpenCertificate(cryptoParameter, out certificate);
            if (code == EricFehlerCode.Success)
            {
                publicKey = Convert.ToBase64String(certificate.RawData);
            }

            return code;
        }

        public EricFehlerCode EricHoleZertifikatEigenschaften(EricVerschluesselungsParameter cryptoParameter, ref string eigenschaften)
        {
            X509Certificate2 certificate;
            var code = OpenCertificate(cryptoParameter, out certificate);
            if (code != EricFehlerCode.Success)
            {
                return code;
            }

            XNamespace ns = "http://www.elster.de/EricXML/2.0/EricHoleZertifikatEigenschaften";
            eigenschaften = new XElement(ns + "EricHoleZertifikatEigenschaften",
                CertificateProperties(ns + "Signaturzertifikateigenschaften", certificate),
                CertificateProperties(ns + "Verschluesselungszertifikateigenschaften", certificate)).ToString();
            return EricFehlerCode.Success;
        }

        /// <summary>
        /// Decrypts Base64 CMS (PKCS#7) data with the private key of the certificate.
        /// </summary>
        public EricFehlerCode EricDekodiereDaten(EricVerschluesselungsParameter cryptoParameter, string kodierteDaten, out string dekodierteDaten)
        {
            dekodierteDaten = null;
            X509Certificate2 certificate;
            var code = OpenCertificate(cryptoParameter, out certificate);
            if (code != EricFehlerCode.Success)
            {
                return code;
            }

            try
            {
                var cms = new EnvelopedCms();
                cms.Decode(Convert.FromBase64String(kodierteDaten));
                cms.Decrypt(new X509Certificate2Collection(certificate));
                dekodierteDaten = Encoding.UTF8.GetString(cms.ContentInfo.Content);
                return EricFehlerCode.Success;
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentNullException)
            {
                return EricFehlerCode.ERIC_CRYPT_E_DECRYPT;
            }
        }

        public EricFehlerCode EricRegisterGlobalenFortschrittCallback(EricProgressCallback callback, object benutzerdaten)
        {
            // benutzerdaten is dropped: Progress always hands IntPtr.Zero to the callback, whereas
            // ERiC passes the user data given at registration back on each call.
            _progressCallback = callback;
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricUnregisterGlobalenFortschrittCallback(EricProgressCallback callback)
        {
            // The argument is not compared, so whatever callback is registered is removed.
            _progressCallback = null;
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricEntladePlugins()
        {
            // This does nothing, because nothing was loaded; ERiC unloads its plugins here.
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricVersion(out string versionXml)
        {
            XNamespace ns = "http://www.elster.de/EricXML/1.0/EricVersion";
            // The same fixed version is reported for all three names, while ERiC reports the
            // libraries it has actually loaded with their own versions.
            versionXml = new XElement(ns + "EricVersion",
                new[] { "ericapi.dll", "ericctrl.dll", "commonData.dll" }.Select(name => new XElement(ns + "Bibliothek",
                    new XElement(ns + "Name", name),
                    new XElement(ns + "Produktversion", "41, 4, 8"),
                    new XElement(ns + "Dateiversion", "41, 4, 8, 0")))).ToString();
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricHoleFinanzamtsdaten(string bufaNr, out string finanzamtsdatenXml)
        {
            finanzamtsdatenXml = string.Empty;
            var office = TaxOffices(_libPath).FirstOrDefault(o => o[0] == bufaNr);
            if (office == null)
            {
                return EricFehlerCode.ERIC_GLOBAL_BUFANR_UNBEKANNT;
            }

            XNamespace ns = "http://www.elster.de/EricXML/1.0/EricHoleFinanzamtsdaten";
            finanzamtsdatenXml = new XElement(ns + "EricHoleFinanzamtsdaten", new XAttribute("version", "1"),
                new XElement(ns + "Finanzamtsdaten",
                    new XElement(ns + "BuFaNr", office[0]),
                    new XElement(ns + "Name", office[1]),
                    new XElement(ns + "AdresseListe",
                        new XElement(ns + "Adresse", new XAttribute("typ", "Hausanschrift"),
                            new XElement(ns + "Strasse", office[2]), new XElement(ns + "PLZ", office[3]), new XElement(ns + "Ort", office[4])),
                        new XElement(ns + "Adresse", new XAttribute("typ", "Postfachadresse"),
                            new XElement(ns + "PLZ", office[5]), new XElement(ns + "Ort", office[4]), new XElement(ns + "Postfachnummer", office[6]))),
                    new XElement(ns + "KontaktListe",
                        new[] { "Tel", "Fax", "URL" }.Select((name, i) => new XElement(ns + "Kontakt",
                            new XElement(ns + "Bezeichnung", name), new XElement(ns + "Inhalt", office[7 + i])))),
                    new XElement(ns + "BankverbindungListe", new XElement(ns + "Bankverbindung",
                        new XElement(ns + "Finanzinstitut", office[10]), new XElement(ns + "IBAN", office[11]), new XElement(ns + "BIC", office[12]))),
                    new XElement(ns + "OeffnungszeitListe", new XElement(ns + "Oeffnungszeit", office[13])))).ToString();
            return EricFehlerCode.Success;
        }

        public EricFehlerCode EricHoleFinanzaemter(string finanzamtLandNummer, out string finanzaemterXml)
        {
            finanzaemterXml = string.Empty;
            if (finanzamtLandNummer == null || finanzamtLandNummer.Length != 2 || !finanzamtLandNummer.All(char.IsDigit))
            {
                return EricFehlerCode.ERIC_GLOBAL_LANDESNUMMER_UNBEKANNT;
            }

            XNamespace ns = "http://www.elster.de/EricXML/1.0/EricHoleFinanzaemter";
            var offices = TaxOffices(_libPath).Where(o => o[0].StartsWith(finanzamtLandNummer, StringComparison.Ordinal)).ToList();
            if (offices.Count == 0)
            {
                return EricFehlerCode.ERIC_GLOBAL_KEINE_DATEN_VORHANDEN;
            }

            finanzaemterXml = new XElement(ns + "EricHoleFinanzaemter", offices.Select(o => new XElement(ns + "Finanzamt",
                new XElement(ns + "BuFaNummer", o[0]), new XElement(ns + "Name", o[1])))).ToString();
            return EricFehlerCode.Success;
        }

        public void Dispose()
        {
            _progressCallback = null;
        }

        /// <summary>
        /// Error text of an ERiC or OTTO code from fehlertexte.csv; null for an unknown code.
        /// </summary>
        internal static string Fehlertext(string libPath, int code)
        {
            var prefix = code.ToString(CultureInfo.InvariantCulture) + ";";
            var line = ReadDataFile(libPath, "fehlertexte.csv").FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
            return line == null ? null : line.Substring(prefix.Length);
        }

        /// <summary>
        /// The rows of finanzaemter.csv: BuFaNr;Name;Strasse;PLZ;Ort;PLZ Postfach;Postfach;Telefon;
        /// Fax;URL;Bank;IBAN;BIC;Oeffnungszeiten.
        /// </summary>
        internal static IEnumerable<string[]> TaxOffices(string libPath)
        {
            return ReadDataFile(libPath, "finanzaemter.csv").Skip(1).Select(l => l.Split(';')).Where(f => f.Length >= 14);
        }

        private static IEnumerable<string> ReadDataFile(string libPath, string name)
        {
            var folders = new[] { libPath, Path.GetDirectoryName(typeof(EricNativeBindings).Assembly.Location) };
            var file = folders.Where(f => !string.IsNullOrEmpty(f)).Select(f => Path.Combine(f, name)).FirstOrDefault(File.Exists);
            return file == null ? Enumerable.Empty<string>() : File.ReadAllLines(file, Encoding.UTF8);
        }

        private EricFehlerCode Bearbeite(string datenpuffer, string datenartVersion, EricBearbeitung flags, EricDruckParameter druckParameter,
            EricVerschluesselungsParameter cryptoParameter, ref string rueckgabe, ref string serverantwort)
        {
            Progress(EricProgressStep.EricSchritteStarten);
            Progress(EricProgressStep.PreProcessing);
            XDocument document;
            string fehlertext;
            var code = Check(datenpuffer, datenartVersion, out document, out fehlertext);
            if (code != EricFehlerCode.Success)
            {
                rueckgabe = fehlertext;
                return code;
            }

            var regelFehler = CheckPlausibility(document).ToList();
            if (regelFehler.Count > 0)
            {
                rueckgabe = new XElement(Ergebnis + "EricBearbeiteVorgang", regelFehler).ToString();
                return EricFehlerCode.Ok_KeineAntworten;
            }

            X509Certificate2 certificate = null;
            if (cryptoParameter != null && (code = OpenCertificate(cryptoParameter, out certificate)) != EricFehlerCode.Success)
            {
                return code;
            }

            if (certificate != null && certificate.NotAfter < Now)
            {
                return EricFehlerCode.Ok_CertificateNotValid;
            }

            var ns = document.Root.Name.Namespace;
            var header = document.Root.Element(ns + "TransferHeader");
            var erfolg = new XElement(Ergebnis + "EricBearbeiteVorgang", new XElement(Ergebnis + "Erfolg"));
            XDocument answer = null;
            if ((flags & EricBearbeitung.PruefungUndVersand) == EricBearbeitung.PruefungUndVersand)
            {
                if (certificate == null && (string)header.Element(ns + "Vorgang") == "send-Auth")
                {
                    return EricFehlerCode.ERIC_GLOBAL_VERSCHLUESSELUNGS_PARAMETER_NICHT_ANGEGEBEN;
                }

                Progress(EricProgressStep.EricSendeDaten);
                try
                {
                    // The document goes to ElsterServer in-process, neither compressed, encrypted
                    // nor signed, whereas ERiC encrypts the data and sends it to the ELSTER
                    // servers over the network. The only "connection" failures here are therefore
                    // file-system errors in the server folder, which are mapped to
                    // ERIC_TRANSFER_ERR_CONNECTSERVER.
                    answer = ElsterServer.Receive(document, certificate, Now, bufaNr => TaxOffices(_libPath).Any(o => o[0] == bufaNr));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log("Keine Verbindung zum ELSTER-Server: " + e.Message);
                    return EricFehlerCode.ERIC_TRANSFER_ERR_CONNECTSERVER;
                }

                Progress(EricProgressStep.EricVerarbeiteAntwort);
                serverantwort = answer.ToString();
                erfolg.Add(new XElement(Ergebnis + "Transfers", new XElement(Ergebnis + "Transfer",
                    new XElement(Ergebnis + "TransferTicket", Value(answer.Root, "TransferTicket")))));
                rueckgabe = erfolg.ToString();
                if (Value(Local(answer.Root, "TransferHeader").First(), "Code") != "0")
                {
                    return EricFehlerCode.Ok_SendeErrorCustomerMessage;
                }

                if (Local(answer.Root, "NutzdatenHeader").Any(h => Value(h, "Code") != "0"))
                {
                    return EricFehlerCode.Ok_SendeReportMessage;
                }
            }

            Progress(EricProgressStep.PostProcessing);
            if ((flags & EricBearbeitung.DruckErzeugen) == EricBearbeitung.DruckErzeugen)
            {
                if (druckParameter == null || string.IsNullOrEmpty(druckParameter.PdfName))
                {
                    return EricFehlerCode.ERIC_GLOBAL_UNGUELTIGER_PARAMETER;
                }

                try
                {
                    EricPdfProtokoll.Write(druckParameter.PdfName, document, datenartVersion, answer, druckParameter.Vorschau != 0, druckParameter.FussText);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    return EricFehlerCode.ERIC_PRINT_UNGUELTIGER_DATEI_PFAD;
                }
            }

            rueckgabe = erfolg.ToString();
            Progress(EricProgressStep.Completed);
            return EricFehlerCode.Success;
        }

        /// <summary>
        /// Checks well-formedness and what the headers need. Each error is one line
        /// "Fehler in Zeile N in Spalte M: ..."; values appear as 'value ...'.
        /// </summary>
        private static EricFehlerCode Check(string xml, string datenartVersion, out XDocument document, out string fehlertext)
        {
            document = null;
            fehlertext = string.Empty;
            if (xml == null || datenartVersion == null)
            {
                return EricFehlerCode.ERIC_GLOBAL_NULL_PARAMETER;
            }

            try
            {
                document = XDocument.Parse(xml, LoadOptions.SetLineInfo | LoadOptions.PreserveWhitespace);
            }
            catch (XmlException e)
            {
                fehlertext = Fehler(e.LineNumber, e.LinePosition, "Das XML ist nicht wohlgeformt (" + e.Message + ").");
                return EricFehlerCode.Validation;
            }

            // datenartVersion is only checked for null. Nothing here depends on it, whereas ERiC
            // validates the data against the schema of that datenart version; only the structure
            // listed below is checked.
            var errors = new List<string>();
            var root = document.Root;
            var ns = root.Name.Namespace;
            if (root.Name.LocalName != "Elster")
            {
                errors.Add(Fehler(root, "Das Wurzelelement muss 'Elster' sein."));
            }

            var header = Required(root, ns + "TransferHeader", errors);
            foreach (var name in new[] { "Verfahren", "DatenArt", "Vorgang", "HerstellerID" })
            {
                RequiredValue(header, ns + name, errors);
            }

            CheckDigits(header?.Element(ns + "HerstellerID"), 5, errors);
            CheckDigits(header?.Element(ns + "Testmerker"), 9, errors);
            var datenTeil = Required(root, ns + "DatenTeil", errors);
            if (datenTeil != null && !datenTeil.Elements(ns + "Nutzdatenblock").Any())
            {
                errors.Add(Fehler(datenTeil, "Element 'Nutzdatenblock' fehlt."));
            }

            foreach (var block in datenTeil?.Elements(ns + "Nutzdatenblock") ?? Enumerable.Empty<XElement>())
            {
                RequiredValue(Required(block, ns + "NutzdatenHeader", errors), ns + "NutzdatenTicket", errors);
                var nutzdaten = Required(block, ns + "Nutzdaten", errors);
                if (nutzdaten != null && !nutzdaten.HasElements)
                {
                    errors.Add(Fehler(nutzdaten, "Element 'Nutzdaten' ist leer."));
                }
            }

            fehlertext = string.Join("\n", errors);
            return errors.Count == 0 ? EricFehlerCode.Success : EricFehlerCode.Validation;
        }

        /// <summary>
        /// Rule check of the Nutzdaten: a tax number (element Steuernummer) has 13 digits.
        /// </summary>
        private static IEnumerable<XElement> CheckPlausibility(XDocument document)
        {
            var ns = document.Root.Name.Namespace;
            foreach (var block in document.Root.Element(ns + "DatenTeil").Elements(ns + "Nutzdatenblock"))
            {
                var ticket = (string)block.Element(ns + "NutzdatenHeader").Element(ns + "NutzdatenTicket");
                foreach (var steuernummer in block.Element(ns + "Nutzdaten").Descendants().Where(e => e.Name.LocalName == "Steuernummer"))
                {
                    if (steuernummer.Value.Length != 13 || !steuernummer.Value.All(char.IsDigit))
                    {
                        yield return new XElement(Ergebnis + "FehlerRegelpruefung",
                            new XElement(Ergebnis + "Nutzdatenticket", ticket),
                            new XElement(Ergebnis + "RegelName", "Steuernummer"),
                            new XElement(Ergebnis + "FachlicheFehlerId", "610001035"),
                            new XElement(Ergebnis + "Text", "Die Steuernummer muss aus 13 Ziffern bestehen."));
                    }
                }
            }
        }

        private static XElement Required(XElement parent, XName name, List<string> errors)
        {
            var element = parent?.Element(name);
            if (parent != null && element == null)
            {
                errors.Add(Fehler(parent, "Element '" + name.LocalName + "' fehlt."));
            }

            return element;
        }

        private static void RequiredValue(XElement parent, XName name, List<string> errors)
        {
            var element = Required(parent, name, errors);
            if (element != null && element.Value.Trim().Length == 0)
            {
                errors.Add(Fehler(element, "Element '" + name.LocalName + "' ist leer."));
            }
        }

        private static void CheckDigits(XElement element, int length, List<string> errors)
        {
            if (element != null && element.Value.Length > 0 && (element.Value.Length != length || !element.Value.All(char.IsDigit)))
            {
                errors.Add(Fehler(element, "'value " + element.Value + "' ist für Element '" + element.Name.LocalName + "' nicht zulässig, erwartet werden " + length + " Ziffern."));
            }
        }

        private static string Fehler(IXmlLineInfo position, string text)
        {
            return Fehler(position.LineNumber, position.LinePosition, text);
        }

        private static string Fehler(int line, int column, string text)
        {
            return string.Format(CultureInfo.InvariantCulture, "Fehler in Zeile {0} in Spalte {1}: {2}", line, column, text);
        }

        private static XElement CertificateProperties(XName name, X509Certificate2 certificate)
        {
            var ns = name.Namespace;
            var key = certificate.GetPublicKey();
            using (var md5 = MD5.Create())
            using (var sha1 = SHA1.Create())
            {
                return new XElement(name,
                    new XElement(ns + "AusgestelltAm", certificate.NotBefore.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)),
                    new XElement(ns + "GueltigBis", certificate.NotAfter.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)),
                    new XElement(ns + "Signaturalgorithmus", certificate.SignatureAlgorithm.FriendlyName),
                    new XElement(ns + "PublicKeyMD5", Hex(md5.ComputeHash(key))),
                    new XElement(ns + "PublicKeySHA1", Hex(sha1.ComputeHash(key))),
                    new XElement(ns + "PublicKeyBitLength", certificate.PublicKey.Key.KeySize),
                    new XElement(ns + "Issuer", NameParts(certificate.IssuerName).Select(p => Info(ns, p))),
                    new XElement(ns + "Subjekt", NameParts(certificate.SubjectName).Select(p => Info(ns, p))),
                    new XElement(ns + "Registrierertyp", NameParts(certificate.SubjectName).Any(p => p[0] == "O") ? "Organisation" : "Person"),
                    new XElement(ns + "TokenTyp", "Software"),
                    new XElement(ns + "Testzertifikat", certificate.Issuer.IndexOf("Test", StringComparison.OrdinalIgnoreCase) >= 0 ? "true" : "false"));
            }
        }

        private static XElement Info(XNamespace ns, string[] part)
        {
            return new XElement(ns + "Info", new XElement(ns + "Name", part[0]), new XElement(ns + "Wert", part[1]));
        }

        private static IEnumerable<string[]> NameParts(X500DistinguishedName name)
        {
            return name.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n').Select(l => l.Trim().Split(new[] { '=' }, 2)).Where(p => p.Length == 2);
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        private static EricFehlerCode OpenCertificate(EricVerschluesselungsParameter cryptoParameter, out X509Certificate2 certificate)
        {
            certificate = null;
            if (cryptoParameter == null)
            {
                return EricFehlerCode.ERIC_GLOBAL_NULL_PARAMETER;
            }

            string path;
            lock (CertificatePaths)
            {
                if (!CertificatePaths.TryGetValue(cryptoParameter.ZertifikatHandle, out path))
                {
                    return EricFehlerCode.ERIC_CRYPT_E_INVALID_HANDLE;
                }
            }

            return OpenCertificate(path, cryptoParameter.Pin, out certificate);
        }

        /// <summary>
        /// Opens a PKCS#12 file with its PIN. A file that is a DER structure but does not open has
        /// a wrong PIN; anything else is no PKCS#12 file.
        /// </summary>
        private static EricFehlerCode OpenCertificate(string path, string pin, out X509Certificate2 certificate)
        {
            certificate = null;
            if (path == null)
            {
                return EricFehlerCode.ERIC_GLOBAL_NULL_PARAMETER;
            }

            if (!File.Exists(path))
            {
                return EricFehlerCode.Worn_NoCertificatePath;
            }

            var data = File.ReadAllBytes(path);
            try
            {
                certificate = new X509Certificate2(data, pin ?? string.Empty);
                return EricFehlerCode.Success;
            }
            catch (CryptographicException)
            {
                // A PKCS#12 file is a DER SEQUENCE, which starts with byte 0x30. So a file
                // starting with 0x30 that still fails to open is reported as a wrong PIN, and
                // anything else as an unreadable P12.
                return data.Length > 0 && data[0] == 0x30 ? EricFehlerCode.ERIC_CRYPT_E_PIN_WRONG : EricFehlerCode.ERIC_CRYPT_E_P12_READ;
            }
        }

        private DateTime Now
        {
            get
            {
                DateTime date;
                return DateTime.TryParseExact(_settings["test.datum"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? date
                    : DateTime.Now;
            }
        }

        private void Progress(EricProgressStep step)
        {
            _progressCallback?.Invoke(step, (uint)step + 1, (uint)EricProgressStep.Completed + 1, IntPtr.Zero);
        }

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(_logPath) || !Directory.Exists(_logPath))
            {
                return;
            }

            File.AppendAllText(Path.Combine(_logPath, "eric.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
        }

        private static bool TryParse(string xml, LoadOptions options, out XDocument document)
        {
            document = null;
            if (string.IsNullOrEmpty(xml))
            {
                return false;
            }

            try
            {
                document = XDocument.Parse(xml, options);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        private static IEnumerable<XElement> Local(XElement parent, string localName)
        {
            return parent == null ? Enumerable.Empty<XElement>() : parent.Descendants().Where(e => e.Name.LocalName == localName);
        }

        private static string Value(XElement parent, string localName)
        {
            return Local(parent, localName).Select(e => e.Value).FirstOrDefault();
        }
    }
}
