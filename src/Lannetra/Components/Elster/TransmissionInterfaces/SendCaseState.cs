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
        PartiallyAccepted,
        Delayed,
        Cancelled,
        Successful,
        Error,
        TargetSvcNotAvailable,
        /// <summary>
        /// A protocol retrieval to repeat later: the case still waits for its protocol.
        /// </summary>
        RepeatableSendingError = WaitingForProtocol
    }
}
