using System.Xml.Linq;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// One data block (Nutzdatenblock) of an ELSTER document: its header and its payload.
    /// </summary>
    public class TransferDataBlock
    {
        public TransferDataBlock(XElement data)
        {
            Data = data;
        }

        public XElement Data { get; private set; }
    }
}
