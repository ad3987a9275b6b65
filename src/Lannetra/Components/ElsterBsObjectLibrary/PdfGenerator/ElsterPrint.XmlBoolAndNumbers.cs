/*
 * Answers print-layout queries, keyed by path-like tag strings, by turning values from a loaded
 * Elster XML document into booleans and numbers for a form renderer. For row-based tags, XMLBool
 * calls LstACheckAndGetKzFromXml first. That method maps a form row to a field code, depending on
 * tax year and state code, and fills the shared fields _lfdZeileKennzahl, _lfdZeileKzText and
 * _lfdZeileKzWert. IsZeileKzWertGroesserNull then reads _lfdZeileKzWert, so it is only meaningful
 * right after that lookup. Field elements are found through GetNodeNsIndependent, which retries
 * the XPath under several namespace prefixes. Tags that no branch handles show a modal message box
 * and evaluate to false or zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Forms;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using System.Xml;
using System.Xml.XPath;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{	
	public partial class ElsterPrint : IElsterPrint20
	{
		/// <summary>
		/// Dispatches on the exact tag text, so a tag with different spelling or spacing falls
		/// through to the default branch. The row-based groups all follow one pattern: run the row
		/// lookup, then test either the mapped code or the stored value.
		/// </summary>
		public Boolean XMLBool(string printTag)
		{
			Boolean result;
			string value;//Dim
			switch (printTag)
			{
				// Dieses tag ist so zwar unschön (weil auf die Kennzahl im XML gemappt werden muss, aber der Mapping vom XML auf die Zeilenkennzahl ist hier schon "angelegt"... und das gilt auch für diejenigen, die die hier verwendeten Komponenten nutzen, also ein "Standard"
				case "Bericht/Zeilen17_32/IstKennzahlGroesserNull":
					// The row counter and its maximum come from fields, and the lookup rewrites
					// the shared code, text and value fields on every call. Any later check
					// therefore sees only the row evaluated last.
					if (LstACheckAndGetKzFromXml(_lfdKennzahlZeile17Bis32, _maxKennzahlenZeile17Bis32))
					{
						// The lookup returns true only after mapping a code above zero, so this is
						// true exactly when the lookup succeeds, even if the XML has no element
						// for that code.
						result = _lfdZeileKennzahl > 0;
					}
					else
					{
						result = false;
					}
					break;
				case "Bericht/Zeilen17_32/IstBetragGroesserNull":
					if (LstACheckAndGetKzFromXml(_lfdKennzahlZeile17Bis32, _maxKennzahlenZeile17Bis32))
					{
						// Passes the mapped code rather than the row number into the amount check.
						// For example, row 23 maps to code 49, which IsZeileKzWertGroesserNull
						// treats as true whenever any value text was found.
						result = this.IsZeileKzWertGroesserNull(_lfdZeileKennzahl);
					}
					else
					{
						result = false;
					}
					break;

				case "Bericht/Zeilen19_21/IstKennzahlGroesserNull":
					// Rows 19 and 20 depend on the tax year. Row 19 gives code 43 for "2008" but
					// 44 for "2009", and row 20 gives 46 for "2008" but 43 for "2009".
					if (LstACheckAndGetKzFromXml(_lfdKennzahlZeile19Bis21, _maxKennzahlenZeilen19Bis21))
					{
						result = _lfdZeileKennzahl > 0;
					}
					else
					{
						result = false;
					}
					break;
				case "Bericht/Zeilen19_21/IstBetragGroesserNull":
					if (LstACheckAndGetKzFromXml(_lfdKennzahlZeile19Bis21, _maxKennzahlenZeilen19Bis21))
					{
						result = this.IsZeileKzWertGroesserNull(_lfdZeileKennzahl);
					}
					else
					{
						result = false;
					}
					break;

				case "Bericht/Zeilen23_30/IstKennzahlGroesserNull":
					// Most rows in this range map by state code, and many state codes yield 0
					// there, in which case both tags of this group evaluate to false.
					if (LstACheckAndGetKzFromXml(_lfdKennzahlZeile23Bis30, _maxKennzahlenZeile23Bis30))
					{
						result = _lfdZeileKennzahl > 0;
					}
					else
					{
						result = false;
					}
					break;
				case "Bericht/Zeilen23_30/IstBetragGroesserNull":
					if (LstACheckAndGetKzFromXml(_lfdKennzahlZeile23Bis30, _maxKennzahlenZeile23Bis30))
					{
						result = this.IsZeileKzWertGroesserNull(_lfdZeileKennzahl);
					}
					else
					{
						result = false;
					}
					break;

				case "Bericht/IstKennzahlGroesserNull18":
					// Passing 18 as both row and maximum evaluates exactly row 18, which maps to
					// code 41.
					if (this.LstACheckAndGetKzFromXml(18, 18))
					{
						result = _lfdZeileKennzahl > 0;
					}
					else
					{
						result = false;
					}
					break;
				case "Bericht/IstBetragGroesserNull18":
					if (this.LstACheckAndGetKzFromXml(18, 18))
					{
						// Here the row number 18 is passed instead of code 41, so the amount check
						// takes its default branch and requires a nonzero value.
						result = this.IsZeileKzWertGroesserNull(18);
					}
					else
					{
						result = false;
					}
					break;

				case "Bericht/IstKennzahlGroesserNull22":
					// Row 22 maps to code 48 regardless of year or state.
					if (this.LstACheckAndGetKzFromXml(22, 22))
					{
						result = _lfdZeileKennzahl > 0;
					}
					else
					{
						result = false;
					}
					break;
				case "Bericht/IstBetragGroesserNull22":
					if (this.LstACheckAndGetKzFromXml(22, 22))
					{
						result = this.IsZeileKzWertGroesserNull(22);
					}
					else
					{
						result = false;
					}
					break;

				case "Bericht/IstKennzahlGroesserNull31":
					// Row 31 maps to code 63 only for state codes "6" and "10". For every other
					// state the lookup yields 0 and the result is false.
					if (this.LstACheckAndGetKzFromXml(31, 31))
					{
						result = _lfdZeileKennzahl > 0;
					}
					else
					{
						result = false;
					}
					break;
				case "Bericht/IstBetragGroesserNull31":
					if (this.LstACheckAndGetKzFromXml(31, 31))
					{
						result = this.IsZeileKzWertGroesserNull(31);
					}
					else
					{
						result = false;
					}
					break;
				
				case "Bericht/BenoetigtHinweis":
				case "TaxRegistrationReport/Misc/IsAdviceNecessary":
					// Only the listed time codes need the note; any other value, including an
					// empty or unset code, gives false.
					switch (_timeCode)
					{
						case "19":
						case "41":
						case "42":
						case "43":
						case "44":
							result = true;
							break;
						default:
							result = false;
							break;
					}
					break;

				case "Elster/DatenTeil/Nutzdatenblock/NutzdatenHeader/Hersteller/ProduktName":
					// Treats the field as present when the returned text differs from the empty
					// string. The same non-empty test repeats for every plain element and
					// attribute tag below.
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/TransferHeader/TransferTicket":
					// jetzt auslesen, wegen eventuell von uns angelegtem Transferticket
					GetXmlValue(printTag);
					// The value is read and discarded, so this tag evaluates to true whatever the
					// XML contains.
					result = true;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/NutzdatenHeader/NutzdatenTicket":
					value = GetXmlValue(printTag);
					// Unlike the neighbouring tags, this one treats a whitespace-only ticket as
					// missing as well.
					result = !string.IsNullOrWhiteSpace(value);
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Info/SendingDate":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Info/TransferTicket":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Info/NutzdatenTicket":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Namenszusatz":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Namensvorsatz":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Titel":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Anschriftenzusatz":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Str":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Hausnummer":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/HNrZusatz":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/PLZ":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/AuslandsPLZ":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Ort":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;
				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/ArbGStNr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/Str":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/Hausnummer":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/HNrZusatz":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/AnzahlU":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Grossbuchstaben":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnKiSteuer":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/EhegKiSteuer":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ErmStBetrMKalJahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/LSteuerMKalJahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/SoliMKalJahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/KiSteuerArbnMKalJahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/KiSteuerEhegMKalJahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/KurzArbGeld":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbLohnDBA":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbLohnATE":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbgLeistg":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/PauschArbgLeistg":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StPflichtArbLohnMKalJahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiVerpfleg":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiDopHaushalt":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbgAnteilRenVers":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilRenVers":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbgZuschKrankVers":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilSozVers":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/AusgezKinderGeld":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Kammerbeitrag":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Kammerbeitrag/Wert/@name":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@beginn":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@ende":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@einmversbezug":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BMGVersFreibetrag/@beginn":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@bmgfreibetrag":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@ende":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@beginn":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@jahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@einmversbezug":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kirchensteuerabzug/@ehegkonfession":
				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Kirchensteuerabzug/@ehegkonfession":
					// Both the older and the ELStAM-nested paths share this branch, so either
					// document layout yields the same answer.
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerfreibetrag/Jahr/.":
				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerfreibetrag/@jahr":
					// The year may come either from a child element or from an attribute. Each
					// spelling is looked up as given.
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Hinzurechnungsbetrag/Jahr/.":
				case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Hinzurechnungsbetrag/@jahr":
					value = GetXmlValue(printTag);
					result = value != string.Empty;
					break;

				case "Elster/Employees/Info/IsAccepted":
					value = GetXmlValue(printTag);
					// An empty value yields false without parsing. Otherwise Convert.ToBoolean
					// accepts "True" or "False" in any letter case and throws a FormatException
					// for other text.
					result = !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
					break;

				case "Elster/Employees/Info/IsSent":
					value = GetXmlValue(printTag);
					result = !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
					break;

				case "Elster/Employees/Employee/gesendet":
					value = GetXmlValue(printTag);
					result = !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
					break;

				case "IsRenderModeReport":
					// True for every print action type except EBrief.
					result = _actionType != ElsterDbDeclarations.PrintActionType.EBrief;
					break;

				case "IsSammelelsterAvailable":
					// The answer comes entirely from IsTallatixProLine, with no XML lookup.
					result = this.IsTallatixProLine();
					break;

				default:
					// Shows a modal dialog naming the tag, then continues rendering with false.
					MessageBox.Show("In XMLBool() fehlt die Auswertung für " + printTag);
					result = false;
					break;
			}

			return result;
		}//XMLBool


		/// <summary>
		/// The comparison rule depends on the number passed in, which is a field code for the
		/// grouped row tags but a row number for the tags with fixed rows 18, 22 and 31.
		/// </summary>
		private Boolean IsZeileKzWertGroesserNull(int zeile)
		{
			// An empty value, which the lookup leaves when no element was found, always yields
			// false.
			if (_lfdZeileKzWert != "")
			{
				try
				{
					// Convert.ToDecimal parses with the current thread culture. This is why the
					// lookup turns "12.50" into "12,50" before storing it.
					switch (zeile)
					{
						case 10:
						case 26:
						case 29:
							// nur größer als 0
							return Convert.ToDecimal(_lfdZeileKzWert) > 0.00M;
						case 86:
							// größer gleich 0
							return Convert.ToDecimal(_lfdZeileKzWert) >= 0.00M;
						// These numbers count as set as soon as any value text exists, without
						// parsing it.
						case 49:
						case 83:	
							return true;
						default:
							// ungleich 0
							return Convert.ToDecimal(_lfdZeileKzWert) != 0.00M;
					}
				}
				catch (OverflowException ex)
				{
					// Only an overflowing number is caught here; it is logged and the method falls
					// through to return false.
					Log.Warn(ex.ToString());
				}
			}
			return false;
		}//IsZeileKzWertGroesserNull

public double XMLLong(string printTag)
{
	double result = 0.0;//Dim 
	try
	{
		var value = GetXmlValue(printTag);
		if (value != "")
		{
			result = Convert.ToDouble(value);
		}
	}
	catch (OverflowException ex)
	{
		// On overflow, the exception is logged, a dialog names the tag, and 0.0 is returned.
		Log.Warn(ex.ToString());
		MessageBox.Show("Fehler bei XMLLong " + printTag);
	}

	return result;
}//XMLLong

		/// <summary>
		/// Reads the value through XMLString and parses it as a double. A German number format is
		/// the default, and a leading dot on the tag selects US format instead.
		/// </summary>
		public double XMLDouble(string printTag)
		{
			var result = 0.0;//Dim
			try
			{
				IFormatProvider formatProvider = new CultureInfo("de-DE", true);
				IFormatProvider frmtenUS = new CultureInfo("en-US", true);

				// For example, ".Foo/Bar" is looked up as "Foo/Bar" and parsed with en-US, so
				// "1234.5" reads as 1234.5. Without the dot, de-DE reads "1.234,5" as 1234.5.
				if (printTag.Length > 0 && printTag[0] == '.')
				{
					printTag = printTag.Substring(1);
					formatProvider = frmtenUS;
				}
				// A successful parse is rounded to three decimals, so 12.34567 becomes 12.346. An
				// empty or unparsable value yields -99999999.0 instead of 0.
				if (double.TryParse(XMLString(printTag), NumberStyles.Any, formatProvider, out result))
					result = Math.Round(result, 3);
				else
					result = -99999999.0;

			}
			catch (OverflowException ex)
			{
				Log.Warn(ex.ToString());
				MessageBox.Show("Fehler bei XMLDouble " + printTag);
			}

			return result;

		}//XMLDouble


		/// <summary>
		/// Plain ordinal string replacement. String.Replace throws when the search text is null or
		/// empty, and eingabe must not be null.
		/// </summary>
		public string StringErsetzen(string eingabe, string such, string ersetz)
		{
			var result = eingabe.Replace(such, ersetz);
			// An empty result becomes a single space, so replacing "-" with "" in "-" returns " ".
			if (result == "")
			{
				result = " ";
			}
			return result;
		}


		/// <summary>
		/// initialisiert _lfdZeileKennzahl, _lfdZeileKzText und _lfdZeileKzWert
		/// </summary>
		/// <param name="lfdKzZeile"></param>
		/// <param name="maxKzZeile"></param>
		/// <returns></returns>
		private bool LstACheckAndGetKzFromXml(int lfdKzZeile, int maxKzZeile)
		{
			var result = false;
			XmlNode xmlNode = _nodeSteuerDetails;
			// All three shared fields are reset before any early return, so a failed lookup never
			// leaves the previous row's code or value behind.
			_lfdZeileKennzahl = 0;
			_lfdZeileKzText = "";
			_lfdZeileKzWert = "";
			string bundesLand = "";

			// für Baden-Württemberg und 2011 müssen Anpassungen erfolgen. - es gibt auch welche teilw. in den Formularlayouts (Muster)
			if (_nodeLxElsa != null)
			{
				// The state code is read only when the state-data node exists. Without that node,
				// bundesLand stays empty and every state-specific switch takes its default branch.
				_nodeWrk = _nodeLxElsa.SelectSingleNode("BundesLand");
				// If the node exists but lacks a state code, the method returns false with the
				// fields already cleared, and no row is evaluated.
				if (_nodeWrk == null)
				{
					// irgendetwas hat nicht geklappt
					return false;
				}
				bundesLand = _nodeWrk.InnerText;
			}
			// A row beyond the maximum is reported and returns false. Rows at or below it are
			// mapped even when they lie outside 17 to 32, which leads to the default branch.
			if (lfdKzZeile <= maxKzZeile)
			{
				//Zeilenzähler ist innerhalb der erlaubten Zeilen 
				//ermittlung der Kennzahl
				//Kennzahlmapping in Zeilen zur Kennzahl siehe:  [XML-Schema für Arbeitnehmer] LStA_Arbeitn_2010_v_14
				switch (lfdKzZeile)
				{
					case 17:
						_lfdZeileKennzahl = 42;
						break;
					case 18:
						_lfdZeileKennzahl = 41;
						break;
					case 19:
						// _steuerJahr is compared as text here, so only the exact strings "2006",
						// "2007" and "2008" select the older code.
						switch (_steuerJahr)
						{
							case "2006":
							case "2007":
							case "2008":
								_lfdZeileKennzahl = 43;
								break;
							default:
								_lfdZeileKennzahl = 44;
								break;
						}
						break;
					case 20:
						switch (_steuerJahr)
						{
							case "2006":
							case "2007":
							case "2008":
								_lfdZeileKennzahl = 46;
								break;
							default:
								_lfdZeileKennzahl = 43;
								break;
						}
						break;
					case 21:
						_lfdZeileKennzahl = 33;
						break;
					case 22:
						_lfdZeileKennzahl = 48;
						break;
					case 23:
						_lfdZeileKennzahl = 49;
						break;
					case 24:
						_lfdZeileKennzahl = 47;
						break;
					case 25:
						// For state code "8", _steuerJahr must be an integer string because
						// Int32.Parse throws otherwise. Year 2011 gives 0, so the row is skipped,
						// while 2012 gives 61.
						if (bundesLand == "8")
							_lfdZeileKennzahl = Int32.Parse(_steuerJahr) <= 2011 ? 0 : 61;
						else
							_lfdZeileKennzahl = 61;
						break;
					case 26:
						if (bundesLand == "8")
							_lfdZeileKennzahl = Int32.Parse(_steuerJahr) <= 2011 ? 0 : 62;
						else
							_lfdZeileKennzahl = 62;
						break;
					case 27:
						// With no state code available, row 27 falls to the default and uses code
						// 64, while rows 28 to 31 fall to 0.
						switch (bundesLand)
						{
							case "0":
								_lfdZeileKennzahl = 78;
								break;
							case "2":
								_lfdZeileKennzahl = 63;
								break;
							case "4":
								_lfdZeileKennzahl = 68;
								break;
							case "6":
								_lfdZeileKennzahl = 66;
								break;
							case "8":

								_lfdZeileKennzahl = Int32.Parse(_steuerJahr) <= 2011 ? 76 : 63;
								break;
							default:
								_lfdZeileKennzahl = 64;
								break;
						}
						break;
					case 28:
						switch (bundesLand)
						{
							case "0":
								_lfdZeileKennzahl = 67;
								break;

							case "1":
							case "5":
							case "9":
							case "11":
							case "14":
								_lfdZeileKennzahl = 63;
								break;

							case "3":
							case "6":
								_lfdZeileKennzahl = 65;
								break;

							case "8":
								_lfdZeileKennzahl = Int32.Parse(_steuerJahr) <= 2011 ? 77 : 0;
								break;

							case "10":
								_lfdZeileKennzahl = 68;
								break;
							default:
								// A code of 0 means the row has no field for this state. The
								// method then returns false after the row text step.
								_lfdZeileKennzahl = 0;
								break;
						}
						break;
					case 29:
						switch (bundesLand)
						{
							case "0":
								_lfdZeileKennzahl = 73;
								break;

							case "3":
								_lfdZeileKennzahl = 74;
								break;

							case "6":
								_lfdZeileKennzahl = 64;
								break;

							case "10":
								_lfdZeileKennzahl = 65;
								break;

							case "11":
								_lfdZeileKennzahl = 70;
								break;
							default:
								_lfdZeileKennzahl = 0;
								break;
						}
						break;
					case 30:
						switch (bundesLand)
						{
							case "0":
							case "3":
								_lfdZeileKennzahl = 63;
								break;

							case "6":
								_lfdZeileKennzahl = 74;
								break;

							case "10":
								_lfdZeileKennzahl = 72;
								break;

							default:
								_lfdZeileKennzahl = 0;
								break;
						}
						break;
					case 31:
						switch (bundesLand)
						{
							case "6":
								_lfdZeileKennzahl = 63;
								break;

							case "10":
								_lfdZeileKennzahl = 63;
								break;

							default:
								_lfdZeileKennzahl = 0;
								break;
						}
						break;
					case 32:
						_lfdZeileKennzahl = 83;
						break;

					default:
						// An unmapped row leaves the code at 0, so after this dialog the method
						// still runs the row text step and returns false.
						MessageBox.Show("Ermittlung der Kennzahl für Zeile " + lfdKzZeile + " fehlt in LstACheckAndGetKzFromXml()");
						break;

				}//Select Case

				// Runs for every row within range, before the code check and whether or not a code
				// was found.
				this.LstAGetZeilenText(lfdKzZeile);
				if (_lfdZeileKennzahl > 0)
				{
					//über die Kennzahl den Wert aus dem XML auslesen
					// Zwischenstellen von Kennzahlen aufnullen
					_lfdZeileKzText = _lfdZeileKennzahl.ToString().PadLeft(2, '0');
					// Every code mapped above has two digits, so the padding changes nothing for
					// them. Code 41 gives the element name "Kz41", and a code below 10 would get a
					// leading zero.
					var xpathKzWert = "Kz" + _lfdZeileKzText;
					// Searches under the tax-details node held in _nodeSteuerDetails.
					XmlNode nodeXmlValue = GetNodeNsIndependent(xmlNode, xpathKzWert);
					if (nodeXmlValue != null)
					{
						_lfdZeileKzWert = nodeXmlValue.InnerText;
						// so wie bisher den Ersatz von "." durch "," ersetzen
						_lfdZeileKzWert = _lfdZeileKzWert.Replace('.', ',');
					}
					// Success depends only on a code being mapped. A missing element still returns
					// true, with _lfdZeileKzWert left as "".
					result = true;
				}
			}
			else
			{
				// The dialog is informational only; the method still returns false.
				MessageBox.Show("Die laufende Zeile " + lfdKzZeile + " überschreitet die angegebene maximale Zeilennummer laut Druckformular");
			}
			return result;

		}//LstACheckAndGetKzFromXml

		/// <summary>
		/// namespaceunabhängiges suchen eines Tags innerhalb des searchtag
		/// </summary>
		/// <param name="nodeRef"></param>
		/// <param name="searchTag"></param>
		/// <returns></returns>
		private XmlNode GetNodeNsIndependent(XmlNode nodeRef, string searchTag)
		{
			// Tries up to four XPath forms and keeps the first node found: the bare tag, then
			// _scheme and _schemeElsterYr used as given in front of the tag, then the static
			// SchemeElsterYr followed by a colon. It returns null when none of them match.
			var xmlNode = nodeRef.SelectSingleNode(searchTag);
			// The prefixed attempts need _nsmgr to declare the prefix, because SelectSingleNode
			// throws an XPathException for an undeclared prefix.
			if (xmlNode == null && _scheme != "")
			{	// ohne teilw. Default-NS-prefix bei Implizierung im xml
				xmlNode = nodeRef.SelectSingleNode(_scheme + searchTag, _nsmgr);
			}

			if (xmlNode == null && _schemeElsterYr != "")
			{
				xmlNode = nodeRef.SelectSingleNode(_schemeElsterYr + searchTag, _nsmgr);
			}

			if (xmlNode == null)
			{
				// This last attempt runs whenever all earlier attempts found nothing, even if both
				// instance prefixes are empty.
				xmlNode = nodeRef.SelectSingleNode(ElsterPrint.SchemeElsterYr + ":" + searchTag, _nsmgr);
			}
			return xmlNode;
		}
	}//class

}//ns
