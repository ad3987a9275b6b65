/*
 * Maps program ids and tax-type strings to the fixed values an ELSTER transfer needs, such as
 * manufacturer ids, test-case provider ids, transfer header values and short program codes, and
 * reads the program id, data path and app id out of an application XML node. All members are
 * static and share no state beyond constants. The mapping methods switch over exact,
 * case-sensitive strings and throw on a value they do not list; GetExplicitTestmerker is the
 * exception and falls back to a general id. The three readers return an empty string when their
 * node is missing. GetHerstellerId and GetPgmIdFromProgramId share the program-id constants, and
 * GetHerstellerId and GetTransferHeaderSpecificationsFromTaxType list the same tax-type strings,
 * so a new program or tax type has to go into each matching switch.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.EricWrapper;

namespace Lannetra.Components.ElsterInternals
{
	public static class Specifica
	{
        #region xml-node names for Header 

        /// <summary>
        /// Node names that callers pass to GetTransferHeaderSpecificationsFromTaxType to choose
        /// which of the three header values comes back; the match is exact.
        /// </summary>
        private const string Verfahren = "Verfahren";
        private const string DatenArt = "DatenArt";
        private const string Vorgang = "Vorgang";

        #endregion

        #region ERiC Test cases provider ids

        const string RealTaxcase = null;
		/// <summary>
		/// Test-case ids returned by GetExplicitTestmerker: LStB and the Elstam types each get
		/// their own, and every other tax type gets the first one.
		/// </summary>
		const string ProducerTestAst = "700000004";
        const string ProducerTestLstb = "220002000";
        const string ProducerTestElstamMock = "700000001";

        #endregion

        #region Program Ids

            /// <summary>
            /// Program ids shared by GetHerstellerId and GetPgmIdFromProgramId; being const, they
            /// can serve as case labels in both switches.
            /// </summary>
            const string LogeStd = "LogeStd";
            const string LogePro = "LogePro";
			const string BuhaStd = "BuhaStd";
			const string BuhaPro = "BuhaPro";
			const string Bueroeasy = "Bueroeasy";
			const string Quickbooks = "Quickbooks";
			const string Finanzmanager = "Finanzmanager";
			
		#endregion

		#region Members

        /// <summary>
        /// Resolves the id in two steps: the program id picks a five-character base id, then the
        /// tax type may replace its first character with '2'. An unknown program id throws
        /// InvalidDataException before the tax type is looked at.
        /// </summary>
        public static string GetHerstellerId(string programId, string taxTypeString)
        {
            string companyId;
            // Hersteller ID 
            switch (programId)
            {
                case LogeStd  : companyId = "00216"; break;
                case LogePro  : companyId = "00217"; break;
				// BuhaStd falls through to BuhaPro, so both get the same id, and the three cases
				// below likewise share one id.
				case BuhaStd  :
                case BuhaPro  : companyId = "00215"; break;
				case Bueroeasy:
				case Quickbooks:
				case Finanzmanager: companyId = "00263"; break;
                default       : throw new System.IO.InvalidDataException("Elster program id is not valid.");
            }
            // Some tax types have own hersteller-ids starting with '2'
            switch (taxTypeString)
            {
                case "LStB":
                case "ElstamAn":
                case "ElstamAb":
                case "ElstamUm":
                case "ElstamAenListAbh":
                    // Keeps all but the first character, e.g. LogeStd's base "00216" with tax type
                    // "LStB" becomes "20216"; a tax type not listed leaves the base id unchanged.
                    companyId = "2" + companyId.Substring(1);
                    break;
                default:
                    break;
            }
            return companyId;
        }

        public static string GetProgramId(XmlNode application)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            var progId = string.Empty;
            // The leading // makes XPath search the whole document that owns the node, not only
            // the subtree below application.
            var programIdNode = application.SelectSingleNode("//ProgramId");
            if (programIdNode != null)
                progId = programIdNode.InnerText;

            return progId;
        }


        public static string GetDataPath(XmlNode application)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            string dataPath = string.Empty;
            var dataPathNode = application.SelectSingleNode("//DataPath");
            if (dataPathNode != null)
                dataPath = dataPathNode.InnerText;

            // TrimEnd strips every trailing backslash, e.g. C:\Data\ becomes C:\Data.
            return dataPath.TrimEnd('\\');
        }

        public static string GetAppId(XmlNode application)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            string appId = string.Empty;
            var appIdNode = application.SelectSingleNode("//AppId");
            if (appIdNode != null)
                appId = appIdNode.InnerText;

            // Trailing backslashes are stripped the same way as in GetDataPath.
            return appId.TrimEnd('\\');
        }


        /// <summary>
        /// Returns null for a real case, so no test marker is set; for a test case it picks the
        /// provider id by the tax type parsed from the text.
        /// </summary>
        public static string GetExplicitTestmerker(bool isTestCase, string taxTypeAsText)
        {
            string explicitTestmerker = null;

            if (!isTestCase)
                return (explicitTestmerker);

            var taxType = TaxTypeIdent.GetTaxTypeFromTaxTypeString(taxTypeAsText);
            
            switch (taxType)
            {
                case ElsterTaxType.LStB:
                    explicitTestmerker = ProducerTestLstb;
                    break;
                case ElsterTaxType.ElstamAn:
                case ElsterTaxType.ElstamAb:
                case ElsterTaxType.ElstamUm:
                case ElsterTaxType.ElstamAenListAbh:
                    explicitTestmerker = ProducerTestElstamMock;
                    break;
                // Any tax type not named above uses the general test id.
                default:
                    explicitTestmerker = ProducerTestAst;
                    break;
            }

            return explicitTestmerker;
        }


        /// <summary>
        /// Resolves all three header values for the tax type first and only then picks one by node
        /// name, so an unknown tax type throws even with a valid node name. E.g. ("Zm", "DatenArt")
        /// returns "ZMDO"; both steps throw InvalidDataException on an unlisted value.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public static string GetTransferHeaderSpecificationsFromTaxType(string taxTypeAsText, string nodeName)
        {
            string verfahrenValue;
            string datenArtValue;
            string vorgangValue;
            
            switch (taxTypeAsText)
            {
                case "UStVA":
                    {
                        verfahrenValue = "ElsterAnmeldung";
                        datenArtValue  = "UStVA";
                        vorgangValue   = "send-Auth";
                        break;
                    } 
                // UStDV yields exactly the same three values as UStVA, so its transfer header
                // cannot be told apart from one for UStVA.
                case "UStDV":
                {
                    verfahrenValue = "ElsterAnmeldung";
                    datenArtValue  = "UStVA"; //UStDV: known as UStVA
                    vorgangValue   = "send-Auth";
                    break;
                } 
                case "LStA":
                    verfahrenValue = "ElsterAnmeldung";
                    datenArtValue  = "LStA";
                    vorgangValue   = "send-Auth";
                    break;
                // LStB and the four Elstam types below are the same ones GetHerstellerId gives a
                // '2'-prefixed id.
                case "LStB":
                    verfahrenValue = "ElsterLohn";
                    datenArtValue  = "LStB";
                    vorgangValue   = "send-Auth";
                    break;
                case "Zm":
                    verfahrenValue = "ElsterExtern";
                    datenArtValue  = "ZMDO";
                    vorgangValue   = "send-Auth";
                    break;
                case "Ebilanz":
                    verfahrenValue = "ElsterBilanz";
                    datenArtValue  = "Bilanz";
                    vorgangValue   = "send-Auth";
                    break;
                case "EueR":
                    verfahrenValue = "ElsterErklaerung";
                    datenArtValue  = "EUER";
                    vorgangValue   = "send-Auth";
                    break;
                case "ElstamAn":
                    verfahrenValue = "ElsterLohn2";
                    datenArtValue  = "DUeAnmelden";
                    vorgangValue   = "send-Auth";
                    break;
                case "ElstamAb":
                    verfahrenValue = "ElsterLohn2";
                    datenArtValue  = "DUeAbmelden";
                    vorgangValue   = "send-Auth";
                    break;
                case "ElstamUm":
                    verfahrenValue = "ElsterLohn2";
                    datenArtValue  = "DUeUmmelden";
                    vorgangValue   = "send-Auth";
                    break;
                case "ElstamAenListAbh":
                    verfahrenValue = "ElsterDatenabholung";
                    datenArtValue  = "ElsterLohn2Daten";
                    vorgangValue   = "send-Auth";
                    break;
                case "UstE":
                    verfahrenValue = "ElsterErklaerung";
                    datenArtValue  = "USt";
                    vorgangValue   = "send-Auth";
                    break;
                default: throw new System.IO.InvalidDataException("Elster tax type is not valid.");
            }

            switch (nodeName)
            {
                case Verfahren: return verfahrenValue;
                case DatenArt: return datenArtValue;
                case Vorgang: return vorgangValue;
                default: throw new System.IO.InvalidDataException("Elster send specification is not valid.");
            }
        }

		/// <summary>
		/// Reads the child node that nameChildNode selects, as an XPath relative to sourceNode, and
		/// turns its text into a display name. A missing child throws ArgumentNullException
		/// carrying the node name; an unlisted id throws ArgumentOutOfRangeException.
		/// </summary>
		public static string GetPgmIdFromProgramId(XmlNode sourceNode, string nameChildNode)
		{
			if (sourceNode == null)
				throw new ArgumentNullException("sourceNode");

			var progIdNode = sourceNode.SelectSingleNode(nameChildNode);
			if (progIdNode == null)
				throw new ArgumentNullException("Node with name: " + nameChildNode);

			string programIdValue;
			switch (progIdNode.InnerText)
			{
				case LogeStd: programIdValue = "lohn + gehalt"; break;
				case LogePro: programIdValue = "lohn + gehalt pro"; break;
				case BuhaStd: programIdValue = "buchhalter"; break;
				case BuhaPro: programIdValue = "buchhalter pro"; break;
				// Bueroeasy falls through, so it gets the same name as Quickbooks.
				case Bueroeasy:
				case Quickbooks: programIdValue = "QuickBooks"; break;
				case "Quicken": programIdValue = "Finanzmanager 2014"; break;
				default: throw new ArgumentOutOfRangeException("Missing content of node: " + nameChildNode);
			}

			return programIdValue;
		}

		/// <summary>
		/// Maps a program name read from the child node to a two-letter code, e.g. "loge32" gives
		/// "LG". "logepro" and "pcbhpro" return the initial empty string. A missing node or an
		/// unlisted name throws ArgumentOutOfRangeException.
		/// </summary>
		public static string GetAppIdFromProgramName(XmlNode sourceNode, string nameChildNode)
		{
			if (sourceNode == null)
				throw new ArgumentNullException("sourceNode");

			var programName = string.Empty;
			var progNameNode = sourceNode.SelectSingleNode(nameChildNode);
			if (progNameNode == null)
				throw new ArgumentOutOfRangeException("Missing content of node: " + nameChildNode);

			switch (progNameNode.InnerText)
			{
				// C# allows no fall-through after a statement, so goto case jumps to the shared
				// return with programName already set.
				case "pcbh32": programName = "BH"; goto case "logepro"; // goto -> same as logepro
				case "loge32": programName = "LG"; goto case "logepro"; // goto -> same as logepro
				case "qbw32": programName = "QB"; goto case "logepro"; // goto -> same as logepro
				case "qw": programName = "QW"; goto case "logepro"; // goto -> same as logepro
				case "logepro":
				case "pcbhpro": return programName;
				default: throw new ArgumentOutOfRangeException("Missing content of node: " + nameChildNode);
			}
		}
        #endregion
	}
}
