/*
 * Tests reads that pass a file modification time. GetMetadata, and GetMetadataForRange for each
 * query, compare the given time with the stored one. When they differ, the entry is reset and
 * written back without a new change index: extracted values stay, while user-set values, the
 * Comment tried mark and the poisoned flag are dropped. The same time, DateTime.MinValue and
 * GetMetadataForOfflineFile return the entry as stored.
 */
using System;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class ReadTests
    {
        private static readonly IPropertyKey Comment = PropertyKeyFactory.CreateFromCustomKey("Comment");
        private static readonly IPropertyKey[] Keys = { TestStore.FileType, TestStore.Rating, Comment };

        /// <summary>
        /// FileType comes from extraction, Rating was set by the user; FileType and Comment were
        /// tried to extract and the entry is poisoned.
        /// </summary>
        private static void StoreExtracted(TestStore t, MediaObjectId id)
        {
            var metadata = t.NewMetadata(TestStore.Time1);
            metadata.GeneralMetadata.SetInt32(TestStore.Rating, 4);
            metadata.ExtractionInfo.SetPropertySourceType(TestStore.FileType, PropertySource.Extraction);
            metadata.ExtractionInfo.SetPropertySourceType(TestStore.Rating, PropertySource.UserSetProperty);
            metadata.ExtractionInfo.SetHasPropertyBeenTriedToExtract(TestStore.FileType);
            metadata.ExtractionInfo.SetHasPropertyBeenTriedToExtract(Comment);
            metadata.ExtractionInfo.IsPoisoned = true;
            t.Store.Store(id, metadata);
        }

        [Fact]
        public void NewerFileTimeResetsTheEntryAndWritesItBack()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                StoreExtracted(t, id);
                long index = t.Store.LastChangeIndex;

                // Time2 differs from the stored Time1, so this read resets the entry.
                var read = t.Store.GetMetadata(id, TestStore.Time2, Keys);

                Assert.Equal("jpg", read.GeneralMetadata.GetString(TestStore.FileType));
                // Rating was user-set and is dropped, while FileType came from extraction and
                // stays.
                Assert.False(read.GeneralMetadata.HasProperty(TestStore.Rating));
                Assert.Equal(TestStore.Time2, read.ExtractionInfo.FileModificationTime);
                Assert.False(read.ExtractionInfo.GetHasPropertyBeenTriedToExtract(Comment));
                Assert.False(read.ExtractionInfo.IsPoisoned);

                var stored = t.Read(id, Keys);
                Assert.Equal(TestStore.Time2, stored.ExtractionInfo.FileModificationTime);
                Assert.False(stored.ExtractionInfo.IsPoisoned);
                // The write-back keeps the earlier change index, so the reset does not show as a
                // change.
                Assert.Equal(index, stored.DatabaseInfo.LastChangeIndex);
            }
        }

        [Fact]
        public void SameFileTimeAndOfflineReadLeaveTheEntryAsStored()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                StoreExtracted(t, id);

                var same = t.Store.GetMetadata(id, TestStore.Time1, Keys);
                var offline = t.Store.GetMetadataForOfflineFile(id, Keys);

                foreach (var read in new[] { same, offline })
                {
                    Assert.Equal(4, read.GeneralMetadata.GetInt32(TestStore.Rating));
                    Assert.True(read.ExtractionInfo.GetHasPropertyBeenTriedToExtract(Comment));
                    Assert.True(read.ExtractionInfo.IsPoisoned);
                    Assert.Equal(TestStore.Time1, read.ExtractionInfo.FileModificationTime);
                }
                // An unknown id gives null from the offline read.
                Assert.Null(t.Store.GetMetadataForOfflineFile(new MediaObjectId("unknown.jpg"), Keys));
            }
        }

        [Fact]
        public void GetMetadataForRangeReadsManyAndResetsStaleOnes()
        {
            using (var t = new TestStore())
            {
                var ids = new[] { "a.jpg", "b.jpg", "c.jpg", "d.jpg" }.Select(s => new MediaObjectId(s)).ToArray();
                foreach (var id in ids)
                {
                    StoreExtracted(t, id);
                }
                // Per query: Time1 matches for a, Time2 differs for b and c, and DateTime.MinValue
                // for d leaves d as stored.
                var queries = new[] { new MetadataQuery(ids[0], TestStore.Time1), new MetadataQuery(ids[1], TestStore.Time2), new MetadataQuery(ids[2], TestStore.Time2), new MetadataQuery(ids[3], DateTime.MinValue) };

                var result = t.Store.GetMetadataForRange(queries, Keys);

                Assert.Equal(4, result.Count);
                Assert.Equal(4, result[ids[0]].GeneralMetadata.GetInt32(TestStore.Rating));
                Assert.Equal(4, result[ids[3]].GeneralMetadata.GetInt32(TestStore.Rating));
                // d is not written back, so it is still poisoned and keeps Time1.
                Assert.True(t.Read(ids[3], Keys).ExtractionInfo.IsPoisoned);
                Assert.Equal(TestStore.Time1, t.Read(ids[3]).ExtractionInfo.FileModificationTime);
                Assert.False(result[ids[1]].GeneralMetadata.HasProperty(TestStore.Rating));
                Assert.Equal(TestStore.Time1, t.Read(ids[0]).ExtractionInfo.FileModificationTime);
                Assert.Equal(TestStore.Time2, t.Read(ids[1]).ExtractionInfo.FileModificationTime);
                Assert.Equal(TestStore.Time2, t.Read(ids[2]).ExtractionInfo.FileModificationTime);
            }
        }
    }
}
