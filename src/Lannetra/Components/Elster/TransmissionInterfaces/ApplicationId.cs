namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public enum ApplicationId
    {
        /// <summary>
        /// LogePro and BuhaPro share the identifier "pro", so a value cannot be told apart by
        /// identifier alone; only Name differs.
        /// </summary>
        [BridgeAs("pro", "Lohn+Gehalt pro")]
        LogePro = 0,

        [BridgeAs("pro", "Buchhalter pro")]
        BuhaPro,

        [BridgeAs("lg", "Lohn+Gehalt std")]
        LogeStd,

        [BridgeAs("bh", "Buchhalter std")]
        BuhaStd,

        [BridgeAs("qb", "BüroEasy")]
        BueroEasy,

        [BridgeAs("qw", "Finanzmanager")]
        Finanzmanager,

        // The transmission part names the programs by their program names (logepro, loge32,
        // pcbhpro, pcbh32, qbw32) and, where it picks the producer id, by the product lines
        // behind those ids (LogePro 00217/20217, LogeStd 00216/20216, Buchhalter 00215,
        // BueroEasy and Finanzmanager 00263).
        [BridgeAs("pro", "Lohn+Gehalt pro")] Loge = LogePro,
        [BridgeAs("lg", "Lohn+Gehalt std")] LogeOffice = LogeStd,
        [BridgeAs("pro", "Buchhalter pro")] Pcbh = BuhaPro,
        [BridgeAs("bh", "Buchhalter std")] PcbhOffice = BuhaStd,
        [BridgeAs("qb", "BüroEasy")] Qbw32 = BueroEasy,
        [BridgeAs("pro", "Lohn+Gehalt pro")] Ericsb = LogePro,
        [BridgeAs("pro", "Lohn+Gehalt pro")] Uebermittlung = LogePro,
        [BridgeAs("lg", "Lohn+Gehalt std")] Ericasb = LogeStd,
        [BridgeAs("lg", "Lohn+Gehalt std")] AbfrageDfv = LogeStd,
        [BridgeAs("pro", "Buchhalter pro")] UebermittlungBundesstaatlich = BuhaPro,
        [BridgeAs("pro", "Buchhalter pro")] Ericsbr = BuhaPro,
        [BridgeAs("bh", "Buchhalter std")] VollabfrageBundesstaatlich = BuhaStd,
        [BridgeAs("bh", "Buchhalter std")] Ericsba = BuhaStd,
        [BridgeAs("qb", "BüroEasy")] UebermittlungFoederal = BueroEasy,
        [BridgeAs("qb", "BüroEasy")] Ericasbr = BueroEasy,
        [BridgeAs("qw", "Finanzmanager")] VollabfrageFoederal = Finanzmanager,
        [BridgeAs("qw", "Finanzmanager")] Ericasbra = Finanzmanager
    }
}
