namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Common base for transmission outcomes; failures add detail through ITransmissionFailure.
    /// </summary>
    public interface ITransmissionResult
    {
        /// <summary>
        /// Gets a value indicating whether this instance was successful.
        /// </summary>
        bool WasSuccessful { get; }

        /// <summary>
        /// Gets the ELSTER info.
        /// </summary>
        string ElsterInfo { get; }
    }
}
