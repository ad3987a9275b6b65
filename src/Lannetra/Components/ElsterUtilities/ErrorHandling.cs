using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Rules for transmission errors that the transmission layers share.
    /// </summary>
    public static class ErrorHandling
    {
        /// <summary>
        /// Network, target-unavailable and HTTP codes count as temporary. Code 610101210 is
        /// retried only with the sub-code 080015014.
        /// </summary>
        public static bool IsRepeatable(TransmissionException ex)
        {
            return ex.ErrorCode == 610101278 || // Not enough internet connection, retry later
                   ex.ErrorCode == 610101271 || // Ziel derzeit nicht verfügbar, versuchen Sie später erneut!
                   ex.ErrorCode == 610101276 || // generic codierungs error; ends up in TransmissionError
                   ex.ErrorCode == 610201106 || // HTTP error
                   ex.ErrorCode == 610101283 || // Ziel derzeit nicht verfügbar, versuchen Sie später erneut!
                   ex.ErrorCode == 610101284 || // Ziel derzeit nicht verfügbar, versuchen Sie später erneut!
                   ex.ErrorCode == 610201110 || // Some sort of eric/telery error, retry later
                   (
                        ex.ErrorCode == 610101210 // Fehler im Transferheader
                        && ex.SubCode == "080015014"
                   );
        }
    }
}
