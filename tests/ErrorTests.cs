/*
 * Checks how the store reports bad input and database failures. Null or empty arguments raise
 * ArgumentException or ArgumentNullException, and an unreadable file or a refused write raises
 * GlobalMetadataStoreDatabaseException. An abandoned named Mutex does not block later opens, and
 * SQLite error codes map to DBErrorCode values. Failures are forced by overwriting the database
 * file or by adding triggers through TestStore.QueryDatabase that abort updates.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void MissingArgumentsAreRejected()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("a.jpg");
                Assert.Throws<ArgumentException>(() => t.Store.Store(null, t.NewMetadata(TestStore.Time1)));
                Assert.Throws<ArgumentException>(() => t.Store.Store(id, null));
                Assert.Throws<ArgumentException>(() => t.Store.GetMetadata(null, TestStore.Time1, null));
                // An empty dictionary is rejected by StoreRange just as null arguments are, while
                // GetStorageFile with a null key raises the narrower ArgumentNullException.
                Assert.Throws<ArgumentException>(() => t.Store.StoreRange(new System.Collections.Generic.Dictionary<MediaObjectId, IObjectMetadata>()));
                Assert.Throws<ArgumentException>(() => t.Store.ApplyChange(id, null));
                Assert.Throws<ArgumentNullException>(() => t.Store.GetStorageFile(id, null));
            }
        }

        [Fact]
        public void UnreadableDatabaseCannotBeOpened()
        {
            using (var t = new TestStore())
            {
                t.Close();
                // Overwrites the closed database with 4096 characters of text so it is no longer a
                // SQLite file; opening must then fail with CannotCreateGmds.
                File.WriteAllText(t.DbPath, new string('x', 4096));

                var error = Assert.Throws<GlobalMetadataStoreDatabaseException>(() => new GlobalMetadataStoreCore(t.DbPath, null));
                Assert.Equal(DBErrorCode.CannotCreateGmds, error.DBErrorCode);
            }
        }

        [Fact]
        public void FailedWritesSurfaceAsDatabaseErrors()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("a.jpg");
                t.Store.Store(id, t.NewMetadata(TestStore.Time1));
                // Each trigger aborts every UPDATE on its table, so writes that update existing
                // rows fail while reads still work.
                foreach (var table in new[] { "MediaObject", "Configuration", "ExtractorVersionHistory" })
                {
                    TestStore.QueryDatabase(t.DbPath, "CREATE TRIGGER Refuse" + table + " BEFORE UPDATE ON " + table + " BEGIN SELECT RAISE(ABORT, 'disk full'); END");
                }
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetInt32(TestStore.Rating, 1);

                // The entry already exists from the first Store, so this Store updates MediaObject
                // and hits the trigger.
                Assert.Throws<GlobalMetadataStoreDatabaseException>(() => t.Store.Store(id, metadata));
                Assert.Throws<GlobalMetadataStoreDatabaseException>(() => t.Store.SetConfiguration(GMDSFunctionalImpl.KeyDbId, Guid.NewGuid().ToString()));
                t.Close();
                // Opening with a version 2 history has to update ExtractorVersionHistory, which
                // the trigger refuses, so the constructor fails.
                var history = new MemoryStream(Encoding.UTF8.GetBytes("<ExtractorVersions><ExtractorVersion version=\"2\"></ExtractorVersion></ExtractorVersions>"));
                Assert.Throws<GlobalMetadataStoreDatabaseException>(() => new GlobalMetadataStoreCore(t.DbPath, null, history));
            }
        }

        /// <summary>
        /// A thread that ends while holding a lock abandons it; opening the store takes it over and
        /// must give it up again for callers on other threads.
        /// </summary>
        [Theory]
        [InlineData("AF96BA46-477B-459F-BAD6-13722E9AA2A5")]
        [InlineData("0B794B25-8F78-45CB-ADA1-E3A668C97693")]
        public void AbandonedLockIsTakenOverAndReleased(string lockName)
        {
            using (var t = new TestStore())
            {
                t.Close();
                // The thread takes the named Mutex and ends without releasing it, leaving it
                // abandoned for the next waiter.
                var holder = new Thread(() => new Mutex(false, lockName).WaitOne());
                holder.Start();
                holder.Join();

                t.Open();

                // A second store on another thread must open and dispose within 5000 ms, showing
                // that the store opened above released the lock it took over.
                Assert.True(Task.Run(() => new GlobalMetadataStoreCore(t.DbPath, null).Dispose()).Wait(5000));
            }
        }

        [Theory]
        [InlineData(SQLiteErrorCode.Full, DBErrorCode.DiskFull)]
        [InlineData(SQLiteErrorCode.Busy, DBErrorCode.Busy)]
        [InlineData(SQLiteErrorCode.Ok, DBErrorCode.Unknown)]
        [InlineData(SQLiteErrorCode.Corrupt, DBErrorCode.FatalError)]
        public void DatabaseErrorsMapToTheirCode(SQLiteErrorCode sqliteCode, DBErrorCode expected)
        {
            // HandleDatabaseException throws for each code here: the SQLite code picks the
            // DBErrorCode, Ok falls to Unknown, and the SQLiteException is kept as InnerException.
            var error = Assert.Throws<GlobalMetadataStoreDatabaseException>(() => SQLiteAdapter.HandleDatabaseException("test", new SQLiteException(sqliteCode, "failed")));
            Assert.Equal(expected, error.DBErrorCode);
            Assert.IsType<SQLiteException>(error.InnerException);
        }
    }
}
