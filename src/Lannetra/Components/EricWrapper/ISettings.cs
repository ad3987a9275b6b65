using System;

namespace Lannetra.Components.EricWrapper
{
	/// <summary>
	/// The ERiC settings the facade sets: detailed log and proxy.
	/// </summary>
	internal interface ISettings : IDisposable
	{
		bool LogDetailed { get; set; }

		string HttpProxyHost { get; set; }

		string HttpProxyPort { get; set; }

		string HttpProxyUserName { get; set; }

		string HttpProxyPassword { get; set; }
	}
}
