/*
 * Keeps a transaction counter as a raw four-byte integer at the start of a file named smm_tn in
 * the database folder, with the Configuration entry under TransactionNumber as its durable copy.
 * The constructor opens the file, or creates it and seeds it from the database when absent;
 * IncreaseTransactionNumber and TransactionNumber then work on the file only. Dispose writes the
 * file value back when it exceeds the stored one, closes the file and deletes it, so the next
 * construction reseeds from the database.
 */
using System;
using System.IO;
using Ellemex.Framework.SmmContracts;
using System.Globalization;
using System.Data.Common;
using Ellemex.Framework.SmmBasics.Extensions;

namespace Ellemex.Framework.GlobalMetadataStore
{
    class TransactionNumberManager : IDisposable
    {
        /// <summary>
        /// Configuration key holding the counter in the database; startTranNumber is used when that
        /// entry is missing or empty.
        /// </summary>
        private const string configurationName     = "TransactionNumber";
        internal const int startTranNumber = 0;

        private const string tranNumberFileName = "smm_tn";

        private FileStream tranNumberFile;

        private IDataStorageAdapter dbAdapter;
        private string transactionNumberFilePath;

        /// <summary>
        /// Opens the counter file in databaseFolder, creating it and copying the database value
        /// into it when absent; an existing file is reused and keeps the number it holds.
        /// FileShare.ReadWrite lets other handles read and write the file while it is open.
        /// </summary>
        internal TransactionNumberManager(IDataStorageAdapter adapter, string databaseFolder)
        {
            try
            {
                if (adapter == null)
                {
                    throw new ArgumentException("database adapter cannot be null");
                }

                this.dbAdapter = adapter;
                transactionNumberFilePath = Path.Combine(databaseFolder, tranNumberFileName);

                using (var connector = adapter.BeginActions(BeginActionTypes.None))
                {
                    if (!File.Exists(transactionNumberFilePath))
                    {
                        tranNumberFile = new FileStream(transactionNumberFilePath,
                            FileMode.Create,
                            System.IO.FileAccess.ReadWrite,
                            FileShare.ReadWrite);
                        // When smm server starts initially, app version update may already increase the transaction number in database,
                        // sync its value to the file.
                        TransactionNumberInFile = GetTransactionNumberInDb(connector);
                    }
                    else
                    {
                        tranNumberFile = new FileStream(transactionNumberFilePath,
                            FileMode.Open,
                            System.IO.FileAccess.ReadWrite,
                            FileShare.ReadWrite);
                    }
                }
            }
            catch
            {
                // dbAdapter is cleared before Dispose so a failed construction writes nothing back
                // to the database; Dispose still closes any opened file and tries to delete it.
                this.dbAdapter = null;
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Increase the transaction number by one.
        /// </summary>
        /// <returns>The transaction number after increase</returns>
        internal int IncreaseTransactionNumber()
        {
            // Read, increment and write back through the file: 7 becomes 8 and 8 is returned. The
            // database copy is not updated until Dispose.
            int value = TransactionNumberInFile;
            value++;
            TransactionNumberInFile = value;
            return value;
        }

        internal int TransactionNumber
        {
            get
            {
                // Reads the file value while a no-action connector from the adapter is held,
                // disposing the connector once the value is returned.
                using (this.dbAdapter.BeginActions(BeginActionTypes.None))
                {
                    return TransactionNumberInFile;
                }
            }
        }

        private int TransactionNumberInFile
        {
            get
            {
                // The first four bytes hold the number in the machine's byte order. Seeking to 0
                // each time is needed because every read and write moves the position; a file
                // shorter than four bytes leaves the rest of the buffer zeroed.
                byte[] value = new byte[sizeof(int)];

                this.tranNumberFile.Seek(0, SeekOrigin.Begin);
                tranNumberFile.Read(value, 0, sizeof(int));

                return BitConverter.ToInt32(value, 0);
            }
            set
            {
                byte[] bytes = BitConverter.GetBytes(value);

                this.tranNumberFile.Seek(0, SeekOrigin.Begin);
                this.tranNumberFile.Write(bytes, 0, sizeof(int));
                // Flushing after each write pushes the four bytes out of the stream's buffer, so
                // other handles on the file see the new value.
                this.tranNumberFile.Flush();
            }
        }

        private int GetTransactionNumberInDb(IDataStorageConnector conn)
        {
            DBConfiguration value = this.dbAdapter.GetConfiguration(conn, configurationName);
            if (value != null && !string.IsNullOrEmpty(value.Value))
            {
                return Convert.ToInt32(value.Value, 10);
            }
            return startTranNumber;
        }

        /// <summary>
        /// Only raises the stored value: database 10 with file 8 leaves 10, while file 12 stores
        /// "12". A missing or empty entry counts as 0.
        /// </summary>
        private void SetTransactionNumberInDb(IDataStorageConnector conn, int value)
        {
            int currentValue = 0;
            DBConfiguration config = this.dbAdapter.GetConfiguration(conn, configurationName);
            if (config != null && !string.IsNullOrEmpty(config.Value))
            {
                currentValue = Convert.ToInt32(config.Value, 10);
            }

            if (currentValue < value)
            {
                config = new DBConfiguration()
                {
                    Key = configurationName,
                    Value = value.ToString("D", CultureInfo.InvariantCulture)
                };
                this.dbAdapter.StoreConfiguration(conn, config);
            }
            
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Order matters: the write-back reads the file, so it runs before the stream is
            // closed, and dbAdapter is then cleared so a second Dispose does not repeat it.
            if (disposing)
            {
                if (this.dbAdapter != null)
                {
                    using (var dbConn = dbAdapter.BeginActions(BeginActionTypes.None))
                    {
                        SetTransactionNumberInDb(dbConn, TransactionNumberInFile);
                    }
                    this.dbAdapter = null;
                }

                if (this.tranNumberFile != null)
                {
                    tranNumberFile.Dispose();
                    tranNumberFile = null;
                }

                // No need to restore transaction number in DB, if transaction number in file is not changed.

                try
                {
                    // The file is deleted on each explicit disposal, and the next construction
                    // recreates it from the database value.
                    File.Delete(transactionNumberFilePath);
                }
                catch (IOException) // Ignore transaction number file deleting error, as transaction number will be synced initially.
                {}
                catch // Exception unexpected, rethrow it
                {
                    throw;
                }
            }
            else
            {
                this.NotDisposedError();
            }
        }

        ~TransactionNumberManager()
        {
            Dispose(false);
        }
    }
}
