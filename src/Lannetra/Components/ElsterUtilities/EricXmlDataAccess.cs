using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Read access to an ELSTER document as ERiC takes it: the transfer header and the data blocks
    /// (Nutzdatenblock) of its DatenTeil, all in the namespace of the Elster root.
    /// </summary>
    public class EricXmlDataAccess
    {
        private static readonly XNamespace LstaNamespace2021 = "http://finkonsens.de/elster/elsteranmeldung/lsta/v2021";

        private readonly XElement _elster;

        private EricXmlDataAccess(XElement elster)
        {
            _elster = elster;
        }

        public static EricXmlDataAccess Create(string xml)
        {
            return new EricXmlDataAccess(XDocument.Parse(xml).Root);
        }

        public XNamespace ElsterNamespace
        {
            get { return _elster.Name.Namespace; }
        }

        /// <summary>
        /// The payroll tax return namespace of 2021; later years put their year in place of "2021".
        /// </summary>
        public XNamespace AnmeldungssteuernLstaNamespace
        {
            get { return LstaNamespace2021; }
        }

        /// <summary>
        /// The TransferHeader element; an empty one when the document has none yet.
        /// </summary>
        public XContainer TransferHeader
        {
            get
            {
                return _elster.Element(ElsterNamespace + "TransferHeader") ?? new XElement(ElsterNamespace + "TransferHeader");
            }
        }

        public IEnumerable<TransferDataBlock> TransferData
        {
            get
            {
                return _elster.Elements(ElsterNamespace + "DatenTeil")
                              .Elements(ElsterNamespace + "Nutzdatenblock")
                              .Select(block => new TransferDataBlock(block));
            }
        }
    }
}
