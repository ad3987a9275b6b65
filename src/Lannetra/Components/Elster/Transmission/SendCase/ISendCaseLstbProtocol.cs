/*
 * Adds taxable period and certificate properties to the base send case. It also adds product name,
 * product version and data provider, with the same names as in IDataRetrievalProvider.
 */
namespace Lannetra.Components.Elster.Transmission.SendCase
{
    using System;
    using Lannetra.Components.Elster.TransmissionInterfaces;

    public interface ISendCaseLstbProtocol : ISendCase
    {
        int TaxablePeriod { get; }
        string ProductName { get; }
        Version ProductVersion { get; }
        ICertificateProperties CertificateProperties { get; }
        IProviderInfo DataProvider { get; }
    }
}
