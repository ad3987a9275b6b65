/*
 * Retrieves an LStB protocol from the payload processor in up to three transmissions: a request
 * keyed by the send case's transfer ticket, a second request for the provision ids in that answer,
 * and a confirmation once the protocol is no longer pending. It overrides the TransmissionHandler
 * hooks for sending, settings, success and repeatable errors, using the inherited Processor and
 * Certificate throughout. The protocol state of the response then sets the send case's state,
 * return code and info id, and picks the result type. For one-time retrieval with certificate, a
 * temporary certificate kept in the local Elster database is written into a Certs folder under the
 * data path, and that folder is removed after the second request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.Transmission.Provider;
using Lannetra.Components.Elster.Transmission.Result;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterDataServerUtilities;
using Lannetra.Components.ElsterFalconDataServer;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public class TransmissionHandlerLstbProtocol : TransmissionHandler
    {
        /// <summary>
        /// Builds the request, second-step and confirmation payloads and pulls the id lists out of
        /// each response.
        /// </summary>
        private readonly IDataRetrievalProvider _dataRetrieval;

        public TransmissionHandlerLstbProtocol(
            IPayloadProcessor processor,
            ICertificate certificate,
            IDataRetrievalProvider dataRetrieval)
            : base(processor, certificate)
        {
            _dataRetrieval = dataRetrieval;
        }

        protected override IResponse TransmitSendCase(ISendCase sendCase, Action<TransmissionStep> progressCallback)
        {
            // The send case must implement ISendCaseLstbProtocol; otherwise the as-cast yields
            // null and the check below reads members of a null reference.
            EnsureCorrectCertificateIsUsed(sendCase as ISendCaseLstbProtocol);

            Log.Info("Send id list request");
            Log.Info(
                CultureInfo.InvariantCulture,
                "Transmit send case {0} ({1}): {2}",
                Enum.GetName(typeof(SendCaseType), sendCase.Type),
                sendCase.Guid,
                sendCase.Payload);

            // The first payload is built from the send case's transfer ticket alone.
            var dataRequestPayload = _dataRetrieval.CreateRequestForLstb(sendCase.TransferTicket);

            // This one list instance, seeded with the transfer ticket, is handed to all three
            // Transmit calls.
            var dialogEvaluationResults = new List<string> { sendCase.TransferTicket };

            // Settings come from the stored DateSupplied stamp; the same settings object serves
            // the first and second requests.
            var settings = GetSettings(sendCase);
            var infoId = sendCase.InfoId;
            // Each payload is validated against the settings and info id before it is sent.
            Validate(dataRequestPayload, settings, infoId);
            var response = Processor.Transmit(
                dataRequestPayload,
                null,
                null,
                settings,
                Certificate,
                dialogEvaluationResults,
                null,
                sendCase.PdfProtocol,
                progressCallback,
                false);

            // Both id sequences are materialised with ToList, so Count, Any and the later calls do
            // not enumerate the response again.
            var bereitstellungIds = _dataRetrieval.ExtractBereitstellungsIds(response).ToList();
            IEnumerable<string> datenabholungIds =
                _dataRetrieval.ExtractDatenabholungV31ReferenzIds(response).ToList();

            Log.Debug(CultureInfo.InvariantCulture, "{0} bereitstellung ids identified", bereitstellungIds.Count);

            // With no provision ids the first response is returned as is: no second request, no
            // confirmation and no removal of the Certs folder.
            if (!bereitstellungIds.Any())
            {
                Log.Info("Received no request ids. Nothing further to do.");

                return response;
            }

            Log.Info("Send request for the received ids");

            var payload = _dataRetrieval.CreatePayloadFor2ndStep(bereitstellungIds);

            Log.Info(CultureInfo.InvariantCulture, "Transmit data request: {0}", payload);

            Validate(payload, settings, infoId);

            // The flag is set for StreamlinedDataAccess, or for HouseholdAllowance when the info
            // id's send case type is OneTimeRetrievalWithCertificate; it is read from infoId, not
            // from sendCase.Type.
            var isOttoServer = false;

            if (settings.ElsterTaxType == ElsterTaxType.StreamlinedDataAccess
                || (settings.ElsterTaxType == ElsterTaxType.HouseholdAllowance
                    && infoId.SendCaseType == SendCaseType.OneTimeRetrievalWithCertificate))
            {
                isOttoServer = true;
            }

            // The second request carries both id lists and the flag, and its response replaces the
            // first one for all later steps and for the return value.
            response = Processor.Transmit(
                payload,
                bereitstellungIds,
                datenabholungIds,
                settings,
                Certificate,
                dialogEvaluationResults,
                null,
                sendCase.PdfProtocol,
                progressCallback,
                isOttoServer);

            if (isOttoServer)
            {
                // Stores the files for the retrieval ids only when the flag above was set.
                StoreOttoFiles(datenabholungIds, sendCase);
            }

            if (sendCase.Type == SendCaseType.OneTimeRetrievalWithCertificate)
            {
                // Re-reads the temporary certificate from the database, writes it into the Certs
                // folder and fills the inherited StoredSendingCertificate; only when that succeeds
                // is the whole folder, with that file, removed recursively below.
                var gotStoredSendingCertificate = GetStoredSendingCertificate(sendCase, out StoredSendingCertificate);
                if (gotStoredSendingCertificate)
                {
                    // Delete stored certificates
                    var tempCertsPath = Path.Combine(sendCase.DataPath, "Elster", "Certs");
                    if (Directory.Exists(tempCertsPath))
                    {
                        Directory.Delete(tempCertsPath, true);
                    }
                }
            }

            Log.Info(CultureInfo.InvariantCulture, "Decrypted response to data request: {0}", response.ToString());

            // The confirmation goes out for every state except Pending, so a pending protocol can
            // be requested again later.
            if (SendCaseLstbProtocol.GetProtocolState(response) != ProtocolState.Pending)
            {
                // send confirmation
                Log.Info("Send the confirmation");
                // Ids for the confirmation are taken from the response's bereitstellungsticket
                // entries.
                var ids = _dataRetrieval.ExtractConfirmationIds(response, "bereitstellungsticket");
                var confirmationPayload = _dataRetrieval.CreateConfirmation(ids);

                Log.Info(CultureInfo.InvariantCulture, "Confirmation: {0}", confirmationPayload);
                // Confirmation settings use the DateDelivered stamp and pass true as the last
                // settings argument.
                settings = GetConfirmationSettings(sendCase);
                // The confirmation's response is discarded; the method returns the second-step
                // response.
                Processor.Transmit(
                    confirmationPayload,
                    null,
                    null,
                    settings,
                    Certificate,
                    dialogEvaluationResults,
                    null,
                    sendCase.PdfProtocol,
                    progressCallback,
                    false);
            }

            return response;
        }

        /// <summary>
        /// Returns a data source for an existing stored sending certificate.
        /// </summary>
        /// <param name="sendCase">
        /// The send case which contains the taxcase id for retrieving the stored certificate.
        /// </param>
        /// <param name="storedSendingCertificate">
        /// The stored sending certificate <see cref="ICertificate"/> if the method returns true, otherwise null.
        /// </param>
        /// <returns><b>True</b> if a temporary certificate exists for the given sendCase, otherwise false.</returns>
        private static bool GetStoredSendingCertificate(ISendCase sendCase, out ICertificate storedSendingCertificate)
        {
            // An empty tempCertPathFile after the lookup means no certificate was written, which
            // drives the false return further down.
            var tempCertsPath = string.Empty;
            var tempCertPathFile = string.Empty;
            var tempPassword = new SecureString();

            // Return if no DB exists - Cert could not be stored yet
            if (!File.Exists(Path.Combine(sendCase.DataPath, "Elster", FalconDataServer.GetDbName())))
            {
                storedSendingCertificate = null;
                return false;
            }

            // Store temporary certificate
            using (IFalconDataServer dataServer = FalconDataServerProvider.GetInitializedDataServer(sendCase.DataPath))
            {
                try
                {
                    dataServer.Initialize();
                    // The blob is looked up by the send case guid; Item1 holds the certificate
                    // data and Item2 its password.
                    var certBlob = dataServer.GetCertificate(sendCase.Guid);
                    if (certBlob != null)
                    {
                        tempPassword = StringUtil.StringToSecureString(certBlob.Item2);
                        var tempCert = new X509Certificate(certBlob.Item1, tempPassword);
                        // Export with X509ContentType.Cert writes the certificate by itself,
                        // without a private key, and those bytes go to a file named after the guid
                        // with a .pfx extension.
                        var certificateBytes = tempCert.Export(X509ContentType.Cert);

                        tempCertsPath = Path.Combine(sendCase.DataPath, "Elster", "Certs");
                        if (!Directory.Exists(tempCertsPath))
                        {
                            Directory.CreateDirectory(tempCertsPath);
                        }

                        tempCertPathFile = Path.Combine(tempCertsPath, sendCase.Guid + ".pfx");
                        File.WriteAllBytes(tempCertPathFile, certificateBytes);
                    }
                }
                catch (ArgumentException ae)
                {
                    // Certificate with Guid was not found in database
                    Log.Info(
                        "Getting certificate of tax case {0} failed, Reason: {1}",
                        sendCase.Guid,
                        ae.Message);
                }
            }

            if (string.IsNullOrEmpty(tempCertPathFile))
            {
                storedSendingCertificate = null;
                return false;
            }

            // The certificate object is built from the written file and the password, turned back
            // into a plain string.
            storedSendingCertificate = new SoftwareCertificate(tempCertPathFile, StringUtil.SecureStringToString(tempPassword));
            return true;
        }

        /// <summary>
        /// Tests if certificate for given sendcase is already stored.
        /// </summary>
        /// <param name="sendCase">Sendcase with taxCase id and datapath.</param>
        /// <returns><b>True</b> if a temporary certificate exists for the given sendCase, otherwise false.</returns>
        private static bool IsSendingCertificateStored(ISendCase sendCase)
        {
            // Return if no DB exists - Cert could not be stored yet
            if (!File.Exists(Path.Combine(sendCase.DataPath, "Elster", FalconDataServer.GetDbName())))
            {
                return false;
            }

            using (IFalconDataServer dataServer = FalconDataServerProvider.GetInitializedDataServer(sendCase.DataPath))
            {
                try
                {
                    dataServer.Initialize();
                    var certBlob = dataServer.GetCertificate(sendCase.Guid);
                    // A blob counts as stored only when Item1 has a length above 1; a null blob,
                    // or one of length 0 or 1, returns false. Unlike GetStoredSendingCertificate,
                    // nothing is written to disk.
                    if (certBlob != null && certBlob.Item1.Length > 1)
                    {
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            return false;
        }

        protected override ITransmissionResult HandleSuccessfulTransmission(ISendCase sendCase, IResponse response)
        {
            // The as-cast result goes on as ISendCase; the state handlers below read and write
            // send case fields through it.
            var aSendCase = sendCase as ISendCaseLstbProtocol;

            Log.Info("Protocol successfully received");

            var protocolState = SendCaseLstbProtocol.GetProtocolState(response);

            return InterpretResponseAccordingToState(response, aSendCase, protocolState);
        }

        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            var billingCaseDeliveryDate = DataServerTools.GetSingleFieldFromElsterDatabase(
                sendCase.Guid,
                "DateSupplied",
                sendCase.DataPath,
                sendCase.ApplicationId.ToString());

            // Any value that is not exactly 14 characters, including an empty one, is replaced by
            // the current time. A 14-character value that is not a valid yyyyMMddHHmmss stamp
            // still makes ParseExact throw.
            if (billingCaseDeliveryDate.Length != 14)
            {
                billingCaseDeliveryDate = TimeUtil.GetCurrentDateTime();
            }

            // The last argument false marks these as request settings; GetConfirmationSettings
            // passes true.
            return new TransmissionSettingsLstbProtocol(
                DateTime.ParseExact(
                    billingCaseDeliveryDate,
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture),
                sendCase.IsTestCase,
                sendCase.ProducerId,
                sendCase.DataTransmitter, false);
        }

        protected ITransmissionSettings GetConfirmationSettings(ISendCase sendCase)
        {
            // Same as GetSettings except that it reads DateDelivered rather than DateSupplied.
            var billingCaseDeliveryDate = DataServerTools.GetSingleFieldFromElsterDatabase(
                sendCase.Guid,
                "DateDelivered",
                sendCase.DataPath,
                sendCase.ApplicationId.ToString());

            if (billingCaseDeliveryDate.Length != 14)
            {
                billingCaseDeliveryDate = TimeUtil.GetCurrentDateTime();
            }

            return new TransmissionSettingsLstbProtocol(
                DateTime.ParseExact(
                    billingCaseDeliveryDate,
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture),
                sendCase.IsTestCase,
                sendCase.ProducerId,
                sendCase.DataTransmitter, true);
        }

        protected override ITransmissionResult HandleRepeatableTransmission(
            ISendCase sendCase,
            TransmissionException ex)
        {
            Log.Info(
                CultureInfo.InvariantCulture,
                "Repeatable LStB protocol retrieval: {0}",
                ex.Message);

            // The send case is marked for a later retry with the exception's error code, and the
            // delivery date is set to local now.
            sendCase.State = SendCaseState.RepeatableSendingError;
            sendCase.EricReturnCode = ex.ErrorCode;
            sendCase.DeliveryDate = DateTime.Now;

            // The numeric error code is passed on as an invariant-culture string, together with
            // the exception message and the material number.
            return TransmissionFailure.Create(
                Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture),
                null,
                ex.ErrorMessage,
                sendCase.MaterialNumber,
                true);
        }

        private void EnsureCorrectCertificateIsUsed(ISendCaseLstbProtocol sendCase)
        {
            // Without stored properties there is nothing to compare, so the check is skipped with
            // only a warning.
            if (sendCase.CertificateProperties == null)
            {
                Log.Warn(
                    CultureInfo.InvariantCulture,
                    "No certificate properties given for send case {0}",
                    sendCase.Guid.ToString());

                return;
            }

            // For send case type 'OneTimeRetrievalWithCertificate' temporary certs are handled, i.e.
            // the certificate properties in the DB will never be correct for these send cases.
            // Skip the check in this case.
            if (sendCase.Type == SendCaseType.OneTimeRetrievalWithCertificate
                && IsSendingCertificateStored(sendCase))
            {
                return;
            }

            // When the current certificate's properties differ, the processor is asked to
            // reconcile the two property sets before anything is sent.
            if (!Certificate.Properties.Equals(sendCase.CertificateProperties))
            {
                Log.Info("The current certificate used to get the LStB protocol does not match the certificate used to transmit the LStB");

                Processor.MatchCertificates(Certificate.Properties, sendCase.CertificateProperties);
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Lstb does not support protocols, i.e. nothing to dispose here")]
        private ITransmissionResult InterpretResponseAccordingToState(
            IResponse response,
            ISendCase sendCase,
            ProtocolState state)
        {
            Log.Info(
                CultureInfo.InvariantCulture,
                @"Received protocol state: ""{0}""",
                Enum.GetName(typeof(ProtocolState), state));

            // Each of the four protocol states maps to its own handler; any other value throws an
            // ArgumentOutOfRangeException that names no parameter.
            switch (state)
            {
                case ProtocolState.Accepted:
                    return HandleAcceptedLstb(response, sendCase);

                case ProtocolState.PartiallyAccepted:
                    return HandlePartiallyAcceptedLstb(response, sendCase);

                case ProtocolState.Rejected:
                    return HandleRejectedLstb(response, sendCase);

                case ProtocolState.Pending:
                    return HandlePendingLstb(response, sendCase);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Success sets return code 0 and copies the transfer ticket to both the send case and its
        /// info id; the info id's error fields are left untouched.
        /// </summary>
        private static ITransmissionResult HandleAcceptedLstb(IResponse response, ISendCase sendCase)
        {
            var transferTicket = response.TransferTicket;

            sendCase.State = SendCaseState.Successful;
            sendCase.EricReturnCode = 0;
            sendCase.TransferTicket = transferTicket;
            sendCase.TransmissionProtocol = response.ToString();
            sendCase.DeliveryDate = response.DeliveryTimestamp;
            sendCase.InfoId.TransferTicket = transferTicket;

            return new TransmissionSuccess(response.ElsterInfo);
        }

        /// <summary>
        /// Rejection stores return code 100000002 as the info id's error code string, and stores
        /// the first NdSFehler text from the protocol as its error output.
        /// </summary>
        private static ITransmissionResult HandleRejectedLstb(IResponse response, ISendCase sendCase)
        {
            var transferTicket = response.TransferTicket;

            sendCase.State = SendCaseState.Rejected;
            sendCase.EricReturnCode = 100000002;
            sendCase.TransferTicket = transferTicket;
            sendCase.TransmissionProtocol = response.ToString();
            sendCase.DeliveryDate = response.DeliveryTimestamp;

            var infoId = sendCase.InfoId;
            infoId.ErrorCode = sendCase.EricReturnCode.ToString(CultureInfo.InvariantCulture);
            infoId.ErrorOutput = GetLstbErrorProtocol(response);
            infoId.TransferTicket = transferTicket;

            return new ProtocolRejectedFailure(response.ElsterInfo);
        }

        /// <summary>
        /// Partial acceptance follows the same pattern as rejection, with return code 100000001.
        /// </summary>
        private static ITransmissionResult HandlePartiallyAcceptedLstb(IResponse response, ISendCase sendCase)
        {
            var transferTicket = response.TransferTicket;
            var protocol = response.ToString();

            sendCase.State = SendCaseState.PartiallyAccepted;
            sendCase.EricReturnCode = 100000001;
            sendCase.TransferTicket = transferTicket;
            sendCase.TransmissionProtocol = protocol;
            sendCase.DeliveryDate = response.DeliveryTimestamp;

            var infoId = sendCase.InfoId;
            infoId.ErrorCode = sendCase.EricReturnCode.ToString(CultureInfo.InvariantCulture);
            infoId.ErrorOutput = GetLstbErrorProtocol(response);
            infoId.TransferTicket = transferTicket;

            return new ProtocolPartiallyAcceptedFailure(response.ElsterInfo);
        }

        /// <summary>
        /// A pending protocol leaves the send case open for a retry, with return code 100000003.
        /// When the certificates agree, or the user has accepted the temporary-certificate note,
        /// the result is a pending failure. Otherwise the return code becomes 100000004, while the
        /// info id keeps the string 100000003 set just before.
        /// </summary>
        private ITransmissionResult HandlePendingLstb(IResponse response, ISendCase sendCase)
        {
            var transferTicket = response.TransferTicket;

            sendCase.State = SendCaseState.RepeatableSendingError;
            sendCase.EricReturnCode = 100000003;
            sendCase.TransferTicket = transferTicket;
            sendCase.TransmissionProtocol = response.ToString();
            sendCase.DeliveryDate = response.DeliveryTimestamp;

            var infoId = sendCase.InfoId;
            infoId.ErrorCode = sendCase.EricReturnCode.ToString(CultureInfo.InvariantCulture);
            infoId.TransferTicket = transferTicket;

            // Check if tax number of stored cert is different than the one used in data request for certificate access
            if (SendingCertificateEqualsProtocolCertificate(sendCase)
                || Options.UserDidAcceptTemporaryCertificateStoringNote)
            {
                // Check if send case is longer then 72 hours old
                var billingCaseDeliveryDate = DataServerTools.GetSingleFieldFromElsterDatabase(
                    sendCase.Guid,
                    "DateSupplied",
                    sendCase.DataPath,
                    sendCase.ApplicationId.ToString());

                // A missing or malformed stamp is replaced by a far-future one, so the 72-hour
                // test below fails and the plain pending failure is returned.
                if (billingCaseDeliveryDate.Length != 14)
                {
                    billingCaseDeliveryDate = "21000101000000";
                }

                var supplied = DateTime.ParseExact(
                    billingCaseDeliveryDate,
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture);

                // Example: supplied at 10:00 and checked at 10:01 three days later is 72 hours and
                // one minute, so the long-lasting failure is returned. At 09:59 on that day it is
                // not.
                if (DateTime.Now > supplied.AddHours(72))
                {
                    return new ProtocolPendingFailureLongLasting(response.ElsterInfo);
                }

                return new ProtocolPendingFailure(response.ElsterInfo);
            }

            sendCase.EricReturnCode = 100000004;
            // The hard cast needs the concrete SendCaseLstbProtocol type; the failure carries the
            // send case's certificate path file and the current certificate's path file.
            return new ProtocolDifferentCertificateFailure(
                response.ElsterInfo,
                ((SendCaseLstbProtocol)sendCase).CertificateProperties.CertificatePathFile,
                Certificate.Properties.CertificatePathFile);
        }

        private bool SendingCertificateEqualsProtocolCertificate(ISendCase sendCase)
        {
            // Only one-time retrieval with certificate uses a stored sending certificate; every
            // other type counts as matching.
            if (sendCase.Type != SendCaseType.OneTimeRetrievalWithCertificate)
            {
                // Sending certificate is not stored, nothing to change
                return true;
            }

            var protocolCertProp = ((SendCaseLstbProtocol)sendCase).CertificateProperties;

            // The comparison is an ordinal string comparison of the escaped property strings of
            // the current certificate and the send case's certificate.
            return string.Equals(Certificate.Properties.EscapedProperties, protocolCertProp.EscapedProperties);
        }

        private static string GetLstbErrorProtocol(IResponse response)
        {
            // Only the first child element of the Nutzdaten is checked; when there is none, the
            // method returns null.
            var nutzdaten = response.Nutzdaten.Elements().FirstOrDefault();
            if (nutzdaten != null)
            {
                try
                {
                    XNamespace ns = "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

                    // Finds the first NdSFehler in the version 6 protocol namespace and returns
                    // its fehlerText attribute, or null when no such element exists.
                    var ndsFehler = XDocument.Parse(nutzdaten.ToString())
                        .Descendants(ns + "NdSFehler")
                        .Select(e => e.Attribute("fehlerText").Value)
                        .FirstOrDefault();

                    return ndsFehler;
                }
                catch
                {
                    /* Ignored */
                }
            }

            return null;
        }
    }
}
