/*
 * Describes a parsed wage tax certificate protocol. It gives the overall state, the transfer
 * ticket, a timestamp and its payload blocks. Single blocks can be looked up by payload ticket.
 */
using System;
using System.Collections.Generic;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public interface ILstbProtocol
{
	bool ProtocolIsGivenAndValid { get; }

	string TransferTicket { get; }

	LstbProtocolState State { get; }

	DateTime Timestamp { get; }

	IEnumerable<ILstbDataBlock> DataBlocks { get; }

	ILstbDataBlock GetDataBlock(string nutzdatenTicket);

	string GetTimestampAsString();
}
