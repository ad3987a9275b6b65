/*
 * Converts an Lstb protocol XML string between the version-3 and version-6 layouts, wrapped in an
 * Elster envelope. Each public method gets a provider from LstbProtocolProvider.Create. It returns
 * the input string as given when the provider reports a negative State or is already at the target
 * version. Otherwise it builds a fresh document from the parsed ILstbProtocol instead of editing
 * the original XML. The nesting runs envelope, protocol, data blocks, then errors, and paired code
 * and text helpers map each state to the values its layout expects.
 */
using System;
using System.Xml.Linq;
using System.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
   public static class LstbProtocolTransformer
   {
      private static readonly XNamespace ElsterNsV01 = "http://www.elster.de/2002/XMLSchema";
      private static readonly XNamespace ElsterNsV11 = "http://www.elster.de/elsterxml/schema/v11";
      /// <summary>
      /// Version-6 protocol namespace. From Datenpaket downward the version-6 body always uses it,
      /// whatever envelope namespace the caller picked.
      /// </summary>
      private static readonly XNamespace ProtocolNsV6 = "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

      /// <summary>
      /// Builds version 3 under the V01 envelope with NutzdatenHeader version "10".
      /// </summary>
      public static string TransformFromV6ToV3ForNamespaceV01(string lstbProtocol)
      {
         var provider = LstbProtocolProvider.Create(lstbProtocol);
         return ProtocolIsAlreadyInVersion3(provider) ? lstbProtocol : TransformV3(provider.Protocol, ElsterNsV01, "10");
      }

      /// <summary>
      /// Same as the V01 variant but everything is in the V11 namespace, which is the namespace
      /// LstbProtocolV3 reads back, with header version "11".
      /// </summary>
      public static string TransformFromV6ToV3ForNamespaceV11(string lstbProtocol)
      {
         var provider = LstbProtocolProvider.Create(lstbProtocol);
         return ProtocolIsAlreadyInVersion3(provider) ? lstbProtocol : TransformV3(provider.Protocol, ElsterNsV11, "11");
      }

      /// <summary>
      /// Converts upward, for the V11 envelope only. Input already at V06, or with a negative
      /// State, comes back untouched; anything else, V02 included, is rebuilt as version 6.
      /// </summary>
      public static string TransformFromV3ToV6ForNamespaceV11(string lstbProtocol)
      {
         var provider = LstbProtocolProvider.Create(lstbProtocol);
         return ProtocolIsAlreadyInVersion6(provider) ? lstbProtocol : TransformV6(provider.Protocol, ElsterNsV11, "11");
      }


      /// <summary>
      /// Negative provider states skip the rebuild, so they never reach the state switches below,
      /// which throw for any state they do not list.
      /// </summary>
      private static bool ProtocolIsAlreadyInVersion6(LstbProtocolProvider provider)
      {
         return provider.State < 0 || provider.ProtocolVersion == LstbProtocolVersion.V06;
      }

      /// <summary>
      /// ndhVersion becomes the NutzdatenHeader version attribute. XDocument.ToString yields
      /// indented XML without an XML declaration.
      /// </summary>
      private static string TransformV6(ILstbProtocol protocol, XNamespace ns, string ndhVersion)
      {
         var doc = new XDocument(
            new XElement(ns + "Elster",
               new XElement(ns + "DatenTeil",
                  new XElement(ns + "Nutzdatenblock",
                     new XElement(ns + "NutzdatenHeader",
                        new XAttribute("version", ndhVersion)),
                     new XElement(ns + "Nutzdaten", CreateProtocolV6(protocol, ns))))));
         return doc.ToString();
      }

      private static XElement CreateProtocolV6(ILstbProtocol protocol, XNamespace desiredNamespace)
      {
         // Materialized once so that Any and Select do not each enumerate DataBlocks. With no
         // blocks, the null adds no child and DatenTeil keeps only its attributes.
         var dataBlocks = protocol.DataBlocks.ToList();
         // Unlike version 3, the protocol code and text are attributes of DatenTeil rather than a
         // DTStatus child. TransferTicket must not be null, since XAttribute rejects a null value.
         return new XElement(desiredNamespace + "Datenabholung",
            new XAttribute("version", "10"),
            new XElement(desiredNamespace + "Abholung",
               new XAttribute("id", string.Empty),
               new XElement(ProtocolNsV6 + "Datenpaket",
                  new XElement(ProtocolNsV6 + "Protokoll",
                     new XAttribute("version", "6"),
                     new XElement(ProtocolNsV6 + "ZeitStempel", protocol.GetTimestampAsString()),
                     new XElement(ProtocolNsV6 + "DatenTeil",
                        new XAttribute("transferTicket", protocol.TransferTicket),
                        new XAttribute("code", GetProtocolCode(protocol.State)),
                        new XAttribute("text", GetProtocolInfo(protocol.State)),
                        dataBlocks.Any() ? dataBlocks.Select(b => CreateProtocolDataBlockV6(b, ProtocolNsV6)) : null)))));
      }

      /// <summary>
      /// Ticket, code and text become attributes of the block, and each error follows as a child
      /// NdSFehler.
      /// </summary>
      private static XElement CreateProtocolDataBlockV6(ILstbDataBlock dataBlock, XNamespace desiredNamespace)
      {
         return new XElement(desiredNamespace + "Nutzdatenblock",
            new XAttribute("nutzdatenTicket", dataBlock.NutzdatenTicket),
            new XAttribute("code", GetDataBlockCodeV6(dataBlock.State)),
            new XAttribute("text", GetDataBlockInfoV6(dataBlock.State)),
            dataBlock.Errors.Select(e => CreateProtocolDataBlockErrorV6(e, desiredNamespace)));
      }

      /// <summary>
      /// Builds NdSFehler as the version-6 reader takes it: the description in attribute fehlerText.
      /// </summary>
      private static XElement CreateProtocolDataBlockErrorV6(ILstbDataBlockError dataBlockError, XNamespace desiredNamespace)
      {
         return new XElement(desiredNamespace + "NdSFehler",
            new XAttribute("ordnungsMerkmal", dataBlockError.Ordnungsmerkmal),
            new XAttribute("fehlerNummer", dataBlockError.Fehlernummer),
            new XAttribute("lfdNr", dataBlockError.LfdNr),
            new XAttribute("fehlerText", dataBlockError.Description));
      }

      /// <summary>
      /// Block codes differ from version 3: Accepted is "2" here but "0" there. PartiallyAccepted
      /// has a code only in this layout.
      /// </summary>
      private static string GetDataBlockCodeV6(LstbDataBlockState dataBlockState)
      {
         switch(dataBlockState)
         {
            case LstbDataBlockState.Accepted:
               return "2";
            case LstbDataBlockState.Rejected:
               return "3";
            case LstbDataBlockState.PartiallyAccepted:
               return "4";
            default:
               throw new ArgumentOutOfRangeException(nameof(dataBlockState), dataBlockState, null);
         }
      }

      /// <summary>
      /// Covers the same three states as GetDataBlockCodeV6, so a new state needs an arm in both
      /// switches.
      /// </summary>
      private static string GetDataBlockInfoV6(LstbDataBlockState dataBlockState)
      {
         switch (dataBlockState)
         {
            case LstbDataBlockState.Accepted:
               return "Daten geprüft und korrekt";
            case LstbDataBlockState.Rejected:
               return "Daten geprüft und fehlerhaft - Datenblock wurde nicht verarbeitet";
            case LstbDataBlockState.PartiallyAccepted:
               return "Es sind Fehler aufgetreten - Datenblock konnte nur teilweise verarbeitet werden";
            default:
               throw new ArgumentOutOfRangeException(nameof(dataBlockState), dataBlockState, null);
         }
      }

      /// <summary>
      /// V02 counts as already converted, so version-2 input is passed through rather than
      /// rewritten as version 3.
      /// </summary>
      private static bool ProtocolIsAlreadyInVersion3(LstbProtocolProvider provider)
      {
         return provider.State < 0 || provider.ProtocolVersion == LstbProtocolVersion.V02 || provider.ProtocolVersion == LstbProtocolVersion.V03;
      }

      private static string TransformV3(ILstbProtocol protocol, XNamespace ns, string ndhVersion)
      {
         var doc = new XDocument(
            new XElement(ns + "Elster",
               new XElement(ns + "DatenTeil",
                    new XElement(ns + "Nutzdatenblock",
                        new XElement(ns + "NutzdatenHeader",
                           new XAttribute("version", ndhVersion)),
                        new XElement(ns + "Nutzdaten", CreateProtocolV3(protocol, ns))))));
         return doc.ToString();
      }

      /// <summary>
      /// Status is nested as elements here: DatenTeilStatus holds the ticket, a DTStatus whose code
      /// attribute and text content come from the shared mappings, and one NutzdatenBlockStatus per
      /// block.
      /// </summary>
      private static XElement CreateProtocolV3(ILstbProtocol protocol, XNamespace desiredNamespace)
      {
         var dataBlocks = protocol.DataBlocks.ToList();
         return new XElement(desiredNamespace + "Protokoll",
            new XAttribute("version", "3"),
            new XElement(desiredNamespace + "ZeitStempel", protocol.GetTimestampAsString()),
            new XElement(desiredNamespace + "DatenTeilStatus",
               new XAttribute("transferTicket", protocol.TransferTicket),
               new XElement(desiredNamespace + "DTStatus", new XAttribute("code", GetProtocolCode(protocol.State)), GetProtocolInfo(protocol.State)),
               dataBlocks.Any() ? dataBlocks.Select(b => CreateProtocolDataBlockV3(b, desiredNamespace)) : null));
      }

      /// <summary>
      /// A PartiallyAccepted block has no version-3 code, so GetDataBlockCodeV3 throws and the
      /// whole conversion fails.
      /// </summary>
      private static XElement CreateProtocolDataBlockV3(ILstbDataBlock dataBlock, XNamespace desiredNamespace)
      {
         return new XElement(desiredNamespace + "NutzdatenBlockStatus",
            new XAttribute("nutzdatenTicket", dataBlock.NutzdatenTicket),
            new XElement(desiredNamespace + "NdBStatus", new XAttribute("code", GetDataBlockCodeV3(dataBlock.State)), GetDataBlockInfoV3(dataBlock.State)),
            dataBlock.Errors.Select(e => CreateProtocolDataBlockErrorV3(e, desiredNamespace)));
      }

      /// <summary>
      /// The description goes in as element text, which LstbDataBlockError.Description reads back
      /// through Value; version 6 puts it in fehlerText instead.
      /// </summary>
      private static XElement CreateProtocolDataBlockErrorV3(ILstbDataBlockError dataBlockError, XNamespace desiredNamespace)
      {
         return new XElement(desiredNamespace + "NdSFehler",
            new XAttribute("ordnungsMerkmal", dataBlockError.Ordnungsmerkmal),
            new XAttribute("fehlerNummer", dataBlockError.Fehlernummer),
            new XAttribute("lfdNr", dataBlockError.LfdNr),
            dataBlockError.Description);
      }

      private static string GetDataBlockCodeV3(LstbDataBlockState dataBlockState)
      {
         switch (dataBlockState)
         {
            case LstbDataBlockState.Accepted:
               return "0";
            case LstbDataBlockState.Rejected:
               return "2";
            default:
               throw new ArgumentOutOfRangeException(nameof(dataBlockState), dataBlockState, null);
         }
      }

      private static string GetDataBlockInfoV3(LstbDataBlockState dataBlockState)
      {
         switch (dataBlockState)
         {
            case LstbDataBlockState.Accepted:
               return "Daten geprüft und korrekt";
            case LstbDataBlockState.Rejected:
               return "Daten geprüft und fehlerhaft - Datenblock wurde nicht verarbeitet";
            default:
               throw new ArgumentOutOfRangeException(nameof(dataBlockState), dataBlockState, null);
         }
      }

      /// <summary>
      /// Shared by both layouts, and the inverse of LstbProtocolV3.TransformToSendingState. For
      /// example, PartiallyAccepted gives "1"; an unlisted state throws.
      /// </summary>
      private static string GetProtocolCode(LstbProtocolState protocolState)
      {
         switch (protocolState)
         {
            case LstbProtocolState.Accepted:
               return "0";
            case LstbProtocolState.PartiallyAccepted:
               return "1";
            case LstbProtocolState.Rejected:
               return "2";
            case LstbProtocolState.WaitingForProtocol:
               return "3";
            default:
               throw new ArgumentOutOfRangeException(nameof(protocolState), protocolState, null);
         }
      }

      /// <summary>
      /// Paired with GetProtocolCode. Its text becomes DTStatus content in version 3 and the
      /// DatenTeil text attribute in version 6.
      /// </summary>
      private static string GetProtocolInfo(LstbProtocolState protocolState)
      {
         switch (protocolState)
         {
            case LstbProtocolState.Accepted:
               return "Datenlieferung ok";
            case LstbProtocolState.PartiallyAccepted:
               return "Es sind Fehler aufgetreten - die Nutzdatenblöcke konnten nur teilweise verarbeitet werden";
            case LstbProtocolState.Rejected:
               return "Datenlieferung konnte gar nicht verarbeitet werden - alle Nutzdatenblöcke fehlerhaft";
            case LstbProtocolState.WaitingForProtocol:
               return "Datenlieferung wurde noch nicht verarbeitet - bitte fordern Sie das Protokoll nochmal zu einen späteren Zeitpunkt an";
            default:
               throw new ArgumentOutOfRangeException(nameof(protocolState), protocolState, null);
         }
      }
   }
}
