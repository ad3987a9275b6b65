/*
 * Declares the configuration contract for an Elster data provider: PIN storage, send-case GUIDs,
 * software certificates held as XML elements, the active certificate and its comparison values,
 * and the transmitter and proxy settings, with persistence done through a caller-supplied
 * IDataServer.
 */
using System.Collections.Generic;
using System.Xml.Linq;

using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.TransmissionInterfaces;
using static Lannetra.Components.ElsterUtilities.EngelHelper;

namespace Lannetra.Components.Elster.DataProvider
{
    public interface IConfigDataProvider
    {
        bool PinIsStored { get; }
        string Pin { get; set; }
        IEnumerable<System.Guid> SendCaseGuids { get; }
        /// <summary>
        /// Software certificates are readable here but replaced only through
        /// SetSoftwareCertificates.
        /// </summary>
        IEnumerable<XElement> SoftwareCertificates { get; }
        XElement FirstSoftwareCertificate { get; }

        bool IsCertificateUsed { get; }
        string StickCertificate { get; }
        CertificateType ActiveCertificateType { get; }

        IEnumerable<ComparisonValue> CertificateComparisonValues { get; }
        ICertificateProperties GetActiveCertificateProperties();
        void SetActiveCertificateProperties(ICertificateProperties properties);
        bool ProviderIsCompany { get; }
        /// <summary>
        /// The data server is passed in per call rather than held by the provider.
        /// </summary>
        bool CurrentCertificateMatchesTheTransmittingOne(string certificateProperties, string transmissionGuid, IDataServer dataServer);

        IProviderInfo GetDataTransmitter();
        IProxySettings GetProxySettings();
        void SetSoftwareCertificates(IEnumerable<XElement> certificates);
        /// <summary>
        /// Save also takes the data server as an argument.
        /// </summary>
        void Save(IDataServer dataServer);
    }
}
