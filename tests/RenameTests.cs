/*
 * Tests renaming entries with ApplyChange and ApplyChanges. A rename moves the row and its side
 * files to the new id and records a change under the new id. It drops path-dependent properties
 * such as FileName unless the base name stays the same. Side files are named by the id followed by
 * the key, as in "b.jpg" + Picture, and are checked through t.SideFiles().
 */
using System.IO;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    public class RenameTests
    {
        private static readonly IPropertyKey Picture = PropertyKeyFactory.CreateFromCustomKey("Picture");
        private static readonly IPropertyKey[] Keys = { TestStore.FileType, TestStore.FileName, Picture };

        /// <summary>
        /// Stores FileName equal to the id's name and a Picture value kept in a side file;
        /// different seeds let tests tell entries apart by their Picture bytes.
        /// </summary>
        private static MediaObjectId StoreNamed(TestStore t, string name, byte seed)
        {
            var id = new MediaObjectId(name);
            var metadata = t.NewMetadata(TestStore.Time1);
            metadata.GeneralMetadata.SetString(TestStore.FileName, name);
            metadata.GeneralMetadata.SetBytes(Picture, TestStore.Bytes(1500, seed));
            t.Store.Store(id, metadata);
            return id;
        }

        [Fact]
        public void ApplyChangeMovesEntryAndSideFilesAndDropsPathDependentProperties()
        {
            using (var t = new TestStore())
            {
                var oldId = StoreNamed(t, "a.jpg", 1);
                var newId = new MediaObjectId("b.jpg");

                long index = t.Store.ApplyChange(oldId, newId);

                Assert.Null(t.Read(oldId));
                var read = t.Read(newId, Keys);
                Assert.Equal("jpg", read.GeneralMetadata.GetString(TestStore.FileType));
                // FileName held the old name "a.jpg" and is dropped under the new one.
                Assert.False(read.GeneralMetadata.HasProperty(TestStore.FileName));
                Assert.Equal(TestStore.Bytes(1500, 1), read.GeneralMetadata.GetBytes(Picture));
                Assert.Equal(new[] { "b.jpg" + Picture }, t.SideFiles().Select(Path.GetFileName));
                // The window from index - 1 to LastChangeIndex includes newId, so the rename is
                // recorded as a change to the new id.
                Assert.Contains(newId, t.Store.GetChangedObjectIds(index - 1, t.Store.LastChangeIndex));
            }
        }

        /// <summary>
        /// A key too long for the object-id layout keeps its side file in the primary-key layout,
        /// beside the object's other side files.
        /// </summary>
        [Fact]
        public void ApplyChangeMovesSideFilesOfBothLayouts()
        {
            using (var t = new TestStore())
            {
                var longKey = PropertyKeyFactory.CreateFromCustomKey(new string('k', 200));
                var oldId = new MediaObjectId("a.jpg");
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetBytes(Picture, TestStore.Bytes(1500, 1));
                metadata.GeneralMetadata.SetBytes(longKey, TestStore.Bytes(1500, 2));
                t.Store.Store(oldId, metadata);
                var newId = new MediaObjectId("b.jpg");

                t.Store.ApplyChange(oldId, newId);

                Assert.Equal(TestStore.Bytes(1500, 2), t.Read(newId, longKey).GeneralMetadata.GetBytes(longKey));
                string newFolder = GMDSFunctionalImpl.GetFolderPathFromObjectId(newId).TrimEnd(Path.DirectorySeparatorChar);
                // Both side files, Picture's and the long key's, end up in the folder
                // GetFolderPathFromObjectId gives for the new id.
                Assert.All(t.SideFiles(), f => Assert.EndsWith(newFolder, Path.GetDirectoryName(f)));
                Assert.Equal(2, t.SideFiles().Length);
            }
        }

        [Fact]
        public void ApplyChangeKeepsPathDependentPropertiesUnderTheSameBaseName()
        {
            using (var t = new TestStore())
            {
                var oldId = new MediaObjectId("vol1/a.jpg");
                var metadata = t.NewMetadata(TestStore.Time1);
                metadata.GeneralMetadata.SetString(TestStore.FileName, "a.jpg");
                t.Store.Store(oldId, metadata);
                var newId = new MediaObjectId("vol2/a.jpg");

                t.Store.ApplyChange(oldId, newId);

                // Only the folder changed and the base name a.jpg stays, so FileName is kept.
                Assert.Equal("a.jpg", t.Read(newId, Keys).GeneralMetadata.GetString(TestStore.FileName));
            }
        }

        [Fact]
        public void ApplyChangesOntoExistingIdsExchangesTheEntries()
        {
            using (var t = new TestStore())
            {
                var a = StoreNamed(t, "a.jpg", 1);
                var b = StoreNamed(t, "b.jpg", 2);
                var c = StoreNamed(t, "c.jpg", 3);
                var d = new MediaObjectId("d.jpg");

                // a onto the existing b replaces b's entry and leaves a marked deleted, while c
                // onto the free d moves the row and leaves no c row; both changes share one change
                // index.
                var indexes = t.Store.ApplyChanges(new IMediaObjectIdChange[] { new MediaObjectIdChange(a, b), new MediaObjectIdChange(c, d) }).ToList();

                Assert.Equal(2, indexes.Count);
                Assert.Equal(indexes[0], indexes[1]);
                Assert.True(t.Read(a).DatabaseInfo.IsDeleted);
                Assert.Equal(TestStore.Bytes(1500, 1), t.Read(b, Keys).GeneralMetadata.GetBytes(Picture));
                Assert.Null(t.Read(c));
                Assert.Equal(TestStore.Bytes(1500, 3), t.Read(d, Keys).GeneralMetadata.GetBytes(Picture));
                // b's old side file is replaced by a's, so only two side files remain.
                Assert.Equal(new[] { "b.jpg" + Picture, "d.jpg" + Picture }, t.SideFiles().Select(Path.GetFileName).OrderBy(n => n));
            }
        }
    }
}
