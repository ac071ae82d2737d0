/*
 * Exercises the global metadata store end to end through TestStore, which gives each test a store
 * in its own temporary folder and deletes it afterward. Most tests build metadata with NewMetadata
 * and store it under a MediaObjectId. They then read it back through GetMetadata or the offline
 * read and assert on values, change indexes, side files under the extension folder, or broadcast
 * messages. Several tests close and reopen the store to check what persists, and one swaps a
 * static shared folder setting and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class StoreTests
    {
        [Fact]
        public void StoredGeneralAndStreamMetadataReadsBackEqual()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetInt64(TestStore.FileSize, 4096);
                var stream = TestStore.NewStream(0);
                stream.SetDouble(TestStore.Rating, 4.5);
                metadata.AppendStream(stream);

                // Store returns the change index it assigned; a positive value marks success,
                // while a closed store returns -1, as the last test shows.
                Assert.True(t.Store.Store(id, metadata) > 0);

                // Only the listed keys are read back; FileType is asserted although this test
                // never sets it, because NewMetadata writes jpg.
                var read = t.Store.GetMetadata(id, TestStore.Time1, new[] { TestStore.FileType, TestStore.FileSize, TestStore.StreamNumber, TestStore.Rating });
                Assert.Equal("jpg", read.GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal(4096, read.GeneralMetadata.GetInt64(TestStore.FileSize));
                // One stream was appended, so one is read back, and its number is the
                // OriginalStreamNumber value NewStream wrote.
                Assert.Equal(1, read.StreamCount);
                Assert.Equal(0, read.GetStreamMetadata(0).GetInt32(TestStore.StreamNumber));
                Assert.Equal(4.5, read.GetStreamMetadata(0).GetDouble(TestStore.Rating));
            }
        }

        [Fact]
        public void OpenCreatesDatabaseWithIdentifierAndExtractorHistory()
        {
            using (var t = new TestStore())
            {
                var identifier = t.Store.Identifier;
                Assert.NotEqual(Guid.Empty, identifier);
                Assert.Equal("1.0", t.Store.Version);
                Assert.True(Directory.Exists(t.ExtensionFolder));
                // The new database holds one extractor version history row; ExecuteScalar returns
                // its first column, which SQLite gives back as a 64-bit integer, hence 1L.
                Assert.Equal(1L, TestStore.QueryDatabase(t.DbPath, "SELECT ExtractorVersion FROM ExtractorVersionHistory"));

                // Close disposes the MEF container and Open composes a new store on the same path,
                // so the identifier must come from the database rather than be generated again.
                t.Close();
                t.Open();
                Assert.Equal(identifier, t.Store.Identifier);
            }
        }

        [Fact]
        public void NullPathOpensDefaultDatabaseInSharedDataFolder()
        {
            // The setting is static and shared, so it is saved here and put back in finally so
            // later tests see the old value.
            string saved = DefaultSettings.BaseDirectoryForSharedData;
            string folder = Path.Combine(Path.GetTempPath(), "gmds-shared-" + Guid.NewGuid().ToString("N"));
            DefaultSettings.BaseDirectoryForSharedData = folder;
            try
            {
                // With a null path the store falls back to smm_gmds.db in the shared data folder,
                // as the file check after disposal shows.
                using (var store = new GlobalMetadataStoreCore(null, new RecordingMessenger()))
                {
                    Assert.NotEqual(Guid.Empty, store.Identifier);
                }
                // Checked after the using block, so the store is already disposed when the file is
                // looked for.
                Assert.True(File.Exists(Path.Combine(folder, "smm_gmds.db")));
            }
            finally
            {
                DefaultSettings.BaseDirectoryForSharedData = saved;
                // Recursive delete of the folder the null-path store created.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PropertiesOfEveryTypeAndLargeBytesComeBackWhole()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                // 3000 bytes is large enough to go to a side file, unlike the 10-byte value below;
                // the side file count at the end depends on that split.
                var big = TestStore.Bytes(3000, 7);
                var metadata = t.NewMetadata(TestStore.Time1);
                var g = metadata.GeneralMetadata;
                g.SetInt32(Key("Int"), -5);
                // 1 << 40 is outside the Int32 range, so this checks that values wider than 32
                // bits come back intact.
                g.SetInt64(TestStore.FileSize, 1L << 40);
                g.SetDouble(Key("Double"), 0.25);
                g.SetBoolean(Key("Bool"), true);
                g.SetTimestamp(Key("Time"), TestStore.Time2, true);
                g.SetDimension(Key("Size"), new Dimension(640, 480));
                g.SetBytes(Key("Small"), TestStore.Bytes(10, 1));
                g.SetBytes(Key("Big"), big);
                var stream = TestStore.NewStream(1);
                stream.SetBytes(Key("Big"), TestStore.Bytes(2000, 9));
                metadata.AppendStream(stream);

                t.Store.Store(id, metadata);

                // GetKeys supplies every stored key, general and stream, so everything is
                // requested.
                var read = t.Store.GetMetadata(id, TestStore.Time1, t.Store.GetKeys(id));
                var r = read.GeneralMetadata;
                Assert.Equal("jpg", r.GetString(TestStore.FileType));
                Assert.Equal(-5, r.GetInt32(Key("Int")));
                Assert.Equal(1L << 40, r.GetInt64(TestStore.FileSize));
                Assert.Equal(0.25, r.GetDouble(Key("Double")));
                Assert.True(r.GetBoolean(Key("Bool")));
                Assert.Equal(TestStore.Time2, r.GetTimestamp(Key("Time")));
                Assert.Equal(new Dimension(640, 480), r.GetDimension(Key("Size")));
                Assert.Equal(TestStore.Bytes(10, 1), r.GetBytes(Key("Small")));
                Assert.Equal(big, r.GetBytes(Key("Big")));
                Assert.Equal(TestStore.Bytes(2000, 9), read.GetStreamMetadata(0).GetBytes(Key("Big")));

                var sideFiles = t.SideFiles();
                // Of the three byte values, Small at 10 bytes stays inline while Big at 3000 and
                // the stream's Big at 2000 become side files, giving two, and one of them must
                // hold the raw 3000 bytes.
                Assert.Equal(2, sideFiles.Length);
                Assert.Contains(sideFiles, f => File.ReadAllBytes(f).SequenceEqual(big));
            }
        }

        [Fact]
        public void SideFileThatCannotBeWrittenFailsTheStore()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                // GetStorageFile gives the path the side file for this id and key would take, so
                // the test can create its folder and hold the file before the store writes.
                var path = t.Store.GetStorageFile(id, Key("Big")).FindUri().LocalPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetBytes(Key("Big"), TestStore.Bytes(3000, 1));

                // FileShare.None holds the file exclusively while Store runs, so the side file
                // write fails and must surface as GlobalMetadataStoreException.
                using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Assert.Throws<GlobalMetadataStoreException>(() => t.Store.Store(id, metadata));
                }
                // The failed side file write also keeps the row from being stored, so the offline
                // read finds nothing.
                Assert.Null(t.Read(id));
            }
        }

        [Fact]
        public void LongIdsKeepSideFilesInThePrimaryKeyLayout()
        {
            using (var t = new TestStore())
            {
                // A 204-character id; its side files must still be laid out by primary key under a
                // folder whose path begins with Z.
                var id = new MediaObjectId(new string('n', 200) + ".jpg");
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetBytes(Key("Big"), TestStore.Bytes(3000, 1));
                var stream = TestStore.NewStream(0);
                stream.SetBytes(Key("Big"), TestStore.Bytes(2000, 2));
                metadata.AppendStream(stream);

                t.Store.Store(id, metadata);

                var read = t.Read(id, Key("Big"));
                Assert.Equal(TestStore.Bytes(3000, 1), read.GeneralMetadata.GetBytes(Key("Big")));
                Assert.Equal(TestStore.Bytes(2000, 2), read.GetStreamMetadata(0).GetBytes(Key("Big")));
                // Every side file path begins with the extension folder joined with Z.
                Assert.All(t.SideFiles(), f => Assert.StartsWith(Path.Combine(t.ExtensionFolder, "Z"), f));
                Assert.Equal(2, t.SideFiles().Length);
                t.Store.Delete(id);
                // Deleting the id removes its side files as well.
                Assert.Empty(t.SideFiles());
            }
        }

        [Fact]
        public void StoringWithAnotherTimeDropsUnsourcedSideFilesAndStampsTheRest()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                var first = t.NewMetadata(TestStore.Time1);
                // Three byte values of 2000 bytes each, all large enough to become side files, so
                // three files exist after the first store.
                foreach (var key in new[] { Key("Extracted"), Key("Unsourced"), TestStore.Thumbnail })
                {
                    first.GeneralMetadata.SetBytes(key, TestStore.Bytes(2000, 1));
                }
                // Extracted and the thumbnail are marked as coming from extraction; Unsourced gets
                // no source type.
                first.ExtractionInfo.SetPropertySourceType(Key("Extracted"), PropertySource.Extraction);
                first.ExtractionInfo.SetPropertySourceType(TestStore.Thumbnail, PropertySource.Extraction);
                t.Store.Store(id, first);
                Assert.Equal(3, t.SideFiles().Length);

                // The second store has another modification time and none of the byte keys.
                t.Store.Store(id, t.NewMetadata(TestStore.Time2));

                // Maps file name to last write time; names are the id text followed by the key, as
                // photo1.jpgExtracted and photo1.jpg.thumbnail show.
                var files = t.SideFiles().ToDictionary(Path.GetFileName, File.GetLastWriteTimeUtc);
                // The unsourced file is dropped, leaving two; the Extracted file's write time is
                // stamped to Time2 while the thumbnail file's is not.
                Assert.Equal(2, files.Count);
                Assert.Equal(TestStore.Time2, files["photo1.jpgExtracted"]);
                Assert.NotEqual(TestStore.Time2, files["photo1.jpg.thumbnail"]);
            }
        }

        [Fact]
        public void StoringAgainWithSameTimeMergesAndUnchangedRowKeepsIndex()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("clip.mp4");
                // The second store uses the same modification time, so it merges into this row
                // rather than replacing it.
                var first = t.NewMetadata(TestStore.Time1, "mp4");
                first.GeneralMetadata.SetInt32(TestStore.Rating, 3);
                var stream0 = TestStore.NewStream(0);
                stream0.SetString(Key("Codec"), "h264");
                stream0.SetInt32(Key("Width"), 640);
                first.AppendStream(stream0);
                t.Store.Store(id, first);

                // This metadata has no FileType and no Codec on stream 0, so those must survive
                // from the first store while Rating and Width are overwritten.
                var second = t.Store.CreateEmptyObjectMetadata();
                second.ExtractionInfo.FileModificationTime = TestStore.Time1;
                second.GeneralMetadata.SetInt32(TestStore.Rating, 5);
                var newStream0 = TestStore.NewStream(0);
                newStream0.SetInt32(Key("Width"), 1920);
                second.AppendStream(newStream0);
                var stream1 = TestStore.NewStream(1);
                stream1.SetString(Key("Codec"), "aac");
                second.AppendStream(stream1);
                // Index of the merging store; the read below must report it as the row's last
                // change.
                long index = t.Store.Store(id, second);

                var read = t.Store.GetMetadata(id, TestStore.Time1, new[] { TestStore.FileType, TestStore.Rating, TestStore.StreamNumber, Key("Codec"), Key("Width") });
                Assert.Equal("mp4", read.GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal(5, read.GeneralMetadata.GetInt32(TestStore.Rating));
                Assert.Equal(2, read.StreamCount);
                // Streams keyed by their stream number, because the order they are read back in is
                // not asserted.
                var streams = Enumerable.Range(0, 2).Select(read.GetStreamMetadata).ToDictionary(s => s.GetInt32(TestStore.StreamNumber));
                Assert.Equal("h264", streams[0].GetString(Key("Codec")));
                Assert.Equal(1920, streams[0].GetInt32(Key("Width")));
                Assert.Equal("aac", streams[1].GetString(Key("Codec")));
                Assert.Equal(index, read.DatabaseInfo.LastChangeIndex);

                // Storing identical metadata again still returns a new, higher index, yet the
                // row's recorded index stays the same because nothing in it changed.
                Assert.True(t.Store.Store(id, second) > index);
                Assert.Equal(index, t.Read(id).DatabaseInfo.LastChangeIndex);
            }
        }

        [Fact]
        public void StoringWithAnotherTimeKeepsOnlySourcedStoredKeysTheIncomingLacks()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                var first = t.NewMetadata(TestStore.Time1);
                first.GeneralMetadata.SetInt32(TestStore.Rating, 3);
                first.GeneralMetadata.SetString(Key("Comment"), "old");
                first.GeneralMetadata.SetString(Key("Plain"), "old");
                // Rating and Comment are marked as set by the user; Plain has no source type.
                first.ExtractionInfo.SetPropertySourceType(TestStore.Rating, PropertySource.UserSetProperty);
                first.ExtractionInfo.SetPropertySourceType(Key("Comment"), PropertySource.UserSetProperty);
                t.Store.Store(id, first);

                // Another time and file type: the incoming FileType and Comment win, the user-set
                // Rating the incoming lacks is kept, and the unsourced Plain is dropped.
                var second = t.NewMetadata(TestStore.Time2, "png");
                second.GeneralMetadata.SetString(Key("Comment"), "new");
                t.Store.Store(id, second);

                var read = t.Read(id, TestStore.FileType, TestStore.Rating, Key("Comment"), Key("Plain"));
                Assert.Equal("png", read.GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal(3, read.GeneralMetadata.GetInt32(TestStore.Rating));
                Assert.Equal("new", read.GeneralMetadata.GetString(Key("Comment")));
                Assert.False(read.GeneralMetadata.HasProperty(Key("Plain")));
                // The stored modification time follows the incoming metadata.
                Assert.Equal(TestStore.Time2, read.ExtractionInfo.FileModificationTime);
            }
        }

        [Fact]
        public void CombineAddsTheSourceTypesOfKeysItLacks()
        {
            // Combine runs on plain ObjectMetadata with no store; the receiver keeps its own
            // source type for Rating and only gains FileType, which it lacked.
            var first = new ObjectMetadata();
            first.SetPropertySourceType(TestStore.Rating, PropertySource.UserSetProperty);
            var second = new ObjectMetadata();
            second.SetPropertySourceType(TestStore.Rating, PropertySource.Extraction);
            second.SetPropertySourceType(TestStore.FileType, PropertySource.Extraction);

            first.Combine(second);

            Assert.Equal(PropertySource.UserSetProperty, first.GetPropertySourceType(TestStore.Rating));
            Assert.Equal(PropertySource.Extraction, first.GetPropertySourceType(TestStore.FileType));
        }

        [Fact]
        public void StoringRequestMergesWhateverTheTimeAndTakesItsSize()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                var first = t.NewMetadata(TestStore.Time1);
                first.GeneralMetadata.SetInt64(TestStore.FileSize, 100);
                first.GeneralMetadata.SetString(Key("Plain"), "kept");
                t.Store.Store(id, first);

                var storing = t.Store.CreateEmptyObjectMetadata();
                // A storing request merges whatever its time, so Plain and Time1 survive, and its
                // Size of 200 replaces the stored FileSize of 100.
                storing.ExtractionInfo.IsStoring = true;
                storing.ExtractionInfo.Size = 200;
                t.Store.Store(id, storing);

                var read = t.Read(id, TestStore.FileType, TestStore.FileSize, Key("Plain"));
                Assert.Equal(200, read.GeneralMetadata.GetInt64(TestStore.FileSize));
                Assert.Equal("kept", read.GeneralMetadata.GetString(Key("Plain")));
                Assert.Equal(TestStore.Time1, read.ExtractionInfo.FileModificationTime);
            }
        }

        [Fact]
        public void StoreRangeTakesOneChangeIndexPerBatchOf600()
        {
            using (var t = new TestStore())
            {
                // 601 objects, one over the batch size of 600, so StoreRange yields two
                // consecutive indexes: file0 to file599 share the first and file600 takes the
                // second.
                var set = Enumerable.Range(0, 601).ToDictionary(i => new MediaObjectId("file" + i + ".jpg"), i => t.NewMetadata(TestStore.Time1));

                var indexes = t.Store.StoreRange(set).ToList();

                Assert.Equal(2, indexes.Count);
                Assert.Equal(indexes[0] + 1, indexes[1]);
                Assert.Equal(indexes[0], t.Read(new MediaObjectId("file599.jpg")).DatabaseInfo.LastChangeIndex);
                Assert.Equal(indexes[1], t.Read(new MediaObjectId("file600.jpg")).DatabaseInfo.LastChangeIndex);
                Assert.Equal("jpg", t.Read(new MediaObjectId("file0.jpg"), TestStore.FileType).GeneralMetadata.GetString(TestStore.FileType));
            }
        }

        [Fact]
        public void GetKeysListsDistinctGeneralAndStreamKeys()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("clip.mp4");
                var metadata = t.NewMetadata(TestStore.Time1, "mp4");
                metadata.GeneralMetadata.SetInt32(TestStore.Rating, 1);
                var stream = TestStore.NewStream(0);
                stream.SetInt32(TestStore.Rating, 2);
                metadata.AppendStream(stream);
                t.Store.Store(id, metadata);

                // Rating is set in both general and stream metadata but is listed once, so the
                // distinct keys are FileType, Rating and StreamNumber, three in all.
                var keys = t.Store.GetKeys(id).ToList();

                Assert.Equal(3, keys.Count);
                Assert.Contains(TestStore.FileType, keys);
                Assert.Contains(TestStore.Rating, keys);
                Assert.Contains(TestStore.StreamNumber, keys);
                // An unknown id gives null, not an empty list.
                Assert.Null(t.Store.GetKeys(new MediaObjectId("unknown.jpg")));
            }
        }

        [Fact]
        public void ChangeIndexGrowsListsChangedIdsAndSurvivesReopen()
        {
            using (var t = new TestStore())
            {
                // The starting index is captured so each store can be checked as exactly one step
                // past the one before.
                long start = t.Store.LastChangeIndex;
                var a = new MediaObjectId("a.jpg");
                var b = new MediaObjectId("b.jpg");
                long first = t.Store.Store(a, t.NewMetadata(TestStore.Time1));
                long second = t.Store.Store(b, t.NewMetadata(TestStore.Time1));

                Assert.Equal(start + 1, first);
                Assert.Equal(first + 1, second);
                Assert.Equal(second, t.Store.LastChangeIndex);
                // The lower bound is exclusive and the upper inclusive: start to second gives both
                // ids, first to second only b, and second to second none; the sort fixes the
                // order.
                Assert.Equal(new[] { a, b }, t.Store.GetChangedObjectIds(start, second).OrderBy(i => i.ToString()));
                Assert.Equal(new[] { b }, t.Store.GetChangedObjectIds(first, second));
                Assert.Empty(t.Store.GetChangedObjectIds(second, second));

                t.Close();
                // After reopening, the counter continues from the persisted value, so the next
                // store returns second + 1.
                t.Open();
                Assert.Equal(second, t.Store.LastChangeIndex);
                Assert.Equal(second + 1, t.Store.Store(a, t.NewMetadata(TestStore.Time2)));
            }
        }

        [Fact]
        public void ConfigurationValuesAreStoredAndReplaced()
        {
            using (var t = new TestStore())
            {
                // An unknown key reads as null, and the later of two sets wins.
                Assert.Null(t.Store.GetConfiguration("Host.Setting"));
                t.Store.SetConfiguration("Host.Setting", "one");
                t.Store.SetConfiguration("Host.Setting", "two");
                Assert.Equal("two", t.Store.GetConfiguration("Host.Setting"));
            }
        }

        [Fact]
        public void CommittedChangesAreBroadcastAndReadsAreNot()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("a.jpg");
                t.Store.Store(id, t.NewMetadata(TestStore.Time1));
                // One committed write broadcasts exactly one DBUpdate.
                Assert.Equal(new[] { SimpleIpcMessage.DBUpdate }, t.Messenger.Messages);

                // Reads, key listing and storing identical metadata again must broadcast nothing,
                // since no row changes.
                t.Messenger.Messages.Clear();
                t.Store.GetMetadata(id, TestStore.Time1, new[] { TestStore.FileType });
                t.Store.GetKeys(id);
                t.Store.Store(id, t.NewMetadata(TestStore.Time1));
                Assert.Empty(t.Messenger.Messages);

                // Delete is a committed change, so it broadcasts again.
                t.Store.Delete(id);
                Assert.Equal(new[] { SimpleIpcMessage.DBUpdate }, t.Messenger.Messages);
            }
        }

        [Fact]
        public void DisposedStoreAnswersDefaultsAndKeepsTransactionNumber()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("a.jpg");
                long index = t.Store.Store(id, t.NewMetadata(TestStore.Time1));
                // Keeps the store from the container so it can still be called after Close
                // disposes it.
                var store = t.Store;
                t.Close();

                // Once disposed, reads return null, the change index and writes return -1, the
                // identifier is empty, StoreRange gives null and ApplyChanges an empty result,
                // while configuration calls throw SmmException.
                Assert.Null(store.GetMetadata(id, TestStore.Time1, null));
                Assert.Null(store.GetKeys(id));
                Assert.Equal(-1, store.LastChangeIndex);
                Assert.Equal(-1, store.Store(id, t.NewMetadata(TestStore.Time1)));
                Assert.Equal(-1, store.Delete(id));
                Assert.Equal(Guid.Empty, store.Identifier);
                Assert.Null(store.StoreRange(new Dictionary<MediaObjectId, IObjectMetadata> { { id, t.NewMetadata(TestStore.Time1) } }));
                Assert.Empty(store.ApplyChanges(new IMediaObjectIdChange[0]));
                Assert.Throws<SmmException>(() => store.GetConfiguration("x"));
                Assert.Throws<SmmException>(() => store.SetConfiguration("x", "y"));
                // The last transaction number was written to the Configuration table, so it equals
                // the index of the only store.
                Assert.Equal(index.ToString(), TestStore.QueryDatabase(t.DbPath, "SELECT VValue FROM Configuration WHERE VKey = 'TransactionNumber'"));
            }
        }

        /// <summary>
        /// Builds a custom property key; keys made from the same name are treated as the same key
        /// when set and read back.
        /// </summary>
        private static IPropertyKey Key(string name) => PropertyKeyFactory.CreateFromCustomKey(name);
    }
}
