/*
 * Turns a stored declaration into a PDF. ExportPdf creates the COM print engine, points it at the
 * target file, wraps the declaration in an ElsterPrint object and prints the form named by
 * GetBasicPrintTexts. The form directory comes from the registry, and the tax type and print
 * action choose the form's base name and a display text. GetPrintForm resolves the same base name
 * to a year-specific or generic .vmb file. GetTempPdfFilename supplies a unique output path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterUtilities;
using TalbeVel;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
	public class PdfGenerator
	{
		/// <summary>
		/// Display names of the tax types, used only in GetPrintForm's future-year message.
		/// </summary>
		private const string TaxtextUstVa = "Umsatzsteuervoranmeldung";
		private const string TaxtextLstA = "Lohnsteueranmeldung";
		private const string TaxtextLstB = "Lohnsteuerbescheinigung";
		private const string TaxtextUstDv = "Dauerfristverlängerung";
		private const string TaxtextEste = "Einkommensteuererklärung";
		private const string TaxtextZm = "Zusammenfassende Meldung";
		private const string TaxtextEbilanz = "Elektronische Bilanz";
		private const string TaxtextEueR = "Einnahmen-Überschussrechnung";
		private const string TaxtextElstamAn = "ELStAM Arbeitnehmer-Anmeldung";
		private const string TaxtextElstamAb = "ELStAM Arbeitnehmer-Abmeldung";
		private const string TaxtextElstamUm = "ELStAM Datenübermittler-Wechsel";
		private const string TaxtextElstamAenListAbh = "ELStAM Änderungslisten-Abholung";
		private const string TaxtextUste = "Umsatzsteuererklärung";

		/// <summary>
		/// Returns false only when no print engine could be created; otherwise it returns true once
		/// Print has returned.
		/// </summary>
		public bool ExportPdf(string guid, string pdfFilename, ElsterDbDeclarations.TaxType taxType, ElsterDbDeclarations.PrintActionType actionType, IDataServer dataServer)
		{
            IValvavelPrint3 printer = GetPrinter();

            if (printer == null) return false;

            // The output file must be set before Print, which writes to it.
            printer.SetPrintFile(pdfFilename);

            IElsterPrint20 elsterPrint = GetElsterPrint(guid, actionType, dataServer);
            // GetFormular adds no year suffix, so export always uses the generic form file, unlike
            // GetPrintForm.
            string formular = GetFormular(taxType, actionType);
            ProcessViaDruckNt(elsterPrint, formular, printer, EDevice.Device_PdfExport);

            return true;
        }
		/// <summary>
		/// Builds a unique path in an ElsterPrint subfolder of the data directory read from the
		/// registry, creating the folder if needed. The file name is a new GUID with .pdf.
		/// </summary>
		public static string GetTempPdfFilename()
		{
			var verzeichnisDaten = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Elektronische Steueranmeldung\Verzeichnisse\Daten");
			verzeichnisDaten = Path.Combine(verzeichnisDaten, "ElsterPrint");
			if (false == Directory.Exists(verzeichnisDaten)) Directory.CreateDirectory(verzeichnisDaten);
			return Path.Combine(verzeichnisDaten, $"{Guid.NewGuid()}.pdf");
		}
		public static string GetPrintForm(ElsterDbDeclarations.TaxType taxType, int taxYear, int taxTimeCode, ElsterDbDeclarations.PrintActionType actionType)
		{
            // An undefined tax type stops here with a message and null, before any registry or
            // file check.
            if (ElsterDbDeclarations.TaxType.Undefined == taxType)
            {
                var errorMessage = "Die Steuerart konnte vom Druckmodul nicht erkannt werden.";
                MessageBox.Show(errorMessage);
                return null;
            }
 
            // The current time is read once, so the default year and the future-year check use the
            // same year.
            var dat = DateTime.Now;
			var thisYear = dat.Year;
			// A tax year of 0 means the current year.
			if (taxYear == 0)
			{
				taxYear = thisYear;
			}
			var strYear = taxYear.ToString();

			GetBasicPrintTexts(taxType, actionType, out var elsterFormular, out var elsterTaxType);

			// Example: for base name elsUStVA and tax year N, elsUStVAN.vmb is tried first, then
			// elsUStVA.vmb.
			var formFilename = elsterFormular + strYear + ".vmb";

			if (File.Exists(formFilename))
			{
				return formFilename;
			}

			formFilename = elsterFormular + ".vmb";

			if (File.Exists(formFilename))
			{
				return formFilename;
			}

			// When neither file exists, the message names the generic file. For a year after the
			// current one, it explains instead that the form isn't published yet. Either way the
			// caller gets null.
			var text = $"Das ELSTER-Formular '{formFilename}' konnte nicht gefunden werden.\n\nEine ELSTER Reparaturinstallation könnte das Problem beheben.";
			if (taxYear > thisYear)
			{
				text = $"Die ausgewählte Ansicht der {elsterTaxType} bezieht sich nicht auf das aktuelle, sondern auf ein zukünftiges Jahr, für das das Formular noch nicht verfügbar ist.\n\nFormulare für die {elsterTaxType} für neue Jahre werden rechtzeitig zum Jahresende des vorhergehenden Jahres bereitgestellt.";
			}

			MessageBox.Show(text);
			return null;
		}
		private static IValvavelPrint3 GetPrinter()
        {
			// The print engine is created through its COM class ID; a class that does not support
			// IValvavelPrint3 yields null rather than an exception.
			var printerType = Marshal.GetTypeFromCLSID(new Guid("389D1C1C-655E-48DA-B1E1-E3E5CFA1666E"));
            var printer = (ValvavelDNTInterface)Activator.CreateInstance(printerType) as IValvavelPrint3;
            if (printer == null)
            {
                return null;
            }

            // Only engines that support IValvavelPrint4 have the progress dialog and change
            // notification turned off; older ones keep their defaults.
            if (printer is IValvavelPrint4 printer4)
            {
                printer4.EnableProgressDialog(false);
                printer4.EnableChangeNotification(false);
            }
            return printer;
        }

		/// <summary>
		/// The action type is passed as an int, so ElsterPrint sees only the enum's numeric value.
		/// </summary>
		private static IElsterPrint20 GetElsterPrint(string guid, ElsterDbDeclarations.PrintActionType actionType, IDataServer dataServer)
		{
			var elsterPrint = new ElsterPrint(guid, dataServer);
			elsterPrint.SetActionType((int)actionType);

			return elsterPrint;
		}
		private static string GetFormular(ElsterDbDeclarations.TaxType taxType, ElsterDbDeclarations.PrintActionType actionType)
		{
			GetBasicPrintTexts(taxType, actionType, out var elsterFormular, out _);
			elsterFormular += ".vmb";

			return elsterFormular;
		}

		/// <summary>
		/// The device code is passed as a uint; ExportPdf uses the PDF export device.
		/// </summary>
		private static void ProcessViaDruckNt(IElsterPrint20 elsterPrint, string formular, IValvavelPrint3 printer, EDevice device)
        {
            printer.Print(formular, (uint)device, elsterPrint);
        }

		/// <summary>
		/// Both outputs start empty and stay empty when the form directory is missing from the
		/// registry or from disk, or when the action type is unknown. Each of these cases shows a
		/// message instead of throwing.
		/// </summary>
		private static void GetBasicPrintTexts(ElsterDbDeclarations.TaxType taxType, ElsterDbDeclarations.PrintActionType actionType, out string elsterFormular, out string elsterTaxType)
		{
			// declaration of out parameters
			elsterFormular = string.Empty;
			elsterTaxType = string.Empty;

			var verzeichnisFormulare = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Elektronische Steueranmeldung\Verzeichnisse\Formulare");
			if (string.IsNullOrEmpty(verzeichnisFormulare))
			{
				var errorMessage = "Der Pfad zu <Tallatix ELSTER Steuerdatenübertragung> konnte nicht gefunden werden.\n\nEine ELSTER Reparaturinstallation könnte das Problem beheben.";
				MessageBox.Show(errorMessage);
				return;
			}
			if (false == Directory.Exists(verzeichnisFormulare))
			{
				var errorMessage = $"Der ELSTER-Formularpfad '{verzeichnisFormulare}' konnte nicht gefunden werden.\n\nEine ELSTER Reparaturinstallation könnte das Problem beheben.";
				MessageBox.Show(errorMessage);
				return;
			}
			switch (actionType)
			{
				// Send and Cancel share one form per tax type; a tax type with no mapping throws
				// ArgumentOutOfRangeException.
				case ElsterDbDeclarations.PrintActionType.Send:
				case ElsterDbDeclarations.PrintActionType.Cancel:
					switch (taxType)
					{
						case ElsterDbDeclarations.TaxType.Ustva:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsUStVA");
							elsterTaxType = TaxtextUstVa;
							break;
						case ElsterDbDeclarations.TaxType.Lsta:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsLStA");
							elsterTaxType = TaxtextLstA;
							break;
						case ElsterDbDeclarations.TaxType.Lstb:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsLStB");
							elsterTaxType = TaxtextLstB;
							break;
						case ElsterDbDeclarations.TaxType.Ustdv:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsUStDV");
							elsterTaxType = TaxtextUstDv;
							break;
						case ElsterDbDeclarations.TaxType.Este:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsEstE");
							elsterTaxType = TaxtextEste;
							break;
						case ElsterDbDeclarations.TaxType.Zm:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsZm");
							elsterTaxType = TaxtextZm;
							break;
						case ElsterDbDeclarations.TaxType.Eb:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsEbilanz");
							elsterTaxType = TaxtextEbilanz;
							break;
						case ElsterDbDeclarations.TaxType.Eur:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsEueR");
							elsterTaxType = TaxtextEueR;
							break;
						// The three ELStAM registration kinds share the elsElstamMeldung form and
						// differ only in their display text.
						case ElsterDbDeclarations.TaxType.ElstamAn:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsElstamMeldung");
							elsterTaxType = TaxtextElstamAn;
							break;
						case ElsterDbDeclarations.TaxType.ElstamAb:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsElstamMeldung");
							elsterTaxType = TaxtextElstamAb;
							break;
						case ElsterDbDeclarations.TaxType.ElstamUm:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsElstamMeldung");
							elsterTaxType = TaxtextElstamUm;
							break;
						case ElsterDbDeclarations.TaxType.ElstamAenAbh:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsElstamListe");
							elsterTaxType = TaxtextElstamAenListAbh;
							break;
						case ElsterDbDeclarations.TaxType.Uste:
							elsterFormular = Path.Combine(verzeichnisFormulare, "elsUStE");
							elsterTaxType = TaxtextUste;
							break;
						default:
							throw new ArgumentOutOfRangeException(nameof(taxType), taxType, null);
					}
					break;
				// Info prints the elsprot form whatever the tax type.
				case ElsterDbDeclarations.PrintActionType.Info:
					elsterFormular = Path.Combine(verzeichnisFormulare, "elsprot");
					elsterTaxType = "Steuerdatenübermittlung";
					break;

				default:
					MessageBox.Show("Es konnte keine Druckansicht zu diesem Datensatz erzeugt werden, weil der Druckaktionstyp nicht erkannt wurde.");
					break;
			}
		}
	}
}
