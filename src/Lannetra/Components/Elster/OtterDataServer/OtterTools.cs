/*
 * Runs reads, count queries and deletes on stored otter file entities, each keyed by a tax case
 * Guid and a file name with extension. Each query method opens an EntityContextScope over
 * SqLiteEntityContext, so that property must be assigned before any query and is cleared again by
 * Dispose. Five of the query methods also wrap their work in an EntityTransactionScope; the two
 * count methods use only the context scope. The data path and app id live in static fields, so a
 * value set through one instance is seen by all instances.
 */
using Lannetra.Components.Elster.DbUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Hmg.Core.Persistence;
using Hmg.Core.Persistence.SqlQuery;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lannetra.Components.Elster.OtterDataServer
{
    #region Class: OtterTools
    public class OtterTools
    {
        #region Private Fields
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        #endregion

        #region Public Properties
        /// <summary>
        /// Context that every query method scopes itself to; once assigned it is owned here,
        /// because Dispose disposes it and sets it to null.
        /// </summary>
        public IEntityContext SqLiteEntityContext { get; set; }
        public bool HideProgressBar { get; set; }   // Progressbar ausblenden

        #endregion

        #region Private Fields
        /// <summary>
        /// Static, so SetDataPath on any instance replaces the value for every OtterTools instance.
        /// </summary>
        private static string _dataPath;
        private static string _appId;
        #endregion

        #region Constructor
        /// <summary>
        /// Konstruktor der Klasse
        /// </summary>
        internal OtterTools()
        {
            HideProgressBar = false;
        }
        #endregion

        /// <summary>
        /// Stores the value as given, without any check, so null or empty is kept unchanged.
        /// </summary>
        public void SetDataPath(string dataPath)
        {
            _dataPath = dataPath;
        }

        public void SetAppId(string appId)
        {
            _appId = appId;
        }

        /// <summary>
        /// Matches TaxCaseGuid case-insensitively against taxCaseGuid.ToString(), which gives the
        /// lowercase hyphenated form, so a stored uppercase value still matches. Returns null
        /// rather than an empty list when no row matches.
        /// </summary>
        internal IList<Tuple<string, string>> ExecGetListOfOtterfilesOnlyFileNameWithExtension(Guid taxCaseGuid)
        {
            IList<Tuple<string, string>> result = null;
            using (new EntityContextScope(SqLiteEntityContext))
            {
                // LoadEntities is called without a query, so every row is read and the filtering
                // happens in memory; the cost grows with all stored files, not just this tax
                // case's.
                var otterfiles = new EntityAccessor<OtterfilesEntity>().LoadEntities();

                using (var transactionScope = new EntityTransactionScope())
                {
                    foreach (var item in otterfiles)
                    {
                        if (String.Compare(item.TaxCaseGuid, taxCaseGuid.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The list is created only on the first match, which is why a tax case
                            // with no files yields null.
                            if (result == null)
                            {
                                result = new List<Tuple<string, string>>();
                            }
                            // Item1 is the TaxCaseGuid string exactly as stored in the row (its
                            // case may differ from the argument), and Item2 is the file name with
                            // extension.
                            result.Add(Tuple.Create(item.TaxCaseGuid, item.FileNameWithExtension));
                        }
                    }

                    transactionScope.Complete();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns only the FileAsBlob column of the matching row. A null result means either that
        /// TryLoadEntity found no row or that the row's blob column is null.
        /// </summary>
        internal Byte[] ExecGetSingleOtterfileBlob(Guid taxCaseGuid, String fileNameWithExtension)
        {
            Byte[] blob = null;
            using (new EntityContextScope(SqLiteEntityContext))
            {
                var connection = new EntityAccessor<OtterfilesEntity>();

                using (var transactionScope = new EntityTransactionScope())
                {
                    var otterfilesEntityQuery = new EntityQuery();
                    // Both compare terms go into the same WherePhrase. Unlike the list method,
                    // matching is left to the query's Equal comparison, with the Guid passed in
                    // its lowercase ToString form.
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.TaxCaseGuid, CompareOperator.Equal, taxCaseGuid.ToString());
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.FileNameWithExtension, CompareOperator.Equal, fileNameWithExtension);

                    OtterfilesEntity otterfilesEntity;
                    if (connection.TryLoadEntity(otterfilesEntityQuery, out otterfilesEntity))
                    {
                        blob = otterfilesEntity.FileAsBlob;
                    }

                    transactionScope.Complete();
                }
            }
            return blob;
        }

        /// <summary>
        /// Returns the entity loaded with every column of the row, or null when nothing matches.
        /// </summary>
        internal OtterfilesEntity ExecGetSingleOtterfile(Guid taxCaseGuid, String fileNameWithExtension)
        {
            OtterfilesEntity otterfilesEntityToReturn = null;
            using (new EntityContextScope(SqLiteEntityContext))
            {
                var connection = new EntityAccessor<OtterfilesEntity>();

                using (var transactionScope = new EntityTransactionScope())
                {
                    var otterfilesEntityQuery = new EntityQuery();
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.TaxCaseGuid, CompareOperator.Equal, taxCaseGuid.ToString());
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.FileNameWithExtension, CompareOperator.Equal, fileNameWithExtension);

                    OtterfilesEntity otterfilesEntity;
                    if (connection.TryLoadEntity(otterfilesEntityQuery, out otterfilesEntity))
                    {
                        // The loaded entity is a new object of its own, so it is the one returned;
                        // the copies below leave its values as loaded.
                        otterfilesEntityToReturn = otterfilesEntity;
                        otterfilesEntityToReturn.ColumnGuid = otterfilesEntity.ColumnGuid;
                        otterfilesEntityToReturn.TaxCaseGuid = otterfilesEntity.TaxCaseGuid;
                        otterfilesEntityToReturn.FileNameWithExtension = otterfilesEntity.FileNameWithExtension;
                        otterfilesEntityToReturn.FileAsBlob = otterfilesEntity.FileAsBlob;
                        otterfilesEntityToReturn.Year = otterfilesEntity.Year;
                        otterfilesEntityToReturn.BereitstellungId = otterfilesEntity.BereitstellungId;
                        otterfilesEntityToReturn.BereitstellungsTicket = otterfilesEntity.BereitstellungsTicket;
                        otterfilesEntityToReturn.MetaEMail = otterfilesEntity.MetaEMail;
                        otterfilesEntityToReturn.MetaEingangsTs = otterfilesEntity.MetaEingangsTs;
                        otterfilesEntityToReturn.MetaKmArt = otterfilesEntity.MetaKmArt;
                        otterfilesEntityToReturn.MetaAccountId = otterfilesEntity.MetaAccountId;
                        otterfilesEntityToReturn.MetaLieferticket = otterfilesEntity.MetaLieferticket;
                        otterfilesEntityToReturn.MetaSchemaVersion = otterfilesEntity.MetaSchemaVersion;
                        otterfilesEntityToReturn.MetaVerfuegbarBis = otterfilesEntity.MetaVerfuegbarBis;
                        otterfilesEntityToReturn.DPReferenzId = otterfilesEntity.DPReferenzId;
                        otterfilesEntityToReturn.DPEncoding = otterfilesEntity.DPEncoding;
                        otterfilesEntityToReturn.DPGroesse = otterfilesEntity.DPGroesse;

                        otterfilesEntityToReturn.ReserveInt1 = otterfilesEntity.ReserveInt1;
                        otterfilesEntityToReturn.ReserveInt2 = otterfilesEntity.ReserveInt2;
                        otterfilesEntityToReturn.ReserveInt3 = otterfilesEntity.ReserveInt3;

                        otterfilesEntityToReturn.ReserveString1 = otterfilesEntity.ReserveString1;
                        otterfilesEntityToReturn.ReserveString2 = otterfilesEntity.ReserveString2;
                        otterfilesEntityToReturn.ReserveString3 = otterfilesEntity.ReserveString3;

                        otterfilesEntityToReturn.ReserveBlob1 = otterfilesEntity.ReserveBlob1;
                        otterfilesEntityToReturn.ReserveBlob2 = otterfilesEntity.ReserveBlob2;
                        otterfilesEntityToReturn.ReserveBlob3 = otterfilesEntity.ReserveBlob3;

                        otterfilesEntityToReturn.ReserveBool1 = otterfilesEntity.ReserveBool1;
                        otterfilesEntityToReturn.ReserveBool2 = otterfilesEntity.ReserveBool2;
                        otterfilesEntityToReturn.ReserveBool3 = otterfilesEntity.ReserveBool3;

                        otterfilesEntityToReturn.ReserveDate1 = otterfilesEntity.ReserveDate1;
                        otterfilesEntityToReturn.ReserveDate2 = otterfilesEntity.ReserveDate2;
                        otterfilesEntityToReturn.ReserveDate3 = otterfilesEntity.ReserveDate3;
                    }

                    transactionScope.Complete();
                }
            }
            return otterfilesEntityToReturn;
        }

        /// <summary>
        /// Both branches return inside the two using blocks, so the transaction scope is disposed
        /// without Complete being called; only a read happens inside it.
        /// </summary>
        internal bool ExecOtterfileForTaxCaseGuidExist(Guid taxCaseGuid, String fileNameWithExtension)
        {
            using (new EntityContextScope(SqLiteEntityContext))
            {
                var connection = new EntityAccessor<OtterfilesEntity>();

                using (var transactionScope = new EntityTransactionScope())
                {
                    OtterfilesEntity otterfilesEntity;

                    var otterfilesEntityQuery = new EntityQuery();
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.TaxCaseGuid, CompareOperator.Equal, taxCaseGuid.ToString());
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.FileNameWithExtension, CompareOperator.Equal, fileNameWithExtension);
                    if (connection.TryLoadEntity(otterfilesEntityQuery, out otterfilesEntity))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// With no matching row nothing is deleted and nothing is reported. Complete runs only
        /// after Delete returns, so an exception from Delete leaves the scope uncompleted.
        /// </summary>
        internal void ExecDeleteSingleOtterfile(Guid taxCaseGuid, String fileNameWithExtension)
        {
            using (new EntityContextScope(SqLiteEntityContext))
            {
                var connection = new EntityAccessor<OtterfilesEntity>();

                using (var transactionScope = new EntityTransactionScope())
                {
                    OtterfilesEntity otterfilesEntity;

                    var otterfilesEntityQuery = new EntityQuery();
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.TaxCaseGuid, CompareOperator.Equal, taxCaseGuid.ToString());
                    otterfilesEntityQuery.WherePhrase.Terms.AddCompare(OtterfilesEntity.Fields.FileNameWithExtension, CompareOperator.Equal, fileNameWithExtension);
                    if (connection.TryLoadEntity(otterfilesEntityQuery, out otterfilesEntity))
                    {
                        connection.Delete(otterfilesEntity);
                    }

                    transactionScope.Complete();
                }
            }
        }

        /// <summary>
        /// Counts through the OtterfilesCount loader without a transaction scope; the loaded
        /// result's Otterfiles field is returned as the count.
        /// </summary>
        internal int ExecCountAllOtterfiles()
        {
            int rowCount;

            using (new EntityContextScope(SqLiteEntityContext))
            {
                var countResult = OtterfilesCount.LoadEntityOtterfilesCount();

                rowCount = countResult.Otterfiles;
            }

            return rowCount;
        }

        /// <summary>
        /// Takes the tax case Guid as a string and passes it unchanged to the loader. Returns the
        /// Otterfiles value of the first returned entity, or 0 when the loader returns null or an
        /// empty list. For example, a list whose first entry has Otterfiles = 3 yields 3, and any
        /// further entries are ignored.
        /// </summary>
        internal int GetCountOtterfilesForTaxCasGuid(string taxCaseGuid)
        {
            int anzTupelItems = 0;

            using (new EntityContextScope(SqLiteEntityContext))
            {
                var anzahlOtterfilesExistierenBereitsEntities = OtterfilesCountForTaxCaseGuid.LoadEntitiesOtterfilesCountForTaxCaseGuid(taxCaseGuid);

                if (anzahlOtterfilesExistierenBereitsEntities != null)
                {
                    anzTupelItems = anzahlOtterfilesExistierenBereitsEntities.Count > 0 ? anzahlOtterfilesExistierenBereitsEntities[0].Otterfiles : 0;
                }
            }
            return anzTupelItems;
        }
        /// <summary>
        /// Throws ObjectDisposedException, named with the runtime type, once Dispose has run.
        /// </summary>
        protected void CheckIfObjectIsDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().ToString());
        }
        #region IDispose Implementation

        private bool _disposed;
        public void Dispose()
        {
            // SuppressFinalize after an explicit Dispose keeps the finalizer from running a second
            // Dispose(false).
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls no-ops. Only when disposing is true is the
        /// managed context disposed and cleared; on the finalizer path it is left alone, since it
        /// may already have been finalized.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // dispose here
                if (SqLiteEntityContext != null)
                {
                    SqLiteEntityContext.Dispose();
                    // Clearing the property leaves the query methods without a context afterwards.
                    SqLiteEntityContext = null;
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Passes false, so only the disposed flag is set and the context is not touched.
        /// </summary>
        ~OtterTools()
        {
            Dispose(false);
        }


        #endregion
    }
    #endregion
}
