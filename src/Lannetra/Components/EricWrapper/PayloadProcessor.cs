namespace Lannetra.Components.EricWrapper
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Xml.Linq;
	using VALVAVEL.Core.Diagnostics.LoggingV4;
	using Lannetra.Components.Elster.TransmissionInterfaces;
	using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
	using Lannetra.Components.ElsterInterfaces.V2;
	using Lannetra.Components.ElsterUtilities;
	using Lannetra.Components.OttoWrapper;

	using OttoErrorHandlerWrapper = Lannetra.Components.OttoWrapper.OttoErrorHandler;
	using OttoProxyKonfigurationWrapper = Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes.OttoProxyKonfiguration;
	using OttoStatusCodeWrapper = Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes.OttoStatusCode;
	using OttoStatuscodeMappingWrapper = Lannetra.Components.OttoWrapper.NativeBindings.OttoStatuscodeMapping;

	/// <summary>
	/// Provides methods for transmission the payload to processing or provider
	/// center.
	/// </summary>
	public class PayloadProcessor : IPayloadProcessor, IDisposable
	{
		#region Field
		private static readonly XNamespace _nsV11 = "http://www.elster.de/elsterxml/schema/v11";
		private static readonly XNamespace _nsDatAbhV31 = "http://finkonsens.de/elster/elsterdatenabholung/v3";

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly IEricFacade _ericFacade;
		private readonly IOttoFacade _ottoFacade;

		private readonly bool _ericFacadeIsDisposedExternally;

		private readonly bool _ottoFacadeIsDisposedExternally;
		/// <summary>
		/// Static and overwritten by each constructor, so the latest created processor decides
		/// whether every instance applies the proxy to Otto.
		/// </summary>
		private static bool _proxySettingsExist;
		/// <summary>
		/// Shared by all instances; holds the Otto proxy settings of the latest constructor that
		/// received proxy settings.
		/// </summary>
		public static OttoProxyKonfigurationWrapper _ottoProxyKonfig;

		/// <summary>
		/// Diskriminator für den Dispose-Methodendurchlauf.
		/// </summary>
		private bool _disposed = false;
		private static readonly XNamespace _namespaceEricBearbeiteVorgang = "http://www.elster.de/EricXML/1.1/EricBearbeiteVorgang";
		#endregion

		#region Ctor
		public PayloadProcessor()
			: this(null)
		{
		}

		public PayloadProcessor(IProxySettings proxySettings)
		{
			this._ericFacade = new EricFacade(proxySettings);
			this._ottoFacade = new OttoFacade(proxySettings);

			if (proxySettings != null)
			{
				PayloadProcessor._proxySettingsExist = true;
				this.SetOttoProxyKonfiguration(proxySettings);
			}
			else
			{
				PayloadProcessor._proxySettingsExist = false;
				return;
			}
		}

		/// <summary>
		/// Für Unit-Tests.
		/// </summary>
		internal PayloadProcessor(
			IEricFacade ericFacade,
			IOttoFacade ottoFacade)
		{
			// Facades passed in are owned by the caller, so Dispose leaves them alone.
			this._ericFacadeIsDisposedExternally = true;
			this._ericFacade = ericFacade;

			this._ottoFacadeIsDisposedExternally = true;
			this._ottoFacade = ottoFacade;
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Creates a PDF preview file.
		/// </summary>
		/// <param name="payload">
		/// The data to create a PDF preview for.
		/// </param>
		/// <param name="settings">
		/// The transmission settings.
		/// </param>
		/// <param name="previewFile">
		/// The OK-PDF file into which to store the returned PDF document.
		/// </param>
		/// <returns>
		/// true if successful.
		/// </returns>
		/// <exception cref="TransmissionValidationException">
		/// Thrown if an validation error for the transmissions
		/// settings occured.
		/// </exception>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		/// <exception cref="EricProcessingException">
		/// Thrown if an internal Eric error occured.
		/// </exception>
		public bool CreatePreview(
			string payload,
			ITransmissionSettings settings,
			IPdfFile previewFile)
		{
			return this.CreatePreview(payload, settings, null, previewFile);
		}

		/// <summary>
		/// Creates a PDF preview file.
		/// </summary>
		/// <param name="payload">
		/// The data to create a PDF preview for.
		/// </param>
		/// <param name="settings">
		/// The transmission settings.
		/// </param>
		/// <param name="dataProvider">
		/// The data provider information used for prff preview
		/// </param>
		/// <param name="previewFile">
		/// The OK-PDF file into which to store the returned
		/// PDF document.
		/// </param>
		/// <returns>
		/// true if successful.
		/// </returns>
		/// <exception cref="TransmissionValidationException">
		/// Thrown if an validation error for the transmissions
		/// settings occured.
		/// </exception>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		/// <exception cref="EricProcessingException">
		/// Thrown if an internal Eric error occured.
		/// </exception>
		public bool CreatePreview(
			string payload,
			ITransmissionSettings settings,
			IProviderInfo dataProvider,
			IPdfFile previewFile)
		{
			Log.Info("Create preview");
			// The transfer header is applied before repair, so the repair step sees the full
			// document.
			payload = _ericFacade.ApplyTransferHeader(payload, settings);
			payload = _ericFacade.Repair(payload, settings.ElsterTaxType, dataProvider);
			try
			{
				_ericFacade.ProcessPayload(
					payload,
					settings,
					PayloadOperation.CreatePreview,
					null,
					null,
					previewFile);

				return true;
			}
			catch (TransmissionException)
			{
				// Only TransmissionException is mapped to false; other exceptions reach the
				// caller.
				return false;
			}

		}

		/// <summary>
		/// Checks the given payload
		/// for plausibility errors.
		/// </summary>
		/// <param name="payload">
		/// The payload to check plausibility for.
		/// </param>
		/// <param name="settings">
		/// The transmission settings.
		/// </param>
		/// <returns>
		/// Plausibility errors, or an empty collection if there
		/// are no plausibility errors.
		/// </returns>
		/// <exception cref="TransmissionValidationException">
		/// Thrown if an validation error for the transmissions
		/// settings occured.
		/// </exception>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		/// <exception cref="EricProcessingException">
		/// Thrown if an internal Eric error occured.
		/// </exception>
		public IEnumerable<IPlausibilityError> CheckPlausibilities(
			string payload,
			ITransmissionSettings settings)
		{
			Log.Info("Check plausibilities");
			payload = _ericFacade.ApplyTransferHeader(payload, settings);
			payload = _ericFacade.Repair(payload, settings.ElsterTaxType);
			try
			{
				_ericFacade.ProcessPayload(
					payload,
					settings,
					PayloadOperation.CheckPlausibilities,
					null,
					null,
					null);

				return Enumerable.Empty<IPlausibilityError>();
			}
			catch (PlausibilityException ex)
			{
				// Plausibility errors come back as an exception from the facade and are returned
				// as data; other exceptions propagate.
				return ex.Errors;
			}
		}

		/// <summary>
		/// Transmits the given payload to the processing center.
		/// </summary>
		/// <param name="payload">
		/// The payload to transmit.
		/// </param>
		/// <param name="bereitstellungIds">Bereitstellungsticket.</param>
		/// <param name="referenceIds">ReferenzId</param>
		/// <param name="settings">
		/// The transmission settings.
		/// </param>
		/// <param name="transferTickets">
		/// The transfer tickets.
		/// </param>
		/// <param name="taxNumbers">
		/// The tax numbers.
		/// </param>
		/// <param name="pdfProtocol">
		/// A pdf to store the transfer protocol.
		/// </param>
		/// <param name="progressCallback">
		/// The callback to provide progress to.
		/// </param>
		/// <returns>
		/// The feeback answer from the processing center.
		/// </returns>
		/// <exception cref="TransmissionValidationException">
		/// Thrown if an validation error for the transmissions
		/// settings occured.
		/// </exception>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		/// <exception cref="EricProcessingException">
		/// Thrown if an internal Eric error occured.
		/// </exception>
		public IResponse Transmit(
			string payload,
			IEnumerable<string> bereitstellungIds,
			IEnumerable<string> referenceIds,
			ITransmissionSettings settings,
			IEnumerable<string> transferTickets,
			IEnumerable<string> taxNumbers,
			IPdfFile pdfProtocol,
			Action<TransmissionStep> progressCallback,
			bool isDatenabholung2ndStep = false)
		{
			return Transmit(this._ericFacade, this._ottoFacade, payload, bereitstellungIds, referenceIds, settings,
				null, transferTickets, taxNumbers, pdfProtocol, progressCallback, isDatenabholung2ndStep);
		}

		/// <summary>
		/// Transmits the given payload to the processing center.
		/// </summary>
		/// <param name="payload">
		/// The payload to transmit.
		/// </param>
		/// <param name="referenceIds"></param>
		/// <param name="bereitstellungIds"></param>
		/// <param name="settings">
		/// The transmission settings.
		/// </param>
		/// <param name="certificate">
		/// The certificate to use for encrypting and signing.
		/// </param>
		/// <param name="transferTickets">
		/// The transfer tickets.
		/// </param>
		/// <param name="taxNumbers">
		/// The tax numbers.
		/// </param>
		/// <param name="pdfProtocol">
		/// A pdf to store the transfer protocol.
		/// </param>
		/// <param name="progressCallback">
		/// The callback to provide progress to.
		/// </param>
		/// <returns>
		/// The feedback answer from the processing or data collecting center.
		/// </returns>
		/// <exception cref="TransmissionValidationException">
		/// Thrown if an validation error for the transmissions
		/// settings occured.
		/// </exception>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		/// <exception cref="EricProcessingException">
		/// Thrown if an internal Eric error occured.
		/// </exception>
		public IResponse Transmit(
			string payload,
			IEnumerable<string> bereitstellungIds,
			IEnumerable<string> referenceIds,
			ITransmissionSettings settings,
			ICertificate certificate,
			IEnumerable<string> transferTickets,
			IEnumerable<string> taxNumbers,
			IPdfFile pdfProtocol,
			Action<TransmissionStep> progressCallback,
			bool isDatenabholung2ndStep = false)
		{
			// The key store handler is disposed when the call returns, so it must not be kept past
			// the transmission.
			using (var keyStoreHandler = new KeyStoreHandler(this._ericFacade, certificate))
			{
				return Transmit(this._ericFacade, this._ottoFacade, payload, bereitstellungIds, referenceIds, settings,
					keyStoreHandler, transferTickets, taxNumbers, pdfProtocol,
					progressCallback, isDatenabholung2ndStep);
			}
		}

		/// <summary>
		/// Validates the given payload
		/// to determine the validity of the dataset.
		/// </summary>
		/// <param name="payload">
		/// The payload to validate.
		/// </param>
		/// <param name="settings">
		/// The transmission settings.
		/// </param>
		/// <returns>
		/// A feedback answer that the processing center is
		/// able to decrypt the payload.
		/// </returns>
		/// <exception cref="TransmissionValidationException">
		/// Thrown if an validation error for the transmissions
		/// settings occured.
		/// </exception>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		/// <exception cref="EricProcessingException">
		/// Thrown if an internal Eric error occured.
		/// </exception>
		public string Validate(
			string payload,
			ITransmissionSettings settings)
		{
			Log.Info("Validate");
			payload = _ericFacade.ApplyTransferHeader(payload, settings);
			payload = _ericFacade.Repair(payload, settings.ElsterTaxType);
			return this._ericFacade.Validate(payload, settings);
		}

		/// <summary>
		/// Decrypts the given data.
		/// </summary>
		/// <param name="certificate">
		/// The certificate information that was used for encryption.
		/// </param>
		/// <param name="encryptedData">
		/// The data to decrypt.
		/// </param>
		/// <returns>
		/// The decrypted data.
		/// </returns>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		public string Decrypt(
			ICertificate certificate,
			string encryptedData)
		{
			Log.Info("Decrypt");
			using (var keyStoreHandler = new KeyStoreHandler(this._ericFacade, certificate))
			{
				return this._ericFacade.Decrypt(
					keyStoreHandler,
					encryptedData);
			}
		}

		/// <summary>
		/// Decrypts the given data.
		/// </summary>
		/// <param name="certificate">
		/// The certificate information that was used for encryption.
		/// </param>
		/// <param name="storedSendingCertificate">
		/// The certificate information that was used for encryption.
		/// </param>
		/// <param name="encryptedData">
		/// The data to decrypt.
		/// </param>
		/// <returns>
		/// The decrypted data.
		/// </returns>
		/// <exception cref="TransmissionException">
		/// Thrown if a transmission error occured.
		/// </exception>
		/// <exception cref="EricWrapperException">
		/// Thrown if an internal error occured.
		/// </exception>
		public string Decrypt(
			ICertificate certificate,
			ICertificate storedSendingCertificate,
			string encryptedData)
		{
			Log.Info("Decrypt");
			// Both handlers are disposed in reverse order after decryption.
			using (var keyStoreHandler = new KeyStoreHandler(this._ericFacade, certificate))
			using (var storedSendingCertificateKeyStoreHandler = new KeyStoreHandler(this._ericFacade, storedSendingCertificate))
			{
				return this._ericFacade.Decrypt(
					keyStoreHandler,
					storedSendingCertificateKeyStoreHandler,
					encryptedData);
			}
		}

		/// <summary>
		/// Takes two certificate properties objects and calculates empty properties
		/// using the information of the other one. This can be used for making
		/// sure to access all needed ELSTER certificate settings.
		/// </summary>
		/// <param name="certificateA">
		/// The certificate properties that are missing information.
		/// </param>
		/// <param name="certificateB">
		/// The source for getting missing certificate properties.
		/// </param>
		public void MatchCertificates(ICertificateProperties certificateA, ICertificateProperties certificateB)
		{
			this._ericFacade.MatchCertificates(certificateA, certificateB);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Builds the Otto proxy configuration as "host:port". Credentials are always null; with
		/// authentication required the method is "Any", otherwise none.
		/// </summary>
		private void SetOttoProxyKonfiguration(IProxySettings proxySettings)
		{
			if (proxySettings != null)
			{
				PayloadProcessor._ottoProxyKonfig = new OttoProxyKonfigurationWrapper();
				PayloadProcessor._ottoProxyKonfig.version = 1;
				PayloadProcessor._ottoProxyKonfig.url =
					String.Format("{0}:{1}", proxySettings.Host, proxySettings.Port);
				PayloadProcessor._ottoProxyKonfig.benutzerName = null; // Suppress usage of proxy NTLM credentials
				PayloadProcessor._ottoProxyKonfig.benutzerPasswort = null; // Suppress usage of proxy NTLM credentials
				if (proxySettings.ProxyNeedsAuthentification)
				{
					//"Any" = Authentisierungsmethoden können untereinander getauscht werden 
					PayloadProcessor._ottoProxyKonfig.authentifizierungsMethode = "Any";
				}
				else
				{
					PayloadProcessor._ottoProxyKonfig.authentifizierungsMethode = null;
				}
			}
		}

		/// <summary>
		/// Shared transmit path. keyStoreHandler is null when no certificate was given. Headers are
		/// applied and the payload repaired before either the Otto download (second Datenabholung
		/// step) or the ERiC transmission runs.
		/// </summary>
		private static IResponse Transmit(
			IEricFacade ericFacade,
			IOttoFacade ottoFacade,
			string payload,
			IEnumerable<string> bereitstellungIds,
			IEnumerable<string> referenceIds,
			ITransmissionSettings settings,
			KeyStoreHandler keyStoreHandler,
			IEnumerable<string> transferTickets,
			IEnumerable<string> taxNumbers,
			IPdfFile pdfProtocol,
			Action<TransmissionStep> progressCallback,
			bool isDatenabholung2ndStep)
		{
			Log.Info("Transmit");

			var isSucceed = false;
			try
			{
				payload = ericFacade.ApplyTransferHeader(payload, settings, keyStoreHandler);
				payload = ericFacade.Repair(payload, settings.ElsterTaxType);
				var ericSendErgebnis = new Tuple<string, string, bool>(string.Empty, string.Empty, false);

				if (isDatenabholung2ndStep)
				{
					ericSendErgebnis = ProcessOttoRequest(ottoFacade, payload, transferTickets, settings,
						keyStoreHandler, bereitstellungIds, referenceIds);
				}
				else
				{
					//receiving
					ericSendErgebnis = ericFacade.ProcessPayload(
						payload,
						settings,
						PayloadOperation.Transmit,
						transferTickets,
						taxNumbers,
						pdfProtocol,
						keyStoreHandler,
						new TransmissionProgressHandler(progressCallback));
				}

				// Checked after the call has already run, so in this mode the transmission result
				// is discarded and the caller always gets this exception.
				if (Options.OnlyValidationNoTransmission)
				{
					throw new OnlyValidationNoTransmissionException("OnlyValidationNoTransmission");
				}

				var receivedData = ericSendErgebnis.Item1;
				var returnAnswer = ericSendErgebnis.Item2;
				isSucceed = ericSendErgebnis.Item3;

				// For the LSt Datenabholung procedure a failed or empty result is not an error: a
				// placeholder answer with zero found elements is returned instead.
				var isDatenabholung = ((settings.ElsterTaxType == ElsterTaxType.LST)
				                       && (settings.Verfahren == "ElsterDatenabholung"));

				if (!isSucceed)
				{
					if (!isDatenabholung)
					{
						// Any other procedure that did not report success raises a
						// TransmissionException with code 333333333.
						throw new TransmissionException(333333333, string.Empty,
							"TransmissionException: Übertragungsmethode wurde nicht aufgerufen.",
							"Übertragungsmethode wurde nicht aufgerufen");
					}
					else if (string.IsNullOrEmpty(receivedData))
					{
						receivedData = GetDummySendingAnswer();
					}
				}

				return new Response(receivedData, returnAnswer, payload);
			}
			catch (Exception ex)
			{
				// For Datenabholung, exceptions that are not repeatable transmission errors are
				// turned into the placeholder answer when the payload is a request (contains
				// "<Anfrage"), the exception is not exactly TransmissionException, or its error
				// code is 0. Repeatable TransmissionExceptions always fall through to be rethrown.
				if ((settings.ElsterTaxType == ElsterTaxType.LST)
				     && (settings.Verfahren == "ElsterDatenabholung")
				     && (!(ex is TransmissionException) || !ErrorHandling.IsRepeatable((TransmissionException)ex)))
				{
					if (payload.Contains("<Anfrage") || !ex.GetType().Name.Equals("TransmissionException") ||
					    ex.GetType().Name.Equals("TransmissionException") && ((TransmissionException)ex).ErrorCode == 0)
					{
						//return ingoing communication even if subsequent exception has been thrown
						return new Response(GetDummySendingAnswer(), string.Empty, payload);
					}
				}

				// Types are compared by name, so only these exact names and direct subclasses of
				// TransmissionException are rethrown as they are; anything else, including deeper
				// subclasses, becomes the generic unknown transmission error.
				var isExpected = ex.GetType().Name.Equals("TransmissionException") ||
				                 ex.GetType().Name.Equals("TransmissionCancelledException");
				var isExpectedBase = ex.GetType().BaseType.Name.Equals("TransmissionException");

				// After a reported success every exception is rethrown unchanged.
				if (isSucceed || isExpected || isExpectedBase)
				{
					throw;
				}


				throw new TransmissionException(333333333, string.Empty, "TransmissionException: Unbekannter Übertragungsfehler.",
					"Unbekannter Übertragungsfehler");
			}
		}

		/// <summary>
		/// Fetches each provided data package through Otto and wraps them into one ELSTER answer.
		/// referenceIds and bereitstellungIds are paired by position, so bereitstellungIds must
		/// hold at least as many entries as referenceIds or ElementAt throws. The tuple is (answer
		/// XML, EricBearbeiteVorgang XML, success); success is true only when every Otto step
		/// returned OTTO_OK.
		/// </summary>
		private static Tuple<string, string, bool> ProcessOttoRequest(
			IOttoFacade ottoFacade,
			string payload,
			IEnumerable<string> transferTickets,
			ITransmissionSettings settings,
			KeyStoreHandler keyStoreHandler,
			IEnumerable<string> bereitstellungIds,
			IEnumerable<string> referenceIds)
		{
			var result = false;

			var receivedData = string.Empty;

			var returnAnswer = string.Empty;
			var ottoStatus = OttoStatusCodeWrapper.OTTO_OK;
			var instanzHandle = IntPtr.Zero;
			// The answer skeleton is built before any Otto call, taking the header version,
			// recipient and target from the payload.
			var docOttoAnswer = GetOttoAnswerBody(transferTickets, settings, payload);
			var zertifikatHandle = new IntPtr();
			try
			{
				ottoStatus = ottoFacade.InstanzErzeugen(ElsterUtilities.Helper.GetElsterLogPath(), null, IntPtr.Zero,
					out instanzHandle);
				if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
				{
					throw new Exception(nameof(ottoFacade.InstanzErzeugen));
				}

				// Proxy Konfiguration setzen
				if (PayloadProcessor._proxySettingsExist)
				{
					ottoStatus = ottoFacade.OttoProxyKonfigurationSetzen(instanzHandle, PayloadProcessor._ottoProxyKonfig);
					if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
					{
						throw new Exception(nameof(ottoFacade.OttoProxyKonfigurationSetzen));
					}
				}

				//Zertifikat erzeugen
				ottoStatus = ottoFacade.OttoZertifikatOeffnen(instanzHandle, keyStoreHandler.GetElsterCertificatePath(),
					keyStoreHandler.GetElsterCertificatePin(), out zertifikatHandle);
				if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
				{
					throw new Exception(nameof(ottoFacade.OttoZertifikatOeffnen));
				}

				var rueckgabepufferHandle = new IntPtr();
				var ottoEmpfangHandle = new IntPtr();

				var i = 0;
				foreach (var referenceId in referenceIds)
				{
					var bereitstellungId = bereitstellungIds.ElementAt(i);
					var docReferenceId = StringUtil.GetValidEricString(referenceId);
					//Empfang beginnen
					ottoStatus = ottoFacade.OttoEmpfangBeginnen(instanzHandle, docReferenceId, zertifikatHandle,
						settings.ProducerId,
						out ottoEmpfangHandle);
					if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
					{
						throw new Exception(nameof(ottoFacade.OttoEmpfangBeginnen));
					}

					//Rückgabepuffer erzeugen
					ottoStatus = ottoFacade.OttoRueckgabepufferErzeugen(instanzHandle, out rueckgabepufferHandle);
					if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
					{
						throw new Exception(nameof(ottoFacade.OttoRueckgabepufferErzeugen));
					}

					//Empfang durchführen
					var pathCompressedStream = Path.Combine(Helper.GetElsterTmpPath(), $"{docReferenceId}.txt");
					// FileMode.Create replaces a file of the same reference id left from an earlier
					// run, so only the new data is read back.
					var compressedStream = File.Open(pathCompressedStream, FileMode.Create, FileAccess.Write,
						FileShare.None);

					// Pulls the download in blocks until Otto reports a non-OK status or an empty
					// buffer; each block is appended to the temporary file.
					while (true)
					{
						// The status of this call is kept, so a failed download is reported below
						// instead of the data read so far.
						if ((ottoStatus = ottoFacade.OttoEmpfangFortsetzen(ottoEmpfangHandle, rueckgabepufferHandle)) != OttoStatusCodeWrapper.OTTO_OK)
						{
							break;
						}

						var contentLength = ottoFacade.OttoRueckgabepufferGroesse(rueckgabepufferHandle);
						if (contentLength <= 0)
						{
							break;
						}

						if (contentLength > 0)
						{
							var tmpContent = new byte[contentLength];
							Marshal.Copy(ottoFacade.OttoRueckgabepufferInhalt(rueckgabepufferHandle),
								tmpContent, 0, (int) contentLength);
							// Each block is written as it came, since a block may start or end inside
							// an element; GetOttoAnswer checks the whole file when it reads it back.
							compressedStream.Write(tmpContent, 0, (int) contentLength);
						}
					}

					compressedStream.Close();

					if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
					{
						File.Delete(pathCompressedStream);
						throw new Exception(nameof(ottoFacade.OttoEmpfangFortsetzen));
					}

					ottoStatus = ottoFacade.OttoEmpfangBeenden(ottoEmpfangHandle);
					if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
					{
						throw new Exception(nameof(ottoFacade.OttoEmpfangBeenden));
					}

					//Rückgabepuffer schließen

					ottoStatus = ottoFacade.OttoRueckgabepufferFreigeben(rueckgabepufferHandle);
					if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
					{
						throw new Exception(nameof(ottoFacade.OttoRueckgabepufferFreigeben));
					}

					// Overwritten per reference id, so the returned answer names only the last
					// reference id; with no reference ids it stays empty.
					returnAnswer = GetOttoResult(transferTickets, docReferenceId);
					// Reads back the temporary file just written for this reference id and appends
					// one Nutzdatenblock per reference id to the answer document.
					docOttoAnswer = GetOttoAnswer(docOttoAnswer, bereitstellungId, docReferenceId, transferTickets, settings,
						payload);
					i++;
				}

				receivedData = docOttoAnswer.ToString();

				//Zertifikat schließen
				ottoStatus = ottoFacade.OttoZertifikatSchliessen(zertifikatHandle);
				if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
				{
					throw new Exception(nameof(ottoFacade.OttoZertifikatSchliessen));
				}

				//Instanz löschen
				ottoStatus = ottoFacade.InstanzFreigeben(instanzHandle);
				if (ottoStatus != OttoStatusCodeWrapper.OTTO_OK)
				{
					throw new Exception(nameof(ottoFacade.InstanzFreigeben));
				}

				result = true;
			}
			catch (Exception ex)
			{
				// Every step throws an Exception whose message is the failing facade method name,
				// so the message here names the Otto call that failed, and ottoStatus still holds
				// that call's status code.
				var function = string.Empty;
				if (!string.IsNullOrEmpty(ex.Message))
				{
					function = $"Fehler in Funktion 'OttoFacade.{ex.Message}': ";
				}

				var ottoError = ottoFacade.OttoHoleFehlertext(ottoStatus);
				var assembledErrorMessage = $"{function}{(ottoError != IntPtr.Zero ? Marshal.PtrToStringAnsi(ottoError) : OttoStatuscodeMappingWrapper.GetOttoErrortextFromReturncode(ottoStatus))}";
				//clean up resources
				if (instanzHandle != IntPtr.Zero)
				{
					// Only the instance is released here; a certificate, receive handle or return
					// buffer opened before the failure is not released in this path.
					ottoFacade.InstanzFreigeben(instanzHandle);
				}

				// On a non-OK status this throws; if the exception came from elsewhere while
				// ottoStatus is still OTTO_OK, execution falls through and returns a tuple with
				// success false.
				OttoErrorHandlerWrapper.ThrowIfError(ottoStatus, assembledErrorMessage);
			}

			return new Tuple<string, string, bool>(receivedData, returnAnswer, result);
		}

		/// <summary>
		/// Returns the bytes and their count to use. Example: a content "&lt;a&gt;x&lt;/a&gt;junk"
		/// is cut to "&lt;a&gt;x&lt;/a&gt;", parsed and re-serialised, giving 8 bytes. When no
		/// closing tag is found the root length is 0, Substring yields an empty string, parsing
		/// fails and the original content and length are returned.
		/// </summary>
		private static Tuple<byte[], ulong> CheckAndAssureValidContent(
			byte[] contentBlock,
			ulong contentLength)
		{
			var dataBlock = Encoding.UTF8.GetString(contentBlock);
			var rootLength = GetRootnodeLength(dataBlock);

			dataBlock = dataBlock.Substring(0, (int)rootLength);
			try
			{
				var element = XElement.Parse(dataBlock).ToString();
				var dataByte = Encoding.UTF8.GetBytes(element);
				return new Tuple<byte[], ulong>(
					dataByte,
					(ulong)dataByte.Length);
			}
			catch
			{
				// Parsing not successfull. Keep original.
			}

			return new Tuple<byte[], ulong>(
				contentBlock,
				contentLength);
		}

		/// <summary>
		/// Length of the text up to and including the closing tag of the first element, or 0 when
		/// there is no tag, no name or no closing tag. Example: "&lt;R a='1'&gt;x&lt;/R&gt;" has
		/// root "R", closing tag "&lt;/R&gt;" at index 10, giving 10 + 4 = 14. A processing
		/// instruction such as "&lt;?xml ...?&gt;" yields the name "?xml", which has no closing
		/// tag, so the result is 0.
		/// </summary>
		private static ulong GetRootnodeLength(string source)
		{
			if (string.IsNullOrEmpty(source))
			{
				return 0;
			}

			var posX = source.IndexOf('<');
			if (posX == -1)
			{
				return 0;
			}

			var posY = source.IndexOf('>', posX);
			if (posY == -1)
			{
				return 0;
			}

			// The name is taken up to the first space, so attributes are dropped; a tab or line
			// break after the name stays part of it and the closing tag is then not found.
			var rootNode = source.Substring(posX + 1, posY - posX - 1).Trim().Split(' ')[0];
			if (string.IsNullOrEmpty(rootNode))
			{
				return 0;
			}

			var closeNode = "</" + rootNode + ">";
			var closePos = source.IndexOf(closeNode, posY + 1);
			if (closePos == -1)
			{
				return 0;
			}

			return (ulong)closePos + (ulong)(closeNode).Length;
		}

		/// <summary>
		/// Builds the outer ELSTER answer with a header taken from the settings and the payload,
		/// and an empty DatenTeil that GetOttoAnswer fills. Only the first transfer ticket is used;
		/// with none the ticket element is empty. The return code is fixed at 0.
		/// </summary>
		private static XElement GetOttoAnswerBody(
			IEnumerable<string> transferTickets,
			ITransmissionSettings settings,
			string payload)
		{
			return new XElement(
				_nsV11 + "Elster",
				new XElement(
					_nsV11 + "TransferHeader",
					new XAttribute("version", payload.GetAttributeStringFromFirstChildNode("TransferHeader", "version", _nsV11)),
					new XElement(_nsV11 + "Verfahren", settings.Verfahren),
					new XElement(_nsV11 + "DatenArt", settings.Datenart),
					new XElement(_nsV11 + "Vorgang", settings.Vorgang),
					new XElement(_nsV11 + "TransferTicket", transferTickets.Count() > 0 ? transferTickets.First() : string.Empty),
					new XElement(_nsV11 + "Testmerker", settings.Testmerker),
					new XElement(_nsV11 + "Empfaenger",
						new XAttribute("id", payload.GetAttributeStringFromFirstChildNode("Empfaenger", "id", _nsV11)),
						new XElement(_nsV11 + "Ziel", payload.GetStringFromFirstChildNode("Ziel", _nsV11))),
					new XElement(_nsV11 + "HerstellerID", settings.ProducerId),
					new XElement(_nsV11 + "DatenLieferant", settings.DataTransmitter),
					new XElement(_nsV11 + "EingangsDatum", StringUtil.YYYYMMDDHHmmssFromDateTime(DateTime.Now)),
					new XElement(
						_nsV11 + "Datei",
						new XElement(_nsV11 + "Verschluesselung", ""),
						new XElement(_nsV11 + "Kompression", ""),
						new XElement(_nsV11 + "TransportSchluessel", "")),
					new XElement(
						_nsV11 + "RC",
						new XElement(_nsV11 + "Rueckgabe", new XElement(_nsV11 + "Code", "0"),
							new XElement(_nsV11 + "Text", "Ihr Request wurde bearbeitet")),
						new XElement(_nsV11 + "Stack", new XElement(_nsV11 + "Code", "0"), new XElement(_nsV11 + "Text", "Ihr Request wurde bearbeitet"))),
					new XElement(_nsV11 + "VersionClient", "25.00")), new XElement(_nsV11 + "DatenTeil"));
		}

		/// <summary>
		/// Wraps the downloaded data of one reference id as a Nutzdatenblock. The file content must
		/// parse as XML, otherwise XElement.Parse throws and the whole download fails. steuerart
		/// and kmArt depend on whether the tax type is LST.
		/// </summary>
		private static XElement GetOttoAnswer(
			XElement docOttoAnswer,
			string bereitstellungId,
			string referenceId,
			IEnumerable<string> transferTickets,
			ITransmissionSettings settings, 
			string payload)
		{
			//interpret and correct data of answer
			var pathCompressedStream = Path.Combine(Helper.GetElsterTmpPath(), $"{referenceId}.txt");
			var compressedStreamContentBytes = File.ReadAllBytes(pathCompressedStream);
			var assuredData = CheckAndAssureValidContent(compressedStreamContentBytes, (ulong)compressedStreamContentBytes.Length);
			var compressedStreamContent = Encoding.UTF8.GetString(assuredData.Item1);


			var node = new XElement(
				_nsV11 + "Nutzdatenblock",
				new XElement(
					_nsV11 + "NutzdatenHeader",
					new XAttribute("version", "11"),
					new XElement(_nsV11 + "NutzdatenTicket", ""),
					new XElement(_nsV11 + "Empfaenger", new XAttribute("id", "L"), "CS"),
					new XElement(_nsV11 + "Hersteller",
						new XElement(
							_nsV11 + "ProduktName",
							payload.GetStringFromFirstChildNode("ProduktName", _nsV11)),
						new XElement(
							_nsV11 + "ProduktVersion",
							payload.GetStringFromFirstChildNode("ProduktVersion", _nsV11))),
					new XElement(_nsV11 + "DatenLieferant",
						payload.GetStringFromGrandChildNodeOfChildNode("DatenTeil", "DatenLieferant", _nsV11)),
					new XElement(
						_nsV11 + "RC",
						new XElement(_nsV11 + "Rueckgabe", new XElement(_nsV11 + "Code", "0"), new XElement(_nsV11 + "Text", "Datenabholung erfolgreich durchgefuehrt")),
						new XElement(_nsV11 + "Stack", new XElement(_nsV11 + "Code", "0"), new XElement(_nsV11 + "Text", "Datenabholung erfolgreich durchgefuehrt")))),
				new XElement(
					_nsV11 + "Nutzdaten",
					new XElement(
						//Datenabholung.Nutzdaten.NachrichtenKlassen.Datenabholung
						_nsDatAbhV31 + "Datenabholung",
						new XAttribute("version", "31"),
						new XElement(
							//Datenabholung.Stammdaten.Abholung
							_nsDatAbhV31 + "Abholung",
							new XAttribute("steuerart", (settings.ElsterTaxType == ElsterTaxType.LST) ? "ELOProtokoll" : "AenderungslisteDUe"),
							new XAttribute("uebertragungsweg", "direkt"),
							new XAttribute("id", referenceId),
							new XAttribute("bereitstellungsticket", bereitstellungId),
							new XAttribute("encoding", "UTF-8"),
							//Datenabholung.Stammdaten.Abholung.MetaInformationen
							new XElement(_nsDatAbhV31 + "MetaInformationen",
								//Datenabholung.Stammdaten.Abholung.MetaInformationen. Meta
								new XElement(_nsDatAbhV31 + "Meta",
									new XAttribute("name", "eMail"), ""),
								new XElement(_nsDatAbhV31 + "Meta",
									new XAttribute("name", "eingangsTS"), $"{DateTime.Now:yyyyMMddHHmmssfff}"),
								new XElement(_nsDatAbhV31 + "Meta",
									new XAttribute("name", "kmArt"),
									(settings.ElsterTaxType == ElsterTaxType.LST) ? "LStB" : ""),
								new XElement(_nsDatAbhV31 + "Meta",
									new XAttribute("name", "accountId"), ""),
								new XElement(_nsDatAbhV31 + "Meta",
									new XAttribute("name", "lieferticket"), ""),
								new XElement(_nsDatAbhV31 + "Meta",
									new XAttribute("name", "schemaversion"), "6")),
							new XElement(_nsDatAbhV31 + "Datenpaket", XElement.Parse(compressedStreamContent))))));

			docOttoAnswer = AddChildNode(docOttoAnswer, node);

			return docOttoAnswer;
		}

		private static XElement AddChildNode(XElement root, XElement child)
		{
			// Requires the DatenTeil element created by GetOttoAnswerBody; without it Element
			// returns null and Add throws.
			root.Element(_nsV11 + "DatenTeil").Add(child);
			return root;
		}

		/// <summary>
		/// Builds the EricBearbeiteVorgang result for one reference id, using only the first
		/// transfer ticket or an empty one.
		/// </summary>
		private static string GetOttoResult(
			IEnumerable<string> transferTickets,
			string referenceId)
		{
			var docBearbeiteVorgang =
				new XElement(_namespaceEricBearbeiteVorgang + "EricBearbeiteVorgang",
					new XElement(_namespaceEricBearbeiteVorgang + "Erfolg"),
					new XElement(_namespaceEricBearbeiteVorgang + "Transfers",
						new XElement(_namespaceEricBearbeiteVorgang + "Transfer",
							new XElement(_namespaceEricBearbeiteVorgang + "TransferTicket",
								transferTickets.Count() > 0 ? transferTickets.First() : string.Empty),
							new XElement(_namespaceEricBearbeiteVorgang + "ReferenzId", referenceId))));

			return docBearbeiteVorgang.ToString();
		}

		/// <summary>
		/// Fixed answer reporting zero found elements, used when a Datenabholung yields no data or
		/// fails in a tolerated way.
		/// </summary>
		private static string GetDummySendingAnswer()
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Elster xmlns=\"http://www.elster.de/elsterxml/schema/v11\">" +
			       "<TransferHeader version = \"11\"><Verfahren>ElsterDatenabholung</Verfahren><DatenArt>ElsterLohnDaten</DatenArt><Vorgang>send-Auth</Vorgang><TransferTicket></TransferTicket><Empfaenger id=\"L\"><Ziel>CS</Ziel></Empfaenger><HerstellerID></HerstellerID><DatenLieferant></DatenLieferant><EingangsDatum>20210501000000</EingangsDatum><Datei><Verschluesselung>CMSEncryptedData</Verschluesselung><Kompression>GZIP</Kompression><TransportSchluessel></TransportSchluessel></Datei><RC><Rueckgabe><Code>0</Code><Text>Ihr Request wurde bearbeitet</Text></Rueckgabe><Stack><Code>0</Code><Text>Ihr Request wurde bearbeitet</Text></Stack></RC><VersionClient></VersionClient>" +
			       "</TransferHeader><DatenTeil><Nutzdatenblock><NutzdatenHeader version=\"11\"><NutzdatenTicket></NutzdatenTicket><Empfaenger id=\"L\">CS</Empfaenger><Hersteller><ProduktName></ProduktName><ProduktVersion></ProduktVersion></Hersteller><DatenLieferant></DatenLieferant><RC><Rueckgabe><Code>0</Code><Text>Ihre Anfrage wurde bearbeitet, es wurde(n) 0 Element(e) gefunden.</Text></Rueckgabe><Stack><Code>0</Code><Text>Ihre Anfrage wurde bearbeitet, es wurde(n) 0 Element(e) gefunden.</Text></Stack></RC></NutzdatenHeader>" +
				   "<Nutzdaten><Datenabholung version=\"12\"><Anfrage></Anfrage></Datenabholung></Nutzdaten></Nutzdatenblock></DatenTeil></Elster>";
		}

		#endregion

		#region IDisposable Members
		/// <summary>
		/// Standardimplementierung der IDisposable-Methode.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Erzwungener Dispose-Aufruf. Gibt alle verwendeten Ressourcen frei.
		/// </summary>
		/// <param name="disposing">
		/// Freigabe der vom eigentlichen Objekt verwendeten Ressource(n).
		/// Sollte nur vom Destruktor, beziehungsweise der Dispose()-Methode
		/// erzwungen werden.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
			// Makes repeated Dispose calls do nothing.
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				if (!_ericFacadeIsDisposedExternally)
				{
					this._ericFacade.Dispose();
				}

				if (!_ottoFacadeIsDisposedExternally)
				{
					this._ottoFacade.Dispose();
				}

				// Set only when disposing is true, so a call with false does not mark the object
				// disposed.
				_disposed = true;
			}
		}
		#endregion
	}
}
