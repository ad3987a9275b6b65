using System.Net;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lannetra.Components.ElsterUtilities
{
	/// <summary>
	/// ElsterUtilities Security class
	/// </summary>
	public static class Security
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Check whether system network setting includes TLS1.2. Needed for upload transmission of Elster XML files' data
		/// </summary>
		/// <param name="reset">reset to default setting</param>
		public static void CheckTls12SystemSettings(bool reset = false)
		{
			// Reset replaces all enabled protocols with TLS 1.2 only; otherwise TLS 1.2 is added
			// to whatever is already enabled. Either way the setting is process-wide.
			SecurityProtocolType newSettings = SecurityProtocolType.Tls12;
			if (reset)
			{
				ServicePointManager.SecurityProtocol = newSettings;
				return;
			}
			ServicePointManager.SecurityProtocol |= newSettings;
		}
	}
}
