namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Numbers differ from ProtocolState, so convert between the two enums by name or by explicit
    /// mapping, not by casting.
    /// </summary>
    public enum SendCaseState
    {
        /// <summary>
        /// Initial status - NOT changeable.
        /// </summary>
        Default = 0,
        Ready,
        WaitingForProtocol,
        Accepted,
        Rejected,
        PartiallyAccepted
    }
}
