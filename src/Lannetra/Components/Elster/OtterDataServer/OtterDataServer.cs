/*
 * Opens an encrypted SQLite database file and passes queries about files stored per tax case on to
 * an OtterTools helper. Callers set the data path and app id through SetParam, then call
 * Initialize or Initialize2. Initialization resolves the database and thesaurus paths, copies
 * template files into place when either file is missing, loads the entity-context definition from
 * an embedded resource and points its SQLite provider at the database, with a password taken from
 * the thesaurus file. The resulting context is stored on OtterTools for the query methods. Data
 * path and app id are static and so shared by all instances, and SetParam and both Initialize
 * methods take one static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Hmg.Core.Persistence;
using Hmg.Core.Persistence.Runtime;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.OtterDataServer
{
  public class OtterDataServer : IOtterDataServer, IDisposable
  {
    /// <summary>
    /// Static, so a path set through any instance applies to every instance and to the static path
    /// helpers; null or empty means ProAppDataPath is used instead.
    /// </summary>
    private static string _dataPath;
    private static string _appId;
    private bool _disposed;
    private string _errTitle;
    private string _errDetails;
    /// <summary>
    /// Created on demand by SetParam or ExecuteInitialize when null, so a server made by the
    /// parameterless constructor or handed null still gets one.
    /// </summary>
    protected OtterTools OtterTools;
    private static readonly Logger     Log              = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Static, so configuration and initialization are serialized across all instances, matching
    /// the static path and app id they change.
    /// </summary>
    private static readonly object     OtterMutex       = new object();
    /// <summary>
    /// Read once when the type is initialized; this is the default base directory when no data path
    /// has been set.
    /// </summary>
    private static readonly string     ProAppDataPath   = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Tallatix professional\Verzeichnisse\Daten");
    /// <summary>
    /// Fallback directory when the base directory does not exist, and the first argument to both
    /// template-file calls in AssureExistingDatabaseAndThesaurus.
    /// </summary>
    private static readonly string     ElsterDataPath   = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Elektronische Steueranmeldung\Verzeichnisse\Daten");
    public OtterDataServer()
    {
      this.OtterTools = new OtterTools();
      Log.Info(CultureInfo.CurrentCulture, "OtterDataServer.Constructor: internal OtterDataServer()");
    }

    public OtterDataServer(OtterTools otterTools)
    {
      this.OtterTools = otterTools;
      Log.Info(CultureInfo.CurrentCulture, "OtterDataServer.Constructor: internal OtterDataServer()");

      this.OtterTools.HideProgressBar = HideProgressBar;
    }
    /// <summary>
    /// Sets only the shared static path, without a lock and without forwarding it to OtterTools as
    /// SetParam does; null or empty leaves the path unchanged and returns false.
    /// </summary>
    public bool SetDataPath(string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        return false;
      }
      else
      {
        _dataPath = path;
        return true;
      }
    }

    public bool HideProgressBar { get; set; }

    /// <summary>
    /// Maps null to an empty string so callers never receive null.
    /// </summary>
    public string GetErrorTitle() => _errTitle ?? string.Empty;

    public string GetErrorDetails() => _errDetails ?? string.Empty;

    /// <summary>
    /// This and the following query methods forward directly to OtterTools, whose
    /// SqLiteEntityContext is assigned by ExecuteInitialize.
    /// </summary>
    public IList<Tuple<string, string>> GetListOfOtterfilesOnlyFileNameWithExtension(Guid taxCaseGuid)
    {
      return this.OtterTools.ExecGetListOfOtterfilesOnlyFileNameWithExtension(taxCaseGuid);
    }

    public byte[] GetSingleOtterfileBlob(Guid taxCaseGuid, string fileNameWithExtension)
    {
      return this.OtterTools.ExecGetSingleOtterfileBlob(taxCaseGuid, fileNameWithExtension);
    }

    public OtterfilesEntity GetSingleOtterfile(Guid taxCaseGuid, string fileNameWithExtension)
    {
      return this.OtterTools.ExecGetSingleOtterfile(taxCaseGuid, fileNameWithExtension);
    }

    public void DeleteSingleOtterfile(Guid taxCaseGuid, string fileNameWithExtension)
    {
      this.OtterTools.ExecDeleteSingleOtterfile(taxCaseGuid, fileNameWithExtension);
    }

    public bool OtterfileForTaxCaseGuidExist(Guid taxCaseGuid, string fileNameWithExtension)
    {
      return this.OtterTools.ExecOtterfileForTaxCaseGuidExist(taxCaseGuid, fileNameWithExtension);
    }

    public int OtterfilesCount()
    {
      return this.OtterTools.ExecCountAllOtterfiles();
    }

    public static string GetDbName() => "Otter.sdb";

    public IEntityContext GetEntityContextScope() => this.OtterTools.SqLiteEntityContext;

    /// <summary>
    /// Logs only the exception message and reports failure as false, so callers see no exception
    /// here.
    /// </summary>
    public bool Initialize()
    {
      lock (OtterMutex)
      {
        try
        {
          ExecuteInitialize();
          return true;
        }
        catch (Exception e)
        {
          Log.Error(CultureInfo.CurrentCulture, $"OtterDataServer.Initialize: catch Exception: {e.Message}");
          return false;
        }
      }
    }

    /// <summary>
    /// A disposed instance throws ObjectDisposedException before the try, so that exception is not
    /// wrapped; any failure during initialization is rethrown as an ElsterException carrying the
    /// original message.
    /// </summary>
    public bool Initialize2()
    {
      lock (OtterMutex)
      {
        CheckIfObjectIsDisposed();
        try
        {
          Log.Info(CultureInfo.CurrentCulture, "DataServer.Initialize2: Vor return ExecuteInitialize(true)");
          return ExecuteInitialize(true);
        }
        catch (Exception e)
        {
          throw new ElsterException(string.Format("Fehler beim Aufruf der Elster-Zentrale:\n{0}", (object)e.Message), -2147220985);
        }
      }
    }

    public void SetParam(ElsterDbDeclarations.ParamIdentifier identifier, string value, out ElsterDbDeclarations.ErrorCode errCode, out string errorText)
    {
      lock (OtterMutex)
      {
        CheckIfObjectIsDisposed();
        // The new tools get the current HideProgressBar value; existing tools are kept unchanged.
        this.OtterTools ??= new OtterTools() { HideProgressBar = HideProgressBar };
        errCode = ElsterDbDeclarations.ErrorCode.Ok;
        errorText = string.Empty;
        switch (identifier)
        {
          case ElsterDbDeclarations.ParamIdentifier.AppId:
            _appId = value;
            this.OtterTools.SetAppId(_appId);
            break;
          case ElsterDbDeclarations.ParamIdentifier.DataPath:
            _dataPath = value;
            this.OtterTools.SetDataPath(_dataPath);
            break;
          // Unknown identifiers change no state and report the error only through the out
          // parameters.
          default:
            errCode = ElsterDbDeclarations.ErrorCode.GeneralElsterError;
            errorText = string.Format(CultureInfo.InvariantCulture, "Param identifier {0} unknown", identifier.ToString());
            break;
        }
      }
    }
    /// <summary>
    /// Throws on every failure and otherwise returns true.
    /// </summary>
    private bool ExecuteInitialize(bool checkForMissingOtterDb = false)
    {
        var paths = GetDbAndThesaurusPathName("Otter.sdb", "Elster.dd");
        string dbPathName = paths.Item1;
        this.OtterTools ??= new OtterTools();

        // If either file is missing, both are ensured from templates, and the database path is
        // then resolved again and used as the data source.
        if (!File.Exists(paths.Item1) || !File.Exists(paths.Item2))
        {
          if (!AssureExistingDatabaseAndThesaurus())
          {
            throw new FileNotFoundException("Die ElsterOtter-Datei existiert nicht und kann auch nicht erzeugt werden!");
          }
          dbPathName = GetDbAndThesaurusPathName("Otter.sdb", "Elster.dd").Item1;
        }

        var assembly = Assembly.GetAssembly(typeof(OtterDataServer));
        // The name must match the embedded resource exactly; a null stream means the resource is
        // absent and initialization fails.
        var otterstream = assembly.GetManifestResourceStream("Lannetra.Components.Elster.OtterDataServer.EntityContext.Otter.context");
        XmlDocument otterdoc = new XmlDocument();
        if (otterstream != null)
        {
          otterdoc.Load(otterstream);
        }
        else
        {
          throw new Exception("Die Resource 'Lannetra.Components.Elster.OtterDataServer.EntityContext.Otter.context' existiert nicht!");
        }

        var contextManager = PersistenceKernel.Instance.GetService<IContextManager>();
        var contexts = contextManager.CreateDetachedEntityContexts(otterdoc);
        // The resource must define a context named "Otter", otherwise this indexer lookup fails.
        var sqLiteEntityContext = contexts["Otter"];
        var provider = sqLiteEntityContext.GetProviderInstance("SQLite");
        provider[DatabaseParameter.DataSource] = dbPathName;
        provider[DatabaseParameter.Password] = GetPassword(dbPathName);

        this.OtterTools.SqLiteEntityContext = sqLiteEntityContext;

        return true;
    }

    /// <summary>
    /// Example: with no data path set, ProAppDataPath is the base. If it exists, the validated
    /// subdirectory is created when missing and both files are placed in it. If it does not exist,
    /// both files are placed directly in ElsterDataPath.
    /// </summary>
    private static Tuple<string, string> GetDbAndThesaurusPathName(string dbFileName, string tsrFileName)
    {
      string unvalidatedPath = string.IsNullOrEmpty(_dataPath) ? ProAppDataPath : _dataPath;

      var validatedPath = FileUtils.GetValidElsterDatabaseSubdirectory(unvalidatedPath);

      var dbPathName = Path.Combine(validatedPath, dbFileName);
      var tsrPathName = Path.Combine(validatedPath, tsrFileName); //Otter.sdb, Elster.dd

      //Kann auf die Datenbank im Pro-Verzeichnis zugegriffen werden? Dann wird eventuell gelegt, falls nicht vorhanden!
      if (!string.IsNullOrEmpty(validatedPath))
      {
        if (Directory.Exists(unvalidatedPath))
        {
          if (!Directory.Exists(validatedPath))
          {
            Directory.CreateDirectory(validatedPath);
          }
        }
        else //Im Netzwerk Zugriff auf die Pro-Datenbank ist nicht möglich.
        {
          dbPathName = Path.Combine(ElsterDataPath, dbFileName);
          tsrPathName = Path.Combine(ElsterDataPath, tsrFileName); //Otter.sdb, Elster.dd
        }
      }
      // A bare file name gives an empty directory, which fails the Directory.Exists check below
      // and throws.
      string dbPathOut = Path.GetDirectoryName(dbPathName);
      if (dbPathOut == null)
      {
        throw new FileNotFoundException("Der Datenpfad ist leer!");
      }
      if (!Directory.Exists(dbPathOut))
      {
        throw new FileNotFoundException($"Der Datenpfad '{dbPathOut}' existiert nicht!");
      }

      return Tuple.Create(dbPathName, tsrPathName);
    }

    /// <summary>
    /// Unlike GetDbAndThesaurusPathName, this has no fallback to ElsterDataPath: a missing base
    /// directory returns false, and ExecuteInitialize then throws FileNotFoundException.
    /// </summary>
    private static bool AssureExistingDatabaseAndThesaurus()
    {
      string dataPath = string.IsNullOrEmpty(_dataPath) ? ProAppDataPath : _dataPath;
      if (!Directory.Exists(dataPath))
      {
        return false;
      }

      string validatedPath = FileUtils.GetValidElsterDatabaseSubdirectory(dataPath);

      if (!Directory.Exists(validatedPath))
      {
        Directory.CreateDirectory(validatedPath);
      }

      // The database is ensured first; if that fails, the thesaurus is not attempted.
      if (!FileUtils.AssureExistingFileInTargetPath(ElsterDataPath, validatedPath, "Otter.sdb", "OtterTemplate.sdb"))
      {
        return false;
      }

      if (!FileUtils.AssureExistingFileInTargetPath(ElsterDataPath, validatedPath, "Elster.dd", "ElsTemplate.dd"))
      {
        return false;
      }

      var dbPathName = Path.Combine(validatedPath, "Otter.sdb");
      var dbPathNameAttr = File.GetAttributes(dbPathName);
      // Clears only the ReadOnly bit and keeps the other attributes, so the database file can be
      // written.
      File.SetAttributes(dbPathName, dbPathNameAttr & (~FileAttributes.ReadOnly));

      return true;
    }

    /// <summary>
    /// Reads Elster.dd from the database's own directory, so the password and the database always
    /// come from the same location; a path with no directory part yields an empty password.
    /// </summary>
    private static string GetPassword(string dbPathName)
    {
      var pathOnly = Path.GetDirectoryName(dbPathName);
      return string.IsNullOrEmpty(pathOnly) ? string.Empty : EncryptDecrypt.Decrypt(Path.Combine(pathOnly, "Elster.dd"));
    }

    protected void CheckIfObjectIsDisposed()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(GetType().ToString());
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Later calls return at once; the first call disposes OtterTools if present and marks the
    /// instance, after which SetParam and Initialize2 throw ObjectDisposedException.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (_disposed)
      {
        return;
      }

      {
        if (this.OtterTools != null)
        {
          this.OtterTools.Dispose();
        }


        _disposed = true;
      }
    }
  }
  public class OtterDataServerProvider
  {
    public static IOtterDataServer GetInitializedDataServer(string dataPath)
    {
      return GetInitializedDataServer(dataPath, string.Empty);
    }

    /// <summary>
    /// Each failed step returns null, and the finally block disposes the partly configured server.
    /// On success the local is cleared before the finally runs, so the caller owns and must dispose
    /// the returned server. An ElsterException from Initialize2 propagates after that disposal.
    /// </summary>
    public static IOtterDataServer GetInitializedDataServer(string dataPath, string appId)
    {
      IOtterDataServer dataServer = null;
      try
      {
        dataServer = new OtterDataServer();

        if (!string.IsNullOrEmpty(dataPath))
        {
          dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.DataPath, dataPath, out var errCode, out _);
          if (errCode != ElsterDbDeclarations.ErrorCode.Ok)
          {
            return null;
          }
        }

        if (!string.IsNullOrEmpty(appId))
        {
          dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.AppId, appId, out var errCode, out _);
          if (errCode != ElsterDbDeclarations.ErrorCode.Ok)
          {
            return null;
          }
        }

        if (!dataServer.Initialize2())
        {
          return null;
        }
        var result = dataServer;
        dataServer = null;
        return result;
      }
      finally
      {
        dataServer?.Dispose();
      }
    }

    /// <summary>
    /// A null server causes a NullReferenceException; there is no guard.
    /// </summary>
    public static int GetNumberOfOtterfiles(IOtterDataServer dataServer)
    {
      return dataServer.OtterfilesCount();
    }

    public static OtterfilesEntity GetSingleOtterfile(IOtterDataServer dataServer, Guid taxCaseGuid, string fileNameWithExtension)
    {
      return dataServer.GetSingleOtterfile(taxCaseGuid, fileNameWithExtension);
    }
  }
}
