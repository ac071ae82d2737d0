using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Ellemex.Framework.GlobalMetadataStore
{
    /// <summary>
    /// Data access contract; every call runs on a connector obtained from BeginActions, so several
    /// calls can share one connection and transaction.
    /// </summary>
    interface IDataStorageAdapter : IDisposable
    {
        /// <summary>
        /// Get metadata for specific Object Id
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="id">Specific media object ID</param>
        /// <param name="metadata">Return metadata.</param>
        bool GetMetadata(IDataStorageConnector connector, string id, DBMetadata metadata);

        /// <summary>
        /// Get metadata for global configuration
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="key">configuration P_Key</param>
        /// <returns>List metadata contain P_Key == parameter "key"</returns>
        DBConfiguration GetConfiguration(IDataStorageConnector connector, string key);

        /// <summary>
        /// Get record in EV_History table which is match ID and Extractor_DLL_VERSION columns
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="evInfo">DBExtractorVersion object</param>
        bool GetExtractorVersionHistory(IDataStorageConnector connector, DBExtractorVersionHistory evInfo);

        /// <summary>
        /// Store metadata for specific media object.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="id">Specific media object ID</param>
        /// <param name="md">DBMetadata object</param>
        long StoreMetadata(IDataStorageConnector connector, string id, DBMetadata md);

        /// <summary>
        /// Store metadata for specific configuration.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="configuration">DBConfiguration object</param>
        void StoreConfiguration(IDataStorageConnector connector, DBConfiguration configuration);

        /// <summary>
        /// Store metadata for EV HISTORY of media object extract.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="versionInfo">DBExtractorVersionHistory</param>
        void StoreExtractorVersionHistory(IDataStorageConnector connector, DBExtractorVersionHistory versionInfo);
        
        /// <summary>
        /// Delete metadata for specific media object
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="id">specific id in Virtual_File</param>
        /// <param name="md">DBMetadata object</param>
        long DeleteMetadata(IDataStorageConnector connector, string id, DBMetadata md);

        /// <summary>
        /// Delete record in Configuration
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="key">specific record in Configuration with column key.</param>
        void DeleteConfiguration(IDataStorageConnector connector, string key);

        /// <summary>
        /// Delete media objects records in the database.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="ids">Media object Ids for delete.</param>
        /// <param name="isOnlyAddingMark">Is only adding deleting mark.</param>
        void DeleteMediaObjects(IDataStorageConnector connector, IEnumerable<string> ids, bool isOnlyAddingMark);

        /// <summary>
        /// Get media object ids are marked as deleted.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="maxCount">Max count to take.</param>
        IEnumerable<string> GetObjectIdsMarkingAsDeleted(IDataStorageConnector connector, int maxCount);

        /// <summary>
        /// Get Metadata IDs exist between start id and end id.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="start">Start range ID.</param>
        /// <param name="end">End range ID.</param>
        IEnumerable<string> GetMetadataIdsBetween(IDataStorageConnector connector, long start, long end);
        
        /// <summary>
        /// Gets the all metadata where.
        /// </summary>
        /// <param name="connector">Current connection</param>
        /// <param name="wantedValueTemplate">The wanted values.</param>
        /// <param name="condition">The condition.</param>
        IEnumerable<DBMetadata> GetAllMetadataWhere(IDataStorageConnector connector, DBMetadata wantedValueTemplate,
                                                    string condition);

        /// <summary>
        /// Prepare the connection to database for actions.
        /// </summary>
        /// <param name="actionTypes">indicating involve what kind of actions.</param>
        IDataStorageConnector BeginActions(BeginActionTypes actionTypes);
    }
}
