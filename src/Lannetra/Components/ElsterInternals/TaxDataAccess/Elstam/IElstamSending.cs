/*
 * Exposes the one figure callers need from an ELSTAM sending: how many employee requests it holds.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;

public interface IElstamSending
{
	int NumberOfEmployees { get; }
}
