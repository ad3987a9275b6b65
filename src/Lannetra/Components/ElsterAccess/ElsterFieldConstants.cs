namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// Names of the stored tax case fields (IDataServer.GetField), as the case document names its
    /// elements.
    /// </summary>
    public static class ElsterFieldConstants
    {
        public const string Firma1 = "Firma1";
        public const string Strasse = "Strasse";
        public const string Plz = "Plz";
        public const string Ort = "Ort";
        public const string DateDelivered = "DateDelivered";
        public const string DateSupplied = "DateSupplied";
        public const string BisMonat = "BisMonat";
        public const string Year = "Year";
    }
}
