/*
 * Wraps a metadata database engine (GMDSFunctionalImpl) behind the typed IGlobalMetadataStore
 * contract and a COM-facing contract with non-generic collections, and is created through MEF. The
 * constructor resolves the database path, falling back to a file under the shared data directory,
 * and builds the engine. Most typed members first check their arguments, then return a fallback
 * value when the engine is gone, and otherwise forward to the engine. The COM members convert
 * their untyped collections into typed ones and call the typed members, so both contracts share
 * one set of checks. Dispose releases the engine and sets the property to null, which is the state
 * every fallback tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq; // supports: OfType
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Extensions;
using Ellemex.Framework.SmmContracts;
using Com = Ellemex.Framework.SmmContracts.Com;

namespace Ellemex.Framework.GlobalMetadataStore {
    /// <summary>
    /// MEF exports the instance under IGlobalMetadataStore; the importing constructor receives the
    /// database path import, which is null when no export supplies it because of AllowDefault.
    /// </summary>
    [Export(typeof(IGlobalMetadataStore))]
    public sealed class GlobalMetadataStoreCore : IGlobalMetadataStore, IDisposable, Com.IGlobalMetadataStore {

        /// <summary>
        /// Null before construction succeeds and after Dispose; each member reads this null as a
        /// disposed store.
        /// </summary>
        internal GMDSFunctionalImpl GMDSFunctionalImpl { get; private set; }

        #region Constructors

        /// <summary>
        /// Create a new instance after gmds implementation is sealed.
        /// </summary>
        /// <param name="databasePath">Can be null then instance database is used</param>
        [ImportingConstructor]
        public GlobalMetadataStoreCore([Import("SmmConfiguration.GmdsDatabasePath", AllowDefault = true)]string databasePath, ISimpleIpc messenger) {
            // On failure Dispose runs before rethrowing, which calls GC.SuppressFinalize, so the
            // finalizer's Dispose(false) path never runs for an instance that never finished
            // building.
            try {

                // A null or empty path falls back to smm_gmds.db combined with
                // DefaultSettings.BaseDirectoryForSharedData.
                if (string.IsNullOrEmpty(databasePath)) {
                    databasePath = GetDefaultDatabasePath();
                }

                GMDSFunctionalImpl = new GMDSFunctionalImpl(databasePath, messenger);

            } catch {
                Dispose();
                throw;
            }

        }

        #endregion

        #region IGlobalMetadataStore Members

        /// <summary>
        /// A null objectId raises ArgumentException rather than ArgumentNullException; after
        /// Dispose the result is null, not an exception.
        /// </summary>
        public IObjectMetadata GetMetadata(MediaObjectId objectId, DateTime fileChangeTime, IEnumerable<IPropertyKey> keySet) {
            if (objectId == null) throw new ArgumentException("objectId is not set");
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetOneMetadata(objectId, fileChangeTime, keySet);
        }

        /// <summary>
        /// Same checks as GetMetadata, but no file change time is passed to the engine's offline
        /// lookup.
        /// </summary>
        public IObjectMetadata GetMetadataForOfflineFile(MediaObjectId objectId, IEnumerable<IPropertyKey> keySet) {
            if (objectId == null) throw new ArgumentException("objectId is not set");
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetOneMetadataForOfflineFile(objectId, keySet);
        }

        /// <summary>
        /// Only queryInfos is checked here; a null keySet goes on to the engine unchecked on this
        /// typed path.
        /// </summary>
        public IDictionary<MediaObjectId, IObjectMetadata> GetMetadataForRange(IEnumerable<MetadataQuery> queryInfos, IEnumerable<IPropertyKey> keySet) {
            if (queryInfos == null) throw new ArgumentException("queryInfos is not set");
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetManyMetadata(queryInfos, keySet);
        }

	    /// <summary>
	    /// Explicit implementation, so it is reachable only through the interface, including from
	    /// the COM GetKeys below.
	    /// </summary>
	    IEnumerable<IPropertyKey> IGlobalMetadataStore.GetKeys(MediaObjectId objectId) {
            if (objectId == null) throw new ArgumentException("objectId is not set");
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetKeys(objectId);
        }

        public long LastChangeIndex {
            get {
                // InvalidChangeIndex (-1) marks a disposed store, as Store, Delete and
                // ApplyChange return it.
                if (GMDSFunctionalImpl == null) return GMDSFunctionalImpl.InvalidChangeIndex;
                return GMDSFunctionalImpl.LastChangeIndex;
            }
        }

        /// <summary>
        /// The start and end indexes go to the engine unchecked; a disposed store yields null
        /// instead of an empty sequence.
        /// </summary>
        public IEnumerable<MediaObjectId> GetChangedObjectIds(long start, long end) {
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetChangedObjectIdsBetween(start, end);
        }

        /// <summary>
        /// Needs no engine, so it still works after Dispose.
        /// </summary>
        public IObjectMetadata CreateEmptyObjectMetadata() {
            return new ObjectMetadata();
        }

        public IMediaObjectId CreateEllemexConnectMediaObjectId(string ellemexConnectFileId) {
            return new MediaObjectId(MediaObjectIdType.EllemexConnectID, ellemexConnectFileId);
        }

        /// <summary>
        /// Returns the engine's change index for this write; a disposed store yields
        /// InvalidChangeIndex.
        /// </summary>
        public long Store(MediaObjectId objectId, IObjectMetadata metadata) {
            if (objectId == null || metadata == null) throw new ArgumentException("objectId or metadata is not set");
            if (GMDSFunctionalImpl == null) return GMDSFunctionalImpl.InvalidChangeIndex;
            return GMDSFunctionalImpl.StoreOneMetadata(objectId, metadata);
        }

        /// <summary>
        /// An empty dictionary is rejected just like a null one, so at least one entry must be
        /// present.
        /// </summary>
        public IEnumerable<long> StoreRange(IDictionary<MediaObjectId,IObjectMetadata> objectMetadataSet) {
            if (objectMetadataSet == null || objectMetadataSet.Count <= 0) throw new ArgumentException("objectMetadataSet is not set");
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.StoreManyMetadata(objectMetadataSet);
        }

        /// <summary>
        /// The keys to delete are flattened from the general and stream metadata by
        /// GetKeysFromObjectMetadata; ExtractedFields is sent only when metadata is an
        /// ObjectMetadata and is null otherwise; the file modification time comes from
        /// metadata.ExtractionInfo, which must be set.
        /// </summary>
        public long DeleteMetadata(MediaObjectId objectId, IObjectMetadata metadata) {
            if (objectId == null || metadata == null) throw new ArgumentException("objectId or metadata is not set");
            if (GMDSFunctionalImpl == null) return GMDSFunctionalImpl.InvalidChangeIndex;
            return GMDSFunctionalImpl.DeleteMetadataSpecificEntries(objectId, GetKeysFromObjectMetadata(metadata), (metadata as ObjectMetadata)?.ExtractedFields, metadata.ExtractionInfo.FileModificationTime);
        }

        public long Delete(MediaObjectId objectId) {
            if (objectId == null) throw new ArgumentException("objectId is not set");
            if (GMDSFunctionalImpl == null) return GMDSFunctionalImpl.InvalidChangeIndex;
            return GMDSFunctionalImpl.DeleteOneMetadata(objectId);
        }

        /// <summary>
        /// Returns null, not an empty sequence, once disposed.
        /// </summary>
        public IEnumerable<long> DeleteRange(IEnumerable<MediaObjectId> objectIds) {
            if (objectIds == null) throw new ArgumentException("objectIds is not set");
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.DeleteManyMetadata(objectIds);
        }

        /// <summary>
        /// A fixed value that needs no engine, so it is the same after Dispose.
        /// </summary>
        public string Version {
            get { return "1.0"; }
        }

        /// <summary>
        /// Guid.Empty is the disposed marker here.
        /// </summary>
        public Guid Identifier {
            get {
                if (GMDSFunctionalImpl == null) return Guid.Empty;
                return GMDSFunctionalImpl.Identifier;
            }
        }

        /// <summary>
        /// Moves stored metadata from oldObjectId to newObjectId in the engine and returns the
        /// resulting change index.
        /// </summary>
        public long ApplyChange(MediaObjectId oldObjectId, MediaObjectId newObjectId) {
            if (oldObjectId == null || newObjectId == null) throw new ArgumentException("oldObjectId or newObjectId is not set");
            if (GMDSFunctionalImpl == null) return GMDSFunctionalImpl.InvalidChangeIndex;
            return GMDSFunctionalImpl.ChangeOneMediaObjectId(oldObjectId, newObjectId);
        }

        /// <summary>
        /// Unlike StoreRange and DeleteRange, the disposed case returns NoChangeIndexes instead of
        /// null.
        /// </summary>
        public IEnumerable<long> ApplyChanges(IEnumerable<IMediaObjectIdChange> changeSet) {
            if (changeSet == null) throw new ArgumentException("changeSet is not set");
            if (GMDSFunctionalImpl == null) return GMDSFunctionalImpl.NoChangeIndexes;
            return GMDSFunctionalImpl.ChangeManyMediaObjectIds(changeSet);
        }

        /// <summary>
        /// From here the argument checks raise ArgumentNullException naming the parameter, unlike
        /// the ArgumentException used by the members above.
        /// </summary>
        public IMediaPath GetStorageFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey) {

            if (mediaObjectId == null)
                throw new ArgumentNullException("mediaObjectId");

            if (propertyKey == null)
                throw new ArgumentNullException("propertyKey");

            if (GMDSFunctionalImpl == null) return null;

            return GMDSFunctionalImpl.GetStorageFile(mediaObjectId, propertyKey);
        }

        /// <summary>
        /// Silently does nothing once disposed, so callers get no sign the change was not recorded.
        /// </summary>
        public void SetFileChanged(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate, PropertySource source) {

            if (mediaObjectId == null)
                throw new ArgumentNullException("mediaObjectId");

            if (propertyKey == null)
                throw new ArgumentNullException("propertyKey");

            if (GMDSFunctionalImpl == null) return;

            GMDSFunctionalImpl.SetFileChanged(mediaObjectId, propertyKey, fileModificationDate, source);
        }

        /// <summary>
        /// Same argument rules as GetStorageFile; the modification date is passed to the engine
        /// unchanged.
        /// </summary>
        public IMediaPath GetFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate) {

            if (mediaObjectId == null)
                throw new ArgumentNullException("mediaObjectId");

            if (propertyKey == null)
                throw new ArgumentNullException("propertyKey");

            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetFile(mediaObjectId, propertyKey, fileModificationDate);
        }

        /// <summary>
        /// A disposed store reports no license change.
        /// </summary>
        public bool LicenseHasChanged() {
            if (GMDSFunctionalImpl == null) return false;
            return GMDSFunctionalImpl.LicenseHasChanged();
        }

        /// <summary>
        /// The writer is given this facade rather than the engine, so its writes pass through the
        /// checks here; threshold is forwarded unchanged.
        /// </summary>
        public IGlobalMetadataStoreWriter GetGmdsWriter(int threshold) {
            if (GMDSFunctionalImpl == null) return null;
            return new GmdsWriter(this, threshold);
        }

        /// <summary>
        /// Unlike the other members, the configuration pair throws SmmException after Dispose
        /// instead of returning a fallback.
        /// </summary>
        public string GetConfiguration(string key) {
            var result = String.Empty;
            if (GMDSFunctionalImpl != null) {
                result = GMDSFunctionalImpl.GetConfiguration(key);
            }
            else{
                throw new SmmException ("GMDSFunctionalImpl is null.");    
            }
            return result;
        }

        public void SetConfiguration(string key, string value) {
            if (GMDSFunctionalImpl != null)
            {
                GMDSFunctionalImpl.SetConfiguration(key, value);
            }
            else { 
                 throw new SmmException ("GMDSFunctionalImpl is null.");    
            }
        }

        /// <summary>
        /// No null check on mediaObjectIds; isOnlyAddingMark is passed to the engine unchanged.
        /// </summary>
        public void DeleteMediaObjects(IEnumerable<MediaObjectId> mediaObjectIds, bool isOnlyAddingMark) {
            if (GMDSFunctionalImpl == null) return;
            GMDSFunctionalImpl.DeleteMediaObjects(mediaObjectIds, isOnlyAddingMark);
        }

        /// <summary>
        /// maxCount goes to the engine unchecked; null once disposed.
        /// </summary>
        public IEnumerable<MediaObjectId> GetMediaObjectIdsNeedToBeDeleted(int maxCount) {
            if (GMDSFunctionalImpl == null) return null;
            return GMDSFunctionalImpl.GetMediaObjectIdNeedToBeDeleted(maxCount);
            
        }

        #endregion

        #region IGlobalMetadataStore

        /// <summary>
        /// OfType drops any element that is not an IPropertyKey without error, and a null keySet
        /// throws from OfType itself.
        /// </summary>
        IObjectMetadata Com.IGlobalMetadataStore.GetMetadata(MediaObjectId objectId, DateTime fileChangeTime, IEnumerable keySet) {
            return ((IGlobalMetadataStore) this).GetMetadata(objectId, fileChangeTime, keySet.OfType<IPropertyKey>());
        }

        IObjectMetadata Com.IGlobalMetadataStore.GetMetadataForOfflineFile(MediaObjectId objectId, IEnumerable keySet) {
            return ((IGlobalMetadataStore)this).GetMetadataForOfflineFile(objectId, keySet.OfType<IPropertyKey>());
        }

        /// <summary>
        /// Both collections are checked up front here because OfType and foreach below would fail
        /// on null.
        /// </summary>
        IDictionary Com.IGlobalMetadataStore.GetMetadataForRange(IEnumerable queryInfos, IEnumerable keySet) {
            if (queryInfos == null) throw new ArgumentNullException("queryInfos");
            if (keySet == null) throw new ArgumentNullException("keySet");

            var infos = new List<MetadataQuery>();
            foreach (var queryInfo in queryInfos) {
                // Every element must be a Com.IMetadataQuery; one element of another type aborts
                // the whole call before any lookup runs.
                var metadataQuery = queryInfo as Com.IMetadataQuery;
                if (metadataQuery == null)
                    throw new ArgumentException("queryInfo are not from type IMetadataQuery");
                var info = new MetadataQuery(metadataQuery);
                infos.Add(info);
            }
            // The cast needs the returned dictionary to implement non-generic IDictionary as well;
            // a null result from a disposed store passes through as null.
            return (IDictionary)((IGlobalMetadataStore)this).GetMetadataForRange(infos, keySet.OfType<IPropertyKey>());
        }

        IEnumerable Com.IGlobalMetadataStore.GetKeys(MediaObjectId objectId) {
            return ((IGlobalMetadataStore) this).GetKeys(objectId);
        }

        long Com.IGlobalMetadataStore.LastChangeIndex {
            get { return ((IGlobalMetadataStore) this).LastChangeIndex; }
        }

        IEnumerable Com.IGlobalMetadataStore.GetChangedObjectIds(long start, long end) {
            return ((IGlobalMetadataStore) this).GetChangedObjectIds(start, end);
        }

        /// <summary>
        /// Entries whose key is not a MediaObjectId or whose value is not an IObjectMetadata are
        /// skipped; if every entry is skipped, the typed StoreRange sees a count of 0 and throws
        /// ArgumentException. The change indexes it returns are discarded.
        /// </summary>
        void Com.IGlobalMetadataStore.StoreRange(IDictionary objectMetadataSet) {
            if (objectMetadataSet == null) throw new ArgumentException("objectMetadataSet can not be empty");

            IDictionary<MediaObjectId, IObjectMetadata> set = new Dictionary<MediaObjectId, IObjectMetadata>();
            foreach (DictionaryEntry dictEntry in objectMetadataSet) {
                if (dictEntry.Key is MediaObjectId && dictEntry.Value is IObjectMetadata)
                    set.Add(dictEntry.Key as MediaObjectId, dictEntry.Value as IObjectMetadata);
            }
            ((IGlobalMetadataStore) this).StoreRange(set);
            
        }

        /// <summary>
        /// Elements that are not MediaObjectId are dropped by OfType, so a mixed sequence deletes
        /// only its valid ids.
        /// </summary>
        IEnumerable Com.IGlobalMetadataStore.DeleteRange(IEnumerable objectIds) {
            return ((IGlobalMetadataStore)this).DeleteRange(objectIds.OfType<MediaObjectId>());
        }

        /// <summary>
        /// Elements that are not IMediaObjectIdChange are dropped in the same way before the typed
        /// call.
        /// </summary>
        IEnumerable Com.IGlobalMetadataStore.ApplyChanges(IEnumerable changeSet) {
            return ((IGlobalMetadataStore)this).ApplyChanges(changeSet.OfType<IMediaObjectIdChange>());
        }

        IMediaPath Com.IGlobalMetadataStore.GetStorageFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey) {
            return ((IGlobalMetadataStore)this).GetStorageFile(mediaObjectId, propertyKey);
        }

        void Com.IGlobalMetadataStore.SetFileChanged(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate, PropertySource source) {
            ((IGlobalMetadataStore) this).SetFileChanged(mediaObjectId, propertyKey, fileModificationDate, source);
        }

        IMediaPath Com.IGlobalMetadataStore.GetFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate) {
            return ((IGlobalMetadataStore) this).GetFile(mediaObjectId, propertyKey, fileModificationDate);
        }

        bool Com.IGlobalMetadataStore.LicenseHasChanged() {
            return ((IGlobalMetadataStore) this).LicenseHasChanged();
        }

        IGlobalMetadataStoreWriter Com.IGlobalMetadataStore.GetGmdsWriter(int threshold) {
            return ((IGlobalMetadataStore) this).GetGmdsWriter(threshold);
        }

        string Com.IGlobalMetadataStore.GetConfiguration(string key) {
            return ((IGlobalMetadataStore)this).GetConfiguration(key);
        }

        void Com.IGlobalMetadataStore.SetConfiguration(string key, string value) {
            ((IGlobalMetadataStore)this).SetConfiguration(key, value);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Can be called more than once: later calls find the engine already null and do nothing.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true from Dispose and false from the finalizer; the finalizer path touches
        /// no managed objects and only calls NotDisposedError on this instance.
        /// </summary>
        void Dispose(bool disposing) {

            if (!disposing) {
                this.NotDisposedError();
                // Release unmanaged resources here
                return; // no unmanaged resources
            }

            // Release managed resources here
            if (GMDSFunctionalImpl != null) {
                // The engine is disposed before the property is cleared, so until Dispose returns
                // the members above can still reach it.
                GMDSFunctionalImpl.Dispose();
                GMDSFunctionalImpl = null;
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~GlobalMetadataStoreCore() {
            Dispose(false);
        }

        #endregion

        #region private helpers

        static string GetDefaultDatabasePath()
        {
            return Path.Combine(DefaultSettings.BaseDirectoryForSharedData, "smm_gmds.db");
        }

        /// <summary>
        /// Collects the general keys, then the keys of each stream from index 0 to StreamCount - 1,
        /// with no de-duplication. Example: general keys {A, B} and two streams with {C, D, E} and
        /// {A} give six keys, A twice.
        /// </summary>
        static IEnumerable<IPropertyKey> GetKeysFromObjectMetadata(IObjectMetadata metadata) {
            List<IPropertyKey> keySet = new List<IPropertyKey>(metadata.GeneralMetadata.PropertyList);
            for(int i=0; i < metadata.StreamCount; i++) {
                foreach(var property in metadata.GetStreamMetadata(i).PropertyList) {
                    keySet.Add(property);
                }
            }
            return keySet;
        }

        #endregion

        #region Unit Testing methods

        /// <summary>
        /// Unit Testing constructor
        /// </summary>
        internal GlobalMetadataStoreCore(string databasePath, ISimpleIpc messenger, Stream extractorVersionStream) {

            // The same path fallback as the importing constructor, but without the try/catch, so a
            // failure here leaves the finalizer armed. The extra stream is passed to the engine.
            if (string.IsNullOrEmpty(databasePath)) {
                databasePath = GetDefaultDatabasePath();
            }

            GMDSFunctionalImpl = new GMDSFunctionalImpl(databasePath, messenger, extractorVersionStream);
        }

        #endregion

    }

    /// <summary>
    /// Exception wrapper for all exceptions within the GMDSWrapper . All Exceptions will be encapsulated here
    /// </summary>
    [Serializable()]
    public class GlobalMetadataStoreException : SmmException {
        /// <summary>
        /// Base type for errors raised by this store; all constructors pass straight through to
        /// SmmException.
        /// </summary>
        public GlobalMetadataStoreException() {
        }

        public GlobalMetadataStoreException(string message)
            : base(message) {
        }

        public GlobalMetadataStoreException(string message, Exception innerException)
            : base(message, innerException) {
        }

        protected GlobalMetadataStoreException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
        }
    }

    /// <summary>
    /// Exception wrapper for all database exceptions within the GMDSWrapper . All Exceptions will be encapsulated here
    /// </summary>
    [Serializable()]
    public class GlobalMetadataStoreDatabaseException : GlobalMetadataStoreException {

        /// <summary>
        /// Stays at its default value unless a constructor taking a DBErrorCode set it.
        /// </summary>
        public DBErrorCode DBErrorCode { get; private set; }

        public GlobalMetadataStoreDatabaseException() {
        }

        public GlobalMetadataStoreDatabaseException(string message)
            : base(message) {
        }

        public GlobalMetadataStoreDatabaseException(string message, Exception innerException)
            : base(message, innerException) {
        }

        protected GlobalMetadataStoreDatabaseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
        }

        public GlobalMetadataStoreDatabaseException(DBErrorCode errorCode) {
            DBErrorCode = errorCode;
        }

        public GlobalMetadataStoreDatabaseException(DBErrorCode errorCode, string message)
            : base(message) {
            DBErrorCode = errorCode;
        }

        public GlobalMetadataStoreDatabaseException(DBErrorCode errorCode, string message, Exception innerException)
            : base(message, innerException) {
            DBErrorCode = errorCode;
        }

        /// <summary>
        /// Sets the code after the base type's serialization constructor has run.
        /// </summary>
        protected GlobalMetadataStoreDatabaseException(DBErrorCode errorCode, System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
            DBErrorCode = errorCode;
        }

        /// <summary>
        /// Adds the error code under the name DBErrorCode after the base exception data.
        /// </summary>
        [System.Security.SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            base.GetObjectData(info, context);
            info.AddValue("DBErrorCode", DBErrorCode);
        }

        
    } 

}
