namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Failed transmission result with the ELSTER error detail and whether a retry may help.
    /// </summary>
    public interface ITransmissionFailure : ITransmissionResult
    {
        /// <summary>
        /// Gets a value indicating whether this instance is repeatable. So it's a possible workaround to retry the transmission.
        /// </summary>
        bool IsRepeatable { get; }
        /// <summary>
        /// Gets the transmission xml error code.
        /// </summary>
        string ErrorCode { get; }
        /// <summary>
        /// Gets the transmission xml error subcode.
        /// </summary>
        string ErrorSubcode { get; }
        /// <summary>
        /// Gets the transmission xml error message.
        /// </summary>
        string ErrorMessage { get; }
        /// <summary>
        /// Gets the transmission xml error explanation.
        /// </summary>
        string Explanation { get; }
        /// <summary>
        /// Gets the transmission xml error workaround.
        /// </summary>
        string Workaround { get; }
        /// <summary>
        /// Gets the transmission xml error additional info.
        /// </summary>
        string AdditionalInfo { get; }

        /// <summary>
        /// Tells callers to leave out the usual error message display for this failure.
        /// </summary>
        bool SuppressErrorMessage { get; }

        bool InfoIsGiven { get; }

        /// <summary>
        /// Gives the raw result XML that belongs to the failure.
        /// </summary>
        string GetResultXml();
    }
}
