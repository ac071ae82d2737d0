// Stand-in for the framework's SmmContracts assembly: only the contracts that the store calls.
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// Predefined property keys; the numbers are stored, so they stay fixed.
    /// GmdsInnerOriginalStreamNumber is the same key as OriginalStreamNumber.
    /// </summary>
    public enum PredefinedPropertyKey
    {
        NonPredefined = 0,
        FileType = 1,
        FileSize = 2,
        FileName = 3,
        DatFileModificationTime = 4,
        OriginalStreamNumber = 5,
        GmdsInnerOriginalStreamNumber = OriginalStreamNumber,
        WindowsExtension_DateModified = 6,
        WindowsExtension_DateCreated = 7,
        Thumbnail = 8,
    }

    public enum PropertySource
    {
        Default = 0,
        Extraction = 1,
        UserSetProperty = 2,
    }

    public enum SimpleIpcMessage
    {
        DBUpdate,
    }

    public enum MediaObjectIdType
    {
        EllemexConnectID,
    }

    public interface IPropertyKey
    {
        PredefinedPropertyKey Key { get; }
        string PropertyName { get; }
    }

    public struct Dimension
    {
        public Dimension(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public override string ToString() => Width + "x" + Height;
    }

    public interface IPropertyContainer
    {
        int GetInt32(IPropertyKey key);
        void SetInt32(IPropertyKey key, int value);
        long GetInt64(IPropertyKey key);
        void SetInt64(IPropertyKey key, long value);
        double GetDouble(IPropertyKey key);
        void SetDouble(IPropertyKey key, double value);
        bool GetBoolean(IPropertyKey key);
        void SetBoolean(IPropertyKey key, bool value);
        string GetString(IPropertyKey key);
        void SetString(IPropertyKey key, string value);
        DateTime GetTimestamp(IPropertyKey key);
        void SetTimestamp(IPropertyKey key, DateTime value, bool isUtc);
        Dimension GetDimension(IPropertyKey key);
        void SetDimension(IPropertyKey key, Dimension value);
        byte[] GetBytes(IPropertyKey key);
        void SetBytes(IPropertyKey key, byte[] value);

        bool HasProperty(IPropertyKey key);
        /// <summary>The stored value, or null when the key is absent.</summary>
        object TryGetObject(IPropertyKey key);
        Type GetTypeInfo(IPropertyKey key);
        IEnumerable<IPropertyKey> PropertyList { get; }
        bool IsEmpty { get; }
        bool Remove(IPropertyKey key);
        /// <summary>A copy holding the given keys, or all of them for null.</summary>
        IPropertyContainer Clone(HashSet<IPropertyKey> keys);
        void RemoveOtherProperties(IEnumerable<IPropertyKey> keys);
        /// <summary>A new container: this one's properties, plus the other's for keys this one lacks.</summary>
        IPropertyContainer Union(IPropertyContainer other);
    }

    public interface IMediaObjectDatabaseInfo
    {
        bool IsDeleted { get; }
        long LastChangeIndex { get; }
        bool IsLimitedByLicense { get; }
    }

    public interface IMediaObjectExtractionInfo
    {
        DateTime FileModificationTime { get; set; }
        long Size { get; set; }
        bool IsPoisoned { get; set; }
        bool IsLimitedByLicense { get; set; }
        bool IsStoring { get; set; }
        bool GetHasPropertyBeenTriedToExtract(IPropertyKey key);
        void SetHasPropertyBeenTriedToExtract(IPropertyKey key);
        void ClearHasPropertyBeenTriedToExtract();
        void SetPropertySourceType(IPropertyKey key, PropertySource sourceType);
    }

    public interface IObjectMetadata
    {
        IPropertyContainer GeneralMetadata { get; }
        int StreamCount { get; }
        IPropertyContainer GetStreamMetadata(int streamNumber);
        void AppendStream(IPropertyContainer container);
        void InsertStream(IPropertyContainer streamContainer, int index);
        bool HasStreamMetadata();
        IMediaObjectDatabaseInfo DatabaseInfo { get; }
        IMediaObjectExtractionInfo ExtractionInfo { get; }
    }

    public interface IMediaObjectId
    {
    }

    public interface IMediaPath
    {
        Uri FindUri();
    }

    public interface ISimpleIpc
    {
        void Broadcast(SimpleIpcMessage message);
    }

    public interface IMediaObjectIdChange
    {
        MediaObjectId OldValue { get; }
        MediaObjectId NewValue { get; }
    }

    public class MediaObjectIdChange : IMediaObjectIdChange
    {
        public MediaObjectIdChange(MediaObjectId oldValue, MediaObjectId newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public MediaObjectId OldValue { get; }
        public MediaObjectId NewValue { get; }
    }

    /// <summary>
    /// The binary side-file services that the property writer and reader use.
    /// </summary>
    public interface IBinaryDataHandler
    {
        byte[] SerializeBytesInProperty(byte[] data, IPropertyKey key, string suffix);
        byte[] DeserializeBytesInProperty(byte[] data, IPropertyKey key);
        bool IsPropertyPath(IPropertyKey key);
    }

    public interface IGlobalMetadataStoreWriter
    {
        void Store(MediaObjectId objectId, IObjectMetadata metadata);
        IEnumerable<long> GetChangeIndexes();
        void ClearChangeIndexes();
        void ForceUpdate();
    }

    public interface IGlobalMetadataStore
    {
        IObjectMetadata GetMetadata(MediaObjectId objectId, DateTime fileChangeTime, IEnumerable<IPropertyKey> keySet);
        IObjectMetadata GetMetadataForOfflineFile(MediaObjectId objectId, IEnumerable<IPropertyKey> keySet);
        IDictionary<MediaObjectId, IObjectMetadata> GetMetadataForRange(IEnumerable<MetadataQuery> queryInfos, IEnumerable<IPropertyKey> keySet);
        IEnumerable<IPropertyKey> GetKeys(MediaObjectId objectId);
        long LastChangeIndex { get; }
        IEnumerable<MediaObjectId> GetChangedObjectIds(long start, long end);
        IObjectMetadata CreateEmptyObjectMetadata();
        IMediaObjectId CreateEllemexConnectMediaObjectId(string ellemexConnectFileId);
        long Store(MediaObjectId objectId, IObjectMetadata metadata);
        IEnumerable<long> StoreRange(IDictionary<MediaObjectId, IObjectMetadata> objectMetadataSet);
        long DeleteMetadata(MediaObjectId objectId, IObjectMetadata metadata);
        long Delete(MediaObjectId objectId);
        IEnumerable<long> DeleteRange(IEnumerable<MediaObjectId> objectIds);
        string Version { get; }
        Guid Identifier { get; }
        long ApplyChange(MediaObjectId oldObjectId, MediaObjectId newObjectId);
        IEnumerable<long> ApplyChanges(IEnumerable<IMediaObjectIdChange> changeSet);
        IMediaPath GetStorageFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey);
        void SetFileChanged(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate, PropertySource source);
        IMediaPath GetFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate);
        bool LicenseHasChanged();
        IGlobalMetadataStoreWriter GetGmdsWriter(int threshold);
        string GetConfiguration(string key);
        void SetConfiguration(string key, string value);
        void DeleteMediaObjects(IEnumerable<MediaObjectId> mediaObjectIds, bool isOnlyAddingMark);
        IEnumerable<MediaObjectId> GetMediaObjectIdsNeedToBeDeleted(int maxCount);
    }

    [Serializable]
    public class SmmException : Exception
    {
        public SmmException()
        {
        }

        public SmmException(string message)
            : base(message)
        {
        }

        public SmmException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SmmException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
