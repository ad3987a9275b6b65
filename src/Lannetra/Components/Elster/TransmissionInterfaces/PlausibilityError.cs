namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Mutable record of one plausibility rule violation, tied to its payload block by the
    /// nutzdaten ticket.
    /// </summary>
    public class PlausibilityError : IPlausibilityError
    {
        /// <summary>
        /// Gets or sets the nutzdaten ticket.
        /// </summary>
        public string NutzdatenTicket { get; set; }
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        public string ErrorCode { get; set; }
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Gets or sets the violated rule.
        /// </summary>
        public string ViolatedRule { get; set; }

        #region Constructor

        public PlausibilityError()
        {
        }

        #endregion
    }
}
