namespace Lannetra.Components.ElsterInterfaces.V2
{
    /// <summary>
    /// German federal state, numbered 0..15 as the ELSTER state ids that TaxTypeIdent and the
    /// module wrapper parse; Default is no state.
    /// </summary>
    public enum FederalState
    {
        Default = -1,
        BW = 0,
        BY = 1,
        BE = 2,
        BB = 3,
        HB = 4,
        HH = 5,
        HE = 6,
        MV = 7,
        ND = 8,
        NW = 9,
        RP = 10,
        SL = 11,
        SN = 12,
        ST = 13,
        SH = 14,
        TH = 15,
    }
}
