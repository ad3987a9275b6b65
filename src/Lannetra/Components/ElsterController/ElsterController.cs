using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.Transmission;
using Lannetra.Components.Elster.Transmission.Provider;
using Lannetra.Components.Elster.Transmission.Result;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterInternals;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterController
{
    /// <summary>
    /// Sends the tax cases of one data path: it opens the ELSTER database, takes the certificate
    /// (software certificate with its PIN, or stick) and the proxy from the configuration and runs
    /// the cases through the transmission. The results are stored with the cases.
    /// </summary>
    /// <remarks>
    /// The transmit methods return 0 when every case went through, the error number of the first
    /// case that failed (e.g. 610101210), or -1 when a transmission was cancelled.
    /// </remarks>
    public class ElsterController : IDisposable
    {
        /// <summary>Key store of the ELSTER stick, the token library ERiC opens.</summary>
        private const string StickKeyStore = "starsignpkcs11_w32.dll";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string _appId;
        private readonly string _dataPath;
        private readonly EricProvider _ericProvider;
        private IDataServer _dataServer;

        public ElsterController(string appId, string dataPath) : this(appId, dataPath, new EricProvider())
        {
        }

        internal ElsterController(string appId, string dataPath, EricProvider ericProvider)
        {
            _appId = appId;
            _dataPath = dataPath;
            _ericProvider = ericProvider;
        }

        /// <summary>
        /// Sends the cases listed to send that are ready (or waiting for their protocol).
        /// </summary>
        public int TransmitAllSendCases()
        {
            return Transmit(false, null);
        }

        /// <summary>
        /// As TransmitAllSendCases, for cases that the user put into the outbox.
        /// </summary>
        public int TransmitAllSendCasesFromOutbox()
        {
            return Transmit(true, null);
        }

        /// <summary>
        /// Sends the given ELStAM cases (comma-separated GUIDs), whatever their place in the list of
        /// cases to send; an empty list sends the listed cases.
        /// </summary>
        public int TransmitElstam(string csvGuids)
        {
            var guids = (csvGuids ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(g => Guid.Parse(g.Trim()))
                .ToList();
            return Transmit(false, guids.Any() ? guids : null);
        }

        private int Transmit(bool deliveredByOutbox, IList<Guid> sendCaseGuids)
        {
            Log.Info(CultureInfo.InvariantCulture, "Transmit (app id {0}, data path {1}, outbox {2}, cases {3})",
                _appId, _dataPath, deliveredByOutbox, sendCaseGuids == null ? "listed" : string.Join(",", sendCaseGuids));

            var dataServer = DataServer;
            var repository = new SendCaseRepository(dataServer);
            var controller = new TransmissionController(repository, _ericProvider, _dataPath, deliveredByOutbox);
            if (sendCaseGuids == null)
            {
                controller.LoadSendCases();
            }
            else
            {
                controller.AddSendCases(sendCaseGuids.Select(guid => SendCaseFactory.CreateSendCase(guid, repository, _dataPath)));
            }

            if (!controller.HasSendCases)
            {
                Log.Info("Nothing to transmit");
                return 0;
            }

            ICertificate certificate;
            try
            {
                certificate = CreateCertificate(ConfigDataProvider.Create(dataServer));
                _ericProvider.UpdateCredentials(certificate);
            }
            catch (TransmissionException exception)
            {
                // Without an opened certificate nothing is sent; the cases stay as they are.
                Log.Warn(CultureInfo.InvariantCulture, "The certificate cannot be opened: {0}", exception.Message);
                return exception.ErrorCode;
            }

            var returnCode = 0;
            foreach (var transmissionInfo in controller.Transmit(certificate))
            {
                transmissionInfo.ResultCallback = result =>
                {
                    if (returnCode == 0)
                    {
                        returnCode = GetReturnCode(result);
                    }
                };
            }

            Log.Info(CultureInfo.InvariantCulture, "Transmit finished with {0}", returnCode);
            return returnCode;
        }

        /// <summary>
        /// The configured certificate: the first software certificate with the stored PIN, or the
        /// stick named in the configuration.
        /// </summary>
        private static ICertificate CreateCertificate(IConfigDataProvider config)
        {
            var pin = config.Pin ?? string.Empty;
            if (config.ActiveCertificateType == CertificateType.Stick)
            {
                return new StickCertificate(config.StickCertificate, StickKeyStore, pin);
            }

            var softwareCertificate = config.FirstSoftwareCertificate;
            return new SoftwareCertificate(softwareCertificate == null ? string.Empty : softwareCertificate.Value, pin);
        }

        private static int GetReturnCode(ITransmissionResult result)
        {
            if (result.WasSuccessful)
            {
                return 0;
            }

            string errorCode = null;
            var failure = result as ITransmissionFailure;
            if (failure != null)
            {
                errorCode = failure.ErrorCode;
            }

            var protocolFailure = result as LstbProtocolFailure;
            if (protocolFailure != null)
            {
                errorCode = protocolFailure.ErrorCode;
            }

            // A failure without an error number (a cancelled transmission) counts as cancelled.
            int code;
            return int.TryParse(errorCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out code) ? code : -1;
        }

        private IDataServer DataServer
        {
            get
            {
                if (_dataServer == null)
                {
                    _dataServer = DataServerProvider.GetInitializedDataServer(_dataPath, _appId);
                    if (_dataServer == null)
                    {
                        throw new InvalidOperationException("The ELSTER database of " + _dataPath + " cannot be opened.");
                    }
                }
                return _dataServer;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _dataServer != null)
            {
                _dataServer.Dispose();
                _dataServer = null;
            }
        }
    }
}
