/*
 * Wraps the two XML replies of a transmission, a message document and a result document, both
 * parsed once at construction, plus the payload text that was sent. Each property queries these
 * documents again on every access. The transfer ticket is looked up in the message first and then
 * in the result. Reading DataPackages also changes the message document by stamping a version
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;


namespace Lannetra.Components.EricWrapper
{

	internal class Response : IResponse
	{
		/// <summary>
		/// Chains to the full constructor with a null payload.
		/// </summary>
		public Response(string message, string result)
			: this(message, result, null)
		{
		}

		#region Constants

		private readonly XNamespace _namespaceV11 = XNamespace.Get("http://www.elster.de/elsterxml/schema/v11");
		private readonly XNamespace _namespaceDatenAbholungV31 = XNamespace.Get("http://finkonsens.de/elster/elsterdatenabholung/v3");
		private readonly XNamespace _namespaceEricBearbeiteVorgang = XNamespace.Get("http://www.elster.de/EricXML/1.1/EricBearbeiteVorgang");

		#endregion

		#region Constructors

		public Response(string message, string result, string transmittedPayload)
		{
			// Parsing throws on malformed XML, so no instance exists with an unparsed document.
			MessageDocument = XDocument.Parse(message);
			ResultDocument = XDocument.Parse(result);
			TransmittedPayload = transmittedPayload;
		}

		#endregion

		#region Methods

		public override string ToString()
		{
			return MessageDocument.ToString();
		}
		#endregion

		#region Properties

		public XDocument MessageDocument
		{
			get;
			private set;
		}

		public XDocument ResultDocument
		{
			get;
			private set;
		}

		public string TransferTicket
		{
			get
			{
				string transferTicket;
				try
				{
					// Single throws when the element is missing or repeated, and both cases fall
					// back to the result document.
					transferTicket = MessageDocument.Descendants(_namespaceV11 + @"TransferTicket").Single().Value;
				}
				catch
				{
					transferTicket = string.Empty;
				}
				if (string.IsNullOrEmpty(transferTicket))
				{
					try
					{
						transferTicket = ResultDocument.Descendants(_namespaceEricBearbeiteVorgang + @"TransferTicket").Single().Value;
					}
					catch
					{
						transferTicket = string.Empty;
					}
				}
				return transferTicket;
			}
		}

		public string ElsterInfo
		{
			get
			{
				string infoReturn = string.Empty;
				int value = 0;
				try
				{
					StringBuilder infos = new StringBuilder();
					foreach (XElement info in MessageDocument.Descendants(_namespaceV11 + @"Zusatz").Elements(_namespaceV11 + @"ElsterInfo"))
					{
						if (info != null && !string.IsNullOrEmpty(info.Value))
						{
							infos.AppendLine(info.Value);
						}
					}
					// Length stays 0 when no non-empty ElsterInfo exists or when building ran out
					// of memory. In both cases the property returns null rather than an empty
					// string.
					value = infos.Length;
					infoReturn = infos.ToString();
				}
				catch (OutOfMemoryException)
				{
				}
				if (value == 0)
				{
					return null;
				}
				return infoReturn;
			}
		}

		public string TransmittedPayload { get; private set; }

		public DateTime DeliveryTimestamp
		{
			get
			{
				// Expects exactly one EingangsDatum holding fourteen digits, from year down to
				// second. Otherwise Single or ParseExact throws to the caller.
				return DateTime.ParseExact(MessageDocument.Descendants(_namespaceV11 + @"EingangsDatum").Single().Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Gets all nutzdaten.
		/// </summary>
		/// <remarks>The returned collection is ensured to be not null.
		/// There may be multiple elements returned per request when a
		/// dataPackages was downloaded which contains multiple nodes.</remarks>
		public IEnumerable<XElement> Nutzdaten
		{
			get
			{
				return MessageDocument.Descendants(_namespaceV11 + @"Nutzdaten");
			}
		}

		public IEnumerable<XElement> DataPackages
		{
			get
			{
				// Deferred query: it runs again on each enumeration, including the loop below and
				// whatever the caller does with the result.
				IEnumerable<XElement> dataPackages = Nutzdaten.SelectMany(nutzdaten => nutzdaten.Descendants(_namespaceDatenAbholungV31 + @"Datenpaket"), (nutzdaten, dataPackage) => dataPackage);

				foreach (XElement dataPackage in dataPackages)
				{
					// Changes the element inside MessageDocument itself, so later reads of that
					// document, including ToString, show version="31".
					dataPackage.SetAttributeValue(@"version", @"31");
				}

				return dataPackages;
			}
		}

		#endregion
	}
}
