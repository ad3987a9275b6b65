using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Result of a transmission: the full message document plus the parts pulled out of it.
    /// </summary>
    public interface IResponse
    {
        string ToString();

        /// <summary>
        /// Gets the complete transferred messages. That is the xml document from header to the end payload.
        /// </summary>
        XDocument MessageDocument { get; }

        /// <summary>
        /// Gets the transfer ticket.
        /// </summary>
        string TransferTicket { get; }

        /// <summary>
        /// Gets the ELSTER info.
        /// </summary>
        string ElsterInfo { get; }

        /// <summary>
        /// Gets the transmitted payload.
        /// </summary>
        string TransmittedPayload { get; }

        /// <summary>
        /// Gets the delivery timestamp.
        /// </summary>
        DateTime DeliveryTimestamp { get; }

        /// <summary>
        /// Gets the nutzdaten.
        /// </summary>
        IEnumerable<XElement> Nutzdaten { get;  }

        /// <summary>
        /// The data packages.
        /// </summary>
        IEnumerable<XElement> DataPackages { get; }
    }
}
