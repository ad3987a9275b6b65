/*
 * Builds an ElsterMetadata XML document for one tax case by merging program data from the
 * application XML with values read from a dynamically typed tax-case object. CreateMetaData
 * creates the document with a UTF-8 declaration and a root element, then appends child elements in
 * a fixed order through XmlUtils helpers. Program fields are copied from the ElsterApplication
 * node, and most tax-case fields are appended only when the member is non-null. The finished
 * document is logged and returned to the caller.
 */
#pragma warning disable 0168

using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Globalization;

using System.Diagnostics.CodeAnalysis;

using Lannetra.Components.ElsterUiLibrary;
using Lannetra.Components.ElsterController;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterAppAdaptor;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.EricWrapper.NativeBindings;
using Lannetra.Components.EricWrapper;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.Elster.LstbStateChecker;
using Lannetra.Components.Elster.DbUpdate.Assistant;
using System.Runtime.Versioning;
#pragma warning restore 0168

namespace Lannetra.Components.ElsterModuleWrapper {
#pragma warning disable CA1053
    public partial class Main : IDisposable {
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:MaintainabilityIndex ")]
        private static XmlDocument CreateMetaData(XmlNode application, dynamic taxCase) {
            Log.Info(System.Globalization.CultureInfo.CurrentCulture, "CreateMetaData input: {0} ", taxCase.DataProvider);
            XmlDocument MetaData = new XmlDocument();
            MetaData.AppendChild(MetaData.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
            Log.Trace(System.Globalization.CultureInfo.CurrentCulture, "CreateMetaData CreateXmlDeclaration Encoding: {0}", MetaData);

            // AppData is the source for every program-related element appended below: AppId,
            // DataPath, program name, PgmID, version, title, material number and UserId.
            XmlNode AppData = application.SelectSingleNode("ElsterApplication");

            // Node is passed by ref to each helper, so a helper may reassign which node later
            // appends use.
            XmlNode Node = MetaData.CreateNode(XmlNodeType.Element, "ElsterMetadata", "");
            MetaData.AppendChild(Node);

            XmlUtils.CreateAppendChildNode(MetaData, ref Node, "AppId", Specifica.GetAppIdFromProgramName(AppData, "ProgramName"));
            XmlUtils.CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(MetaData, AppData, ref Node, "DataPath", "DataPath");
            if (taxCase.ActiveCompanyId != null) {
                XmlUtils.CreateAppendChildNode(MetaData, ref Node, "FirmaId", taxCase.ActiveCompanyId.ToString(CultureInfo.CurrentCulture));
            }
            if (taxCase.CompanyGuid != null) {
                // CompanyGuid is cast to Guid and formatted with "D", giving 32 hex digits in
                // 8-4-4-4-12 groups with hyphens and no braces.
                XmlUtils.CreateAppendChildNode(MetaData, ref Node, "FirmaGuid", ((System.Guid)taxCase.CompanyGuid).ToString("D"));
            }

            XmlUtils.CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(MetaData, AppData, ref Node, "ProgramName", "PgmName");

            XmlUtils.CreateAppendChildNode(MetaData, ref Node, "PgmID", Specifica.GetPgmIdFromProgramId(AppData, "ProgramId"));

            XmlUtils.CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(MetaData, AppData, ref Node, "ProgramVersion", "PgmVersion");
            XmlUtils.CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(MetaData, AppData, ref Node, "ApplicationTitle", "AppTitle");
            XmlUtils.CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(MetaData, AppData, ref Node, "MaterialNumber", "Materialnummer");

            // Tel and Email are written only for the tax type string "UstE"; other tax types omit
            // them even when Phone or Email are set.
            if (taxCase.TaxTypeString.ToString() == @"UstE") {
                if (taxCase.Phone != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "Tel", taxCase.Phone.ToString(CultureInfo.CurrentCulture));
                if (taxCase.Email != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "Email", taxCase.Email.ToString(CultureInfo.CurrentCulture));
            }

            if (taxCase.TaxNumber != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "SteuerNr", taxCase.TaxNumber.ToString(CultureInfo.CurrentCulture));
            if (taxCase.TaxIdentNumber != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "SteuerId", taxCase.TaxIdentNumber.ToString(CultureInfo.CurrentCulture));
            // DataProvider and UserName are the only tax-case values passed through
            // StringUtil.GetValidEricString before being written; the other values are written as
            // their plain string form.
            if (taxCase.DataProvider != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "DataProvider", StringUtil.GetValidEricString(taxCase.DataProvider.ToString(CultureInfo.CurrentCulture)));
            if (taxCase.FederalStateId != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "BundesLand", taxCase.FederalStateId.ToString(CultureInfo.CurrentCulture));
            // The date is written as a four-digit year, two-digit month and two-digit day joined
            // by hyphens.
            if (taxCase.CalculationDate != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "DateAbrech", taxCase.CalculationDate.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture));
            if (taxCase.UserName != null) XmlUtils.CreateAppendChildNode(MetaData, ref Node, "UserIDAuthor", StringUtil.GetValidEricString(taxCase.UserName.ToString(CultureInfo.CurrentCulture)));

            // This entry is taken from the application data, whether or not the tax case supplied
            // a UserName.
            XmlUtils.CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(MetaData, AppData, ref Node, "UserId", "UserIDAuthor");
            // Outbox is always written: only a value equal to true yields "1", while false or null
            // yield "0".
            XmlUtils.CreateAppendChildNode(MetaData, ref Node, "Outbox", (taxCase.Outbox == true) ? "1" : "0");
            // Preview is written only when PropertySupportedByApp2016 accepts this application and
            // tax type, using the same true-to-"1" mapping as Outbox.
            if (PropertySupportedByApp2016(application, taxCase.TaxTypeString.ToString()))
                XmlUtils.CreateAppendChildNode(MetaData, ref Node, "Preview", (taxCase.Preview == true) ? "1" : "0");

            // The logged InnerXml holds every appended value, including tax number and tax ident
            // number when present.
            Log.Info(System.Globalization.CultureInfo.CurrentCulture, "CreateMetaData output: {0}", MetaData.InnerXml);
            return MetaData;
        }
    }
#pragma warning restore CA1053
}
