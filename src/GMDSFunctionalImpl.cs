/*
 * Keeps per-object metadata in a SQLite store behind IDataStorageAdapter, with binary property
 * values written as side files under the database folder. Each public call opens a connector with
 * BeginActions; write calls first take a number from the shared TransactionNumberManager and then
 * go through the private Basic helpers, which read or write DBMetadata rows and BinaryDataHandler
 * files. Batch calls close their connector after a fixed number of items and open a new one,
 * taking a new transaction number per connector. Reads whose file time differs from the stored
 * time replace the stored row, reusing its old change index. Static helpers build side-file paths,
 * switching to a primary-key layout for long paths, and a named mutex lets callers serialize
 * access across processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using Ellemex.Framework.SmmBasics.Extensions;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.Toolkit;

namespace Ellemex.Framework.GlobalMetadataStore
{
    /// <summary>
    /// Owns the adapter, version handler, transaction number manager and cleaner, so an instance
    /// must be disposed; the adapter is created first because every other member is built on it.
    /// </summary>
    class GMDSFunctionalImpl : IDisposable
    {
        /// <summary>
        /// Configuration key read by Identifier; its stored value must be text that the Guid
        /// constructor accepts, or Identifier throws.
        /// </summary>
        public const string KeyDbId = "DatabaseIdentifier";
        public const string DatabaseVersion = "DatabaseVersion";
        /// <summary>
        /// Set by the constructor and set to null by Dispose; many public methods test it and then
        /// skip their work, returning a default such as InvalidChangeIndex, null or an empty list.
        /// </summary>
        private IDataStorageAdapter dataStorageAdapter;
        private ExtractorVersionHandler extractorVersionHandler;
        /// <summary>
        /// Shared with the SQLiteAdapter through its TransactionNumberManager property; every write
        /// path calls IncreaseTransactionNumber on it before touching rows.
        /// </summary>
        private TransactionNumberManager transactionNumberManager;
        private string databaseFolder;
        /// <summary>
        /// For a database at C:\data\gmds.db the constructor sets databaseFolder to C:\data,
        /// databaseRoot to C:\, databaseRootWithoutSeparator to C: and databaseFolderWithoutRoot to
        /// data.
        /// </summary>
        private string databaseRoot;
        private string databaseRootWithoutSeparator;
        private string databaseFolderWithoutRoot;
        /// <summary>
        /// Volume-relative start of every side-file path, built as separator + folder without root
        /// + BinaryDataHandler.BaseFolderName; GetStorageFileMediaPath and SetFileChanged append
        /// hash folders and names to it.
        /// </summary>
        private string binaryHandlerBaseFolder;
        private const string globalLockId = "AF96BA46-477B-459F-BAD6-13722E9AA2A5";
        /// <summary>
        /// Created without initial ownership and static, so one Mutex object per process; every
        /// process that opens the same name waits on the same system mutex.
        /// </summary>
        private static Mutex globalAccessorLock = new Mutex(false, globalLockId);

        private static IPropertyKey modificationTimeKey = PropertyKeyFactory.Create(PredefinedPropertyKey.DatFileModificationTime);
        /// <summary>
        /// Maps a value 0 to 15 to one upper-case hex character; AppendFolderPathFromObjectPK
        /// indexes it with a single nibble.
        /// </summary>
        private static char[] hexDigits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// A side-file path is switched to the primary-key layout only when its length is strictly
        /// greater than this; 230 characters keeps the fast layout, 231 does not.
        /// </summary>
        private static int MaxPathLengthForFastHandling = 230;
        /// <summary>
        /// Folder prefix that starts the long-path layout built by GetPartPathFromPkandIdObject,
        /// for example Z\ on Windows.
        /// </summary>
        private static string LongPathHandlingPath = "Z" + Path.DirectorySeparatorChar.ToString();
        
        /// <summary>
        /// Built with the adapter, folder and a count of 120000; DeleteOneMetadataBasic calls
        /// EnableIsNeededToClean on it when side files could not be removed.
        /// </summary>
        BinaryFilesCleaner cleaner;

        /// <summary>
        /// After this many items a batch connector is disposed, which commits it, and the next item
        /// opens a new connector after a 100 ms pause. Each new connector in StoreManyMetadata,
        /// DeleteManyMetadata and ChangeManyMediaObjectIds takes a new transaction number; 1000
        /// deletes with start number n give indexes with 400 entries of n, 400 of n+1 and 200 of
        /// n+2.
        /// </summary>
        public const int StoreManyBatchNum = 600; 
        public const int DeleteManyBatchNum = 400;   
        /// <summary>
        /// Returned by single-item write calls when the adapter has been disposed, instead of a
        /// real transaction number.
        /// </summary>
        public const int InvalidChangeIndex = -1; 
        public const int ChangeManyBatchNum = 600;  
        /// <summary>
        /// Shared empty array that ChangeManyMediaObjectIds returns after disposal, so no new list
        /// is allocated per call.
        /// </summary>
        internal static readonly long[] NoChangeIndexes = new long[0]; 

        /// <summary>
        /// Any failure while building the members disposes what was already built and is rethrown
        /// as GlobalMetadataStoreDatabaseException with DBErrorCode.CannotCreateGmds, keeping the
        /// first exception as inner exception.
        /// </summary>
        public GMDSFunctionalImpl(string databasePath, ISimpleIpc messenger)
        {
            try
            {
                // A bare file name or other relative path is taken from the current folder.
                databasePath = Path.GetFullPath(databasePath);
                databaseFolder = Path.GetDirectoryName(databasePath);
                // The adapter opens the database file inside this folder, so the folder has to
                // exist before the adapter is created.
                if (!Directory.Exists(databaseFolder))
                {
                    Directory.CreateDirectory(databaseFolder);
                }
                dataStorageAdapter = new SQLiteAdapter(databasePath, messenger);

                databaseRoot = Path.GetPathRoot(databasePath);  // Cut Prefix “\\?\” 
                // Strips the trailing separator from the root; for C:\ the last separator is at
                // index 2, giving C:. A root with no separator is kept as it is.
                int slashPos = databaseRoot.LastIndexOf(Path.DirectorySeparatorChar); 
                databaseRootWithoutSeparator= (slashPos == -1) ? databaseRoot : databaseRoot.Substring(0, slashPos); 
                // Cutting databaseRoot.Length characters off databaseFolder leaves the folder path
                // relative to the volume, for example data from C:\data.
                databaseFolderWithoutRoot = databaseFolder.Substring(databaseRoot.Length);  // database folder with “\\?\” 

                // The side-file folder is created here, before the handlers that write into it are
                // set up.
                BinaryDataHandler.CreateDbExtensionPath(databaseFolder);

                binaryHandlerBaseFolder = Path.DirectorySeparatorChar.ToString() + databaseFolderWithoutRoot + BinaryDataHandler.BaseFolderName;

                // The version history comes from an embedded resource; ExtractorVersionHandler
                // later filters metadata on read and write by extractor version.
                extractorVersionHandler = new ExtractorVersionHandler(GetExtractorVersionHistoryStream(),
                                                                      dataStorageAdapter, databaseFolder);
                transactionNumberManager = new TransactionNumberManager(dataStorageAdapter, databaseFolder);
                (dataStorageAdapter as SQLiteAdapter).TransactionNumberManager = transactionNumberManager;
                cleaner = new BinaryFilesCleaner(dataStorageAdapter, databaseFolder, 120000);
            }
            catch (Exception e)
            {
                // Dispose checks each member for null, so it releases only the parts built before
                // the exception.
                Dispose();
                throw new GlobalMetadataStoreDatabaseException(DBErrorCode.CannotCreateGmds, "Cannot Create GMDS.", e);
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            // Suppressing finalization after a full dispose keeps the finalizer from reporting
            // NotDisposedError for an instance that was released correctly.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from the finalizer (disposing false) it only reports the missing Dispose and
        /// touches no member, since those objects may already have been finalized. Otherwise
        /// members are disposed in reverse order of construction, with the adapter last because the
        /// others were built on it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                this.NotDisposedError();
                return;
            }

            if (cleaner != null)
            {
                cleaner.Dispose();
                cleaner = null;
            }

            if (transactionNumberManager != null)
            {
                transactionNumberManager.Dispose();
            }

            if (extractorVersionHandler != null)
            {
                extractorVersionHandler.Dispose();
                extractorVersionHandler = null;
            }

            if (dataStorageAdapter != null)
            {
                dataStorageAdapter.Dispose();
                dataStorageAdapter = null;
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~GMDSFunctionalImpl()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// DateTime.MinValue marks an offline file: the row is read without a date check and is
        /// never rewritten. Otherwise, when the stored time differs from fileChangeTime and the row
        /// is not deleted, the row is replaced by an empty object carrying the new time, and the
        /// returned object is reset in place to match. Returns null when no row exists.
        /// </summary>
        public ObjectMetadata GetOneMetadata(MediaObjectId id, DateTime fileChangeTime, IEnumerable<IPropertyKey> keys)
        {
            ObjectMetadata resultMetadata = null;

            // handle the offline files
            if (fileChangeTime == DateTime.MinValue)
            {
                resultMetadata = GetOneMetadataForOfflineFile(id, keys); 
            }
            else
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.AddListener))
                {
                    resultMetadata = GetOneMetadataBasic(connection, id, fileChangeTime, keys);

                    // MetadataComparer.AreEqual decides whether the times match, so the reset
                    // happens only when the comparer reports a difference and only for a row not
                    // marked deleted.
                    if (resultMetadata != null
                        && !MetadataComparer.AreEqual(fileChangeTime, resultMetadata.ExtractionInfo.FileModificationTime)
                        && !resultMetadata.DatabaseInfo.IsDeleted)
                    {
                        ObjectMetadata toStoreMetadata 
                            = GetMetadataToStoreAndAdaptResultMetadata(resultMetadata, fileChangeTime, resultMetadata.LastChangeIndex);
                        // The reset keeps the old change index, so reading a changed file takes no
                        // new transaction number and is stored on the same read connector.
                        StoreMetadataBasic(connection, id, toStoreMetadata, toStoreMetadata.LastChangeIndex);
                    }
                }

                // close the connection before add the feilds to metadata object shells in NAS
                AddFileModificationTime(keys, resultMetadata); 
            }
            return resultMetadata;
        }

        [Conditional("DEBUG")]
        private static void CheckFileTimes(IObjectMetadata md)
        {
        }

        /// <summary>
        /// Passes checkDate false, so every requested key is deserialized whatever the stored time,
        /// and the row is not reset.
        /// </summary>
        public ObjectMetadata GetOneMetadataForOfflineFile(MediaObjectId id, IEnumerable<IPropertyKey> keys)
        {
            ObjectMetadata resultMetadata = null;
            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.AddListener))
            {
                resultMetadata = GetOneMetadataBasic(connection, id, DateTime.MinValue, keys, false);
            }

            // close the connection before add the fields to metadata object shells in NAS
            AddFileModificationTime(keys, resultMetadata);  
            return resultMetadata;
        }

        /// <summary>
        /// Adds the file modification time as a general property only when the caller asked for
        /// that key, a result exists, and the property is not already present; the value comes from
        /// ExtractionInfo.FileModificationTime.
        /// </summary>
        private static void AddFileModificationTime(IEnumerable<IPropertyKey> keys, ObjectMetadata result)
        {
            if (keys != null && keys.Contains(modificationTimeKey)
                && result != null && result.GeneralMetadata != null
                && !result.GeneralMetadata.HasProperty(modificationTimeKey))
            {
                result.GeneralMetadata.SetTimestamp(modificationTimeKey, result.ExtractionInfo.FileModificationTime, true);
            }
        }

        /// <summary>
        /// Reads every query on one connector and maps each id to its result, with null for ids
        /// that have no row; a duplicate ObjectId in queryInfos makes Dictionary.Add throw
        /// ArgumentException. Rows whose time changed are collected and reset after all reads: one
        /// reset runs on the read connector, more than one run in batches after it is closed.
        /// </summary>
        public IDictionary<MediaObjectId, IObjectMetadata> GetManyMetadata(IEnumerable<MetadataQuery> queryInfos, IEnumerable<IPropertyKey> keys)
        {
            //key = MediaObjectID, value = ObjectMetadata
            var resultMetadataDict = new Dictionary<MediaObjectId, IObjectMetadata>();

            int countOfToStoreMetadata = 0;
            var toStoreMetadataDict = new Dictionary<MediaObjectId, IObjectMetadata>();

            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.AddListener))
            {
                foreach (var queryInfo in queryInfos)
                {
                    var resultMetadata = GetOneMetadataBasic(connection, queryInfo.ObjectId, queryInfo.FileChangeDate, keys);

                    // The MinValue test keeps offline queries from being reset;
                    // GetOneMetadataBasic already skips the date check for them.
                    if (resultMetadata != null && queryInfo.FileChangeDate != DateTime.MinValue
                        && !MetadataComparer.AreEqual(resultMetadata.ExtractionInfo.FileModificationTime, queryInfo.FileChangeDate)
                        && !resultMetadata.DatabaseInfo.IsDeleted)
                    {
                        var toStoreMetadata 
                            = GetMetadataToStoreAndAdaptResultMetadata(resultMetadata, queryInfo.FileChangeDate, resultMetadata.LastChangeIndex);
                        // The result object has already been reset in place here, so the returned
                        // dictionary and the stored rows agree before the store runs.
                        toStoreMetadataDict.Add(queryInfo.ObjectId, toStoreMetadata);
                    }
                    resultMetadataDict.Add(queryInfo.ObjectId, resultMetadata);
                }

                countOfToStoreMetadata = toStoreMetadataDict.Count;

                if(countOfToStoreMetadata == 1)
                {
                    var item = toStoreMetadataDict.First();
                    // Stored with the change index carried by the new object, which is the old
                    // row's index, so no transaction number is taken.
                    StoreMetadataBasic(connection, item.Key, item.Value, item.Value.DatabaseInfo.LastChangeIndex);
                }
            }
            // Runs after the read connector is disposed, because StoreMetadataBasicBatched opens
            // its own transactional connectors.
            if (countOfToStoreMetadata > 1) //open a new connection
            {
                StoreMetadataBasicBatched(toStoreMetadataDict);
            }  
            return resultMetadataDict;
        }

        /// <summary>
        /// Brings a returned object in line with the reset row: new time, no tried-to-extract
        /// marks, and poisoned and license flags cleared.
        /// </summary>
        private static void ClearObjectMetadata(ObjectMetadata resultMetadata, DateTime fileChangeTime)
        {
            resultMetadata.ExtractionInfo.FileModificationTime = fileChangeTime;
            resultMetadata.ExtractionInfo.ClearHasPropertyBeenTriedToExtract();
            resultMetadata.ExtractionInfo.IsPoisoned = false;
            resultMetadata.ExtractionInfo.IsLimitedByLicense = false;
        }

        /// <summary>
        /// Builds the object that replaces the stored row from the new time and the previous change
        /// index; resultMetadata may be null, as GetFile passes, and then only the new object is
        /// built.
        /// </summary>
        private static ObjectMetadata GetMetadataToStoreAndAdaptResultMetadata(ObjectMetadata resultMetadata, DateTime fileChangeTime, long lastChangeIndex)
        {
            var toStore = new ObjectMetadata(fileChangeTime, lastChangeIndex, true);

            if (resultMetadata != null)
            {
                ClearObjectMetadata(resultMetadata, fileChangeTime);
            }
            return toStore;
        }

        /// <summary>
        /// Opens connectors with a transaction, a listener and CommitResult but without
        /// BroadcastChanges, and stores each item with its own carried change index. Every
        /// StoreManyBatchNum items the connector is disposed, which commits that batch. If an item
        /// throws, the finally block disposes the open connector with NeededToCommit false, so only
        /// the current batch is dropped and earlier batches stay.
        /// </summary>
        private void StoreMetadataBasicBatched(Dictionary<MediaObjectId, IObjectMetadata> mediaObjectDictNeededToInvalid)
        {
            BeginActionTypes actionType = BeginActionTypes.StartTransaction |
                                          BeginActionTypes.AddListener |
                                          BeginActionTypes.CommitResult;

            IDataStorageConnector connection = null;
            try
            {
                int count = 0;
                foreach (var pair in mediaObjectDictNeededToInvalid)
                {
                    if (connection == null)
                    {
                        connection = dataStorageAdapter.BeginActions(actionType);
                    }
                    StoreMetadataBasic(connection, pair.Key, pair.Value, pair.Value.DatabaseInfo.LastChangeIndex);
                    ++count;
                    if (count == StoreManyBatchNum)
                    {
                        count = 0;
                        // The field is cleared before Dispose so that, if Dispose throws, the
                        // finally block does not dispose the same connector a second time.
                        var c = connection;
                        connection = null;
                        c.Dispose();
                        Thread.Sleep(100);
                    }
                }
                if (connection != null)
                {
                    var c = connection;
                    connection = null;
                    c.Dispose();
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.NeededToCommit = false;
                    connection.Dispose();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Returns null when no row or no metadata blob exists; otherwise deserializes every
        /// property (null key filter) and returns the union of the keys of the general container
        /// and of each stream container.
        /// </summary>
        public IEnumerable<IPropertyKey> GetKeys(MediaObjectId id)
        {
            IEnumerable<IPropertyKey> keys = null;
            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.None))
            {
                string strId = id.ToString();
                DBMetadata dbMd = new DBMetadata() { PKMediaObject = 0, Metadata = new byte[0] };
                if (dataStorageAdapter.GetMetadata(connection, strId, dbMd) && dbMd.Metadata != null)
                {
                    BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, id, dbMd.PKMediaObject.Value);
                    ObjectMetadata resultMetadata = MetadataConverter.DeserializeMetadata(new MemoryStream(dbMd.Metadata), null, binaryHandler);
                    HashSet<IPropertyKey> keyHash = new HashSet<IPropertyKey>(resultMetadata.GeneralMetadata.PropertyList);
                    for (int i = 0; i < resultMetadata.StreamCount; i++)
                    {
                        keyHash.UnionWith(resultMetadata.GetStreamMetadata(i).PropertyList);
                    }
                    keys = keyHash;
                }
            }
            return keys;
        }

        /// <summary>
        /// Comes from the transaction number manager, not from a query, so it reflects numbers
        /// handed out even by writes that changed no row.
        /// </summary>
        public long LastChangeIndex
        {
            get
            {
                return transactionNumberManager.TransactionNumber;
            }
        }

        /// <summary>
        /// Returns an empty list when start is not less than end; which bounds are inclusive is
        /// decided by GetMetadataIdsBetween.
        /// </summary>
        public IEnumerable<MediaObjectId> GetChangedObjectIdsBetween(long start, long end)
        {
            var md = new List<MediaObjectId>();
            if (start < end)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.None))
                {
                    var strIds = dataStorageAdapter.GetMetadataIdsBetween(connection, start, end);
                    foreach (var id in strIds)
                    {
                        MediaObjectId moid = new MediaObjectId(id);
                        md.Add(moid);
                    }
                }
            }
            return md;
        }

        /// <summary>
        /// Returns null after disposal or when the key has no entry or the entry has a null value.
        /// </summary>
        public string GetConfiguration(string name)
        {
            string value = null;

            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.None))
                {
                    var cfg = dataStorageAdapter.GetConfiguration(connection, name);
                    if (cfg != null)
                    {
                        value = cfg.Value;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Does nothing after disposal; the value is stored under key through StoreConfiguration on
        /// a connector opened with no action flags.
        /// </summary>
        public void SetConfiguration(string key, string value)
        {
            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.None))
                {
                    var cfg = new DBConfiguration() { Key = key, Value = value };
                    dataStorageAdapter.StoreConfiguration(connection, cfg);
                }
            }
        }

        /// <summary>
        /// A transaction number is taken before the store and returned even when the row was
        /// unchanged; NeededToCommit follows StoreMetadataBasic's result, so an unchanged store
        /// commits nothing. Returns InvalidChangeIndex after disposal.
        /// </summary>
        public long StoreOneMetadata(MediaObjectId id, IObjectMetadata metadata)
        {
            int transNumber = InvalidChangeIndex;
            if (dataStorageAdapter != null)
            {
                var actionType = BeginActionTypes.BroadcastChanges | BeginActionTypes.AddListener;
                using (var connection = dataStorageAdapter.BeginActions(actionType))
                {
                    transNumber = transactionNumberManager.IncreaseTransactionNumber();
                    connection.NeededToCommit = StoreMetadataBasic(connection, id, metadata, transNumber);
                }
            }
            return transNumber;
        }

        /// <summary>
        /// Returns null after disposal. One transaction number is taken per connector and added
        /// once per batch, not per item, so 1300 items give three indexes. A batch is committed
        /// only when at least one of its items changed its row.
        /// </summary>
        public IEnumerable<long> StoreManyMetadata(IDictionary<MediaObjectId, IObjectMetadata> metadatas)
        {
            if (dataStorageAdapter == null)
            {
                return null;
            }

            var indexes = new List<long>();
            BeginActionTypes actionType = BeginActionTypes.All;
            IDataStorageConnector connection = null;
            try
            {
                bool connectionNeededToCommit = false;  
                int count = 0;  
                int transNumber = InvalidChangeIndex;
                foreach(var item in metadatas)
                {
                    if (connection == null) 
                    {
                        connection = dataStorageAdapter.BeginActions(actionType);
                        transNumber = transactionNumberManager.IncreaseTransactionNumber(); 
                        indexes.Add(transNumber);
                    }
                    // StoreMetadataBasic is on the left of the && and so runs for every item; the
                    // right side only stops the flag from being set again once true.
                    if (StoreMetadataBasic(connection, item.Key, item.Value, transNumber) && !connectionNeededToCommit)
                    {
                        connectionNeededToCommit = true;  
                    }
                    ++count;
                    if (count == StoreManyBatchNum)  
                    {
                        count = 0;
                        connection.NeededToCommit = connectionNeededToCommit;
                        var c = connection;
                        connection = null;
                        c.Dispose();
                        connectionNeededToCommit = false;  
                        // Pauses between batches; the next item opens a new connector and takes a
                        // new transaction number.
                        Thread.Sleep(100);
                    }
                }
                if (connection != null)
                {
                    connection.NeededToCommit = connectionNeededToCommit;
                    var c = connection;
                    connection = null;
                    c.Dispose();
                }
            }
            finally
            {
                // Reached with a live connector only when an item threw; the current batch is
                // disposed uncommitted while batches already disposed stay committed.
                if (connection != null)
                {
                    connection.NeededToCommit = false;
                    connection.Dispose();
                    connection = null;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Takes a transaction number and deletes the row and its side files on a connector that
        /// broadcasts changes; returns InvalidChangeIndex after disposal.
        /// </summary>
        public long DeleteOneMetadata(MediaObjectId id)
        {
            int transNumber = InvalidChangeIndex;
            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.BroadcastChanges | BeginActionTypes.AddListener))
                {
                    transNumber = transactionNumberManager.IncreaseTransactionNumber();
                    DeleteOneMetadataBasic(connection, id, transNumber);
                }
            }
            return transNumber;
        }

        /// <summary>
        /// Returns one index per id, repeating the batch's transaction number for every id in that
        /// batch, and an empty list after disposal. On an exception the current batch is disposed
        /// without commit.
        /// </summary>
        public IEnumerable<long> DeleteManyMetadata(IEnumerable<MediaObjectId> ids)
        {
            BeginActionTypes actionType = BeginActionTypes.All;     //use batch to save time
            var indexes = new List<long>();
            if (dataStorageAdapter != null)
            {
                int count = 0;  //how many operation done at this time
                IDataStorageConnector connection = null;
                try
                {
                    int transNumber = InvalidChangeIndex;
                    foreach (var id in ids)
                    {
                        if (connection == null) //just create new connection when last connection is close.
                        {
                            connection = dataStorageAdapter.BeginActions(actionType);
                            transNumber = transactionNumberManager.IncreaseTransactionNumber();
                        }
                        DeleteOneMetadataBasic(connection, id, transNumber);
                        indexes.Add(transNumber);

                        ++count;
                        if (count == DeleteManyBatchNum)    //every 400 Objects, close connection to save time and get a new connection.
                        {
                            count = 0;
                            var c = connection;
                            connection = null;
                            c.Dispose();
                            Thread.Sleep(100);
                        }
                    }
                    if (connection != null)
                    {
                        var c = connection;
                        connection = null;
                        c.Dispose();
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.NeededToCommit = false;
                        connection.Dispose();
                        connection = null;
                    }
                }
            }
            return indexes;
        }

        /// <summary>
        /// A transaction number is taken even when the row is missing or nothing is removed. The
        /// row is rewritten, with that index and the optional time, only when a property or a
        /// tried-to-extract mark was removed. keys must not be null.
        /// </summary>
        public long DeleteMetadataSpecificEntries(MediaObjectId id, IEnumerable<IPropertyKey> keys, IEnumerable<IPropertyKey> keysToDeleteFromPropertiesHaveBeenTriedToExtract, System.DateTime? lastChangedTime = null)
        {
            // The number is taken before the row is read, so a missing id still consumes one and
            // returns it.
            int transNumber = InvalidChangeIndex;
            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.BroadcastChanges | BeginActionTypes.AddListener))
                {
                    transNumber = transactionNumberManager.IncreaseTransactionNumber();
                    DBMetadata readMd = new DBMetadata() { PKMediaObject = 0, Metadata = new byte[0], ExtractedFields = new byte[0] };
                    string strId = id.ToString();
                    if (dataStorageAdapter.GetMetadata(connection, strId, readMd) && readMd.Metadata != null)
                    {
                        BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, id, readMd.PKMediaObject.Value);
                        ObjectMetadata resultMetadata = MetadataConverter.DeserializeMetadata(new MemoryStream(readMd.Metadata), null, binaryHandler);
                        // ExtractedFields is reloaded so the rewrite below serializes the existing
                        // list back rather than an empty one.
                        if (readMd.ExtractedFields != null)
                        {
                            resultMetadata.ExtractedFields = MetadataConverter.DeserializePropertyKeyList(new MemoryStream(readMd.ExtractedFields));
                        }
                        // Both removals are called on separate lines, so tried-to-extract marks
                        // are removed even when RemoveKeys already reported a change. RemoveKeys
                        // also deletes the side files of removed byte[] properties before the row
                        // is rewritten.
                        bool changed = RemoveKeys(resultMetadata, keys, id, readMd.PKMediaObject.Value);
                        bool removeHaveBeenTried = RemoveKeysFromHasBeenTriedToExtract(resultMetadata, keysToDeleteFromPropertiesHaveBeenTriedToExtract);

                        if (changed || removeHaveBeenTried)
                        {
                            // Serialized with a null binary handler, so only the blob goes into
                            // the row here.
                            readMd.Metadata = MetadataConverter.SerializeMetadata(resultMetadata, null).ToArray();
                            readMd.ExtractedFields = MetadataConverter.SerializePropertyKeyList(resultMetadata.ExtractedFields).ToArray();
                            readMd.LastChangeIndex = transNumber;
                            if (lastChangedTime.HasValue)
                            {
                                // Without lastChangedTime the time read from the row is written
                                // back as it was.
                                readMd.FileModificationTime = lastChangedTime;
                            }
                            dataStorageAdapter.StoreMetadata(connection, strId, readMd);
                        }
                    }
                }
            }
            return transNumber;
        }

        /// <summary>
        /// Returns at once for null or empty input. All ids go through one connector opened with
        /// every action flag, in chunks of at most 1000; 2500 ids give chunks of 1000, 1000 and
        /// 500. No transaction number is taken, and isOnlyAddingMark is passed through to the
        /// adapter for every chunk.
        /// </summary>
        public void DeleteMediaObjects(IEnumerable<MediaObjectId> mediaObjectIds, bool isOnlyAddingMark)
        {
            if (mediaObjectIds == null || mediaObjectIds.Any() == false)
            {
                return;
            }

            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.All))
                {
                    var allIds = mediaObjectIds.Select((MediaObjectId mid) => mid.ToString());
                    while (allIds.Any())
                    {
                        // Take and Skip work on the lazy query, so allIds is rebuilt to start
                        // after the chunk just taken.
                        var ids = allIds.Take(1000);
                        allIds = allIds.Skip(1000);
                        dataStorageAdapter.DeleteMediaObjects(connection, ids, isOnlyAddingMark);
                    }
                } //dispose will commit transaction
            }
        }

        /// <summary>
        /// Returns up to maxCount ids of rows the adapter reports as marked deleted, or an empty
        /// list after disposal.
        /// </summary>
        public IEnumerable<MediaObjectId> GetMediaObjectIdNeedToBeDeleted(int maxCount)
        {
            var mids = new List<MediaObjectId>();
            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.AddListener))
                {
                    var ids = dataStorageAdapter.GetObjectIdsMarkingAsDeleted(connection, maxCount);
                    mids.AddRange(ids.Select((id) => new MediaObjectId(id)));
                }
            }
            return mids;
        }

        /// <summary>
        /// Takes one transaction number and renames the object's row to newId on a broadcasting
        /// connector; returns InvalidChangeIndex after disposal.
        /// </summary>
        public long ChangeOneMediaObjectId(MediaObjectId oldId, MediaObjectId newId)
        {
            int transNumber = InvalidChangeIndex;
            if (dataStorageAdapter != null)
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.BroadcastChanges | BeginActionTypes.AddListener))
                {
                    transNumber = transactionNumberManager.IncreaseTransactionNumber();
                    ChangeOneMediaObjectIdBasic(connection, oldId, newId, transNumber);
                }
            }
            return transNumber;
        }

        /// <summary>
        /// Batches of ChangeManyBatchNum changes share one connector and one transaction number,
        /// and the number is added once per change. Returns the shared empty array after disposal.
        /// </summary>
        public IEnumerable<long> ChangeManyMediaObjectIds(IEnumerable<IMediaObjectIdChange> changeSet)
        {
            if (dataStorageAdapter == null)
            {
                return NoChangeIndexes;
            }

            int transNumber = InvalidChangeIndex;
            var indexes = new List<long>();
            var actionType = BeginActionTypes.All;
            IDataStorageConnector connection = null;
            try
            {
                int count = 0;
                foreach (var change in changeSet)
                {
                    if (connection == null) 
                    {
                        connection = dataStorageAdapter.BeginActions(actionType);
                        transNumber = transactionNumberManager.IncreaseTransactionNumber();
                    }

                    ChangeOneMediaObjectIdBasic(connection, change.OldValue, change.NewValue, transNumber);
                    indexes.Add(transNumber);

                    ++count;
                    if (count == ChangeManyBatchNum)
                    {
                        count = 0;
                        var c = connection;
                        connection = null;
                        c.Dispose();
                        Thread.Sleep(100);
                    }
                }
                if (connection != null)
                {
                    var c = connection;
                    connection = null;
                    c.Dispose();
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.NeededToCommit = false;
                    connection.Dispose();
                    connection = null;
                }
            }
            return indexes;
        }

        #region surrogate binary functions, won't be changed

        /// <summary>
        /// Builds the path only and writes no file; for a long path GetStorageFileMediaPath may
        /// still insert a placeholder row to obtain a primary key.
        /// </summary>
        public IMediaPath GetStorageFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey)
        {
            return GetStorageFileMediaPath(mediaObjectId, propertyKey);
        }

        //Change original copy procedure on winfs to just change the DBMetadata, don't copy binary data.
        public void SetFileChanged(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate, PropertySource source)
        {
            // The property's stored bytes become the UTF-8 path of its side file instead of binary
            // content. The path is checked at full length under the side-file folder; when longer
            // than MaxPathLengthForFastHandling it is rebuilt in the volume-relative primary-key
            // layout, which needs a primary key, so a minimal row is inserted when none exists.
            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.BroadcastChanges | BeginActionTypes.AddListener))
            {
                int transNumber = transactionNumberManager.IncreaseTransactionNumber();
                // Read with a date check only to learn whether a row exists and its primary key;
                // it returns null only when there is no row.
                ObjectMetadata originalMetadata = GetOneMetadataBasic(connection, mediaObjectId, fileModificationDate, new IPropertyKey[] {propertyKey});
                ObjectMetadata newMetadata = new ObjectMetadata();

                string path = Path.Combine(Path.Combine(BinaryDataHandler.GetDbExtensionPath(databaseFolder), GetFolderPathFromObjectId(mediaObjectId)),
                                           GetNameFromObjectIdAndKey(mediaObjectId, propertyKey, string.Empty));
                byte[] bytesPath = null;
                long pkObject = 0;
                if (IsPathSurpassMaxLength(path))
                {
                    if (originalMetadata == null)
                    {
                        DBMetadata dbMetadata = new DBMetadata()
                        {
                            ObjectId = mediaObjectId.ToString(),
                            FileModificationTime = fileModificationDate,
                            IsDeleted = false
                        };
                        pkObject = dataStorageAdapter.StoreMetadata(connection, mediaObjectId.ToString(), dbMetadata);
                    }
                    else
                    {
                        pkObject = originalMetadata.PKMediaObject;
                    }

                    StringBuilder sbLongPath = new StringBuilder(binaryHandlerBaseFolder);
                    sbLongPath.Append(GetPartPathFromPkandIdObject(pkObject, mediaObjectId));
                    AppendPartNameFromKey(sbLongPath, propertyKey, string.Empty);
                    path = sbLongPath.ToString();
                }
                else
                {
                    // With the short layout the handler gets primary key 0; StoreMetadataBasic
                    // sets the real key on it after the row is stored.
                    pkObject = 0;
                }

                bytesPath = Encoding.UTF8.GetBytes(path);
                BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, mediaObjectId, pkObject);
                // This handler is passed to StoreMetadataBasic in place of the default one, so
                // serialization and side-file writing use the handler that carries this key.
                binaryHandler.PathKey = propertyKey;

                newMetadata.GeneralMetadata.SetBytes(propertyKey, bytesPath);
                newMetadata.FileModificationTime = fileModificationDate;
                newMetadata.SetPropertySourceType(propertyKey, source);

                StoreMetadataBasic(connection, mediaObjectId, newMetadata, transNumber, binaryHandler);
            }
        }

        /// <summary>
        /// Returns a path only when the row exists, is not deleted and its stored time is exactly
        /// fileModificationDate with ==, not MetadataComparer. With that match and the property
        /// present, a missing side file is written from the stored bytes. With a different time the
        /// row is reset with its old change index, and a path is returned only when the property's
        /// source was Extraction; no file is written then. Other cases return null.
        /// </summary>
        public IMediaPath GetFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate)
        {
            IMediaPath result = null;
            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.AddListener))
            {
                var dbMetadata = new DBMetadata() 
                { 
                    PKMediaObject = 0, 
                    IsDeleted = false, 
                    LastChangeIndex = 0,
                    Metadata = new byte[0],
                    FileModificationTime = DateTime.MinValue,
                    SourceTypes = new byte[0]
                };
                if (dataStorageAdapter.GetMetadata(connection, mediaObjectId.ToString(), dbMetadata))
                {
                    if (dbMetadata.IsDeleted == false)
                    {
                        if (dbMetadata.FileModificationTime != null && dbMetadata.FileModificationTime.Value == fileModificationDate)
                        {
                            if (dbMetadata.Metadata != null)
                            {
                                BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, mediaObjectId, dbMetadata.PKMediaObject.Value);
                                ObjectMetadata ometadata 
                                    = MetadataConverter.DeserializeMetadata(new MemoryStream(dbMetadata.Metadata), new[]{propertyKey}, binaryHandler);

                                object content = ometadata.GeneralMetadata.TryGetObject(propertyKey);
                                if (content != null)
                                {
                                    result = GetStorageFileMediaPath(mediaObjectId, propertyKey);
                                    string filepath = result.FindUri().LocalPath;
                                    byte[] bytesContent = content as byte[];
                                    // An existing file is never overwritten, and content that is
                                    // not byte[] writes nothing while its path is still returned.
                                    if (!File.Exists(filepath) && bytesContent != null)    
                                    {
                                        try
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                                            File.WriteAllBytes(filepath, bytesContent);
                                        }
                                        catch (IOException ioe)
                                        {
                                            // Only IOException is wrapped; other failures such as
                                            // access errors pass through unchanged.
                                            throw new GlobalMetadataStoreException("binary file is used at present, please try call function later", ioe);
                                        }
                                    }
                                }
                                else    
                                {
                                    return null;
                                }
                            }
                            // When the row has no metadata blob, result is still null here.
                            return result;
                        }
                        else 
                        {
                            ObjectMetadata newMetadata = GetMetadataToStoreAndAdaptResultMetadata(null, fileModificationDate, dbMetadata.LastChangeIndex.Value);
                            StoreMetadataBasic(connection, mediaObjectId, newMetadata, dbMetadata.LastChangeIndex.Value);

                            if (dbMetadata.SourceTypes != null)
                            {
                                var srcTypeDict = MetadataConverter.DeserializeSourceTypes(new MemoryStream(dbMetadata.SourceTypes));
                                if (srcTypeDict.ContainsKey(propertyKey) && srcTypeDict[propertyKey] == PropertySource.Extraction)
                                {
                                    result = GetStorageFileMediaPath(mediaObjectId, propertyKey);
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
        #endregion

        #region functions used by Metadata Store Config

        /// <summary>
        /// Opens a connector on every get; throws GlobalMetadataStoreDatabaseException when the key
        /// or its value is missing, and the Guid constructor throws when the text is not a Guid.
        /// </summary>
        public Guid Identifier
        {
            get
            {
                using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.None))
                {
                    var cfg = dataStorageAdapter.GetConfiguration(connection, KeyDbId);
                    if (cfg == null || cfg.Value == null)
                    {
                        throw new GlobalMetadataStoreDatabaseException("Fatal error! Database id does not exist.");
                    }
                    return new Guid(cfg.Value);
                }
            }
        }

        #endregion

        #region staticfunction
        
        /// <summary>
        /// Clears the license and poison flags on at most 120 matching rows per call, all sharing
        /// one new change index. Returns true when all 120 steps found a row and false when no row
        /// matched or the rows ran out first; with 250 matching rows, and cleared rows no longer
        /// matched, calls return true, true, then false after 10 rows.
        /// </summary>
        public bool LicenseHasChanged()
        {
            int count = 120;
            IEnumerator<DBMetadata> enumerator = null;
            var keyMetadata = new DBMetadata() { ObjectId = string.Empty };
            var valueMetadata = new DBMetadata() { IsLimitedByLicense = false, IsPoisoned = false };

            bool hasResult = true;
            // The filter text is passed to the adapter as given and selects rows limited by
            // license or poisoned.
            string whereCondition = "WHERE IsLimitedByLicense = 1 OR IsPoisoned = 1";

            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.StartTransaction | BeginActionTypes.BroadcastChanges | BeginActionTypes.AddListener))
            {
                if (enumerator == null)
                {
                    var metadata = dataStorageAdapter.GetAllMetadataWhere(connection, keyMetadata, whereCondition);
                    if (metadata.Any() == false)
                    {
                        hasResult = false;
                    }
                    else
                    {
                        enumerator = metadata.GetEnumerator();
                    }
                }
                if (hasResult)
                {
                    // A transaction number is taken only when matching rows exist, and every row
                    // updated in this call gets the same one.
                    valueMetadata.LastChangeIndex = this.transactionNumberManager.IncreaseTransactionNumber();
                    for (int idx = 0; idx < count; ++idx)
                    {
                        hasResult = enumerator.MoveNext();
                        if (hasResult == false)
                        {
                            break;
                        }
                        dataStorageAdapter.StoreMetadata(connection, enumerator.Current.ObjectId, valueMetadata);
                    }
                    // The commit is requested even when the loop stopped on the first MoveNext,
                    // which can happen only if the matched rows vanished between the two
                    // enumerations.
                    connection.NeededToCommit = true;
                }
            }
            return hasResult;
        }

        /// <summary>
        /// Returns null when no row exists; a deleted row gives an empty object with only
        /// PKMediaObject and IsDeleted set. With checkDate on and a stored time that differs, only
        /// requested keys whose source type is Extraction are deserialized; with keys {A, B}, A
        /// from Extraction and B from another source, only A is read. Otherwise every requested key
        /// is read, and an empty key list reads no blob but still fills the row fields.
        /// </summary>
        private ObjectMetadata GetOneMetadataBasic(IDataStorageConnector connector, MediaObjectId id, DateTime FileModificationTime, IEnumerable<IPropertyKey> keys, bool checkDate = true)
        {
            if (keys == null)
            {
                keys = new List<IPropertyKey>();
            }
            // MinValue means the caller has no file time, so there is nothing to compare against.
            if (checkDate && FileModificationTime == DateTime.MinValue)
            {
                checkDate = false;
            }

            ObjectMetadata resultMetadata = null;
            string strId = id.ToString();
            DBMetadata dbMetadata = DBMetadata.Create4GetAllMetadata();
            if (dataStorageAdapter.GetMetadata(connector, strId, dbMetadata))
            {
                if (dbMetadata.IsDeleted == false)
                {
                    Dictionary<IPropertyKey, PropertySource> sourceTypes = new Dictionary<IPropertyKey, PropertySource>();
                    if (dbMetadata.SourceTypes != null)
                    {
                        sourceTypes = MetadataConverter.DeserializeSourceTypes(new MemoryStream(dbMetadata.SourceTypes));
                    }

                    List<IPropertyKey> keyForDeserialize = null;
                    if (dbMetadata.FileModificationTime != null && checkDate)
                    {
                        if (!MetadataComparer.AreEqual(FileModificationTime, dbMetadata.FileModificationTime.Value))
                        {
                            keyForDeserialize = new List<IPropertyKey>();
                            if (dbMetadata.SourceTypes != null)
                            {
                                var keyHash = new HashSet<IPropertyKey>(keys);
                                foreach (var src in sourceTypes)
                                {
                                    if (src.Value == PropertySource.Extraction && keyHash.Contains(src.Key))
                                    {
                                        keyForDeserialize.Add(src.Key);
                                    }
                                }
                            }
                        }
                    }
                    if (keyForDeserialize == null)
                    {
                        if (keys != null)
                        {
                            keyForDeserialize = new List<IPropertyKey>(keys);
                        }
                        else
                        {
                            keyForDeserialize = new List<IPropertyKey>();
                        }
                    }

                    // With no keys left to read the blob is not deserialized and an empty object
                    // is used, so Size, time and flags below are still filled in.
                    if (dbMetadata.Metadata != null && keyForDeserialize.Count != 0)
                    {
                        BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, id, dbMetadata.PKMediaObject.Value);
                        resultMetadata = MetadataConverter.DeserializeMetadata(new MemoryStream(dbMetadata.Metadata), keyForDeserialize, binaryHandler);
                        // A row with no extractor version is filtered as version 0.
                        this.extractorVersionHandler.FilterMetadataWhenRead(resultMetadata, dbMetadata.ExtractorVersion.HasValue ? (int)dbMetadata.ExtractorVersion.Value : 0);
                    }
                    else
                    {
                        resultMetadata = new ObjectMetadata();
                    }

                    if (dbMetadata.Size != null)
                    {
                        resultMetadata.Size = dbMetadata.Size.Value;
                    }
                    if (dbMetadata.FileModificationTime != null)
                    {
                        resultMetadata.FileModificationTime = dbMetadata.FileModificationTime.Value;
                    }
                    if (dbMetadata.IsPoisoned != null)
                    {
                        resultMetadata.IsPoisoned = dbMetadata.IsPoisoned.Value;
                    }
                    if (dbMetadata.LastChangeIndex != null)
                    {
                        resultMetadata.LastChangeIndex = dbMetadata.LastChangeIndex.Value;
                    }
                    if (dbMetadata.IsLimitedByLicense != null)
                    {
                        resultMetadata.IsLimitedByLicense = dbMetadata.IsLimitedByLicense.Value;
                    }
                    if (dbMetadata.ExtractedFields != null)
                    {
                        resultMetadata.ExtractedFields = MetadataConverter.DeserializePropertyKeyList(new MemoryStream(dbMetadata.ExtractedFields));
                    }
                    if (dbMetadata.DeletedFields != null)
                    {
                        resultMetadata.DeletedFields = MetadataConverter.DeserializePropertyKeyList(new MemoryStream(dbMetadata.DeletedFields));
                    }

                    resultMetadata.SourceTypes = sourceTypes;
                    resultMetadata.DataReady();
                }
                else
                {
                    resultMetadata = new ObjectMetadata();
                }
                resultMetadata.PKMediaObject = dbMetadata.PKMediaObject.Value;
                resultMetadata.IsDeleted = dbMetadata.IsDeleted.Value;
            }
            return resultMetadata;
        }

        /// <summary>
        /// Scans every stream and keeps the last one whose original stream number equals number;
        /// returns null when none carries the key with that value.
        /// </summary>
        public static IPropertyContainer GetStreamMetadataFromOriginalNumber(int number, ObjectMetadata metadata)
        {
            IPropertyKey originalStreamNumberKey = PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsInnerOriginalStreamNumber);

            IPropertyContainer result = null;
            for (int i = 0; i < metadata.StreamCount; i++)
            {
                IPropertyContainer c = metadata.GetStreamMetadata(i);
                if (c.HasProperty(originalStreamNumberKey)
                    && c.GetInt32(originalStreamNumberKey) == number)
                {
                    result = c;
                }
            }
            return result;
        }

        /// <summary>
        /// Does nothing when source lacks the key, and copies by the type reported for the key; a
        /// type outside the listed ones is only logged and the key is not copied.
        /// </summary>
        private static void CopyProperty(IPropertyKey key, IPropertyContainer source, IPropertyContainer target)
        {
            #region CheckParameter
            if (source.HasProperty(key) == false)
            {
                return;
            }
            #endregion
            Type t = source.GetTypeInfo(key);
            if (t.Equals(typeof(Int32)))
            {
                target.SetInt32(key, source.GetInt32(key));
            }
            else if (t.Equals(typeof(Boolean)))
            {
                target.SetBoolean(key, source.GetBoolean(key));
            }
            else if (t.Equals(typeof(Int64)))
            {
                target.SetInt64(key, source.GetInt64(key));
            }
            else if (t.Equals(typeof(Double)))
            {
                target.SetDouble(key, source.GetDouble(key));
            }
            else if (t.Equals(typeof(string)))
            {
                target.SetString(key, source.GetString(key));
            }
            else if (t.Equals(typeof(Dimension)))
            {
                target.SetDimension(key, source.GetDimension(key));
            }
            else if (t.Equals(typeof(DateTime)))
            {
                target.SetTimestamp(key, source.GetTimestamp(key), true);
            }
            else if (t.Equals(typeof(byte[])))
            {
                target.SetBytes(key, source.GetBytes(key));
            }
            else
            {
                Logger.Error("Unknown type");
            }
        }

        /// <summary>
        /// Selects byte[] properties and thumbnail keys, leaving out exceptKeys; the result is lazy
        /// and is evaluated each time it is enumerated.
        /// </summary>
        private static IEnumerable<IPropertyKey> GetBinaryTypeKeys(IPropertyContainer cont, HashSet<IPropertyKey> exceptKeys = null)
        {
            Type type = typeof(byte[]);
            return cont.PropertyList.Where((item) =>
                                           (type == cont.GetTypeInfo(item)
                                            || PropertyKeyFactory.ThumbnailPropertyKeys.Contains(item))
                                           && (exceptKeys == null || !exceptKeys.Contains(item)));
        }

        /// <summary>
        /// Removes only side files, leaving the metadata object as it was. Keys sourced by
        /// Extraction and thumbnail keys keep their files; for byte[] keys A and B with A from
        /// Extraction, only B's files are removed.
        /// </summary>
        private void RemoveInvalidKeys(ObjectMetadata metadata, Dictionary<IPropertyKey, PropertySource> sourceTypes,
                                       MediaObjectId id, long pkObject)
        {
            List<IPropertyKey> binaryPropertyList = null;

            HashSet<IPropertyKey> extractionPropertyKeys = null;
            // When no key has Extraction as its source, extractionPropertyKeys stays null and
            // GetBinaryTypeKeys excludes nothing.
            var result = sourceTypes.Where((onePair) => onePair.Value == PropertySource.Extraction);
            if (result.Any())
            {
                extractionPropertyKeys = new HashSet<IPropertyKey>();
                foreach (var item in result)
                {
                    extractionPropertyKeys.Add(item.Key);
                }
            }

            binaryPropertyList = new List<IPropertyKey>(GetBinaryTypeKeys(metadata.GeneralMetadata, extractionPropertyKeys));
            for (int i = 0; i < metadata.StreamCount; i++)
            {
                binaryPropertyList.AddRange(GetBinaryTypeKeys(metadata.GetStreamMetadata(i), extractionPropertyKeys));
            }

            // Except also drops duplicates, so a key found in several streams is passed to
            // RemoveBinaryFiles once.
            var fileDataPropertyKeys = binaryPropertyList.Except(PropertyKeyFactory.ThumbnailPropertyKeys);
            if (fileDataPropertyKeys.Any())
            {
                BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, id, pkObject);
                binaryHandler.RemoveBinaryFiles(fileDataPropertyKeys);
            }
        }

        /// <summary>
        /// there may be returned a null ObjectMetadata instance.  please check it.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private ObjectMetadata InputPrioStoreMetadata(MediaObjectId id, IObjectMetadata metadata, DBMetadata dbMd)
        {
            ObjectMetadata resultMetadata = null; //if null, don't store metadata to prevent system flush
                                                  //from every metadata extraction
            if (dbMd != null)
            {
                // Returns null when there is no old row or when the old row is deleted, has no
                // blob or has no time; StoreMetadataBasic then serializes the incoming object as
                // it is.
                if (dbMd.IsDeleted.Value || dbMd.Metadata == null || dbMd.FileModificationTime == null)
                {
                    return resultMetadata;
                }

                BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, id, dbMd.PKMediaObject.Value);
                var oldmetadata = MetadataConverter.DeserializeMetadata(new MemoryStream(dbMd.Metadata), null, binaryHandler);
                Dictionary<IPropertyKey, PropertySource> sourceTypes = null;
                if (dbMd.SourceTypes != null)
                {
                    sourceTypes = MetadataConverter.DeserializeSourceTypes(new MemoryStream(dbMd.SourceTypes));
                }
                else
                {
                    sourceTypes = new Dictionary<IPropertyKey, PropertySource>();
                }

                // When the times agree, or the caller is storing, the incoming object is merged
                // over the stored one; otherwise side files of non-extraction binary keys are
                // removed and only stored properties with a non-Default source that the incoming
                // general container lacks are carried over.
                if (MetadataComparer.AreEqual(dbMd.FileModificationTime.Value, metadata.ExtractionInfo.FileModificationTime) 
                    || metadata.ExtractionInfo.IsStoring)
                {
                    resultMetadata = new ObjectMetadata();
                    // Incoming general properties are added first and the stored ones after; which
                    // value wins for a shared key is decided by Union.
                    resultMetadata.GeneralMetadata = resultMetadata.GeneralMetadata.Union(metadata.GeneralMetadata);
                    for (int i = 0; i < metadata.StreamCount; i++)
                    {
                        IPropertyContainer containerNew = new PropertyContainer();
                        containerNew = containerNew.Union(metadata.GetStreamMetadata(i));
                        resultMetadata.AppendStream(containerNew);
                    }

                    resultMetadata.GeneralMetadata = resultMetadata.GeneralMetadata.Union(oldmetadata.GeneralMetadata);

                    if (metadata.ExtractionInfo.IsStoring)
                    {
                        // A storing call without a file time inherits the stored time before the
                        // time-related properties are updated.
                        if (metadata.ExtractionInfo.FileModificationTime == DateTime.MinValue
                            && dbMd.FileModificationTime != null)
                        {
                            metadata.ExtractionInfo.FileModificationTime = dbMd.FileModificationTime.Value;
                        }

                        IPropertyKey pk_originaldate = PropertyKeyFactory.Create(PredefinedPropertyKey.DatFileModificationTime);
                        if (resultMetadata.GeneralMetadata.HasProperty(pk_originaldate))
                        {
                            resultMetadata.GeneralMetadata.SetTimestamp(pk_originaldate, metadata.ExtractionInfo.FileModificationTime, true);
                        }

                        IPropertyKey pk_size = PropertyKeyFactory.Create(PredefinedPropertyKey.FileSize);
                        if (resultMetadata.GeneralMetadata.HasProperty(pk_size))
                        {
                            // A size of -1 or 0 removes FileSize rather than writing a meaningless
                            // value.
                            if (metadata.ExtractionInfo.Size != -1 && metadata.ExtractionInfo.Size != 0)
                            {
                                resultMetadata.GeneralMetadata.SetInt64(pk_size, metadata.ExtractionInfo.Size);
                            }
                            else
                            {
                                resultMetadata.GeneralMetadata.Remove(pk_size);
                            }
                        }
                    }

                    // The new object's time is taken only when the incoming time is set and the
                    // comparer reports a difference.
                    if (metadata.ExtractionInfo.FileModificationTime != DateTime.MinValue
                        && !MetadataComparer.AreEqual(metadata.ExtractionInfo.FileModificationTime, resultMetadata.ExtractionInfo.FileModificationTime))
                    {
                        resultMetadata.ExtractionInfo.FileModificationTime = metadata.ExtractionInfo.FileModificationTime;
                    }

                    List<IPropertyContainer> streamMetadataSet = new List<IPropertyContainer>();
                    IPropertyKey originalStreamNumberKey = PropertyKeyFactory.Create(PredefinedPropertyKey.GmdsInnerOriginalStreamNumber);

                    // Stored streams whose original number has no incoming counterpart are kept
                    // first. With stored numbers {0, 1} and incoming {1, 2}, the list holds stored
                    // 0, then incoming 1 united with stored 1, then incoming 2.
                    for (int i = 0; i < oldmetadata.StreamCount; i++)
                    {
                        IPropertyContainer container = oldmetadata.GetStreamMetadata(i);
                        if (container.HasProperty(originalStreamNumberKey))
                        {
                            if (GetStreamMetadataFromOriginalNumber(container.GetInt32(originalStreamNumberKey), resultMetadata) == null)
                            {
                                streamMetadataSet.Add(container);
                            }
                        }
                    }

                    for (int i = 0; i < resultMetadata.StreamCount; i++)
                    {
                        IPropertyContainer mergedContainer = resultMetadata.GetStreamMetadata(i);
                        // With no stored streams every incoming stream is kept; otherwise an
                        // incoming stream without an original stream number is not added to the
                        // list.
                        if (oldmetadata.StreamCount == 0)
                        {
                            streamMetadataSet.Add(mergedContainer);
                        }
                        else if (mergedContainer.HasProperty(originalStreamNumberKey))
                        {
                            IPropertyContainer orgContainer = GetStreamMetadataFromOriginalNumber(mergedContainer.GetInt32(originalStreamNumberKey), oldmetadata);
                            if (orgContainer != null)
                            {
                                streamMetadataSet.Add(mergedContainer.Union(orgContainer));
                            }
                            else
                            {
                                streamMetadataSet.Add(mergedContainer);
                            }
                        }
                    }

                    // The merged streams replace the object's current streams in the order
                    // collected above.
                    while (resultMetadata.StreamCount != 0)
                    {
                        resultMetadata.RemoveStream(0);
                    }

                    foreach (var stream in streamMetadataSet)
                    {
                        resultMetadata.AppendStream(stream);
                    }
                }
                else
                {
                    RemoveInvalidKeys(oldmetadata, sourceTypes, id, dbMd.PKMediaObject.Value);
                    
                    //recover from stored database
                    if (dbMd.SourceTypes != null)
                    {
                        foreach (var sourcePair in sourceTypes)
                        {
                            if (sourcePair.Value != PropertySource.Default && !metadata.GeneralMetadata.HasProperty(sourcePair.Key))
                            {
                                // The incoming object is wrapped lazily, so when nothing needs
                                // carrying over the result stays null and the incoming object is
                                // stored unchanged.
                                if (resultMetadata == null)
                                {
                                    resultMetadata = new ObjectMetadata();
                                    resultMetadata.GeneralMetadata = resultMetadata.GeneralMetadata.Union(metadata.GeneralMetadata);
                                    for (int i = 0; i < metadata.StreamCount; i++)
                                    {
                                        resultMetadata.AppendStream(metadata.GetStreamMetadata(i));
                                    }
                                }
                                CopyProperty(sourcePair.Key, oldmetadata.GeneralMetadata, resultMetadata.GeneralMetadata);
                            }
                        }
                    }
                    // Maybe time may disappear when store property reader result first.
                    if (resultMetadata != null && resultMetadata.ExtractionInfo.FileModificationTime == DateTime.MinValue
                        && dbMd.FileModificationTime != null)
                    {
                        resultMetadata.ExtractionInfo.FileModificationTime = dbMd.FileModificationTime.Value;
                    }
                }
                if (resultMetadata != null)
                {
                    // The stored source types are attached so SetDbMetadataFromObjectMetadata can
                    // overlay the incoming ones on them.
                    resultMetadata.SourceTypes = sourceTypes;  
                }
            }
            return resultMetadata;
        }

        /// <summary>
        /// Each column takes the incoming value when its ChangedFlags bit is set and otherwise the
        /// old row's value; with no old row and no bit the column is left as constructed.
        /// ExtractedFields becomes the union of incoming and stored keys. Incoming source types are
        /// written into metadataInDb's dictionary, changing that object, before serialization.
        /// </summary>
        private static void SetDbMetadataFromObjectMetadata(DBMetadata oldDbMetadata, DBMetadata dbMetadata, ObjectMetadata metadata, ObjectMetadata metadataInDb)
        {
            if ((metadata.ChangedFlags & ObjectMetadata.ChangedEntries.Size) != 0)
            {
                dbMetadata.Size = metadata.Size;
            }
            else if (oldDbMetadata != null)
            {
                dbMetadata.Size = oldDbMetadata.Size;
            }

            if ((metadata.ChangedFlags & ObjectMetadata.ChangedEntries.FileModificationTime) != 0)
            {
                dbMetadata.FileModificationTime = metadata.FileModificationTime;
            }
            else if (oldDbMetadata != null)
            {
                dbMetadata.FileModificationTime = oldDbMetadata.FileModificationTime;
            }

            if ((metadata.ChangedFlags & ObjectMetadata.ChangedEntries.IsPoisioned) != 0)
            {
                dbMetadata.IsPoisoned = metadata.IsPoisoned;
            }
            else if (oldDbMetadata != null)
            {
                dbMetadata.IsPoisoned = oldDbMetadata.IsPoisoned;
            }

            if ((metadata.ChangedFlags & ObjectMetadata.ChangedEntries.IsLimitedByLicense) != 0)
            {
                dbMetadata.IsLimitedByLicense = metadata.IsLimitedByLicense;
            }
            else if (oldDbMetadata != null)
            {
                dbMetadata.IsLimitedByLicense = oldDbMetadata.IsLimitedByLicense;
            }

            if ((metadata.ChangedFlags & ObjectMetadata.ChangedEntries.ExtractedFields) != 0)
            {
                HashSet<IPropertyKey> extractedKeys = new HashSet<IPropertyKey>(metadata.ExtractedFields);
                if (oldDbMetadata != null && oldDbMetadata.ExtractedFields != null)
                {
                    HashSet<IPropertyKey> beforeFields = MetadataConverter.DeserializePropertyKeyList(new MemoryStream(oldDbMetadata.ExtractedFields));
                    extractedKeys.UnionWith(beforeFields);
                }
                dbMetadata.ExtractedFields = MetadataConverter.SerializePropertyKeyList(extractedKeys).ToArray();
            }
            else if (oldDbMetadata != null)
            {
                dbMetadata.ExtractedFields = oldDbMetadata.ExtractedFields;
            }

            if ((metadata.ChangedFlags & ObjectMetadata.ChangedEntries.SourceType) != 0)
            {
                if (metadataInDb != null)
                {
                    foreach (var pair in metadata.SourceTypes)
                    {
                        metadataInDb.SourceTypes[pair.Key] = pair.Value;
                    }
                    dbMetadata.SourceTypes = MetadataConverter.SerializeSourceTypes(metadataInDb.SourceTypes).ToArray();
                }
                else
                {
                    dbMetadata.SourceTypes = MetadataConverter.SerializeSourceTypes(metadata.SourceTypes).ToArray();
                }
            }
            else if (oldDbMetadata != null)
            {
                dbMetadata.SourceTypes = oldDbMetadata.SourceTypes;
            }
        }

        /// <summary>
        /// Always ends by throwing GlobalMetadataStoreException, so storing an IObjectMetadata that
        /// is not an ObjectMetadata fails.
        /// </summary>
        private static void SetDbMetadataFromOtherImplementation(DBMetadata dbMetadata, IObjectMetadata metadata)
        {
            dbMetadata.Size = metadata.ExtractionInfo.Size;
            dbMetadata.FileModificationTime = metadata.ExtractionInfo.FileModificationTime;
            dbMetadata.IsPoisoned = metadata.ExtractionInfo.IsPoisoned;
            dbMetadata.IsLimitedByLicense = metadata.DatabaseInfo.IsLimitedByLicense;

            throw new GlobalMetadataStoreException("This implementation of IObjectMetadata is not supported");
        }
    
        /// <summary>
        /// Returns true when a row was written. The blob is serialized before the row is stored,
        /// then the primary key returned by the store is set on the handler before side files are
        /// written, since file paths depend on it. An unchanged row is not written and returns
        /// false.
        /// </summary>
        private bool StoreMetadataBasic(IDataStorageConnector connector, MediaObjectId id, 
                                        IObjectMetadata metadataSet, long transactionNumber, BinaryDataHandler handler4PathKey = null)
        {
            DBMetadata md = new DBMetadata()
            {
                ExtractorVersion = extractorVersionHandler.Version
            };
            BinaryDataHandler handler = handler4PathKey;
            if (handler == null)
            {
                // Primary key 0 stands in until StoreMetadata returns the real key below.
                handler = new BinaryDataHandler(databaseFolder, id, 0);
            }

            DBMetadata oldDbMetadata = DBMetadata.Create4GetAllMetadata();
            // A missing row leaves oldDbMetadata null, which InputPrioStoreMetadata and
            // SetDbMetadataFromObjectMetadata read as no previous row.
            if (!dataStorageAdapter.GetMetadata(connector, id.ToString(), oldDbMetadata))
            {
                oldDbMetadata = null;   //keep null for deciding
            }

            var oldMetadata = InputPrioStoreMetadata(id, metadataSet, oldDbMetadata);
            if (oldMetadata != null)
            {
                extractorVersionHandler.FilterMetadataWhenWrite(oldMetadata);
                md.Metadata = MetadataConverter.SerializeMetadata(oldMetadata, handler).ToArray();
            }
            else
            {
                extractorVersionHandler.FilterMetadataWhenWrite(metadataSet);
                md.Metadata = MetadataConverter.SerializeMetadata(metadataSet, handler).ToArray();
            }

            ObjectMetadata metadata = metadataSet as ObjectMetadata;
            if (metadata != null)
            {
                SetDbMetadataFromObjectMetadata(oldDbMetadata, md, metadata, oldMetadata);
            }
            else
            {
                SetDbMetadataFromOtherImplementation(md, metadataSet);
            }

            string strId = id.ToString();
            md.ObjectId = strId;
            md.IsDeleted = false;
            // The comparison runs before LastChangeIndex is assigned, so a new transaction number
            // alone does not cause a write.
            if (!md.Equals(oldDbMetadata))
            {
                md.LastChangeIndex = transactionNumber;
                long pkObject = dataStorageAdapter.StoreMetadata(connector, strId, md);
                // With a zero key no side files are written for this store.
                if (pkObject != 0)
                {
                    handler.PkMediaObject = pkObject; 
                    handler.WriteAllBinaryDataIntoDbExtension();
                }
                if (metadata != null)
                {
                    if (md.LastChangeIndex != null)
                    {
                        metadata.LastChangeIndex = md.LastChangeIndex.Value;
                    }
                }

                //change mediapath & filemodification time corresponding to binary file
                if (md.FileModificationTime != null && oldDbMetadata != null)
                {
                    // Side files get the new time only when a previous row existed and its time
                    // differs from the time just stored.
                    if (!md.FileModificationTime.Equals(oldDbMetadata.FileModificationTime))
                    {
                        handler.UpdateBinaryFileModificationTime(md.FileModificationTime.Value, metadataSet.ExtractionInfo.IsStoring);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The adapter returns the row's primary key, which locates its side files; when they
        /// cannot all be removed the cleaner is flagged through this connector.
        /// </summary>
        private void DeleteOneMetadataBasic(IDataStorageConnector connector, MediaObjectId id, int tranNumber)
        {
            string strId = id.ToString();
            DBMetadata mdToDeleteWith = new DBMetadata() { LastChangeIndex = tranNumber, };
            var pkObject = dataStorageAdapter.DeleteMetadata(connector, strId, mdToDeleteWith);
            BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, id, pkObject);
            if (!binaryHandler.RemoveBinaryFiles())
            {
                cleaner.EnableIsNeededToClean(connector);
            }
        }

        
        /// <summary>
        /// When right already exists its metadata and side files are deleted, then three
        /// StoreMetadata calls pass a row's current id as key and the target id in ObjectId: left
        /// to left + Temp, right to left, then Temp to right. Without a right row the left row is
        /// stored under right directly. Returns the key from the first store in either branch.
        /// </summary>
        private long ExchangeChangeObjectId(IDataStorageConnector connector, MediaObjectId left, MediaObjectId right, int transNumber)
        {
            string sLeft = left.ToString();
            string sRight = right.ToString(); 
            long pkObject = 0;

            if (SQLiteAdapter.IsMediaObjectExisted(connector.Connection, sRight))
            {
                DeleteOneMetadataBasic(connector, right, transNumber);

                string sTemp = sLeft + "Temp";
                DBMetadata mdTemp = new DBMetadata() { ObjectId = sTemp };
                pkObject = dataStorageAdapter.StoreMetadata(connector, sLeft, mdTemp); 

                DBMetadata mdChangeRightToLeft = new DBMetadata() { ObjectId = sLeft };
                dataStorageAdapter.StoreMetadata(connector, sRight, mdChangeRightToLeft);

                DBMetadata mdChangeTempToRight = new DBMetadata() { ObjectId = sRight, LastChangeIndex = transNumber };
                dataStorageAdapter.StoreMetadata(connector, sTemp, mdChangeTempToRight);
            }
            else
            {
                DBMetadata md = new DBMetadata() { ObjectId = sRight, LastChangeIndex = transNumber };
                pkObject = dataStorageAdapter.StoreMetadata(connector, sLeft, md);
            }

            return pkObject;
        }

        private void ChangeOneMediaObjectIdBasic(IDataStorageConnector connector, MediaObjectId objectIdOld, MediaObjectId objectIdNew, int transactionNumber)
        {
            // After the exchange, with objectIdOld a/x and objectIdNew b/x, the base names match
            // and path-dependent properties are kept.
            long pkMediaObject = ExchangeChangeObjectId(connector, objectIdOld, objectIdNew, transactionNumber);

            if (!objectIdOld.BaseName.Equals(objectIdNew.BaseName))
            {
                // Called while the caller's connector is still open, so this opens a second
                // connector and takes its own transaction number.
                DeleteMetadataSpecificEntries(objectIdNew, PropertyKeyFactory.PathDependentProperties, PropertyKeyFactory.PathDependentProperties);
            }
            BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, objectIdOld, pkMediaObject);
            // The primary key from the exchange locates the old side files, which are renamed to
            // match objectIdNew.
            binaryHandler.MoveBinaryFiles(objectIdNew);
        }

        private static bool IsPropertyBytes(IPropertyContainer container, IPropertyKey key)
        {
            if (container.HasProperty(key) && container.GetTypeInfo(key) == typeof(byte[]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for null keys; every key is processed because the removal call is on the
        /// left of the &amp;&amp;.
        /// </summary>
        private static bool RemoveKeysFromHasBeenTriedToExtract(ObjectMetadata metadata, IEnumerable<IPropertyKey> keys)
        {
            bool hasChanged = false;
            if(keys != null)
            {
                foreach(var key in keys)
                {
                    if (metadata.RemoveHasPropertyBeenTriedToExtract(key) && !hasChanged)
                    {
                        hasChanged = true;
                    }
                }
            }
            return hasChanged;
        }

        /// <summary>
        /// Removes each key from the general container and every stream, collecting keys whose
        /// value is byte[], possibly more than once, and removes their side files. keys must not be
        /// null. Returns true when any removal happened.
        /// </summary>
        private bool RemoveKeys(ObjectMetadata metadata, IEnumerable<IPropertyKey> keys,
                                MediaObjectId moid, long pkObject)
        {
            List<IPropertyKey> binaryKeys = new List<IPropertyKey>();
            bool hasChanged = false;
            foreach (IPropertyKey key in keys)
            {
                if (IsPropertyBytes(metadata.GeneralMetadata, key))
                {
                    binaryKeys.Add(key);
                }
                if (metadata.GeneralMetadata.Remove(key) && !hasChanged)
                {
                    hasChanged = true;
                }
                for (int i = metadata.StreamCount, j = 0; j < i; ++j)
                {
                    IPropertyContainer streamMetadata = metadata.GetStreamMetadata(j);
                    if (IsPropertyBytes(streamMetadata, key))
                    {
                        binaryKeys.Add(key);
                    }
                    if (streamMetadata.Remove(key) && !hasChanged)
                    {
                        hasChanged = true;
                    }
                }
            }
            BinaryDataHandler binaryHandler = new BinaryDataHandler(databaseFolder, moid, pkObject);
            binaryHandler.RemoveBinaryFiles(binaryKeys);
            return hasChanged;
        }

        /// <summary>
        /// Uses only the low eight bits of pkObject: the lower nibble names the first folder and
        /// the next nibble the second, so 0x3A gives A\3\ on Windows.
        /// </summary>
        private static void AppendFolderPathFromObjectPK(StringBuilder sb, int pkObject)
        {
            byte low = (byte)((pkObject & 0xF0) >> 4);
            byte high = (byte)(pkObject & 0x0F);

            sb.Append(hexDigits[high]);
            sb.Append(Path.DirectorySeparatorChar);
            sb.Append(hexDigits[low]);
            sb.Append(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Appends the key's text and, for a non-empty suffix, an underscore and the suffix.
        /// </summary>
        public static void AppendPartNameFromKey(StringBuilder sb, IPropertyKey key, string suffix)
        {
            sb.Append(key.ToString());
            if (!String.IsNullOrEmpty(suffix))
            {
                sb.Append('_');
                sb.Append(suffix);
            }
        }

        /// <summary>
        /// Folder names come from FileStoreDistributionHash, not from a database key.
        /// </summary>
        public static string GetFolderPathFromObjectId(MediaObjectId moid)
        {
            StringBuilder sb = new StringBuilder();
            AppendFolderPathFromObjectPK(sb, moid.FileStoreDistributionHash); 
            return sb.ToString();
        }

        /// <summary>
        /// The replacement is limited to the characters just appended, so text already in the
        /// builder keeps its ':' characters.
        /// </summary>
        private static void AppendPartNameFromObjectId(StringBuilder sb, MediaObjectId moid)
        {
            int oldLength = sb.Length;
            sb.Append(moid.ToString());
            sb.Replace(':', '_', oldLength, sb.Length - oldLength); // ':' is not valid in filename
        }

        /// <summary>
        /// The id text and the key text are joined with no separator between them.
        /// </summary>
        internal static string GetNameFromObjectIdAndKey(MediaObjectId moid, IPropertyKey key, string suffix)
        {
            StringBuilder sb = new StringBuilder();
            AppendNameFromObjectIdAndKey(sb, moid, key, suffix);
            return sb.ToString();
        }

        internal static void AppendNameFromObjectIdAndKey(StringBuilder sb, MediaObjectId moid, IPropertyKey key, string suffix)
        {
            AppendPartNameFromObjectId(sb, moid);
            AppendPartNameFromKey(sb, key, suffix);
        }

        private static void AppendFolderPathFromObjectId(StringBuilder sb, MediaObjectId moid)
        {
            int pkObject = moid.FileStoreDistributionHash; 
            AppendFolderPathFromObjectPK(sb, pkObject);
        }

        internal static string GetPartNameFromObjectId(MediaObjectId moid)
        {
            StringBuilder sb = new StringBuilder();
            AppendPartNameFromObjectId(sb, moid);
            return sb.ToString();
        }

        /// <summary>
        /// Long-path layout: prefix, hash folders, then the primary key; a hash of 0x3A and key 57
        /// give Z\A\3\57, to which callers append the key name directly.
        /// </summary>
        public static string GetPartPathFromPkandIdObject(long pkObject, MediaObjectId idObject)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(LongPathHandlingPath);
            AppendFolderPathFromObjectId(sb, idObject);
            sb.Append(pkObject);
            return sb.ToString();
        }

        /// <summary>
        /// Opens its own connector; when no row exists it inserts a placeholder row with change
        /// index 0 and returns its new key, and throws when the store returns 0.
        /// </summary>
        private long GetPkObject(MediaObjectId mediaObjectId)
        {
            long pkObject = 0;
            using (var connection = dataStorageAdapter.BeginActions(BeginActionTypes.AddListener))
            {
                DBMetadata dbMetadata = new DBMetadata() { PKMediaObject = 0 };
                if (dataStorageAdapter.GetMetadata(connection, mediaObjectId.ToString(), dbMetadata))
                {
                    pkObject = dbMetadata.PKMediaObject.Value;
                }
                else
                {
                    dbMetadata = new DBMetadata()
                    {
                        ObjectId = mediaObjectId.ToString(),
                        IsDeleted = false,
                        LastChangeIndex = 0
                    };
                    pkObject = dataStorageAdapter.StoreMetadata(connection, dbMetadata.ObjectId, dbMetadata);
                    if (pkObject == 0)
                    {
                        throw new GlobalMetadataStoreDatabaseException(DBErrorCode.FatalError, "Cannot store metadata");
                    }
                }
            }
            return pkObject;
        }

        /// <summary>
        /// May insert a placeholder row through GetPkObject when the object has none yet.
        /// </summary>
        private void AppendLongPathHandlingPathAndNameAndKey(StringBuilder pathOnVol, MediaObjectId moid, IPropertyKey propertyKey)
        {
            pathOnVol.Append(GetPartPathFromPkandIdObject(GetPkObject(moid), moid));
            AppendPartNameFromKey(pathOnVol, propertyKey, string.Empty);
        }

        public static bool IsPathSurpassMaxLength(String fullPath)
        {
            return fullPath.Length > MaxPathLengthForFastHandling;
        }

        /// <summary>
        /// Builds "\&lt;db folder&gt;\gmds_dbext\&lt;h1&gt;\&lt;h2&gt;\&lt;id&gt;&lt;key&gt;"
        /// relative to the volume, with ':' in the id replaced. If that, with the volume, is longer
        /// than MaxPathLengthForFastHandling, the part after the base folder is rebuilt in the
        /// primary-key layout, as the store and SetFileChanged decide. Separators become '/'
        /// before the path is wrapped.
        /// </summary>
        public IMediaPath GetStorageFileMediaPath(MediaObjectId moid, IPropertyKey propertyKey)
        {
            StringBuilder pathOnVol = new StringBuilder(binaryHandlerBaseFolder);
            AppendFolderPathFromObjectId(pathOnVol, moid);
            AppendNameFromObjectIdAndKey(pathOnVol, moid, propertyKey, string.Empty);

            // The length test includes the volume without its separator, matching the string
            // handed to FixedDiskMediaPath.
            if (IsPathSurpassMaxLength(databaseRootWithoutSeparator + pathOnVol.ToString()))
            {
                // Everything after the base folder is dropped and rebuilt in the primary-key
                // layout, so both layouts start in the same folder.
                pathOnVol.Remove(binaryHandlerBaseFolder.Length, pathOnVol.Length - binaryHandlerBaseFolder.Length);
                AppendLongPathHandlingPathAndNameAndKey(pathOnVol, moid, propertyKey);
            }

            pathOnVol.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return new FixedDiskMediaPath(databaseRootWithoutSeparator, pathOnVol.ToString(), false, propertyKey);
        }

        private static Stream GetExtractorVersionHistoryStream()
        {
            // The resource name is resolved in the namespace of GMDSFunctionalImpl, and
            // GetManifestResourceStream returns null when no such resource is embedded.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(GMDSFunctionalImpl), "ExtractorVersionHistory.xml");
        }

        /// <summary>
        /// Blocks until this thread owns the named mutex. Every call must be paired with
        /// ReleaseGlobalAccessor on the same thread, since ReleaseMutex throws on a thread that
        /// does not own the mutex. An abandoned mutex is owned by this thread once the wait throws.
        /// </summary>
        public static void UseGlobalAccessor()
        {
            try
            {
                globalAccessorLock.WaitOne();
            }
            catch (AbandonedMutexException) // Mutex abondend exception may be thrown if another process exit without releasing the mutex.            
            {
            }
        }

        public static void ReleaseGlobalAccessor()
        {
            // A Mutex is reentrant, so each UseGlobalAccessor on a thread needs its own matching
            // release on that thread.
            globalAccessorLock.ReleaseMutex();
        }


        // for test
        internal GMDSFunctionalImpl(string databasePath, ISimpleIpc messenger, Stream extractorVersionStream)
        {
            // Reads the version history from the supplied stream instead of the embedded resource;
            // it does not resolve the full path, create the folder, set
            // databaseRootWithoutSeparator, create a cleaner, or wrap failures as the main
            // constructor does.
            dataStorageAdapter = new SQLiteAdapter(databasePath, messenger);
            databaseFolder = Path.GetDirectoryName(databasePath);

            databaseRoot = Path.GetPathRoot(databasePath);  // Cut Prefix “\\?\” 
            databaseFolderWithoutRoot = databaseFolder.Substring(databaseRoot.Length);  // database folder with “\\?\” 

            BinaryDataHandler.CreateDbExtensionPath(databaseFolder);

            binaryHandlerBaseFolder = Path.DirectorySeparatorChar.ToString() + databaseFolderWithoutRoot + BinaryDataHandler.BaseFolderName; 

            extractorVersionHandler = new ExtractorVersionHandler(extractorVersionStream,
                                                                  dataStorageAdapter, databaseFolder);
            transactionNumberManager = new TransactionNumberManager(dataStorageAdapter, databaseFolder);
            (dataStorageAdapter as SQLiteAdapter).TransactionNumberManager = transactionNumberManager;
        }
        #endregion
    }
}
