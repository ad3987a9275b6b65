/*
 * Reads a version-3 Lstb protocol from XML in the V11 Elster namespace and exposes it through
 * ILstbProtocol. The constructor fixes State once. It is TechnicalError when the Elster element,
 * any content under DatenTeil, or a Protokoll element is missing; otherwise it is the mapped
 * DTStatus code. The XML is kept only for non-negative states. Data blocks are lazy wrappers that
 * read their state and errors from their own element on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
   internal class LstbProtocolV3 : ILstbProtocol
   {
      private readonly XContainer _protocol;

      public static XNamespace ProtocolNamespace
      {
         get { return "http://www.elster.de/elsterxml/schema/v11"; }
      }

      /// <summary>
      /// Fourteen digits with no separators. It parses ZeitStempel and, through
      /// GetTimestampAsString, writes it again in the transformer's output.
      /// </summary>
      private const string TimestampFormat = "yyyyMMddHHmmss";

      /// <summary>
      /// XDocument.Parse throws on malformed text, so such input raises an exception instead of
      /// getting TechnicalError.
      /// </summary>
      internal LstbProtocolV3(string response)
         : this(XDocument.Parse(response))
      {
      }

      internal LstbProtocolV3(XContainer response)
      {
         // A document without an Elster element gets TechnicalError without further parsing.
         State = IsValidElsterProtocol(response)
                    ? GetProtocolState(response)
                    : LstbProtocolState.TechnicalError;

         if(ProtocolIsGivenAndValid)
         {
            _protocol = response;
         }
      }

      public bool ProtocolIsGivenAndValid
      {
         get { return State >= 0; }
      }

      /// <summary>
      /// True when any attribute of any Protokoll element has the value "2"; the attribute's name
      /// is not checked.
      /// </summary>
      internal static bool IsProtocolVersion2(XContainer response)
      {
         return response.Descendants(ProtocolNamespace + "Protokoll").Attributes().Any(a => a.Value == "2");
      }

      internal static bool IsProtocolVersion3(XContainer response)
      {
         return response.Descendants(ProtocolNamespace + "Protokoll").Attributes().Any(a => a.Value == "3");
      }

      private static bool IsValidElsterProtocol(XContainer protocol)
      {
         return protocol.Descendants(ProtocolNamespace + "Elster").Any();
      }

      private static LstbProtocolState GetProtocolState(XContainer protocol)
      {
         // Single throws when there is no DatenTeil in this namespace or more than one.
         var datenTeil = protocol.Descendants(ProtocolNamespace + "DatenTeil").Single();
         if(!datenTeil.Descendants().Any())
         {
            return LstbProtocolState.TechnicalError;
         }

         var lstbProtokolle = datenTeil.Descendants(ProtocolNamespace + "Protokoll").ToList();
         if(!lstbProtokolle.Any())
         {
            return LstbProtocolState.TechnicalError;
         }

         // Single needs exactly one code attribute across all DTStatus elements under every
         // Protokoll. The value then maps through TransformToSendingState, which throws for
         // anything but "0" to "3".
         var status = lstbProtokolle.Descendants(ProtocolNamespace + "DTStatus")
                                    .Attributes().Single(a => a.Name == "code");
         return TransformToSendingState(status.Value);
      }

      public string TransferTicket
      {
         // Returns null for negative states, where _protocol is null.
         get { return this.State >= 0 ? GetTransferTicketFromProtocol(_protocol) : null; }
      }

      private static string GetTransferTicketFromProtocol(XContainer protocol)
      {
         return protocol.Descendants(ProtocolNamespace + "DatenTeilStatus")
                        .Attributes().Single(a => a.Name == "transferTicket")
                        .Value;
      }

      public LstbProtocolState State { get; private set; }

      public DateTime Timestamp
      {
         get { return GetTimestamp(_protocol); }
      }

      public IEnumerable<ILstbDataBlock> DataBlocks
      {
         get
         {
            // Being an iterator, this check runs on first enumeration. WaitingForProtocol and
            // negative states yield nothing, and each pass creates new DataBlock wrappers with
            // their own cached state.
            if(State != LstbProtocolState.WaitingForProtocol && this.State >= 0)
            {
               foreach(var dataBlock in _protocol.Descendants(ProtocolNamespace + "NutzdatenBlockStatus"))
               {
                  yield return new DataBlock(dataBlock);
               }
            }
         }
      }

      public ILstbDataBlock GetDataBlock(string nutzdatenTicket)
      {
         // Returns null when no ticket matches; throws when two blocks share a ticket.
         return DataBlocks.SingleOrDefault(dataBlock => dataBlock.NutzdatenTicket == nutzdatenTicket);
      }

      public string GetTimestampAsString()
      {
         return Timestamp.ToString(TimestampFormat);
      }

      private static LstbProtocolState TransformToSendingState(string state)
      {
         switch(state)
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

      private static LstbDataBlockState TranslateToLstbDataBlockState(string state)
      {
         switch(state)
         {
            case "0":
               return LstbDataBlockState.Accepted;
            case "2":
               return LstbDataBlockState.Rejected;
            default:
               throw new ArgumentOutOfRangeException("state", "NdbStatus with unknown value");
         }
      }

      private static DateTime GetTimestamp(XContainer protocol)
      {
         // Throws unless there is exactly one ZeitStempel and its text matches TimestampFormat
         // exactly.
         return DateTime.ParseExact(protocol.Descendants(ProtocolNamespace + "ZeitStempel").Single().Value, TimestampFormat, CultureInfo.InvariantCulture);
      }

      public class DataBlock : ILstbDataBlock
      {
         private readonly XElement _dataBlock;
         private LstbDataBlockState? _state;

         internal DataBlock(XElement dataBlock)
         {
            _dataBlock = dataBlock;
         }

         public IEnumerable<ILstbDataBlockError> Errors
         {
            get
            {
               // Accepted blocks report no errors even when NdSFehler elements exist. Any
               // exception from State surfaces on the first MoveNext, not when Errors is fetched.
               if(this.State == LstbDataBlockState.Accepted)
               {
                  yield break;
               }

               var errors = _dataBlock.Descendants(ProtocolNamespace + "NdSFehler");
               foreach(var error in errors)
               {
                  yield return new LstbDataBlockError(error);
               }
            }
         }

         public string NutzdatenTicket
         {
            // A missing attribute gives null, whereas the error properties below throw.
            get { var attrib = _dataBlock.Attribute("nutzdatenTicket"); return attrib != null ? attrib.Value : null; }
         }

         public LstbDataBlockState State
         {
            // Computed once and cached. If the lookup throws, _state stays null and the next read
            // tries again.
            get { return _state ?? (this._state = GetDataBlockState()).Value; } 
         }

         private LstbDataBlockState GetDataBlockState()
         {
            var ndbStatus = _dataBlock.Element(ProtocolNamespace + "NdBStatus");

            if(ndbStatus == null)
            {
               throw new InvalidOperationException("Xml node \"NdbStatus\" is null");
            }

            var state = ndbStatus.Attributes().Single(a => a.Name == "code").Value;

            return TranslateToLstbDataBlockState(state);
         }
      }

      public class LstbDataBlockError : ILstbDataBlockError
      {
         private readonly XElement _error;

         internal LstbDataBlockError(XElement error)
         {
            _error = error;
         }

         public string Ordnungsmerkmal
         {
            // Single makes a missing or repeated attribute throw when the property is read, not at
            // construction.
            get { return _error.Attributes().Single(a=> a.Name == "ordnungsMerkmal").Value; }
         }

         [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Fehlernummer")]
         public string Fehlernummer
         {
            get { return _error.Attributes().Single(a => a.Name == "fehlerNummer").Value; }
         }

         public string LfdNr
         {
            get { return _error.Attributes().Single(a=> a.Name == "lfdNr").Value; }
         }

         public string Description
         {
            // Value joins all descendant text, matching the version-3 output that stores the
            // description as element content.
            get { return _error.Value; }
         }
      }
   }
}
