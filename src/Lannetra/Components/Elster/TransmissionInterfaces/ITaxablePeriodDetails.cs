/*
 * Formats a taxable period as text, either plainly or for a given period type.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public interface ITaxablePeriodDetails
    {
        string ToString();
        string ToString(TaxablePeriodType type);
    }
}
