/*
 * Adds product name, product version and data provider to the base send case, plus a settable
 * Confirmation string.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public interface ISendCaseElstamAendListAbh : ISendCase
    {
        string ProductName { get; }
        System.Version ProductVersion { get; }
        string Confirmation { get; set; }

        IProviderInfo DataProvider { get; }
    }
}
