namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// The kind of result we got after check work.
    /// </summary>
    public enum ProtocolState
    {
        /// <summary>
        /// Initial state.
        /// </summary>
        Default = 0,
        /// <summary>
        /// For accepted send cases.
        /// </summary>
        Accepted,
        /// <summary>
        /// For partially accepted send cases.
        /// </summary>
        PartiallyAccepted,
        /// <summary>
        /// For rejected send cases.
        /// </summary>
        Rejected,
        /// <summary>
        /// For send cases still waiting for their protocol.
        /// </summary>
        WaitingForProtocol,
        Pending = WaitingForProtocol
    }
}
