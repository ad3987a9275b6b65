namespace Lannetra.Common.Update2X
{
    using System;

    /// <summary>
    /// Carries the data for one update request; Jev uses either the four-digit year form or the
    /// two-digit dotted form, the same two forms UpdateJev accepts.
    /// </summary>
    public class HandelUpdateRequestInfo
    {
        /// <summary>
        /// ServerBaseUrlone from Tallatix Webservice information (Defaultwert wird sonst verwendet)
        /// </summary>
        public string ServerBaseUrl { get; set; }

        /// <summary>
        /// Vorgängerseriennummer
        /// </summary>
        public string OldSerial { get; set; }

        /// <summary>
        /// Materialnummer der neuen Version
        /// </summary>
        public string MaterialNumber { get; set; }

        /// <summary>
        /// Jev der neuen Version (Format yyyy oder yy.yy)
        /// </summary>
        public string Jev { get; set; }

        /// <summary>
        /// Garantiedatum
        /// </summary>
        public DateTime GaranteeEndDate { get; set; }

        /// <summary>
        /// Registry productname since jev 26
        /// </summary>
        public string ProductRegName { get; set; }
    }
}
