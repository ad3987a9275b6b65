using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Lannetra.Components.Elster.DataProvider
{
    /// <summary>
    /// Specialized configuration provider
    /// </summary>
    public class ConfigDataProvider : IConfigDataProvider
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The Magpie config, deserialized as an XDocument
        /// </summary>
        private readonly XDocument _configData;

        /// <summary>
        /// Factory for the config provider from the data server database
        /// </summary>
        /// <param name="dataServer">The data server</param>
        public static IConfigDataProvider Create(IDataServer dataServer)
        {
            return new ConfigDataProvider(DataServerProvider.GetConfigData(dataServer)); 
        }

        /// <summary>
        /// Factory for the config provider directly from the xml string
        /// </summary>
        /// <param name="config">The xml string of the Magpie config</param>
        public static IConfigDataProvider Create(string config)
        {
            return new ConfigDataProvider(config);
        }

        /// <summary>
        /// Config property which value equals "1" if its pin is stored
        /// </summary>
        public bool PinIsStored
        {
            get
            {
                // Single() throws when the config holds no SignaturSavePin element or more than
                // one; any value other than "1" reads as not stored.
                return _configData.Descendants("SignaturSavePin").Single().Value == "1";
            }
            set
            {
                _configData.Descendants("SignaturSavePin").Single().Value = value ? "1" : "0";
            }
        }

        /// <summary>
        /// Config property that either provides the decrypted pin or null if no pin is stored
        /// </summary>
        public string Pin
        {
            get
            {
                var pin = _configData.Descendants("SignaturPin").Single().Value;

                // An empty element means no PIN is stored, so null is returned instead of
                // decrypting an empty string.
                return !string.IsNullOrEmpty(pin) ? ElsterEncryption.DecryptString(pin) : null;
            }
            set
            {
                if (value == null)
                {
                    // The stored flag is updated before the PIN element, so both change together;
                    // a null value clears the flag and leaves an empty element behind.
                    PinIsStored = false;
                    _configData.Descendants("SignaturPin").Single().Value = string.Empty;
                }
                else
                {
                    PinIsStored = true;
                    // Only the encrypted form is written to the config; the Pin getter decrypts it
                    // again on read.
                    _configData.Descendants("SignaturPin").Single().Value = ElsterEncryption.EncryptString(value);
                }
            }
        }

        /// <summary>
        /// Config property of all taxCase GUIDs used for sending out tax data case(s)
        /// </summary>
        public IEnumerable<Guid> SendCaseGuids
        {
            get
            {
                // Every GUID element below the single SendCase element counts, at any depth.
                var guidNodes = _configData.Descendants("SendCase").Single().Descendants("GUID");

                // The sequence is lazy, so a GUID that does not parse throws only when it is
                // enumerated, not when the property is read.
                return guidNodes.Select(guidNode => Guid.Parse(guidNode.Value));
            }
        }

        /// <summary>
        /// Retrieves an IProviderInfo object of the context within the transmission should be sent
        /// </summary>
        public IProviderInfo GetDataTransmitter()
        {
            // Missing child elements are allowed here and turn into empty strings in
            // TransformToDataProvider; only the SendungsLieferant element itself must exist
            // exactly once.
            var transmitter = _configData.Descendants("SendungsLieferant").Single();
            var name = transmitter.Element("Name");
            var street = transmitter.Element("Strasse");
            var zipCode = transmitter.Element("Plz");
            var city = transmitter.Element("Ort");
            var phoneNumber = transmitter.Element("Tel");
            var email = transmitter.Element("Email");

            return TransformToDataProvider(name, street, zipCode, city, phoneNumber, email);
        }

        /// <summary>
        /// Config property of the software certificate(s)
        /// </summary>
        public IEnumerable<XElement> SoftwareCertificates => _configData.Descendants("HistoryItemList").Elements();

        /// <summary>
        /// Config property of the first software certificate
        /// </summary>
        public XElement FirstSoftwareCertificate => SoftwareCertificates.FirstOrDefault();

        /// <summary>
        /// Config property of the info whether the certificate should be used for transmission
        /// </summary>
        public bool IsCertificateUsed
        {
            get
            {
                var node = _configData.Descendants("Signatur").SingleOrDefault();

                // Only the exact text "1" means the certificate is used; a missing element, an
                // empty value or any other text means it is not.
                return node != null && !string.IsNullOrEmpty(node.Value) && node.Value == "1";
            }
        }

        /// <summary>
        /// Config property containing the name of the stick-certificate (card)
        /// </summary>
        public string StickCertificate
        {
            get
            {
                var node = _configData.Descendants("StickName").SingleOrDefault();

                // An empty StickName element is reported as null, the same as a missing one.
                return node != null && !string.IsNullOrEmpty(node.Value) ? node.Value : null;
            }
        }

        /// <summary>
        /// Config property containing the active certificate properties
        /// </summary>
        /// <returns>Certificate properties object or null if not set</returns>
        public ICertificateProperties GetActiveCertificateProperties()
        {
            var node = _configData.Descendants("CertificateCharacteristics").SingleOrDefault();

            // The full config document is passed along with the stored characteristics, so the
            // properties can be built with access to the whole config.
            return node != null ? CertificateProperties.Create(node.Value, _configData, true) : null;
        }

        /// <summary>
        /// Sets the software (file) certificate(s) to the config data
        /// </summary>
        public void SetSoftwareCertificates(IEnumerable<XElement> certificates)
        {
            var historyItemList = _configData.Descendants("HistoryItemList").Single();

            // Existing certificates are removed first, so the list is replaced rather than
            // extended; an empty sequence leaves the list empty.
            historyItemList.Elements().Remove();

            foreach (var certificate in certificates)
            {
                historyItemList.Add(certificate);
            }
        }

        /// <summary>
        /// Saves the provider
        /// </summary>
        /// <param name="dataServer"></param>
        public void Save(IDataServer dataServer)
        {
            // The whole document is written back, so the Pin and certificate setters only take
            // effect in storage after Save.
            DataServerProvider.WriteConfigData(dataServer, _configData.ToString());
        }

        /// <summary>
        /// Sets the active certificate properties to the data server
        /// </summary>
        public void SetActiveCertificateProperties(ICertificateProperties properties)
        {
            var node = _configData.Descendants("CertificateCharacteristics").SingleOrDefault();

            // Without a CertificateCharacteristics element the call does nothing; no element is
            // created.
            if (node != null)
            {
                node.Value = properties.EscapedProperties;
            }
        }

        /// <summary>
        /// Gets the active certificate type
        /// </summary>
        public CertificateType ActiveCertificateType
        {
            get
            {
                var certificateTypeAsString = _configData.Descendants("SignaturType").Single().Value;
                // Enum.Parse is case-sensitive here and throws on a name it does not recognize, so
                // the SignaturType value must match a CertificateType member exactly.
                return (CertificateType) Enum.Parse(typeof (CertificateType), certificateTypeAsString);
            }
        }

        /// <summary>
        /// Gets the proxy settings object
        /// </summary>
        /// <returns>Null if config does not contain "UseProxy=1"</returns>
        public IProxySettings GetProxySettings()
        {
            if (!UseProxy(_configData))
            {
                return null;
            }

            // UseURL picks which pair of elements is read, either Url with UrlPort or IP with
            // Port; a missing port comes back as -1.
            return UseUrl(_configData)
                ? ProxySettings.CreateSettingsForHostUrl(GetHost(_configData, true), GetPort(_configData, true), NeedsAuthentification(_configData))
                : ProxySettings.CreateSettingsForHostIp(GetHost(_configData, false), GetPort(_configData, false), NeedsAuthentification(_configData));
        }

        /// <summary>
        /// Gets the value of the optional "ProviderIsCompany"-element in the XML configuration, or true, if the element is missing.
        /// Warns and returns true, if the value in the XML configuration is invalid.
        /// </summary>
        public bool ProviderIsCompany
        {
            get
            {
                var node = _configData.Descendants("ProviderIsCompany").SingleOrDefault();

                if (node == null)
                {
                    return true;
                }

                // The converter may return null for text it cannot read; that case falls through
                // to the warning below.
                object result = new ExtendedBooleanTypeConverter().ConvertFrom(node.Value);
                if (result != null)
                {
                    return (bool)result;
                }
                
                Log.Warn(CultureInfo.InvariantCulture, "No valid boolean value found for \"ProviderIsCompany\" in the config xml: {0}", node.Value);
                // An unreadable value takes the same default as a missing element, so both are
                // treated as a company.
                return true;
            }
        }

        /// <summary>
        /// Comparison values describing the active certificate
        /// (remaining validity, type and, for media certificates, the stick name)
        /// </summary>
        public IEnumerable<EngelHelper.ComparisonValue> CertificateComparisonValues
        {
            get
            {
                // The iterator runs lazily, so these config reads happen on each enumeration, not
                // when the property is read.
                var activeCertificateProperties = GetActiveCertificateProperties();

                if (activeCertificateProperties != null)
                {
                    // The remaining-validity value is only produced when active certificate
                    // properties exist, so the sequence holds one to three items.
                    yield return EngelHelper.CreateForCertificateRemainingValidity(activeCertificateProperties.RemainingValidityInDays);
                }

                var activeCertificateType = ActiveCertificateType;
                yield return EngelHelper.CreateForCertificateType(activeCertificateType);

                if (activeCertificateType == CertificateType.Stick)
                {
                    // The stick name is only compared for media certificates and may be null when
                    // StickName is empty.
                    yield return EngelHelper.CreateForCertificateName(StickCertificate);
                }
            }
        }

        /// <summary>
        /// This fixes some inconsistency errors in certificates which had been stored by Magpie
        /// </summary>
        /// <param name="certificateProperties">Certificate properties string</param>
        /// <param name="transmissionGuid">The transmissions GUID</param>
        /// <param name="dataServer">The data server</param>
        /// <returns></returns>
        public bool CurrentCertificateMatchesTheTransmittingOne(string certificateProperties,
                                                                string transmissionGuid,
                                                                IDataServer dataServer)
        {
            var certProps = CertificateProperties.Create(certificateProperties);
            if (certProps == null)
            {
                // When either side has no readable certificate properties, the certificates count
                // as matching, so only two known and different sets give false.
                return true;
            }

            // Guid.Parse throws when transmissionGuid is not a valid GUID string.
            var taxCaseCertProps = DataServerProvider.GetCertificatePropertiesFromSendCase(dataServer, Guid.Parse(transmissionGuid));
            if (taxCaseCertProps == null)
            {
                return true;
            }

            return certProps.Equals(taxCaseCertProps);
        }

        /// <summary>
        /// Transformation of named xml elements to IProviderInfo interface object
        /// </summary>
        private static IProviderInfo TransformToDataProvider(XElement name, XElement street, XElement zipCode, XElement city, XElement phoneNumber, XElement email)
        {
            return new ProviderInfo
            {
                Name = name == null ? string.Empty : name.Value,
                Street = street == null ? string.Empty : street.Value,
                ZipCode = zipCode == null ? string.Empty : zipCode.Value,
                City = city == null ? string.Empty : city.Value,
                PhoneNumber = phoneNumber == null ? string.Empty : phoneNumber.Value,
                Email = email == null ? string.Empty : email.Value
            };
        }
        
        private static bool UseProxy(XContainer config)
        {
            var node = config.Descendants("ProxyHttps").Descendants("UseProxy").SingleOrDefault();

            return node != null && node.Value == "1";
        }

        private static bool UseUrl(XContainer config)
        {
            var node = config.Descendants("ProxyHttps").Descendants("UseURL").SingleOrDefault();

            return node != null && node.Value == "1";
        }

        private static bool NeedsAuthentification(XContainer config)
        {
            var node = config.Descendants("ProxyHttps").Descendants("AuthentifyProxy").SingleOrDefault();

            return node != null && node.Value == "1";
        }

        private static string GetHost(XContainer config, bool useUrl)
        {
            var node = config.Descendants("ProxyHttps").Descendants(useUrl ? "Url" : "IP").SingleOrDefault();

            return node != null ? node.Value : null;
        }

        private static int GetPort(XContainer config, bool useUrl)
        {
            var node = config.Descendants("ProxyHttps").Descendants(useUrl ? "UrlPort" : "Port").SingleOrDefault();

            // The port is parsed with the invariant culture, and a non-numeric value throws; -1
            // marks a missing element.
            return node != null ? int.Parse(node.Value, CultureInfo.InvariantCulture) : -1;
        }

        /// <summary>
        /// The constructor with the config xml as data source (which is the _configData member).
        /// </summary>
        /// <param name="config"></param>
        private ConfigDataProvider(string config)
        {
            // An empty or null string leaves _configData null, and every member that reads the
            // config then throws a NullReferenceException.
            _configData = !string.IsNullOrEmpty(config) ? XDocument.Parse(config) : null;
        }
    }
}
