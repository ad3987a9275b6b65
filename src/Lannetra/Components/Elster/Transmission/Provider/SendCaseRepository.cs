/*
 * Reads and writes the stored data of send cases in one data server, with each case addressed by
 * its GUID as a string, and exposes the configuration that belongs to them. SendCaseGuids picks
 * the cases to send by reading each case's stored status and keeping the Ready and Delayed ones;
 * SetStatus writes status through the reverse mapping. Most setters are single-field writes
 * through DataServerProvider, and several pair with a getter on the same field name, such as
 * TransferTicket and ElstamListenabhBest. Data transmitter and proxy settings are read from the
 * configuration on first use and then kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.Elster.Transmission.Provider
{
    public class SendCaseRepository : ISendCaseRepository
    {
        private readonly IDataServer _dataServer;
        private readonly IConfigDataProvider _config;
        private IProxySettings _proxy;
        private IProviderInfo _dataTransmitter;

        /// <summary>
        /// Creates the configuration provider from the same data server that the field reads and
        /// writes use.
        /// </summary>
        public SendCaseRepository(IDataServer dataServer)
            : this(dataServer, ConfigDataProvider.Create(dataServer))
        {
        }

        public SendCaseRepository(IDataServer dataServer, IConfigDataProvider config)
        {
            _dataServer = dataServer;
            _config = config;
        }

        public IEnumerable<Guid> SendCaseGuids
        {
            // The filter is lazy, so each enumeration reads every GUID's status again and sees
            // changes made through SetStatus in between. ConfirmError, Wfe and WaitingForProtocol
            // cases are included through the state mapping.
            get { return _config.SendCaseGuids.Where(delegate(Guid guid) { return StateIsReadyOrDelayed(GetStatus(guid)); }); }
        }


        public IProviderInfo DataTransmitterFromConfig
        {
            // Cached on first access; a null from the configuration is not kept and is fetched
            // again on the next call.
            get { return _dataTransmitter ?? (_dataTransmitter = _config.GetDataTransmitter()); }
        }

        public IProxySettings Proxy
        {
            // Uses the same caching as DataTransmitterFromConfig, including refetching after a
            // null.
            get { return _proxy ?? (_proxy = _config.GetProxySettings()); }
        }

        public bool ProviderIsCompany
        {
            // Read from the configuration on every call, without caching.
            get { return _config.ProviderIsCompany; }
        }

        public string GetTaxCaseData(Guid guid)
        {
            return DataServerProvider.GetTaxCaseData(_dataServer, guid);
        }

        public ElsterDbDeclarations.TaxType GetTaxType(Guid guid)
        {
            ElsterDbDeclarations.TaxType type = default(ElsterDbDeclarations.TaxType);
            string xml = null;
            // The tax type and its XML come back through ref parameters; the XML is discarded, and
            // type starts at the enum's default value.
            _dataServer.GetTaxType(guid.ToString(), ref type, ref xml);
            return type;
        }

        public string GetSendingProtocolFromDataServer(Guid guid)
        {
            string protocol;
            // Reads the field that SetTransmissionProtocol writes.
            _dataServer.GetField(guid.ToString(), "Protocol", out protocol);
            return protocol;
        }

        public string GetTransferTicket(Guid guid)
        {
            string transferTicket;
            // Reads the field that SetTransferTicket writes.
            _dataServer.GetField(guid.ToString(), "TransferTicket", out transferTicket);
            return transferTicket;
        }

        public string ElstamListenabhBest(Guid guid)
        {
            string confirmation;
            // Reads the field that SetConfirmation writes.
            _dataServer.GetField(guid.ToString(), "ElstamListenabhBest", out confirmation);
            return confirmation;
        }

        public ICertificateProperties GetCertificateProperties(Guid guid)
        {
            return DataServerProvider.GetCertificatePropertiesFromSendCase(_dataServer, guid);
        }

        public void SetStatus(Guid guid, SendCaseState state, DateTime deliveryDate)
        {
            // The state is mapped with ToStatusIDs before writing, so reading it back can give a
            // different state: WaitingForProtocol is stored as such but comes back from GetStatus
            // as Delayed.
            DataServerProvider.SetStateAndDateDelivered(_dataServer, guid, ToStatusIDs(state), deliveryDate);
        }


        public void SetTransmissionProtocol(Guid guid, string sendingProtocol)
        {
            DataServerProvider.SetField(_dataServer, guid, "Protocol", sendingProtocol);
        }

        public void SetPdfProtocol(Guid guid, string pdfProtocolFilePath)
        {
            DataServerProvider.SetField(_dataServer, guid, "PdfProtocol", pdfProtocolFilePath);
        }

        public void SetTransferTicket(Guid guid, string transferTicket)
        {
            DataServerProvider.SetField(_dataServer, guid, "TransferTicket", transferTicket);
        }

        public void SetConfirmation(Guid guid, string confirmation)
        {
            DataServerProvider.SetField(_dataServer, guid, "ElstamListenabhBest", confirmation);
        }

        public void SetPayload(Guid guid, string payload)
        {
            DataServerProvider.SetField(_dataServer, guid, "Data", payload);
        }

        public void SetCertificateProperties(Guid guid, ICertificateProperties properties)
        {
            // Stores the escaped form of the properties; GetCertificateProperties reads the case's
            // certificate properties back through DataServerProvider.
            DataServerProvider.SetField(_dataServer, guid, "SendCaseCertificateCharacteristics", properties.EscapedProperties);
        }

        public void SetEricReturnCode(Guid guid, int returnCode)
        {
            // The invariant culture gives culture-neutral digits; for example, a return code of -1
            // is stored as "-1".
            DataServerProvider.SetField(_dataServer, guid, "EricReturnCode", Convert.ToString(returnCode, System.Globalization.CultureInfo.InvariantCulture));
        }

        public void SetResultXml(Guid guid, string resultXml)
        {
            DataServerProvider.SetField(_dataServer, guid, "Result", resultXml);
        }

        public void SetActiveCertificateProperties(ICertificateProperties properties)
        {
            // Changes the configuration first, then Save writes it to the same data server this
            // repository uses.
            _config.SetActiveCertificateProperties(properties);
            _config.Save(_dataServer);
        }

        public void SetDataTransmitter(Guid guid, IProviderInfo dataTransmitter)
        {
            // Writes six separate fields with the DatSend prefix, one per transmitter property;
            // dataTransmitter must not be null, or its first property read throws.
            DataServerProvider.SetField(_dataServer, guid, "DatSendName", dataTransmitter.Name);
            DataServerProvider.SetField(_dataServer, guid, "DatSendStrasse", dataTransmitter.Street);
            DataServerProvider.SetField(_dataServer, guid, "DatSendPlz", dataTransmitter.ZipCode);
            DataServerProvider.SetField(_dataServer, guid, "DatSendOrt", dataTransmitter.City);
            DataServerProvider.SetField(_dataServer, guid, "DatSendTel", dataTransmitter.PhoneNumber);
            DataServerProvider.SetField(_dataServer, guid, "DatSendEmail", dataTransmitter.Email);
        }

        private SendCaseState GetStatus(Guid guid)
        {
            // Reads the raw status id for the case and folds it through ToSendCaseState.
            return ToSendCaseState(DataServerProvider.GetStatus(_dataServer, guid));
        }

        private static bool StateIsReadyOrDelayed(SendCaseState state)
        {
            // Only these two states are selected for sending.
            return state == SendCaseState.Ready || state == SendCaseState.Delayed;
        }

        /// <summary>
        /// Only the states the application uses can be stored; any other value throws instead of
        /// writing an unknown status. A case still waiting for its protocol keeps the status
        /// WaitingForProtocol.
        /// </summary>
        private static ElsterDbDeclarations.StatusIDs ToStatusIDs(SendCaseState state)
        {
            switch (state)
            {
                case SendCaseState.Cancelled:
                    return ElsterDbDeclarations.StatusIDs.Cancelled;
                case SendCaseState.Ready:
                    return ElsterDbDeclarations.StatusIDs.Ready;
                case SendCaseState.Delayed:
                    return ElsterDbDeclarations.StatusIDs.Delayed;
                case SendCaseState.Successful:
                    return ElsterDbDeclarations.StatusIDs.Successful;
                case SendCaseState.Error:
                    return ElsterDbDeclarations.StatusIDs.Error;
                case SendCaseState.TargetSvcNotAvailable:
                    return ElsterDbDeclarations.StatusIDs.TargetSvcNotAvailable;
                case SendCaseState.WaitingForProtocol:
                    return ElsterDbDeclarations.StatusIDs.WaitingForProtocol;
                case SendCaseState.Rejected:
                    return ElsterDbDeclarations.StatusIDs.Rejected;
                case SendCaseState.PartiallyAccepted:
                    return ElsterDbDeclarations.StatusIDs.PartiallyAccepted;
                default:
                    throw new ArgumentOutOfRangeException("state", state, null);
            }
        }

        /// <summary>
        /// Several stored statuses fold into fewer states: TargetSvcBusy counts as Successful,
        /// TargetSvcError as Error, and Wfe and WaitingForProtocol as Delayed, so the protocol of a
        /// waiting case is fetched with the cases to send. An unknown status throws, which also
        /// stops SendCaseGuids enumeration.
        /// </summary>
        private static SendCaseState ToSendCaseState(ElsterDbDeclarations.StatusIDs state)
        {
            switch (state)
            {
                case ElsterDbDeclarations.StatusIDs.Cancelled:
                    return SendCaseState.Cancelled;
                case ElsterDbDeclarations.StatusIDs.Ready:
                // ConfirmError is read as Ready, so such a case is selected for sending again.
                case ElsterDbDeclarations.StatusIDs.ConfirmError:
                    return SendCaseState.Ready;
                case ElsterDbDeclarations.StatusIDs.Delayed:
                    return SendCaseState.Delayed;
                case ElsterDbDeclarations.StatusIDs.Successful:
                case ElsterDbDeclarations.StatusIDs.TargetSvcBusy:
                    return SendCaseState.Successful;
                case ElsterDbDeclarations.StatusIDs.Error:
                case ElsterDbDeclarations.StatusIDs.TargetSvcError:
                    return SendCaseState.Error;
                case ElsterDbDeclarations.StatusIDs.Wfe:
                case ElsterDbDeclarations.StatusIDs.WaitingForProtocol:
                    return SendCaseState.Delayed;
                case ElsterDbDeclarations.StatusIDs.Rejected:
                    return SendCaseState.Rejected;
                case ElsterDbDeclarations.StatusIDs.PartiallyAccepted:
                    return SendCaseState.PartiallyAccepted;
                case ElsterDbDeclarations.StatusIDs.TargetSvcNotAvailable:
                    return SendCaseState.TargetSvcNotAvailable;
                default:
                    throw new ArgumentOutOfRangeException("state", state, null);
            }
        }
    }
}
