/*
 * Turns a response XML into an LStB protocol object plus a state that records how far parsing got.
 * Create is the only way to get an instance. It checks for empty input, well-formed XML, an Elster
 * element and payload data, in that order, then detects the protocol version and builds the
 * matching protocol, whose own state becomes the provider's state.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    public class LstbProtocolProvider
    {
        /// <summary>
        /// Every element checked below is looked up in this namespace; the same names in any other
        /// namespace are not found.
        /// </summary>
        private static readonly XNamespace ElsterNs = "http://www.elster.de/elsterxml/schema/v11";

        public LstbProtocolState State { get; private set; }

        public ILstbProtocol Protocol { get; private set; }

        public LstbProtocolVersion ProtocolVersion { get; private set; }
        
        private LstbProtocolProvider()
        {
        }

        public static LstbProtocolProvider Create(string responseXml)
        {
            // Null or empty input gives State None, with no protocol and the version left at its
            // default.
            if (string.IsNullOrEmpty(responseXml))
                return new LstbProtocolProvider { State = LstbProtocolState.None };

            XContainer response;

            try
            {
                response = XDocument.Parse(responseXml);

                if (!IsXmlGiven(response))
                {
                    return new LstbProtocolProvider { State = LstbProtocolState.XmlCorrupted };
                }

                // A missing DatenTeil and a DatenTeil with no child elements both count as a
                // technical error.
                if (!IsPayloadDataGiven(response))
                {
                    return new LstbProtocolProvider { State = LstbProtocolState.TechnicalError };
                }
            }
            catch(XmlException)
            {
                // Malformed XML ends in the same XmlCorrupted state as a document without an
                // Elster element.
                return new LstbProtocolProvider { State = LstbProtocolState.XmlCorrupted };
            }

            var version = GetProtocolVersion(response);
            var protocol = CreateProtocol(version, response);

            // When no version is recognized, CreateProtocol returns null and the state falls back
            // to XmlCorrupted.
            return new LstbProtocolProvider
            {
                State = protocol == null ? LstbProtocolState.XmlCorrupted : protocol.State, 
                Protocol = protocol, 
                ProtocolVersion = version
            };
        }

        private static bool IsPayloadDataGiven(XContainer response)
        {
            return response.Descendants(ElsterNs + "DatenTeil").Elements().Any();
        }

        private static bool IsXmlGiven(XContainer response)
        {
            return response.Descendants(ElsterNs + "Elster").Any();
        }

        private static LstbProtocolVersion GetProtocolVersion(XContainer response)
        {
            // The checks run in order and the first match wins, with the version 2 check ahead of
            // version 3.
            if (LstbProtocolV3.IsProtocolVersion2(response))
            {
                return LstbProtocolVersion.V02;
            }
            if (LstbProtocolV3.IsProtocolVersion3(response))
            {
                return LstbProtocolVersion.V03;
            }
            if (LstbProtocolV6.IsProtocolVersion6(response) || LstbProtocolV6.ContainsTheEmptyRequest(response))
            {
                return LstbProtocolVersion.V06;
            }

            return LstbProtocolVersion.None;
        }

        private static ILstbProtocol CreateProtocol(LstbProtocolVersion version, XContainer response)
        {
            switch (version)
            {
                case LstbProtocolVersion.None:
                    return null;
                case LstbProtocolVersion.V02:
                // Versions 2 and 3 are both read by LstbProtocolV3.
                case LstbProtocolVersion.V03:
                    return new LstbProtocolV3(response);
                case LstbProtocolVersion.V06:
                    return new LstbProtocolV6(response);
                default:
                    throw new ArgumentOutOfRangeException("version", version, null);
            }
        }
    }
}
