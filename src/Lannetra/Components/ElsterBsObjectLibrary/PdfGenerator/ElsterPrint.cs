/*
 * A COM-visible print component, exposed through IElsterPrint20, that collects its inputs before
 * printing. The constructor stores the GUID list and data server, then reads the data directory
 * and application id from that server. The public setters each store one input in instance state:
 * protocol XML, GUID list, action type and raw print data. The many fields hold shared working
 * state: XmlDocuments, cached node references, document, employee and block counters, layout-line
 * counters and flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;

using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
	[ComVisible(true)]
	[Guid("25FE5DC1-8944-4CF2-A230-21363BAEA968")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IElsterPrint20))]
	public partial class ElsterPrint : IElsterPrint20
	{
		private const string Protocol = "Protocol/";

		private TaxDataPrintProtocol _printProtocol;

		private int Requests { get; set; }

		private int Arbeitnehmer { get; set; }

		private XmlNode _nodeSendungsLieferant;

		private XmlNode _nodeStDaten;

		private XmlNode _nodeParameter;

		private XmlNode _nodeLxElsa;

		private XmlNode _nodeIfVars;

		private XmlNode _nodeKorbInfo;

		private XmlNode _nodeRealData;

		private XmlNode _nodeElster;

		private XmlNode _nodeDatenTeil;

		private XmlNode _nodeTransferHeader;

		private XmlNode _nodeNutzdatenHeader;

		private XmlNode _nodeNutzdatenHeaderHrst;

		private XmlNode _nodeNutzdaten;

		private XmlNode _nodeWrk;

		private XmlNode _nodeDatenLieferant;

		private XmlNode _nodeErstellDatum;

		private XmlNode _nodeSteuerDetails;

		private XmlNode _nodeSteuerJahr;

		private XmlNode _nodeCurrentArbeitnehmer;

		private XmlNode _nodeCurrentRequest;

		private TaxDataPrintObject _nutzdaten;

		#region LSTB Nutzdaten

		private XmlNodeList _nodeListNutzdatenblock;

		private XmlNode _nodeLstB;

		private XmlNode _nodeLstBDauer;

		private XmlNode _nodeLstBAllg;

		private XmlNode _nodeLstBAllgPers;

		private XmlNode _nodeLstBAllgPersFamNam;

		private XmlNode _nodeLstBAllgPersAdress;

		private XmlNode _nodeLstBBstMkl;

		private XmlNode _nodeLstBBstGdl;

		private XmlNode _nodeLstBBstGdlAbg;

		private XmlNode _nodeLstBBstGdlAbgAdr;

		private IList<XmlNode> _nodeListLstB;

		private XmlNodeList _nodeListLstBBstMklElstam;

		#endregion

		#region LSTA Nutzdaten

		private XmlNodeList _nodeListEmployee;

		private XmlNode _nodeEmployees;

		#endregion

		private XmlNode _nodeFirma;

		private XmlNode _nodeInfo;

		private XmlNode _nodeTmp;

		private XmlNode _nodeTmpParent;

		private XmlNamespaceManager _nsmgr;

		#region Stornobuchung

		private const string LstbStornoNsPrefix = "lstbStorno";

		#endregion Stornobuchung

		#region ElsterXML-Ziel-Scheme

		private const string SchemeElsterV11 = "http://www.elster.de/elsterxml/schema/v11";
		private const string SchemeElsterYr = @"schemeElsterYr";

		/// <summary>
		/// Each Name/Content template takes a version value through its {0} placeholder, while the
		/// Lstb templates take two placeholders, {0} and {1}.
		/// </summary>
		private const string ElsterSchemeNameUstvaTemplate = @"Ustva{0}";
		private const string ElsterSchemeContentUstvaTemplate = @"http://finkonsens.de/elster/elsteranmeldung/ustva/v{0}";

		private const string ElsterSchemeNameUsteTemplate = @"Uste{0}";
		private const string ElsterSchemeContentUsteTemplate = @"http://finkonsens.de/elster/elstererklaerung/ust/e50/v{0}";

		private const string ElsterSchemeNameLstaTemplate = @"Lsta{0}";
		private const string ElsterSchemeContentLstaTemplate = @"http://finkonsens.de/elster/elsteranmeldung/lsta/v{0}";

		private const string ElsterSchemeContentLstbTemplateDeprecated = @"http://www.elsterlohn.de/{0}-{1}/XMLSchema";
		private const string ElsterSchemeNameLstbTemplate = @"Lstb{0}{1}";
		private const string ElsterSchemeContentLstbTemplate = @"http://finkonsens.de/rms/elo/lstb/v{0}{1}";

		private const string ElsterSchemeNameEuerTemplate = @"Euer{0}";
		private const string ElsterSchemeContentEuerTemplate = @"http://finkonsens.de/elster/elstererklaerung/euer/e77/v{0}";

		#endregion ElsterXML-Ziel-Scheme

		private int _nrOfDocuments;

		private int _currentDocument;

		private int _lastDocument;

		private int _nrOfEmployees;

		private int _currentEmployee;

		private int _nrOfNutzdatenblock;

		private int _currentNutzdatenblock;

		private ElsterDbDeclarations.PrintActionType _actionType;

		private bool _xmlDataIsValid;

		private bool _flagElster;

		private bool _flagStBegVBez;

		private bool _flagBestGrndl;

		private bool _flagBestGrndlBvf;

		private bool _flagBestGrndlEvb;

		private bool _flagBestGrndlWert;

		/// <summary>
		/// The four documents are created once per instance and the references are readonly, but
		/// their contents can still be loaded or replaced.
		/// </summary>
		private readonly XmlDocument _docCentral = new XmlDocument();
		private readonly XmlDocument _docReal = new XmlDocument();
		private readonly XmlDocument _docMa = new XmlDocument();
		private readonly XmlDocument _docListETIN = new XmlDocument();
		/// <summary>
		/// Set when the instance is constructed and not refreshed here, so it reflects creation
		/// time rather than print time.
		/// </summary>
		private DateTime _showAcceptedInHistoryBeforeTime = DateTime.Now;
		private string _schemeElsterYr = "";
		private string _scheme = "";
		private string _printGuidList = string.Empty;
		private string _taxType = "";
		/// <summary>
		/// The tax year defaults to "2007" until something assigns a different value.
		/// </summary>
		private string _steuerJahr = "2007";
		private string _timeCode = "";

		private int _nrOfRunningNode = -1;

		private string _warnMsg;

		private const string WarnHdr = "Tallatix ELSTER Druckmodul";

		private const int MaxJahr = 2016;

		private string _tmp;

		private string _wrk;

		private int _maxKennzahlenZeilen19Bis21;

		private int _maxKennzahlenZeile17Bis32;

		private int _maxKennzahlenZeile23Bis30;

		private int _lfdKennzahlZeile19Bis21;

		private int _lfdKennzahlZeile17Bis32;

		private int _lfdKennzahlZeile23Bis30;

		private int _lfdZeileKennzahl;

		private string _lfdZeileKzText;

		private string _lfdZeileKzWert;

		private int _nrOfNodes;

		private string _xmlData = string.Empty;

		/// <summary>
		/// Passing false for useUserOverride ignores the user's Windows regional overrides, so
		/// numbers and dates always use standard German formatting, for example a comma as decimal
		/// separator.
		/// </summary>
		private readonly CultureInfo _exactGerman = new CultureInfo("de-DE", false);

		/// <summary>
		/// Creates a print component bound to one GUID list and data server; both parameters are
		/// read during construction.
		/// </summary>
		public ElsterPrint(string guidList, IDataServer elsterDataServer)
		{
			_printGuidList = guidList;

			// The server must be assigned before the GetParam calls below, because they go through
			// this property; a null server therefore fails at the first GetParam.
			ElsterDataServer = elsterDataServer;

			string dataDirectory;
			// The empty string is passed as the default argument, and the out value replaces
			// DataPath whatever it holds.
			ElsterDataServer.GetParam(ElsterDbDeclarations.ParamIdentifier.DataDirectory, "", out dataDirectory);
			DataPath = dataDirectory;

			string appSettingsValue;
			ElsterDataServer.GetParam(ElsterDbDeclarations.ParamIdentifier.AppId, "", out appSettingsValue);
			AppId = appSettingsValue;
		}

		/// <summary>
		/// Builds the print protocol from XML; null or whitespace input leaves any earlier protocol
		/// unchanged.
		/// </summary>
		public void SetProtocolXml(string szProtocolXml)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(szProtocolXml))
				{
					// If parsing throws, the assignment never happens, so the previous protocol
					// stays in place.
					_printProtocol = new TaxDataPrintProtocol(szProtocolXml);
				}
			}
			catch (Exception ex)
			{
				// Parse errors are not rethrown; they appear only in a modal message box, and the
				// caller continues as if the call had succeeded.
				DebugMsg(ex.ToString());
			}
		}

		/// <summary>
		/// Replaces the GUID list given to the constructor; no validation is done.
		/// </summary>
		public void SetGuidList(string guidList)
		{
			_printGuidList = guidList;
		}

		/// <summary>
		/// Does nothing, and the argument is ignored.
		/// </summary>
		public void OnInitData(int lReportInit)
		{
		}

		/// <summary>
		/// Does nothing, and the argument is ignored.
		/// </summary>
		public void OnExitData(int lReportInit)
		{
		}

		/// <summary>
		/// Shows a modal box that blocks the calling thread until the user dismisses it; the header
		/// names _taxType, which is empty until it is set.
		/// </summary>
		public void DebugMsg(string msg)
		{
			MessageBox.Show(
				@"Break-Point im Formular der Steuerart " + _taxType + @" erreicht"
				+ "\r\n\r\n"
				+ msg);
		}

		public void SetActionType(int actionType)
		{
			// The cast does not check the range, so any int is stored, including values that match
			// no defined PrintActionType member.
			_actionType = (ElsterDbDeclarations.PrintActionType)actionType;
		}

		/// <summary>
		/// Hier werden die Nutzdaten vom Aufrufenden übergeben und intern gespeichert.
		/// </summary>
		/// <param name="xmlData">XML-Daten für den Ausdruck</param>
		public void SetPrintData(string xmlData)
		{
			// The string is stored exactly as given, with no parsing, so malformed or null data is
			// accepted here without error.
			_xmlData = xmlData;
		}

		/// <summary>
		/// Only the exact, case-sensitive names "IsSupervisor" and "IsTallatixProLine" are
		/// recognised. Any other name yields false. An exception from either check is logged as a
		/// warning and also yields false, so callers cannot tell "not granted" from "check failed".
		/// </summary>
		public bool IsOption(string option)
		{
			bool result = false;

			try
			{
				if (option == "IsSupervisor")
				{
					result = IsSupervisor();
				}
				else if (option == "IsTallatixProLine")
				{
					result = IsTallatixProLine();
				}
			}
			catch (Exception Ex)
			{
				Log.Warn(Ex.ToString());
				return false;
			}

			return result;

		}

		/// <summary>
		/// Only this class can replace the server, whereas AppId and DataPath have public setters
		/// and can be overwritten after construction.
		/// </summary>
		private IDataServer ElsterDataServer { get; set; }
		public string AppId { get; set; }
		public string DataPath { get; set; }
	}
}
