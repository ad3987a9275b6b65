/*
 * Describes one error reported for a payload block, with its reference fields kept as strings.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public interface ILstbDataBlockError
{
	string Ordnungsmerkmal { get; }

	string Fehlernummer { get; }

	string LfdNr { get; }

	string Description { get; }
}
