/*
 * Exposes named settings of the native ERIC library as typed properties. Each constructor calls
 * EricInitialisiere with program and log paths, taken either from Helper or from the caller, so
 * the instance must be built before any property is used. Each property maps to one setting name
 * and goes through Get or Set. These call the native read or write and then either throw or only
 * log when the return code signals failure. Booleans travel as ja or nein and integers as text.
 * Dispose calls EricEinstellungAlleZuruecksetzen and then EricBeende, once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Lannetra.Components.EricWrapper.NativeBindings;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.EricWrapper
{
	/// <summary>
	/// Manages the Eric global settings.
	/// </summary>
	internal sealed class Settings : ISettings, IDisposable
	{
		#region Constants

		/// <summary>
		/// Syntaktische Selbstkonsistenz für Testvorgänge
		/// </summary>
		public const string BaseAllowTestIdName = @"basis.test_id_erlaubt";
		/// <summary>
		/// Ausführliche Logdatei anlegen
		/// </summary>
		public const string LogDetailedName = @"log.detailed";
		public const string HttpProxyHostName = @"http.proxy_host";
		public const string HttpProxyPortName = @"http.proxy_port";
		public const string HttpProxyUserNameName = @"http.proxy_username";
		public const string HttpProxyPasswordName = @"http.proxy_password";
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Auth")]
		public const string HttpProxyAuthName = @"http.proxy_auth";
		public const string TransferConnectTimeoutName = @"transfer.connect_timeout";
		public const string TransferResponseTimeoutName = @"transfer.response_timeout";
		public const string TransferUseDoiName = @"transfer.netz.doi";
		///<summary>
		///Maximale Anzahl Prüfhinweise, die beim Prüfen von XML-Dokumenten gemacht werden
		///</summary>
		public const string ValidationMaxValidationErrorsName = @"validieren.fehler_max";

		/// <summary>
		/// Text values used for boolean settings. Reading compares the lower-cased setting with ja,
		/// so any other text, including nein, reads as false.
		/// </summary>
		private const string Yes = @"ja";
		private const string No = @"nein";

		#endregion

		#region Constructors

		internal Settings(IEricNativeBindings eric)
		{
			_eric = eric;
			_eric.EricInitialisiere(Helper.GetElsterProgPath(), Helper.GetElsterLogPath());
		}

		internal Settings(IEricNativeBindings eric, string progPath, string logPath)
		{
			_eric = eric;
			_eric.EricInitialisiere(progPath, logPath);
		}

		#endregion

		#region Properties

		private readonly IEricNativeBindings _eric;

		public bool BaseAllowTestId
		{
			get { return (Get(BaseAllowTestIdName).ToLower(CultureInfo.CurrentCulture) == Yes); }
			set { Set(BaseAllowTestIdName, value ? Yes : No); }
		}

		public bool LogDetailed
		{
			// Read without throwing: a failed read is only logged, and the comparison then runs on
			// the text the native call returned.
			get { return (Get(LogDetailedName, false).ToLower(CultureInfo.InvariantCulture) == Yes); }
			set { Set(LogDetailedName, value ? Yes : No, false); }
		}

		/// <summary>
		/// The four proxy properties use the logging variants, so a rejected value does not stop
		/// the caller; HttpProxyAuth below throws instead.
		/// </summary>
		public string HttpProxyHost
		{
			get { return Get(HttpProxyHostName, false); }
			set { Set(HttpProxyHostName, value, false); }
		}

		public string HttpProxyPort
		{
			get { return Get(HttpProxyPortName, false); }
			set { Set(HttpProxyPortName, value, false); }
		}

		public string HttpProxyUserName
		{
			get { return Get(HttpProxyUserNameName, false); }
			set { Set(HttpProxyUserNameName, value, false); }
		}

		public string HttpProxyPassword
		{
			get { return Get(HttpProxyPasswordName, false); }
			set { Set(HttpProxyPasswordName, value, false); }
		}

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Auth")]
		public string HttpProxyAuth
		{
			get { return Get(HttpProxyAuthName); }
			set { Set(HttpProxyAuthName, value); }
		}

		public int TransferConnectTimeout
		{
			// Parsed with the current culture. For example, "30" reads as 30, a null value as 0,
			// and non-numeric text throws FormatException.
			get { return Convert.ToInt32(Get(TransferConnectTimeoutName), CultureInfo.CurrentCulture); }
			set { Set(TransferConnectTimeoutName, Convert.ToString(value, CultureInfo.CurrentCulture)); }
		}

		public int TransferResponseTimeout
		{
			get { return Convert.ToInt32(Get(TransferResponseTimeoutName), CultureInfo.CurrentCulture); }
			set { Set(TransferResponseTimeoutName, Convert.ToString(value, CultureInfo.CurrentCulture)); }
		}

		public bool TransferUseDoi
		{
			get { return (Get(TransferUseDoiName).ToLower(CultureInfo.CurrentCulture) == Yes); }
			set { Set(TransferUseDoiName, value ? Yes : No); }
		}

		public int ValidationMaxValidationErrors
		{
			get { return Convert.ToInt32(Get(ValidationMaxValidationErrorsName), CultureInfo.CurrentCulture); }
			set { Set(ValidationMaxValidationErrorsName, Convert.ToString(value, CultureInfo.CurrentCulture)); }
		}

		#endregion

		#region Methods

		private void Set(string name, string value, bool throwIfError = true)
		{
			var rc = _eric.EricEinstellungSetzen(name, value);
			// Masks only the proxy password in the error text; every other value, including the
			// proxy user name, appears as given.
			var shownValue = name == HttpProxyPasswordName ? "***" : value;
			if (throwIfError)
			{
				ErrorHandler.ThrowIfError(_eric, rc, "Cannot set '" + name + "' to '" + shownValue + "'.");
			}
			else
			{
				ErrorHandler.LogIfError(_eric, rc, "Cannot set '" + name + "' to '" + shownValue + "'.");
			}
		}

		/// <summary>
		/// The out value comes from the native call even when the return code signals an error.
		/// With throwIfError false, the caller receives whatever that call produced.
		/// </summary>
		private string Get(string name, bool throwIfError = true)
		{
			string value;
			var rc = _eric.EricEinstellungLesen(name, out value);
			if (throwIfError)
			{
				ErrorHandler.ThrowIfError(_eric, rc, "Cannot get value for '" + name + "'.");
			}
			else
			{
				ErrorHandler.LogIfError(_eric, rc, "Cannot get value for '" + name + "'.");
			}
			return value;
		}
		#endregion

		#region IDisposable Members

		private bool _disposed;
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		public void Dispose()
		{
			// This guard makes a second Dispose a no-op, so the native shutdown runs at most once.
			if (_disposed)
				return;

			// Settings are reset before EricBeende. Failures of either call are logged, not
			// thrown, so Dispose always completes.
			if (_eric.EricEinstellungAlleZuruecksetzen() != 0)
				Log.Info("Settings.Dispose Fehler bei EricEinstellungAlleZuruecksetzen");

			if (_eric.EricBeende() != 0)
				Log.Info("Settings.Dispose Fehler bei EricBeende");

			// Marked disposed even after failed native calls, so those calls are not retried.
			_disposed = true;
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
