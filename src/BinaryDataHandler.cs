/*
 * Stores large property values as files beside the database, under a gmds_dbext folder, and keeps
 * path bytes in the property in their place. Each file is named from the object id and the
 * property key. When that full path would be too long, a shorter layout built from the primary key
 * and the object id is used, and the data waits in a queue until WriteAllBinaryDataIntoDbExtension
 * writes it. DeserializeBytesInProperty rebuilds a full path from either form and prefixes the
 * key's hash. The remove, move, list and timestamp methods walk both layouts, so they find files
 * whichever way they were stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmBasics.Extensions;

namespace Ellemex.Framework.GlobalMetadataStore
{
    /// <summary>
    /// The handler to handle the binary data tagged with metadata object.
    /// </summary>
    internal class BinaryDataHandler : IBinaryDataHandler
    {
        /// <summary>
        /// Wrapped in separators so GetDbExtensionPath can append it to a base path with no
        /// trailing separator: on Unix, base "/srv/db" gives "/srv/db/gmds_dbext/".
        /// </summary>
        public static readonly string BaseFolderName = Path.DirectorySeparatorChar + "gmds_dbext" + Path.DirectorySeparatorChar;
        private long pkMediaObject = 0;
        /// <summary>
        /// Write-only. A new key changes the part-path layout used by every later write, read,
        /// remove and move, since those paths are built from pkMediaObject.
        /// </summary>
        public long PkMediaObject
        {
            set => pkMediaObject = value;
        }

        /// <summary>
        /// Only IsPropertyPath reads this key, and while it is null that method returns false for
        /// any key.
        /// </summary>
        public IPropertyKey PathKey { private get; set; }

        private string dbExtentPath = string.Empty;
        public const string OriginalStreamNumber = "OSN";
        /// <summary>
        /// Replaced by the constructor. It names the id-folder layout, and together with
        /// pkMediaObject it names the part-path layout.
        /// </summary>
        private MediaObjectId mediaObjectId = new MediaObjectId();

        /// <summary>
        /// Two-byte marker that SerializeBytesInProperty puts in front of a part name and that
        /// IsDataContainingPartialName looks for. Both sides read this same static array, so its
        /// contents must not change between a store and a load.
        /// </summary>
        private static byte[] partialPathHeader = new byte[2];
        public const int binarySizeThreshold = 1024;

        /// <summary>
        /// Files queued by SerializeBytesInProperty for the part-path layout, as name-suffix and
        /// data pairs. Duplicates are kept, and when two entries share a name, the one written
        /// later wins.
        /// </summary>
        private List<KeyValuePair<string, byte[]>> listBinaryData4Write = new List<KeyValuePair<string, byte[]>>();

        /// <summary>
        /// basePath is the database folder, not the gmds_dbext folder; the constructor appends that
        /// itself.
        /// </summary>
        public BinaryDataHandler(string basePath, MediaObjectId ObjectId, long pkObject)
        {
            dbExtentPath = GetDbExtensionPath(basePath);
            mediaObjectId = ObjectId;
            pkMediaObject = pkObject;
        }

        public static string GetDbExtensionPath(string basePath)
        {
            return basePath + BaseFolderName;
        }

        /// <summary>
        /// Creates the folder only when it is absent; Directory.CreateDirectory also makes any
        /// missing parents.
        /// </summary>
        public static void CreateDbExtensionPath(string basePath)
        {
            var path = GetDbExtensionPath(basePath);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Returns at once when nothing is queued. An IOException on one file fails the store.
        /// The queue is not cleared, so a second call writes every file again.
        /// </summary>
        public void WriteAllBinaryDataIntoDbExtension()
        {
            if (listBinaryData4Write.Count <= 0)
                return;
            // All queued files share one prefix, the part path of this pk and id, and each gets
            // its own name by appending its queued key. The parent folder is created once, before
            // the loop.
            var path = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, mediaObjectId));
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            foreach (var item in listBinaryData4Write)
            {
                try
                {
                    // FileMode.Create replaces a file of the same name, so writing the queue a
                    // second time overwrites the files instead of failing.
                    using (BinaryWriter writer = new BinaryWriter(new FileStream(path + item.Key, FileMode.Create)))
                    {
                        writer.Write(item.Value);
                    }
                }
                catch (IOException ioe)
                {
                    throw new GlobalMetadataStoreException("Cannot write binary file at present", ioe);
                }
            }
        }

        /// <summary>
        /// Serialize bytes into a byte[] item with key and suffix.
        /// The bytes will be written to file if it is already beyond the threshold, and then write file path into property.
        /// </summary>
        /// <param name="data">Input data</param>
        /// <param name="key">key</param>
        /// <param name="suffix">suffix</param>
        /// <returns>Tailored byte[]</returns>
        public byte[] SerializeBytesInProperty(byte[] data, IPropertyKey key, string suffix)
        {
            // The name and folder come only from the object id, key and suffix, so the same three
            // always map to the same file, and a second call overwrites it.
            var tailoredName = GMDSFunctionalImpl.GetNameFromObjectIdAndKey(mediaObjectId, key, suffix);
            var path4ObjectId = GMDSFunctionalImpl.GetFolderPathFromObjectId(mediaObjectId);
            var physicalFolder = Path.Combine(dbExtentPath, path4ObjectId);
            var binaryFileFullName = Path.Combine(physicalFolder, tailoredName);
            // For a long path nothing is written yet. The data is queued under the part name, and
            // the property gets the header followed by the UTF-8 part name; a 10-byte part name
            // gives a 12-byte value. The file appears only once WriteAllBinaryDataIntoDbExtension
            // runs.
            if (GMDSFunctionalImpl.IsPathSurpassMaxLength(binaryFileFullName))
            {
                var partFile = new StringBuilder();
                GMDSFunctionalImpl.AppendPartNameFromKey(partFile, key, suffix);
                var utf8PartFile = Encoding.UTF8.GetBytes(partFile.ToString());
                listBinaryData4Write.Add(new KeyValuePair<string, byte[]>(partFile.ToString(), data));
                var newData = new byte[utf8PartFile.Length + partialPathHeader.Length];
                Buffer.BlockCopy(partialPathHeader, 0, newData, 0, partialPathHeader.Length);
                Buffer.BlockCopy(utf8PartFile, 0, newData, partialPathHeader.Length, utf8PartFile.Length);
                return newData;
            }

            // Short enough, so the file is written now and the full path is stored as UTF-8. A
            // failed write fails the store.
            Directory.CreateDirectory(physicalFolder);
            try
            {
                using (BinaryWriter writer = new BinaryWriter(new FileStream(binaryFileFullName, FileMode.Create)))
                {
                    writer.Write(data);
                }
            }
            catch (IOException ioe)
            {
                throw new GlobalMetadataStoreException("Cannot write binary file at present", ioe);
            }
            // The returned bytes hold the whole path as built from dbExtentPath, not a relative
            // name.
            return Encoding.UTF8.GetBytes(binaryFileFullName);
        }

        /// <summary>
        /// Compares only the first header-length bytes, so any value that begins with those bytes
        /// is treated as a part name.
        /// </summary>
        private static bool IsDataContainingPartialName(byte[] data)
        {
            for (int i = 0; i < partialPathHeader.Length; ++i)
            {
                if (data[i] != partialPathHeader[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the 4-byte key.GetHashCode() in the machine's byte order, followed by the UTF-8
        /// full path. A part-name value is first turned into a full path under the current pk and
        /// id.
        /// </summary>
        public byte[] DeserializeBytesInProperty(byte[] data, IPropertyKey key)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            byte[] returnValue = null;
            if (IsDataContainingPartialName(data))
            {
                var physicalFolder = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, mediaObjectId));
                // Skips the header and decodes the rest. Appending it directly to the part path
                // rebuilds the same file name that WriteAllBinaryDataIntoDbExtension used.
                var partFile = Encoding.UTF8.GetString(data, partialPathHeader.Length, (data.Length - partialPathHeader.Length));
                data = Encoding.UTF8.GetBytes(physicalFolder + partFile);
            }

            // Bytes 0 to 3 hold the hash and the path follows, so a 30-byte path gives a 34-byte
            // result.
            returnValue = new byte[sizeof(int) + data.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(key.GetHashCode()), 0, returnValue, 0, sizeof(int));
            Buffer.BlockCopy(data, 0, returnValue, sizeof(int), data.Length);

            return returnValue;

        }

        /// <summary>
        /// Remove binary files
        /// </summary>
        /// <returns>Whether delete all binary files successfully or not</returns>
        public bool RemoveBinaryFiles()
        {
            // Starts true and turns false at the first file that cannot be deleted. The loops keep
            // going, so one locked file doesn't stop the others.
            bool isClean = true;
            var path4ObjectId = GMDSFunctionalImpl.GetFolderPathFromObjectId(mediaObjectId);
            var physicalFolder = Path.Combine(dbExtentPath, path4ObjectId);
            var prefixNameForObjectId = GMDSFunctionalImpl.GetPartNameFromObjectId(mediaObjectId);
            // The id-folder layout is searched only when the folder plus the object-id prefix is
            // within the length limit. Every file whose name starts with that prefix is deleted,
            // whatever its key.
            if (Directory.Exists(physicalFolder) &&
                !GMDSFunctionalImpl.IsPathSurpassMaxLength(physicalFolder + prefixNameForObjectId))
            {
                foreach (var file in Directory.GetFiles(physicalFolder, prefixNameForObjectId + "*"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                        isClean = false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        isClean = false;
                    }
                }
            }

            // The part path splits into a folder and a name prefix, so the search finds every file
            // for this pk and id, whose names are that prefix plus a key part.
            var partStringFile = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, mediaObjectId));
            var partDirectory = Path.GetDirectoryName(partStringFile);
            var partName = Path.GetFileName(partStringFile);
            if (Directory.Exists(partDirectory))
            {
                foreach (var file in Directory.GetFiles(partDirectory, partName + "*"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                        isClean = false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        isClean = false;
                    }
                }
            }
            return isClean;
        }

        /// <summary>
        /// Remove binary files with specific key list
        /// </summary>
        /// <param name="keys">Specific key list</param>
        public void RemoveBinaryFiles(IEnumerable<IPropertyKey> keys)
        {
            // Computed once, outside the loop, since the part path depends only on pk and id, not
            // on the key.
            var partStringFile = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, mediaObjectId));
            var partDirectory = Path.GetDirectoryName(partStringFile);
            var partName = Path.GetFileName(partStringFile);

            var doesPartExists = Directory.Exists(partDirectory);
            foreach (var key in keys)
            {
                var path4ObjectId = GMDSFunctionalImpl.GetFolderPathFromObjectId(mediaObjectId);
                // The name is built with an empty suffix and searched with a trailing wildcard, so
                // any file name that starts with it matches.
                var name4Key = GMDSFunctionalImpl.GetNameFromObjectIdAndKey(mediaObjectId, key, string.Empty);
                var physicalFolder = Path.Combine(dbExtentPath, path4ObjectId);
                // For each key both layouts are tried. Delete failures are swallowed, so this
                // method gives no sign of files left behind.
                if (Directory.Exists(physicalFolder) &&
                    !GMDSFunctionalImpl.IsPathSurpassMaxLength(physicalFolder + name4Key))
                {
                    foreach (var file in Directory.GetFiles(physicalFolder, name4Key + "*"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }

                if (doesPartExists)
                {
                    var partFile = new StringBuilder();
                    GMDSFunctionalImpl.AppendPartNameFromKey(partFile, key, string.Empty);
                    // The part prefix plus the key's part name is followed by a wildcard, so names
                    // that continue past it also match.
                    foreach (var file in Directory.GetFiles(partDirectory, partName + partFile.ToString() + "*"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merge all binary files into new ObjectId
        /// </summary>
        /// <param name="newId">The newly merged objectId</param>
        public void MoveBinaryFiles(MediaObjectId newId)
        {
            // Files keep the part of their name after the old prefix, so only the id part changes:
            // with prefixes "A" and "B", "Akey.x" becomes "Bkey.x".
            var oldFolder = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetFolderPathFromObjectId(mediaObjectId));
            var newFolder = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetFolderPathFromObjectId(newId));
            var oldPartName = GMDSFunctionalImpl.GetPartNameFromObjectId(mediaObjectId);
            var newPartName = GMDSFunctionalImpl.GetPartNameFromObjectId(newId);

            // If the new id-folder name would be too long, files from the old id folder go to the
            // part-path layout of the new id instead.
            if (GMDSFunctionalImpl.IsPathSurpassMaxLength(newFolder + newPartName))
            {
                var newPartFile = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, newId));
                newFolder = Path.GetDirectoryName(newPartFile);
                newPartName = Path.GetFileName(newPartFile);
            }

            if (Directory.Exists(oldFolder) && !GMDSFunctionalImpl.IsPathSurpassMaxLength(oldFolder + oldPartName))
            {
                Directory.CreateDirectory(newFolder);
                foreach (var file in Directory.GetFiles(oldFolder, oldPartName + "*"))
                {
                    var restPart = Path.GetFileName(file).Substring(oldPartName.Length);
                    var copiedFile = Path.Combine(newFolder, newPartName + restPart);
                    // Any file already at the destination is deleted first, because File.Move
                    // throws when the target exists; File.Delete does nothing when the file is
                    // missing.
                    File.Delete(copiedFile);
                    File.Move(file, copiedFile);
                }
            }

            // Files too long for that layout are in the old part-path layout, which names them
            // from the primary key. Each moves to the part path of the new id, keeping the rest
            // of its name.
            var oldPartStringFile = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, mediaObjectId));
            var oldPartDirectory = Path.GetDirectoryName(oldPartStringFile);
            var oldPartFileName = Path.GetFileName(oldPartStringFile);
            var newPartStringFile = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, newId));
            if (Directory.Exists(oldPartDirectory))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newPartStringFile));
                foreach (var file in Directory.GetFiles(oldPartDirectory, oldPartFileName + "*"))
                {
                    var rest = Path.GetFileName(file).Substring(oldPartFileName.Length);
                    var movedFile = newPartStringFile + rest;
                    File.Delete(movedFile);
                    File.Move(file, movedFile);
                }
            }
        }

        /// <summary>
        /// True only when PathKey has been set and equals key by Equals. A null key throws even
        /// when PathKey is null.
        /// </summary>
        public bool IsPropertyPath(IPropertyKey key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            return null != PathKey && key.Equals(PathKey);
        }

        /// <summary>
        /// Lists the files of both layouts for this object. Either layout may contribute nothing,
        /// and the result can be an empty list but never null.
        /// </summary>
        IEnumerable<string> GetAllBinaryFiles()
        {
            var files = new List<string>();
            var path4ObjectId = GMDSFunctionalImpl.GetFolderPathFromObjectId(mediaObjectId);
            var physicalFolder = Path.Combine(dbExtentPath, path4ObjectId);
            var prefixNameForObjectId = GMDSFunctionalImpl.GetPartNameFromObjectId(mediaObjectId);
            if (Directory.Exists(physicalFolder) &&
                !GMDSFunctionalImpl.IsPathSurpassMaxLength(physicalFolder + prefixNameForObjectId))
            {
                var allFiles = Directory.GetFiles(physicalFolder, prefixNameForObjectId + "*");
                if (allFiles != null && allFiles.Length > 0)
                    files.AddRange(allFiles);
            }

            var partStringFile = Path.Combine(dbExtentPath, GMDSFunctionalImpl.GetPartPathFromPkandIdObject(pkMediaObject, mediaObjectId));
            var partDirectory = Path.GetDirectoryName(partStringFile);
            var partName = Path.GetFileName(partStringFile);
            if (Directory.Exists(partDirectory))
            {
                var allFiles = Directory.GetFiles(partDirectory, partName + "*");
                if (allFiles != null && allFiles.Length > 0)
                    files.AddRange(allFiles);
            }
            return files;
        }

        /// <summary>
        /// Matches by extension: the value from Path.GetExtension, which keeps the leading dot,
        /// must equal a thumbnail key's PropertyName exactly, including case.
        /// </summary>
        private static bool IsThumbnailFile(string file)
        {
            var allThumbnailKeys = PropertyKeyFactory.ThumbnailPropertyKeys;
            foreach (var thmKey in allThumbnailKeys)
            {
                if (thmKey.PropertyName.Equals(Path.GetExtension(file)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Earliest time a file's last-write time can be set to; an earlier value makes the
        /// FileInfo setter throw.
        /// </summary>
        private static readonly DateTime minFileTime = new DateTime(1601, 1, 1);
        public void UpdateBinaryFileModificationTime(DateTime fileModificationTime, bool isStoring)
        {
            // Clamps instead of throwing, so DateTime.MinValue becomes minFileTime.
            if (fileModificationTime < minFileTime)
                fileModificationTime = minFileTime;
            var files = GetAllBinaryFiles();
            if (!isStoring)
            {
                // When not storing, thumbnail files keep their own time; they are stamped only on
                // a store.
                files = files.Where(file => !IsThumbnailFile(file));
            }

            foreach (var file in files)
            {
                try
                {
                    // Only IOException is ignored, so any other exception from this setter leaves
                    // the loop and reaches the caller.
                    new FileInfo(file).LastWriteTimeUtc = fileModificationTime;
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
