/*
 * Resolves the text and numbers printed on tax form PDFs, looking up each print variable by a
 * group letter and a number. GetUstVA and GetErklaerung dispatch on the groups "F", "B", "U", "P"
 * and "Z". They read the shared node fields and _steuerJahr, which must already be loaded, and
 * GetErklaerung also fetches fields from ElsterDataServer using the GUID from
 * GetGuidOfCurrentTaxCase. The numeric and currency getters return doubles, which
 * FormatCurrencyUstVA and FormatCurrencyLstA turn back into text through FormatPointComma. Every
 * public getter returns an empty value while _xmlDataIsValid is false, and an unknown variable
 * opens a warning MessageBox.
 */
using System;
using System.Xml;
using System.Windows.Forms;

using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.Elster.DataServer;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
	public partial class ElsterPrint : IElsterPrint20
	{
		/// <summary>
		/// Wird von jedem einzelmn Druckfeld aufgerufen, schaut zunaechst an Hand des XPath-Labels ob das Druckfeld im XML-Datenfile vorhanden ist
		/// und holt dann ggf. den Wert. Werden keine Knoten gefunden, wird mit dem Schema-Praefix erneut gesucht.
		/// </summary>
		/// <param name="searchTag">Konkreter XPath-Ausdruck</param>
		/// <param name="nodeRef">Ausgangsknoten der Suche</param>
		/// <param name="isBetrag">Druck eines Betrages</param>
		private string GetNodeText(string searchTag, XmlNode nodeRef, bool isBetrag, string nodeTaxType)
		{
			// The result stays empty when searchTag is empty or when no node is found at the
			// current index.
			var result = "";
			XmlNode nodeCurrent = null;

			if (searchTag != "")
			{
				// _nrOfNodes is shared state. After this branch it holds the match count, so a
				// search that found zero or several nodes sends later calls to
				// GetNodeNsIndependent until another member sets it back to 1.
				if (_nrOfNodes == 1)
				{
					if (searchTag.Contains("/@"))
					{
						// For a tag such as "Betrag/@wert", only the text before the first '/'
						// ("Betrag") selects the elements, and the text after '@' ("wert") names
						// the attribute.
						string[] parts = searchTag.Split('/');
						string xpath = parts[0];
						var nodeList = nodeRef.SelectNodes(xpath);
						// Retries with the _scheme prefix and _nsmgr when the unprefixed query
						// matches nothing, so elements in a namespace are still found.
						if (nodeList != null && nodeList.Count == 0 && _scheme != "")
						{
							nodeList = nodeRef.SelectNodes(_scheme + xpath, _nsmgr);
						}
						if (nodeList != null)
						{
							_nrOfNodes = nodeList.Count;
							// _nrOfRunningNode selects which occurrence is printed. An index at or
							// past the count leaves nodeCurrent null.
							if (_nrOfRunningNode < _nrOfNodes)
							{
								nodeCurrent = nodeList.Item(_nrOfRunningNode);
								if (nodeCurrent != null)
								{
									var attribs = nodeCurrent.Attributes;
									if (attribs != null)
									{
										string attrib = "";
										parts = searchTag.Split('@');
										try
										{
											// A missing attribute leaves attrib empty, and an
											// empty string is returned. Any exception is logged
											// and also ends in an empty string.
											if (attribs.GetNamedItem(parts[1]) != null)
												attrib = attribs.GetNamedItem(parts[1]).InnerText;
										}
										catch (Exception e)
										{
											Log.Warn(e.ToString());
											return "";
										}

										// Dots become commas before Convert.ToDecimal, which
										// parses with the current culture. Under a comma-decimal
										// culture, "1234.50" becomes "1234,50" and reads as
										// 1234.50, which is then printed with the N format of
										// _exactGerman. On overflow the result stays empty.
										if (isBetrag && attrib != "")
										{
											try
											{
												decimal convAttrib = Convert.ToDecimal(attrib.Replace('.', ','));
												result = string.Format(_exactGerman, "{0:N}", convAttrib);
											}
											catch (OverflowException e)
											{
												Log.Warn(e.ToString());
											}
										}
										else
											result = attrib;
										// Once an element with attributes is found, the method
										// returns here even when the attribute is empty. The
										// element lookup below runs only when there is no node at
										// that index or the node has no attributes.
										return result;
									}
								}
							}
						}
					}
					// Uses the full searchTag. When the attribute path fell through, this still
					// selects the attribute nodes themselves, and their InnerText is the value.
					var elementNodes = nodeRef.SelectNodes(searchTag);
					if (elementNodes != null && elementNodes.Count == 0 && _scheme != "")
					{
						elementNodes = nodeRef.SelectNodes(_scheme + searchTag, _nsmgr);
					}
					if (elementNodes != null)
					{
						_nrOfNodes = elementNodes.Count;
						if (_nrOfRunningNode < _nrOfNodes)
							nodeCurrent = elementNodes.Item(_nrOfRunningNode);
					}
				}
				else
					nodeCurrent = GetNodeNsIndependent(nodeRef, searchTag);

				if (nodeCurrent != null)
				{
					if (isBetrag)
					{
						try
						{
							// For LStA, every amount is printed in N format. AusgezKinderGeld is
							// handled the same way under both tax types.
							if (nodeTaxType == "LStA")
							{
								if (searchTag == "AusgezKinderGeld")
								{
									// "{0:0}" rounds to a whole number and a dot is appended, so
									// "250.00" parses as 250,00 and prints as "250.".
									decimal convKiGeld = Convert.ToDecimal(nodeCurrent.InnerText.Replace('.', ','));
									result = string.Format(_exactGerman, "{0:0}", convKiGeld) + ".";
								}
								else
								{
									decimal convLstA = Convert.ToDecimal(nodeCurrent.InnerText.Replace('.', ','));
									result = string.Format(_exactGerman, "{0:N}", convLstA);
								}
							}
							else
							{
								// Outside LStA, amounts other than AusgezKinderGeld are returned
								// as raw node text without any formatting.
								if (searchTag == "AusgezKinderGeld")
								{
									decimal convKiGeld = Convert.ToDecimal(nodeCurrent.InnerText.Replace('.', ','));
									result = string.Format(_exactGerman, "{0:0}", convKiGeld) + ".";
								}
								else
									result = nodeCurrent.InnerText;
							}
						}
						catch (OverflowException e)
						{
							// Only overflow is caught here and leaves the result empty. A
							// FormatException from non-numeric text is not caught and reaches the
							// caller.
							Log.Warn(e.ToString());
						}
					}
					else
						result = nodeCurrent.InnerText;
				}
			}
			return result;
		}

		/// <summary>
		/// Hole die Formularfelder einer UStVA unter Ruecksicht des Bundeslandes des Nutzers.
		/// </summary>
		/// <param name="bereich">Nummer der Druckvariable</param>
		public string GetUstVA(string gruppe, int bereich)
		{
			// Unknown numbers and groups open a modal MessageBox titled WarnHdr and return an
			// empty string, so printing waits until the box is closed.
			var result = "";

			if (!_xmlDataIsValid)
				return result;

			if (gruppe == "F")
			{
				switch (bereich)
				{
					case 1:
						// Group F reads the children of _nodeLxElsa with plain SelectSingleNode,
						// while GetErklaerung uses GetNodeNsIndependent. _nodeWrk is a shared
						// scratch field that every lookup overwrites.
						_nodeWrk = _nodeLxElsa.SelectSingleNode("Firma1");
						if(_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 2:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("Firma2");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 3:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("Strasse");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 4:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("Plz");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 5:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("Ort");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 6:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("Telefon");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 33:
						// Returns "11" unless BundesLand is missing or exactly "9". A missing node
						// gives an empty string.
						_nodeWrk = _nodeLxElsa.SelectSingleNode("BundesLand");
						if (_nodeWrk != null && _nodeWrk.InnerText != "9")
							result = "11";
						return result;
					case 34:
						// Returns "215811" only for "9". A missing node falls to "58" as well.
						_nodeWrk = _nodeLxElsa.SelectSingleNode("BundesLand");
						if (_nodeWrk != null && _nodeWrk.InnerText == "9")
							result = "215811";
						else
							result = "58";
						return result;
					case 35:
						// Breaks to the shared return of result after the switch.
						result = "EUR";
						break;
					case 90:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("FaName");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 91:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("FaStrasse");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 92:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("FaPlz");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 93:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("FaOrt");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 95:
						_nodeWrk = _nodeLxElsa.SelectSingleNode("SteuerNr");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					default:
						_warnMsg = "Funktion GetUstVA(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return result;
			}
			if (gruppe == "B")
			{
				switch (bereich)
				{
					case 11:
						// The Zeitraum code is turned into text by GetZeitanzeige. Without the
						// node, only the tax year is printed.
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Zeitraum");
						if (_nodeWrk != null)
							return GetZeitanzeige(_nodeWrk.InnerText.Trim(), _steuerJahr);
						return _steuerJahr != "" ? _steuerJahr : "";
					case 42:
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Zeitraum");
						if (_nodeWrk != null)
						{
							// Builds the last two characters of a four-character _steuerJahr plus
							// a two-character Zeitraum. A year ending in "24" with Zeitraum "41"
							// gives "2441", and any other lengths give an empty string.
							_wrk = _nodeWrk.InnerText.Trim();
							if (_wrk.Length == 2 && _steuerJahr.Length == 4)
								return _steuerJahr.Substring(2, 2) + _wrk;
						}
						result = "";
						break;
					default:
						_warnMsg = "Funktion GetUstVA(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return result;
			}
			if (gruppe == "U")
			{
				switch (bereich)
				{
					// 1000 and 1001 are constants that do not depend on the XML.
					case 1000:
						return "11";
					case 1001:
						return "58";
					case 1002:
						// Same period code as group B case 42, but it returns directly instead of
						// breaking.
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Zeitraum");
						if (_nodeWrk != null)
						{
							_wrk = _nodeWrk.InnerText.Trim();
							if (_wrk.Length == 2 && _steuerJahr.Length == 4)
								return _steuerJahr.Substring(2, 2) + _wrk;
						}
						result = "";
						return result;
					case 1100:
						_nodeWrk = GetNodeNsIndependent(_nodeNutzdatenHeader, "NutzdatenTicket");
						if (_nodeWrk == null)
						{
							return string.Empty;
						}
						return _nodeWrk.InnerText;
					case 1200:
						// The return value of GetField is not checked, so the result is whatever
						// the out parameter holds for "TransferTicket" of the current GUID.
						ElsterDataServer.GetField(GetGuidOfCurrentTaxCase().ToString(), "TransferTicket", out result);
						return result;
					default:
						_warnMsg = "Funktion GetUstVA(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						return result;
				}
			}
			if (gruppe == "P")
			{
				switch (bereich)
				{
					case 1:
						// Group P reads the sender fields from _nodeIfVars through the
						// namespace-independent lookup.
						_nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFSenderName");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 2:
						_nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFSenderStrasse");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 3:
						_nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFSenderPlz");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 4:
						_nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFSenderOrt");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 5:
						_nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFSenderTel");
						// The "Tel: " prefix is added only for a non-empty number, so a blank
						// field prints nothing. This case does not pass through
						// ReplaceQuotationMarks.
						if (_nodeWrk != null && !_nodeWrk.InnerText.Equals(string.Empty))
							return "Tel: " + _nodeWrk.InnerText;
						return string.Empty;
					case 6:
						_nodeWrk = GetNodeNsIndependent(_nodeIfVars, "IFSenderEmail");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 11:
						_nodeWrk = GetNodeNsIndependent(_nodeKorbInfo, "Status");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 12:
						_nodeWrk = GetNodeNsIndependent(_nodeKorbInfo, "DateDelivered");
						if (_nodeWrk == null)
							return string.Empty;
						// The delivery timestamp is printed through FormatDateTime, not as raw
						// text.
						return FormatDateTime(_nodeWrk.InnerText);
					case 21:
						// The year is printed only when it has exactly four characters, otherwise
						// an empty string.
						if (_steuerJahr.Length == 4)
							return _steuerJahr;
						result = string.Empty;
						break;
					case 99:
						_nodeWrk = GetNodeNsIndependent(_nodeParameter, "Testmerker");
						// The banner appears only for the three listed Testmerker values. A
						// missing node or any other value prints nothing.
						if (_nodeWrk != null)
							if (_nodeWrk.InnerText.Equals("700000004") ||
								_nodeWrk.InnerText.Equals("220000000") || _nodeWrk.InnerText.Equals("220002000"))
							{
								return "***Testfall***   ***Testfall***   ***Testfall***";
							}
						return string.Empty;
					default:
						_warnMsg = "Funktion GetUstVA(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return result;
			}
			if (gruppe == "Z")
			{
				switch (bereich)
				{
					case 1:
						// Group Z reads the delivering sender from _nodeSendungsLieferant. Unlike
						// group P, the telephone here is quote-replaced too.
						_nodeWrk = GetNodeNsIndependent(_nodeSendungsLieferant, "Name");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 2:
						_nodeWrk = GetNodeNsIndependent(_nodeSendungsLieferant, "Strasse");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 3:
						_nodeWrk = GetNodeNsIndependent(_nodeSendungsLieferant, "Plz");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 4:
						_nodeWrk = GetNodeNsIndependent(_nodeSendungsLieferant, "Ort");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 5:
						_nodeWrk = GetNodeNsIndependent(_nodeSendungsLieferant, "Tel");
						if (_nodeWrk != null && !_nodeWrk.InnerText.Equals(string.Empty))
							return "Tel: " + ReplaceQuotationMarks(_nodeWrk.InnerText);
						return string.Empty;
					case 6:
						_nodeWrk = GetNodeNsIndependent(_nodeSendungsLieferant, "Email");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					default:
						_warnMsg = "Funktion GetUstVA(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						return result;
				}
			}
			// Reached when no letter matched. The comparison is case-sensitive, so "f" ends here.
			_warnMsg = "Funktion GetUstVA(): Unbekannte Druckvariablengruppe " + gruppe;
			MessageBox.Show(_warnMsg, WarnHdr);
			return result;
		}
		/// <summary>
		/// Ersetzt HTML-Anfuehrungszeichen durch normale Anfuehrungszeichen
		/// </summary>
		private static string ReplaceQuotationMarks(string innerText)
		{
			// Only the &quot; entity is decoded. Other entities are printed as they stand.
			return innerText.Replace("&quot;", "\"");
		}

		/// <summary>
		/// Hole die Formularfelder von ESt, KSt, GewSt sowie der Zusammenfassenden Meldung, jeweils fuer den Steuerpflichtigen,
		/// Ehepartner und Berater.
		/// </summary>
		/// <param name="gruppe">Gruppe der Druckvariable, Buchstaben F, B, U, P oder Z.</param>
		/// <param name="bereich">Nummer der Druckvariable</param>
		/// <returns>Wert der Druckvariable</returns>
		public string GetErklaerung(string gruppe, int bereich)
		{
			var result = "";

			if (!_xmlDataIsValid)
				return result;

			// The GUID is computed before any dispatch. If _printGuidList is neither a GUID nor
			// XML, the XML parsing in GetGuidOfCurrentTaxCase throws on every call, even for
			// groups that never use it.
			var guid = GetGuidOfCurrentTaxCase().ToString();

			if (gruppe == "F")
			{
				switch (bereich)
				{
					case 1:
						// Same variables and rules as group F of GetUstVA, but looked up with
						// GetNodeNsIndependent.
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "Firma1");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 2:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "Firma2");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 3:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "Strasse");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 4:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "Plz");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 5:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "Ort");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 6:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "Telefon");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 33:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "BundesLand");
						if (_nodeWrk != null && _nodeWrk.InnerText != "9")
							result = "11";
						return result;
					case 34:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "BundesLand");
						if (_nodeWrk != null && _nodeWrk.InnerText == "9")
							result = "215811";
						else
							result = "58";
						return result;
					case 35:
						result = "EUR";
						break;
					case 90:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "FaName");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 91:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "FaStrasse");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 92:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "FaPlz");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 93:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "FaOrt");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 95:
						_nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "SteuerNr");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					default:
						_warnMsg = "Funktion GetErklaerung(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return result;
			}
			if (gruppe == "B")
			{
				switch (bereich)
				{
					case 11:
						// Case 11 looks under "Vorsatz/Zeitraum", while case 42 below uses
						// "Zeitraum" directly.
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Vorsatz/Zeitraum");
						if (_nodeWrk != null)
							return GetZeitanzeige(_nodeWrk.InnerText.Trim(), _steuerJahr);
						return _steuerJahr != string.Empty ? _steuerJahr : string.Empty;
					case 42:
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Zeitraum");
						if (_nodeWrk != null)
						{
							_wrk = _nodeWrk.InnerText.Trim();
							if (_wrk.Length == 2 && _steuerJahr.Length == 4)
								return _steuerJahr.Substring(2, 2) + _wrk;
						}
						result = string.Empty;
						break;
					default:
						_warnMsg = "Funktion GetErklaerung(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return result;
			}
			if (gruppe == "U")
			{
				switch (bereich)
				{
					case 1000:
						return "11";
					case 1001:
						return "58";
					case 1002:
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Zeitraum");
						if (_nodeWrk != null)
						{
							_wrk = _nodeWrk.InnerText.Trim();
							if (_wrk.Length == 2 && _steuerJahr.Length == 4)
								return _steuerJahr.Substring(2, 2) + _wrk;
						}
						result = string.Empty;
						return result;
					case 1100:
						_nodeWrk = GetNodeNsIndependent(_nodeNutzdatenHeader, "NutzdatenTicket");
						if (_nodeWrk == null)
							return string.Empty;
						// Unlike GetUstVA, the ticket text passes through ReplaceQuotationMarks.
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 1200:
						ElsterDataServer.GetField(guid, "TransferTicket", out result);
						return result;
					default:
						_warnMsg = "Funktion GetErklaerung(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						return result;
				}
			}
			if (gruppe == "P")
			{
				switch (bereich)
				{
					case 1:
						// Sender fields 1 to 6 and 12 come from ElsterDataServer keyed by the
						// tax-case GUID, while cases 11 and 99 still read the XML.
						ElsterDataServer.GetField(guid, "DatLiefName", out result);
						return ReplaceQuotationMarks(result);
					case 2:
						ElsterDataServer.GetField(guid, "DatLiefStrasse", out result);
						return ReplaceQuotationMarks(result);
					case 3:
						ElsterDataServer.GetField(guid, "DatLiefPlz", out result);
						return ReplaceQuotationMarks(result);
					case 4:
						ElsterDataServer.GetField(guid, "DatLiefOrt", out result);
						return ReplaceQuotationMarks(result);
					case 5:
						ElsterDataServer.GetField(guid, "DatLiefTel", out result);
						// "Tel: " is prefixed only when the server returned a non-empty value.
						if (result != string.Empty)
						result = "Tel: " + result;
						return ReplaceQuotationMarks(result);
					case 6:
						ElsterDataServer.GetField(guid, "DatLiefEmail", out result);
						return ReplaceQuotationMarks(result);
					case 11:
						_nodeWrk = GetNodeNsIndependent(_nodeKorbInfo, "Status");
						if (_nodeWrk == null)
							return string.Empty;
						return ReplaceQuotationMarks(_nodeWrk.InnerText);
					case 12:
						ElsterDataServer.GetField(guid, "DateDelivered", out result);
						return FormatDateTime(result);
					case 21:
						if (_steuerJahr.Length == 4)
							return _steuerJahr;
						result = string.Empty;
						break;
					case 99:
						_nodeWrk = GetNodeNsIndependent(_nodeParameter, "Testmerker");
						if (_nodeWrk != null)
							if (_nodeWrk.InnerText.Equals("700000004") ||
								_nodeWrk.InnerText.Equals("220000000") || _nodeWrk.InnerText.Equals("220002000"))
							{
								return "***Testfall***   ***Testfall***   ***Testfall***";
							}
						return string.Empty;
					default:
						_warnMsg = "Funktion GetErklaerung(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return result;
			}
			if (gruppe == "Z")
			{
				switch (bereich)
				{
					case 1:
						// Group Z fields also come from ElsterDataServer under the "DatSend" field
						// names.
						ElsterDataServer.GetField(guid, "DatSendName", out result);
						return ReplaceQuotationMarks(result);
					case 2:
						ElsterDataServer.GetField(guid, "DatSendStrasse", out result);
						return ReplaceQuotationMarks(result);
					case 3:
						ElsterDataServer.GetField(guid, "DatSendPlz", out result);
						return ReplaceQuotationMarks(result);
					case 4:
						ElsterDataServer.GetField(guid, "DatSendOrt", out result);
						return ReplaceQuotationMarks(result);
					case 5:
						ElsterDataServer.GetField(guid, "DatSendTel", out result);
						if (result != "")
							result = "Tel: " + result;
						return ReplaceQuotationMarks(result);
					case 6:
						ElsterDataServer.GetField(guid, "DatSendEmail", out result);
						return ReplaceQuotationMarks(result);
					default:
						_warnMsg = "Funktion GetErklaerung(): Unbekannte Druckvariable " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						return result;
				}
			}
			_warnMsg = "Funktion GetErklaerung(): Unbekannte Druckvariablengruppe " + gruppe;
			MessageBox.Show(_warnMsg, WarnHdr);
			return result;
		}

		/// <summary>
		/// Sucht in den Druck-Metadaten nach der GUID
		/// </summary>
		private Guid GetGuidOfCurrentTaxCase()
		{
			// A bare GUID string is parsed directly. Anything else is treated as XML below.
			if (Guid.TryParse(_printGuidList, out var guid))
			{
				return _printGuidList == null ? Guid.Empty : new Guid(_printGuidList);
			}

			// The XML must contain a GuidList root with a GUID child, and a missing node yields
			// Guid.Empty. Malformed XML throws XmlException, and non-GUID text throws
			// FormatException from the Guid constructor.
			var nodeGuidList = new XmlDocument();
			nodeGuidList.LoadXml(_printGuidList);
			var xmlNodeGuid = nodeGuidList.SelectSingleNode("GuidList/GUID");
			return xmlNodeGuid == null ? Guid.Empty : new Guid(xmlNodeGuid.InnerText);
		}

		/// <summary>
		/// kombiniert XML-Zeitraumkennzahl und Steuerjahr
		/// </summary>
		/// <param name="zeitraum">Zweistellige numerische Zeitraumnummer</param>
		/// <param name="steuerJahr">Jahreszahl als String</param>
		/// <returns>Textliche Darstellung des gueltigen Zeitraumes</returns>
		public string GetZeitanzeige(string zeitraum, string steuerJahr)
		{
			// Stores the raw code in _timeCode as a side effect for other members, even when the
			// code is not recognised.
			_timeCode = zeitraum;
			switch (zeitraum)
			{
				// Codes must be exactly two characters: "01" to "12" are months, "19" is the whole
				// year, and "41" to "44" are quarters. "43" gives "3. Quartal " plus the year,
				// while "3" or "00" give an empty string.
				case "01":
					return "Januar " + steuerJahr;
				case "02":
					return "Februar " + steuerJahr;
				case "03":
					return "März " + steuerJahr;
				case "04":
					return "April " + steuerJahr;
				case "05":
					return "Mai " + steuerJahr;
				case "06":
					return "Juni " + steuerJahr;
				case "07":
					return "Juli " + steuerJahr;
				case "08":
					return "August " + steuerJahr;
				case "09":
					return "September " + steuerJahr;
				case "10":
					return "Oktober " + steuerJahr;
				case "11":
					return "November " + steuerJahr;
				case "12":
					return "Dezember " + steuerJahr;
				case "19":
					return "Jahr " + steuerJahr;
				case "41":
					return "1. Quartal " + steuerJahr;
				case "42":
					return "2. Quartal " + steuerJahr;
				case "43":
					return "3. Quartal " + steuerJahr;
				case "44":
					return "4. Quartal " + steuerJahr;
				default:
					return "";
			}
		}
		/// <summary>
		/// Zu druckende Zahl bzw. Indikatorwert
		/// </summary>
		public double GetNumericUstVA(string gruppe, int bereich)
		{
			// Invalid data and unknown variables both yield 0. Unknown variables also show the
			// warning box.
			double number = 0;

			if (!_xmlDataIsValid)
				return number;

			if (gruppe == "F")
			{
				// Group F knows only 36, which always returns 1.
				if (bereich == 36)
					number = 1;
				else
				{
					_warnMsg = "Funktion GetNumericUstVA(): Unbekannter Bereich " + bereich.ToString() + 
						" in Gruppe " + gruppe;
					MessageBox.Show(_warnMsg, WarnHdr);
				}
				return number;
			}
			if (gruppe == "B")
			{
				// Case 10 is accepted silently with 0, while 999 returns the constant 4608.
				if (bereich == 10)
				{
				}
				else if (bereich == 999)
					number = 4608;
				else
				{
					_warnMsg = "Funktion GetNumericUstVA(): Unbekannter Bereich " + bereich.ToString() + 
						" in Gruppe " + gruppe;
					MessageBox.Show(_warnMsg, WarnHdr);
				}
				return number;
			}
			if (gruppe == "U")
			{
				switch (bereich)
				{
					case 1008:
						return 0;
					case 1009:
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz38");
						if (_nodeWrk != null)
						{
							// Kz38 is parsed with the current culture and without the dot-to-comma
							// replacement that GetCurrencyValueUstVA does. Parse errors are not
							// caught here.
							number = Convert.ToDouble(_nodeWrk.InnerText.Trim());
							return number;
						}
						number = 0;
						break;
					default:
						_warnMsg = "Funktion GetNumericUstVA(): Unbekannter Bereich " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return number;
			}
			_warnMsg = "Funktion GetNumericUstVA(): Unbekannte Gruppe " + gruppe;
			MessageBox.Show(_warnMsg, WarnHdr);
			return number;
		}
		/// <summary>
		/// Zu druckende Zahl bzw. Indikatorwert
		/// </summary>
		public double GetNumericErklaerung(string gruppe, int bereich)
		{
			// Mirrors GetNumericUstVA case for case, including the warning texts naming
			// GetNumericUstVA.
			double number = 0;

			if (!_xmlDataIsValid)
				return number;

			if (gruppe == "F")
			{
				if (bereich == 36)
					number = 1;
				else
				{
					_warnMsg = "Funktion GetNumericUstVA(): Unbekannter Bereich " + bereich.ToString() + 
						" in Gruppe " + gruppe;
					MessageBox.Show(_warnMsg, WarnHdr);
				}
				return number;
			}
			if (gruppe == "B")
			{
				if (bereich == 10)
				{
				}
				else if (bereich == 999)
					number = 4608;
				else
				{
					_warnMsg = "Funktion GetNumericUstVA(): Unbekannter Bereich " + bereich.ToString() + 
						" in Gruppe " + gruppe;
					MessageBox.Show(_warnMsg, WarnHdr);
				}
				return number;
			}
			if (gruppe == "U")
			{
				switch (bereich)
				{
					case 1008:
						return 0;
					case 1009:
						_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz38");
						if (_nodeWrk != null)
						{
							number = Convert.ToDouble(_nodeWrk.InnerText.Trim());
							return number;
						}
						number = 0;
						break;
					default:
						_warnMsg = "Funktion GetNumericUstVA(): Unbekannter Bereich " + bereich.ToString() + 
							" in Gruppe " + gruppe;
						MessageBox.Show(_warnMsg, WarnHdr);
						break;
				}
				return number;
			}
			_warnMsg = "Funktion GetNumericUstVA(): Unbekannte Gruppe " + gruppe;
			MessageBox.Show(_warnMsg, WarnHdr);
			return number;
		}


		/// <summary>
		/// Liefert Wert einer wahrscheinlich currency-Variable aus den XML-Daten.
		/// </summary>
		public double GetCurrencyValueUstVA(string gruppe, int bereich, int ccID)
		{
			double cValue = 0;
			if (!_xmlDataIsValid)
				return cValue;

			if (gruppe == "U")
			{
				// Numbers above 200 are shifted down, so both 281 and 81 read the node Kz81.
				if (bereich > 200)
					bereich = bereich - 200;
				_nodeWrk = GetNodeNsIndependent(_nodeSteuerDetails, "Kz" + bereich.ToString());
				if (_nodeWrk != null)
				{
					_wrk = _nodeWrk.InnerText.Replace('.', ',').Trim();
					if (_wrk != "")
					{
						try
						{
							cValue = Convert.ToDouble(_wrk);
						}
						catch (OverflowException e)
						{
							Log.Warn(e.ToString());
						}
					}
				}
				return cValue;
			}
			// Only group U is supported.
			_warnMsg = "Funktion GetCurrencyValueUstVA(): Unbekannte Gruppe " + gruppe;
			MessageBox.Show(_warnMsg, WarnHdr);
			return cValue;
		}
		/// <summary>
		/// Formatierung einer currency-Zahl fuer das Ausdrucken.
		/// </summary>
		public string FormatCurrencyUstVA(int ccID, int format, double value)
		{
			string result = "";
			if (!_xmlDataIsValid)
				return result;

			// "F" gives two decimals in the current culture. Under a comma-decimal culture, 1234.5
			// becomes "1234,50" and FormatPointComma turns it into "1.234,50".
			result = value.ToString("F");
			return FormatPointComma(result);
		}
		/// <summary>
		/// Formatierung einer currency-Zahl fuer das Ausdrucken.
		/// </summary>
		public string FormatCurrencyLstA(int ccID, int format, double value)
		{
			string result = "";
			if (!_xmlDataIsValid)
				return result;

			// Same steps as FormatCurrencyUstVA: two decimals, then thousands grouping.
			result = value.ToString("F");
			return FormatPointComma(result);
		}
		/// <summary>
		/// Tausender-Trennung und Umwandeln des US-Dezimaltrennzeichens
		/// </summary>
		public string FormatPointComma(string value)
		{
			// Punkt vor dem Komma entfernen
			string result;
			// Splits at the decimal comma. The integer part is stripped of spaces and existing
			// dots so the grouping is rebuilt from scratch. It must not be empty, because its
			// first character is read.
			var parts = value.Split(',');
			string wrk = parts[0].Replace(" ", "");
			wrk = wrk.Replace(".", "");
			int j = 1;
			while (true)
			{
				int i = 0;
				// Wert kann ein Minus-Zeichen haben
				if (wrk.Substring(0, 1) == "-")
					i = 1;
				// Inserts a dot every three digits from the right, and i keeps a leading minus out
				// of the count. Trace for "-1234567": a dot at index 5 gives "-1234.567", a dot at
				// index 2 gives "-1.234.567", then the length 10 is at most 12 and the loop stops.
				if (wrk.Length <= (4 * j - 1) + i)
					break;
				wrk = wrk.Insert(wrk.Length - (4 * j - 1), ".");
				j++;
			}
			// The fraction is appended unchanged after a comma. A value with more than one comma
			// yields an empty string.
			switch (parts.Length)
			{
				case 1:
					result = wrk;
					break;
				case 2:
					result = wrk + "," + parts[1];
					break;
				default:
					result = "";
					break;
			}
			return result;
		}
	}
}
