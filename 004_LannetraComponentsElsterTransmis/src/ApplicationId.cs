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
        Finanzmanager
    }
}
