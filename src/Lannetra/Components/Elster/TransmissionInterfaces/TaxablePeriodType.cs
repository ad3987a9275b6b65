/*
 * Default is -1, so zero has no name. Monthly, Quartly, Yearly and Adhoc are aliases of Month
 * through Period.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public enum TaxablePeriodType
    {
        Default = -1,
        Month = 1,
        Quartal = 2,
        Year = 3,
        Period = 4,
        Lstb = 5,
        Monthly = Month,
        Quartly = Quartal,
        Yearly = Year,
        Adhoc = Period
    }
}
