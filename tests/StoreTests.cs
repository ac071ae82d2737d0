using System;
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

                Assert.True(t.Store.Store(id, metadata) > 0);

                var read = t.Store.GetMetadata(id, TestStore.Time1, new[] { TestStore.FileType, TestStore.FileSize, TestStore.StreamNumber, TestStore.Rating });
                Assert.Equal("jpg", read.GeneralMetadata.GetString(TestStore.FileType));
                Assert.Equal(4096, read.GeneralMetadata.GetInt64(TestStore.FileSize));
                Assert.Equal(1, read.StreamCount);
                Assert.Equal(0, read.GetStreamMetadata(0).GetInt32(TestStore.StreamNumber));
                Assert.Equal(4.5, read.GetStreamMetadata(0).GetDouble(TestStore.Rating));
            }
        }
    }
}
