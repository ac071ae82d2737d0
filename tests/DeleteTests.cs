/*
 * Tests deletion in the global metadata store through a disposable TestStore fixture. It covers
 * removing chosen properties and tried-to-extract marks from an entry, marking entries deleted one
 * at a time or in a range, marking or dropping rows pending deletion, and the cleaner that removes
 * side files of deleted entries. StoreWithSideFile stores a Picture value that the store keeps in
 * a side file, so each test can check side files by counting t.SideFiles(). The cleaner test
 * closes the store first and then reads the same database file through a fresh SQLiteAdapter.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class DeleteTests
    {
        /// <summary>
        /// Custom key whose byte value is kept in a side file in these tests, as the count of three
        /// side files after three stores shows.
        /// </summary>
        private static readonly IPropertyKey Picture = PropertyKeyFactory.CreateFromCustomKey("Picture");

        /// <summary>
        /// Stores an entry at Time1 with a Picture value and returns its id; each call adds one
        /// side file.
        /// </summary>
        private static MediaObjectId StoreWithSideFile(TestStore t, string name)
        {
            var id = new MediaObjectId(name);
            var metadata = t.NewMetadata(TestStore.Time1);
            metadata.GeneralMetadata.SetBytes(Picture, TestStore.Bytes(2048, 3));
            t.Store.Store(id, metadata);
            return id;
        }

        [Fact]
        public void DeleteMetadataRemovesGivenKeysAndTriedMarks()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("clip.mp4");
                // Besides Rating, Picture and one stream with FileSize, the entry carries
                // FileType, which the keys left after deletion show; Rating and FileType both get
                // tried marks.
                var metadata = t.NewMetadata(TestStore.Time1, "mp4");
                metadata.GeneralMetadata.SetInt32(TestStore.Rating, 2);
                metadata.GeneralMetadata.SetBytes(Picture, TestStore.Bytes(2048, 3));
                var stream = TestStore.NewStream(0);
                stream.SetInt64(TestStore.FileSize, 10);
                metadata.AppendStream(stream);
                metadata.ExtractionInfo.SetHasPropertyBeenTriedToExtract(TestStore.Rating);
                metadata.ExtractionInfo.SetHasPropertyBeenTriedToExtract(TestStore.FileType);
                t.Store.Store(id, metadata);

                // The values in toDelete only name what to remove: Rating 0, an empty Picture and
                // FileSize 0 still remove the stored values. Only the Rating tried mark is listed,
                // so the FileType mark survives.
                var toDelete = t.Store.CreateEmptyObjectMetadata();
                // Carries the same Time1 as the stored entry, and the last assertion checks that
                // the stored time is unchanged.
                toDelete.ExtractionInfo.FileModificationTime = TestStore.Time1;
                toDelete.GeneralMetadata.SetInt32(TestStore.Rating, 0);
                toDelete.GeneralMetadata.SetBytes(Picture, new byte[0]);
                toDelete.AppendStream(new PropertyContainer());
                toDelete.GetStreamMetadata(0).SetInt64(TestStore.FileSize, 0);
                toDelete.ExtractionInfo.SetHasPropertyBeenTriedToExtract(TestStore.Rating);
                // DeleteMetadata returns the change index it wrote, which the read-back entry's
                // LastChangeIndex must equal.
                long index = t.Store.DeleteMetadata(id, toDelete);

                // FileType stays because it was not named, and StreamNumber stays on the stream
                // because only FileSize was named there; removing Picture also removes its side
                // file.
                Assert.True(new HashSet<IPropertyKey> { TestStore.FileType, TestStore.StreamNumber }.SetEquals(t.Store.GetKeys(id)));
                Assert.Empty(t.SideFiles());
                var read = t.Read(id);
                Assert.False(read.ExtractionInfo.GetHasPropertyBeenTriedToExtract(TestStore.Rating));
                Assert.True(read.ExtractionInfo.GetHasPropertyBeenTriedToExtract(TestStore.FileType));
                Assert.Equal(index, read.DatabaseInfo.LastChangeIndex);
                Assert.Equal(TestStore.Time1, read.ExtractionInfo.FileModificationTime);
            }
        }

        /// <summary>
        /// Metadata of another implementation brings no tried-to-extract marks to remove.
        /// </summary>
        [Fact]
        public void DeleteMetadataWithoutTriedMarksKeepsTheStoredOnes()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("a.jpg");
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetInt32(TestStore.Rating, 2);
                metadata.ExtractionInfo.SetHasPropertyBeenTriedToExtract(TestStore.Rating);
                t.Store.Store(id, metadata);

                ((GlobalMetadataStoreCore)t.Store).GMDSFunctionalImpl.DeleteMetadataSpecificEntries(id, new[] { TestStore.Rating }, null);

                // The null third argument above passes no tried marks, so the Rating value is gone
                // but its mark stays.
                Assert.Equal(new[] { TestStore.FileType }, t.Store.GetKeys(id));
                Assert.True(t.Read(id).ExtractionInfo.GetHasPropertyBeenTriedToExtract(TestStore.Rating));
            }
        }

        [Fact]
        public void DeleteAndDeleteRangeMarkEntriesDeletedAndRemoveSideFiles()
        {
            using (var t = new TestStore())
            {
                var a = StoreWithSideFile(t, "a.jpg");
                var b = StoreWithSideFile(t, "b.jpg");
                var c = StoreWithSideFile(t, "c.jpg");
                // Each StoreWithSideFile call left one side file.
                Assert.Equal(3, t.SideFiles().Length);

                long index = t.Store.Delete(a);
                // DeleteRange gives every id the same change index, one past the index Delete
                // returned for a.
                var indexes = t.Store.DeleteRange(new[] { b, c }).ToList();

                Assert.True(t.Read(a).DatabaseInfo.IsDeleted);
                Assert.True(t.Read(c).DatabaseInfo.IsDeleted);
                Assert.Equal(new[] { index + 1, index + 1 }, indexes);
                Assert.Empty(t.SideFiles());
                // Only c is picked out of the change window from index to index + 1, since other
                // ids may also appear there.
                Assert.Equal(new[] { c }, t.Store.GetChangedObjectIds(index, index + 1).Where(i => i.Equals(c)));
            }
        }

        [Fact]
        public void DeleteMediaObjectsMarksOrRemovesRows()
        {
            using (var t = new TestStore())
            {
                var a = StoreWithSideFile(t, "a.jpg");
                var b = StoreWithSideFile(t, "b.jpg");
                // No ids are pending deletion before DeleteMediaObjects is called.
                Assert.Empty(t.Store.GetMediaObjectIdsNeedToBeDeleted(10));

                // With true, the rows are kept but marked deleted and listed as pending deletion.
                t.Store.DeleteMediaObjects(new[] { a, b }, true);

                Assert.True(t.Read(a).DatabaseInfo.IsDeleted);
                Assert.Equal(new[] { a, b }, t.Store.GetMediaObjectIdsNeedToBeDeleted(10).OrderBy(i => i.ToString()));
                // The argument caps how many pending ids come back: 1 yields one of the two.
                Assert.Single(t.Store.GetMediaObjectIdsNeedToBeDeleted(1));

                // With false, the row is removed outright, so reading a returns null and only b
                // stays pending.
                t.Store.DeleteMediaObjects(new[] { a }, false);

                Assert.Null(t.Read(a));
                Assert.Equal(new[] { b }, t.Store.GetMediaObjectIdsNeedToBeDeleted(10));
            }
        }

        /// <summary>
        /// The IsNeededToClean configuration value decides whether the cleaner removes the side
        /// file of the deleted entry a: "True" leaves only b's file, "False" leaves both.
        /// </summary>
        [Theory]
        [InlineData("True", true)]
        [InlineData("False", false)]
        public void CleanerRemovesSideFilesOfDeletedEntriesWhenFlagged(string flag, bool removed)
        {
            using (var t = new TestStore())
            {
                var a = StoreWithSideFile(t, "a.jpg");
                StoreWithSideFile(t, "b.jpg");
                t.Store.DeleteMediaObjects(new[] { a }, true);
                t.Store.SetConfiguration("IsNeededToClean", flag);
                // Closes the store so the cleaner below works on the database file alone, through
                // its own adapter.
                t.Close();

                using (var adapter = new SQLiteAdapter(t.DbPath, null))
                {
                    // The cleaner is built on the adapter and the database folder and is disposed
                    // at once; the assertion after it shows its work is done by then.
                    new BinaryFilesCleaner(adapter, Path.GetDirectoryName(t.DbPath), 0).Dispose();
                }

                Assert.Equal(removed ? 1 : 2, t.SideFiles().Length);
            }
        }
    }
}
