/*
 * Tests property files kept beside the database. GetStorageFile hands out a path in the extension
 * folder for a host to write, SetFileChanged records the file, and GetFile returns the path or
 * first writes an inline value out to a file. A GetFile with a different file time also resets the
 * entry, keeping only files whose source is Extraction.
 */
using System.IO;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class FileTests
    {
        /// <summary>
        /// A long id takes the primary-key layout, for which GetStorageFile creates a bare row or
        /// takes the key of a deleted one.
        /// </summary>
        [Theory]
        [InlineData(6, false)]
        [InlineData(200, false)]
        [InlineData(200, true)]
        public void HostWrittenPropertyFileIsRecordedAndFound(int nameLength, bool deletedBefore)
        {
            using (var t = new TestStore())
            {
                // Names of 6 and 200 characters cover both layouts; deletedBefore leaves a deleted
                // row with the same id behind.
                var id = new MediaObjectId(new string('n', nameLength) + ".jpg");
                if (deletedBefore)
                {
                    t.Store.Store(id, t.NewMetadata(TestStore.Time1));
                    t.Store.Delete(id);
                }
                // GetStorageFile only gives the path, so the test creates the folder and writes
                // the file itself.
                var path = t.Store.GetStorageFile(id, TestStore.Thumbnail).FindUri().LocalPath;
                Assert.StartsWith(t.ExtensionFolder + Path.DirectorySeparatorChar, path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, TestStore.Bytes(5000, 4));

                // Records the Thumbnail file with Time1 and source Extraction, after which GetFile
                // and Read both find it.
                t.Store.SetFileChanged(id, TestStore.Thumbnail, TestStore.Time1, PropertySource.Extraction);

                Assert.Equal(path, t.Store.GetFile(id, TestStore.Thumbnail, TestStore.Time1).FindUri().LocalPath);
                Assert.Equal(TestStore.Bytes(5000, 4), t.Read(id, TestStore.Thumbnail).GeneralMetadata.GetBytes(TestStore.Thumbnail));
                // Rating has no file, so GetFile returns null.
                Assert.Null(t.Store.GetFile(id, TestStore.Rating, TestStore.Time1));
            }
        }

        [Fact]
        public void GetFileWritesAnInlineValueOutFirst()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetBytes(TestStore.Thumbnail, TestStore.Bytes(100, 5));
                t.Store.Store(id, metadata);
                // The smaller Thumbnail value is kept inline, so no side file exists yet.
                Assert.Empty(t.SideFiles());

                // GetFile writes the inline bytes out to a file and returns its path.
                var path = t.Store.GetFile(id, TestStore.Thumbnail, TestStore.Time1).FindUri().LocalPath;

                Assert.Equal(TestStore.Bytes(100, 5), File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void GetFileWithAnotherTimeResetsAndKeepsOnlyExtractedFiles()
        {
            using (var t = new TestStore())
            {
                var id = new MediaObjectId("photo1.jpg");
                var path = t.Store.GetStorageFile(id, TestStore.Thumbnail).FindUri().LocalPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, TestStore.Bytes(5000, 4));
                t.Store.SetFileChanged(id, TestStore.Thumbnail, TestStore.Time1, PropertySource.Extraction);
                var other = new MediaObjectId("photo2.jpg");
                // photo2 gets a record with source UserSetProperty without any file being written.
                t.Store.SetFileChanged(other, TestStore.Thumbnail, TestStore.Time1, PropertySource.UserSetProperty);

                // Time2 differs from the recorded Time1, so the entries are reset: photo1's
                // Extraction file stays, photo2's user-set one is dropped, and photo1's stored
                // time becomes Time2.
                Assert.Equal(path, t.Store.GetFile(id, TestStore.Thumbnail, TestStore.Time2).FindUri().LocalPath);
                Assert.Null(t.Store.GetFile(other, TestStore.Thumbnail, TestStore.Time2));
                Assert.Equal(TestStore.Time2, t.Read(id).ExtractionInfo.FileModificationTime);
            }
        }
    }
}
