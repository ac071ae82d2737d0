/*
 * Drives one store only through its non-generic COM contract and checks each result against what
 * was stored. Loose collections also carry wrongly typed entries, such as a plain string as an id
 * or a key. StoreRange, DeleteRange and GetMetadata are expected to tolerate these, while
 * GetMetadataForRange must reject them with ArgumentException. The asserts share one store in
 * order, and every change index is counted from the start value read before any write.
 */
using System;
using System.Collections;
using System.Linq;
using Ellemex.Framework.SmmContracts;
using Xunit;
using Com = Ellemex.Framework.SmmContracts.Com;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class ComTests
    {
        [Fact]
        public void NonGenericCallsForwardToTheGenericOnes()
        {
            using (var t = new TestStore())
            {
                var com = (Com.IGlobalMetadataStore)t.Store;
                var a = new MediaObjectId("a.jpg");
                var b = new MediaObjectId("b.jpg");
                long start = com.LastChangeIndex;

                // Both real entries are expected to land under a single change index, start + 1.
                com.StoreRange(new Hashtable { { a, t.NewMetadata(TestStore.Time1) }, { b, t.NewMetadata(TestStore.Time1, "png") }, { "not an id", null } });

                Assert.Equal(start + 1, com.LastChangeIndex);
                Assert.Equal("jpg", com.GetMetadata(a, TestStore.Time1, new ArrayList { TestStore.FileType, "not a key" }).GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal("png", com.GetMetadataForOfflineFile(b, new[] { TestStore.FileType }).GeneralMetadata.GetString(TestStore.FileType));
                var range = com.GetMetadataForRange(new[] { new MetadataQuery(a, TestStore.Time1) }, new[] { TestStore.FileType });
                Assert.Equal("jpg", ((IObjectMetadata)range[a]).GeneralMetadata.GetString(TestStore.FileType));
                Assert.Throws<ArgumentException>(() => com.GetMetadataForRange(new object[] { a }, new object[0]));
                Assert.Equal(new object[] { TestStore.FileType }, com.GetKeys(a).Cast<object>());
                // This range is expected to yield exactly the two ids stored above.
                Assert.Equal(2, com.GetChangedObjectIds(start, start + 1).Cast<MediaObjectId>().Count());

                Assert.Equal(new[] { start + 2 }, com.DeleteRange(new object[] { a, "not an id" }).Cast<long>());
                // Renaming b to a is expected to carry b's png entry over to a, as the next assert
                // reads offline.
                Assert.Equal(new[] { start + 3 }, com.ApplyChanges(new object[] { new MediaObjectIdChange(b, a) }).Cast<long>());
                Assert.Equal("png", com.GetMetadataForOfflineFile(a, new[] { TestStore.FileType }).GeneralMetadata.GetString(TestStore.FileType));

                com.SetConfiguration("k", "v");
                Assert.Equal("v", com.GetConfiguration("k"));
            }
        }
    }
}
