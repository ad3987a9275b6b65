namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Master data of one tax office as the module wrapper hands it to the host: address, post
    /// box, contact, bank accounts (Deutsche Bundesbank as _1, the local bank as _oertlich),
    /// opening hours and remarks.
    /// </summary>
    public class Finanzamtsdaten
    {
        public string BUFA_NR { get; set; }
        public string Finanzamtsname { get; set; }
        public string Strasse { get; set; }
        public string PLZ { get; set; }
        public string Ort { get; set; }
        public string PLZ_Postfach { get; set; }
        public string Postfach_Nr { get; set; }
        public string Telefon { get; set; }
        public string FAX { get; set; }
        public string URL { get; set; }
        public string Bankbezeichnung_1 { get; set; }
        public string IBAN_1 { get; set; }
        public string BIC_1 { get; set; }
        public string Bankbezeichnung_oertlich { get; set; }
        public string IBAN_oertlich { get; set; }
        public string BIC_oertlich { get; set; }
        public string Oeffnungszeiten { get; set; }
        public string Bemerkung { get; set; }
        public string Hauptstelle_Aussenstellen { get; set; }
    }
}
