/*
 * Transmits one send case and turns the outcome into a transmission result, writing the new state
 * back onto the send case itself. Transmit calls TransmitSendCase, which cleans the payload,
 * validates it, sends it through the payload processor and may keep the certificate for LStB
 * cases. The outcome then goes to one handler, which sets State, EricReturnCode, DeliveryDate and
 * InfoId. The exception type picks the handler: validation-only and cancellation give fixed
 * results, plausibility and XML data errors get detailed failures, other transmission errors are
 * repeated or rejected, and anything else is rethrown. Subclasses supply the settings for each
 * send case through GetSettings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.Transmission.Result;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterDataServerUtilities;
using Lannetra.Components.ElsterFalconDataServer;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.Elster.OtterDataServer;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Hmg.Core.Persistence;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// Subclasses must implement GetSettings and may override the virtual steps. The processor and
    /// certificate given to the constructor are reused for every call to Transmit.
    /// </summary>
    public abstract class TransmissionHandler : ITransmissionHandler
    {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

        protected readonly IPayloadProcessor Processor;
        /// <summary>
        /// Used for sending. For LStB with a software certificate, its key store and PIN are also
        /// read to copy the certificate into the Falcon data server.
        /// </summary>
        protected readonly ICertificate Certificate;

        /// <summary>
        /// The active certificate type is read once after sending; Stick stays as the default
        /// when no data server or configuration can be opened.
        /// </summary>
        protected ICertificate StoredSendingCertificate;

        protected TransmissionHandler(IPayloadProcessor processor, ICertificate certificate)
        {
            Processor = processor;
            Certificate = certificate;
        }

        /// <summary>
        /// Returns a result for every handled exception type and mutates the send case in place
        /// through whichever handler runs, so callers read the new state from the send case after
        /// the call.
        /// </summary>
        public ITransmissionResult Transmit(ISendCase sendCase, Action<TransmissionStep> progressCallback)
        {
            ITransmissionResult result;

            try
            {
                IResponse response = TransmitSendCase(sendCase, progressCallback);
                result = HandleSuccessfulTransmission(sendCase, response);
                
            }
            catch (OnlyValidationNoTransmissionException)
            {
                result = HandleOnlyValidationNoTransmission(sendCase);
            }
            catch (TransmissionCancelledException)
            {
                result = HandleTransmissionCancellation();
            }
            catch (PlausibilityException ex)
            {
                // Plausibility and XML data errors are caught ahead of the general
                // TransmissionException branch, so they never reach UpdateInfoId or the repeat
                // check; their own handlers fill InfoId.
                result = HandleTransmissionFailure(sendCase, ex);
            }
            catch (XmlDataException ex)
            {
                result = HandleTransmissionFailure(sendCase, ex);
            }
            catch (TransmissionException ex)
            {
                // InfoId is filled before the branch so that both the repeatable path and the
                // rejected path carry the error code, sub code and message.
                UpdateInfoId(sendCase, ex);

                // A case is repeated when the error handling says so, or when a StolCrypt case
                // that was Delayed fails with an OttoFacade error. State still holds its value
                // from before sending here, because no success handler ran.
                if (IsRepeatable(ex) || IsLstbProtocolOttoError(sendCase, ex))
                {
                    result = HandleRepeatableTransmission(sendCase, ex);
                }
                else
                {
                    result = HandleTransmissionFailure(sendCase, ex);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged in full and the PDF protocol is disposed;
                // throw; rethrows with the original stack trace.
                Log.Error(ex.ToString());
                Cleanup(sendCase);

                throw;
            }

			// The temporarily stored certificate is deleted once the send case was transmitted successfully.
		    if (sendCase.Type == SendCaseType.StolCrypt && result.WasSuccessful)
		    {
				// The database path is DataPath, then Elster, then the name from GetDbName. When
				// that file does not exist, deletion is skipped.
				var falconDataServerPath = Path.Combine(sendCase.DataPath, "Elster", FalconDataServer.GetDbName());
				if (File.Exists(falconDataServerPath))
				{
					using (IFalconDataServer falconDataServer = FalconDataServerProvider.GetInitializedDataServer(sendCase.DataPath))
					{
						// Only ArgumentException is caught; it is logged at info level so the
						// successful result is still returned.
						try
						{
							falconDataServer.Initialize();
						    falconDataServer.DeleteCertificate(sendCase.Guid);
						}
						catch (ArgumentException argumentException)
						{
							Log.Info("Deleting certificate of tax case {0} failed, Reason: {1}", sendCase.Guid, argumentException.Message);
						}
					}
				}
				
		    }

            return result;
        }

	    /// <summary>
	    /// Exceptions from Processor.Transmit propagate to Transmit, so storing the certificate is
	    /// only considered after a transmission that returned a response.
	    /// </summary>
	    protected virtual IResponse TransmitSendCase(ISendCase sendCase, Action<TransmissionStep> progressCallback)
        {
            // The full payload is written to the info log together with the case type name and
            // GUID.
            Log.Info(
                CultureInfo.InvariantCulture, 
                "Transmit send case {0} ({1}): {2}", Enum.GetName(typeof(SendCaseType), sendCase.Type), sendCase.Guid,
                sendCase.Payload
                );

            // Namespaces are stripped first and the UTF-8 declaration is set afterwards, so the
            // string that is validated is the same one that is sent.
            string sendCasePayload = SendingDataXmlOperations.RemoveUnauthorizedNamespaces(sendCase.Payload);
            sendCasePayload = XmlUtils.SetUtf8Declaration(sendCasePayload);
            // The processor takes a list of transfer tickets; this handler passes a single entry,
            // the send case's own ticket.
            var transferTickets = new List<string> { sendCase.TransferTicket };

		    ITransmissionSettings settings = GetSettings(sendCase);

            // Validation runs before sending but cannot stop it, because Validate logs and ignores
            // a TransmissionException from the processor.
            Validate(sendCasePayload, settings, sendCase.InfoId);

            IResponse response = Processor.Transmit(sendCasePayload, null, null, settings, Certificate, transferTickets, null, sendCase.PdfProtocol, progressCallback, false);

			// Store certificate of the tax case in the FalconDataServer
			var activeCertificateType = CertificateType.Stick; // Stays unchanged if no data server exists
			using (IDataServer dataServer = DataServerProvider.GetInitializedDataServer(sendCase.DataPath))
			{
				if (dataServer != null)
				{
					var configDataProvider = ConfigDataProvider.Create(dataServer);
					// A null config provider also leaves the type at Stick, which rules out
					// storing below.
					if (configDataProvider != null)
					{
						activeCertificateType = configDataProvider.ActiveCertificateType;
					}
				}
			}

			// The certificate is stored temporarily only for LStB when the user accepted the
			// storing note and a file certificate, not a stick, is active. It is removed
			// again after a successful StolCrypt transmission.
			if ((settings.ElsterTaxType == ElsterTaxType.LStB)
				&& Options.UserDidAcceptTemporaryCertificateStoringNote 
				&& activeCertificateType == CertificateType.Software)
			{
				using (IFalconDataServer falconDataServer = FalconDataServerProvider.GetInitializedDataServer(sendCase.DataPath))
				{
					// Argument and cryptographic errors are logged and swallowed, so a failed
					// store does not turn a sent case into a failure.
					try
					{
						falconDataServer.Initialize();
						// Only the public certificate is exported with X509ContentType.Cert; the
						// PIN is stored alongside it as a plain string converted from the
						// SecureString.
						var x509Certificate = new X509Certificate(Certificate.KeyStore, Certificate.Pin);
						byte[] rawData = x509Certificate.Export(X509ContentType.Cert);
						falconDataServer.SetCertificate(sendCase.Guid, rawData, StringUtil.SecureStringToString(Certificate.Pin));
					}
					catch (ArgumentException argumentException)
					{
						Log.Info("Storing certificate of tax case {0} failed, Reason: {1}", sendCase.Guid, argumentException.Message);
					}
					catch (CryptographicException cryptographicException)
					{
						Log.Info("Storing certificate of tax case {0} failed, Reason: {1}", sendCase.Guid, cryptographicException.Message);
					}
				}
			}

            return response;
        }

        /// <summary>
        /// Marks the case Successful with return code 0 and copies the ticket, protocol text and
        /// delivery timestamp from the response.
        /// </summary>
        protected virtual ITransmissionResult HandleSuccessfulTransmission(ISendCase sendCase, IResponse response)
        {
            Log.Info(CultureInfo.InvariantCulture, "Successful transmission {0}", response.ToString());

            var transferTicket = response.TransferTicket;
            sendCase.State = SendCaseState.Successful;
            sendCase.EricReturnCode = 0;
            sendCase.TransferTicket = transferTicket;
            sendCase.TransmissionProtocol = response.ToString();
            sendCase.DeliveryDate = response.DeliveryTimestamp;

			if (sendCase.Type == SendCaseType.StolPreReg)
            {
                // All tax cases must have a date. Vorregistrierung with no Abgabe modus otherwise have no date.
                DataServerTools.SetSingleFieldToElsterDatabase(sendCase.Guid, "DateSupplied", sendCase.DeliveryDate.ToString("yyyyMMddHHmmss"), sendCase.DataPath, sendCase.ApplicationId.ToString());
            }

            // For balance and deduction certificate cases, a stored Year of "-1" is replaced by
            // the delivery year, the first four characters of the timestamp formatted as
            // yyyyMMddHHmmss.
            if (sendCase.Type == SendCaseType.StolDeclBalance || sendCase.Type == SendCaseType.StolDeductionCert)
            {
                if (DataServerTools.GetSingleFieldFromElsterDatabase(sendCase.Guid, "Year", sendCase.DataPath, sendCase.ApplicationId.ToString()) == "-1")
                {
                    DataServerTools.SetSingleFieldToElsterDatabase(sendCase.Guid, "Year", sendCase.DeliveryDate.ToString("yyyyMMddHHmmss").Substring(0, 4), sendCase.DataPath, sendCase.ApplicationId.ToString());
                }
            }

            // InfoId gets the same ticket, so the send case and its InfoId agree.
            sendCase.InfoId.TransferTicket = transferTicket;
            return new TransmissionSuccess(response.ElsterInfo);
        }

        /// <summary>
        /// The case counts as successful with return code 0, but no ticket, protocol or delivery
        /// date is set, and the result carries an empty Elster info.
        /// </summary>
        protected virtual ITransmissionResult HandleOnlyValidationNoTransmission(ISendCase sendCase)
        {
            Log.Info(CultureInfo.InvariantCulture, "Successful transmission {0}", "OnlyValidatioNoTransmission");
            sendCase.State = SendCaseState.Successful;
            sendCase.EricReturnCode = 0;
            return new TransmissionSuccess(String.Empty);
        }

	    /// <summary>
	    /// Non-empty check XML replaces InfoId.CheckXml; null or empty output leaves the previous
	    /// value in place.
	    /// </summary>
	    protected virtual void Validate(string payload, ITransmissionSettings settings, IInfoId infoId)
        {
            string checkXml = null;

            try
            {
                checkXml = Processor.Validate(payload, settings);
            }
            catch (TransmissionException ex)
            {
                Log.Debug(ex, "Transmission exceptions during validation are ignored");
            }

            if (!String.IsNullOrEmpty(checkXml))
                infoId.CheckXml = checkXml;
        }

        protected virtual bool IsRepeatable(TransmissionException ex)
        {
            return ErrorHandling.IsRepeatable(ex);
        }

        /// <summary>
        /// All three conditions must hold; the message test is a case-sensitive substring match on
        /// "OttoFacade.".
        /// </summary>
        protected static bool IsLstbProtocolOttoError(ISendCase sendCase, TransmissionException ex)
        {
            return sendCase.Type == SendCaseType.StolCrypt &&
                   sendCase.State == SendCaseState.Delayed &&
                   ex.ErrorMessage.Contains("OttoFacade.");
        }

        /// <summary>
        /// ELStAM cases go to Error and all others back to Ready, which SendCaseGuids in
        /// SendCaseRepository selects for the next run; DeliveryDate records the time of the failed
        /// attempt.
        /// </summary>
        protected virtual ITransmissionResult HandleRepeatableTransmission(ISendCase sendCase, TransmissionException ex)
        {
            Log.Info(CultureInfo.InvariantCulture, "Repeatable transmission: {0}", ex.Message);
            sendCase.State = sendCase.IsElstam() ? SendCaseState.Error : SendCaseState.Ready;
            sendCase.EricReturnCode = ex.ErrorCode;
            sendCase.DeliveryDate = DateTime.Now;

            string error;
            // When a transfer header code is present, the header message is shown behind a fixed
            // German prefix; otherwise the plain error message is used.
            if (ex.Error != null && !string.IsNullOrEmpty(ex.Error.TransferHeaderErrorCode))
            {
                error = "Fehler im Transferheader: " + ex.Error.TransferHeaderErrorMessage;
            }
            else
            {
                error = ex.ErrorMessage;
            }
            
            return TransmissionFailure.Create(Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture), ex.SubCode, error, sendCase.MaterialNumber, true );
        }

        /// <summary>
        /// Copies each reference id's text file from the Elster temp folder into the Otter data
        /// server as a blob linked to the send case. The whole method is skipped when the option is
        /// off.
        /// </summary>
        protected static void StoreOttoFiles(IEnumerable<string> referenceIds, ISendCase sendCase)
		{
			if (!Options.StoreRedundantOtterBlobs) return; // Jumps out if the answers files shall not be stored in the database.

			foreach (var referenceId in referenceIds)
			{
				var ottoFileName = StringUtil.GetValidEricString(referenceId);
				string filePath = Path.Combine(Helper.GetElsterTmpPath(), string.Format(@"{0}.txt", ottoFileName));

				if (!File.Exists(filePath)) return;
				
				try
				{
					using (IOtterDataServer dataServer = OtterDataServerProvider.GetInitializedDataServer(sendCase.DataPath))
					{
						// A null data server returns and leaves the file in place.
						if (dataServer == null) return;

						using (new EntityContextScope(dataServer.GetEntityContextScope()))
						{
							var entity = new EntityAccessor<OtterfilesEntity>().New();

							using (var transactionScope = new EntityTransactionScope())
							{
								// Each row gets a new GUID, and the cleaned reference id serves as
								// both the file name stem and DPReferenzId; Complete is called
								// after all columns are set.
								var id = Guid.NewGuid();
								entity.ColumnGuid = id.ToString();
								entity.TaxCaseGuid = sendCase.Guid.ToString();
								entity.FileNameWithExtension = string.Format("{0}.txt", ottoFileName);
								entity.FileAsBlob = File.ReadAllBytes(filePath);
								entity.DPReferenzId = ottoFileName;
								transactionScope.Complete();
							}
						} 
					}
				}
				catch (Exception ex)
				{
					// Any failure is logged and the method returns, so the temp file stays and the
					// remaining reference ids are not handled.
					Log.Error(ex, "Exception occured while accessing the Otter data server");
					return;
				}

				// The file is deleted only after the storing block ran without an exception.
				File.Delete(filePath);
			}
		}

		/// <summary>
		/// Sets Error and the current time for non-repeatable transmission errors. InfoId was
		/// already filled by UpdateInfoId in Transmit, and no sub code is passed to the result.
		/// </summary>
		private static ITransmissionResult HandleTransmissionFailure(ISendCase sendCase, TransmissionException ex)
        {
            Log.Info(CultureInfo.InvariantCulture, "Rejected transmission: {0}", ex.Message);

            sendCase.State = SendCaseState.Error;
            sendCase.EricReturnCode = ex.ErrorCode;
            sendCase.DeliveryDate = DateTime.Now;
            return TransmissionFailure.Create(Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture), null, ex.ErrorMessage, sendCase.MaterialNumber);
        }

        private static void UpdateInfoId(ISendCase sendCase, TransmissionException ex)
        {
            var errorSubCode = ex.SubCode;
            var infoId = sendCase.InfoId;
            infoId.ErrorCode = Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture);
            infoId.ErrorSubCode = errorSubCode;
            infoId.ErrorOutput = ex.Message;
        }

        /// <summary>
        /// The sub code is the first plausibility error's code. First() needs at least one error;
        /// an empty list throws InvalidOperationException. The return code and InfoId error code
        /// come from the exception itself.
        /// </summary>
        private static ITransmissionResult HandleTransmissionFailure(ISendCase sendCase, PlausibilityException ex)
        {
            Log.Info(CultureInfo.InvariantCulture, "Unsucccessful transmission: {0}", ex.Message);
            var errorCode = ex.Errors.First().ErrorCode;

            sendCase.State = SendCaseState.Error;
            sendCase.EricReturnCode = ex.ErrorCode;
            sendCase.DeliveryDate = DateTime.Now;

            var infoId = sendCase.InfoId;
            infoId.ErrorCode = Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture);
            infoId.ErrorSubCode = errorCode;
            infoId.ErrorOutput = ex.Message;

            return PlausibilityFailure.Create(Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture), sendCase.MaterialNumber, ex.Errors);
        }

        /// <summary>
        /// Fills InfoId the same way as the plausibility handler, but takes the sub code from
        /// GetServerErrorExceptionErrorCode and passes the whole server error to the result.
        /// </summary>
        private static ITransmissionResult HandleTransmissionFailure(ISendCase sendCase, XmlDataException ex)
        {
            Log.Info(CultureInfo.InvariantCulture, "Unsucccessful transmission: {0}", ex.Message);
            string errorCode = GetServerErrorExceptionErrorCode(ex);

            sendCase.State = SendCaseState.Error;
            sendCase.EricReturnCode = ex.ErrorCode;
            sendCase.DeliveryDate = DateTime.Now;

            var infoId = sendCase.InfoId;
            infoId.ErrorCode = Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture);
            infoId.ErrorSubCode = errorCode;
            infoId.ErrorOutput = ex.Message;

            return XmlDataFailure.Create(Convert.ToString(ex.ErrorCode, CultureInfo.InvariantCulture), sendCase.MaterialNumber, ex.Error);
        }

        /// <summary>
        /// Returns a fixed failure that names the logging key as the reason and points at
        /// Options.ElsterLogDir; the send case's state is not changed.
        /// </summary>
        private static ITransmissionResult HandleTransmissionCancellation()
        {
            return TransmissionFailure.Create(
                    "LoggingKey gesetzt",
                    null,
                    "Der Versand wurde abgebrochen, da der Logging-Key gesetzt ist und ohne Testmerker gesendet wurde.<br><br>" +
                    "Die Sende-Xml wurde hier abgelegt:<br><i>" + Options.ElsterLogDir + "</i><br><br>" +
                    "Die Aktivierung/Deaktivierung des Logging-Keys erfolgt unter:<br><i>[HKEY_CURRENT_USER\\Software\\Tallatix\\Elektronische Steueranmeldung\\Optionen]<br>\"Logging\"</i>",
                    null,
                    true);
        }

        /// <summary>
        /// Prefers the transfer header code; otherwise it takes the first Nutzdaten header error's
        /// code, or null when that list is empty.
        /// </summary>
        private static string GetServerErrorExceptionErrorCode(XmlDataException ex)
        {
            if (!String.IsNullOrEmpty(ex.Error.TransferHeaderErrorCode))
            {
                return ex.Error.TransferHeaderErrorCode;
            }

            var error = ex.Error.NutzdatenHeaderErrors.FirstOrDefault();

            return error != null ? error.ErrorCode : null;
        }

        /// <summary>
        /// Runs only on the path for unexpected exceptions, and disposes the PDF protocol when one
        /// is set.
        /// </summary>
        private static void Cleanup(ISendCase sendCase)
        {
            if (sendCase.PdfProtocol != null)
            {
                sendCase.PdfProtocol.Dispose();
            }
        }

        /// <summary>
        /// The settings drive validation and sending, and their ElsterTaxType decides whether the
        /// certificate may be stored.
        /// </summary>
        protected abstract Lannetra.Components.Elster.TransmissionInterfaces.ITransmissionSettings GetSettings(ISendCase sendCase);
    }
}
