/*
 * Converts store data to and from binary blocks written with BinaryWriter and read with
 * BinaryReader. Most block kinds start with a short id mark, carry an Int32 count followed by that
 * many entries, and end with endOfMetadataMark. Each reader checks both marks and throws
 * GlobalMetadataStoreException on a mismatch. The property bodies inside metadata blocks are
 * written and read by PropertyConverter, with large binary values routed through the
 * BinaryDataHandler passed in. In key lists a predefined key is stored as its Int32 enum value and
 * a non-predefined key as that value followed by its name; on reading, predefined keys that
 * PropertyKeyFactory rejects with SmmException are dropped.
 */
namespace Ellemex.Framework.GlobalMetadataStore
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;

    internal static class MetadataConverter
    {
        private enum TypeCodeEx
        {
            Bytes,
            Dimension,
            Link,
        }

        /// <summary>
        /// Written into the header of each metadata block. DeserializeMetadata reads the stored
        /// value back and hands it to PropertyConverter, so a block is read with the version it was
        /// written with.
        /// </summary>
        private const short currentVersion = 2;
        private const short metadataIdMark = 0x4D44;        // "DM"
        private const short endOfStreamPropertyMark = 0x5345;        // "ES"
        private const short endOfMetadataMark = 0x4D44 + 1; // "EM"

        private const short deletedFieldsIdMark = 0x4446;   // ID of deleted fields list data ("FD")
        private const short extractedFieldsIdMark = 0x4546; // ID of extracted fields list data ("FE")
        private const short objectIdListMark = 0x494C;      // ID of whole data block that represents a list of object ids. ("LI")

        private const short storeExtensionMark = 0x4544;

        /// <summary>
        /// Tag bytes used only in the extractor version block. The tag says whether the key that
        /// follows is stored as an Int32 enum value (predefineKey) or as a name string (customKey).
        /// </summary>
        private const byte predefineKey = 0;
        private const byte customKey = 1;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Int32.ToString")]
        internal static MemoryStream SerializeMetadata(IObjectMetadata metadata, BinaryDataHandler handler = null)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            MemoryStream resultBuffer = new MemoryStream(1024);
            BinaryWriter serializer = new BinaryWriter(resultBuffer);

            serializer.Write(metadataIdMark);
            serializer.Write(currentVersion);

            // General metadata section
            IPropertyContainer generalMetadata = metadata.GeneralMetadata;
            if (generalMetadata == null)
            {
                throw new GlobalMetadataStoreException("general metadata does not exist in metadata");
            }

            // add unqie ObjectIndex to the general metadata, to prepare for storing binary data at the same key.
            string contentDataKeyPrefix = string.Empty;
            // If the general metadata holds an OriginalStreamNumber value, it is appended to
            // BinaryDataHandler.OriginalStreamNumber to form the prefix under which
            // PropertyConverter stores the section's binary data. Otherwise the prefix stays
            // empty.
            object originalStreamIndex = generalMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.OriginalStreamNumber));
            if (originalStreamIndex != null)
            {
                contentDataKeyPrefix = BinaryDataHandler.OriginalStreamNumber + originalStreamIndex;
            }

            PropertyConverter.WritePropertiesToStream(generalMetadata, serializer, handler, contentDataKeyPrefix, BinaryDataHandler.binarySizeThreshold);

            // Stream metadatas section
            serializer.Write(metadata.StreamCount);

            for (int i = 0; i < metadata.StreamCount; i++)
            {
                IPropertyContainer streamMetadata = metadata.GetStreamMetadata(i);
                if (streamMetadata == null)
                {
                    throw new GlobalMetadataStoreException("stream metadata does not exist in metadata");
                }

                // The prefix comes from the stream's position in the list, not from any
                // OriginalStreamNumber it holds, so the third stream gets OriginalStreamNumber +
                // "2". InvariantCulture keeps the digits independent of the current culture.
                contentDataKeyPrefix = BinaryDataHandler.OriginalStreamNumber + i.ToString(CultureInfo.InvariantCulture);

                PropertyConverter.WritePropertiesToStream(streamMetadata, serializer, handler, contentDataKeyPrefix, BinaryDataHandler.binarySizeThreshold);
            }

            serializer.Write(endOfMetadataMark);    // endOfMetadataMark "EM"
            // Trims the length to what was written, then rewinds so the caller reads the block
            // from its first byte.
            resultBuffer.SetLength(resultBuffer.Position);

            resultBuffer.Seek(0, SeekOrigin.Begin);

            return resultBuffer;
        }

        /// <summary>
        /// Reads the layout SerializeMetadata writes, starting from position 0 whatever the
        /// stream's current position is. A null or empty stream throws ArgumentNullException.
        /// keySet and handler are passed straight to PropertyConverter for each section. The stored
        /// stream count drives the loop, and the streams are appended in stored order.
        /// </summary>
        internal static ObjectMetadata DeserializeMetadata(MemoryStream metadata, IEnumerable<IPropertyKey> keySet, BinaryDataHandler handler)
        {
            if (metadata == null || metadata.Length <= 0)
            {
                throw new ArgumentNullException("metadata");
            }

            metadata.Seek(0, SeekOrigin.Begin);
            BinaryReader deserializer = new BinaryReader(metadata);

            short idMark = deserializer.ReadInt16();
            if (idMark != metadataIdMark)
            {
                throw new GlobalMetadataStoreException("metadata block does not contain id flag");
            }

            // The version is not compared with currentVersion; it is only passed to
            // PropertyConverter.
            short version = deserializer.ReadInt16();

            ObjectMetadata resultMetadata = new ObjectMetadata();

            // deserialize general metadata
            IPropertyContainer generalMetadata = resultMetadata.GeneralMetadata;
            if (generalMetadata == null)
            {
                throw new GlobalMetadataStoreException("metadata object does not have general metadata");
            }

            PropertyConverter.ReadPropertiesFromStream(generalMetadata, deserializer, version, keySet, handler);

             // deserialize stream metadatas
            int streamCount = deserializer.ReadInt32();
            for (int i = 0; i < streamCount; i++)
            {
                IPropertyContainer streamMetadata = new PropertyContainer();
                PropertyConverter.ReadPropertiesFromStream(streamMetadata, deserializer, version, keySet, handler);

                resultMetadata.AppendStream(streamMetadata);
            }

            if (deserializer.ReadInt16() != endOfMetadataMark)
            {
                throw new GlobalMetadataStoreException("metadata block does not have end flag");
            }

            // Rewinds the input again so the caller can reread or reuse the same buffer.
            metadata.Seek(0, SeekOrigin.Begin);

            return resultMetadata;
        }

        /// <summary>
        /// Block: deletedFieldsIdMark, an Int32 key count, and for each key its Int32 enum value,
        /// plus its name when it is NonPredefined, then endOfMetadataMark. keys is enumerated
        /// twice, once by Count and once by foreach.
        /// </summary>
        internal static MemoryStream SerializePropertyKeyList(IEnumerable<IPropertyKey> keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }

            MemoryStream resultBuffer = new MemoryStream(1024);
            BinaryWriter serializer = new BinaryWriter(resultBuffer);

            serializer.Write(deletedFieldsIdMark);
            serializer.Write(keys.Count());
            foreach (IPropertyKey pk in keys)
            {
                serializer.Write((int)pk.Key);
                if (pk.Key == PredefinedPropertyKey.NonPredefined)
                {
                    serializer.Write(pk.PropertyName);
                }
            }

            serializer.Write(endOfMetadataMark);    // endOfMetadataMark
            resultBuffer.SetLength(resultBuffer.Position);

            resultBuffer.Seek(0, SeekOrigin.Begin);

            return resultBuffer;
        }

        /// <summary>
        /// Reverses SerializePropertyKeyList, reading from position 0. The HashSet collapses
        /// duplicate keys.
        /// </summary>
        internal static HashSet<IPropertyKey> DeserializePropertyKeyList(MemoryStream buffer)
        {
            if (buffer == null || buffer.Length <= 0)
            {
                throw new ArgumentNullException("buffer");
            }

            buffer.Seek(0, SeekOrigin.Begin);
            BinaryReader deserializer = new BinaryReader(buffer);

            if (deserializer.ReadInt16() != deletedFieldsIdMark)
            {
                throw new GlobalMetadataStoreException("buffer block does not contain id flag");
            }

            HashSet<IPropertyKey> resultSet = new HashSet<IPropertyKey>();

            int count = deserializer.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                PredefinedPropertyKey pkey = (PredefinedPropertyKey)deserializer.ReadInt32();
                IPropertyKey rKey = null;
                if (pkey != PredefinedPropertyKey.NonPredefined)
                {
                    // A dropped predefined key leaves the reader aligned, because only its Int32
                    // was written for it.
                    try
                    {
                        rKey = PropertyKeyFactory.Create(pkey);
                    }
                    catch (SmmException)
                    {
                        /* If we get an exception it means the key no longer exists and we can ignore it */
                    }
                }
                else
                {
                    // For a custom key the name string is always read, which keeps the next entry
                    // at the right offset.
                    rKey = PropertyKeyFactory.CreateFromCustomKey(deserializer.ReadString());
                }

                if (rKey != null)
                {
                    resultSet.Add(rKey);
                }
            }

            if (deserializer.ReadInt16() != endOfMetadataMark)
            {
                throw new GlobalMetadataStoreException("buffer block does not contain end flag");
            }

            return resultSet;
        }

        /// <summary>
        /// Same layout as SerializePropertyKeyList, but under extractedFieldsIdMark, and each key
        /// is followed by its PropertySource as an Int32.
        /// </summary>
        internal static MemoryStream SerializeSourceTypes(Dictionary<IPropertyKey, PropertySource> sourceTypes)
        {
            if (sourceTypes == null)
            {
                throw new ArgumentNullException("sourceTypes");
            }

            MemoryStream resultBuffer = new MemoryStream(1024);
            BinaryWriter serializer = new BinaryWriter(resultBuffer);

            serializer.Write(extractedFieldsIdMark);
            serializer.Write(sourceTypes.Count());

            foreach (IPropertyKey pk in sourceTypes.Keys)
            {
                serializer.Write((int)pk.Key);
                if (pk.Key == PredefinedPropertyKey.NonPredefined)
                {
                    serializer.Write(pk.PropertyName);
                }

                PropertySource value = sourceTypes[pk];
                serializer.Write((int)value);
            }

            serializer.Write(endOfMetadataMark);    // endOfMetadataMark
            resultBuffer.SetLength(resultBuffer.Position);

            resultBuffer.Seek(0, SeekOrigin.Begin);

            return resultBuffer;
        }

        /// <summary>
        /// Reverses SerializeSourceTypes, reading from position 0 and returning a key-to-source
        /// map.
        /// </summary>
        internal static Dictionary<IPropertyKey, PropertySource> DeserializeSourceTypes(MemoryStream buffer)
        {
            if (buffer == null || buffer.Length <= 0)
            {
                throw new ArgumentNullException("buffer");
            }

            buffer.Seek(0, SeekOrigin.Begin);
            BinaryReader deserializer = new BinaryReader(buffer);

            if (deserializer.ReadInt16() != extractedFieldsIdMark)
            {
                throw new GlobalMetadataStoreException("buffer does not contain id flag");
            }

            Dictionary<IPropertyKey, PropertySource> resultSet = new Dictionary<IPropertyKey, PropertySource>();

            int count = deserializer.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                PredefinedPropertyKey pkey = (PredefinedPropertyKey)deserializer.ReadInt32();
                IPropertyKey rKey = null;
                if (pkey != PredefinedPropertyKey.NonPredefined)
                {
                    try
                    {
                        rKey = PropertyKeyFactory.Create(pkey);
                    }
                    catch (SmmException)
                    {
                        /* If we get an exception it means the key no longer exists and we can ignore it */
                    }
                }
                else
                {
                    rKey = PropertyKeyFactory.CreateFromCustomKey(deserializer.ReadString());
                }

                // The source value is read even when the key was dropped, so the next entry starts
                // at the right offset.
                PropertySource sType = (PropertySource)deserializer.ReadInt32();

                if (rKey != null)
                {
                    // The indexer lets a later entry for an equal key overwrite an earlier one
                    // instead of throwing.
                    resultSet[rKey] = sType;
                }
            }

            if (deserializer.ReadInt16() != endOfMetadataMark)
            {
                throw new GlobalMetadataStoreException("buffer does not contain end flag");
            }

            return resultSet;
        }

        /// <summary>
        /// Reads from the buffer's current position, so the caller must place it at the start of
        /// the block. Each stored string is loaded into a new T through SetId. Ids that T's
        /// equality treats as the same collapse into one set entry.
        /// </summary>
        internal static HashSet<T> DeserializeTIdList<T>(MemoryStream buffer) where T : MediaObjectId, new()
        {
            BinaryReader deserializer = new BinaryReader(buffer);

            if (deserializer.ReadInt16() != objectIdListMark)
            {
                throw new GlobalMetadataStoreException("MediaObjectId list block does not contain id flag");
            }

            HashSet<T> resultSet = new HashSet<T>();

            int count = deserializer.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                T t = new T();
                t.SetId(deserializer.ReadString());
                resultSet.Add(t);
            }

            if (deserializer.ReadInt16() != endOfMetadataMark)
            {
                throw new GlobalMetadataStoreException("metadata block does not end flag");
            }

            return resultSet;
        }

        /// <summary>
        /// Each id is written as its ToString() text, which DeserializeTIdList later feeds to
        /// SetId. The returned stream is left positioned after the end mark, so a reader must seek
        /// to 0 first.
        /// </summary>
        internal static MemoryStream SerializeObjectIdList(IEnumerable<MediaObjectId> list)
        {
            MemoryStream resultBuffer = new MemoryStream(1024);
            BinaryWriter serializer = new BinaryWriter(resultBuffer);

            serializer.Write(objectIdListMark);
            serializer.Write(list.Count());
            foreach (MediaObjectId x in list)
            {
                serializer.Write(x.ToString());
            }

            serializer.Write(endOfMetadataMark);
            return resultBuffer;
        }

        /// <summary>
        /// This block has no id or end marks: an Int32 extractor count, then for each extractor its
        /// name, an Int32 key count, and for each key a tag byte followed by either an Int32 enum
        /// value or a name. A null map yields a block that holds only a zero count.
        /// </summary>
        internal static MemoryStream SerializeExtractorVersionInfo(Dictionary<string, HashSet<IPropertyKey>> fixedContent)
        {
            MemoryStream resultBuffer = new MemoryStream(1024);
            BinaryWriter serializer = new BinaryWriter(resultBuffer);

            // The single Int32 zero reads back in DeserializeExtractorVersionInfo as an empty
            // dictionary.
            if (fixedContent == null)
            {
                serializer.Write(0);    // no keys
                resultBuffer.Seek(0, SeekOrigin.Begin);

                return resultBuffer;
            }

            serializer.Write(fixedContent.Count);

            foreach (KeyValuePair<string, HashSet<IPropertyKey>> extractorEntry in fixedContent)
            {
                serializer.Write(extractorEntry.Key);     // name of extractor

                serializer.Write(extractorEntry.Value.Count);     // number of extracted keys

                foreach (IPropertyKey pk in extractorEntry.Value)
                {
                    if (pk.Key != PredefinedPropertyKey.NonPredefined)
                    {
                        serializer.Write(predefineKey);
                        serializer.Write((int)pk.Key);
                    }
                    else
                    {
                        serializer.Write(customKey);
                        serializer.Write(pk.PropertyName);
                    }
                }
            }

            resultBuffer.Seek(0, SeekOrigin.Begin);

            return resultBuffer;
        }

        /// <summary>
        /// The using block disposes the BinaryReader, which also closes the buffer passed in. An
        /// ArgumentException (for example a repeated extractor name in Dictionary.Add, or a
        /// negative count used as capacity) or an EndOfStreamException discards everything read so
        /// far and returns an empty dictionary.
        /// </summary>
        internal static Dictionary<string, HashSet<IPropertyKey>> DeserializeExtractorVersionInfo(MemoryStream buffer)
        {
            try
            {
                using (BinaryReader deserializer = new BinaryReader(buffer))
                {
                    int extractorCount = deserializer.ReadInt32();
                    Dictionary<string, HashSet<IPropertyKey>> resultBuffer = new Dictionary<string, HashSet<IPropertyKey>>(extractorCount);

                    for (int i = 0; i < extractorCount; ++i)
                    {
                        string name = deserializer.ReadString();
                        int numPropertyKeys = deserializer.ReadInt32();

                        HashSet<IPropertyKey> propertyKeySet = new HashSet<IPropertyKey>();
                        resultBuffer.Add(name, propertyKeySet);

                        for (int j = 0; j < numPropertyKeys; ++j)
                        {
                            // Any tag other than predefineKey is read as a custom key name.
                            byte isCustom = deserializer.ReadByte();
                            if (isCustom == predefineKey)
                            {
                                PredefinedPropertyKey pkey = (PredefinedPropertyKey)deserializer.ReadInt32();
                                try
                                {
                                    propertyKeySet.Add(PropertyKeyFactory.Create(pkey));
                                }
                                catch (SmmException)
                                {
                                    /* If we get an exception it means the key no longer exists and we can ignore it */
                                }

                                // A predefined key that PropertyKeyFactory rejects is skipped, but
                                // its Int32 has already been consumed, so reading stays aligned.
                                continue;
                            }

                            propertyKeySet.Add(PropertyKeyFactory.CreateFromCustomKey(deserializer.ReadString()));
                        }
                    }

                    return resultBuffer;
                }
            }
            catch (ArgumentException)
            {
                // Unexpected data in the buffer.
            }
            catch (EndOfStreamException)
            {
                // Unexpected data in the buffer.
            }

            return new Dictionary<string, HashSet<IPropertyKey>>();
        }
    }
}
