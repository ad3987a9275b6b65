// Stand-in for the DruckNT form templates (.vmb): the fields each ELSTER form reads from the
// IElsterPrint20 data provider, keyed by the template's file name without year and extension
// (elsUStVA2024.vmb -> elsUStVA). Each form passes its tax type to GetPrintXML as the real form
// does; a field calls one provider callback, a loop repeats its fields while XMLLoop(tag) is true.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator;

namespace TalbeVel
{
    internal sealed class PrintForm
    {
        public PrintForm(string title, string taxType, params PrintField[] fields)
        {
            Title = title;
            TaxType = taxType;
            Fields = fields;
        }

        public string Title { get; }

        public string TaxType { get; }

        public PrintField[] Fields { get; }
    }

    internal class PrintField
    {
        private readonly Func<IElsterPrint20, string> _read;

        public PrintField(string label, Func<IElsterPrint20, string> read)
        {
            Label = label;
            _read = read;
        }

        public string Label { get; }

        public virtual void Read(IElsterPrint20 provider, List<string> lines, string indent)
        {
            lines.Add(indent + Label + ": " + _read(provider));
        }
    }

    internal sealed class PrintLoop : PrintField
    {
        private const int MaxRounds = 1000;
        private readonly string _tag;
        private readonly PrintField[] _fields;

        public PrintLoop(string label, string tag, params PrintField[] fields)
            : base(label, null)
        {
            _tag = tag;
            _fields = fields;
        }

        public override void Read(IElsterPrint20 provider, List<string> lines, string indent)
        {
            for (var round = 1; round <= MaxRounds && provider.XMLLoop(_tag); round++)
            {
                lines.Add(indent + Label + " " + round.ToString(CultureInfo.InvariantCulture));
                foreach (var field in _fields)
                {
                    field.Read(provider, lines, indent + "  ");
                }
            }
        }
    }

    internal static class PrintForms
    {
        private const string Lstb = "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung";

        private static readonly Dictionary<string, PrintForm> Forms = new Dictionary<string, PrintForm>(StringComparer.OrdinalIgnoreCase)
        {
            ["elsUStVA"] = UstvaForm("Umsatzsteuer-Voranmeldung", "UStVA"),
            ["elsUStDV"] = UstvaForm("Dauerfristverlängerung", "UStDV"),
            ["elsLStA"] = new PrintForm("Lohnsteuer-Anmeldung", "LStA",
                Str("Arbeitgeber", "Bericht/FirmaName"),
                Str("Steuernummer", "Bericht/Steuernummer"),
                Str("Jahr", "Bericht/AktuellesJahr"),
                Str("Zeitraum", "Bericht/Anmeldezeitraum"),
                Str("Arbeitnehmer", "Bericht/MitarbeiterAnzahl"),
                Str("Status", "Bericht/Status")),
            ["elsLStB"] = new PrintForm("Lohnsteuerbescheinigung", "LStB",
                new PrintLoop("Datenblock", "Elster/DatenTeil/Nutzdatenblock",
                    new PrintLoop("Bescheinigung", Lstb,
                        Str("Name", Lstb + "/Allgemein/Person/Familienname/Name"),
                        Str("Vorname", Lstb + "/Allgemein/Person/Familienname/Vorname"),
                        Str("IdNr", Lstb + "/Allgemein/IdNr"),
                        Str("Personalnummer", Lstb + "/Info/PersonnelNumber")))),
            ["elsLStBOverview"] = new PrintForm("Übertragungsprotokoll Lohnsteuerbescheinigungen", "LStB",
                Str("Arbeitgeber", "Elster/Employees/Firma/Name"),
                Str("Sendedatum", "Elster/Employees/Firma/Sendedatum"),
                Str("Angenommen", "Elster/Employees/Info/IsAccepted"),
                new PrintLoop("Arbeitnehmer", "Elster/Employees/Employee",
                    Str("Personalnummer", "Elster/Employees/Employee/Personalnummer"),
                    Str("Name", "Elster/Employees/Employee/Nachname"),
                    Str("Bemerkung", "Elster/Employees/Employee/Bemerkung"))),
            ["elsUStE"] = ErklaerungForm("Umsatzsteuererklärung", "UStE"),
            ["elsEueR"] = ErklaerungForm("Einnahmen-Überschussrechnung", "EueR"),
            ["elsZm"] = ErklaerungForm("Zusammenfassende Meldung", "ZM"),
            ["elsEbilanz"] = new PrintForm("Elektronische Bilanz", "EBilanz"),
            ["elsElstamMeldung"] = new PrintForm("ELStAM-Meldung", "Elstam"),
            ["elsElstamListe"] = new PrintForm("ELStAM-Änderungsliste", "Elstam"),
        };

        public static PrintForm For(string formPath)
        {
            var name = Path.GetFileNameWithoutExtension(formPath);
            var baseName = name.TrimEnd("0123456789".ToCharArray());
            if (Forms.TryGetValue(baseName, out var form))
            {
                return form;
            }
            var taxType = baseName.StartsWith("els", StringComparison.OrdinalIgnoreCase) ? baseName.Substring(3) : baseName;
            return new PrintForm(name, taxType);
        }

        private static PrintForm UstvaForm(string title, string taxType)
        {
            return new PrintForm(title, taxType,
                Get("Unternehmen", "F", 1),
                Get("Steuernummer", "F", 95),
                Get("Finanzamt", "F", 90),
                Get("Jahr", "P", 21),
                Get("Zeitraum", "B", 11),
                Currency("Kz81", 81),
                Currency("Kz86", 86),
                Currency("Kz83", 83),
                Get("Datenlieferant", "Z", 1),
                Get("Testfall", "P", 99));
        }

        private static PrintForm ErklaerungForm(string title, string taxType)
        {
            return new PrintForm(title, taxType,
                Get("Unternehmen", "F", 1),
                Get("Steuernummer", "F", 95));
        }

        private static PrintField Get(string label, string group, int area)
        {
            return new PrintField(label, p => p.Get(group, area));
        }

        private static PrintField Currency(string label, int area)
        {
            return new PrintField(label, p => p.FormatCurrency(0, 0, p.GetCurrencyValue("U", area, 0)));
        }

        private static PrintField Str(string label, string tag)
        {
            return new PrintField(label, p => p.XMLString(tag));
        }
    }
}
