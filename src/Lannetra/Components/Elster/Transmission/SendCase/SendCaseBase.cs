/*
 * Represents one transmission case and, after a transmission attempt, records its outcome in an
 * ISendCaseRepository keyed by Guid. Update chooses between StoreSuccess and StoreFailure, which
 * subclasses may extend through the virtual store and setter hooks. It then writes the return
 * code, certificate properties and data transmitter. Subclasses supply Type and ProducerId and may
 * replace PdfProtocol. The PDF protocol is created lazily from DataPath and Guid, so Guid should
 * be set before it is first read.
 */
using System;
using System.Globalization;
using System.IO;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.Elster.Transmission.Provider;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public abstract class SendCaseBase : ISendCase
    {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Cache behind PdfProtocol, filled either through the internal setter or on the first read
        /// of the getter.
        /// </summary>
        private IPdfFile _pdfProtocol;
        private readonly string _dataPath;

        public Guid Guid { get; set; }
        public string Payload { get; set; }
        public IProviderInfo DataTransmitter { get; set; }

        public bool IsTestCase { get; private set; }

        public string TransferTicket { get; set; }
        public string TransmissionProtocol { get; set; }
        public DateTime DeliveryDate { get; set; }

        public SendCaseState State { get; set; }

        public int EricReturnCode { get; set; }

        public ITransmissionInfo TransmissionInfo { get; set; }

        public IInfoId InfoId { get; set; }

        public ApplicationId ApplicationId { get; set; }

        public string MaterialNumber { get; set; }

        public string DataPath
        {
            get { return _dataPath; }
        }

        protected SendCaseBase(bool isTestCase, string dataPath)
        {
            // Starts at -1, so a case whose code was never assigned is stored as -1 when Update
            // runs.
            EricReturnCode = -1;
            IsTestCase = isTestCase;
            _dataPath = dataPath;
        }

        public virtual IPdfFile PdfProtocol
        {
            // Created once and then reused, so the file path reflects the Guid at the moment of
            // the first read. Later changes to Guid do not move it.
            get { return _pdfProtocol ?? (_pdfProtocol = PdfFile.Create(PdfProtocolFilePath, false)); }
            internal set { _pdfProtocol = value; }
        }

        public abstract SendCaseType Type { get; }

        public abstract string ProducerId { get; }

        public void Update(ISendCaseRepository repository, ICertificate certificate, ITransmissionResult result)
        {
            if (result.WasSuccessful)
                StoreSuccess(repository);
            else
            {
                var failure = result as ITransmissionFailure;
                // Results that do not implement ITransmissionFailure count as non-repeatable and
                // are stored as failures. ELSTAM cases are stored even when the failure is
                // repeatable.
                if (failure != null && failure.IsRepeatable && !IsElstam())
                {
                    Log.Info("Repeatable transmission");
                    Log.Debug("No update of the tax case in case of a repeatable transmission");
                    // Returning here also skips the return code, certificate and data transmitter
                    // writes, so a repeatable failure leaves the repository untouched.
                    return;
                }
                StoreFailure(repository, result);
            }
            repository.SetEricReturnCode(Guid, EricReturnCode);
            // certificate must be non-null on every path that reaches here, because its Properties
            // are read.
            SetCertificateProperties(repository, certificate);
            repository.SetDataTransmitter(Guid, DataTransmitter);
        }

        public bool IsElstam()
        {
            // True for exactly the five types listed. Update uses this to decide whether
            // repeatable failures are still stored.
            return
                   Type == SendCaseType.ElstamAn
                || Type == SendCaseType.ElstamAb
                || Type == SendCaseType.ElstamUm
                || Type == SendCaseType.ElStAMAntragsliste
                || Type == SendCaseType.ElStAMAntragslisteBestaetigung;
        }

        protected virtual void StoreSuccess(ISendCaseRepository repository)
        {
            Log.Info("Store successful transmission");
            Log.Debug(CultureInfo.InvariantCulture, "State: {0}, delivery datetime: {1}, transferticket: {2}", Enum.GetName(typeof(SendCaseState), State), DeliveryDate.ToString("u", CultureInfo.InvariantCulture), TransferTicket);
            Log.Debug(CultureInfo.InvariantCulture, "Transmission protocol: {0}", TransmissionProtocol);

            repository.SetStatus(Guid, State, DeliveryDate);
            SetTransmissionProtocol(repository);
            SetTransferTicket(repository);
            // Subclasses that return null from PdfProtocol skip this step. Otherwise the path is
            // stored only if the file exists, and the PDF object is disposed afterwards.
            if (PdfProtocol != null && PdfProtocol.Exists)
            {
                repository.SetPdfProtocol(Guid, PdfProtocol.FilePath);
                PdfProtocol.Dispose();
            }
        }

        protected virtual void StoreFailure(ISendCaseRepository repository, ITransmissionResult result)
        {
            Log.Info("Store failed transmission");
            Log.Debug(CultureInfo.InvariantCulture, "State: {0}, delivery datetime: {1}, transferticket: {2}", Enum.GetName(typeof(SendCaseState), State), DeliveryDate.ToString("u", CultureInfo.InvariantCulture), TransferTicket);

            // Unlike StoreSuccess, no transmission protocol or PDF path is written on failure.
            repository.SetStatus(Guid, State, DeliveryDate);
            SetResultXml(repository, result);
            SetTransferTicket(repository);
        }

        protected virtual void SetResultXml(ISendCaseRepository repository, ITransmissionResult result)
        {
            // Expects result to implement ITransmissionFailure, because the result XML is read
            // through that interface.
            var failure = result as ITransmissionFailure;
            repository.SetResultXml(Guid, failure.GetResultXml());
        }

        protected virtual void SetTransmissionProtocol(ISendCaseRepository repository)
        {
            repository.SetTransmissionProtocol(Guid, TransmissionProtocol);
        }

        protected virtual void SetTransferTicket(ISendCaseRepository repository)
        {
            repository.SetTransferTicket(Guid, TransferTicket);
        }

        protected virtual void SetCertificateProperties(ISendCaseRepository repository, ICertificate certificate)
        {
            repository.SetCertificateProperties(Guid, certificate.Properties);
        }

        private string PdfProtocolFilePath
        {
            // For a dataPath D this gives D/Elster/ElsterPrint_{Guid}.pdf, using the platform
            // separator and the default Guid format. The extension is appended after Path.Combine
            // has joined the parts.
            get { return $@"{Path.Combine(_dataPath, "Elster", "ElsterPrint_" + Guid)}.pdf"; }
        }
    }
}
