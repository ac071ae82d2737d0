// Stand-in for the framework's SmmContracts assembly: the COM-facing, non-generic contracts.
using System;
using System.Collections;

namespace Ellemex.Framework.SmmContracts.Com
{
    public interface IMetadataQuery
    {
        MediaObjectId ObjectId { get; }
        DateTime FileChangeDate { get; }
    }

    public interface IGlobalMetadataStore
    {
        IObjectMetadata GetMetadata(MediaObjectId objectId, DateTime fileChangeTime, IEnumerable keySet);
        IObjectMetadata GetMetadataForOfflineFile(MediaObjectId objectId, IEnumerable keySet);
        IDictionary GetMetadataForRange(IEnumerable queryInfos, IEnumerable keySet);
        IEnumerable GetKeys(MediaObjectId objectId);
        long LastChangeIndex { get; }
        IEnumerable GetChangedObjectIds(long start, long end);
        void StoreRange(IDictionary objectMetadataSet);
        IEnumerable DeleteRange(IEnumerable objectIds);
        IEnumerable ApplyChanges(IEnumerable changeSet);
        IMediaPath GetStorageFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey);
        void SetFileChanged(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate, PropertySource source);
        IMediaPath GetFile(MediaObjectId mediaObjectId, IPropertyKey propertyKey, DateTime fileModificationDate);
        bool LicenseHasChanged();
        IGlobalMetadataStoreWriter GetGmdsWriter(int threshold);
        string GetConfiguration(string key);
        void SetConfiguration(string key, string value);
    }
}
