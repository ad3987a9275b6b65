/*
 * Adds a read-only Taxonomy string to the base send case.
 */
namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public interface ISendCaseEbalance : ISendCase
    {
        string Taxonomy { get; }
    }
}
