namespace Ellemex.Framework.GlobalMetadataStore
{
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmBasics.Extensions;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.Toolkit;
    using System;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Threading;

    /// <summary>
    /// This is a connector to a SQLite database abstracting the transactions and opening and closing the connections
    /// of the database
    /// </summary>
    internal class SQLiteConnector : IDataStorageConnector
    {
        /// <summary>
        /// Is shared by all processes to lock the database, if each process starts its own reader.
        /// A database reader is started as readonly but after executing some queries, it might be changed because SQLite disables the usage of the temporary database.
        /// There is no way to clarify that you will never do any changes to the database.
        /// And if you change something while reading in a readonly connection, the database is corrupt.
        /// To prevent this, this lock is used to lock the readonly connection to be used by one thread, before anything else is done.
        /// </summary>
        private static Mutex accessorLock = new Mutex(false, databaseLockId);

        #region member variables
        private BeginActionTypes actionTypes;
        private ISimpleIpc messenger;
        #endregion member variables

        #region constants
        private const string databaseLockId = "0B794B25-8F78-45CB-ADA1-E3A668C97693";
        #endregion constants

        #region public properties
        public DbConnection Connection { get; set; }

        public DbTransaction Transaction { get; set; }

        public long ObjectId { get; set; }

        public bool IsDatabaseChanged { get; set; }
        
        /// <summary>
        /// This maps to the CommitResult bit, by which Dispose chooses between commit and rollback.
        /// </summary>
        public bool NeededToCommit
        {
            get
            {
                return (actionTypes & BeginActionTypes.CommitResult) != 0;
            }
            set
            {
                if (value)
                {
                    actionTypes |= BeginActionTypes.CommitResult;
                }
                else
                {
                    actionTypes &= ~BeginActionTypes.CommitResult;
                }
            }
        }
        #endregion public properties

        /// <summary>
        /// Constructs the connector and starts either a read or write transaction
        /// </summary>
        /// <param name="connection">connection to start the connection in</param>
        /// <param name="actionTypes">Options what to do in the database</param>
        /// <param name="messenger">(optional) Messenger used before commiting the data to the database</param>
        public SQLiteConnector(DbConnection connection, BeginActionTypes actionTypes, ISimpleIpc messenger)
        {
            // The named mutex is system-wide, so this waits without a timeout until any other
            // connector, in any process, is disposed. A Mutex is owned by the thread that acquired
            // it, so Dispose must run on that same thread, because ReleaseMutex throws otherwise.
            try
            {
                try
                {
                    accessorLock.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // The wait still acquired the mutex that another thread left behind.
                }
                this.ObjectId = 0;
                this.actionTypes = actionTypes;

                this.messenger = messenger;
                this.Connection = connection;
                // With AddListener set, the connection must be a SQLiteConnection or this cast
                // throws.
                if ((actionTypes & BeginActionTypes.AddListener) != 0)
                {
                    ((SQLiteConnection)this.Connection).Update += SQLiteUpdateEventHandler;
                }
                if ((actionTypes & BeginActionTypes.StartTransaction) != 0)
                {
                    this.Transaction = this.Connection.BeginTransaction();
                }
            }
            catch (DbException ex)
            {
                // Dispose ends any open transaction, detaches the handler and releases the mutex
                // before the error is passed on.
                this.NeededToCommit = false;
                Dispose();
                SQLiteAdapter.HandleDatabaseException("BeginActions failed", ex);
            }
            catch
            {
                this.NeededToCommit = false;
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// ObjectId keeps the row id of the last insert or update. Deletes only mark the database
        /// as changed.
        /// </summary>
        private void SQLiteUpdateEventHandler(object sender, UpdateEventArgs e)
        {
            if(e.Event == UpdateEventType.Insert || e.Event == UpdateEventType.Update)
            {
                this.ObjectId = e.RowId;
            }
            if (this.IsDatabaseChanged == false)
                this.IsDatabaseChanged = true;
        }

        #region IDataStorageTransaction
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing == false)
            {
                this.NotDisposedError();
                return;
            }

            try
            {
                // Without a transaction this stays true, so tracked changes can still be
                // broadcast.
                bool transactionSucceeded = true;
                if (null != this.Transaction)
                {
                    if ((actionTypes & BeginActionTypes.CommitResult) != 0)
                    {
                        this.Transaction.Commit();
                    }
                    else
                    {
                        this.Transaction.Rollback();
                        transactionSucceeded = false;
                    }
                }

                // Other processes hear only about changes that were committed or made without a
                // transaction, and only when a messenger is given and BroadcastChanges is set.
                if (true == this.IsDatabaseChanged && null != messenger && transactionSucceeded && (actionTypes & BeginActionTypes.BroadcastChanges) != 0)
                {
                    messenger.Broadcast(SimpleIpcMessage.DBUpdate);
                }
            }
            catch(Exception ex)
            {
                Logger.DebugFormat("Dispose exception:{0}", ex);
                throw;
            }
            finally
            {
                // This runs even when Commit, Rollback or Broadcast throws, so a failed dispose
                // still ends the transaction, detaches the handler and gives up the database lock.
                if (null != this.Transaction)
                {
                    this.Transaction.Dispose();
                    this.Transaction = null;
                }

                if ((actionTypes & BeginActionTypes.AddListener) != 0)
                {
                    ((SQLiteConnection)this.Connection).Update -= SQLiteUpdateEventHandler;
                }
                accessorLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// The finalizer does no cleanup. The transaction and the mutex are handled only by an
        /// explicit Dispose.
        /// </summary>
        ~SQLiteConnector()
        {
            this.Dispose(false);
        }
        #endregion IDataStorageTransaction
    }
}
