// Stand-in for the framework's SmmContracts assembly: media object ids and metadata queries.
using System;

namespace Ellemex.Framework.SmmContracts
{
    /// <summary>
    /// A media object id, equal to another by its id string.
    /// </summary>
    public class MediaObjectId : IMediaObjectId, IEquatable<MediaObjectId>
    {
        private string id = string.Empty;

        public MediaObjectId()
        {
        }

        public MediaObjectId(string id)
        {
            SetId(id);
        }

        public MediaObjectId(MediaObjectIdType type, string id)
        {
            SetId(type + ":" + id);
        }

        public void SetId(string id)
        {
            this.id = id ?? string.Empty;
        }

        /// <summary>
        /// The last name segment of the id.
        /// </summary>
        public string BaseName => id.Substring(id.LastIndexOfAny(new[] { '/', '\\' }) + 1);

        /// <summary>
        /// FNV-1a over the id's characters, so every process gets the same value for one id.
        /// </summary>
        public int FileStoreDistributionHash
        {
            get
            {
                unchecked
                {
                    uint hash = 2166136261;
                    foreach (char c in id)
                    {
                        hash = (hash ^ c) * 16777619;
                    }
                    return (int)hash;
                }
            }
        }

        public bool Equals(MediaObjectId other) => other != null && string.Equals(id, other.id, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as MediaObjectId);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(id);

        public override string ToString() => id;
    }

    public class MetadataQuery : Com.IMetadataQuery
    {
        public MetadataQuery(MediaObjectId objectId, DateTime fileChangeDate)
        {
            ObjectId = objectId;
            FileChangeDate = fileChangeDate;
        }

        public MetadataQuery(Com.IMetadataQuery query)
            : this(query.ObjectId, query.FileChangeDate)
        {
        }

        public MediaObjectId ObjectId { get; }
        public DateTime FileChangeDate { get; }
    }
}
