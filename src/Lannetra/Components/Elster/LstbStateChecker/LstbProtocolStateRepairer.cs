using System;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

namespace Lannetra.Components.Elster.LstbStateChecker
{
    /// <summary>
    /// Compares the state an LStB protocol reports with the status stored for its tax case and
    /// puts the stored status right.
    /// </summary>
    public class LstbProtocolStateRepairer
    {
        private readonly LstbProtocolProvider _provider;

        private LstbProtocolStateRepairer(LstbProtocolProvider provider)
        {
            _provider = provider;
        }

        public static LstbProtocolStateRepairer Create(string protocol)
        {
            return new LstbProtocolStateRepairer(LstbProtocolProvider.Create(protocol));
        }

        /// <summary>The protocol text is there but not readable XML.</summary>
        public bool ProtocolIsCorrupted
        {
            get { return _provider.State == LstbProtocolState.XmlCorrupted; }
        }

        /// <summary>A protocol of the authority was read and names a state.</summary>
        public bool ProtocolIsGivenAndValid
        {
            get { return _provider.Protocol != null && _provider.Protocol.ProtocolIsGivenAndValid; }
        }

        /// <summary>The stored status that matches the protocol; only meaningful for a valid protocol.</summary>
        public ElsterDbDeclarations.StatusIDs ProtocolState
        {
            get
            {
                switch (_provider.State)
                {
                    case LstbProtocolState.Accepted:
                        return ElsterDbDeclarations.StatusIDs.Successful;
                    case LstbProtocolState.PartiallyAccepted:
                        return ElsterDbDeclarations.StatusIDs.PartiallyAccepted;
                    case LstbProtocolState.Rejected:
                        return ElsterDbDeclarations.StatusIDs.Rejected;
                    case LstbProtocolState.WaitingForProtocol:
                        return ElsterDbDeclarations.StatusIDs.WaitingForProtocol;
                    default:
                        return ElsterDbDeclarations.StatusIDs.Error;
                }
            }
        }

        /// <summary>True when the stored status of the case differs from the protocol's state.</summary>
        public bool DatabaseStateIsCorrupted(IDataServer dataServer, Guid taxCase)
        {
            ElsterDbDeclarations.StatusIDs status;
            string statusText;
            dataServer.GetStatus(taxCase.ToString(), out status, out statusText);
            return status != ProtocolState;
        }

        /// <summary>Stores the status for the case; its delivery date stays.</summary>
        public void RepairDatabaseState(IDataServer dataServer, Guid taxCase, ElsterDbDeclarations.StatusIDs state)
        {
            var errorCode = default(ElsterDbDeclarations.ErrorCode);
            string errorText = null;
            dataServer.SetStatus(taxCase.ToString(), state, null, ref errorCode, ref errorText);
            if (errorCode != ElsterDbDeclarations.ErrorCode.Success)
                throw new InvalidOperationException(errorText);
        }
    }
}
