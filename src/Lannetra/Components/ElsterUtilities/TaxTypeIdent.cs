/*
 * Identifies which kind of ELSTER tax submission an XML document holds and extracts its
 * identifying fields: tax type, company name, tax number, tax id, year and a period code.
 * GetTaxCaseIdentifierFieldsOfTaxData runs a fixed chain of five private recognizers:
 * Anmeldungssteuern returns, ELSTAM request messages, Lohnsteuerbescheinigung certificates, annual
 * declarations, and finally ZMDO/Bilanz chosen by DatenArt. Each recognizer runs only while the
 * type is still Undefined. Every recognizer first finds the Elster root, either unqualified or
 * under the V11 namespace, then walks DatenTeil/Nutzdatenblock/Nutzdaten, probing year-versioned
 * namespaces where schemas carry a year. The other public members read or patch header values,
 * build 13-character federal tax numbers and map XBRL schema references to taxonomy labels. The
 * recognizers replace any failure with a generic Exception naming the failing method.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterUtilities
{
	/// <summary>
	/// Implements the interface IElsterUtilities.
	/// </summary>
	public class TaxTypeIdent : IElsterUtilities
	{
		/// <summary>
		/// Used root node of ELSTER transfer and taxdata documents
		/// </summary>
		public const string ElsdatElster = @"Elster";

		/// <summary>
		/// Transfer header node of ELSTER transfer and taxdata documents.
		/// </summary>
		public const string ElsdatTransferHeader = @"TransferHeader";
		
		/// <summary>
		/// Template for DataSupplier node.
		/// </summary>
		public const string ElsdatNdblckThDaLi = @"DatenLieferant";

		/// <summary>
		/// Node needed for ELSTER.
		/// </summary>
		public const string ElsdatElstDatenteil = @"DatenTeil";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNutzdatenblock = @"Nutzdatenblock";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNutzdatenHeader = @"NutzdatenHeader";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNutzdaten = @"Nutzdaten";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhTicket = @"NutzdatenTicket";
		
		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhEmpfaenger = @"Empfaenger";
		
		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhSigUser = @"SigUser";
		
		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhHersteller = @"Hersteller";
		
		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhProductName = @"ProduktName";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhProductVersion = @"ProduktVersion";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdhDaLi = @"DatenLieferant";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdAnmeldest = @"Anmeldungssteuern";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdAnmStDaLi = @"DatenLieferant";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdSteuerfall = @"Steuerfall";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdBestgrundlagen = @"Besteuerungsgrundlagen";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdArbeitgeber = @"Arbeitgeber";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdArbeitnehmer = @"Arbeitnehmer";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdArbgname = @"ArbGName";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdArbgStNr = @"ArbGStNr";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdDauer = @"Dauer";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdAnfang = @"Anfang";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdEnde = @"Ende";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdAnfrage = @"Anfrage";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJste = @"Jahressteuererklaerung";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJsteVorsatz = @"Vorsatz";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJsteUnterfallart = @"Unterfallart";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJsteAbsName = @"AbsName";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJsteStNr = @"StNr";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJsteId = @"ID";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJsteZeitraum = @"Zeitraum";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatDatenArt = @"DatenArt";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatXbrl = @"xbrl";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdJahr = @"Jahr";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdCode = @"Zeitraum";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatNdblckNdSteuernummer = @"Steuernummer";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string ElsdatTestmerker = @"Testmerker";

		/// <summary>
		/// ELSTER 2002 default schema ident
		/// </summary>
		public const string ElsterSchemeName02 = @"elster2002";

		/// <summary>
		/// ELSTER 2002 target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContent02 = @"http://www.elster.de/2002/XMLSchema";

		/// <summary>
		/// ELSTER V1.1 default schema ident
		/// </summary>
		public const string ElsterSchemeNameV11 = @"elsterV11";

		/// <summary>
		/// ELSTER V1.1 target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentV11 = @"http://www.elster.de/elsterxml/schema/v11";

		/// <summary>
		/// ELSTER payroll tax default schema ident
		/// </summary>
		public const string ElsterSchemeNameLstbDeprecated = @"elsterlohn";

		/// <summary>
		/// ELSTER payroll tax old default target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentLstbTemplateDeprecated = @"http://www.elsterlohn.de/{0}/XMLSchema";

		/// <summary>
		/// ELSTER payroll tax default target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentLstbTemplate = @"http://finkonsens.de/rms/elo/lstb/v{0}";

		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range
		/// </summary>
		public const string Elsterlohn2SchemeName = @"elsterlohn2";

		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum
		/// </summary>
		public const string Elsterlohn2Scheme = @"http://www.elster.de/elo2/datenuebermittler";
				
		/// <summary>
		/// UStVA root uniquely ident
		/// </summary>
		public const string ElsterSchemeNameUstva20Root = @"Ustva20";

		/// <summary>
		/// UStVA default schema ident
		/// </summary>
		public const string ElsterSchemeNameUstvaTemplate = @"Ustva{0}";

		/// <summary>
		/// UStVA target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentUstvaTemplate = @"http://finkonsens.de/elster/elsteranmeldung/ustva/v{0}";

		/// <summary>
		/// USTE root uniquely ident
		/// </summary>
		public const string ElsterSchemeNameUsteTemplate = @"Uste{0}";

		/// <summary>
		/// USTE default target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentUsteTemplate = @"http://finkonsens.de/elster/elstererklaerung/ust/e50/v{0}";

		/// <summary>
		/// EUER root uniquely ident
		/// </summary>
		public const string ElsterSchemeNameEuerTemplate = @"Euer{0}";

		/// <summary>
		/// EUER default target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentEuerTemplate = @"http://finkonsens.de/elster/elstererklaerung/euer/e77/v{0}";

		/// <summary>
		/// LStA root uniquely ident
		/// </summary>
		public const string ElsterSchemeNameLstaTemplate = @"Lsta{0}";

		/// <summary>
		/// LStA target namespace for apostrophes
		/// </summary>
		public const string ElsterSchemeContentLstaTemplate = @"http://finkonsens.de/elster/elsteranmeldung/lsta/v{0}";

		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range der Arbeitgebermeldung "ArbeitnehmerAnmelden"
		/// </summary>
		public const string Elo2AnAnmeldenSchemeName = @"Elo2AnAnmelden";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum der Arbeitgebermeldung "ArbeitnehmerAnmelden"
		/// </summary>
		public const string Elo2AnAnmeldenScheme = @"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAnmeldenRequest";

		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range der Arbeitgebermeldung "ArbeitnehmerAbmelden"
		/// </summary>
		public const string Elo2AnAbmeldenSchemeName = @"Elo2AnAbmelden";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum der Arbeitgebermeldung "ArbeitnehmerAbmelden"
		/// </summary>
		public const string Elo2AnAbmeldenScheme = @"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAbmeldenRequest";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range der Arbeitgebermeldung "DatenuebermittlerWechsel"
		/// </summary>
		public const string Elo2DueWechselSchemeName = @"Elo2DueWe";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum der Arbeitgebermeldung "DatenuebermittlerWechsel"
		/// </summary>
		public const string Elo2DueWechselScheme = @"http://www.elster.de/elo2/datenuebermittler/DatenuebermittlerWechselRequest";

		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range der Arbeitgebermeldung "ArbeitnehmerAnmelden"
		/// </summary>
		public const string Elo2AnAnmeldenSchemeName2015 = @"Elo2AnAnmelden2015";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum der Arbeitgebermeldung "ArbeitnehmerAnmelden"
		/// </summary>
		public const string Elo2AnAnmeldenScheme2015 = @"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAnmeldenRequest/2015";

		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range der Arbeitgebermeldung "ArbeitnehmerAbmelden"
		/// </summary>
		public const string Elo2AnAbmeldenSchemeName2015 = @"Elo2AnAbmelden2015";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum der Arbeitgebermeldung "ArbeitnehmerAbmelden"
		/// </summary>
		public const string Elo2AnAbmeldenScheme2015 = @"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAbmeldenRequest/2015";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Range der Arbeitgebermeldung "DatenuebermittlerWechsel"
		/// </summary>
		public const string Elo2DueWechselSchemeName2015 = @"Elo2DueWe2015";
		
		/// <summary>
		/// ELSTERLOHN 2 Anwendungs-Namensraum der Arbeitgebermeldung "DatenuebermittlerWechsel"
		/// </summary>
		public const string Elo2DueWechselScheme2015 = @"http://www.elster.de/elo2/datenuebermittler/DatenuebermittlerWechselRequest/2015";

		/// <summary>
		/// Namespace of the data retrieval "Datenabholung" version 3, as the adaptor stores it
		/// </summary>
		public const string DatenabholungSchemeNameV3 = @"DatAbhV3";
		/// <summary>
		/// Namespace URI that GetTaxCaseIdentifierFieldsOfElstamData binds to the DatAbhV3 prefix.
		/// GetSingleElstamDataFields relies on that binding when it falls back to the prefixed
		/// Anfrage element, so the prefix constant and this URI must stay paired.
		/// </summary>
		public const string DatenabholungSchemeV3 = @"http://finkonsens.de/elster/elsterdatenabholung/v3";
				
		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string XbrlSchemeName = @"Xbrl2003";

		/// <summary>
		/// Used ubnder others in ELSTER documents
		/// </summary>
		public const string XbrlScheme = @"http://www.xbrl.org/2003/instance";

		/// <summary>
		/// de-gcd taxonomy schema ident
		/// </summary>
		public const string DeGcdSchemeName = @"de-gcd";

		/// <summary>
		/// de-gcd taxonomy target namespace
		/// </summary>
		public const string DeGcdScheme = @"http://www.xbrl.de/taxonomies/de-gcd-2012-06-01";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatLohnsteueranmeldung = @"Lohnsteueranmeldung";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatLohnsteuerbescheinigung = @"Lohnsteuerbescheinigung";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatUmsatzsteuerVoranmeldung = @"Umsatzsteuervoranmeldung";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatDauerfristVerlaengerung = @"Dauerfristverlaengerung";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatUmsatzsteuerSvz = @"Umsatzsteuersondervorauszahlung";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatNdblckNdE50 = @"E50";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatNdblckNdE77 = @"E77";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatNdblckNdArbeitnehmerAn = @"ArbeitnehmerAnmeldenRequest";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatNdblckNdArbeitnehmerAb = @"ArbeitnehmerAbmeldenRequest";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatNdblckNdDueWechsel = @"DatenuebermittlerWechselRequest";

		/// <summary>
		/// DatenArt for XML submission
		/// </summary> 
		public const string ElsdatNdblckNdDatenabholung = @"Datenabholung";

		/// <summary>
		/// DatenArt for ELSTER UStVA XML submission
		/// </summary> 
		public const string ElsdatUstva = @"UStVA";

		/// <summary>
		/// DatenArt for ELSTER LStA XML submission
		/// </summary> 
		public const string ElsdatLsta = @"LStA";

		/// <summary>
		/// DatenArt for ELSTER LStB XML submission
		/// </summary>
		public const string ElsdatLstb = @"LStB";

		/// <summary>
		/// DatenArt for ELSTER UStDV XML submission
		/// </summary> 
		public const string ElsdatUstdv = @"UStDV";

		/// <summary>
		/// DatenArt for ELSTER EStE XML submission
		/// </summary> 
		public const string ElsdatEste = @"EStE";

		/// <summary>
		/// DatenArt for ELSTER ZM XML submission
		/// </summary> 
		public const string ElsdatZm = @"Zm";

		/// <summary>
		/// DatenArt for ELSTER E-Bilanz XML submission
		/// </summary>
		public const string ElsdatEbilanz = @"Ebilanz";

		/// <summary>
		/// DatenArt for ELSTER EuerR XML submission
		/// </summary> 
		public const string ElsdatEueR = @"EueR";

		/// <summary>
		/// DatenArt for ELSTER ELSTAM-Anmeldung XML submission
		/// </summary> 
		public const string ElsdatElstamAn = @"ElstamAn";

		/// <summary>
		/// DatenArt for ELSTER ELSTAM-Abmeldung XML submission
		/// </summary> 
		public const string ElsdatElstamAb = @"ElstamAb";


		/// <summary>
		/// DatenArt for ELSTER ELSTAM-Umbau XML submission
		/// </summary> 
		public const string ElsdatElstamUm = @"ElstamUm";

		/// <summary>
		/// DatenArt for ELSTER ELSTAM-Aenderung Liste Abholung XML submission
		/// </summary> 
		public const string ElsdatElstamAenListAbh = @"ElstamAenListAbh";

		/// <summary>
		/// UmSt E - Jahreserklärung
		/// </summary>
		public const string ElsdatUstE = @"UstE";


		#region Constants for labels of federal states

		/// <summary>
		/// These string values are the same literals, in the same order, that the switch in
		/// GetFederalTaxNr assigns as landesKennz for ids 0 through 15. A change here needs the
		/// matching change there. GetBuLaKeyFromBuLaShortString also reads two of these constants
		/// as key strings.
		/// </summary>
		public const string BadenWuerttemberg = @"28";
		public const string Bayern = @"9";
		public const string Berlin = @"11";
		public const string Brandenburg = @"30";
		public const string Bremen = @"24";
		public const string Hamburg = @"22";
		public const string Hessen = @"26";
		public const string MecklenburgVorpommern = @"40";
		public const string Niedersachsen = @"23";
		public const string NordrheinWestfalen = @"5";
		public const string RheinlandPfalz = @"27";
		public const string Saarland = @"10";
		public const string Sachsen = @"32";
		public const string SachsenAnhalt = @"31";
		public const string SchleswigHolstein = @"21";
		public const string Thüringen = @"41";

		#endregion


		/// <summary>
		/// Tries to determine thr taxtype from the given tax data.
		/// </summary>
		/// <param name="taxData">
		/// The given tax data.
		/// </param>
		/// <returns></returns>
		public ElsterTaxType GetTaxTypeFromTaxDataNode(XmlDocument taxData)
		{
			TaxCaseIdentifier ident;

			// Any failure while identifying is replaced by a new Exception whose message names
			// this method, taken from a parameterless StackFrame describing the current frame.
			// Callers therefore see a single generic exception type whatever went wrong inside the
			// chain.
			try
			{
				ident = this.GetTaxCaseIdentifierFieldsOfTaxData(taxData);
			}
			catch (Exception)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				throw new Exception(string.Format("Illegal XmlData Value in method {0}!", sf.GetMethod()));
			}

			// Only the tax type is passed on; the name, tax number, year and code gathered by the
			// chain are dropped here. Undefined is a normal result, not an error.
			return ident.ElsterTaxType;
		}

		/// <summary>
		/// Returns TaxCaseIdentifier instance with AST fields filled:
		/// ElsterTaxType, CompanyName, Year, Code, TaxNumber.
		/// If a field is not defined in data, -1 or an empty(null) string is returned.
		/// </summary>
		/// <param name="node">
		/// A node with the tax data for various types of ELSTER message.
		/// </param>
		/// <returns></returns>
		public TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfTaxData(XmlNode node)
		{
			// The node is deep-copied into a fresh document so that it becomes the document
			// element. The document overload runs root-relative queries such as
			// SelectSingleNode("Elster"), and these only match a top-level element.
			XmlDocument result = new XmlDocument();
			XmlNode importedNode = result.ImportNode(node, true);
			// AppendChild is needed because ImportNode only creates an owned copy without placing
			// it in the new document's tree.
			result.AppendChild(importedNode);
			return GetTaxCaseIdentifierFieldsOfTaxData(result);
		}

		/// <summary>
		/// Returns TaxCaseIdentifier instance with all fields filled:
		/// ElsterTaxType, CompanyName, Year, Code, TaxNumber, TaxId.
		/// If a field is not defined in data, -1 or an empty(null) string is returned.
		/// </summary>
		/// <param name="doc">
		/// A document with the tax data for various types of ELSTER message.
		/// </param>
		/// <returns></returns>
		public TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfTaxData(XmlDocument doc)
		{
			TaxCaseIdentifier ident;
			// Anmeldungssteuern returns are tried first. This stage builds a brand-new identifier,
			// so nothing from a caller flows in.
			ident = GetTaxCaseIdentifierFieldsOfAstData(doc);
			// Every stage throws on malformed data instead of returning Undefined. An error in an
			// earlier stage therefore stops the whole chain, and later stages never see that
			// document.
			if (ident.ElsterTaxType == ElsterTaxType.Undefined)
			{
				// ELSTAM request messages are tried next. Their result replaces the identifier
				// entirely and stays Undefined when none of the four request elements is present.
				ident = GetTaxCaseIdentifierFieldsOfElstamData(doc);
			}
			if (ident.ElsterTaxType == ElsterTaxType.Undefined)
			{
				// The certificate stage needs the Elster root located here, unqualified first and
				// then under V11. If neither exists, the stage is skipped and ident keeps the
				// previous stage's values.
				XmlNode nodeTaxHeader = doc.SelectSingleNode(ElsdatElster);
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				if (nodeTaxHeader == null)
				{
					nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
					string ns = ElsterSchemeNameV11 + @":";
					nodeTaxHeader = doc.SelectSingleNode(ns + ElsdatElster, nsmgr);
				}

				if (nodeTaxHeader != null)
				{
					// The state id comes from the Empfaenger text and is -1 when that text is
					// unknown. With -1, GetFederalTaxNr leaves the tax number empty unless it
					// already has 13 characters.
					long lstbFsId;
					GetBundeslandIdFromLstbRealDataNode(doc, nodeTaxHeader, out lstbFsId);
					// The identifier from the ELSTAM stage is passed in as the base, and its Code
					// and Year also drive the date and year rules inside the certificate reader.
					ident = GetTaxCaseIdentifierFieldsOfLstbData(nodeTaxHeader, doc.NameTable, lstbFsId, ident);
				}
			}

			if (ident.ElsterTaxType == ElsterTaxType.Undefined)
			{
				// Annual declarations are tried next, covering both the older
				// Jahressteuererklaerung layout and the year-versioned E50 and E77 layouts.
				ident = GetTaxCaseIdentifierFieldsOfElsterErklaerung(doc, ident);
			}

			if (ident.ElsterTaxType == ElsterTaxType.Undefined)
			{
				// The last resort is keyed on the TransferHeader DatenArt text, ZMDO or Bilanz.
				ident = GetTaxCaseIdentifierFieldsOfFurtherTaxCases(doc, ident);
			}

			// The result is still Undefined when no stage recognised the document; that case
			// raises no exception.
			return ident;
		}

		/// <summary>
		/// Returns the testmerker from the given tax data.
		/// </summary>
		/// <param name="doc">
		/// The given tax data.
		/// </param>
		/// <returns></returns>
		public string GetTestMerkerFromTaxDataNode(XmlDocument doc)
		{
			// The result stays null when the root, the TransferHeader or the Testmerker element is
			// missing.
			string testmerker = null;
			string ns = string.Empty;
			// The V11 prefix is registered only when the unqualified root is missing. ns then
			// carries that prefix into every following query, so header and marker must use the
			// same namespace as the root.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			XmlNode nodeTaxHeader = doc.SelectSingleNode(ElsdatElster);
			if (nodeTaxHeader == null)
			{
				nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
				ns = ElsterSchemeNameV11 + @":";
				nodeTaxHeader = doc.SelectSingleNode(ns + ElsdatElster, nsmgr);
			}

			if (nodeTaxHeader != null)
			{
				// TransferHeader must be a direct child of the root, and Testmerker a direct child
				// of TransferHeader.
				XmlNode nodeHeader = nodeTaxHeader.SelectSingleNode(ns + ElsdatTransferHeader, nsmgr);
				
				if (nodeHeader != null)
				{
					XmlNode nodeTestMerker = nodeHeader.SelectSingleNode(ns + ElsdatTestmerker, nsmgr);
					if (nodeTestMerker != null)
					{
						testmerker = nodeTestMerker.InnerText;
						// Empty text and the two all-zero forms are all normalised to null.
						// Callers therefore need only a null check to tell that no test marker is
						// set.
						if (testmerker == "0" || testmerker == "000000000" || string.IsNullOrEmpty(testmerker))
						{
							testmerker = null;
						}
					}
				}
			}

			return testmerker;
		}


		/// <summary>
		/// Return the 13 digit federal tax number matching to a given (classic) tax number and federal state.
		/// </summary>
		/// <param name="classicTaxNumber">
		/// A classic tax number to convert.
		/// </param>
		/// <param name="federalStateId">
		/// the federal state id matching to the tax number.
		/// </param>
		/// <returns></returns>
		public string GetFederalTaxNumber(string classicTaxNumber, long federalStateId)
		{
			FederalState fs;
			// The numeric id is converted to invariant text and parsed as a FederalState.
			// Enum.TryParse accepts any numeric text that fits the enum's underlying type, so this
			// step only rejects values that cannot be converted at all.
			if (!Enum.TryParse(Convert.ToString(federalStateId, CultureInfo.InvariantCulture), out fs))
			{
				return string.Empty;
			}

			string result = TaxNumber.GetFederalTaxNumber(classicTaxNumber, fs);
			// A null result from TaxNumber becomes an empty string, so this method returns either
			// a number or empty, never null.
			return result ?? string.Empty;
		}


		/// <summary>
		/// Return the federal tax office number part (the first 4 digits) of a federal tax number
		/// matching to a given (classic) tax number and federal state.
		/// </summary>
		/// <param name="classicTaxNumber">
		/// A classic tax number to convert.
		/// </param>
		/// <param name="federalStateId">
		/// the federal state id matching to the tax number.
		/// </param>
		/// <returns></returns>
		public string GetFederalTaxOfficeNumber(string classicTaxNumber, long federalStateId)
		{
			string federalTaxNumber = GetFederalTaxNumber(classicTaxNumber, federalStateId);
			// Any result that is not exactly 13 characters gives empty, including the empty
			// failure value from GetFederalTaxNumber. Example: 1112034567890 gives 1112.
			if (federalTaxNumber.Length == 13)
			{
				return federalTaxNumber.Substring(0, 4);
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Give back the ELSTER version which sould be used to build outgoing data.
		/// </summary>
		public string GetElsterVersion()
		{
			// This delegates to ElsterVersion on every call; nothing is stored in this class.
			return ElsterVersion.GetElsterVersion();
		}

		/// <summary>
		/// Give back the long ELSTER version which sould be used to build outgoing data.
		/// </summary>
		public string GetElsterLongVersion()
		{
			return ElsterVersion.GetElsterLongVersion();
		}

		/// <summary>
		/// Fill some dummies which are required for some taxdata types.
		/// </summary>
		/// <param name="doc">
		/// A document with incomplete XmlNodes.
		/// </param>
		/// <returns></returns>
		public XmlDocument ApplyDummiesToTaxDataNode(XmlDocument doc)
		{

			// One ticket per call is taken from local time down to the second (14 digits). It is
			// shared by every empty NutzdatenTicket in the document, and two calls within the same
			// second produce the same ticket.
			string ticket = DateTime.Now.ToString("yyyyMMddHHmmss");
			string ns = string.Empty;
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			XmlNode nodeTaxHeader = doc.SelectSingleNode(ElsdatElster);
			if (nodeTaxHeader == null)
			{
				nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
				ns = ElsterSchemeNameV11 + @":";
				nodeTaxHeader = doc.SelectSingleNode(ns + ElsdatElster, nsmgr);
			}

			if (nodeTaxHeader != null)
			{
				// Builds ./TransferHeader/DatenLieferant relative to the root, putting the V11
				// prefix before each step when the root needed it.
				string str = string.Format(CultureInfo.CurrentCulture, "./{0}{1}/{0}{2}", ns, ElsdatTransferHeader, ElsdatNdblckThDaLi);
				XmlNode node = nodeTaxHeader.SelectSingleNode(str, nsmgr);
				// Only an element that exists but is empty is filled. A missing element is not
				// created, and existing text is kept.
				if (node != null && string.IsNullOrEmpty(node.InnerText))
				{
					node.InnerText = "Test;Teststr. 1;12345;Testingen;;test@test.de";
				}

				// The .// form finds every NutzdatenHeader at any depth below the root, so a
				// document with several Nutzdatenblock entries gets each header patched.
				str = string.Format(CultureInfo.CurrentCulture, ".//{0}{1}", ns, ElsdatNdblckNutzdatenHeader);
				XmlNodeList nodeList = nodeTaxHeader.SelectNodes(str, nsmgr);
				if (nodeList != null)
				{
					// The foreach cast to XmlElement holds because the XPath selects only
					// elements.
					foreach (XmlElement elem in nodeList)
					{
						node = elem.SelectSingleNode(ns + ElsdatNdblckThDaLi, nsmgr);
						if (node != null && string.IsNullOrEmpty(node.InnerText))
						{
							node.InnerText = "Test;Teststr. 1;12345;Testingen;;test@test.de";
						}

						// Tickets follow the same rule as the supplier: only an empty, existing
						// NutzdatenTicket receives the shared timestamp.
						XmlNode nodeTicket = elem.SelectSingleNode(ns + ElsdatNdblckNdhTicket, nsmgr);
						if (nodeTicket != null && string.IsNullOrEmpty(nodeTicket.InnerText))
						{
							nodeTicket.InnerText = ticket;
						}
					}
				}
			}

			// The document passed in is modified in place; the return value is that same instance.
			return doc;
		}

		/// <summary>
		/// Returns the data supplier of the given tax data.
		/// </summary>
		/// <param name="doc">
		/// The given tax data.
		/// </param>
		/// <returns></returns>
		public string GetDatenLieferantFromTaxDataNode(XmlDocument doc)
		{
			// The result is an empty string, not null, when nothing is found, unlike
			// GetTestMerkerFromTaxDataNode.
			string dataLieferant = "";
			string ns = string.Empty;
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			XmlNode nodeTaxHeader = doc.SelectSingleNode(ElsdatElster);
			if (nodeTaxHeader == null)
			{
				nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
				ns = ElsterSchemeNameV11 + @":";
				nodeTaxHeader = doc.SelectSingleNode(ns + ElsdatElster, nsmgr);
			}

			if (nodeTaxHeader != null)
			{
				// The leading // searches the whole document regardless of the context node.
				// SelectSingleNode takes only the first NutzdatenHeader in document order, and the
				// TransferHeader's DatenLieferant is not consulted.
				XmlNode nodeHeader = nodeTaxHeader.SelectSingleNode(@"//" + ns + ElsdatNdblckNutzdatenHeader, nsmgr);
				if (nodeHeader != null)
				{
					XmlNode nodeDataLieferant = nodeHeader.SelectSingleNode(ns + ElsdatNdblckThDaLi, nsmgr);
					if (nodeDataLieferant != null)
					{
						dataLieferant = nodeDataLieferant.InnerText;
					}
				}
			}

			return dataLieferant;
		}

		/// <summary>
		/// Converts the XDocument by streaming it through an XmlReader into a new XmlDocument, then
		/// uses the XmlDocument overload. The reader is disposed once loading finishes. Unlike that
		/// overload, a null XDocument is not checked here, and calling CreateReader on it throws.
		/// </summary>
		public static string GetTaxonomyFromTaxDataNode(XDocument doc)
		{
			XmlDocument taxDoc = new XmlDocument();
			using (XmlReader xmlReader = doc.CreateReader())
			{ 
				taxDoc.Load(xmlReader); 
			}

			return GetTaxonomyFromTaxDataNode(taxDoc);
		}

		/// <summary>
		/// Maps the schemaRef of an XBRL instance inside an ELSTER document to a taxonomy version
		/// label. A null or empty document, a missing root, a missing schemaRef or an unknown
		/// schema location all give an empty string, never null.
		/// </summary>
		public static string GetTaxonomyFromTaxDataNode(XmlDocument doc)
		{
			if (doc == null || string.IsNullOrEmpty(doc.InnerXml))
			{
				return string.Empty;
			}

			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

			// The V11 prefix is registered up front because the fallback root lookup and the later
			// queries share this manager.
			nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

			// Both root lookups begin with //, so the Elster element does not have to be the
			// document element.
			XmlNode nodeTaxHeader = doc.SelectSingleNode(@"//" + ElsdatElster);
			if (nodeTaxHeader == null)
			{
				string ns = ElsterSchemeNameV11 + @":";
				nodeTaxHeader = doc.SelectSingleNode(@"//" + ns + ElsdatElster, nsmgr);
			}

			if (nodeTaxHeader == null)
			{
				return string.Empty;
			}

			// schemaRef lives in the XBRL linkbase namespace, bound here to the prefix link, and
			// the .// query finds it at any depth under the Elster root.
			nsmgr.AddNamespace(@"link", @"http://www.xbrl.org/2003/linkbase");
			nsmgr.AddNamespace(@"nasp", XbrlScheme);

			XmlNode nodeSchemaRef = nodeTaxHeader.SelectSingleNode(@".//" + @"link:" + @"schemaRef", nsmgr);
			if (nodeSchemaRef == null)
			{
				return string.Empty;
			}

			if (nodeSchemaRef.Attributes == null)
			{
				return string.Empty;
			}

			XmlAttributeCollection attrCol = nodeSchemaRef.Attributes;
			for (int index = 0; index < attrCol.Count; ++index)
			{
				// The attribute is matched by its qualified name exactly as written, so an href
				// bound to a prefix other than xlink is not recognised.
				if (attrCol.Item(index).Name == @"xlink:href")
				{
					// Each known de-gcd shell schema location maps to a fixed label; for example,
					// the first case gives 5.1. An unknown location leaves the switch, and the
					// loop checks the remaining attributes before returning empty.
					switch (attrCol.Item(index).InnerText)
					{
						case @"http://www.xbrl.de/taxonomies/de-gcd-2012-06-01/de-gcd-2012-06-01-shell.xsd":
							return @"5.1";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2013-04-30/de-gcd-2013-04-30-shell.xsd":
							return @"5.2";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2014-04-02/de-gcd-2014-04-02-shell.xsd":
							return @"5.3";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2015-04-03/de-gcd-2015-04-03-shell.xsd":
							return @"5.4";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2016-04-01/de-gcd-2016-04-01-shell.xsd":
							return @"6.0";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2017-04-01/de-gcd-2017-04-01-shell.xsd":
							return @"6.1";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2018-04-01/de-gcd-2018-04-01-shell.xsd":
							return @"6.2";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2019-04-01/de-gcd-2019-04-01-shell.xsd":
							return @"6.3";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2020-04-01/de-gcd-2020-04-01-shell.xsd":
							return @"6.4";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2021-04-14/de-gcd-2021-04-14-shell.xsd":
							return @"6.5";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2022-05-02/de-gcd-2022-05-02-shell.xsd":
							return @"6.6";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2023-04-01/de-gcd-2023-04-01-shell.xsd":
							return @"6.7";
						case @"http://www.xbrl.de/taxonomies/de-gcd-2024-04-01/de-gcd-2024-04-01-shell.xsd":
							return @"6.8";
					}
				}
			}

			return string.Empty;
		}

		#region AST data

		/// <summary>
		/// Recognises Anmeldungssteuern submissions. It finds the declaration under Nutzdaten, sets
		/// the tax type from its version or art attribute, then reads the company name and, through
		/// the matching Steuerfall child, the year, period code and tax number.
		/// </summary>
		private static TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfAstData(XmlDocument taxData)
		{
			try
			{
				TaxCaseIdentifier ident = new TaxCaseIdentifier();

				string ns = string.Empty;

				// get root nodes for filling tax case identifier of current xml node
				XmlDocument doc = new XmlDocument();
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

				// The root is tried unqualified first. Only if it is absent is the V11 prefix
				// registered, and ns then carries that prefix through the fixed path
				// DatenTeil/Nutzdatenblock/Nutzdaten.
				XmlNode nodeTaxHeader = taxData.SelectSingleNode(ElsdatElster);
				if (nodeTaxHeader == null)
				{
					nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
					ns = ElsterSchemeNameV11 + @":";
					nodeTaxHeader = taxData.SelectSingleNode(ns + ElsdatElster, nsmgr);
				}

				if (nodeTaxHeader != null)
				{
					XmlNode nodeRealData = nodeTaxHeader.SelectSingleNode(ns + ElsdatElstDatenteil, nsmgr);
					if (nodeRealData != null)
					{
						XmlNode nodeNzDaten = nodeRealData.SelectSingleNode(ns + ElsdatNutzdatenblock, nsmgr);
						if (nodeNzDaten != null)
						{
							XmlNode nodeNutzdaten = nodeNzDaten.SelectSingleNode(ns + ElsdatNdblckNutzdaten, nsmgr);
							if (nodeNutzdaten != null)
							{
								string ns2 = ns;
								// ns2 tracks the prefix under which Anmeldungssteuern was found.
								// It starts as the root's prefix and is replaced by a
								// year-versioned prefix when a probe below matches.
								XmlNode nodeAstDecl = nodeNutzdaten.SelectSingleNode(ns + ElsdatNdblckNdAnmeldest, nsmgr);
								// Newer UStVA namespaces
								if (nodeAstDecl == null)
								{
									// Probes UStVA namespaces from next year down to 2021,
									// stopping at the first match. When the clock year is 2025, it
									// tries Ustva2026, Ustva2025 and so on down to Ustva2021. With
									// no match, ns2 is left at the last prefix tried.
									int currentYear = DateTime.Now.Year + 1; // Current year plus one year forthreshold for foreseeable upcoming namespaces
									for (int year = currentYear; year >= 2021; --year) // from minimal valid version 2021 versions downwards
									{
										string nsNew = string.Format(ElsterSchemeContentUstvaTemplate, year.ToString("d4"));
										string nsRootNameNew = string.Format(ElsterSchemeNameUstvaTemplate, year.ToString("d4"));
										ns2 = nsRootNameNew + @":";
										// Each probed prefix stays registered in nsmgr after the
										// loop, so later queries in this method can still resolve
										// it.
										nsmgr.AddNamespace(nsRootNameNew, nsNew);
										nodeAstDecl = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdAnmeldest, nsmgr);
										if (nodeAstDecl != null)
										{
											break;
										}
									}
								}

								// Newer LStA namespaces
								if (nodeAstDecl == null)
								{
									// Runs the same downward probe over the LStA namespaces (Lsta
									// plus a four-digit year), only when no UStVA version matched.
									int currentYear = DateTime.Now.Year + 1; // Current year plus one year forthreshold for foreseeable upcoming namespaces
									for (int year = currentYear; year >= 2021; --year) // from minimal valid version 2021 versions downwards
									{
										string nsNew = string.Format(ElsterSchemeContentLstaTemplate, year.ToString("d4"));
										string nsRootNameNew = string.Format(ElsterSchemeNameLstaTemplate, year.ToString("d4"));
										ns2 = nsRootNameNew + @":";
										nsmgr.AddNamespace(nsRootNameNew, nsNew);
										nodeAstDecl = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdAnmeldest, nsmgr);
										if (nodeAstDecl != null)
										{
											break;
										}
									}
								}

								if (nodeAstDecl != null)
								{	
									if (nodeAstDecl.Attributes != null)
									{
										// Without a version attribute, the type is left unset
										// here. The identifier then stays Undefined even though an
										// Anmeldungssteuern element exists, and the chain moves on
										// to the next recognizer.
										XmlAttribute attribVersion = nodeAstDecl.Attributes[@"version"];
										if (attribVersion != null)
										{
											int attribVersionValue;
											if (int.TryParse(attribVersion.InnerText, out attribVersionValue))
											{
												// A version between 2021 and 2100 marks the newer
												// layout. The type comes from which probe matched: a
												// prefix containing Ustva20 means UStVA, anything
												// else means LStA. ns then switches to that prefix
												// for all later lookups.
												if (attribVersionValue >= 2021 && attribVersionValue <= 2100)
												{
													ident.ElsterTaxType = GetTaxTypeFromTaxTypeString(ns2.Contains(ElsterSchemeNameUstva20Root) ? ElsdatUstva : ElsdatLsta);
													ns = ns2; // attach definitive namspace
												}
												else
												{
													// Outside that range, or when version is not an
													// integer, the art attribute decides. If art is
													// absent, GetNamedItem returns null and the
													// InnerText access throws, which the catch below
													// turns into the generic exception.
													ident.ElsterTaxType = GetTaxTypeFromTaxTypeString(nodeAstDecl.Attributes.GetNamedItem(@"art").InnerText);
												}
											}
											else
											{
												ident.ElsterTaxType = GetTaxTypeFromTaxTypeString(nodeAstDecl.Attributes.GetNamedItem(@"art").InnerText);
											}
										}
									}

									// The literal DatenLieferant has the same value as
									// ElsdatNdblckNdAnmStDaLi. Its Name child supplies the company
									// name.
									XmlNode nodeTmp = nodeAstDecl.SelectSingleNode(ns + "DatenLieferant", nsmgr);
									if (nodeTmp != null)
									{
										XmlNode node = nodeTmp.SelectSingleNode(ns + "Name", nsmgr);
										if (node != null)
										{
											ident.CompanyName = node.InnerText;
										}
									}

									// Steuerfall decides which child carries Jahr, Zeitraum and
									// Steuernummer. A LohnsteueranmeldungSession looks only at
									// Lohnsteueranmeldung; any other type tries
									// Umsatzsteuervoranmeldung, then Dauerfristverlaengerung, then
									// Umsatzsteuersondervorauszahlung.
									XmlNode nodeSteuerfall = nodeAstDecl.SelectSingleNode(ns + ElsdatNdblckNdSteuerfall, nsmgr);
									if (nodeSteuerfall != null)
									{
										if (ident.ElsterTaxType == ElsterTaxType.LohnsteueranmeldungSession)
										{
											XmlNode nodeSteuerfallart = nodeSteuerfall.SelectSingleNode(ns + ElsdatLohnsteueranmeldung, nsmgr);
											if (nodeSteuerfallart != null)
											{
												ident = GetIdentifierFieldsOfAstTaxCase(nodeSteuerfallart, nsmgr, ns, ident);
											}
										}
										else
										{
											XmlNode nodeSteuerfallart = nodeSteuerfall.SelectSingleNode(ns + ElsdatUmsatzsteuerVoranmeldung, nsmgr);
											if (nodeSteuerfallart != null)
											{
												ident = GetIdentifierFieldsOfAstTaxCase(nodeSteuerfallart, nsmgr, ns, ident);
											}
											else
											{
												// This lookup and the next start with //, so they
												// match the element anywhere in the document, not
												// only under Steuerfall. A match overrides the tax
												// type with DauerfristverlaengerungSVz, whatever the
												// version or art attribute said.
												nodeSteuerfallart = nodeAstDecl.SelectSingleNode(@"//" + ns + ElsdatDauerfristVerlaengerung, nsmgr);
												if (nodeSteuerfallart != null)
												{
													ident = GetIdentifierFieldsOfAstTaxCase(nodeSteuerfallart, nsmgr, ns, ident);
													ident.ElsterTaxType = ElsterTaxType.DauerfristverlaengerungSVz;
												}
												else
												{
													nodeSteuerfallart = nodeAstDecl.SelectSingleNode(@"//" + ns + ElsdatUmsatzsteuerSvz, nsmgr);
													if (nodeSteuerfallart != null)
													{
														ident = GetIdentifierFieldsOfAstTaxCase(nodeSteuerfallart, nsmgr, ns, ident);
														ident.ElsterTaxType = ElsterTaxType.DauerfristverlaengerungSVz;
													}
												}
											}
										}

										// When Code is still -1 after the Steuerfall child was
										// read, for example because there was no Zeitraum, it is
										// set to 19. A Zeitraum that fails to parse leaves 0
										// instead, and that 0 is kept.
										if (ident.Code == -1)
										{
											ident.Code = 19;
										}
									}
								}
							}
						}
					}
				}
	
				// An Anmeldungssteuern element without a usable type still returns its partial
				// fields, but the chain discards them because the ELSTAM stage builds a fresh
				// identifier.
				return ident;
			}
			catch (Exception)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				throw new Exception(string.Format("Illegal XmlData Value in method {0}!", sf.GetMethod()));
			}
		}
		#endregion

		#region Elstam data

		/// <summary>
		/// Recognises the ELSTAM messages ArbeitnehmerAnmeldenRequest, ArbeitnehmerAbmeldenRequest,
		/// DatenuebermittlerWechselRequest and Datenabholung by which element sits under Nutzdaten.
		/// It sets the matching type, seeds Year and Code from today's date for the first three,
		/// then lets GetSingleElstamDataFields read the message's own values.
		/// </summary>
		private static TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfElstamData(XmlDocument taxData)
		{			
			try
			{
				TaxCaseIdentifier ident = new TaxCaseIdentifier();

				// get root nodes for filling tax case identifier of current xml node
				string ns = "";
				// Unlike the Anmeldungssteuern recognizer, the root and its V11 fallback are
				// searched anywhere in the document with //. The children below are still taken as
				// direct children.
				XmlNode nodeTaxHeader = taxData.SelectSingleNode(ns + "//" + ElsdatElster);
				XmlDocument doc = new XmlDocument();
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				if (nodeTaxHeader == null)
				{
					nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
					ns = ElsterSchemeNameV11 + @":";
					nodeTaxHeader = taxData.SelectSingleNode(@"//" + ns + ElsdatElster, nsmgr);
				}

				if (nodeTaxHeader != null)
				{
					XmlNode nodeRealData = nodeTaxHeader.SelectSingleNode(ns + ElsdatElstDatenteil, nsmgr);
					if (nodeRealData != null)
					{
						XmlNode nodeNzDaten = nodeRealData.SelectSingleNode(ns + ElsdatNutzdatenblock, nsmgr);
						if (nodeNzDaten != null)
						{
							XmlNode nodeNutzdaten = nodeNzDaten.SelectSingleNode(ns + ElsdatNdblckNutzdaten, nsmgr);
							if (nodeNutzdaten != null)
							{
								// Extend list of possible namespaces

								// Namespaces for special case 'Meldungsarchiv'
								nsmgr.AddNamespace(Elsterlohn2SchemeName, Elsterlohn2Scheme);

								// Namespaces for special case 'Arbeitnehmer an/ab/dw' with other root namespaces
								nsmgr.AddNamespace(Elo2AnAnmeldenSchemeName, Elo2AnAnmeldenScheme);
								nsmgr.AddNamespace(Elo2AnAbmeldenSchemeName, Elo2AnAbmeldenScheme);
								nsmgr.AddNamespace(Elo2DueWechselSchemeName, Elo2DueWechselScheme);

								nsmgr.AddNamespace(Elo2AnAnmeldenSchemeName2015, Elo2AnAnmeldenScheme2015);
								nsmgr.AddNamespace(Elo2AnAbmeldenSchemeName2015, Elo2AnAbmeldenScheme2015);
								nsmgr.AddNamespace(Elo2DueWechselSchemeName2015, Elo2DueWechselScheme2015);
								nsmgr.AddNamespace(DatenabholungSchemeNameV3, DatenabholungSchemeV3);

								// Each request element can be found in three namespaces: the
								// shared elsterlohn2 one, its own request namespace, and that
								// namespace's 2015 variant. All are registered before probing.
								string ns2 = Elsterlohn2SchemeName + @":";
								string ns2AnAnmelden = Elo2AnAnmeldenSchemeName + @":";
								string ns2AnAbmelden = Elo2AnAbmeldenSchemeName + @":";
								string ns2DueWechsel = Elo2DueWechselSchemeName + @":";

								string ns2AnAnmelden2015 = Elo2AnAnmeldenSchemeName2015 + @":";
								string ns2AnAbmelden2015 = Elo2AnAbmeldenSchemeName2015 + @":";
								string ns2DueWechsel2015 = Elo2DueWechselSchemeName2015 + @":";

								// The probe order per request kind is the shared elsterlohn2
								// namespace, then the request-specific namespace, then its 2015
								// form; the first hit wins.
								XmlNode nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdArbeitnehmerAn, nsmgr);
								if (nodeNutzdatenArt == null)
								{
									nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2AnAnmelden + ElsdatNdblckNdArbeitnehmerAn, nsmgr);
									if (nodeNutzdatenArt == null)
									{
										nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2AnAnmelden2015 + ElsdatNdblckNdArbeitnehmerAn, nsmgr);
									}
								}

								if (nodeNutzdatenArt != null)
								{
									ident.ElsterTaxType = ElsterTaxType.ElstamAn;
									ident.Year = DateTime.Today.Year;
									// The provisional code packs today's date as day*1000000 +
									// month*10000 + year; day 7 and month 3 give 7030000 plus the
									// four-digit year. GetSingleElstamDataFields replaces Year and
									// Code whenever the message carries its date attribute, with
									// -1 when that date is not usable.
									ident.Code = DateTime.Today.Day * 1000000 + DateTime.Today.Month * 10000 + DateTime.Today.Year;
								}
								else
								{
									nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdArbeitnehmerAb, nsmgr);
									if (nodeNutzdatenArt == null)
									{
										nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2AnAbmelden + ElsdatNdblckNdArbeitnehmerAb, nsmgr);
										if (nodeNutzdatenArt == null)
										{
											nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2AnAbmelden2015 + ElsdatNdblckNdArbeitnehmerAb, nsmgr);
										}
									}

									if (nodeNutzdatenArt != null)
									{
										// Same provisional date packing as for the registration
										// request.
										ident.ElsterTaxType = ElsterTaxType.ElstamAb;
										ident.Year = DateTime.Today.Year;
										ident.Code = DateTime.Today.Day * 1000000 + DateTime.Today.Month * 10000 + DateTime.Today.Year;
									}
									else
									{										
										nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdDueWechsel, nsmgr);
										if (nodeNutzdatenArt == null)
										{
											nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2DueWechsel + ElsdatNdblckNdDueWechsel, nsmgr);
											if (nodeNutzdatenArt == null)
											{
												nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns2DueWechsel2015 + ElsdatNdblckNdDueWechsel, nsmgr);
											}
										}

										if (nodeNutzdatenArt != null)
										{
											// Same provisional date packing; for ElstamUm the
											// refDatumAG attribute can replace it later.
											ident.ElsterTaxType = ElsterTaxType.ElstamUm;
											ident.Year = DateTime.Today.Year;
											ident.Code = DateTime.Today.Day * 1000000 + DateTime.Today.Month * 10000 + DateTime.Today.Year;
										}
										else
										{
											// Data retrieval uses the document's own prefix or the
											// Datenabholung V3 one and gets no year or code here.
											// These are set in GetSingleElstamDataFields.
											nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(ns + ElsdatNdblckNdDatenabholung, nsmgr);
											if (nodeNutzdatenArt == null)
											{
												nodeNutzdatenArt = nodeNutzdaten.SelectSingleNode(DatenabholungSchemeNameV3 + @":" + ElsdatNdblckNdDatenabholung, nsmgr);
											}
											if (nodeNutzdatenArt != null)
											{
												// No Year or Code is seeded for this type; both are
												// fixed later in GetSingleElstamDataFields.
												ident.ElsterTaxType = ElsterTaxType.ElstamAenListAbh;
											}
										}
									}
								}

								// nodeNutzdatenArt is non-null only if one of the four branches
								// matched, so detail fields are read only for recognised messages.
								if (nodeNutzdatenArt != null)
								{
									ident =
										GetSingleElstamDataFields(nodeNutzdatenArt, nsmgr, ident);
								}
							}
						}
					}
				}

				return ident;
			}
			catch (Exception ex)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				// Unlike the other recognizers, this message includes the caught exception's text
				// as well as the method name.
				throw new Exception(string.Format("Illegal XmlData Value in method {0}: {1}!", sf.GetMethod(), ex));
			}
		}
		#endregion

		#region Lstb data

		/// <summary>
		/// Reads the Empfaenger text and converts its two-letter code to a state id from 0 to 15,
		/// or -1 when the code is missing or unknown. The // path searches the whole document,
		/// whatever node is passed as context.
		/// </summary>
		private static void GetBundeslandIdFromLstbRealDataNode(XmlDocument doc, XmlNode nodeRealData, out long bundesLandId)
		{
			string buLaShortString = XmlUtils.GetStringFromChildNode(nodeRealData, @"//Empfaenger");
			string buLaKey;
			// XmlUtils is asked for the unqualified element first. Only an empty result triggers a
			// second attempt with the V11 prefix, using a manager over the document's own name
			// table.
			if (buLaShortString == string.Empty)
			{
				// try with name space
				string strBuLaNaSp = ElsterSchemeNameV11 + @":";
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
				XmlNode node = nodeRealData.SelectSingleNode(@"//" + strBuLaNaSp + ElsdatNdblckNdhEmpfaenger, nsmgr);
				if (node != null)
				{
					buLaShortString = node.InnerText;
				}
			}

			GetBuLaKeyFromBuLaShortString(buLaShortString, out buLaKey, out bundesLandId);
		}

		/// <summary>
		/// Recognises Lohnsteuerbescheinigung certificates. It starts from a copy of ident, finds
		/// the certificate elements by probing payroll namespaces, and overwrites the fields for
		/// each certificate in turn, so with several certificates the last one that has a value
		/// wins.
		/// </summary>
		private static TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfLstbData(XmlNode taxData, XmlNameTable nameTable, long bundesLandId, TaxCaseIdentifier ident)
		{
			try
			{
				TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

				if (taxData == null)
				{
					return result;
				}

				string ns = "";
				// Every lookup in this method starts with //, so it searches the whole document
				// from its root; taxData only has to belong to that document.
				XmlNode nodeRealData = taxData.SelectSingleNode(@"//" + ns + ElsdatElstDatenteil);
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(nameTable);
				if (nodeRealData == null)
				{
					nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
					ns = ElsterSchemeNameV11 + @":";
					nodeRealData = taxData.SelectSingleNode(@"//" + ns + ElsdatElstDatenteil, nsmgr);
				}

				if (nodeRealData != null)
				{
					XmlNode nodeNzDaten = nodeRealData.SelectSingleNode(@"//" + ns + ElsdatNutzdatenblock, nsmgr);
					if (nodeNzDaten != null)
					{
						XmlNode nodeNutzdaten = nodeNzDaten.SelectSingleNode(@"//" + ns + ElsdatNdblckNutzdaten, nsmgr);
						if (nodeNutzdaten != null)
						{
							// The first attempt uses whatever prefix located DatenTeil, either
							// none or V11.
							XmlNodeList nodeLohnsteuerbescheinigung = nodeNutzdaten.SelectNodes(@"//" + ns + ElsdatLohnsteuerbescheinigung, nsmgr);
							if (nodeLohnsteuerbescheinigung == null || nodeLohnsteuerbescheinigung.Count == 0)
							{
								int minMonatKey = 22;
								// The newer namespaces are probed from a two-digit key down to 22.
								// The key is the clock year minus 1999, held between 22 and 50,
								// and each key is tried with month parts 1 and 2. Key 26 with
								// month 1 gives the prefix elsterlohn2601, bound to the template
								// filled with 202601.
								int monatKey = Math.Max(minMonatKey, Math.Min(DateTime.Now.Year - 1999, 50));
								for (int monatKeyCounter = monatKey; monatKeyCounter >= 22; monatKeyCounter--)
								{
									for (int monat = 1; monat <= 2; monat++)
									{
										int datEntw = 100 * monatKeyCounter + monat;
										ns = ElsterSchemeNameLstbDeprecated + datEntw.ToString("d4") + @":";
										string metaVersion = string.Format(ElsterSchemeContentLstbTemplate, (2000 + monatKeyCounter).ToString("d4") + monat.ToString("d2"));
										nsmgr.AddNamespace(ElsterSchemeNameLstbDeprecated + datEntw.ToString("d4"), metaVersion);
										nodeLohnsteuerbescheinigung = nodeNutzdaten.SelectNodes(@"//" + ns + ElsdatLohnsteuerbescheinigung, nsmgr);
										if (nodeLohnsteuerbescheinigung != null && nodeLohnsteuerbescheinigung.Count > 0)
										{
											break;
										}
									}

									// The inner break only leaves the month loop. This repeated
									// check ends the key loop too, leaving ns at the prefix that
									// matched, which all child lookups below use.
									if (nodeLohnsteuerbescheinigung != null && nodeLohnsteuerbescheinigung.Count > 0)
									{
										break;
									}
								}
							}

							// Fallback for older lohnsteuerbescheinigung namespaces
							if (nodeLohnsteuerbescheinigung == null || nodeLohnsteuerbescheinigung.Count == 0)
							{
								// This fallback probes keys down to 10 with the same prefix names,
								// but fills the older template with a hyphenated year and month,
								// for example 2026-01.
								int minMonatKey = 10;
								int monatKey = Math.Max(minMonatKey, Math.Min(DateTime.Now.Year - 1999, 50));
								for (int monatKeyCounter = monatKey; monatKeyCounter >= 10; monatKeyCounter--)
								{
									for (int monat = 1; monat <= 2; monat++)
									{
										int datEntw = 100 * monatKeyCounter + monat;
										ns = ElsterSchemeNameLstbDeprecated + datEntw.ToString("d4") + @":";
										string metaVersion = string.Format(ElsterSchemeContentLstbTemplateDeprecated, (2000 + monatKeyCounter).ToString("d4") + @"-" + monat.ToString("d2"));
										nsmgr.AddNamespace(ElsterSchemeNameLstbDeprecated + datEntw.ToString("d4"), metaVersion);
										nodeLohnsteuerbescheinigung = nodeNutzdaten.SelectNodes(@"//" + ns + ElsdatLohnsteuerbescheinigung, nsmgr);
										if (nodeLohnsteuerbescheinigung != null && nodeLohnsteuerbescheinigung.Count > 0)
										{
											break;
										}
									}

									if (nodeLohnsteuerbescheinigung != null && nodeLohnsteuerbescheinigung.Count > 0)
									{
										break;
									}
								}
							}

							// With no certificate found in any namespace, result is just the copy
							// of ident.
							if (nodeLohnsteuerbescheinigung != null && nodeLohnsteuerbescheinigung.Count > 0)
							{
								for (int i = 0; i < nodeLohnsteuerbescheinigung.Count; i++)
								{
									XmlNode node = nodeLohnsteuerbescheinigung.Item(i);
									if (node != null)
									{
										// Only a certificate that has Besteuerungsgrundlagen sets
										// the type. Dauer is still read for certificates without
										// it.
										XmlNode nodeBestgrundlagen = node.SelectSingleNode(ns + ElsdatNdblckNdBestgrundlagen, nsmgr);
										if (nodeBestgrundlagen != null)
										{
											result.ElsterTaxType = ElsterTaxType.Lohnsteuerbescheinigung;

											XmlNode nodeArbeitgeber = nodeBestgrundlagen.SelectSingleNode(ns + ElsdatNdblckNdArbeitgeber, nsmgr);
											if (nodeArbeitgeber != null)
											{
												XmlNode nodeArbGName = nodeArbeitgeber.SelectSingleNode(ns + ElsdatNdblckNdArbgname, nsmgr);
												if (nodeArbGName != null)
												{
													result.CompanyName = nodeArbGName.InnerText;
												}
												string classicTaxNr = "";
												XmlNode nodeArbGStNr = nodeArbeitgeber.SelectSingleNode(ns + ElsdatNdblckNdArbgStNr, nsmgr);
												if (nodeArbGStNr != null)
												{
													classicTaxNr = nodeArbGStNr.InnerText;
												}

												string federalTaxNr = string.Empty;
												// The ArbGStNr value is expanded using the state id
												// from Empfaenger. A 13-character value is taken as
												// is, while empty text or an unknown state (-1)
												// gives an empty TaxNr.
												GetFederalTaxNr(classicTaxNr, bundesLandId, ref federalTaxNr);
												result.TaxNr = federalTaxNr;
											}
										}

										XmlNode nodeDauer = node.SelectSingleNode(ns + ElsdatNdblckNdDauer, nsmgr);
										if (nodeDauer != null)
										{
											XmlNode nodeAnfang = nodeDauer.SelectSingleNode(ns + ElsdatNdblckNdAnfang, nsmgr);
											if (nodeAnfang != null)
											{
												// codeSpecimen is the low four digits of the
												// incoming code, ident.Code minus its ten-thousands
												// part; 1013112 gives 3112. A code of -1 stays -1,
												// which turns the date adjustment into a no-op.
												int codeSpecimen = ident.Code - 10000 * (int)Math.Truncate((double)ident.Code / 10000.0);
												string codeBegin = nodeAnfang.InnerText;
												// The ddmm start text is replaced by the specimen
												// when the specimen falls earlier in the calendar.
												// The end text below is replaced when the specimen
												// falls later.
												GetLowerDateCode(ref codeBegin, codeSpecimen);
												string codeEnd = "";
												XmlNode nodeEnde = nodeDauer.SelectSingleNode(ns + ElsdatNdblckNdEnde, nsmgr);
												if (nodeEnde != null)
												{
													codeEnd = nodeEnde.InnerText;
													codeSpecimen = ident.Code - 10000 * (int)Math.Truncate((double)ident.Code / 10000.0);
													GetHigherDateCode(ref codeEnd, codeSpecimen);
												}

												// Both parts must have four characters to form a
												// code. Begin 0101 and end 3112 give 101*10000 +
												// 3112 = 1013112; a non-numeric part parses to 0.
												if (codeBegin.Length == 4 && codeEnd.Length == 4)
												{
													int beginCode;
													int.TryParse(codeBegin, out beginCode);
													int endCode;
													int.TryParse(codeEnd, out endCode);
													result.Code = (beginCode * 10000) + endCode;
												}
											}

											XmlAttributeCollection attrColl = nodeDauer.Attributes;
											if (attrColl != null && attrColl.GetNamedItem(@"jahr") != null)
											{
												int year;
												int.TryParse(attrColl.GetNamedItem(@"jahr").InnerText, out year);
												// The jahr attribute is accepted only from 2006 on
												// and only when it is greater than the incoming
												// identifier's year. Non-numeric text parses to 0
												// and is therefore rejected.
												if (year >= 2006 && year > ident.Year)
												{
													result.Year = year;
												}
											}
										}
									}
								}
							}
						}
					}
				}

				return result;
			}
			catch (Exception)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				throw new Exception(string.Format("Illegal XmlData Value in method {0}!", sf.GetMethod()));
			}
		}
		#endregion

		#region Elster Erklärungen
		/// <summary>
		/// Recognises annual declarations. An unqualified or V11 Jahressteuererklaerung goes to the
		/// older field reader. Otherwise E50 is probed in the Uste namespaces and then E77 in the
		/// Euer namespaces, and a match goes to the newer field reader.
		/// </summary>
		private static TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfElsterErklaerung(XmlDocument taxData, TaxCaseIdentifier ident)
		{
			try
			{
				TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

				if (taxData == null)
				{
					return result;
				}

				string ns = "";
				// The root is looked up only as a top-level element, unqualified first and then
				// under V11, as in the Anmeldungssteuern recognizer.
				XmlNode nodeTaxHeader = taxData.SelectSingleNode(ns + ElsdatElster);
				XmlDocument doc = new XmlDocument();
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				if (nodeTaxHeader == null)
				{
					nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
					ns = ElsterSchemeNameV11 + @":";
					nodeTaxHeader = taxData.SelectSingleNode(ns + ElsdatElster, nsmgr);
				}

				if (nodeTaxHeader != null)
				{
					XmlNode nodeRealData = nodeTaxHeader.SelectSingleNode(ns + ElsdatElstDatenteil, nsmgr);
					if (nodeRealData != null)
					{
						XmlNode nodeNzDaten = nodeRealData.SelectSingleNode(ns + ElsdatNutzdatenblock, nsmgr);
						if (nodeNzDaten != null)
						{
							XmlNode nodeNutzdaten = nodeNzDaten.SelectSingleNode(ns + ElsdatNdblckNutzdaten, nsmgr);
							if (nodeNutzdaten != null)
							{
								XmlNode nodeJahressteuererklaerung = nodeNutzdaten.SelectSingleNode(ns + ElsdatNdblckNdJste, nsmgr);
								if (nodeJahressteuererklaerung != null)
								{
									// The older reader receives ident rather than result; both
									// hold the same values at this point.
									result = GetSingleDeprecatedElsterErklaerungDataFields(nodeJahressteuererklaerung, nsmgr, ident);
								}
								else
								{
									string ns2 = ns;
									XmlNode nodeJahressteuererklaerungNew = null;
									int currentYear = DateTime.Now.Year + 1;
									// Uses the same next-year-down-to-2021 probe as the
									// Anmeldungssteuern recognizer, over the Uste namespaces.
									for (int year = currentYear; year >= 2021; --year)
									{
										string nsNew = string.Format(ElsterSchemeContentUsteTemplate, year.ToString("d4"));
										string nsRootNameNew = string.Format(ElsterSchemeNameUsteTemplate, year.ToString("d4"));
										ns2 = nsRootNameNew + @":";
										nsmgr.AddNamespace(nsRootNameNew, nsNew);
										nodeJahressteuererklaerungNew = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdE50, nsmgr);
										if (nodeJahressteuererklaerungNew != null)
										{
											break;
										}
									}

									if (nodeJahressteuererklaerungNew != null)
									{
										result = GetSingleElsterErklaerungDataFields(nodeJahressteuererklaerungNew, nsmgr, ident);
									}
									
									// E77 is tried only when no E50 element matched in any Uste
									// namespace.
									if (nodeJahressteuererklaerungNew == null)
									{
										XmlNode nodeEstErklaerung = null;
										currentYear = DateTime.Now.Year + 1;
										for (int year = currentYear; year >= 2021; --year)
										{
											string nsNew = string.Format(ElsterSchemeContentEuerTemplate, year.ToString("d4"));
											string nsRootNameNew = string.Format(ElsterSchemeNameEuerTemplate, year.ToString("d4"));
											ns2 = nsRootNameNew + @":";
											nsmgr.AddNamespace(nsRootNameNew, nsNew);
											nodeEstErklaerung = nodeNutzdaten.SelectSingleNode(ns2 + ElsdatNdblckNdE77, nsmgr);
											if (nodeEstErklaerung != null)
											{
												result = GetSingleElsterErklaerungDataFields(nodeEstErklaerung, nsmgr, ident);
											}
										}
									}
								} 
							}
						}
					}
				}

				return result;
			}
			catch (Exception)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				throw new Exception(string.Format("Illegal XmlData Value in method {0}!", sf.GetMethod()));
			}
		}
		#endregion

		#region Additional declarations

		/// <summary>
		/// Handles the remaining formats, chosen by the TransferHeader DatenArt text. ZMDO reads
		/// the quarter code, year and company name from the zm tree. Bilanz reads the period year,
		/// company name, ST13 tax number and STID from the embedded XBRL instance. The type is set
		/// as soon as DatenArt matches, even if the data tree is missing.
		/// </summary>
		private static TaxCaseIdentifier GetTaxCaseIdentifierFieldsOfFurtherTaxCases(XmlDocument taxData, TaxCaseIdentifier ident)
		{
			try
			{
				TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

				if (taxData == null)
				{
					return result;
				}

				string ns = "";
				XmlNode nodeTaxHeader = taxData.SelectSingleNode(ns + ElsdatElster);
				XmlDocument doc = new XmlDocument();
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				if (nodeTaxHeader == null)
				{
					nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
					ns = ElsterSchemeNameV11 + @":";
					nodeTaxHeader = taxData.SelectSingleNode(ns + ElsdatElster, nsmgr);
				}

				if (nodeTaxHeader != null)
				{
					XmlNode nodeHeader = nodeTaxHeader.SelectSingleNode(ns + ElsdatTransferHeader, nsmgr);
					if (nodeHeader != null)
					{
						XmlNode nodeDatenArt = nodeHeader.SelectSingleNode(ns + ElsdatDatenArt, nsmgr);
						if (nodeDatenArt != null)
						{
							#region ZM letzter Stand
							// The comparison is ordinal and case-sensitive. ZMDO and Bilanz
							// exclude each other, so at most one region runs.
							if (nodeDatenArt.InnerText.Equals("ZMDO"))
							{
								result.ElsterTaxType = ElsterTaxType.ZusammenfassendeMeldung;
								XmlNode nodeRealData = nodeTaxHeader.SelectSingleNode(ns + ElsdatElstDatenteil, nsmgr);
								if (nodeRealData != null)
								{
									XmlNode nodeNzDaten = nodeRealData.SelectSingleNode(ns + ElsdatNutzdatenblock, nsmgr);
									if (nodeNzDaten != null)
									{
										XmlNode nodeNutzdaten = nodeNzDaten.SelectSingleNode(ns + ElsdatNdblckNutzdaten, nsmgr);
										if (nodeNutzdaten != null)
										{
											// The zm subtree uses lower-case element names, each
											// looked up as a direct child with the root's prefix.
											XmlNode nodeZm = nodeNutzdaten.SelectSingleNode(ns + @"zm", nsmgr);
											if (nodeZm != null)
											{
												XmlNode nodeUnternehmer = nodeZm.SelectSingleNode(ns + @"unternehmer", nsmgr);
												if (nodeUnternehmer != null)
												{
													XmlNode nodeZmzeilen = nodeUnternehmer.SelectSingleNode(ns + @"zm-zeilen", nsmgr);
													XmlNode nodeMzr  = null;
													if (nodeZmzeilen != null)
													{
														nodeMzr = nodeZmzeilen.SelectSingleNode(ns + @"mzr", nsmgr);
														if (nodeMzr != null)
														{
															XmlNode nodeQuartal = nodeMzr.SelectSingleNode(ns + @"quart", nsmgr);
															if (nodeQuartal != null)
															{
																int result2;
																// quart is translated into the period code. Values
																// 1–4 and 11–14 get 40 added (3 becomes 43, 12
																// becomes 52), 5 becomes 19, 21–32 get 20 subtracted
																// (25 becomes 5), and anything else, including
																// non-numeric text, becomes -1.
																if (!int.TryParse(nodeQuartal.InnerText, out result2))
																{
																	result.Code = -1;
																}
																else
																{
																	result.Code = result2;
																	switch (result.Code)
																	{
																		case 1:
																		case 2:
																		case 3:
																		case 4:
																			result.Code += 40;
																			break;
																		case 5:
																			result.Code = 19;
																			break;
																		case 11:
																		case 12:
																		case 13:
																		case 14:
																			result.Code += 40;
																			break;
																		case 21:
																		case 22:
																		case 23:
																		case 24:
																		case 25:
																		case 26:
																		case 27:
																		case 28:
																		case 29:
																		case 30:
																		case 31:
																		case 32:
																			result.Code -= 20;
																			break;
																		default:
																			result.Code = -1;
																			break;
																	}
																}
															}

															// jahr is read only when mzr exists. Non-numeric
															// text gives -1, and a missing element leaves the
															// incoming year.
															XmlNode nodeJahr = nodeMzr.SelectSingleNode(ns + @"jahr", nsmgr);
															if (nodeJahr != null)
															{
																int result2;
																if (!int.TryParse(nodeJahr.InnerText, out result2))
																{
																	result.Year = -1;
																}
																else
																{
																	result.Year = result2;
																}
															}
														}
													}

													// anschrift is read even when zm-zeilen or mzr is
													// missing.
													XmlNode nodeAnschr = nodeUnternehmer.SelectSingleNode(ns + @"anschrift", nsmgr);
													if (nodeAnschr != null)
													{
														XmlNode nodeName = nodeAnschr.SelectSingleNode(ns + @"name", nsmgr);
														if (nodeName != null)
														{
															result.CompanyName = nodeName.InnerText;
														}
													}
												}
											}
										}
									}
								}
							}
							#endregion

							#region E-Bilanz
							if (nodeDatenArt.InnerText.Equals(@"Bilanz"))
							{
								result.ElsterTaxType = ElsterTaxType.EBilanz;
								XmlNode nodeRealData = nodeTaxHeader.SelectSingleNode(ns + ElsdatElstDatenteil, nsmgr);
								if (nodeRealData != null)
								{
									XmlNode nodeNzDaten = nodeRealData.SelectSingleNode(ns + ElsdatNutzdatenblock, nsmgr);
									if (nodeNzDaten != null)
									{
										XmlNode nodeNutzdaten = nodeNzDaten.SelectSingleNode(ns + ElsdatNdblckNutzdaten, nsmgr);
										if (nodeNutzdaten != null)
										{
											// The XBRL elements use their own namespace, so ns is
											// reset. The code first looks for an unqualified xbrl
											// anywhere in the document, then for one in the
											// instance namespace under the Xbrl2003 prefix, and
											// uses the prefix that matched for context, period and
											// the dates.
											ns = "";
											XmlNode nodeXbrl = nodeTaxHeader.SelectSingleNode(@"//" + ns + ElsdatXbrl);
											if (nodeXbrl == null)
											{
												nsmgr.AddNamespace(XbrlSchemeName, XbrlScheme);
												ns = XbrlSchemeName + @":";
												nodeXbrl = nodeTaxHeader.SelectSingleNode(@"//" + ns + ElsdatXbrl, nsmgr);
											}

											if (nodeXbrl != null)
											{
												XmlNode nodeContext = nodeXbrl.SelectSingleNode(ns + @"context", nsmgr);
												if (nodeContext != null)
												{
													XmlNode nodePeriod = nodeContext.SelectSingleNode(ns + @"period", nsmgr);
													if (nodePeriod != null)
													{
														XmlNode nodeStartDate = nodePeriod.SelectSingleNode(ns + @"startDate", nsmgr);
														XmlNode nodeEndDate = nodePeriod.SelectSingleNode(ns + @"endDate", nsmgr);
														if (nodeStartDate != null && nodeEndDate != null)
														{
															int yearBalance;
															// Only the first context is read. The year is the
															// first four characters of endDate, and text shorter
															// than four characters makes Substring throw, which
															// becomes the generic exception. startDate is only
															// checked for presence, and Code is fixed to 19 once
															// both dates exist.
															if (!int.TryParse(nodeEndDate.InnerText.Substring(0, 4), out yearBalance))
															{
																result.Year = -1;
															}
															else
															{
																result.Year = yearBalance;
															}
															result.Code = 19;
														}
													}
												}

												// Company name and ids are read as de-gcd facts
												// directly under the xbrl element, in the namespace
												// bound to DeGcdSchemeName.
												nsmgr.AddNamespace(DeGcdSchemeName, DeGcdScheme);
												ns = DeGcdSchemeName + @":";

												XmlNode nodeCompanyName = nodeXbrl.SelectSingleNode(ns + @"genInfo.company.id.name", nsmgr);
												if (nodeCompanyName != null)
												{
													result.CompanyName = nodeCompanyName.InnerText;
												}
												XmlNode nodeCompanyId = nodeXbrl.SelectSingleNode(ns + @"genInfo.company.id.idNo", nsmgr);
												if (nodeCompanyId != null)
												{
													// ST13 and STID are looked up as children of the
													// idNo fact. ST13 fills TaxNr and STID fills TaxId.
													XmlNode nodesST13 = nodeCompanyId.SelectSingleNode(ns + @"genInfo.company.id.idNo.type.companyId.ST13", nsmgr);
													if (nodesST13 != null)
													{
														result.TaxNr = nodesST13.InnerText;
													}

													XmlNode nodeSTID = nodeCompanyId.SelectSingleNode(ns + @"genInfo.company.id.idNo.type.companyId.STID", nsmgr);
													if (nodeSTID != null)
													{
														result.TaxId = nodeSTID.InnerText;
													}
												}
											}
										}
									}
								}
							}
							#endregion
						}
					}
				}

				return result;
			}
			catch (Exception)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				throw new Exception(string.Format("Illegal XmlData Value in method {0}!", sf.GetMethod()));
			}
		}
		#endregion

		#region Additional methods

		/// <summary>
		/// Copies ident and fills Year from Jahr, Code from Zeitraum and TaxNr from Steuernummer,
		/// each read as a direct child of the given Steuerfall child with the prefix in scheme. A
		/// present but non-numeric Jahr or Zeitraum becomes 0, because TryParse sets its out value
		/// to 0 on failure.
		/// </summary>
		private static TaxCaseIdentifier GetIdentifierFieldsOfAstTaxCase(XmlNode nodeSteuerfallart, XmlNamespaceManager nsmgrElster, string scheme, TaxCaseIdentifier ident)
		{
			try
			{
				TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

				if (nodeSteuerfallart != null)
				{
					XmlNode nodeJahr = nodeSteuerfallart.SelectSingleNode(scheme + ElsdatNdblckNdJahr, nsmgrElster);
					if (nodeJahr != null)
					{
						int jahr;
						int.TryParse(nodeJahr.InnerText, out jahr);
						result.Year = jahr;
					}

					// ElsdatNdblckNdCode has the value Zeitraum. Here that element gives the
					// period code, while the annual declarations read an element of the same name
					// as the year.
					XmlNode nodeZeitraum = nodeSteuerfallart.SelectSingleNode(scheme + ElsdatNdblckNdCode, nsmgrElster);
					if (nodeZeitraum != null)
					{
						int zeitraum;
						int.TryParse(nodeZeitraum.InnerText, out zeitraum);
						result.Code = zeitraum;
					}

					XmlNode nodeStnummer = nodeSteuerfallart.SelectSingleNode(scheme + ElsdatNdblckNdSteuernummer, nsmgrElster);
					if (nodeStnummer != null)
					{
						result.TaxNr = nodeStnummer.InnerText;
					}
				}

				return result;
			}
			catch (Exception)
			{
				System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame();
				throw new Exception(string.Format("Illegal XmlData Value in method {0}!", sf.GetMethod()));
			}
		}

		/// <summary>
		/// Fills the details for the ELSTAM types set by GetTaxCaseIdentifierFieldsOfElstamData. It
		/// adds prefixes to the nsmgr passed in, so the caller's manager gains these bindings.
		/// </summary>
		private static TaxCaseIdentifier GetSingleElstamDataFields(XmlNode nodeElstam, XmlNamespaceManager nsmgr, TaxCaseIdentifier ident)
		{
			TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

			if (result.ElsterTaxType == ElsterTaxType.ElstamAenListAbh)
			{
				// For the retrieval message, Anfrage is looked up under the V11 prefix first and
				// then under DatAbhV3, and its agstnr attribute becomes TaxNr.
				XmlNode nodeAnfrage = nodeElstam.SelectSingleNode(ElsterSchemeNameV11 + @":" + ElsdatNdblckNdAnfrage, nsmgr);
				if (nodeAnfrage == null)
				{
					nodeAnfrage = nodeElstam.SelectSingleNode(DatenabholungSchemeNameV3 + @":" + ElsdatNdblckNdAnfrage, nsmgr);
				}
				if (nodeAnfrage != null)
				{
					XmlAttributeCollection attrCol = nodeAnfrage.Attributes;
					if (attrCol != null && attrCol.GetNamedItem("agstnr") != null)
					{
						result.TaxNr = attrCol.GetNamedItem("agstnr").InnerText;
					}
				}
				// Year and code are fixed to the current year and 19 for this type, whatever the
				// document contains.
				result.Year = DateTime.Now.Year;
				result.Code = 19;
			}
			else
			{
				// Binds elsterlohn2an and elsterlohn2ab to URIs formed by appending the request
				// name to the elsterlohn2 URI. The Arbeitnehmer child is looked up in these two
				// namespaces.
				string ns2 = Elsterlohn2SchemeName + @"an";
				string ns2href = Elsterlohn2Scheme + @"/ArbeitnehmerAnmeldenRequest";
				nsmgr.AddNamespace(ns2, ns2href);
				string ns2AnAnmelden = ns2 + @":";

				string ns2ab = Elsterlohn2SchemeName + @"ab";
				string ns2abhref = Elsterlohn2Scheme + @"/ArbeitnehmerAbmeldenRequest";
				nsmgr.AddNamespace(ns2ab, ns2abhref);
				string ns2AnAbmelden = ns2ab + @":";

				XmlAttributeCollection attrCol = nodeElstam.Attributes;
				if (attrCol != null)
				{
					if (attrCol.GetNamedItem("stnrAG") != null)
					{
						result.TaxNr = attrCol.GetNamedItem("stnrAG").InnerText;
					}
					// refDatumAG is used only for ElstamUm, and it replaces the date-derived
					// values set by the caller.
					if (result.ElsterTaxType == ElsterTaxType.ElstamUm && attrCol.GetNamedItem("refDatumAG") != null)
					{
						int year = -1;
						int code = -1;
						GetYearAndCodeFromYyyyMmDdString(attrCol.GetNamedItem("refDatumAG").InnerText, out year, out code);
						result.Year = year;
						result.Code = code;
					}
				}

				XmlNode nodeArbnehm = nodeElstam.SelectSingleNode(ns2AnAnmelden + ElsdatNdblckNdArbeitnehmer, nsmgr);
				if (nodeArbnehm == null)
				{
					nodeArbnehm = nodeElstam.SelectSingleNode(ns2AnAbmelden + ElsdatNdblckNdArbeitnehmer, nsmgr);
				}

				if (nodeArbnehm != null)
				{
					XmlAttributeCollection attrNehm = nodeArbnehm.Attributes;
					if (attrNehm != null)
					{
						// Registration reads beschaeftigungsbeginn and deregistration reads
						// abmeldeDatum. ElstamUm also reaches this code with
						// beschaeftigungsbeginn, so an Arbeitnehmer element there would override
						// the refDatumAG values.
						string attribName = "beschaeftigungsbeginn"; // Anmeldung
						if (result.ElsterTaxType == ElsterTaxType.ElstamAb)
						{
							attribName = "abmeldeDatum"; // abmeldung
						}

						if (attrNehm.GetNamedItem(attribName) != null)
						{
							int year = -1;
							int code = -1;
							// An attribute that is present but not eight characters long, or whose
							// year is out of range, sets Year and Code to -1, replacing the
							// provisional values.
							GetYearAndCodeFromYyyyMmDdString(attrNehm.GetNamedItem(attribName).InnerText, out year, out code);
							result.Year = year;
							result.Code = code;
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Reads the older Jahressteuererklaerung layout. The Vorsatz child, unqualified or under
		/// V11, carries the unterfallart attribute and the AbsName, StNr, ID and Zeitraum elements.
		/// </summary>
		private static TaxCaseIdentifier GetSingleDeprecatedElsterErklaerungDataFields(XmlNode nodeJahressteuererklaerung, XmlNamespaceManager nsmgr, TaxCaseIdentifier ident)
		{
			TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

			string ns = "";
			XmlNode nodeVorsatz = nodeJahressteuererklaerung.SelectSingleNode(ns + ElsdatNdblckNdJsteVorsatz);
			if (nodeVorsatz == null)
			{
				// Registering V11 here adds it to the manager shared with the caller.
				nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
				ns = ElsterSchemeNameV11 + @":";
				nodeVorsatz = nodeJahressteuererklaerung.SelectSingleNode(ns + ElsdatNdblckNdJsteVorsatz, nsmgr);
			}

			if (nodeVorsatz != null)
			{
				XmlAttributeCollection attrCol = nodeVorsatz.Attributes;
				if (attrCol != null && attrCol.GetNamedItem(@"unterfallart") != null)
				{
					string taxCaseValue = attrCol.GetNamedItem(@"unterfallart").InnerText;
					// The attribute is trimmed before matching: 50 gives UmSt_E and 77 gives EUER.
					// Other values leave the incoming type, which is Undefined when this is
					// reached through the chain.
					switch (taxCaseValue.Trim())
					{
						case "50":
							result.ElsterTaxType = ElsterTaxType.UmSt_E;
							break;
						case "77":
							result.ElsterTaxType = ElsterTaxType.EUER;
							break;
						default:
							break;
					}
				}

				XmlNode node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteAbsName, nsmgr);
				if (node != null)
				{
					result.CompanyName = node.InnerText;
				}
				node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteStNr, nsmgr);
				if (node != null)
				{
					result.TaxNr = node.InnerText;
				}
				node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteId, nsmgr);
				if (node != null)
				{
					result.TaxId = node.InnerText;
				}

				XmlNode nodeZeitraum = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteZeitraum, nsmgr);
				int year;
				// A numeric Zeitraum becomes the year and sets the code to 19. Otherwise year and
				// code keep the incoming values.
				if (nodeZeitraum != null && int.TryParse(nodeZeitraum.InnerText, out year))
				{
					result.Year = year;
					result.Code = 19;
				}
			}

			return result;
		}

		/// <summary>
		/// Reads the newer E50/E77 layout. Vorsatz is looked up unqualified, then by the same
		/// downward year probes over the Uste and then the Euer namespaces, independently of which
		/// probe found nodeErkl; the prefix that matched is reused for all child elements.
		/// </summary>
		private static TaxCaseIdentifier GetSingleElsterErklaerungDataFields(XmlNode nodeErkl, XmlNamespaceManager nsmgr, TaxCaseIdentifier ident)
		{
			TaxCaseIdentifier result = new TaxCaseIdentifier(ident.ElsterTaxType, ident.CompanyName, ident.TaxNr, ident.TaxId, ident.Year, ident.Code);

			string ns = "";
			XmlNode nodeVorsatz = nodeErkl.SelectSingleNode(ns + ElsdatNdblckNdJsteVorsatz);
			if (nodeVorsatz == null)
			{
				int currentYear = DateTime.Now.Year + 1;
				for (int year = currentYear; year >= 2021; --year)
				{
					string nsNew = string.Format(ElsterSchemeContentUsteTemplate, year.ToString("d4"));
					string nsRootNameNew = string.Format(ElsterSchemeNameUsteTemplate, year.ToString("d4"));
					ns = nsRootNameNew + @":";
					nsmgr.AddNamespace(nsRootNameNew, nsNew);
					nodeVorsatz = nodeErkl.SelectSingleNode(ns + ElsdatNdblckNdJsteVorsatz, nsmgr);
					if (nodeVorsatz != null)
					{
						break;
					}
				}
			}
				
			if (nodeVorsatz == null)
			{
				int currentYear = DateTime.Now.Year + 1;
				for (int year = currentYear; year >= 2021; --year)
				{
					string nsNew = string.Format(ElsterSchemeContentEuerTemplate, year.ToString("d4"));
					string nsRootNameNew = string.Format(ElsterSchemeNameEuerTemplate, year.ToString("d4"));
					ns = nsRootNameNew + @":";
					nsmgr.AddNamespace(nsRootNameNew, nsNew);
					nodeVorsatz = nodeErkl.SelectSingleNode(ns + ElsdatNdblckNdJsteVorsatz, nsmgr);
					if (nodeVorsatz != null)
					{
						break;
					}
				}
			}

			if (nodeVorsatz != null)
			{
				XmlNode node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteUnterfallart, nsmgr);
				if (node != null)
				{
					// Unlike the older layout, Unterfallart here is a child element, and its text
					// is compared without trimming.
					switch (node.InnerText)
					{
						case "50":
							result.ElsterTaxType = ElsterTaxType.UmSt_E;
							break;
						case "77":
							result.ElsterTaxType = ElsterTaxType.EUER;
							break;
						default:
							break;
					}
				}

				node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteAbsName, nsmgr);
				if (node != null)
				{
					result.CompanyName = node.InnerText;
				}
				node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteStNr, nsmgr);
				if (node != null)
				{
					result.TaxNr = node.InnerText;
				}
				node = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteId, nsmgr);
				if (node != null)
				{
					result.TaxId = node.InnerText;
				}

				XmlNode nodeZeitraum = nodeVorsatz.SelectSingleNode(ns + ElsdatNdblckNdJsteZeitraum, nsmgr);
				int year;
				// Uses the same year and code rule as the older layout: a numeric Zeitraum gives
				// the year and code 19.
				if (nodeZeitraum != null && int.TryParse(nodeZeitraum.InnerText, out year))
				{
					result.Year = year;
					result.Code = 19;
				}
			}

			return result;
		}

		/// <summary>
		/// Give back the value of ElsterTaxType 
		/// which is in string format within the elster xml declaration.
		/// taxType = 1 UStVA, 
		///			= 2 LStA
		///			= 3 LStB
		///			= 4 UStDV
		///			= 5 EStE
		///			= 6 ZM
		///			= 7 EBilanz
		///			= 8 EUER
		///			= 9 ELSTAM An
		///			= 10 ELSTAM Ab
		///			= 11 ELSTAM Um
		///			= 12 ELSTAM Aen
		///			= 13 UmSt-E
		/// else  = 0 Undefined
		/// </summary>
		public static ElsterTaxType GetTaxTypeFromTaxTypeString(string taxType)
		{
			// Null or empty input gives Undefined without reaching the switch. Matching against
			// the DatenArt constants is exact and case-sensitive, so UStVA matches but ustva does
			// not.
			if (string.IsNullOrEmpty(taxType))
			{
				return ElsterTaxType.Undefined;
			}
			
			// Several labels map to differently named members: LStA gives
			// LohnsteueranmeldungSession, UStDV gives DauerfristverlaengerungSVz, EStE gives
			// Jahres_ESt_Erklaerung, and UstE gives UmSt_E.
			switch (taxType)
			{
				case ElsdatUstva:
					return ElsterTaxType.Ustva;
				case ElsdatLsta:
					return ElsterTaxType.LohnsteueranmeldungSession;
				case ElsdatLstb:
					return ElsterTaxType.Lohnsteuerbescheinigung;
				case ElsdatUstdv:
					return ElsterTaxType.DauerfristverlaengerungSVz;
				case ElsdatEste:
					return ElsterTaxType.Jahres_ESt_Erklaerung;
				case ElsdatZm:
					return ElsterTaxType.ZusammenfassendeMeldung;
				case ElsdatEbilanz:
					return ElsterTaxType.EBilanz;
				case ElsdatEueR:
					return ElsterTaxType.EUER;
				case ElsdatElstamAn:
					return ElsterTaxType.ElstamAn;
				case ElsdatElstamAb:
					return ElsterTaxType.ElstamAb;
				case ElsdatElstamUm:
					return ElsterTaxType.ElstamUm;
				case ElsdatElstamAenListAbh:
					return ElsterTaxType.ElstamAenListAbh;
				case ElsdatUstE:
					return ElsterTaxType.UmSt_E;				
				default:
					return ElsterTaxType.Undefined;
			}
		}
		
		private static void GetBuLaKeyFromBuLaShortString(string buLaShortString, out string buLaKey, out long buLaNr)
		{
			// Create buLaKey from buLaShortString because buLaShortString is in future not 
			// used in further log.
			buLaKey = "-1";
			// Maps a two-letter code to a state id from 0 to 15 in the order of the checks below;
			// both ND and NI give 8. Null, empty or any other text leaves -1. The checks are
			// independent ifs, but the codes are distinct, so at most one matches.
			buLaNr = -1;

			if (buLaShortString == "BW")
			{
				buLaKey = "0";
				buLaNr = 0;
			}

			if (buLaShortString == "BY")
			{
				buLaKey = "1";
				buLaNr = 1;
			}

			if (buLaShortString == "BE")
			{
				buLaKey = "2";
				buLaNr = 2;
			}

			if (buLaShortString == "BB")
			{
				buLaKey = "3";
				buLaNr = 3;
			}

			if (buLaShortString == "HB")
			{
				buLaKey = "4";
				buLaNr = 4;
			}

			if (buLaShortString == "HH")
			{
				buLaKey = "5";
				buLaNr = 5;
			}

			if (buLaShortString == "HE")
			{
				buLaKey = "6";
				buLaNr = 6;
			}

			if (buLaShortString == "MV")
			{
				buLaKey = "7";
				buLaNr = 7;
			}

			if (buLaShortString == "ND" || buLaShortString == "NI")
			{
				buLaKey = "8";
				buLaNr = 8;
			}

			if (buLaShortString == "NW")
			{
				buLaKey = "9";
				buLaNr = 9;
			}

			if (buLaShortString == "RP")
			{
				buLaKey = Saarland;
				buLaNr = 10;
			}

			if (buLaShortString == "SL")
			{
				buLaKey = Berlin;
				buLaNr = 11;
			}

			if (buLaShortString == "SN")
			{
				buLaKey = "12";
				buLaNr = 12;
			}

			if (buLaShortString == "ST")
			{
				buLaKey = "13";
				buLaNr = 13;
			}

			if (buLaShortString == "SH")
			{
				buLaKey = "14";
				buLaNr = 14;
			}

			if (buLaShortString == "TH")
			{
				buLaKey = "15";
				buLaNr = 15;
			}
		}

		/// <summary>
		/// Builds a 13-character federal tax number from a classic one. Blanks and slashes are
		/// removed, the state id chooses a prefix and a layout, and the digits are rearranged
		/// around an inserted 0.
		/// </summary>
		private static void GetFederalTaxNr(string classicTaxNr, long bundesLandId, ref string federalTaxNr)
		{
			// A 13-character input is returned unchanged, before any cleaning.
			if (classicTaxNr.Length == 13)
			{
				federalTaxNr = classicTaxNr;
				return;
			}

			federalTaxNr = "";
			// Empty input or the unknown state -1 leaves the result empty, without an exception.
			if (classicTaxNr == "" || bundesLandId == -1)
			{
				return;
			}

			classicTaxNr = classicTaxNr.Replace(" ", "");
			classicTaxNr = classicTaxNr.Replace("/", "");

			long format;
			string landesKennz = "";
			// Ids 1 and 9 use layout 2 with a one-character prefix. Every other id from 0 to 15
			// uses layout 1 with a two-character prefix.
			switch (bundesLandId)
			{
				case 0:
					landesKennz = @"28";
					format = 1;
					break;
				case 1:
					landesKennz = @"9";
					format = 2;
					break;
				case 2:
					landesKennz = @"11";
					format = 1;
					break;
				case 3:
					landesKennz = @"30";
					format = 1;
					break;
				case 4:
					landesKennz = @"24";
					format = 1;
					break;
				case 5:
					landesKennz = @"22";
					format = 1;
					break;
				case 6:
					landesKennz = @"26";
					format = 1;
					break;
				case 7:
					landesKennz = @"40";
					format = 1;
					break;
				case 8:
					landesKennz = @"23";
					format = 1;
					break;
				case 9:
					landesKennz = @"5";
					format = 2;
					break;
				case 10:
					landesKennz = @"27";
					format = 1;
					break;
				case 11:
					landesKennz = @"10";
					format = 1;
					break;
				case 12:
					landesKennz = @"32";
					format = 1;
					break;
				case 13:
					landesKennz = @"31";
					format = 1;
					break;
				case 14:
					landesKennz = @"21";
					format = 1;
					break;
				case 15:
					landesKennz = @"41";
					format = 1;
					break;
				default:
					format = -1;
					break;
			}

			int len = classicTaxNr.Length;
			// Fewer than eight characters after cleaning leaves the result empty, and the length
			// check below is not reached.
			if (len < 8)
			{
				return;
			}

			switch (format)
			{
				// Layout 1: an 11-digit number whose first digit is 0, or equals the last digit of
				// the prefix, loses that digit. The result is then prefix + first two digits + 0 +
				// last eight. Id 2 with 12/345/67890 becomes 1234567890, giving 11 + 12 + 0 +
				// 34567890 = 1112034567890.
				case 1:
					if (len == 11)
					{
						if (classicTaxNr.Substring(0, 1) == "0" || classicTaxNr.Substring(0, 1) == landesKennz.Substring(landesKennz.Length - 1, 1))
						{
							classicTaxNr = classicTaxNr.Substring(1, len - 1);
							len--;
						}
					}
					
					federalTaxNr = landesKennz + classicTaxNr.Substring(0, 2) + "0" + classicTaxNr.Substring(len - 8, 8);
					break;
				case 2:
					// Layout 2 uses the one-character prefix and the first three digits. Id 1 with
					// 123/456/78901 gives 9 + 123 + 0 + 45678901 = 9123045678901.
					federalTaxNr = landesKennz + classicTaxNr.Substring(0, 3) + "0" + classicTaxNr.Substring(len - 8, 8);
					break;
			}

			// For ids 0 to 15 both layouts always give 13 characters. An id outside that range
			// leaves format at -1 and the result empty, so this check throws.
			if (federalTaxNr.Length != 13)
			{
				// should never happen
				throw new Exception(string.Format("Illegal federal tax number!"));
			}
		}

		/// <summary>
		/// Parses an eight-character yyyymmdd string, ignoring the day. The year is set only for
		/// 2000 to 2100; the month digits then become the code, or 19 when they are not 1 to 12. A
		/// wrong length or an out-of-range year leaves both at -1. A value beginning 203007 gives
		/// year 2030 and code 7.
		/// </summary>
		private static void GetYearAndCodeFromYyyyMmDdString(string datum, out int year, out int code)
		{
			year = -1;
			code = -1;

			if (datum.Length != 8)
			{
				return;
			}

			// int.Parse throws on non-digit text in the year or month, and that exception
			// propagates to the caller.
			int parsedYear = int.Parse(datum.Substring(0, 4));
			if (parsedYear >= 2000 && parsedYear <= 2100)
			{
				year = parsedYear;

				int monat = int.Parse(datum.Substring(4, 2));
				if (monat >= 1 && monat <= 12)
				{
					code = monat;
				}
				else
				{
					code = 19;
				}
			}

			return;
		}

		/// <summary>
		/// Changes the value of codeValue to a lower code than the value of the code Speciman.
		/// </summary>
		/// <param name="codeValue">Must be in format ddmm</param>
		/// <param name="codeSpeciman">Must be in format (d)d</param>
		private static void GetLowerDateCode(ref string codeValue, int codeSpeciman)
		{
			// Passes false, so codeValue can only move to an earlier day and month.
			GetHigherDateCodeIfFlagIsSetTrueElseLower(false, ref codeValue, codeSpeciman);
		}

		/// <summary>
		/// Changes the value of codeValue to a higher code than the value of the code Speciman.
		/// </summary>
		/// <param name="codeValue">Must be in format ddmm</param>
		/// <param name="codeSpeciman">Must be in format (d)d</param>
		private static void GetHigherDateCode(ref string codeValue, int codeSpeciman)
		{
			// Passes true, so codeValue can only move to a later day and month.
			GetHigherDateCodeIfFlagIsSetTrueElseLower(true, ref codeValue, codeSpeciman);
		}

		/// <summary>
		/// If first parameter is true the codeValue is set to a higher code then the value of the code Speciman, 
		/// otherwise it is set to a lower.
		/// </summary>
		/// <param name="getHigher">if true the codeValue is set to a higher code then the value of the code Speciman, otherwise it is set to a lower</param>
		/// <param name="codeValue">Must be in format ddmm</param>
		/// <param name="codeSpeciman">Must be in format (d)d</param>
		private static void GetHigherDateCodeIfFlagIsSetTrueElseLower(bool getHigher, ref string codeValue, int codeSpeciman)
		{
			// A specimen of -1 means there is no reference code, so the value is left as it is.
			if (codeSpeciman == -1)
			{
				return;
			}

			if (codeValue.Length != 4)
			{
				// A value that is not four characters long is replaced by the specimen,
				// zero-padded to four, when the specimen is at least 101; specimen 312 becomes
				// 0312.
				if (codeSpeciman >= 101)
				{
					codeValue = codeSpeciman.ToString("d4");
				}

				return;
			}

			try
			{
				// Check value
				int month;
				int.TryParse(codeValue.Substring(2, 2), out month);
				int day;
				int.TryParse(codeValue.Substring(0, 2), out day);
				// Both dates are built in 2008, a leap year, so 2902 is accepted. A non-numeric
				// part parses to 0, and DateTime then throws for month or day 0; the empty catch
				// swallows this and leaves codeValue unchanged.
				DateTime value = new DateTime(2008, month, day);

				// Check Speciman
				month = codeSpeciman - 100 * (int)Math.Truncate((double)codeSpeciman / 100.0);
				// The specimen is split as ddmm by arithmetic: 1503 gives month 3 and day 15.
				day = (int)Math.Truncate((double)codeSpeciman / 100.0);
				DateTime specimen = new DateTime(2008, month, day);

				// The higher variant keeps the later of the two dates and the lower variant the
				// earlier. With specimen 1503 and value 0104, the lower variant replaces the value
				// with 1503, because day 15 of month 3 comes before day 1 of month 4.
				if (getHigher)
				{
					if (specimen > value)
					{
					   codeValue = codeSpeciman.ToString("d4");
					}
				}
				else
				{
					if (specimen < value)
					{
						codeValue = codeSpeciman.ToString("d4");
					}
				}
			}
			catch (Exception)
			{
			}
		}
		#endregion
	}
}
