/*
 * Wraps a response document and reads it either as a finished protocol or as a request that is
 * still pending. Construction decides this once. A document containing a Protokoll element is kept
 * as _protocol, and its state comes from the DatenTeil code. Any other document is kept as
 * _request and classed as waiting or as a technical error. Timestamp, TransferTicket and
 * DataBlocks then read lazily from whichever container was kept, and the nested DataBlock and
 * LstbDataBlockError classes each hold a reference to one protocol element and read its attributes
 * on demand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    internal class LstbProtocolV6 : ILstbProtocol
    {
        /// <summary>
        /// Parsing ZeitStempel and formatting in GetTimestampAsString share this pattern: fourteen
        /// digits, four for the year and then two each for month, day, hour, minute and second.
        /// </summary>
        private const string TimestampFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// Namespace of the request envelope (Anfrage); protocol elements are looked up under
        /// ProtocolNamespace instead.
        /// </summary>
        private static readonly XNamespace ElsterNs = "http://www.elster.de/elsterxml/schema/v11";

        /// <summary>
        /// Set only when the document contains a protocol; after construction exactly one of
        /// _protocol and _request is non-null.
        /// </summary>
        private readonly XContainer _protocol;

        /// <summary>
        /// Set only when no protocol was found, holding the whole response whether it is an empty
        /// request or something unrecognised.
        /// </summary>
        private readonly XContainer _request;

        /// <summary>
        /// XDocument.Parse throws an XmlException if the string is not well-formed XML.
        /// </summary>
        internal LstbProtocolV6(string response)
            : this(XDocument.Parse(response))
        {
        }

        internal LstbProtocolV6(XContainer response)
        {
            // The protocol check runs first, so a document holding both a Protokoll and an Anfrage
            // element is treated as a protocol.
            if (ContainsTheProtocol(response))
            {
                // Throws if the DatenTeil code attribute is missing, duplicated or outside "0" to
                // "3"; code "3" gives WaitingForProtocol even though _protocol is set.
                State = ExtractStateFromProtocol(response);
                _protocol = response;
                return;
            }

            // Only an Anfrage element without child elements counts as waiting; a missing Anfrage,
            // or one with content, becomes TechnicalError, and more than one Anfrage makes
            // ContainsTheEmptyRequest throw.
            State = ContainsTheEmptyRequest(response) ? LstbProtocolState.WaitingForProtocol : LstbProtocolState.TechnicalError;
            _request = response;
        }

        public static XNamespace ProtocolNamespace
        {
            get
            {
                return "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";
            }
        }

        public bool ProtocolIsGivenAndValid
        {
            get
            {
                // States whose underlying enum value is negative count as invalid even when a
                // protocol was parsed.
                return _protocol != null && !(State < 0);
            }
        }

        public DateTime Timestamp
        {
            get
            {
                if (_protocol != null)
                {
                    return GetTimestamp(_protocol);
                }

                // Without a protocol the current local time is returned, so two reads can give
                // different values.
                return DateTime.Now;
            }
        }

        public string TransferTicket
        {
            get
            {
                // A negative state returns null before any attribute lookup is attempted.
                if (State < 0)
                {
                    return null;
                }

                if (_protocol != null)
                {
                    return GetTransferTicketFromProtocol(_protocol);
                }

                // Reads the lieferticket attribute of the Anfrage element; Single throws if it is
                // absent.
                return GetTransferTicketFromRequest(_request);
            }
        }

        public LstbProtocolState State { get; private set; }

        public IEnumerable<ILstbDataBlock> DataBlocks
        {
            get
            {
                // Yields nothing for waiting or negative states; otherwise each enumeration builds
                // fresh DataBlock wrappers, so a block's cached state does not carry over to the
                // next enumeration.
                if (State == LstbProtocolState.WaitingForProtocol || State < 0)
                {
                    yield break;
                }

                foreach (XElement block in _protocol.Descendants(ProtocolNamespace + "Nutzdatenblock"))
                {
                    yield return new DataBlock(block);
                }
            }
        }

        public ILstbDataBlock GetDataBlock(string nutzdatenTicket)
        {
            // Returns null when no block carries the ticket and throws when two blocks share it;
            // passing null matches blocks that lack a nutzdatenTicket attribute.
            return DataBlocks.SingleOrDefault(dataBlock => dataBlock.NutzdatenTicket == nutzdatenTicket);
        }

        public string GetTimestampAsString()
        {
            return Timestamp.ToString(TimestampFormat);
        }

        internal static bool IsProtocolVersion6(XContainer response)
        {
            // True if any attribute of any Protokoll element has the value "6", whatever the
            // attribute is named.
            return response.Descendants(ProtocolNamespace + "Protokoll").Attributes().Any(a => a.Value == "6");
        }

        internal static bool ContainsTheEmptyRequest(XContainer data)
        {
            XElement request = data.Descendants(ElsterNs + "Anfrage").SingleOrDefault();
            if (request == null)
            {
                return false;
            }

            // An Anfrage with attributes but no child elements still counts as empty.
            return !request.Elements().Any();
        }

        private static bool ContainsTheProtocol(XContainer response)
        {
            return response.Descendants(ProtocolNamespace + "Protokoll").Any();
        }

        private static LstbProtocolState ExtractStateFromProtocol(XContainer protocol)
        {
            // Attributes of every DatenTeil element are pooled, so Single fails if the document
            // holds zero or several code attributes across them.
            return TransformToSendingState(protocol.Descendants(ProtocolNamespace + "DatenTeil").Attributes().Single(a => a.Name == "code").Value);
        }

        private static string GetTransferTicketFromProtocol(XContainer protocol)
        {
            return protocol.Descendants(ProtocolNamespace + "DatenTeil").Attributes().Single(a => a.Name == "transferTicket").Value;
        }

        private static string GetTransferTicketFromRequest(XContainer request)
        {
            return request.Descendants(ElsterNs + "Anfrage").Attributes().Single(a => a.Name == "lieferticket").Value;
        }

        private static LstbProtocolState TransformToSendingState(string state)
        {
            switch (state)
            {
                case "0":
                    return LstbProtocolState.Accepted;
                case "1":
                    return LstbProtocolState.PartiallyAccepted;
                case "2":
                    return LstbProtocolState.Rejected;
                case "3":
                    return LstbProtocolState.WaitingForProtocol;
                default:
                    throw new ArgumentOutOfRangeException("state", state, "State is not known");
            }
        }

        /// <summary>
        /// Block codes use a different scale from TransformToSendingState: "2" here means Accepted,
        /// whereas protocol code "2" means Rejected; "0", "1" and any other value throw.
        /// </summary>
        private static LstbDataBlockState TranslateToLstbDataBlockState(string state)
        {
            switch (state)
            {
                case "2":
                    return LstbDataBlockState.Accepted;
                case "3":
                    return LstbDataBlockState.Rejected;
                case "4":
                    return LstbDataBlockState.PartiallyAccepted;
                default:
                    throw new ArgumentOutOfRangeException("state", "NdbStatus with unknown value");
            }
        }

        private static DateTime GetTimestamp(XContainer protocol)
        {
            // Single throws unless exactly one ZeitStempel exists, and ParseExact with the
            // invariant culture throws FormatException on text that does not match
            // TimestampFormat.
            return DateTime.ParseExact(protocol.Descendants(ProtocolNamespace + "ZeitStempel").Single().Value, TimestampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps one Nutzdatenblock element; every read except State goes back to the element's
        /// current attributes.
        /// </summary>
        public class DataBlock : ILstbDataBlock
        {
            private readonly XElement _dataBlock;

            /// <summary>
            /// Null until State is first read, then holds the translated code so later reads skip
            /// the lookup.
            /// </summary>
            private LstbDataBlockState? _state;

            internal DataBlock(XElement dataBlock)
            {
                _dataBlock = dataBlock;
            }

            public IEnumerable<ILstbDataBlockError> Errors
            {
                get
                {
                    // Reading Errors evaluates State, so an unknown block code throws here too; an
                    // accepted block reports no errors even if it contains NdSFehler elements.
                    if (State == LstbDataBlockState.Accepted)
                    {
                        yield break;
                    }

                    foreach (XElement error in _dataBlock.Descendants(ProtocolNamespace + "NdSFehler"))
                    {
                        yield return new LstbDataBlockError(error);
                    }
                }
            }

            public string NutzdatenTicket
            {
                get
                {
                    XAttribute ticket = _dataBlock.Attribute("nutzdatenTicket");
                    if (ticket == null)
                    {
                        return null;
                    }

                    return ticket.Value;
                }
            }

            public LstbDataBlockState State
            {
                get
                {
                    if (!_state.HasValue)
                    {
                        // If the translation throws, _state stays null and the next read tries
                        // again.
                        _state = GetDataBlockState();
                    }

                    return _state.Value;
                }
            }

            private LstbDataBlockState GetDataBlockState()
            {
                return TranslateToLstbDataBlockState(_dataBlock.Attributes().Single(a => a.Name == "code").Value);
            }
        }

        /// <summary>
        /// Wraps one NdSFehler element; each property re-reads its attribute on every access and
        /// throws InvalidOperationException when that attribute is missing.
        /// </summary>
        public class LstbDataBlockError : ILstbDataBlockError
        {
            private readonly XElement _error;

            internal LstbDataBlockError(XElement error)
            {
                _error = error;
            }

            public string Ordnungsmerkmal
            {
                get
                {
                    return _error.Attributes().Single(a => a.Name == "ordnungsMerkmal").Value;
                }
            }

            [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Fehlernummer")]
            public string Fehlernummer
            {
                get
                {
                    return _error.Attributes().Single(a => a.Name == "fehlerNummer").Value;
                }
            }

            public string LfdNr
            {
                get
                {
                    return _error.Attributes().Single(a => a.Name == "lfdNr").Value;
                }
            }

            public string Description
            {
                get
                {
                    return _error.Attributes().Single(a => a.Name == "fehlerText").Value;
                }
            }
        }
    }
}
