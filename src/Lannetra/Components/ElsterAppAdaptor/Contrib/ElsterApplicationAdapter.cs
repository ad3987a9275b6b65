/*
 * Bridges a host application to the ELSTER transmission components: the caller first passes a
 * client XML to Prepare, which parses it, creates the shared data server and the controller, and
 * sets the flag that AddNew and both Send overloads check. AddNew turns a payload XML into a
 * stored tax case with employee metadata and remembers its global id, while Send runs the wizard
 * or skips it when silent, writes data provider fields into every remembered case, then enqueues
 * and transmits one case. Transmission results are mapped to ElsterException codes in RunElster.
 * Confirm sets an ELStAM change list case to ConfirmError with its delivery date and starts a
 * transmission run without ids. Errors from the inherited helpers travel through the shared
 * _lastErrorCode and _lastErrorMessage fields and are raised by HandleLastError, and TaxCaseInfo
 * reads one case from the data server through a weak reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Common.UI.TaskDialog;

namespace Lannetra.Components.ElsterAppAdaptor.Contrib
{
	/// <summary>
	/// Class ElsterApplicationAdapter
	/// </summary>
	public class ElsterApplicationAdapter : AdaptorTools, IDisposable
	{
		/// <summary>
		/// Ids of the cases this instance works on. AddNew appends each new case, and the single-id
		/// Send adds its argument only while the list is still empty. UpdateDataProvider rewrites
		/// the data provider of every id here, and the shown code never removes entries.
		/// </summary>
		private readonly IList<Guid> _taxCaseGlobalIds = new List<Guid>();
		private XmlDocument _clientDocument;
		/// <summary>
		/// Shared out targets for the inherited helper calls. HandleLastError reads them, so a
		/// check placed after a later helper call sees only that later call's result.
		/// </summary>
		private Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode _lastErrorCode;
		private string _lastErrorMessage;
		/// <summary>
		/// Set only as the last step of Prepare, so a Prepare that throws midway leaves AddNew and
		/// Send rejected by CheckPreparedAndThrow.
		/// </summary>
		private bool _prepared;
		/// <summary>
		/// Named shared memory region, created or opened in Prepare and released in Dispose.
		/// </summary>
		private MemoryMappedFile PagedMemoryMapped { get; set; }
		/// <summary>
		/// While true, Send skips the wizard. Send sets it after its wizard step, so only the first
		/// Send on an instance can show the wizard.
		/// </summary>
		private bool _bSilent;

		private Lannetra.Components.ElsterController.ElsterController _elsterController;
		private bool _disposed;
		private static readonly VALVAVEL.Core.Diagnostics.LoggingV4.Logger Log = VALVAVEL.Core.Diagnostics.LoggingV4.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Forwards to the inherited ShowAusgangskorbButton and keeps no state of its own.
		/// </summary>
		public bool ShowOutboxButton { get { return ShowAusgangskorbButton; } set { ShowAusgangskorbButton = value; } }

		/// <summary>
		/// Gets the global ids of the tax cases.
		/// </summary>
		/// <value>The tax case global ids.</value>
		public IEnumerable<Guid> TaxCaseGlobalIds
		{
			get
			{
				return _taxCaseGlobalIds;
			}
		}

		/// <summary>
		/// Methode zum mitteilen von Anweisungen an Elster bevor eine neue Elster-Transaktion durchgeführt wird. Diese Methode muss als erste aufgerufen werden!
		/// </summary>
		/// <param name="client">Pass the "clientDoc" DOM for e.g: "<passportClient><AppId>Lohn14</AppId><Path></Path><PgmName>WL</PgmName><DbUser></DbUser><DbPwd></DbPwd><OrdNr>01</OrdNr><FirmaId>WL0</FirmaId></passportClient>"</param>
		public void Prepare(string client)
		{
			// The client text is logged only when the logging option is set, and DbPwd is masked
			// first. Timestamps use the current culture.
			if (Lannetra.Components.ElsterUtilities.Options.IsLoggingRegKeySet)
			{
				var logPathString = System.IO.Path.Combine(Lannetra.Components.ElsterUtilities.Helper.GetElsterLogPath(), "ElsterLog.txt");
				File.AppendAllText(logPathString, "\nStart ElsterApplicationAdaptor:Prepare:metadata " + DateTime.Now.ToString(CultureInfo.CurrentCulture) + "\n");
				File.AppendAllText(logPathString, MaskPasswordForLog(client));
				File.AppendAllText(logPathString, "\nEnd ElsterApplicationAdaptor:Prepare:metadata " + DateTime.Now.ToString(CultureInfo.CurrentCulture) + "\n");
			}
			try
			{
				// Created at most once per instance. An existing region of that name is opened
				// rather than created, and its 1024 bytes are zeroed through a write view. Any
				// failure is swallowed, and Prepare goes on without the region.
				if (PagedMemoryMapped == null)
				{
					PagedMemoryMapped = MemoryMappedFile.CreateOrOpen("ElsterMappingObject", 1024);
					using (var viewAccessor = PagedMemoryMapped.CreateViewAccessor(0, 1024, MemoryMappedFileAccess.Write))
					{
						var data = new byte[1024];
						viewAccessor.WriteArray(0, data, 0, data.Length);
					}
				}
			}
			catch (Exception)
			{
				// ignored
			}
			// Order matters here. ApplicationId and Path on the next lines both query
			// _clientDocument, so it must be set before they are read.
			_clientDocument = CreateClient(client);
			ElsterDataServer = Lannetra.Components.Elster.DataServer.MagpieDataServer20.CreateInstance(ApplicationId, Path);
			_elsterController = new Lannetra.Components.ElsterController.ElsterController(ApplicationId, Path);
			// Loads the general data provider fields from the server just created. Send calls this
			// again after each transmission.
			GetGeneralDataProviderFields();
			_prepared = true;
		}

		private static string MaskPasswordForLog(string client)
		{
			// The lazy match with Singleline masks each DbPwd element on its own, even when its
			// value spans lines; for example "<DbPwd>abc</DbPwd>" becomes "<DbPwd>***</DbPwd>".
			// Null or empty input is returned unchanged.
			return string.IsNullOrEmpty(client) ? client : Regex.Replace(client, "<DbPwd>.*?</DbPwd>", "<DbPwd>***</DbPwd>", RegexOptions.Singleline);
		}

		/// <summary>
		/// Speichert ein Payload-Xml in der Datenbank eines Client.
		/// </summary>
		/// <param name="payload">"<Payload><Data></Data><Protocol></Protocol></Payload>"</param>
		/// <param name="metadata">
		/// "<Employees><Employee id="1">
		///			<LhrMitarbeiter_Id>1</LhrMitarbeiter_Id>
		///			<Surname>Mustermann</Surname>
		///			<Name>Max</Name>
		///			<SteuerId_Hash></SteuerId_Hash>
		///		</Employee></Employees>"
		/// </param>
		/// <returns>The global id of the new tax case.</returns>
		public Guid AddNew(string payload, string metadata)
		{
			// Logging runs before the prepared check, so the payload is written to the log even
			// when AddNew then throws.
			if (Lannetra.Components.ElsterUtilities.Options.IsLoggingRegKeySet)
			{
				var logFileName = System.IO.Path.Combine(Lannetra.Components.ElsterUtilities.Helper.GetElsterLogPath(), "ElsterLog.txt");
				File.AppendAllText(logFileName, "\nStart ElsterApplicationAdaptor:AddNew:payload " + DateTime.Now.ToString(CultureInfo.CurrentCulture) + "\n");
				File.AppendAllText(logFileName, payload);
				File.AppendAllText(logFileName, "\nEnd ElsterApplicationAdaptor:AddNew:payload " + DateTime.Now.ToString(CultureInfo.CurrentCulture) + "\n");
			}

			CheckPreparedAndThrow();

			Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode lastError;
			string lastErrorMessage;
			// The payload is first processed against the client document, then the data provider
			// is written into it, then the result is stored as a new case. Finally the metadata is
			// attached under the returned id.
			var document = CreatePayload(payload);
			var elsterDataXml = SaveDataProviderToTaxCaseXml(document, out lastError, out lastErrorMessage);
			var trimmedGuid = Save(elsterDataXml);
			SaveMetadata(trimmedGuid, metadata);

			// Recording the id makes every later Send rewrite this case's data provider through
			// UpdateDataProvider.
			_taxCaseGlobalIds.Add(trimmedGuid);

			return trimmedGuid;
		}

		/// <summary>
		/// Leitet die Datenübermittlung an ELSTER ein. (Mehrere Fälle)
		/// </summary>
		/// <param name="parentWindowHandle">Der Fensterhandle von Ihrem Dialog.</param>
		/// <param name="globalId">
		///     GlobalId des Firmendatensatzes, in DB "FA.LstbMandant.MD_GlobalID" (C#-String: "[...]LastUsedGlobalId")
		///     Einfrieren in einer Variablen ist erforderlich, da der Übergabeparameter während der Ausführung überschreiben werden kann
		/// </param>
		public void Send(IntPtr parentWindowHandle, Guid globalId)
		{
			CheckPreparedAndThrow();
			// The certificate check runs only while ContextHelpActivationState is set. Both
			// cancellation paths before the wizard throw with code -8.
			if (ContextHelpActivationState)
			{
				if (IsBlockedByCertificateEngel(parentWindowHandle, ElsterDataServer))
				{
					throw new Lannetra.Components.Elster.DbUtilities.ElsterException("Elster Übertragung wurde abgebrochen", -8);
				}
			}

            if (!Lannetra.Components.ElsterUiLibrary.ElsterTaskDialogs.UserDidReadEricDataProtectionNote(Control.FromHandle(parentWindowHandle)))
            {
                throw new Lannetra.Components.Elster.DbUtilities.ElsterException("Elster Übertragung wurde abgebrochen", -8);
            }


            // Without any AddNew on this instance, the passed id becomes the only tracked case, so
            // UpdateDataProvider still has a case to update.
            if (_taxCaseGlobalIds.Count == 0)
			{
				_taxCaseGlobalIds.Add(globalId);
			}

			RefreshProgramRightsAndTaxType(PgmName, FirmaId, globalId);
			GetMandantDataIfMissing(globalId);

			string data;
			// If the stored Data is an ELStAM change list fetch for the employer tax number, the
			// wizard is skipped by switching to silent mode. Non-empty Data that is not
			// well-formed XML makes XElement.Parse throw.
			ElsterDataServer.GetField(globalId.ToString(), "Data", out data);
			if (!string.IsNullOrEmpty(data))
			{
				var dataXml = XElement.Parse(data);
				if (dataXml != null)
				{
					if (Lannetra.Components.ElsterInternals.SendCaseSpecifica.IsElstamAenderungsListenAbholungZurArbeitgebersteuernummer(dataXml))
					{
						_bSilent = true;
					}
				}
			}

			var dialogResult = _bSilent ? DialogResult.OK : RunWizard(parentWindowHandle);

			UpdateDataProvider();

			if (!_bSilent) _bSilent = true;

			// OK applies the scale options and continues to transmission. Yes shows the success
			// dialog and returns without enqueuing anything. Every other result throws with code
			// -1.
			switch (dialogResult)
			{
				case DialogResult.OK:
					// The config option is changed first, then the single option. Each change is
					// checked before the next call overwrites the shared error fields.
					ChangeScaleOption(ElsdatScaleOptionConfig, false, out _lastErrorCode, out _lastErrorMessage);
					HandleLastError();
					ChangeScaleOption(ElsdatScaleOptionSingle, out _lastErrorCode, out _lastErrorMessage);
					HandleLastError();
					break;
				case DialogResult.Yes:
					Lannetra.Components.ElsterUiLibrary.ElsterTaskDialogs.ShowTaxCaseOutputSuccessTaskDialog(parentWindowHandle, TextSuccess, "ELSTER Versand", "Prüfung Versanddaten");
					return;
				case DialogResult.Ignore:
				case DialogResult.Cancel:
				case DialogResult.Abort:
				case DialogResult.Retry:
				default:
					throw new Lannetra.Components.Elster.DbUtilities.ElsterException("Elster Übertragung wurde abgebrochen", -1);
			}
			// Only this id is enqueued and transmitted, even though UpdateDataProvider above
			// rewrote every tracked case.
			Enqueue(globalId);
			RunElster(parentWindowHandle, globalId);
			GetGeneralDataProviderFields();
		}

		/// <summary>
		/// Leitet die Datenübermittlung an ELSTER ein. (Mehrere Fälle)
		/// </summary>
		/// <param name="parentWindowHandle">Der Fensterhandle von Ihrem Dialog.</param>
		/// <param name="globalIds">
		///     GlobalId des Angestelltendatensatzes, in DB "FA.LstbMnemo.AN_GlobalID" (C#-String: "[...]LastProcessedGlobalId")
		///     Einfrieren in einer Variablen ist erforderlich, da der Übergabeparameter während der Ausführung überschreiben werden kann
		///     globaIds.Count ist bei ElstAm Datensätzen stets 1 Item!
		/// </param>
		public void Send(IntPtr parentWindowHandle, IList<Guid> globalIds)
		{
			CheckPreparedAndThrow();

			// A null or empty list throws before any dialog. Unlike the single-id overload, this
			// one adds no ids to the tracked list and does not refresh program rights or mandant
			// data. It also does not inspect the stored Data for silent mode.
			if (globalIds == null || !globalIds.Any())
			{
				throw new ArgumentException();
			}

			if (ContextHelpActivationState)
			{
				if (IsBlockedByCertificateEngel(parentWindowHandle, ElsterDataServer))
				{
					throw new Lannetra.Components.Elster.DbUtilities.ElsterException("Elster Übertragung wurde abgebrochen", -8);
				}
			}

            if (!Lannetra.Components.ElsterUiLibrary.ElsterTaskDialogs.UserDidReadEricDataProtectionNote(Control.FromHandle(parentWindowHandle)))
            {
                throw new Lannetra.Components.Elster.DbUtilities.ElsterException("Elster Übertragung wurde abgebrochen", -8);
            }

            var dialogResult = _bSilent ? DialogResult.OK : RunWizard(parentWindowHandle);

			UpdateDataProvider();

			if (!_bSilent) _bSilent = true;

			switch (dialogResult)
			{
				case DialogResult.OK:
					ChangeScaleOption(ElsdatScaleOptionConfig, false, out _lastErrorCode, out _lastErrorMessage);
					HandleLastError();
					ChangeScaleOption(ElsdatScaleOptionSingle, out _lastErrorCode, out _lastErrorMessage);
					HandleLastError();
					break;
				case DialogResult.Yes:
					Lannetra.Components.ElsterUiLibrary.ElsterTaskDialogs.ShowTaxCaseOutputSuccessTaskDialog(parentWindowHandle, TextSuccess, "ELSTER Versand", "Prüfung Versanddaten");
					return;
				case DialogResult.Ignore:
				case DialogResult.Cancel:
				case DialogResult.Abort:
				case DialogResult.Retry:
				default:
					throw new Lannetra.Components.Elster.DbUtilities.ElsterException("Elster Übertragung wurde abgebrochen", -1);
			}
			// Only the first id of the list is enqueued and transmitted; any further ids are not
			// used here.
			Enqueue(globalIds.First());
			RunElster(parentWindowHandle, globalIds.First());
			GetGeneralDataProviderFields();
		}

		/// <summary>
		/// Erstellt eine neue <see cref="TaxCaseInfo"/>-Instanz.
		/// </summary>
		/// <param name="globalId">Die Global-Id des <see cref="TaxCaseInfo"/>-Objektes.</param>
		/// <returns>Die neue <see cref="TaxCaseInfo"/>-Instanz.</returns>
		public TaxCaseInfo CreateInfo(Guid globalId)
		{
			// Defaults to namespace version V11.
			return CreateInfo(globalId, Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion.V11);
		}

		/// <summary>
		/// Erstellt eine neue <see cref="TaxCaseInfo"/>-Instanz.
		/// </summary>
		/// <param name="globalId">Die Global-Id des <see cref="TaxCaseInfo"/>-Objektes.</param>
		/// <param name="namespaceVersion">Die zu nutzende Namespace-Version.</param>
		/// <returns>Die neue <see cref="TaxCaseInfo"/>-Instanz.</returns>
		public TaxCaseInfo CreateInfo(Guid globalId, Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
		{
			// The info holds the current shared MagpieDataServer20 instance only weakly and reads
			// through it on every property access.
			return new TaxCaseInfo(Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance, namespaceVersion) { GlobalId = globalId };
		}


		/// <summary>
		/// Methode zur Bestätigung der vom Adaptor angezeigten Änderungsliste / Fehlerliste (Einzelfall). Wird der Dialog unterdrückt kann auf die Bestätigung verzichtet werden.
		/// </summary>
		public void Confirm(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType taxType, Guid globalId)
		{
			// The suppression check runs before argument validation, so while suppressed any
			// taxType is accepted and nothing happens.
			if (IsElstamModificationListConfirmationSupressed()) return;
			if (taxType != Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType.ElstamModificationList)
			{
				throw new ArgumentException();
			}
			RefreshProgramRightsAndTaxType(PgmName, FirmaId, globalId);
			GetMandantDataIfMissing(globalId);
			Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode lastError = default(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode);
			string lastErrortext = null;
			string dateDelivered;
			Lannetra.Components.Elster.DataServer.IDataServer dataServer = Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance;
			// Confirmation is done locally: the delivery date is read and the case becomes the
			// list of send cases. Its status is then set to ConfirmError with that same date, and
			// RunElster transmits with no explicit ids.
			dataServer.GetField(globalId.ToString(), "DateDelivered", out dateDelivered);
			dataServer.SetListOfSendCases(globalId.ToString());
			dataServer.SetStatus(globalId.ToString(), Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.ConfirmError, dateDelivered, ref lastError, ref lastErrortext);
			RunElster(IntPtr.Zero);
		}

		/// <summary>
		/// Methode zur Bestätigung der vom Adaptor angezeigten Änderungsliste / Fehlerliste (Einzelfall). Wird der Dialog unterdrückt kann auf die Bestätigung verzichtet werden.
		/// </summary>
		/// <param name="taxType">ElstAm</param>
		/// <param name="globalIds">
		///     GlobalId des Angestelltendatensatzes, wenn vorhanden, sonst neue GUID.
		///     globaIds.Count ist bei ElstAm Datensätzen stets 1 Item!
		/// </param>
		public void Confirm(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType taxType, IList<Guid> globalIds)
		{
			if (IsElstamModificationListConfirmationSupressed()) return;

			// Also, must not be null, must contain one item, must be ElstAm.
			if (globalIds == null || !globalIds.Any() || globalIds.Count > 1 || taxType != Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType.ElstamModificationList)
			{
				throw new ArgumentException();
			}

			// Versand der Listenbestätigung (Einzelfall) in Elster simulieren
			Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode lastError = default(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode);
			string lastErrortext = null;
			string dateDelivered;
			// Unlike the single-id overload, program rights and mandant data are not refreshed
			// before the status change.
			Lannetra.Components.Elster.DataServer.IDataServer dataServer = Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance;
			dataServer.GetField(globalIds.First().ToString(), "DateDelivered", out dateDelivered);
			dataServer.SetListOfSendCases(globalIds.First().ToString());
			dataServer.SetStatus(globalIds.First().ToString(), Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs.ConfirmError, dateDelivered, ref lastError, ref lastErrortext);
			RunElster(IntPtr.Zero);
		}

		private static void Enqueue(Guid globalId)
		{
			// Wraps the single id in a one-element array for the shared data server.
			Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance.EnqueueTaxCases(new[] { globalId });
		}
		private void RunElster(IntPtr parentWindow, params Guid[] globalIds)
		{
			// A result of 0 returns at once only when IsSingleTaxCaseSended confirms the case went
			// out; otherwise the result goes through the checks below.
			var result = TransmitElstam(parentWindow, _elsterController, globalIds);
			if (result == 0)
			{
				if (IsSingleTaxCaseSended()) return;
			}
			// With the config scale option set, the incomplete-ELStAM text is shown in a message
			// box when both AppId and DataPath are non-empty, and otherwise thrown with code -9.
			// After the message box, the result checks below still apply.
			if (IsXmlScaleOptionSet(ElsdatScaleOptionConfig))
			{
                if (!string.IsNullOrEmpty(AppId) && !string.IsNullOrEmpty(DataPath))
                    MessageBox.Show(TextIncompleteElstam);
                else
				    throw new Lannetra.Components.Elster.DbUtilities.ElsterException(
					TextIncompleteElstam, -9);
			}
			else if (!Lannetra.Components.ElsterUtilities.Options.IsLoggingRegKeySet)
			{
				// Without the logging option, a 0 result that did not count as sent gets exactly
				// one more transmission attempt, checked below. With the option set, a 0 result
				// ends without exception.
				if (result == 0) result = TransmitElstam(parentWindow, _elsterController, globalIds);
			}
			// A negative result becomes the exception code unchanged.
			if (result < 0)
			{
				throw new Lannetra.Components.Elster.DbUtilities.ElsterException(
					"Elster Übertragung wurde abgebrochen", result);
			}
			else if (result > 0)
			{
				// These two result values map to code -1. Any other positive result is negated;
				// for example, 42 becomes -42.
				if (result == 610101210 || result == 510005200)
				{
					throw new Lannetra.Components.Elster.DbUtilities.ElsterException(
						"Elster Übertragung ist fehlerhaft", -1);
				}
				else
				{
					throw new Lannetra.Components.Elster.DbUtilities.ElsterException(
						"Elster Übertragung ist fehlerhaft", result * -1);
				}
			}
		}

		private void HandleLastError()
		{
			// NoError is the only value that passes. The message carries the enum name of the
			// failing code.
			if (_lastErrorCode != Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode.NoError)
			{
				throw new InvalidOperationException(_lastErrorMessage + " (Error: " + _lastErrorCode.ToString() + ")");
			}
		}

		private void CheckPreparedAndThrow()
		{
			if (!_prepared)
			{
				throw new InvalidOperationException();
			}
		}

		private void UpdateDataProvider()
		{
			// General fields are saved and checked first. Within the loop, the check after the
			// payload update still tests the SaveDataProviderToTaxCase result, because that update
			// keeps its errors in its own local variables.
			SaveGeneralDataProviderFields(out _lastErrorCode, out _lastErrorMessage);
			HandleLastError();
			foreach (var taxCaseGlobalId in TaxCaseGlobalIds)
			{
				SaveDataProviderToTaxCase(taxCaseGlobalId.ToString(), out _lastErrorCode, out _lastErrorMessage);
				UpdateDataProviderInPayloadInTaxCaseDatabaseRecord(taxCaseGlobalId.ToString());
				HandleLastError();
			}
			HandleLastError();
		}

		// adds the <DataProvider> node to the data xml
		private void UpdateDataProviderInPayloadInTaxCaseDatabaseRecord(string taxCaseGlobalId)
		{
		    Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode lastError;
		    string lastErrorMessage;
            string data;
			Lannetra.Components.Elster.DataServer.IDataServer dataServer = Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance;
			// Reads the stored Data, writes the data provider into it and saves the result back as
			// InnerXml. Empty or malformed Data makes LoadXml throw an XmlException.
			dataServer.GetField(taxCaseGlobalId, "Data", out data);
			var dataXml = new XmlDocument();
			dataXml.LoadXml(data);
			var elsterDataXml = SaveDataProviderToTaxCaseXml(dataXml, out lastError, out lastErrorMessage);
		    dataServer.SetSingleTaxDataField(taxCaseGlobalId, "Data", elsterDataXml.InnerXml, ref lastError, ref lastErrorMessage);
        }

		private XmlDocument CreateClient(string client)
		{
			var clientDoc = new XmlDocument();
			// Malformed client text throws in LoadXml before SetApplicationFlags runs.
			clientDoc.LoadXml(client);
			SetApplicationFlags(clientDoc, out _lastErrorCode, out _lastErrorMessage);
			HandleLastError();
			return clientDoc;
		}

		private XmlDocument CreatePayload(string payload)
		{
			var document = new XmlDocument();
			document.LoadXml(payload);
			// Needs _clientDocument from Prepare. The processed document returned here, not the
			// freshly parsed one, is what AddNew stores.
			var result = ProcessDataXmlForSerialization(_clientDocument, document, out _lastErrorCode, out _lastErrorMessage);
			HandleLastError();
			return result;
		}

		private Guid Save(XmlNode payload)
		{
			string result = null;
			Lannetra.Components.Elster.DataServer.IDataServer dataServer = Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance;
			// A Create with an empty id makes the server fill result with XML carrying the new id.
			// That XML is used as the key for SaveDataProviderToTaxCase and is then reduced to a
			// Guid, and the Guid constructor throws FormatException if the extracted text is not a
			// GUID.
			dataServer.SetData(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.DataProviderActionType.Create, string.Empty, ref result, string.Empty, payload.InnerXml, ref _lastErrorCode, ref _lastErrorMessage);
			HandleLastError();
			SaveDataProviderToTaxCase(result, out _lastErrorCode, out _lastErrorMessage);
			HandleLastError();
			return new Guid(GetGuidFromGuidXml(result));
		}

		private void SaveMetadata(Guid taxCase, string metadata)
		{
			// Stores the metadata text unchanged as the case's Employees field.
			ElsterDataServer.SetSingleTaxDataField(taxCase.ToString(), "Employees", metadata, ref _lastErrorCode, ref _lastErrorMessage);
		}

		private string ApplicationId
		{
			get
			{
				// Takes the first AppId element anywhere in the client. A missing element throws,
				// and empty text is returned as an empty string.
				var node = _clientDocument.SelectSingleNode("//AppId");
				if (node != null)
					return node.InnerText;
				else
					throw new InvalidOperationException();
			}
		}

		private string Path
		{
			get
			{
				// The element read is DataPath, not Path. An empty value falls back to a
				// lowercased option path: the TallatixPro data path when ApplicationId is empty,
				// else ElsterDataDir. The getter runs on every access, and each result goes
				// through EnsureValidProtocolPath.
				var node = _clientDocument.SelectSingleNode("//DataPath");
				if (node == null)
					throw new InvalidOperationException();
				var path = node.InnerText;
				if (string.IsNullOrEmpty(path))
				{
					if (string.IsNullOrEmpty(ApplicationId))
					{
						path = Lannetra.Components.ElsterUtilities.Options.TallatixProProductsDataPath.ToLower();
					}
					else
					{
						path = Lannetra.Components.ElsterUtilities.Options.ElsterDataDir.ToLower();
					}
				}
                Lannetra.Components.ElsterUtilities.Helper.EnsureValidProtocolPath(path);
                return path;
			}
		}

		private string PgmName
		{
			get
			{
				// Same lookup rule as ApplicationId, and FirmaId below follows it too.
				var node = _clientDocument.SelectSingleNode("//PgmName");
				if (node != null)
					return node.InnerText;
				else
					throw new InvalidOperationException();
			}
		}

		private string FirmaId
		{
			get
			{
				var node = _clientDocument.SelectSingleNode("//FirmaId");
				if (node != null)
					return node.InnerText;
				else
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Releases all resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to releases only unmanaged resources.</param>
		[SuppressMessage("Microsoft.Globalization", "CA1303:Ressourcen nicht als Parameter an CultureInfo-Member übergeben")]
		protected virtual void Dispose(bool disposing)
		{
			// Second and later calls do nothing. Disposing releases the process-wide
			// MagpieDataServer20 instance, which TaxCaseInfo objects also read through.
			if (_disposed) return;
			if (disposing)
			{
				if (Lannetra.Components.Elster.DataServer.MagpieDataServer20.Instance != null)
				{
					Lannetra.Components.Elster.DataServer.MagpieDataServer20.ReleaseInstance();
				}
                
				if (_elsterController != null)
				{
					_elsterController.Dispose();
				}
				if (PagedMemoryMapped != null)
				{
					PagedMemoryMapped.Dispose();
					PagedMemoryMapped = null;
				}
			}
			_disposed = true;
			// The trace line is written on the first call whether or not disposing is true.
			Log.Trace(CultureInfo.CurrentCulture, "ElsterApplicationAdapter.Dispose(): End");
		}
	}
	/// <summary>
	/// Read-only view of one stored case. Each property queries the server again, so values reflect
	/// the current stored state.
	/// </summary>
	public class TaxCaseInfo
	{
		/// <summary>
		/// Held weakly so the info does not keep the data server alive. Once the server has been
		/// collected, Status and the field properties throw ObjectDisposedException.
		/// </summary>
		private readonly WeakReference _dataServer;
		private readonly Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion _namespaceVersion;
		internal TaxCaseInfo(Lannetra.Components.Elster.DataServer.IDataServer dataServer)
			: this(dataServer, Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion.V11)
		{
		}

		internal TaxCaseInfo(Lannetra.Components.Elster.DataServer.IDataServer dataServer, Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
		{
			_dataServer = new WeakReference(dataServer);
			_namespaceVersion = namespaceVersion;
		}

		/// <summary>
		/// Every lookup uses the string form of this id.
		/// </summary>
		public Guid GlobalId { get; set; }

		public Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs Status
		{
			get
			{
				Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs statusId = default(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs);
				string statusText = null;
				if (!_dataServer.IsAlive)
					throw new ObjectDisposedException("_dataServer");
				var ds = (Lannetra.Components.Elster.DataServer.IDataServer)_dataServer.Target;
				ds.GetStatus(GlobalId.ToString(), out statusId, out statusText);
				return statusId;
			}
		}

		public string TransferTicket
		{
			get
			{
				return GetFieldValue("TransferTicket");
			}
		}

		public string PayloadTicket
		{
			get
			{
				// Reads the field named NutzdatenTicket.
				return GetFieldValue("NutzdatenTicket");
			}
		}

		public string Protocol
		{
			get
			{
				var result = GetFieldValue("Protocol");
				// Unknown namespace versions are normalized with the V01 routine; every other
				// version, V11 included, goes through V11.
				return _namespaceVersion == Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion.Unknown ? Lannetra.Components.ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01(result) : Lannetra.Components.ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11(result);
			}
		}

		public string Data
		{
			get
			{
				var result = GetFieldValue("Data");
				return _namespaceVersion == Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ElsterNamespaceVersion.Unknown ? Lannetra.Components.ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01(result) : Lannetra.Components.ElsterInternals.SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11(result);
			}
		}

		private string GetFieldValue(string fieldName)
		{
			if (!_dataServer.IsAlive)
				throw new ObjectDisposedException("_dataServer");
			var ds = (Lannetra.Components.Elster.DataServer.IDataServer)_dataServer.Target;
			string result;
			ds.GetField(GlobalId.ToString(), fieldName, out result);
			return result;
		}
	}
}
