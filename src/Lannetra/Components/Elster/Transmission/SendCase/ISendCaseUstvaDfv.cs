/*
 * Adds a read-only integer TaxablePeriod to the base send case.
 */
namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public interface ISendCaseUstvaDfv : ISendCase
    {
        int TaxablePeriod { get; }
    }
}
