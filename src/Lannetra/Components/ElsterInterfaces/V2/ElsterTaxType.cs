/*
 * Numbers the tax types of ELSTER filings, mapping several spellings of a type to one value so
 * that code written against any of them compares equal.
 */
namespace Lannetra.Components.ElsterInterfaces.V2
{
    /// <summary>
    /// Tax type of an ELSTER filing. The numbers 0..13 are those TaxTypeIdent returns; the other
    /// spellings used across the components share the value of the type they mean.
    /// </summary>
    public enum ElsterTaxType
    {
        Undefined = 0,
        /// <summary>
        /// Aliases share the value, so turning a value back into text, as ToString does, yields
        /// only one of its names, and which one does not depend on the spelling that was used.
        /// </summary>
        Ustva = 1,
        UstvaDfv = Ustva,
        UmsatzsteuernachAnmeldung = Ustva,
        LohnsteueranmeldungSession = 2,
        Lsta = LohnsteueranmeldungSession,
        LohnsteuerAnmeldung = LohnsteueranmeldungSession,
        /// <summary>
        /// Five names map to 3, and LStB and Lstb differ only in case; parsing with case ignored
        /// may match either, but the value is the same.
        /// </summary>
        Lohnsteuerbescheinigung = 3,
        LStB = Lohnsteuerbescheinigung,
        Lstb = Lohnsteuerbescheinigung,
        LST = Lohnsteuerbescheinigung,
        LOHN = Lohnsteuerbescheinigung,
        DauerfristverlaengerungSVz = 4,
        Jahres_ESt_Erklaerung = 5,
        ZusammenfassendeMeldung = 6,
        Zm = ZusammenfassendeMeldung,
        EBilanz = 7,
        Ebalance = EBilanz,
        EUER = 8,
        Euer = EUER,
        ElstamAn = 9,
        ElstamAb = 10,
        ElstamUm = 11,
        ElstamAenListAbh = 12,
        ElstamAendListAbh = ElstamAenListAbh,
        UmSt_E = 13,
        Uste = UmSt_E,
        UmsatzsteuernachVAstMitatachment = 14,
        KraftfahrzeugsteuerAnmeldung = 15,
        GrunderwerbsteuerAnmeldung = 16,
        GrunderwerbsteuerAnmeldungohneAnzeigendaten = 17,
        ElsterStammDatenAbholung = 18,
        ElsterStammDatenAenderungsabholung = 19,
        ElsterSteuerdatenTransfer = 20,
        ElsterErklaerungsRecht = 21,
        StreamlinedDataAccess = 22,
        HouseholdAllowance = 23,
        elf_st_otto = 24,
        elf_ab = 25,
    }
}
