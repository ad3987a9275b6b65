/*
 * Static helpers of Main that open and configure the Elster database server, repair stored Lstb
 * protocol state, fetch tax case and status objects, send outbox cases, rewrite Lsta list
 * namespaces, and run or check the database update. GetInitializedDataServer is the shared entry
 * point: it resolves the data path and application id from the application XML, sets both on a new
 * MagpieDataServer and initializes it. The caller owns the returned server and must dispose it, as
 * AdjustProtocolState does with a using block. The update helpers build an ElsterDbUpdateAssistant
 * from application or metadata XML and run it against the main process window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUpdate.Assistant;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.Elster.LstbStateChecker;
using Lannetra.Components.ElsterAppAdaptor;
using Lannetra.Components.ElsterController;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUiLibrary;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.EricWrapper.NativeBindings;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterModuleWrapper
{
  public partial class Main : IDisposable
  {
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static IDataServer GetInitializedDataServer(XmlNode application)
    {
      if (application == null)
        throw new ArgumentNullException("application");

      var dataPath = Specifica.GetDataPath(application);
      var appId = Specifica.GetAppIdFromProgramName(application.SelectSingleNode("ElsterApplication"), "ProgramName");

      // Falls back to the resolved default path only when the XML gives no path but an app id
      // exists; if both are empty, the empty values go on to SetParam.
      if (string.IsNullOrEmpty(dataPath) && !string.IsNullOrEmpty(appId))
        dataPath = ElsterDatabasePath.ValidElsterDatabasePath(dataPath, appId);

      return GetInitializedDataServer(dataPath, appId);
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
      Justification = "Object is disposed by the caller of this function")]
    private static IDataServer GetInitializedDataServer(string dataPath, string appId)
    {
      // Declared outside the try so the catch can dispose a server that was created but not fully
      // configured.
      IDataServer dataServer = null;
      ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
      string errorInfo = null;

      try
      {
        dataServer = new MagpieDataServer { HideProgressBar = true };
        // SetParam reports failure through errorCode instead of throwing, so each call is checked
        // before the next one runs.
        dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.PI_DATAPATH, dataPath, ref errorCode, ref errorInfo);
        if (errorCode != ElsterDbDeclarations.ErrorCode.Success)
          throw new InvalidDataException("Elster database could not be accessed.");

        dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.PI_APPLICATIONID, appId, ref errorCode, ref errorInfo);
        if (errorCode != ElsterDbDeclarations.ErrorCode.Success)
          throw new InvalidDataException("Elster database could not be accessed.");

        // Initialize is reached only after both parameters were accepted.
        dataServer.Initialize();
        return dataServer;
      }
      catch (Exception ex)
      {
        if (dataServer != null)
          dataServer.Dispose();

        // Every failure, including the InvalidDataException thrown above, is rethrown as an
        // ElsterException with the same message and a fixed code; the original exception type is
        // not kept.
        throw new ElsterException(ex.Message, unchecked((int) 0x80040200));
      }
    }

    private static void AdjustProtocolState(XmlNode application, string protocol, Guid taxCaseGuid)
    {
      // The database is opened only when a protocol is given, valid, and needed to check and
      // possibly repair the tax case state.
      if (string.IsNullOrEmpty(protocol))
        return;

      var stateRepairer = LstbProtocolStateRepairer.Create(protocol);

      if (!stateRepairer.ProtocolIsGivenAndValid)
        return;

      using (var dataServer = GetInitializedDataServer(application))
      {
        if (stateRepairer.DatabaseStateIsCorrupted(dataServer, taxCaseGuid))
          stateRepairer.RepairDatabaseState(dataServer, taxCaseGuid, stateRepairer.ProtocolState);
      }
    }

    private static object Fetch(IDataServer dataServer, Guid guid, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
    {
      return DatabaseTaxCase.Create(dataServer, guid, namespaceVersion);
    }

    private static object FetchStatusInfoLstb(IDataServer dataServer, Guid guid, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
    {
      return DatabaseStatusInfoLstb.Create(dataServer, guid, namespaceVersion);
    }

    private static bool PropertySupportedByApp2016(XmlNode application, string taxType)
    {
      // 2016 added properties required for Lstb that old LogePro versions do not know
      // information is read from xml as property may be missing
      string programId = application.SelectSingleNode("//ProgramId").InnerText;
      // Example: program "LogePro", tax type "LStB", calling app 16.x gives false, while 17.0
      // gives true; any other program or tax type gives true.
      if (programId != "LogePro" && programId != "LogeStd")
        return true;
      if (taxType != "LStB")
        return true;
      if (programId == "LogePro")
        return VersionOfCallingApp.Major >= 17;
      // Only "LogeStd" reaches this line, so the first test is false here and the result is
      // whether the major version is at least 21.
      return programId != "LogeStd" || VersionOfCallingApp.Major >= 21;
    }

    private static Version VersionOfCallingApp
    {
      // Build metadata after a '+' (as in "2.9.3+9712244020") is left out; Version.Parse throws if
      // the rest is not a valid version.
      get { return Version.Parse(Application.ProductVersion.Split('+')[0]); }
    }

    private static void Transmit(XmlNode application, XmlNode sourceNode)
    {
      Log.Debug("start transmit");
      Log.Info(CultureInfo.CurrentCulture, "Transmit Input: {0}", sourceNode.InnerXml);
      // The app id comes from the source node's ProgramName, not from the application's
      // ElsterApplication node.
      string appId = Specifica.GetAppIdFromProgramName(sourceNode, "ProgramName");
      string dataPath = Specifica.GetDataPath(application);

      // The controller is disposed right after it sends all cases from the outbox.
      using (var controller = new ElsterController.ElsterController(appId, dataPath))
      {
        controller.TransmitAllSendCasesFromOutbox();
      }
      Log.Debug("end transmit");
    }


    private static string AdjustToNamespaceV01ForLstaList(string xmlData)
    {
      var doc = new XmlDocument();
      // Malformed input makes LoadXml throw; otherwise the whole document is serialized again and
      // returned.
      doc.LoadXml(xmlData);
      var listOfLstaNodes = doc.SelectNodes("//LStaListe/LSta");
      if (listOfLstaNodes != null)
      {
        for (int i = 0; i < listOfLstaNodes.Count; i++)
        {
          var currentNode = listOfLstaNodes[i];
          currentNode.InnerXml = SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01(currentNode.InnerXml);
        }
        xmlData = doc.OuterXml;
      }

      return xmlData;
    }

    private static bool RunDbUpdateWithDataPathFromApplication(XmlNode application)
    {
      if (application == null)
        throw new ArgumentNullException("application");

      var dbUpdate = new ElsterDbUpdateAssistant
        {
          ProgramId = Specifica.GetProgramId(application),
          DataPath = Specifica.GetDataPath(application),
          AppId = Specifica.GetAppIdFromProgramName(application.SelectSingleNode("ElsterApplication"), "ProgramName")
        };
      return dbUpdate.StartElsterDbUpdate(new WindowHandles().GetMainProcessWindowHandle());
    }

    private static bool RunDbUpdateWithDataPathFromMetadata(XmlNode metadata)
    {
      if (metadata == null)
        throw new ArgumentNullException("metadata");

      // Unlike the application variant, the app id is read directly from the metadata rather than
      // derived from a program name.
      var dbUpdate = new ElsterDbUpdateAssistant
        {
          ProgramId = Specifica.GetProgramId(metadata),
          DataPath = Specifica.GetDataPath(metadata),
          AppId = Specifica.GetAppId(metadata)
        };
      return dbUpdate.StartElsterDbUpdate(new WindowHandles().GetMainProcessWindowHandle());
    }

    private static bool ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(string datapath, string programID)
    {
      string validDataPath = ElsterDatabasePath.ValidElsterDatabasePath(datapath, programID);
      // Counts as first startup only when neither Elster.sdb nor Magpie.sdb exists in the resolved
      // path.
      bool firstStartup = !(File.Exists(Path.Combine(validDataPath, "Elster.sdb")) ||
                            File.Exists(Path.Combine(validDataPath, "Magpie.sdb")));
      if (firstStartup) // first startup
      {
        var success = FileUtils.AssureExistingAndWritableFileInTargetPath(
          ElsterDbDeclarations.ElsterDataPath, validDataPath, "Magpie.sdb",
          "MagpieTemplate.sdb");

        // The && skips copying the second template when the first copy already failed.
        success = success && FileUtils.AssureExistingAndWritableFileInTargetPath(
          ElsterDbDeclarations.ElsterDataPath, validDataPath,
          "Elster.dd", "ElsTemplate.dd");

        return success;
      }

      // With an existing database, the result is the assistant's record of whether the update
      // succeeded for this path and program.
      return ElsterDbUpdateAssistant.ElsterDbUpdateRanSuccessfully(validDataPath, programID);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // A second call returns here, so repeated Dispose calls do nothing further.
      if (_disposed)
        return;

      _disposed = true;
    }
  }
}
