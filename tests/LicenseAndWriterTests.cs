/*
 * Tests LicenseHasChanged and the batching writer from GetGmdsWriter. LicenseHasChanged clears the
 * license-limited and poisoned flags in batches over several calls. The writer stages entries in
 * memory and merges repeated entries for one id. It writes them once enough ids are staged or
 * ForceUpdate is called, and it keeps them staged when a write fails.
 */
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class LicenseAndWriterTests
    {
        [Fact]
        public void LicenseHasChangedClears120FlaggedRowsACall()
        {
            using (var t = new TestStore())
            {
                // Sets up 121 flagged rows, one more than a single call clears.
                var ids = Enumerable.Range(0, 121).Select(i => new MediaObjectId("file" + i + ".jpg")).ToList();
                t.Store.StoreRange(ids.ToDictionary(id => id, id =>
                {
                    var metadata = t.NewMetadata(TestStore.Time1);
                    metadata.ExtractionInfo.IsLimitedByLicense = true;
                    metadata.ExtractionInfo.IsPoisoned = true;
                    return metadata;
                }));

                // The first call clears 120 rows and returns true, leaving exactly one row still
                // limited.
                Assert.True(t.Store.LicenseHasChanged());
                Assert.Single(ids, id => t.Read(id).DatabaseInfo.IsLimitedByLicense);
                // The second call clears the last row and returns false, and so does a call with
                // nothing left.
                Assert.False(t.Store.LicenseHasChanged());
                Assert.False(t.Store.LicenseHasChanged());
                // Poisoned flags are cleared along with the license flag.
                Assert.DoesNotContain(ids, id => t.Read(id).DatabaseInfo.IsLimitedByLicense || t.Read(id).ExtractionInfo.IsPoisoned);
            }
        }

        [Fact]
        public void WriterStagesFlushesPastThresholdAndMergesOneId()
        {
            using (var t = new TestStore())
            {
                // With a threshold of 2, two entries for a alone write nothing; adding b makes two
                // staged ids and writes both.
                var writer = t.Store.GetGmdsWriter(2);
                var a = new MediaObjectId("a.jpg");
                var b = new MediaObjectId("b.jpg");
                var first = t.NewMetadata(TestStore.Time1);
                first.AppendStream(TestStore.NewStream(0));
                writer.Store(a, first);
                var second = t.Store.CreateEmptyObjectMetadata();
                second.ExtractionInfo.FileModificationTime = TestStore.Time1;
                second.GeneralMetadata.SetInt32(TestStore.Rating, 5);
                var stream = TestStore.NewStream(0);
                stream.SetInt64(TestStore.FileSize, 9);
                second.AppendStream(stream);
                second.AppendStream(TestStore.NewStream(1));
                // This third stream has no StreamNumber, and the merge keeps it as a separate
                // stream.
                second.AppendStream(new PropertyContainer());
                second.GetStreamMetadata(2).SetInt64(TestStore.FileSize, 7);
                // The second entry for a is merged with the first: Rating 5 is added, stream 0
                // gains FileSize 9, and FileType from the first entry stays.
                writer.Store(a, second);
                Assert.Null(t.Read(a));
                Assert.Empty(writer.GetChangeIndexes());

                writer.Store(b, t.NewMetadata(TestStore.Time1));

                var read = t.Read(a, TestStore.FileType, TestStore.Rating, TestStore.StreamNumber, TestStore.FileSize);
                Assert.Equal("jpg", read.GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal(5, read.GeneralMetadata.GetInt32(TestStore.Rating));
                var streams = Enumerable.Range(0, read.StreamCount).Select(read.GetStreamMetadata).ToList();
                Assert.Equal(3, streams.Count);
                Assert.Equal(9, streams.Single(c => c.HasProperty(TestStore.StreamNumber) && c.GetInt32(TestStore.StreamNumber) == 0).GetInt64(TestStore.FileSize));
                Assert.Equal(7, streams.Single(c => !c.HasProperty(TestStore.StreamNumber)).GetInt64(TestStore.FileSize));
                Assert.NotNull(t.Read(b));
                // The writer reports the one change index used by that write, equal to the store's
                // LastChangeIndex.
                Assert.Equal(new[] { t.Store.LastChangeIndex }, writer.GetChangeIndexes());

                writer.ClearChangeIndexes();
                // With the indexes cleared and nothing staged, ForceUpdate writes nothing and
                // records no index.
                writer.ForceUpdate();
                Assert.Empty(writer.GetChangeIndexes());
            }
        }

        [Fact]
        public void WriterKeepsStagedEntriesWhenAFlushFails()
        {
            using (var t = new TestStore())
            {
                var writer = t.Store.GetGmdsWriter(10);
                var a = new MediaObjectId("a.jpg");
                writer.Store(a, t.NewMetadata(TestStore.Time1));
                var second = t.Store.CreateEmptyObjectMetadata();
                second.GeneralMetadata.SetInt32(TestStore.Rating, 5);
                writer.Store(a, second);
                // The trigger aborts inserts into MediaObject, so the forced write of the new id a
                // fails.
                TestStore.QueryDatabase(t.DbPath, "CREATE TRIGGER Refuse BEFORE INSERT ON MediaObject BEGIN SELECT RAISE(ABORT, 'disk full'); END");
                Assert.Throws<GlobalMetadataStoreDatabaseException>(() => writer.ForceUpdate());
                TestStore.QueryDatabase(t.DbPath, "DROP TRIGGER Refuse");

                // The staged, merged entry survives the failure and is written once the trigger is
                // gone.
                writer.ForceUpdate();

                var read = t.Read(a, TestStore.FileType, TestStore.Rating);
                Assert.Equal("jpg", read.GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal(5, read.GeneralMetadata.GetInt32(TestStore.Rating));
            }
        }
    }
}
