/*
 * Tests the extractor version history, an XML stream that lists versions, each with file types and
 * the fixed fields under them. Opening a store with a newer history removes those fixed fields
 * from entries of the named file type that were written under an older version, and it records the
 * new version. A store that is already open takes up a newer history stored by another store on
 * the same database. ExtractorVersionHandler is also checked for reading empty version elements
 * and rejecting malformed documents.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class ExtractorVersionTests
    {
        private static Stream History(int version, string fileType)
        {
            // With no file type the version lists no fixed fields; otherwise Rating is the one
            // fixed field for that type, so History(3, "jpg") gives version 3 with Rating fixed
            // for jpg.
            string fields = fileType == null ? "" : "<FileType name=\"" + fileType + "\"><FixedField name=\"Rating\"/></FileType>";
            return Xml("<ExtractorVersions><ExtractorVersion version=\"" + version + "\">" + fields + "</ExtractorVersion></ExtractorVersions>");
        }

        private static Stream Xml(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        private static MediaObjectId StoreRated(TestStore t, IGlobalMetadataStore store, string name)
        {
            var id = new MediaObjectId(name);
            // The text after the last dot becomes the file type, so "b0.mp4" is stored as mp4.
            var metadata = t.NewMetadata(TestStore.Time1, name.Substring(name.LastIndexOf('.') + 1));
            metadata.GeneralMetadata.SetInt32(TestStore.Rating, 3);
            store.Store(id, metadata);
            return id;
        }

        private static bool HasRating(IGlobalMetadataStore store, MediaObjectId id)
        {
            // Reads only Rating through the offline read, so no file-time comparison can reset the
            // entry during the check.
            return store.GetMetadataForOfflineFile(id, new[] { TestStore.Rating }).GeneralMetadata.HasProperty(TestStore.Rating);
        }

        [Fact]
        public void NewerHistoryRemovesFixedFieldsWrittenUnderAnOlderVersion()
        {
            using (var t = new TestStore())
            {
                t.Close();
                MediaObjectId jpg, mp4;
                using (var store = new GlobalMetadataStoreCore(t.DbPath, null, History(2, null)))
                {
                    jpg = StoreRated(t, store, "a.jpg");
                    mp4 = StoreRated(t, store, "b.mp4");
                }

                using (var store = new GlobalMetadataStoreCore(t.DbPath, null, History(3, "jpg")))
                {
                    // Only the jpg entry loses Rating, since version 3 lists Rating as fixed for
                    // jpg alone.
                    Assert.False(HasRating(store, jpg));
                    Assert.True(HasRating(store, mp4));
                }
                // The history table holds version 3 after the reopen.
                Assert.Equal(3L, TestStore.QueryDatabase(t.DbPath, "SELECT ExtractorVersion FROM ExtractorVersionHistory"));
            }
        }

        [Fact]
        public void MonitorTakesUpNewerHistoryStoredByAnotherStore()
        {
            using (var t = new TestStore())
            {
                t.Close();
                using (var first = new GlobalMetadataStoreCore(t.DbPath, null, History(2, null)))
                {
                    Assert.True(HasRating(first, StoreRated(t, first, "a.mp4")));
                    using (var second = new GlobalMetadataStoreCore(t.DbPath, null, History(3, "mp4")))
                    {
                        bool filtered = false;
                        // The first store takes up version 3 only after some delay, so up to 20
                        // tries, 500 ms apart, store a new mp4 entry and check whether Rating was
                        // left out.
                        for (int i = 0; i < 20 && !filtered; i++)
                        {
                            Thread.Sleep(500);
                            filtered = !HasRating(first, StoreRated(t, first, "b" + i + ".mp4"));
                        }
                        Assert.True(filtered);
                    }
                }
            }
        }

        [Fact]
        public void EmptyVersionElementsAreRead()
        {
            var handler = new ExtractorVersionHandler(Xml("<ExtractorVersions><ExtractorVersion version=\"1\"/><ExtractorVersion version=\"2\"><FileType name=\"jpg\"><FixedField name=\"Rating\"/></FileType></ExtractorVersion><ExtractorVersion version=\"3\"/></ExtractorVersions>"));

            // CurrentVersion comes out as 3 although version 3 is an empty element, and the fixed
            // fields of version 2 are still read.
            Assert.Equal(3, handler.CurrentVersion);
            Assert.Equal(new[] { TestStore.Rating }, handler.FixedContent["jpg"]);
        }

        /// <summary>
        /// Each case breaks the format once: a wrong root, a version without a version attribute,
        /// and a FileType outside any ExtractorVersion.
        /// </summary>
        [Theory]
        [InlineData("<Versions><ExtractorVersion version=\"1\"></ExtractorVersion></Versions>")]
        [InlineData("<ExtractorVersions><ExtractorVersion number=\"1\"></ExtractorVersion></ExtractorVersions>")]
        [InlineData("<ExtractorVersions><FileType name=\"jpg\"></FileType></ExtractorVersions>")]
        public void MalformedHistoryIsRejected(string xml)
        {
            Assert.Throws<GlobalMetadataStoreException>(() => new ExtractorVersionHandler(Xml(xml)));
        }
    }
}
