/*
 * Deletes the leftover binary files of metadata rows marked deleted, once, on a background thread
 * that the constructor starts. The thread first waits out the delay, then runs only if the stored
 * IsNeededToClean flag is missing, unparsable or true. It sets the flag to false before cleaning,
 * and EnableIsNeededToClean sets it back to true for a later run. Dispose ends the wait or the
 * clean and blocks until the thread has ended.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ellemex.Framework.SmmBasics.Extensions;

namespace Ellemex.Framework.GlobalMetadataStore
{
    internal class BinaryFilesCleaner : IDisposable
    {
        /// <summary>
        /// waitTime is in milliseconds. The default of 120000 is two minutes, slept in 300 ms
        /// steps, which makes 400 steps.
        /// </summary>
        internal BinaryFilesCleaner(IDataStorageAdapter adapter, string basePath, int waitTime = 120000)
        {
            dbAdapter = adapter;
            dbBasePath = basePath;
            cleanerThread = new Thread(() =>
                                       {
                                           const int sleepMillisecond = 300;
                                           var remainWaitTime = waitTime;
                                           // Sleeping in short steps lets Dispose stop the thread
                                           // within about 300 ms instead of waiting out the whole
                                           // delay.
                                           while (remainWaitTime > 0)
                                           {
                                               Thread.Sleep(sleepMillisecond);
                                               remainWaitTime -= sleepMillisecond;
                                               if (IsStopped)
                                                   return;
                                           }
                                           //Only Clean when marked for Cleaning
                                           var needToClean = false;
                                           using (var conn = adapter.BeginActions(BeginActionTypes.None))
                                           {
                                               var item = adapter.GetConfiguration(conn, cleanedKey);
                                               // Returns only when the flag parses as false;
                                               // anything else leads to a clean.
                                               if (item != null && bool.TryParse(item.Value, out needToClean) && !needToClean)
                                                   return;
                                               // The flag is reset before Clean runs, so a clean
                                               // stopped halfway is not retried until
                                               // EnableIsNeededToClean sets the flag again.
                                               item = new DBConfiguration() { Key = cleanedKey, Value = false.ToString() };
                                               adapter.StoreConfiguration(conn, item);
                                               needToClean = true;
                                           }
                                           if (needToClean)
                                               Clean();
                                       });
            cleanerThread.Name = "BinaryFilesCleaner";
            cleanerThread.IsBackground = true;
            cleanerThread.Priority = ThreadPriority.BelowNormal;
            cleanerThread.Start();
        }
        internal void EnableIsNeededToClean(IDataStorageConnector conn)
        {
            var item = new DBConfiguration() { Key = cleanedKey, Value = true.ToString() };
            dbAdapter.StoreConfiguration(conn, item);
        }
        private void Clean()
        {
            var list = GetAllDeletedMetadata();
            foreach (var mdInDB in list)
            {
                // Each row is read again over its own connection, so a row restored after the list
                // was taken keeps its files.
                if (IsMetadataDeleted(mdInDB))
                {
                    var handler = new BinaryDataHandler(dbBasePath, new Framework.SmmContracts.MediaObjectId(mdInDB.ObjectId), mdInDB.PKMediaObject.Value);
                    handler.RemoveBinaryFiles();
                }
                // Checked after each row, so Dispose waits at most for the current row's
                // deletions.
                if (IsStopped)
                    return;
            }
        }
        private IEnumerable<DBMetadata> GetAllDeletedMetadata()
        {
            IEnumerable<DBMetadata> list;
            var where = "WHERE IsDeleted = 1";
            var md = new DBMetadata() { PKMediaObject = 0, ObjectId = string.Empty };
            using (var conn = dbAdapter.BeginActions(BeginActionTypes.None))
            {
                list = dbAdapter.GetAllMetadataWhere(conn, md, where);
            }
            return list;
        }
        private bool IsMetadataDeleted(DBMetadata md)
        {
            using (var conn = dbAdapter.BeginActions(BeginActionTypes.None))
            {
                // Preset to false so that IsDeleted.Value has a value; if GetMetadata leaves it
                // untouched, the files are kept.
                md.IsDeleted = false;
                dbAdapter.GetMetadata(conn, md.ObjectId, md);
                return md.IsDeleted.Value;
            }
        }

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                IsStopped = true;
                if (cleanerThread != null)
                {
                    // Join blocks the caller until the thread sees IsStopped, which can take one
                    // sleep step or one row's deletions.
                    cleanerThread.Join();
                    cleanerThread = null;
                }
            }
            else
            {
                // Reached only from the finalizer, when Dispose was never called; the thread is
                // not stopped on this path.
                this.NotDisposedError();
            }
        }
        ~BinaryFilesCleaner()
        {
            Dispose(false);
        }
        #endregion IDispose

        private IDataStorageAdapter dbAdapter;
        const string cleanedKey = "IsNeededToClean";
        private string dbBasePath;
        private Thread cleanerThread;
        private volatile bool IsStopped;
    }
}
