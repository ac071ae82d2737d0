using System.Data.SQLite;
using System.Data.Common;

namespace Ellemex.Framework.GlobalMetadataStore
{
    /// <summary>
    /// Holds the connection and transaction for one unit of work; the adapter reads and writes
    /// these flags while actions run on it, and disposing it ends the unit of work.
    /// </summary>
    interface IDataStorageConnector : System.IDisposable
    {
        /// <summary>
        /// Sql connection that user want to commit data
        /// </summary>
        System.Data.Common.DbConnection Connection { get; set; }

        /// <summary>
        /// Join with transaction that work with unit of work
        /// </summary>
        DbTransaction Transaction { get; set; }

        /// <summary>
        /// A specified Object ID to store in Metadata table that work with unit of work
        /// </summary>
        long ObjectId { get; set; }

        /// <summary>
        /// Is IsDatabaseChanged
        /// </summary>
        bool IsDatabaseChanged { get; set; }

        /// <summary>
        /// Check Database need to commit or not
        /// </summary>
        bool NeededToCommit { get; set; }
    }
}
