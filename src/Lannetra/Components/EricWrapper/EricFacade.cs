/*
 * Wraps a native tax-data library behind a managed interface: the public constructor creates the
 * native bindings and a settings object from the program path, applies log and directory settings,
 * and optionally applies proxy settings. The public methods turn transmission settings, key store
 * handlers and PDF targets into native parameter objects, call the bindings, and pass the return
 * codes to ErrorHandler. ProcessPayload is the central path: it registers a progress callback,
 * chooses the processing flags, calls the library or builds a dummy answer, filters postbox
 * answers, normalizes XML declarations and finally reports errors. The bindings and the settings
 * are shared by all calls and are released together in Dispose, which also clears the bindings.
 * EricModules reads the library's version description once and caches it for the Version and
 * FileVersion properties.
 */
#define CODE_ANALYSIS

namespace Lannetra.Components.EricWrapper
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Xml.Linq;
	using VALVAVEL.Core.Diagnostics.LoggingV4;
	using NativeBindings;
	using NativeBindings.EricTypes;
	using Lannetra.Components.Elster.TransmissionInterfaces;
	using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
	using Lannetra.Components.ElsterInterfaces.V2;
	using Lannetra.Components.ElsterUtilities;
	using Properties;
	using PlausibilityRepairer = Lannetra.Components.ElsterUtilities.PlausibilityRepairer;

	public class EricFacade : IEricFacade, IDisposable
	{
		private readonly ISettings _settings;

		public IEricNativeBindings NativeBindings => _ericNativeBindings;
		private IEricNativeBindings _ericNativeBindings;

		/// <summary>
		/// Cached on first read; the module information is loaded through Modules at that point.
		/// </summary>
		public Version Version => _version ?? (_version = Modules.Version);

		/// <summary>
		/// A library list without a module of this name gives null, so nothing is cached and the
		/// lookup runs again on the next read.
		/// </summary>
		public Version FileVersion => _fileVersion ?? (_fileVersion = Modules.FileVersion("ericapi.dll"));

		public EricFacade()
			: this(null)
		{
		}

		public EricFacade(IProxySettings proxySettings)
		{
			// The bindings must exist before the settings object, because that object is built on
			// top of them.
			_ericNativeBindings = new EricNativeBindings(PathToEric);
			_settings = new Settings(_ericNativeBindings);
			Log.Debug(CultureInfo.InvariantCulture, "ERiC library path set to \"{0}\"", PathToEric);
			// Applied before the proxy values, so a proxy given here is set on a settings object
			// that already has its log level.
			SetSettings();

			if (proxySettings != null)
			{
				SetProxySettings(proxySettings);
			}
		}

		[SuppressMessage(
			"Microsoft.Reliability",
			"CA2000:Dispose objects before losing scope",
			Justification = "Member is disposed correctly")]
		internal EricFacade(IEricNativeBindings ericNativeBindings, ISettings settings)
		{
			// Takes the bindings and settings as given and runs neither SetSettings nor any proxy
			// setup.
			_ericNativeBindings = ericNativeBindings;
			_settings = settings;
		}

		/// <summary>
		/// Apply the transfer header to the payload.
		/// </summary>
		/// <param name="payload">The payload that should be extended with the transfer header.</param>
		/// <param name="settings">The Transmission Settings to use for the operation.</param>
		/// <param name="keyStoreHandler">The KeyStoreHandler that is used for encryption.</param>
		/// <returns>The input extended by the transfer header.</returns>
		public string ApplyTransferHeader(string payload, ITransmissionSettings settings, KeyStoreHandler keyStoreHandler)
		{
			Log.Trace("Apply transfer header to payload");
			Log.Debug(CultureInfo.InvariantCulture, "Input:\n{0}", payload);
			// The public key is requested only when the payload is to be encrypted; otherwise null
			// is passed to the native call.
			var publicKey = settings.EncryptPayload ? GeneratePublicKey(keyStoreHandler) : null;

			var returncode = _ericNativeBindings.EricCreateTh(
				payload,
				settings.Verfahren,
				settings.Datenart,
				settings.Vorgang,
				settings.Testmerker,
				settings.ProducerId,
				settings.DataTransmitter.ToString(),
				VersionClient,
				publicKey,
				out var responsePayload);
			ErrorHandler.ThrowIfError(_ericNativeBindings, returncode);
			Log.Debug(CultureInfo.InvariantCulture, "Output:\n{0}", responsePayload);
			return responsePayload;
		}

		/// <summary>
		/// Receive the data payload of the transfer header.
		/// </summary>
		/// <param name="payload">The payload.</param>
		/// <param name="settings">The Transmission Settings to use for the operation.</param>
		/// <param name="operation">The operation that should be performed with the payload.</param>
		/// <param name="transferTickets">The transfer tickets for the requests.</param>
		/// <param name="taxNumbers">The tax numbers for the requests.</param>
		/// <param name="pdfProtocol">The TransferProtocol for printing. If no file needs to be generated,
		/// set null.</param>
		/// <param name="keyStoreHandler">The KeyStoreHandler that is used for decryption of the payload..</param>
		/// <returns>The server answer, the ERiC response and the success flag.</returns>
		public Tuple<string, string, bool> ProcessPayload(
			string payload,
			ITransmissionSettings settings,
			PayloadOperation operation,
			IEnumerable<string> transferTickets,
			IEnumerable<string> taxNumbers,
			IPdfFile pdfProtocol,
			KeyStoreHandler keyStoreHandler)
		{
			// Passes a progress handler whose callback does nothing, so callers without progress
			// reporting take the same path.
			return ProcessPayload(payload, settings, operation, transferTickets, taxNumbers, pdfProtocol, keyStoreHandler, new TransmissionProgressHandler(step => { }));
		}

		public Tuple<string, string, bool> ProcessPayload(
			string payload,
			ITransmissionSettings settings,
			PayloadOperation operation,
			IEnumerable<string> transferTickets,
			IEnumerable<string> taxNumbers,
			IPdfFile pdfProtocol,
			KeyStoreHandler keyStoreHandler,
			TransmissionProgressHandler progressHandler)
		{
			Log.Trace("Process payload");
			Log.Info(payload);

			// When the logging option is set outside a test transmission, the payload is written
			// to the log directory and the call ends with a cancellation exception, before
			// anything reaches the native library.
			if (Options.IsLoggingRegKeySet && IsNotATestTransmission(settings))
			{
				SafelyWriteToFile(Path.Combine(Options.ElsterLogDir, "Sendedaten.xml"), payload);
				throw new TransmissionCancelledException();
			}

			var success = false;
			string ericResponse = null;
			string serverAnswer = null;

			if (Options.IsSetSendDateRegKeySet)
			{
				var fictitiousSendDate = Options.FictitiousSendDate;
				var formattedFictitiousSendDate = $"{fictitiousSendDate:yyyyMMddHHmmss}";
				// Only a complete 14-character timestamp is passed to the library as the test
				// date.
				if (formattedFictitiousSendDate.Length == 14)
				{
					_ericNativeBindings.EricEinstellungSetzen("test.datum", formattedFictitiousSendDate);
				}
			}

			// The callback stays registered until the unregister call below, which comes before
			// ThrowIfError, so a failing return code does not leave it registered.
			_ericNativeBindings.EricRegisterGlobalenFortschrittCallback(progressHandler, null);
			progressHandler.ReportStart();
			var bearbeitung = GetEricBearbeitungParameters(operation, pdfProtocol);
			var returnCode = default(EricFehlerCode);

			// While the waiting time has not passed, the library is not called: both answers are
			// built from resource texts, and returnCode keeps its default value.
			if (IsLstbDelayTimeNotReachedYet(settings))
			{
				ericResponse = string.Format(Resources.MinimumLstbProtocolDelayDummyServerResult);
				serverAnswer = string.Format(Resources.MinimumLstbProtocolDelayDummyServerAnswer, $"{settings.DeliveryDate:yyyyMMddHHmmss}");
			}
			else
			{
				var xmlOnly = false;
				// The check compares whole flag values, so CreatePreview (PruefungOhneSenden
				// combined with DruckErzeugen) is not treated as XML-only and still passes the key
				// store handler.
				if (bearbeitung == EricBearbeitung.PruefungOhneSenden || bearbeitung == EricBearbeitung.PruefungOhneVersand)
				{
					xmlOnly = true;
				}

				returnCode = _ericNativeBindings.EricBearbeiteVorgang(
					payload,
					settings.DatenartVersion,
					bearbeitung,
					GetPrintParameters(pdfProtocol),
					xmlOnly ? null : keyStoreHandler,
					GetTransferParameter(settings),
					ref ericResponse,
					ref serverAnswer);
			}

			// Postbox answers of this data type version and procedure are reduced to the entries
			// that match the requested tickets or tax numbers.
			if (returnCode == EricFehlerCode.Success
				&& settings.DatenartVersion == "PostfachAnfrage_31"
				&& settings.Verfahren == "ElsterDatenabholung")
			{
				serverAnswer = FilterResponseByTransferTicketsAndTaxNumbers(XDocument.Parse(serverAnswer), transferTickets, taxNumbers, settings.ElsterTaxType);
			}

			// Set whatever returnCode holds; the outcome of the call is handed to ErrorHandler at
			// the end of the method.
			success = true;
			if (XmlUtils.IsXml(ericResponse))
			{
				ericResponse = XmlUtils.SetUtf8Declaration(ericResponse);
			}

			if (XmlUtils.IsXml(serverAnswer))
			{
				serverAnswer = XmlUtils.SetUtf8Declaration(serverAnswer);
			}

			if (returnCode == EricFehlerCode.Success)
			{
				Log.Info("Operation succeeded");
				Log.Debug(serverAnswer);
			}
			else
			{
				Log.Warn("Operation failed");
				Log.Debug(ericResponse);
				Log.Debug(serverAnswer);
			}

			progressHandler.ReportEnd();
			_ericNativeBindings.EricUnregisterGlobalenFortschrittCallback(progressHandler);

			// The error subcode is read from the server answer, so the error handler receives the
			// return code, the subcode and both texts.
			ErrorHandler.ThrowIfError(_ericNativeBindings, returnCode, GetEricErrorSubcode(serverAnswer), ericResponse, serverAnswer);
			return new Tuple<string, string, bool>(serverAnswer, ericResponse, success);
		}

		/// <summary>
		/// Entries to delete are collected first and removed after the loop, because removing nodes
		/// while Descendants is being enumerated would disturb the enumeration.
		/// </summary>
		private string FilterResponseByTransferTicketsAndTaxNumbers(XContainer response, IEnumerable<string> transferTickets, IEnumerable<string> taxNumbers, ElsterTaxType taxType)
		{
			var nodesToRemove = new List<XNode>();
			// Example: for LohnsteuerAnmeldung the meta entry named "anforderungsticket" is
			// compared; for every other tax type the one named "lieferticket" is used.
			var ticket = taxType == ElsterTaxType.LohnsteuerAnmeldung ? "anforderungsticket" : "lieferticket";

			var ns = (XNamespace)"http://finkonsens.de/elster/elsterdatenabholung/v3";
			foreach (var bereitstellung in response.Descendants(ns + "Bereitstellung"))
			{
				var delete = false;
				if (bereitstellung is XElement bElement)
				{
					var ticketData = bElement.Element(ns + "MetaInformationen")?.Elements(ns + "Meta")
						.FirstOrDefault(meta => meta?.Attribute("name")?.Value == ticket);
					var taxNumberData = bElement.Element(ns + "MetaInformationen")?.Elements(ns + "Meta")
						.FirstOrDefault(meta => meta?.Attribute("name")?.Value == "ag-steuernummer");

					// An entry is kept despite an unknown ticket if its tax number is among the
					// requested ones and its ticket starts with "ze", in any letter case.
					var isValidZeTaxNumber = taxNumberData != null && taxNumbers.Contains(taxNumberData.Value)
						&& ticketData != null && ticketData.Value.Substring(0, 2).ToLower() == "ze";

					// Entries without a ticket meta value are never removed; only entries whose
					// ticket is unknown and that do not pass the tax number check are.
					if (ticketData != null && !transferTickets.Contains(ticketData.Value) && !isValidZeTaxNumber)
					{
						delete = true;
					}
				}

				if (delete)
				{
					nodesToRemove.Add(bereitstellung);
				}
			}

			foreach (var nodeToRemove in nodesToRemove)
			{
				nodeToRemove.Remove();
			}

			return response.ToString();
		}

		private bool IsLstbDelayTimeNotReachedYet(ITransmissionSettings settings)
		{
			// A negative option value falls back to 60 minutes.
			var delayMinutes = Options.LstbDelayMinutes >= 0 ? Options.LstbDelayMinutes : 60;

			if (settings.ElsterTaxType == ElsterTaxType.Lohnsteuerbescheinigung && settings.Verfahren == "ElsterDatenabholung" &&
				settings.Datenart == "ElsterLohnDaten")
			{
				if (settings.DeliveryDate.HasValue)
				{
					// Example: with a delivery time of 10:00 and a delay of 60 minutes, this is
					// true until 11:00 local time; a missing delivery date gives false.
					return DateTime.Compare(DateTime.Now, settings.DeliveryDate.Value.AddMinutes(delayMinutes)) < 0;
				}
			}

			return false;
		}

		private string GetEricErrorSubcode(string serverAnswerXml)
		{
			// Only the subcode output is used; the other three outputs of the native call are
			// discarded.
			_ericNativeBindings.EricGetErrorMessagesFromXmlAnswer(serverAnswerXml, out var _, out var errorSubcode, out var _, out var _);
			return errorSubcode;
		}

		/// <summary>
		/// Validate the xml file contained in the payload.
		/// </summary>
		/// <param name="payload">The payload.</param>
		/// <param name="settings">The settings.</param>
		/// <returns>The annotated output, if the validation fails. Otherwise <c>null</c> is returned.</returns>
		public string Validate(string payload, ITransmissionSettings settings)
		{
			Log.Trace("Validate");
			Log.Debug(CultureInfo.InvariantCulture, "Input:\n{0}", payload);

			var returnCode = _ericNativeBindings.EricCheckXml(payload, settings.DatenartVersion, out var xmlValidationResult);
			// A schema validation failure is returned as annotated text instead of being raised;
			// other non-success codes are only logged, and null is returned.
			if (returnCode == EricFehlerCode.Validation)
			{
				Log.Info("Xml scheme validation error found");
				Log.Debug(CultureInfo.InvariantCulture, "Raw output:\n{0}", xmlValidationResult);
				xmlValidationResult = new EricValidationResult(payload, xmlValidationResult).ToString();
				Log.Info(CultureInfo.InvariantCulture, "Annotated output:\n{0}", xmlValidationResult);
				return xmlValidationResult;
			}

			ErrorHandler.LogIfError(_ericNativeBindings, returnCode);
			return null;
		}

		/// <summary>
		/// Decrypts the given data using the given key.
		/// </summary>
		/// <param name="keyStoreHandler">The KeyStoreHandler that is used for decryption.</param>
		/// <param name="encryptedData">A string containing data which is to be
		/// decrypted.</param>
		/// <returns>The decrypted data.</returns>
		public string Decrypt(KeyStoreHandler keyStoreHandler, string encryptedData)
		{
			Log.Trace("Decrypt");
			Log.Debug(CultureInfo.InvariantCulture, "Input:\n{0}", encryptedData);

			var decryptedData = string.Empty;

			// The private overload is wrapped in a lambda so that ErrorHandler can run it and
			// check the code it returns.
			ErrorHandler.ThrowIfError(() => Decrypt(keyStoreHandler, encryptedData, out decryptedData), _ericNativeBindings);

			Log.Debug(CultureInfo.InvariantCulture, "Output:\n{0}", decryptedData);
			return decryptedData;
		}

		/// <summary>
		/// Decrypts the given data using the given key or, if the first decryption fails, the given stored sending key.
		/// </summary>
		/// <param name="keyStoreHandler">The KeyStoreHandler that is used for decryption.</param>
		/// <param name="storedSendingKeyStoreHandler">The storedSendingKeyStoreHandler that is used for decryption.</param>
		/// <param name="encryptedData">A string containing data which is to be
		/// decrypted.</param>
		/// <returns>The decrypted data.</returns>
		public string Decrypt(KeyStoreHandler keyStoreHandler, KeyStoreHandler storedSendingKeyStoreHandler, string encryptedData)
		{
			Log.Trace("Decrypt");
			Log.Debug(CultureInfo.InvariantCulture, "Input:\n{0}", encryptedData);

			var decryptedData = string.Empty;

			// If decryption with the first key fails, LoopDecrypt retries with the stored sending
			// key; the error handler sees only the code of the last attempt.
			ErrorHandler.ThrowIfError(() => LoopDecrypt(keyStoreHandler, storedSendingKeyStoreHandler, encryptedData, out decryptedData), _ericNativeBindings);

			Log.Debug(CultureInfo.InvariantCulture, "Output:\n{0}", decryptedData);
			return decryptedData;
		}

		/// <summary>
		/// Validates the payload and completes it, if necessary.
		/// </summary>
		/// <param name="payload">The payload that is validated and completed, if possible.</param>
		/// <param name="taxType">The tax type of the transfer.</param>
		/// <returns>The validated and completed payload.</returns>
		public string Repair(string payload, ElsterTaxType taxType)
		{
			return Repair(payload, taxType, null);
		}

		/// <summary>
		/// Validates the payload and completes it, if possible.
		/// </summary>
		/// <param name="payload">The payload that is validated and completed, if possible.</param>
		/// <param name="taxType">The tax type of the transfer.</param>
		/// <param name="dataProvider">The data provider</param>
		/// <returns>The validated and completed payload.</returns>
		public string Repair(string payload, ElsterTaxType taxType, IProviderInfo dataProvider)
		{
			Log.Trace("Repair");
			Log.Debug(CultureInfo.InvariantCulture, "Input:\n{0}", payload);

			// The steps run in this order: transfer header, then tax data, then data provider data
			// when a provider is given, and finally the inner payload is extracted.
			var repairer = PlausibilityRepairer.Create(payload, taxType);
			repairer.RepairTransferHeader();
			repairer.RepairTaxData();
			if (dataProvider != null)
			{
				repairer.RepairDataProvider(dataProvider);
			}
			payload = repairer.GetInnerPayload();

			Log.Debug(CultureInfo.InvariantCulture, "Output:\n{0}", payload);
			return payload;
		}

		/// <summary>
		/// Establishes the handle to a certificate passed via its path.
		/// </summary>
		/// <param name="keyStore">The path to the certificate.</param>
		/// <returns>A tuple consisting of the certificateHandle and the key length 
		/// of the certificate.</returns>
		public Tuple<IntPtr, uint> EstablishCertificateHandle(string keyStore)
		{
			Log.Trace("EstablishCertificateHandle");

			var returncode = _ericNativeBindings.EricGetHandleToCertificate(out var certificateHandle, out var keyLength, keyStore);
			// The key store path is added to the error text, so a failure names the certificate it
			// concerns.
			ErrorHandler.ThrowIfError(_ericNativeBindings, returncode, "Cannot establish link to certificate: " + keyStore + ".");

			return Tuple.Create(certificateHandle, keyLength);
		}

		/// <summary>
		/// Closes the handle of a certificate.
		/// </summary>
		/// <param name="handle">The certificate handle.</param>
		public void CloseCertificateHandle(IntPtr handle)
		{
			Log.Trace("CloseCertificateHandle");
			ErrorHandler.LogIfError(() => _ericNativeBindings.EricCloseHandleToCertificate(handle), _ericNativeBindings);
		}

		/// <summary>
		/// Returns the public key of a certificate.
		/// </summary>
		/// <param name="cryptoParameter">The crypto parameters.</param>
		/// <returns>The public key.</returns>
		public string GetPublicKey(EricVerschluesselungsParameter cryptoParameter)
		{
			Log.Trace("GetPublicKey");

			string publicKey = null;

			ErrorHandler.ThrowIfError(() => _ericNativeBindings.EricGetPublicKey(cryptoParameter, ref publicKey), _ericNativeBindings);

			return publicKey;
		}

		/// <summary>
		/// Returns the properties of a certificate.
		/// </summary>
		/// <param name="cryptoParameter">The crypto parameters.</param>
		/// <returns>The certificate properties as an xml string.</returns>
		public string GetCertificateProperties(EricVerschluesselungsParameter cryptoParameter)
		{
			Log.Trace("GetCertificateProperties");

			string properties = null;

			ErrorHandler.ThrowIfError(() => _ericNativeBindings.EricHoleZertifikatEigenschaften(cryptoParameter, ref properties), _ericNativeBindings);

			return properties;
		}

		/// <summary>
		/// Checks whether the pin of a certificate is valid.
		/// </summary>
		/// <param name="keyStore">The path to the certificate.</param>
		/// <param name="pin">The pin.</param>
		/// <returns><c>true</c> if the pin is valid, <c>false</c> otherwise.</returns>
		public bool IsCertificatePinValid(string keyStore, string pin)
		{
			Log.Trace("check certificate pin");
			var result = _ericNativeBindings.EricPruefeZertifikatPin(keyStore, pin, 0);
			// A mixed-PIN result is not raised; it falls through and yields false, like any other
			// code that does not lead ErrorHandler to throw.
			if (result != EricFehlerCode.ERIC_ZERTIFIKAT_PIN_GEMISCHT)
			{
				ErrorHandler.ThrowIfError(_ericNativeBindings, result, keyStore);
			}

			return result == EricFehlerCode.Success;
		}

		/// <summary>
		/// Generates public key based on a key store handler.
		/// </summary>
		/// <param name="keyStoreHandler">The key store handler.</param>
		/// <returns>The generated public key.</returns>
		public string GeneratePublicKey(KeyStoreHandler keyStoreHandler)
		{
			Log.Trace("GeneratePublicKey");

			var publicKey = string.Empty;

			// Unlike GetPublicKey, the key comes from a key store handler, and the string starts
			// empty instead of null.
			ErrorHandler.ThrowIfError(() => _ericNativeBindings.EricGetPublicKey(keyStoreHandler, ref publicKey), _ericNativeBindings);

			return publicKey;
		}

		public EricBearbeitung GetEricBearbeitungParameters(PayloadOperation operation)
		{
			return GetEricBearbeitungParameters(operation, null);
		}

		public EricBearbeitung GetEricBearbeitungParameters(PayloadOperation operation, IPdfFile pdfProtocol)
		{
			Log.Trace("GetEricBearbeitungParameters");

			switch (operation)
			{
				case PayloadOperation.Transmit:
					// With the validation-only option set, Transmit never sends, and a PDF
					// protocol is ignored.
					if (Options.OnlyValidationNoTransmission)
					{
						return EricBearbeitung.PruefungOhneVersand;
					}

					// Example: Transmit with a PDF gives PruefungUndVersand combined with
					// DruckErzeugen; without a PDF, the combination with Nichts adds no print
					// step.
					return EricBearbeitung.PruefungUndVersand | (pdfProtocol == null ? EricBearbeitung.Nichts : EricBearbeitung.DruckErzeugen);

				case PayloadOperation.CheckPlausibilities:
					return EricBearbeitung.PruefungOhneSenden;

				case PayloadOperation.CreatePreview:
					return EricBearbeitung.PruefungOhneSenden | EricBearbeitung.DruckErzeugen;

				default:
					// Unknown operation values are rejected instead of being mapped to a default
					// mode.
					throw new ArgumentOutOfRangeException("operation", operation, null);
			}
		}

		public EricDruckParameter GetPrintParameters(IPdfFile pdfProtocol)
		{
			Log.Trace("GetPrintParameters");
			// Returning null when no PDF is wanted means the native call gets no print parameters.
			if (pdfProtocol == null)
			{
				return null;
			}

			return new EricDruckParameter
			{
				PdfName = pdfProtocol.FilePath,
				Vorschau = (uint)(pdfProtocol.IsPreview ? 1 : 0),
				FussText = null,
				DuplexDruck = 0,
				pdfCallback = null,
				Version = 4
			};
		}

		public EricTransferParameter GetTransferParameter(ITransmissionSettings settings)
		{
			Log.Trace("GetTransferParameter");

			// Without a transfer handle, no transfer parameter object is created, and
			// ProcessPayload passes null.
			if (settings.TransferHandle.HasValue)
			{
				return new EricTransferParameter { TransferHandle = settings.TransferHandle.Value };
			}

			return null;
		}

		public void MatchCertificates(ICertificateProperties certificateA, ICertificateProperties certificateB)
		{
			// Compatibility is decided by the Equals implementation of the certificate properties;
			// a mismatch is reported through the error handler with a fixed code.
			if (!certificateA.Equals(certificateB))
			{
				ErrorHandler.ThrowIfError(_ericNativeBindings, EricFehlerCode.ERIC_ZERTIFIKATE_INKOMPATIBEL);
			}
		}

		private static string VersionClient => Helper.GetModuleVersionInfo();

		/// <summary>
		/// Created once from the bindings and reused by the Version and FileVersion properties.
		/// </summary>
		private EricModules Modules => _modules ?? (_modules = EricModules.Create(_ericNativeBindings));

		private void SetSettings()
		{
			_ = Options.ElsterProgDir;
			_ = Options.ElsterDataDir;
			// Only the log directory is created when missing; a failure to create it is logged and
			// does not stop construction.
			AssureDirExists(Options.ElsterLogDir);

			// Log detail follows the highest-log-level option and is written to the native
			// settings.
			_settings.LogDetailed = UseHighestLogLevel;
			Log.Debug(CultureInfo.InvariantCulture, "log.detailed set to \"{0}\"", _settings.LogDetailed ? "ja" : "nein");
		}

		private void SetProxySettings(IProxySettings proxySettings)
		{
			_settings.HttpProxyHost = proxySettings.Host;
			// The port is formatted with the invariant culture, so the value passed on does not
			// depend on the current locale.
			_settings.HttpProxyPort = proxySettings.Port.ToString(CultureInfo.InvariantCulture);

			// User name and password are set only when the proxy needs authentication; otherwise
			// they keep their previous values.
			if (proxySettings.ProxyNeedsAuthentification)
			{
				_settings.HttpProxyUserName = proxySettings.User;
				_settings.HttpProxyPassword = proxySettings.Password;
			}
		}

		private EricFehlerCode Decrypt(KeyStoreHandler keyStoreHandler, string encryptedData, out string decryptedData)
		{
			return _ericNativeBindings.EricDekodiereDaten(keyStoreHandler, encryptedData, out decryptedData);
		}

		private EricFehlerCode LoopDecrypt(KeyStoreHandler keyStoreHandler, KeyStoreHandler storedSendingKeyStoreHandler, string encryptedData, out string decryptedData)
		{
			var resultCode = EricFehlerCode.Success;

			// The output from the first attempt is overwritten if the second key is tried, so the
			// returned data belongs to the returned code.
			resultCode = _ericNativeBindings.EricDekodiereDaten(keyStoreHandler, encryptedData, out decryptedData);
			if (resultCode != EricFehlerCode.Success)
			{
				resultCode = _ericNativeBindings.EricDekodiereDaten(storedSendingKeyStoreHandler, encryptedData, out decryptedData);
			}

			return resultCode;
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private static bool UseHighestLogLevel => Options.UseHighestLogLevel;

		private static string PathToEric => Helper.GetElsterProgPath();

		private static void AssureDirExists(string dir)
		{
			if (Directory.Exists(dir))
			{
				return;
			}

			try
			{
				Directory.CreateDirectory(dir);
			}
			catch (Exception e)
			{
				Log.Error(CultureInfo.InvariantCulture, "Error while creating dir \"{0}\": {1}", dir, e.ToString());

				// IO and access errors are swallowed after logging; any other exception is
				// rethrown with its original stack.
				if (e is IOException || e is UnauthorizedAccessException)
				{
					return;
				}

				throw;
			}
		}

		/// <summary>
		/// Returns the directory unchanged when it exists and an empty string after logging when it
		/// does not.
		/// </summary>
		private static string LogIfDirDoesNotExist(string dir)
		{
			if (Directory.Exists(dir))
			{
				return dir;
			}

			Log.Error(CultureInfo.InvariantCulture, "Directory \"{0}\" does not exist", dir);
			return string.Empty;
		}

		private static void SafelyWriteToFile(string filename, string content)
		{
			try
			{
				// An existing file is deleted first, with a 500 ms pause before it is written
				// again.
				if (File.Exists(filename))
				{
					File.Delete(filename);
					Thread.Sleep(500);
				}

				File.WriteAllText(filename, content);
			}
			catch (Exception e)
			{
				Log.Warn(e.ToString());
			}
		}

		private static bool IsNotATestTransmission(ITransmissionSettings settings)
		{
			return !Options.TestmerkerActivated && !settings.IsTestCase;
		}

		#region IDisposable implementation
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			// Nothing is released when called without disposing, so no native cleanup happens from
			// a finalizer path.
			if (!disposing)
			{
				return;
			}

			// After a full dispose the bindings are null, so any further call returns here.
			if (_ericNativeBindings == null)
			{
				return;
			}

			// Order matters: settings first, then plugins are unloaded, then the bindings are
			// released and cleared.
			_settings.Dispose();
			_ericNativeBindings.EricEntladePlugins();
			_ericNativeBindings.Dispose();
			_ericNativeBindings = null;
			_disposed = true;
		}
		#endregion

		private Version _version;
		private Version _fileVersion;
		private EricModules _modules;
		private bool _disposed;
	}

	internal class EricModules
	{
		/// <summary>
		/// Returns null when no bindings are given; otherwise it reads the version text from the
		/// library and deserializes it into the version description.
		/// </summary>
		public static EricModules Create(Lannetra.Components.EricWrapper.NativeBindings.IEricNativeBindings eric)
		{
			if (eric == null)
			{
				return null;
			}
			eric.EricVersion(out var version);

			var ericVersion = (EricTypes.EricVersion.EricVersion)SerializationService.Deserialize(version, typeof(EricTypes.EricVersion.EricVersion));

			Log.Info("ericVersion: {0}", ericVersion);

			return new EricModules(ericVersion);
		}

		/// <summary>
		/// Uses the product version of the third library entry: parts split on dots or commas are
		/// trimmed and joined with dots, so "1, 2, 3" becomes version 1.2.3.
		/// </summary>
		public Version Version => Version.Parse(string.Join(".", _ericVersion.Bibliothek[2].Produktversion.Split('.', ',').Select(s => s.Trim())));

		public Version FileVersion(string moduleName)
		{
			// The module name must match exactly; the first match is parsed the same way as
			// Version, and a missing module gives null.
			return _ericVersion.Bibliothek.Where(ericModule => ericModule.Name.Equals(moduleName))
				.Select(ericModule => Version.Parse(string.Join(".", ericModule.Dateiversion.Split('.', ',').Select(s => s.Trim()))))
				.FirstOrDefault();
		}

		/// <summary>
		/// Lists the names of all library entries in the order of the version description.
		/// </summary>
		public IEnumerable<string> Modules => _ericVersion.Bibliothek.Select(ericModule => ericModule.Name);

		#region Private members (incl. Constructors and Destructors)

		private readonly EricTypes.EricVersion.EricVersion _ericVersion;
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private EricModules(EricTypes.EricVersion.EricVersion ericVersion)
		{
			this._ericVersion = ericVersion;
		}

		#endregion
	}
}
