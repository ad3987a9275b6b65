/*
 * Builds a usage report for a transmission and posts it as a form to a web endpoint. Every public
 * property carrying the private InfoIdFieldAttribute becomes one name/value pair: the attribute
 * supplies the field name, and InfoIdTypeConverter turns the value into text. GetWebClientPostData
 * joins the pairs into a form-urlencoded body, and Send uploads that body asynchronously to the
 * staging or production address. Several getters read live state rather than stored values, such
 * as Options, the Windows version and the statistics file. For that reason the pairs are gathered
 * once per Send and reused for both the post and the log.
 */
namespace Lannetra.Components.Elster.Transmission
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Text;
	using GlobalHelper;
	using VALVAVEL.Core.Diagnostics.LoggingV4;
	using Microsoft.Win32;
	using TransmissionInterfaces;
	using ElsterUtilities;

	/// <summary>
	/// Send information about somethings that has happened (in Elster context).
	/// </summary>
	public class InfoId : IInfoId
	{
		// The addresses are settings; without one the upload fails to start and nothing is posted.
		private static string InfoIdHttpsUrlStaging => Options.InfoIdUrlStaging;
		private static string InfoIdHttpsUrl => Options.InfoIdUrl;

		#region implementation of IInfoId

		/// <summary>
		///  Elster version.
		/// </summary>
		[InfoIdFieldAttribute("v")]
		public Version ElsterVersion
		{
			get { return Helper.ElsterVersion; }
		}

		/// <summary>
		/// Program id from client.
		/// </summary>
		[InfoIdFieldAttribute("pid")]
		public string ProgramId { get; set; }

		/// <summary>
		/// Program version from client.
		/// </summary>
		[InfoIdFieldAttribute("ver")]
		public Version ProgramVersion { get; set; }

		/// <summary>
		/// Type of send case.
		/// </summary>
		[InfoIdFieldAttribute("tid")]
		public SendCaseType SendCaseType { get; set; }

		/// <summary>
		/// The name of the used certificate.
		/// </summary>
		[InfoIdFieldAttribute("cid")]
		public string CertificateId { get; set; }

		/// <summary>
		/// OS version.
		/// </summary>
		[InfoIdFieldAttribute("bid")]
		public string OS
		{
			get { return GetOsVersionInfo(); }
		}

		/// <summary>
		/// The error code.
		/// </summary>
		[InfoIdFieldAttribute("last_error")]
		public string ErrorCode { get; set; }

		/// <summary>
		/// User id.
		/// </summary>
		[InfoIdFieldAttribute("guid")]
		public Guid UserId
		{
			get { return Options.ElsterId; }
		}

		/// <summary>
		/// Offline counter.
		/// </summary>
		[InfoIdFieldAttribute("off")]
		public int OfflineCounter
		{
			get { return Options.SdbCount; }
		}

		/// <summary>
		/// Information about the taxable period.
		/// </summary>
		[InfoIdFieldAttribute("vz")]
		public string TaxablePeriodInfo { get; set; }

		/// <summary>
		/// Number of employees.
		/// </summary>
		[InfoIdFieldAttribute("azma")]
		public int? NumberOfEmployees { get; set; }

		/// <summary>
		/// Secondary error code from databox sending protocol.
		/// </summary>
		[InfoIdFieldAttribute("ecsub")]
		public string ErrorSubCode { get; set; }

		/// <summary>
		/// Raw output text from ERiC.
		/// </summary>
		[InfoIdFieldAttribute("ftext")]
		public string ErrorOutput { get; set; }

		/// <summary>
		/// The content of ERiC log file.
		/// </summary>
		[InfoIdFieldAttribute("eric")]
		public string EricLog { get; set; }

		/// <summary>
		/// The material number, if applicable.
		/// </summary>
		[InfoIdFieldAttribute("matnr")]
		public string MaterialNumber { get; set; }

		/// <summary>
		/// Id of the company that was transmitted.
		/// </summary>
		[InfoIdFieldAttribute("cguid")]
		public Guid CompanyId { get; set; }

		/// <summary>
		/// Public key of the transmitted company.
		/// </summary>
		[InfoIdFieldAttribute("pkey")]
		public string PublicKey { get; set; }

		/// <summary>
		/// The type of transmission (outbox vs. direct).
		/// </summary>
		[InfoIdFieldAttribute("sart")]
		public TransmissionType TransmissionType { get; set; }

		/// <summary>
		/// Information about the federal state of the transmitted company.
		/// </summary>
		[InfoIdFieldAttribute("bula")]
		public string FederalState { get; set; }

		/// <summary>
		/// The interface usede to load the company data.
		/// </summary>
		[InfoIdFieldAttribute("engine")]
		public string Engine
		{
			get
			{
				string name = Options.TallatixProEngineName;
				// Only the two listed engine names are reported; any other name, including null,
				// becomes an empty string.
				return name == "LXDBEZ" || name == "LXDBSRV"
					? name
					: string.Empty;
			}
		}

		/// <summary>
		/// XBRL taxonomie version.
		/// </summary>
		[InfoIdFieldAttribute("taxonomie")]
		public string Taxonomy { get; set; }

		/// <summary>
		/// Returned xml from check method.
		/// </summary>
		[InfoIdFieldAttribute("check_return")]
		public string CheckXml { get; set; }

		/// <summary>
		/// Current guid as written in odf.
		/// </summary>
		[InfoIdFieldAttribute("send_guid")]
		public Guid SendingGuid { get; set; }

		/// <summary>
		/// Can be used to distriguish test or productive sendings.
		/// </summary>
		[InfoIdFieldAttribute("test")]
		public bool IsTestSending { get; private set; }

		/// <summary>
		/// Firebird transfer ticket number (from ERiC).
		/// </summary>
		[InfoIdFieldAttribute("tticket")]
		public string TransferTicket { get; set; }

		/// <summary>
		/// Content of ELSTER suggestions control evaluation.
		/// </summary>
		[InfoIdFieldAttribute("eval")]
		public string ElsterControlEvaluation
		{
			get
			{
				// Reading this getter has a side effect. When the loaded statistics say a sending
				// is necessary, it takes their output and then calls Reset before returning.
				Statistics statistics = Statistics.Load();
				if (!statistics.SendingNecessary)
				{
					// A null result reaches the converter and is sent as an empty value under
					// "eval".
					return null;
				}

				string evaluation = statistics.StatisticsOutput;
				statistics.Reset();

				return evaluation;
			}
		}

		/// <summary>
		/// Dialog type
		/// </summary>
		[InfoIdFieldAttribute("ui_2018")]
		public string DialogType
		{
			get { return "n"; }
		}

		/// <summary>
		/// Selected data provider
		/// </summary>
		[InfoIdFieldAttribute("other_dp")]
		public DataProviderType SelectedDataProvider { get; set; }

		/// <summary>
		/// Echo position
		/// </summary> 
		[InfoIdFieldAttribute("cln")]
		public string EchoPosition
		{
			get { return Options.EchoPosition; }
		}

		/// <summary>
		/// Comment
		/// </summary>
		[InfoIdFieldAttribute("cmt")]
		public string Comment { get; set; }

		#endregion

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Initializes a new instance of the <see cref="InfoId"/> class.
		/// </summary>
		/// <param name="isTestSending">if set to <c>true</c> then it is a test sending.</param>
		public InfoId(bool isTestSending)
		{
			// This constructor is the only place IsTestSending is set. The converter sends it as
			// "1" or "0".
			IsTestSending = isTestSending;
		}

		/// <summary>
		/// Sends this instance asynchronously.
		/// </summary>
		public void Send()
		{
			using (WebClient client = new WebClient())
			{
				// ToList reads every property exactly once. The side-effecting getters therefore
				// run once, and the same values are both posted and logged.
				List<Tuple<string, string>> infoIdEntries = GetInfoIdValues(this).ToList();
				bool success = Send(client, infoIdEntries);

				// Success here means only that the upload was started without a caught exception.
				// No server response is awaited before the counter is reset and the values are
				// logged.
				if (success)
				{
					Options.OfflineCounter = 0;
					Log.Debug(CultureInfo.InvariantCulture, "InfoId: {0}", GetInfoIdLogString(infoIdEntries));
				}
			}
		}

        /// <summary>
		/// Sends the specified info id entries.
		/// </summary>
		/// <param name="client">The Web client.</param>
		/// <param name="infoIdValues">The info id entries.</param>
		/// <returns>False if starting the upload has failed</returns>
		private static bool Send(WebClient client, IEnumerable<Tuple<string, string>> infoIdValues)
		{
			bool success;

			// The header is added before the try block, so it is on the client whichever branch
			// follows.
			client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");

			try
			{
				// The joined body is encoded as UTF-8 bytes. Its text is already URL-encoded by
				// GetWebClientPostData.
				byte[] postValues = new UTF8Encoding().GetBytes(GetWebClientPostData(infoIdValues));
				Network.SetSecurityProtocol(false);
				Security.CheckTls12SystemSettings(false);
				// The staging address is used when Options.TestmerkerActivated is set, otherwise
				// the production one. A null setting makes the Uri constructor throw
				// ArgumentNullException, which is caught below.
				client.UploadDataAsync(
					new Uri(Options.TestmerkerActivated
								? InfoIdHttpsUrlStaging
								: InfoIdHttpsUrl), postValues);
				success = true;
			}
			catch (WebException exception)
			{
                // Only WebException and ArgumentNullException are logged and turned into false;
                // any other exception leaves the method.
                Log.Warn(exception.ToString());
				success = false;
			}
			catch (ArgumentNullException exception)
			{
                Log.Warn(exception.ToString());
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Marks a property for sending and gives its form field name. GetInfoIdValues reads it
		/// without inheritance.
		/// </summary>
		private sealed class InfoIdFieldAttribute : Attribute
		{
			public InfoIdFieldAttribute(string name)
			{
				Name = name;
			}

			public string Name { get; private set; }
		}

		#region Name-VALUE string

		[SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
		private static IEnumerable<Tuple<string, string>> GetInfoIdValues(InfoId infoId)
		{
			InfoIdTypeConverter converter = new InfoIdTypeConverter();
			var namesAndValues = typeof(InfoId).GetProperties()
				.Select(propertyInfo => new
				{
					propertyInfo = propertyInfo,
					attributes = propertyInfo.GetCustomAttributes(typeof(InfoIdFieldAttribute), false)
				})
				.Where(a => a.attributes.Length == 1)
				.Select(a => new {a.propertyInfo, attributeName = ((InfoIdFieldAttribute) a.attributes[0]).Name})
				.Select(a => new {a.attributeName, value = a.propertyInfo.GetValue(infoId, new object[] {})})
				.Select(a => new {name = a.attributeName, a.value});

			foreach (var nameAndValue in namesAndValues)
			{
				if (nameAndValue.name == "ver")
				{
					converter.SetVersionFormat("{0}.{1:00}.{2:00}.{3:0000}");
				}

				yield return Tuple.Create(nameAndValue.name, converter.ConvertToString(nameAndValue.value));
			}
		}

		/// <summary>
		/// Converts values to strings for the form. Non-string targets, and any value not handled
		/// here, go to the base TypeConverter; for a string target the base gives an empty string
		/// for null and ToString otherwise, as for Guid, int and string.
		/// </summary>
		private class InfoIdTypeConverter : TypeConverter
		{
			/// <summary>
			/// Starts as major.minor; GetInfoIdValues switches it once it reaches the "ver" field.
			/// </summary>
			private string _format = "{0}.{1:00}";

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType != typeof(string))
				{
					return base.ConvertTo(context, culture, value, destinationType);
				}

				// Booleans are sent as "1" and "0" instead of "True" and "False".
				if (value is bool)
				{
					return ((bool) value) ? "1" : "0";
				}

				Version version = value as Version;
				if (version != null)
				{
					// All four components are always passed, and the current format decides how
					// many of them appear.
					return string.Format(_format,
						version.Major, version.Minor, version.Build, version.Revision);
				}

				if (value is SendCaseType)
				{
					return SendCaseTypeToString((SendCaseType) value);
				}

				if (value is TransmissionType)
				{
					return TransmissionTypeToString((TransmissionType) value);
				}

				if (value is DataProviderType)
				{
					return DataProviderTypeToString((DataProviderType) value);
				}

				return base.ConvertTo(context, culture, value, destinationType);
			}

			public void SetVersionFormat(string format)
			{
				_format = format;
			}
		}

		/// <summary>
		/// Joins the pairs as name=value separated by '&amp;'. Example: ("pid", "a b") and ("test",
		/// "1") give "pid=a+b&amp;test=1". Names are appended unencoded.
		/// </summary>
		private static string GetWebClientPostData(IEnumerable<Tuple<string, string>> infoIdEntries)
		{
			string separator = string.Empty;
			string nameValueString = string.Empty;

			try
			{
				StringBuilder stringBuilder = new StringBuilder();
				foreach (Tuple<string, string> entry in infoIdEntries)
				{
					// Form-urlencoded, so the server reads back each value as it was, '+' and '%'
					// included.
					string encodedValue = WebUtility.UrlEncode(entry.Item2);

					stringBuilder.Append(separator);
					stringBuilder.Append(entry.Item1);
					stringBuilder.Append("=");
					stringBuilder.Append(encodedValue);
					// The separator is empty for the first pair only, so the body has no leading
					// '&'.
					separator = "&";
				}

				nameValueString = stringBuilder.ToString();
			}
			catch (OutOfMemoryException)
			{
				// On OutOfMemoryException a trace line is written and the still-empty
				// nameValueString is returned, so an empty body is posted.
				string sError =
					string.Format(
						"OutOfMem: {0}", MethodInfo.GetCurrentMethod().Name);
				Log.Trace(sError.Substring(0, 30));
			}

			return nameValueString;
		}

		private static string GetInfoIdLogString(IEnumerable<Tuple<string, string>> infoIdEntries)
		{
			// Builds a readable log form: each pair as name="value" with the raw, unencoded value,
			// separated by a space and a newline.
			return string.Join(
				string.Format(CultureInfo.InvariantCulture, " {0}", Environment.NewLine),
				infoIdEntries.Select(t => t.Item1 + "=\"" + t.Item2 + "\""));
		}
		#endregion


		#region helper methods

		/// <summary>
		/// Maps each send case to the name used in the report. A value with no case throws
		/// ArgumentOutOfRangeException, which Send does not catch.
		/// </summary>
		private static string SendCaseTypeToString(SendCaseType sendCaseType)
		{
			switch (sendCaseType)
			{
				case SendCaseType.Ustva:
					return "UStVA";
				case SendCaseType.Lsta:
					return "LStA";
				case SendCaseType.Lstb:
					return "LStB";
				case SendCaseType.LstBProtocol:
					return "ElsterLohnDaten";
				case SendCaseType.Ustdv:
					return "UStDV";
				case SendCaseType.UstE:
					return "USt";
				case SendCaseType.Zm:
					return "ZMDO";
				case SendCaseType.Ebalance:
					return "Bilanz";
				case SendCaseType.Euer:
					return "EUER";
				case SendCaseType.ElstamAn:
					return "ElstamAn";
				case SendCaseType.ElstamAb:
					return "ElstamAb";
				case SendCaseType.ElstamUm:
					return "ElstamUm";
				case SendCaseType.ElstamAenListAbh:
					// The change list and its confirmation both send the same string.
					return "ElstamAenListAbh";
				case SendCaseType.ElstamAenListAbhConfirmation:
					return "ElstamAenListAbh";
				default:
					throw new ArgumentOutOfRangeException("sendCaseType", sendCaseType, null);
			}
		}

		/// <summary>
		/// "d" stands for direct transmission and "a" for outbox; other values throw.
		/// </summary>
		private static string TransmissionTypeToString(TransmissionType transmissionType)
		{
			switch (transmissionType)
			{
				case TransmissionType.Direct:
					return "d";
				case TransmissionType.Outbox:
					return "a";
				default:
					throw new ArgumentOutOfRangeException("transmissionType", transmissionType, null);
			}
		}

		/// <summary>
		/// Mandant maps to "a" and Company to "f"; other values throw.
		/// </summary>
		private static string DataProviderTypeToString(DataProviderType dataProviderType)
		{
			switch (dataProviderType)
			{
				case DataProviderType.Mandant:
					return "a";
				case DataProviderType.Company:
					return "f";
				default:
					throw new ArgumentOutOfRangeException("dataProviderType", dataProviderType, null);
			}
		}

		/// <summary>
		/// Produces a short label for the Windows version, and an empty string when GetVersionEx
		/// fails or no rule matches. The structure size must be filled in before the call. The
		/// checks use platform id 2 and the major and minor numbers. Product type 1 selects the
		/// desktop labels and any other type the server labels; the suffix comes from
		/// Environment.Is64BitOperatingSystem.
		/// </summary>
		private static string GetOsVersionInfo()
		{
			WinApi.OsVersionInfoEx info = new WinApi.OsVersionInfoEx
			{
				dwOSVersionInfoSize = (uint) WinApi.OsVersionInfoEx.SizeOf,
			};

			bool gotVersion = WinApi.GetVersionEx(ref info);
			if (!gotVersion)
			{
				return string.Empty;
			}

			bool is64BitOs = Environment.Is64BitOperatingSystem;

			// These major-11 checks come first and do not consult the build number.
			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 11 && info.dwMinorVersion == 0 && info.wProductType == 1 && is64BitOs)
			{
				return "11.0-64";
			}

			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 11 && info.dwMinorVersion == 0 && info.wProductType == 1 && is64BitOs == false)
			{
				return "11.0-32";
			}

			// Major version 10 is shared by the 10 and 11 desktop labels, so the registry build
			// number decides between them. Example: 10.0, product type 1, 64-bit, build 22631
			// gives "11.0-64", and build 19045 gives "10.0-64".
			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 10 && info.dwMinorVersion == 0 && info.wProductType == 1 && is64BitOs)
			{
				if (IsWindowsBuildNumberGreaterEqual22000())
				{
					return "11.0-64";
				}
				else
				{
					return "10.0-64";
				}

			}

			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 10 && info.dwMinorVersion == 0 && info.wProductType == 1 && is64BitOs == false)
			{
				if (IsWindowsBuildNumberGreaterEqual22000())
				{
					return "11.0-32";
				}
				else
				{
					return "10.0-32";
				}
			}

			// The server branches for 10.0 do not consult the build number; every such server is
			// labelled Srv2016.
			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 10 && info.dwMinorVersion == 0 && info.wProductType != 1 && is64BitOs)
			{
				return "Srv2016-64";
			}

			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 10 && info.dwMinorVersion == 0 && info.wProductType != 1 && is64BitOs == false)
			{
				return "Srv2016-32";
			}

			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 6 && info.dwMinorVersion == 3 && info.wProductType == 1 && is64BitOs)
			{
				return "8.1-64";
			}

			if (info.dwPlatformId == 2 &&
				info.dwMajorVersion == 6 && info.dwMinorVersion == 3 && info.wProductType == 1 && is64BitOs == false)
			{
				return "8.1-32";
			}

			if (info.dwPlatformId == 2
				&& info.dwMajorVersion == 6 && info.dwMinorVersion == 3 && info.wProductType != 1 && is64BitOs)
			{
				return "Srv2012R2-64";
			}

			if (info.dwPlatformId == 2
				&& info.dwMajorVersion == 6 && info.dwMinorVersion == 3
				&& info.wProductType != 1 && is64BitOs == false)
			{
				return "Srv2012R2-32";
			}

			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6 && info.dwMinorVersion == 2
				   && info.wProductType == 1 && is64BitOs)
			{
				return "8-64";
			}

			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6 && info.dwMinorVersion == 2
				&& info.wProductType == 1 && is64BitOs == false)
			{
				return "8-32";
			}

			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6 && info.dwMinorVersion == 2
				&& info.wProductType != 1 && is64BitOs)
			{
				return "Srv2012-64";
			}

			if (info.dwPlatformId == 2
				&& info.dwMajorVersion == 6 && info.dwMinorVersion == 2
				&& info.wProductType != 1 && is64BitOs == false)
			{
				return "Srv2012-32";
			}

			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6 && info.dwMinorVersion == 1
				   && info.wProductType == 1 && is64BitOs)
			{
				return "7-64";
			}

			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6 && info.dwMinorVersion == 1
				&& info.wProductType == 1 && is64BitOs == false)
			{
				return "7-32";
			}

			// Minor 0 and 1 both map to Srv2008 for servers. A 6.1 desktop has already returned
			// "7-…" above.
			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6
				&& (info.dwMinorVersion == 0 || info.dwMinorVersion == 1)
				&& info.wProductType != 1 && is64BitOs)
			{
				return "Srv2008-64";
			}

			if (info.dwPlatformId == 2 && info.dwMajorVersion == 6
				&& (info.dwMinorVersion == 0 || info.dwMinorVersion == 1)
				&& info.wProductType != 1 && is64BitOs == false)
			{
				return "Srv2008-32";
			}

			return string.Empty;
		}

		private static bool IsWindowsBuildNumberGreaterEqual22000()
		{
			// Reads CurrentBuild from the machine registry as a string and compares its integer
			// value against 22000.
			return int.Parse((string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").GetValue("CurrentBuild")) >= 22000;
		}

		#endregion
	}
}
