/*
 * Keeps one PIN-protected certificate per tax case in an SQLite database whose file and key file
 * are copied from templates on first use. A caller sets the data path with SetParam and then calls
 * Initialize or Initialize2. Either one checks the files, loads the embedded entity mapping and
 * points its SQLite provider at the database, using the password read from the key file. Only that
 * step sets _entityContext, so GetCertificate, SetCertificate and DeleteCertificate work only
 * after it has succeeded, and each opens a scope on that context. FalconDataServerProvider runs
 * the whole sequence and disposes the store unless it hands it back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Hmg.Core.Persistence;
using Hmg.Core.Persistence.Runtime;
using Hmg.Core.Persistence.SqlQuery;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterFalconDataServer
{
    /// <summary>
    /// The certificate store on SQLite, set up like the Otter data server: the database and its
    /// key file are made from the installation's templates on first use.
    /// </summary>
    public class FalconDataServer : IFalconDataServer
    {
        private const string DbName = "Falcon.sdb";
        private const string DbTemplateName = "FalconTemplate.sdb";
        private const string KeyFileName = "Elster.dd";
        private const string KeyFileTemplateName = "ElsTemplate.dd";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so Initialize and Initialize2 of all instances in the process run one at a time
        /// while they create or check the shared database and key files.
        /// </summary>
        private static readonly object FalconMutex = new object();

        /// <summary>
        /// Set only through SetParam; ExecuteInitialize rejects it when null or empty.
        /// </summary>
        private string _dataPath;
        /// <summary>
        /// Null until an initialize succeeds, replaced on each later success, and set back to null
        /// by Dispose.
        /// </summary>
        private IEntityContext _entityContext;
        private bool _disposed;

        public static string GetDbName() => DbName;

        public void SetParam(ElsterDbDeclarations.ParamIdentifier identifier, string value, out ElsterDbDeclarations.ErrorCode errCode, out string errorText)
        {
            CheckIfObjectIsDisposed();
            errCode = ElsterDbDeclarations.ErrorCode.Ok;
            errorText = string.Empty;
            // Unknown identifiers don't throw, so the caller has to check errCode; it stays Ok for
            // DataPath and AppId.
            switch (identifier)
            {
                case ElsterDbDeclarations.ParamIdentifier.DataPath:
                    _dataPath = value;
                    break;
                case ElsterDbDeclarations.ParamIdentifier.AppId:
                    // The store is kept per data path; the application id does not change it.
                    break;
                default:
                    errCode = ElsterDbDeclarations.ErrorCode.GeneralElsterError;
                    errorText = string.Format(CultureInfo.InvariantCulture, "Param identifier {0} unknown", identifier);
                    break;
            }
        }

        public bool Initialize()
        {
            lock (FalconMutex)
            {
                try
                {
                    // Any failure, such as an empty data path or a missing resource, is logged
                    // with its message only and reported as false.
                    return ExecuteInitialize();
                }
                catch (Exception e)
                {
                    Log.Error(CultureInfo.CurrentCulture, "FalconDataServer.Initialize: {0}", e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike Initialize, this turns a failure into an ElsterException.
        /// </summary>
        public bool Initialize2()
        {
            lock (FalconMutex)
            {
                CheckIfObjectIsDisposed();
                try
                {
                    return ExecuteInitialize();
                }
                catch (Exception e)
                {
                    // Only the caught exception's message goes into the text;
                    // FalconDataServerProvider lets this exception pass after disposing the store.
                    throw new ElsterException(string.Format(CultureInfo.CurrentCulture, "Fehler beim Öffnen des Zertifikatsspeichers:\n{0}", e.Message), -2147220985);
                }
            }
        }

        public Tuple<byte[], string> GetCertificate(Guid taxCaseGuid)
        {
            CheckIfObjectIsDisposed();
            using (new EntityContextScope(_entityContext))
            {
                // Load throws ArgumentException when the tax case has no stored certificate, so
                // this never returns an empty entry.
                var entity = Load(taxCaseGuid);
                // The PIN is kept encrypted and is turned back into plain text here, while the
                // certificate bytes are returned as stored.
                return Tuple.Create(entity.CertificateAsBlob, ElsterEncryption.DecryptString(entity.Pin));
            }
        }

        public void SetCertificate(Guid taxCaseGuid, byte[] certificate, string pin)
        {
            CheckIfObjectIsDisposed();
            using (new EntityContextScope(_entityContext))
            {
                var accessor = new EntityAccessor<CertificatesEntity>();
                using (var transactionScope = new EntityTransactionScope())
                {
                    CertificatesEntity stored;
                    // The row is replaced rather than updated: an existing row for the tax case is
                    // deleted and a new one is created, both in the same transaction scope. That
                    // scope is completed only after both steps, so this method keeps one row per
                    // tax case.
                    if (accessor.TryLoadEntity(Query(taxCaseGuid), out stored))
                    {
                        accessor.Delete(stored);
                    }

                    var entity = accessor.New();
                    // Stored in Guid.ToString's default form, which is the same text Query
                    // compares against.
                    entity.TaxCaseGuid = taxCaseGuid.ToString();
                    entity.CertificateAsBlob = certificate;
                    // A null PIN is stored as the encrypted empty string, so GetCertificate later
                    // returns an empty PIN rather than null.
                    entity.Pin = ElsterEncryption.EncryptString(pin ?? string.Empty);
                    transactionScope.Complete();
                }
            }
        }

        public void DeleteCertificate(Guid taxCaseGuid)
        {
            CheckIfObjectIsDisposed();
            using (new EntityContextScope(_entityContext))
            {
                // Loaded before the transaction opens, so a tax case without a certificate throws
                // ArgumentException and no transaction is started.
                var entity = Load(taxCaseGuid);
                using (var transactionScope = new EntityTransactionScope())
                {
                    new EntityAccessor<CertificatesEntity>().Delete(entity);
                    transactionScope.Complete();
                }
            }
        }

        /// <summary>
        /// Expects an EntityContextScope to be open already, as each of its callers provides.
        /// </summary>
        private static CertificatesEntity Load(Guid taxCaseGuid)
        {
            CertificatesEntity entity;
            if (!new EntityAccessor<CertificatesEntity>().TryLoadEntity(Query(taxCaseGuid), out entity))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No certificate is stored for tax case {0}", taxCaseGuid), nameof(taxCaseGuid));
            }
            return entity;
        }

        private static EntityQuery Query(Guid taxCaseGuid)
        {
            var query = new EntityQuery();
            // Matches on the text form of the GUID, and both storing and lookup use
            // Guid.ToString(). For example, a GUID whose last byte is 1 and all others 0 gives
            // 00000000-0000-0000-0000-000000000001 on both sides.
            query.WherePhrase.Terms.AddCompare(CertificatesEntity.Fields.TaxCaseGuid, CompareOperator.Equal, taxCaseGuid.ToString());
            return query;
        }

        private bool ExecuteInitialize()
        {
            if (string.IsNullOrEmpty(_dataPath))
            {
                throw new FileNotFoundException("Der Datenpfad ist leer!");
            }

            // The files live in a subdirectory that FileUtils derives from the data path, not in
            // the data path itself.
            var databasePath = FileUtils.GetValidElsterDatabaseSubdirectory(_dataPath);
            // The database is created from its template when missing and must also be writable;
            // the key file only has to exist, copied from its template if needed.
            if (!FileUtils.AssureExistingAndWritableFileInTargetPath(ElsterDbDeclarations.ElsterDataPath, databasePath, DbName, DbTemplateName)
                || !FileUtils.AssureExistingFileInTargetPath(ElsterDbDeclarations.ElsterDataPath, databasePath, KeyFileName, KeyFileTemplateName))
            {
                throw new FileNotFoundException("Die Zertifikatsdatenbank existiert nicht und kann auch nicht erzeugt werden!");
            }

            // The entity mapping is the embedded resource Falcon.context (EntityContext folder).
            var assembly = Assembly.GetAssembly(typeof(FalconDataServer));
            // The first resource whose name ends with this text is taken, so the prefix in the
            // manifest name does not matter.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Falcon.context", StringComparison.Ordinal));
            if (resourceName == null)
            {
                throw new InvalidOperationException("Die Resource 'Falcon.context' existiert nicht!");
            }

            var contextDocument = new XmlDocument();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                contextDocument.Load(stream);
            }

            // Detached contexts are built straight from the mapping document, and the one named
            // Falcon is used.
            var contexts = PersistenceKernel.Instance.GetService<IContextManager>().CreateDetachedEntityContexts(contextDocument);
            var entityContext = contexts["Falcon"];
            var provider = entityContext.GetProviderInstance("SQLite");
            provider[DatabaseParameter.DataSource] = Path.Combine(databasePath, DbName);
            // The database password comes from the key file beside the database, read through
            // EncryptDecrypt.
            provider[DatabaseParameter.Password] = EncryptDecrypt.Decrypt(Path.Combine(databasePath, KeyFileName));

            // The old context is disposed only here, after the new one is fully set up, so a
            // failure in any step above leaves the previous context in use.
            _entityContext?.Dispose();
            _entityContext = entityContext;
            return true;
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
        /// Repeated calls return at once; the context is released only when called with disposing
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing && _entityContext != null)
            {
                _entityContext.Dispose();
                _entityContext = null;
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Builds a ready certificate store or returns null; a store that is not handed back is
    /// disposed.
    /// </summary>
    public class FalconDataServerProvider
    {
        /// <summary>
        /// An empty data path skips SetParam, and Initialize2 then throws an ElsterException
        /// because the path is empty. The store is disposed before that exception leaves.
        /// </summary>
        public static IFalconDataServer GetInitializedDataServer(string dataPath)
        {
            IFalconDataServer dataServer = null;
            try
            {
                dataServer = new FalconDataServer();

                if (!string.IsNullOrEmpty(dataPath))
                {
                    dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.DataPath, dataPath, out var errCode, out _);
                    if (errCode != ElsterDbDeclarations.ErrorCode.Ok)
                    {
                        return null;
                    }
                }

                if (!dataServer.Initialize2())
                {
                    return null;
                }

                // Clearing the local before returning hands ownership to the caller, so the
                // finally block disposes nothing. Every early return or exception leaves
                // dataServer set, and the finally block disposes it.
                var result = dataServer;
                dataServer = null;
                return result;
            }
            finally
            {
                dataServer?.Dispose();
            }
        }
    }
}
