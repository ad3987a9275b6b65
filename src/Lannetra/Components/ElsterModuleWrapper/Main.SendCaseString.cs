/*
 * Builds the transfer-header XML string for one send case. The case's tax data is serialized and
 * cleaned, and the header fields are derived from its tax type string. The native library then
 * wraps the data in a transfer header, and the resulting XML is patched in place. The data
 * provider is written into the header only when the application supports that property for the tax
 * type.
 */
using System;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.EricWrapper;
using Lannetra.Components.EricWrapper.NativeBindings;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.ElsterInternals;
using System.Diagnostics.CodeAnalysis;
using UiLibrary = Lannetra.Components.ElsterUiLibrary;
using ElsterController = Lannetra.Components.ElsterController;
using EricFehlerCode = Lannetra.Components.EricWrapper.NativeBindings.EricTypes.EricFehlerCode;

using static Lannetra.Components.ElsterInternals.Specifica;

namespace Lannetra.Components.ElsterModuleWrapper {
	public partial class Main : IDisposable {

		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		[SuppressMessage("Microsoft.Maintainability", "CA1505:MaintainabilityIndex ")]
		private static string CreateValidSendCaseString(XmlNode application, dynamic sendCase)
		{
			Log.Info(
				CultureInfo.CurrentCulture,
				"CreateValidSendCaseString input: sendcase{0}",
				sendCase.DataProvider
			);
			Log.Info(
				CultureInfo.CurrentCulture,
				"CreateValidSendCaseString input: application{0}",
				application.InnerXml
			);

			// The TaxCase object is serialized to an XML string, which becomes the payload the
			// native call wraps.
			string sendCaseString = Casts.GetStringFromXmlObjectViaSerialization(sendCase.TaxCase);

			sendCaseString = StringUtil.GetValidEricString(sendCaseString);

			string dataProviderString = string.Empty;

			// When the property is unsupported, dataProviderString stays empty, and the provider
			// fill step further down is skipped.
			if (PropertySupportedByApp2016(application, sendCase.TaxTypeString.ToString()))
			{
				dataProviderString = sendCase.DataProvider;
			}

			// The same tax type string is looked up three times, each with a different selector,
			// giving the procedure, data type and operation fields of the header.
			string taxTypeString = Specifica.GetTransferHeaderSpecificationsFromTaxType(sendCase.TaxTypeString.ToString(), Verfahren);
			string taxDataTypeString = Specifica.GetTransferHeaderSpecificationsFromTaxType(sendCase.TaxTypeString.ToString(), DatenArt);
			string taxCaseTypeString = Specifica.GetTransferHeaderSpecificationsFromTaxType(sendCase.TaxTypeString.ToString(), Vorgang);
			string explicitTestmerkerString = Specifica.GetExplicitTestmerker((bool)sendCase.Testmerker, sendCase.TaxTypeString.ToString());
			var herstellerId = Specifica.GetHerstellerId(Specifica.GetProgramId(application), sendCase.TaxTypeString.ToString());
			// These three codes are always passed to the native call as empty strings.
			string sendGroupCodeString = string.Empty;
			string sendBreedCodeString = string.Empty;
			string modeIndicatorString = string.Empty;
			string transferHeaderString;

			using (EricFacade ericFacade = new EricFacade()) {
				EricFehlerCode errorCode = ericFacade.NativeBindings.EricCreateTh(
					sendCaseString,
					taxTypeString,
					taxDataTypeString,
					taxCaseTypeString,
					explicitTestmerkerString,
					herstellerId,
					sendGroupCodeString,
					sendBreedCodeString,
					modeIndicatorString,
					out transferHeaderString
				);
				// Any result other than Ok throws, so the header edits below only ever run on a
				// header the native call produced.
				if (errorCode != EricFehlerCode.Ok) {
					throw new InvalidDataException("Elster TransferHeader could not be created.");
				}
			}

			// The ticket node is added first and the provider second; the namespace adjustment
			// runs last, so it applies to the header after both earlier edits.
			transferHeaderString = SendingDataXmlOperations.AddEmptyNutzdatenTicketNodeToNutzdatenHeader(transferHeaderString);

			if (!string.IsNullOrEmpty(dataProviderString)) {
				transferHeaderString = SendingDataXmlOperations.FillDataProviderInNutzdatenHeaderDataProviderNode(transferHeaderString, dataProviderString);
			}
			transferHeaderString = SendingDataXmlOperations.AssureValidNutzdatenForElsterNamespaceVersionV11(transferHeaderString);

			// The logged output is the whole header, including the serialized tax data.
			Log.Info(
				CultureInfo.CurrentCulture,
				"CreateValidSendCaseString output: {0}",
				transferHeaderString
			);

			return transferHeaderString;
		}
	}
}
