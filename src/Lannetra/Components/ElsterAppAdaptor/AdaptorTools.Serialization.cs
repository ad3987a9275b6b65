/*
 * Builds the wrapper document that the adaptor passes on for ELSTER acceptance testing and
 * serialization, and keeps the company, tax type and rights state on the AdaptorTools instance.
 * ProcessDataXmlForSerialization first registers namespace prefixes in the shared _nsmgr field. It
 * then copies metadata values into Verwaltung sections under a new root and fills the Mandant*
 * company properties, from the metadata or else from the tax data through the two namespace-aware
 * helpers. Finally it embeds the tax data and runs type-specific checks. Both helpers read _nsmgr,
 * so it must be filled before they run. RefreshProgramRightsAndTaxType and GetMandantDataIfMissing
 * update the same instance state from a stored record identified by a Guid.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterUtilities;
using Valvavel.Components.ElsterControl20;
using Tallatix.WizardFramework;
using Lannetra.Components.ElsterUiLibrary;

namespace Lannetra.Components.ElsterAppAdaptor
{
    public partial class AdaptorTools : IElsterContext
    {
        /// <summary>
        /// Verarbeitet die in Ena enthaltenen Datenkontexte, damit ElsAWrapper den Akzeptanztest und die ELSTER-Datenserialisierung vornehmen kann
        /// und bereitet die zugehörigen Informationen auf.
        /// </summary>
        /// <param name="metaDataXml">Ena-Datenkontext mit:
        ///     Name der {@link IWizard}-Anwendung,   
        ///     Matrchnr.,
        ///     Adresse des Firmenmandanten,
        ///     Adresse des Steuerberaters,
        ///     zu sendende Steuerarten,
        ///     Flag gesetzt, falls Listenanwendung aktiv,
        ///     Monat des Zeitraums,
        ///     Flag gesetzt, falls Korrekturmodus aktiv
        /// </param>
        /// <param name="dataXml">Ena-Datenkontext mit den bereits im Ena-Nutzdaten-XML enthaltenen ELSTER-Daten</param>
        /// <param name="errText">Out-Parameter mit dem Feher-Statustext im Fall, dass die Operation nicht erfolgreich war</param>
        /// <param name="errCode">Out-Parameter mit dem ELSTER-Rückgabecode</param>
        /// <returns>Datensatz für die Antragstellung im ena</returns>
        public XmlDocument ProcessDataXmlForSerialization(XmlDocument metaDataXml, XmlDocument dataXml, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // The result of the tax type lookup lands here through a ref argument further down;
            // the default value only matters until that lookup succeeds.
            ElsterDbDeclarations.TaxType taxType = default(ElsterDbDeclarations.TaxType);
            errCode = 0;
            errText = "";
            // The document returned to the caller; the root element built below is attached to it
            // only after every check has passed, so a caught failure returns it without that root.
            XmlDocument docData = new XmlDocument();
            // Both inputs are logged before any processing, so a failing call still leaves its raw
            // input in the log.
            Log.Info(CultureInfo.CurrentCulture, "ProcessDataXmlForSerialization input metaDataXml: {0}", metaDataXml);
            Log.Info(CultureInfo.CurrentCulture, "ProcessDataXmlForSerialization input dataXml: {0}", dataXml);
            try
            {
                //  Get information about ELSTER to be handled by Elsa correctly
                string            programName       = SafelySelectSingleNodeText(metaDataXml, "//PgmName");

                // _nsmgr is an instance field, rebuilt on every call from dataXml's name table;
                // the helper methods and every later prefixed XPath in this method read it, so
                // this has to happen before any of them.
                _nsmgr = new XmlNamespaceManager(dataXml.NameTable);
                _nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                
                // Registers one set of prefixes per year, counting down from next year to the
                // fixed lower bound; with a current year Y the loop covers Y+1, Y, Y-1 and so on,
                // so data written against next year's schema can already be resolved.
                for(int year = DateTime.Now.Year + 1; year >= 2021; year--)
                {
                    // The "d4" format pads the year to four digits, and the same padded text fills
                    // both the namespace URI template and the prefix template so that each prefix
                    // maps to its matching URI.
                    string elsterSchemeContentUstva = string.Format(ElsterSchemeContentUstvaTemplate, year.ToString("d4"));
                    string elsterSchemeNameUstva = string.Format(ElsterSchemeNameUstvaTemplate, year.ToString("d4"));
                    _nsmgr.AddNamespace(elsterSchemeNameUstva, elsterSchemeContentUstva);

                    string elsterSchemeContentLsta = string.Format(ElsterSchemeContentLstaTemplate, year.ToString("d4"));
                    string elsterSchemeNameLsta = string.Format(ElsterSchemeNameLstaTemplate, year.ToString("d4"));
                    _nsmgr.AddNamespace(elsterSchemeNameLsta, elsterSchemeContentLsta);

                    string elsterSchemeContentUste = string.Format(ElsterSchemeContentUsteTemplate, year.ToString("d4"));
                    string elsterSchemeNameUste = string.Format(ElsterSchemeNameUsteTemplate, year.ToString("d4"));
                    _nsmgr.AddNamespace(elsterSchemeNameUste, elsterSchemeContentUste);

                    string elsterSchemeContentEuer = string.Format(ElsterSchemeContentEuerTemplate, year.ToString("d4"));
                    string elsterSchemeNameEuer = string.Format(ElsterSchemeNameEuerTemplate, year.ToString("d4"));
                    _nsmgr.AddNamespace(elsterSchemeNameEuer, elsterSchemeContentEuer);
                }
                
                // This namespace is registered once, outside the year loop, because it has a
                // single fixed prefix and URI.
                _nsmgr.AddNamespace(ElsterSchemeNameCovid2021, ElsterSchemeContentCovid2021);

                // Insert elsadat tags
                XmlNode rootTag = docData.CreateNode(XmlNodeType.Element, ElsdatSteuerdaten, "");

                // Verwaltung groups the administrative sections Konfiguration, Parameter, LX_Elsa,
                // IF_Vars and the basket information, all created below in that order.
                XmlNode elsdatVerwaltung = GetNewChildNode(ref docData, "Verwaltung");
                XmlAttribute creator = docData.CreateAttribute("", "creator", null);
                creator.InnerText = ThisModuleName;
                if (elsdatVerwaltung.Attributes != null)
                {
                    elsdatVerwaltung.Attributes.SetNamedItem(creator);
                }

                rootTag.AppendChild(elsdatVerwaltung);

                XmlNode elsdatKonfig = GetNewChildNode(ref docData, ElsdatKonfiguration);
                elsdatVerwaltung.AppendChild(elsdatKonfig);

                // The program name is read again from the metadata here, so this element carries
                // the same value as the local programName used for dialogs and rights checks.
                XmlNode elsdatProgramname = GetNewChildNode(ref docData, "PgmName", SafelySelectSingleNodeText(metaDataXml, "//PgmName"));
                elsdatKonfig.AppendChild(elsdatProgramname);

                XmlNode elsdatProgrammID = GetNewChildNode(ref docData, "PgmID", SafelySelectSingleNodeText(metaDataXml, "//PgmID"));
                elsdatKonfig.AppendChild(elsdatProgrammID);

                XmlNode elsdatAppTitle = GetNewChildNode(ref docData, "AppTitle", SafelySelectSingleNodeText(metaDataXml, "//AppTitle"));
                elsdatKonfig.AppendChild(elsdatAppTitle);

                XmlNode elsdatRegPath = GetNewChildNode(ref docData, "RegPath", SafelySelectSingleNodeText(metaDataXml, "//RegPath"));
                elsdatKonfig.AppendChild(elsdatRegPath);

                XmlNode elsdatMaterialnummer = GetNewChildNode(ref docData, "Materialnummer", SafelySelectSingleNodeText(metaDataXml, "//Materialnummer"));
                elsdatKonfig.AppendChild(elsdatMaterialnummer);
                
                XmlNode elsdatParameter = GetNewChildNode(ref docData, "Parameter");
                elsdatVerwaltung.AppendChild(elsdatParameter);

                // The test marker element takes the RealTaxcase value and Preview is fixed to "N";
                // neither comes from the metadata.
                XmlNode elsdatTestmerker = GetNewChildNode(ref docData, ElsdatTestmerker, RealTaxcase);
                elsdatParameter.AppendChild(elsdatTestmerker);

                XmlNode elsdatPreview = GetNewChildNode(ref docData, "Preview", "N");
                elsdatParameter.AppendChild(elsdatPreview);

                XmlNode elsdatTransferTicket = GetNewChildNode(ref docData, "TransferTicket", "");
                elsdatParameter.AppendChild(elsdatTransferTicket);

                XmlNode elsdatElsa = GetNewChildNode(ref docData, "LX_Elsa");
                elsdatVerwaltung.AppendChild(elsdatElsa);

                XmlNode elsdatFirmaGuid = GetNewChildNode(ref docData, "FirmaGuid", SafelySelectSingleNodeText(metaDataXml, "//FirmaGuid"));
                elsdatElsa.AppendChild(elsdatFirmaGuid);

                // Set the Id of the element company
                var firmaId = SafelySelectSingleNodeText(metaDataXml, "//FirmaId");
                // firmaId is kept in a local because GetProgramRights needs it again at the end of
                // the method.
                XmlNode elsdatFirmaID = GetNewChildNode(ref docData, "FirmaId", firmaId);
                elsdatElsa.AppendChild(elsdatFirmaID);

                // Set the company address
                MandantName = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Firma1"));
                string mandantName2nd = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Firma2"));
                MandantStreet = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Strasse"));
                MandantPid = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Plz"));
                MandantTown = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Ort"));
                MandantTel = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Tel"));
                MandantEmail = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Email"));
                MandantWeb = StringUtil.GetValidEricString(SafelySelectSingleNodeText(metaDataXml, "//Web"));

                // Build from ELSTER Data if no Company Data is set
                if (MandantName.Equals(String.Empty) && mandantName2nd.Equals(String.Empty) && MandantStreet.Equals(String.Empty) && 
                    MandantPid.Equals(String.Empty) && MandantTown.Equals(String.Empty) && MandantTel.Equals(String.Empty) &&
                    MandantEmail.Equals(String.Empty) && MandantWeb.Equals(String.Empty))
                {
                    // This fallback runs only when all eight company fields from the metadata are
                    // empty; it refills four of them from the unprefixed DatenLieferant node of
                    // the tax data, while phone, web and the second name line stay empty.
                    MandantName = StringUtil.GetValidEricString(SafelySelectSingleNodeText(dataXml, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Anmeldungssteuern/DatenLieferant/Name", _nsmgr));
                    MandantStreet = StringUtil.GetValidEricString(SafelySelectSingleNodeText(dataXml, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Anmeldungssteuern/DatenLieferant/Strasse", _nsmgr));
                    MandantPid = StringUtil.GetValidEricString(SafelySelectSingleNodeText(dataXml, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Anmeldungssteuern/DatenLieferant/PLZ", _nsmgr));
                    MandantTown = StringUtil.GetValidEricString(SafelySelectSingleNodeText(dataXml, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Anmeldungssteuern/DatenLieferant/Ort", _nsmgr));
                }

                if (MandantEmail.Equals(String.Empty))
                {
                    // The email fallback is separate from the block above, so a metadata record
                    // with a name but no email still takes the email from the tax data.
                    MandantEmail = StringUtil.GetValidEricString(SafelySelectSingleNodeText(dataXml, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Anmeldungssteuern/DatenLieferant/Email", _nsmgr));
                }
                
                // Searches the prefixed schemas from the newest year down and, within a year, in
                // the order Lsta, Ustva, Uste, Euer; once any helper sets a non-empty MandantName,
                // every later check in this loop is skipped, so the newest matching schema wins.
                for(int year = DateTime.Now.Year + 1; year >= 2021; year--)
                {
                    string elsterSchemeNameUstva = string.Format(ElsterSchemeNameUstvaTemplate, year.ToString("d4"));
                    string elsterSchemeNameLsta = string.Format(ElsterSchemeNameLstaTemplate, year.ToString("d4"));
                    string elsterSchemeNameUste = string.Format(ElsterSchemeNameUsteTemplate, year.ToString("d4"));
                    string elsterSchemeNameEuer = string.Format(ElsterSchemeNameEuerTemplate, year.ToString("d4"));
                    
                    if (MandantName.Equals(String.Empty))
                    {
                        // A helper that finds the supplier node but no name leaves MandantName
                        // empty, so the search goes on to the next prefix, but it may already have
                        // overwritten street, postcode, town and email.
                        GetAstMandantDataWithNamespace(dataXml, elsterSchemeNameLsta);
                    }
                    
                    if (MandantName.Equals(String.Empty))
                    {
                        GetAstMandantDataWithNamespace(dataXml, elsterSchemeNameUstva);
                    }
                    
                    if (MandantName.Equals(String.Empty))
                    {
                        GetUsteMandantDataWithNamespace(dataXml, elsterSchemeNameUste);
                    }
                    
                    if (MandantName.Equals(String.Empty))
                    {
                        // The Euer prefix goes through the Uste helper because that helper also
                        // tries the E77/EUER path when the E50 path is missing.
                        GetUsteMandantDataWithNamespace(dataXml, elsterSchemeNameEuer);
                    }
                }

                XmlNode elsdatMandantName = GetNewChildNode(ref docData, "Firma1", MandantName);
                elsdatElsa.AppendChild(elsdatMandantName);

                XmlNode elsdatMandantName2Nd = GetNewChildNode(ref docData, "Firma2", mandantName2nd);
                elsdatElsa.AppendChild(elsdatMandantName2Nd);

                XmlNode elsdatMandantStreet = GetNewChildNode(ref docData, "Strasse", MandantStreet);
                elsdatElsa.AppendChild(elsdatMandantStreet);

                XmlNode elsdatMandantPostcode = GetNewChildNode(ref docData, "Plz", MandantPid);
                elsdatElsa.AppendChild(elsdatMandantPostcode);

                XmlNode elsdatMandantTown = GetNewChildNode(ref docData, "Ort", MandantTown);
                elsdatElsa.AppendChild(elsdatMandantTown);

                XmlNode elsdatMandantPhone = GetNewChildNode(ref docData, "Tel", MandantTel);
                elsdatElsa.AppendChild(elsdatMandantPhone);

                XmlNode elsdatMandantEmail = GetNewChildNode(ref docData, "Email", MandantEmail);
                elsdatElsa.AppendChild(elsdatMandantEmail);

                XmlNode elsdatMandantWeb = GetNewChildNode(ref docData, "Web", MandantWeb);
                elsdatElsa.AppendChild(elsdatMandantWeb);

                XmlNode elsdatFaName = GetNewChildNode(ref docData, "FaName", SafelySelectSingleNodeText(metaDataXml, "//FaName"));
                elsdatElsa.AppendChild(elsdatFaName);

                XmlNode elsdatFaStreet = GetNewChildNode(ref docData, "FaStrasse", SafelySelectSingleNodeText(metaDataXml, "//FaStrasse"));
                elsdatElsa.AppendChild(elsdatFaStreet);

                XmlNode elsdatFaPostcode = GetNewChildNode(ref docData, "FaPlz", SafelySelectSingleNodeText(metaDataXml, "//FaPlz"));
                elsdatElsa.AppendChild(elsdatFaPostcode);

                XmlNode elsdatFaTown = GetNewChildNode(ref docData, "FaOrt", SafelySelectSingleNodeText(metaDataXml, "//FaOrt"));
                elsdatElsa.AppendChild(elsdatFaTown);

                XmlNode elsdatTaxOfficeNumber = GetNewChildNode(ref docData, "SteuerNr", SafelySelectSingleNodeText(metaDataXml, "//SteuerNr"));
                elsdatElsa.AppendChild(elsdatTaxOfficeNumber);

                XmlNode elsdatBundesland = GetNewChildNode(ref docData, "BundesLand", SafelySelectSingleNodeText(metaDataXml, "//BundesLand"));
                elsdatElsa.AppendChild(elsdatBundesland);

                XmlNode elsdatDatWVonJahr = GetNewChildNode(ref docData, "DatWVonJahr", SafelySelectSingleNodeText(metaDataXml, "//DatWVonJahr"));
                elsdatElsa.AppendChild(elsdatDatWVonJahr);

                XmlNode elsdatDatWBisJahr = GetNewChildNode(ref docData, "DatWBisJahr", SafelySelectSingleNodeText(metaDataXml, "//DatWBisJahr"));
                elsdatElsa.AppendChild(elsdatDatWBisJahr);

                // The element is named DatEndElsA but is filled from the metadata field
                // DatEndElsSend.
                XmlNode elsdatDatEndElsA = GetNewChildNode(ref docData, "DatEndElsA", SafelySelectSingleNodeText(metaDataXml, "//DatEndElsSend"));
                elsdatElsa.AppendChild(elsdatDatEndElsA);

                XmlNode elsdatVonMonat = GetNewChildNode(ref docData, "VonMonat", SafelySelectSingleNodeText(metaDataXml, "//VonMonat"));
                elsdatElsa.AppendChild(elsdatVonMonat);

                XmlNode elsdatBisMonat = GetNewChildNode(ref docData, "BisMonat", SafelySelectSingleNodeText(metaDataXml, "//BisMonat"));
                elsdatElsa.AppendChild(elsdatBisMonat);

                XmlNode elsdatAbrechDatum = GetNewChildNode(ref docData, "DateAbrech", SafelySelectSingleNodeText(metaDataXml, "//DateAbrech"));
                // Every hyphen is removed from the settlement date, so hyphen-separated groups of
                // digits become one unbroken run.
                elsdatAbrechDatum.InnerText = elsdatAbrechDatum.InnerText.Replace("-", "");
                elsdatElsa.AppendChild(elsdatAbrechDatum);

                XmlNode isKorrektur = GetNewChildNode(ref docData, "IsKorrektur", SafelySelectSingleNodeText(metaDataXml, "//IsKorrektur"));
                elsdatElsa.AppendChild(isKorrektur);

                XmlNode getKz39 = GetNewChildNode(ref docData, "GetKz39", SafelySelectSingleNodeText(metaDataXml, "//GetKz39"));
                elsdatElsa.AppendChild(getKz39);

                // Build Software provider information from Data
                XmlNode elsdatVars = GetNewChildNode(ref docData, "IF_Vars");
                elsdatVerwaltung.AppendChild(elsdatVars);

                // Appending four semicolons and splitting into at most five parts guarantees five
                // array entries: "N;S;P;O" becomes "N;S;P;O;;;;" and splits to N, S, P, O and
                // ";;;", whose trailing semicolons are trimmed below to an empty email.
                string strDatLief = SafelySelectSingleNodeText(dataXml, "//DatenLieferant", _nsmgr) + ";;;;";
                char[] separator = { ';' };
                var strDatLiefArray = strDatLief.Split(separator, 5);

                XmlNode elsdatDatLiefTH = GetNewChildNode(ref docData, "DatenLiefTH", strDatLiefArray[0]);
                elsdatVars.AppendChild(elsdatDatLiefTH);

                XmlNode elsdatDatLiefNDH = GetNewChildNode(ref docData, "DatenLiefNDH", strDatLiefArray[0]);
                elsdatVars.AppendChild(elsdatDatLiefNDH);

                XmlNode elsdatIFSenderName = GetNewChildNode(ref docData, "IFSenderName", strDatLiefArray[0]);
                elsdatVars.AppendChild(elsdatIFSenderName);

                XmlNode elsdatIFSenderStrasse = GetNewChildNode(ref docData, "IFSenderStrasse", strDatLiefArray[1]);
                elsdatVars.AppendChild(elsdatIFSenderStrasse);

                XmlNode elsdatIFSenderPlz = GetNewChildNode(ref docData, "IFSenderPlz", strDatLiefArray[2]);
                elsdatVars.AppendChild(elsdatIFSenderPlz);

                XmlNode elsdatIFSenderOrt = GetNewChildNode(ref docData, "IFSenderOrt", strDatLiefArray[3]);
                elsdatVars.AppendChild(elsdatIFSenderOrt);

                // Telephone is informative for now
                XmlNode elsdatIFSenderTel = GetNewChildNode(ref docData, "IFSenderTel", "");
                elsdatVars.AppendChild(elsdatIFSenderTel);

                // Because the split stops at five parts, the fifth entry holds the rest of the
                // text plus the padding; for "N;S;P;O;mail" it is "mail;;;;", and TrimEnd(';')
                // reduces it to "mail".
                XmlNode elsdatIFSenderEmail = GetNewChildNode(ref docData, "IFSenderEmail", strDatLiefArray[4].TrimEnd(';'));
                elsdatVars.AppendChild(elsdatIFSenderEmail);

                XmlNode elsdatIFZeitraumArt = GetNewChildNode(ref docData, "IFZeitraumArt", SafelySelectSingleNodeText(metaDataXml, "//IFZeitraumArt"));
                elsdatVars.AppendChild(elsdatIFZeitraumArt);

                XmlNode elsdatIFZeitraumWahl = GetNewChildNode(ref docData, "IFZeitraumWahl", SafelySelectSingleNodeText(metaDataXml, "//IFZeitraumWahl"));
                elsdatVars.AppendChild(elsdatIFZeitraumWahl);

                // Build Korb Info from Data
                XmlNode elsdatKorbinfo = GetNewChildNode(ref docData, ElsdatKorbInfo);
                elsdatVerwaltung.AppendChild(elsdatKorbinfo);

                XmlNode elsdatGuid = GetNewChildNode(ref docData, "Guid", SafelySelectSingleNodeText(metaDataXml, "//Guid"));
                elsdatKorbinfo.AppendChild(elsdatGuid);

                // Set the Hersteller ID
                XmlNode elsdatIdent = GetNewChildNode(ref docData, "Ident", SafelySelectSingleNodeText(dataXml, "//HerstellerID", _nsmgr));
                elsdatKorbinfo.AppendChild(elsdatIdent);

                XmlNode elsdatStatus = GetNewChildNode(ref docData, "Status", "Ready");
                elsdatKorbinfo.AppendChild(elsdatStatus);

                XmlNode elsdatSendAfter = GetNewChildNode(ref docData, "SendAfter", SafelySelectSingleNodeText(metaDataXml, "//SendAfter"));
                elsdatKorbinfo.AppendChild(elsdatSendAfter);

                XmlNode elsdatDateSupplied = GetNewChildNode(ref docData, "DateSupplied", SafelySelectSingleNodeText(metaDataXml, "//DateSupplied"));
                // A missing or empty supply date is replaced by the current date and time from
                // TimeUtil, so this element always carries a value.
                if (string.IsNullOrEmpty(elsdatDateSupplied.InnerText))
                {
                    elsdatDateSupplied.InnerText = TimeUtil.GetCurrentDateTime();
                }
                elsdatKorbinfo.AppendChild(elsdatDateSupplied);

                XmlNode elsdatDateDelivered = GetNewChildNode(ref docData, "DateDelivered", SafelySelectSingleNodeText(metaDataXml, "//DateDelivered"));
                elsdatKorbinfo.AppendChild(elsdatDateDelivered);

                XmlNode elsdatUserIDAuthor = GetNewChildNode(ref docData, "UserIDAuthor", SafelySelectSingleNodeText(metaDataXml, "//UserIDAuthor"));
                elsdatKorbinfo.AppendChild(elsdatUserIDAuthor);

                XmlNode elsdatUserIDSender = GetNewChildNode(ref docData, "UserIDSender", SafelySelectSingleNodeText(metaDataXml, "//UserIDSender"));
                elsdatKorbinfo.AppendChild(elsdatUserIDSender);

                XmlNode elsdatPrintform = GetNewChildNode(ref docData, "Printform", SafelySelectSingleNodeText(metaDataXml, "//Printform"));
                elsdatKorbinfo.AppendChild(elsdatPrintform);

                // ProducerTest mirrors the _testmerker field as "1" or "0" rather than taking a
                // value from the metadata.
                XmlNode elsdatProducerTest = GetNewChildNode(ref docData, "ProducerTest", _testmerker ? "1" : "0");
                elsdatKorbinfo.AppendChild(elsdatProducerTest);

                XmlNode elsdatTest = GetNewChildNode(ref docData, "Test", SafelySelectSingleNodeText(metaDataXml, "//Test"));
                elsdatKorbinfo.AppendChild(elsdatTest);

                XmlNode elsdatRepetition = GetNewChildNode(ref docData, "Repetition", SafelySelectSingleNodeText(metaDataXml, "//Repetition"));
                elsdatKorbinfo.AppendChild(elsdatRepetition);

                XmlNode elsdatCorrection = GetNewChildNode(ref docData, "Correction", SafelySelectSingleNodeText(metaDataXml, "//Correction"));
                elsdatKorbinfo.AppendChild(elsdatCorrection);

                XmlNode elsdatIndicateAsSended = GetNewChildNode(ref docData, "IndicateAsSended", SafelySelectSingleNodeText(metaDataXml, "//IndicateAsSended"));
                elsdatKorbinfo.AppendChild(elsdatIndicateAsSended);

                XmlNode elsdatTransferRefund = GetNewChildNode(ref docData, "TransferRefund", SafelySelectSingleNodeText(metaDataXml, "//TransferRefund"));
                elsdatKorbinfo.AppendChild(elsdatTransferRefund);

                XmlNode elsdatRecallDirectoryDebitAuth = GetNewChildNode(ref docData, "RecallDirectoryDebitAuth", SafelySelectSingleNodeText(metaDataXml, "//RecallDirectoryDebitAuth"));
                elsdatKorbinfo.AppendChild(elsdatRecallDirectoryDebitAuth);

                // not needed
                XmlNode elsdatYear = GetNewChildNode(ref docData, "Year", String.Empty);
                elsdatKorbinfo.AppendChild(elsdatYear);

                // not needed
                XmlNode elsdatCode = GetNewChildNode(ref docData, "Code", String.Empty);
                elsdatKorbinfo.AppendChild(elsdatCode);

                // Set the Elster data
                var elsdatRealdataByteArray = Lannetra.Components.ElsterUtilities.StringUtil.StringToByteArray(dataXml.InnerXml.Substring(dataXml.InnerXml.IndexOf("<Elster", StringComparison.Ordinal)));
                XmlNode elsdatRealdata = GetNewChildNode(ref docData, ElsdatRealdata, elsdatRealdataByteArray);

                // These three adjustments run in order on the embedded payload before it joins the
                // root: first the namespace and version, then the header version tags, then the
                // company name and address.
                AssureCorrectNamespaceAndVersion(elsdatRealdata);
                AssureAppropriateVersionInformationInHeaderTags(elsdatRealdata);
                AssureEricValidMandantNameAdress(elsdatRealdata); // Overwrite the ELSTER data with the ENA data.

                rootTag.AppendChild(elsdatRealdata);


                try
                {
                    // Determine the TaxType
                    ElsterDataServer.GetTaxTypeFromTaxDataNode(rootTag, ref taxType, ref _taxTypeText);
                    // When the lookup throws, this assignment is skipped, so TaxTypeFlag keeps
                    // whatever value it held before this call.
                    TaxTypeFlag = taxType;
                }
                catch (ElsterException elsterException)
                {
                    switch (elsterException.Error)
                    {
                        // Notice-type errors show a warning dialog and then let processing go on
                        // with the previous TaxTypeFlag.
                        case (int)ElsterDbDeclarations.ErrorCode.ErrHinweis:
                        case (int)ElsterDbDeclarations.ErrorCode.ErrUstVa:
                        {
                            var hinweisform =
                                new ElsterJahressperrenDialog(SystemIcons.Warning, elsterException.Message,
                                    programName);
                            hinweisform.ShowDialog();
                        }
                            break;
                        
                        // Time-range errors show the dialog with an error icon and are then
                        // converted to ElsterTimeRangeException, which the outer handler passes on
                        // to the caller instead of turning it into an error code.
                        case (int)ElsterDbDeclarations.ErrorCode.ErrTooEarlyTimeRange:
                        case (int)ElsterDbDeclarations.ErrorCode.ErrTooLateTimeRange:
                        case (int)ElsterDbDeclarations.ErrorCode.ErrInvalidTimeRange:
                        case (int)ElsterDbDeclarations.ErrorCode.ErrIllegalTimeRange:
                        case (int)ElsterDbDeclarations.ErrorCode.ErrUnknownTimeRange:
                        {
                            var hinweisform =
                                new ElsterJahressperrenDialog(SystemIcons.Error, elsterException.Message,
                                    programName);
                            hinweisform.ShowDialog();
                        }
                            throw new ElsterTimeRangeException(elsterException.Message, elsterException.Error);

                        default:
                            // MessageBox.Show hard coded to overcome NullReferenceException, because of not initialized MessageWindowHandler
                            MessageBox.Show(elsterException.Message, Lannetra.Components.ElsterAppAdaptor.Properties.Resources.AdaptorTools_ProcessDataXmlForSerialization_Elster_AppAdaptor__Fehler_in_ProcessDataXmlForSerialization);
                            // Unless the exception is an ElsterTimeRangeException, this rethrow
                            // reaches the general handler at the end, which logs it and returns
                            // ErrInvalidTaxdata with the exception text.
                            throw;
                    }
                }

                // Correct the namespaces, set the "Software-Agent Test" and "Konfiguriere Datenabholung" flags
                var ns = string.Empty;
                // Only this tax type gets the V11 prefix, the receipt flag check and the data
                // collection step; ns stays set so the Ziel lookup below can reuse it.
                if (TaxTypeFlag == ElsterDbDeclarations.TaxType.ElstaOrderElsamConf)
                {
                    ns = ElsterSchemeNameV11 + ":";
                    
                    if (rootTag.SelectSingleNode("//" + ns + ElsdatElstamEmpfangsbestaetigung, _nsmgr) !=
                        null)
                    {
                        IsElstamEmpfangsbestaetigung = true;
                    }

                    // rootTag is replaced by the returned node, so the Ziel fallback lookup, the
                    // type-specific checks and the final append all work on this result.
                    rootTag = Lannetra.Components.ElsterInternals.SendingDataXmlOperations.AssureElsterDatenabholungVersion31(
                        docData, rootTag, ns, _nsmgr);
                }

                //check manufacturer Id
                if (elsdatIdent.InnerText == String.Empty)
                {
                    // Only a non-empty result is written, so when no ID is known for this program
                    // and tax type the Ident element stays empty.
                    string sHersteller_Id = GetHerstellerId(programName, TaxTypeFlag);

                    if (sHersteller_Id != "")
                    {
                        elsdatIdent.InnerText = sHersteller_Id;
                    }
                }

                // The first attempt searches the embedded payload without prefixes; the fallback
                // below repeats the path with the V11 prefix on every step and searches from the
                // root.
                var xpath = $"//{ElsdatElster}/{ElsdatTransferHeader}/{ElsdatEmpfaenger}/Ziel";
                var elsdatEmpfaengerZiel = elsdatRealdata.SelectSingleNode(xpath, _nsmgr);
                
                // Elster of V11 is protected, so we must use the actual namespace
                if (elsdatEmpfaengerZiel == null)
                {
                    if(string.IsNullOrEmpty(ns))
                    {
                        ns = ElsterSchemeNameV11 + ":";
                    }
                    
                    xpath = $"//{ns}{ElsdatElster}/{ns}{ElsdatTransferHeader}/{ns}{ElsdatEmpfaenger}/{ns}Ziel";
                    elsdatEmpfaengerZiel = rootTag.SelectSingleNode(xpath, _nsmgr);
                }

                // Check fillup Elster's field "Ziel"
                if (elsdatEmpfaengerZiel != null && String.IsNullOrEmpty(elsdatEmpfaengerZiel.InnerText))
                {
                    // -1 is the value passed on when the federal state text does not parse; an
                    // empty text throws FormatException here and is logged, while an
                    // OverflowException is not caught here and goes to the general handler.
                    var iBundesLand = -1;
                    try
                    {
                        iBundesLand = Convert.ToInt32(elsdatBundesland.InnerText);
                    }
                    catch (FormatException e)
                    {
                        Log.Warn(e, "AdaptorTools::ProcessDataXmlForSerialization");
                    }

                    // Ziel is filled only when it exists and is empty, so a target already present
                    // in the tax data is never replaced.
                    elsdatEmpfaengerZiel.InnerText = GetBundesLandShort(iBundesLand);
                }

                // Each supported tax type is routed to its own validation, with several types
                // sharing one routine; any other type throws NotSupportedException, which the
                // general handler turns into ErrInvalidTaxdata.
                switch (TaxTypeFlag)
                {
                    case ElsterDbDeclarations.TaxType.Lsta:
                        AssureValidDataFieldsForAst(rootTag); 
                        break;
                    case ElsterDbDeclarations.TaxType.Lstb:
                        AssureValidDataFieldsForLstb(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Ustva:
                        AssureValidDataFieldsForAst(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Ustvj:
                        AssureValidDataFieldsForAst(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Est:
                        AssureValidDataFieldsForIncomeTaxTypes(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Kst:
                        AssureValidDataFieldsForIncomeTaxTypes(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Zm:
                        AssureValidDataFieldsForZm(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Ebalance:
                        AssureValidDataFieldsForEbalance(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Elstam:
                        AssureValidDataFieldsForElstam(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.Ela:
                        AssureValidDataFieldsForElstam(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.ElstaOrder:
                        AssureValidDataFieldsForElstam(rootTag);
                        break;
                    case ElsterDbDeclarations.TaxType.ElstaOrderElsamConf:
                        AssureValidDataFieldsForElstam(rootTag);
                        break;
                    default:
                        throw new NotSupportedException($"TaxType {TaxTypeFlag} in AdaptorTools::ProcessDataXmlForSerialization not supported");
                }

                // The root is attached only here, after all checks, so any failure above leaves
                // the returned document without it.
                docData.AppendChild(rootTag);

                // Rights are checked with the final company name and tax type; when there are
                // none, TaxText and CompanyName are filled for the caller to use.
                HasRight = GetProgramRights(programName, firmaId, MandantName, TaxTypeFlag);

                if (!HasRight)
                {
                    TaxText = GetSteuerText(TaxTypeFlag);
                    CompanyName = MandantName;
                }
            }
            catch (ElsterTimeRangeException ex)
            {
                // Rethrown as a new ElsterTimeRangeException with the same message and error code,
                // so this one case leaves the method as an exception while all others become
                // errCode and errText.
                throw new ElsterTimeRangeException(ex.Message, ex.Error); // important for TreatSaveAsSendedElsterData
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::ProcessDataXmlForSerialization");
                errCode = ElsterDbDeclarations.ErrorCode.ErrInvalidTaxdata;
                // The error text starts with a fixed German notice and then holds the full
                // exception text, including the stack trace from ToString.
                errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                errText += ex.ToString();
            }

            Log.Info(CultureInfo.CurrentCulture, "ProcessDataXmlForSerialization output docData: {0}", docData);
            return docData;
        }

        /// <summary>
        /// Fragt nach Neuerung der verfügbaren Recht bzw. neu verfügbaren ElsterFormulare
        /// </summary>
        /// <param name="pgmName">Name der IWizard-Anwendung</param>
        /// <param name="firmaId">Firmen-ID aus der Matrix.cfg</param>
        /// <param name="guid">DatenID eines bestehenden Datensatzes im ENA</param>
        internal void RefreshProgramRightsAndTaxType(string pgmName, string firmaId, Guid guid)
        {
            // The tax type is looked up again by the record's Guid as a string; the text result
            // goes into dummy and is not used.
            ElsterDbDeclarations.TaxType newTaxType = default(ElsterDbDeclarations.TaxType);
            string dummy = null;
            ElsterDataServer.GetTaxType(guid.ToString(), ref newTaxType, ref dummy);

            // Rights are computed with the newly found type before TaxTypeFlag is assigned, and
            // SetTaxTypeFlags runs only after that assignment, so it sees the new value.
            HasRight = GetProgramRights(pgmName, firmaId, MandantName, newTaxType);
            TaxTypeFlag = newTaxType;
            SetTaxTypeFlags();
        }

        internal void GetMandantDataIfMissing(Guid globalId)
        {
            //Try to get the missing Mandant Data from the Ena         
            if (String.IsNullOrEmpty(MandantName))
            {
                string enaData;
                // Each DatLief* field of the stored record is read into the shared enaData
                // variable and copied straight into its property, replacing all seven company
                // values; unlike the other paths, these values are not passed through
                // GetValidEricString.
                ElsterDataServer.GetField(globalId.ToString(), "DatLiefName", out enaData);
                MandantName = enaData;

                ElsterDataServer.GetField(globalId.ToString(), "DatLiefStrasse", out enaData);
                MandantStreet = enaData;

                ElsterDataServer.GetField(globalId.ToString(), "DatLiefPlz", out enaData);
                MandantPid = enaData;

                ElsterDataServer.GetField(globalId.ToString(), "DatLiefOrt", out enaData);
                MandantTown = enaData;

                ElsterDataServer.GetField(globalId.ToString(), "DatLiefTel", out enaData);
                MandantTel = enaData;

                ElsterDataServer.GetField(globalId.ToString(), "DatLiefEmail", out enaData);
                MandantEmail = enaData;

                ElsterDataServer.GetField(globalId.ToString(), "DatLiefWeb", out enaData);
                MandantWeb = enaData;
            }
        }
        
        private void GetAstMandantDataWithNamespace(XmlDocument doc, string namespaceName)
        {
            // The Nutzdaten node is found with an unprefixed path; only the steps below it use the
            // given prefix, which must already be registered in _nsmgr.
            XmlNode elsdatNutzdaten = SafelySelectSingleNode( doc, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten", _nsmgr);
            if (elsdatNutzdaten != null)
            {
                // Do not use single quotes, because it breaks the xpath parsing
                var ns = namespaceName + ":";
                // Looks for the supplier block under Anmeldungssteuern in the given schema; when
                // it is missing, no property is changed and the caller's loop tries the next
                // prefix.
                var elsdatNdblckNdhDaLi = elsdatNutzdaten.SelectSingleNode(ns + "Anmeldungssteuern/" + ns + ElsdatNdblckNdhDaLi, _nsmgr);

                if (elsdatNdblckNdhDaLi != null)
                {
                    // A missing child node yields an empty string through the null-conditional and
                    // ?? operators, so all five properties are overwritten even when only some
                    // children exist.
                    MandantName = StringUtil.GetValidEricString(elsdatNdblckNdhDaLi.SelectSingleNode(ns + "Name", _nsmgr)?.InnerText ?? String.Empty);
                    MandantStreet = StringUtil.GetValidEricString(elsdatNdblckNdhDaLi.SelectSingleNode(ns + "Strasse", _nsmgr)?.InnerText ?? String.Empty);
                    MandantPid = StringUtil.GetValidEricString(elsdatNdblckNdhDaLi.SelectSingleNode(ns + "PLZ", _nsmgr)?.InnerText ?? String.Empty);
                    MandantTown = StringUtil.GetValidEricString(elsdatNdblckNdhDaLi.SelectSingleNode(ns + "Ort", _nsmgr)?.InnerText ?? String.Empty);
                    MandantEmail = StringUtil.GetValidEricString(elsdatNdblckNdhDaLi.SelectSingleNode(ns + "Email", _nsmgr)?.InnerText ?? String.Empty);
                }
            }
        }
        
        private void GetUsteMandantDataWithNamespace(XmlDocument doc, string namespaceName)
        {
            var elsdatNutzdaten = SafelySelectSingleNode(doc, "Elster/DatenTeil/Nutzdatenblock/Nutzdaten", _nsmgr);
            if (elsdatNutzdaten != null)
            {
                // Do not use single quotes, because it breaks the xpath parsing
                var ns = namespaceName + ":";
                // The E50/USt2A path is tried first; when it is absent, the else branch below
                // tries the E77/EUER path in the same namespace.
                var elsdatNutzdatenblock = elsdatNutzdaten.SelectSingleNode($"{ns}E50/{ns}USt2A/{ns}Allg/{ns}Unternehmen", _nsmgr);
                
                // Build from ELSTER data if no Company data is set
                if (elsdatNutzdatenblock != null)
                {
                    MandantName = StringUtil.GetValidEricString(elsdatNutzdatenblock.SelectSingleNode($"{ns}E3000901", _nsmgr).InnerText);
                    var addr = elsdatNutzdatenblock.SelectSingleNode($"{ns}Adr", _nsmgr);
                    if (addr != null)
                    {
                        // Propably not every not empty - but string.IsNullOrEmpty is not satisfying enough
                        var node = addr.SelectSingleNode($"{ns}E3001101", _nsmgr);
                        string newAddress1 = null;
                        if (node != null)
                        {
                            newAddress1 = StringUtil.GetValidEricString(node.InnerText);
                        }

                        node = addr.SelectSingleNode($"{ns}E3001203", _nsmgr);
                        string newAddress2 = null;
                        if (node != null)
                        {
                            newAddress2 = StringUtil.GetValidEricString(node.InnerText);
                        }

                        // The two street parts are joined with a space only when the second is
                        // non-empty: "A" and "B" give "A B", and "A" with no second part gives
                        // "A".
                        MandantStreet = string.IsNullOrEmpty(newAddress2) ? newAddress1 : $"{newAddress1} {newAddress2}";

                        // The year is parsed from the prefix text after its first four characters;
                        // names that parse to the threshold year or later read postcode and town
                        // from separate nodes, and all others, including names that do not parse,
                        // use the combined node in the else branch.
                        if (int.TryParse(namespaceName.Substring(4), out var year) && year >= 2023)
                        {
                            node = addr.SelectSingleNode($"{ns}E3001206", _nsmgr);
                            if (node != null)
                            {
                                MandantPid = StringUtil.GetValidEricString(node.InnerText);
                            }
                            
                            node = addr.SelectSingleNode($"{ns}E3001207", _nsmgr);
                            if (node != null)
                            {
                                MandantTown = StringUtil.GetValidEricString(node.InnerText);
                            }
                        }
                        else
                        {
                            node = addr.SelectSingleNode($"{ns}E3001201", _nsmgr);
                            string newCity = null;
                            if (node != null)
                            {
                                newCity = StringUtil.GetValidEricString(node.InnerText);
                            }
                    
                            // When the combined city node is missing or blank, MandantPid and
                            // MandantTown keep their earlier values.
                            if (!String.IsNullOrEmpty(newCity) && !String.IsNullOrWhiteSpace(newCity))
                            {
                                // The combined value is split at commas: "12345,Town" gives
                                // postcode "12345" and town "Town", while a value without a comma
                                // fills the postcode only and sets the town to empty.
                                var city = newCity.Split(',');
                                MandantPid = city.Length >= 1
                                    ? StringUtil.GetValidEricString(city[0])
                                    : String.Empty;
                                MandantTown = city.Length >= 2
                                    ? StringUtil.GetValidEricString(city[1])
                                    : String.Empty;
                            }
                        }
                    }
                }
                else
                {
                    // EUER
                    // Do not use single quotes, because it breaks the xpath parsing
                    var newXPath = string.Format("{0}E77/{0}EUER/{0}Allg", ns);
                    // If neither the E50 nor the E77 path exists, no property is changed, so the
                    // caller's search continues with the next prefix.
                    var child = elsdatNutzdaten.SelectSingleNode(newXPath, _nsmgr);

                    if (child != null)
                    {
                        // Propably not every not empty - but string.IsNullOrEmpty is not satisfying enough
                        var node = child.SelectSingleNode($"{ns}E6000016", _nsmgr);
                        // Each EUER field is written only when its node exists, so a missing node
                        // keeps the earlier value of that property instead of clearing it.
                        if (node != null)
                        {
                            MandantName = StringUtil.GetValidEricString(node.InnerText);
                        }

                        node = child.SelectSingleNode($"{ns}E6000023", _nsmgr);
                        if (node != null)
                        {
                            MandantStreet = StringUtil.GetValidEricString(node.InnerText);
                        }

                        node = child.SelectSingleNode($"{ns}E6000024", _nsmgr);
                        if (node != null)
                        {
                            MandantPid = StringUtil.GetValidEricString(node.InnerText);
                        }

                        node = child.SelectSingleNode($"{ns}E6000025", _nsmgr);
                        if (node != null)
                        {
                            MandantTown = StringUtil.GetValidEricString(node.InnerText);
                        }
                    }
                }
            }
        }

        /// <summary> 
        ///     Checks that we get the namespace/protocol version as defined.
        /// </summary>
        /// <param name="realData">Document node with version information in ELSTER node attributes.</param>
        private static void AssureCorrectNamespaceAndVersion(XmlNode realData)
        {
            // The node's whole InnerXml is replaced by the returned string, so its children are
            // rebuilt from that text, and any reference to an old child node no longer points into
            // this node.
            realData.InnerXml = Lannetra.Components.ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11(realData.InnerXml);
        }
    }
}
