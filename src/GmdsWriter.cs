namespace Ellemex.Framework.GlobalMetadataStore
{
    using System.Collections.Generic;
    using System.Linq;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;

    /// <summary>
    ///     This defines a global metadata store writer object.
    /// </summary>
    public class GmdsWriter : IGlobalMetadataStoreWriter
    {
        // The list of changes to apply to store.
        // Flush when it exceeds storeThreshold
        private readonly List<MediaObjectIdMetadata> data = new List<MediaObjectIdMetadata>();

        // GMDS change indexes
        private readonly List<long> changeIndexes = new List<long>();

        // The memory store threshold, when sum of a MediaObject's metadata count reaches this value, write memory to store.db
        private int storeThreshold;

        private IGlobalMetadataStore globalMetadataStore;

        // Synchronize thread
        private object syncRoot = new object();

        /// <summary>
        ///     Initializes a new instance of the <see cref="GmdsWriter" /> class.
        /// </summary>
        /// <param name="store">
        ///     The global metadata store (a instance of <see cref="IGlobalMetadataStore" />).
        /// </param>
        public GmdsWriter(IGlobalMetadataStore store, int threshold = 600)
        {
            this.globalMetadataStore = store;
            this.storeThreshold = threshold;
        }

        // metadata storage struct that stores MediaObjectId, metadata, and flag if completed.
        private class MediaObjectIdMetadata
        {
            public MediaObjectIdMetadata(MediaObjectId moid, IObjectMetadata metadata)
            {
                this.MediaObjectId = moid;
                this.Metadata = metadata;
            }

            public MediaObjectId MediaObjectId { get; private set; }

            public IObjectMetadata Metadata { get; private set; }

            public bool Done { get; set; }
        }

        /// <summary>
        ///     Stage a <see cref="IObjectMetadata" /> into global metadata store, use Flush to apply the changes to
        ///     real store.
        /// </summary>
        /// <param name="objectId">
        ///      A <see cref="MediaObjectId" /> object.
        ///  </param>
        /// <param name="metadata">
        ///     A <see cref="IObjectMetadata" /> implemented object.
        /// </param>
        public void Store(MediaObjectId objectId, IObjectMetadata metadata)
        {
            lock (this.syncRoot)
            {
                this.data.Add(new MediaObjectIdMetadata(objectId, metadata));

                // The check is strictly greater than, so with the default threshold of 600 the
                // flush happens on the 601st staged entry. A threshold of zero flushes on every
                // call.
                if (data.Count > storeThreshold)
                {
                    ForceUpdate();
                }
            }
        }

        /// <summary>
        ///     Get indexes of updated objects
        /// </summary>
        /// <returns>
        ///     This method returns changed indexes.
        /// </returns>
        public IEnumerable<long> GetChangeIndexes()
        {
            lock(syncRoot)
            {
                // A copy is returned so that callers can enumerate it outside the lock while later
                // flushes keep appending to the list.
                return new List<long>(changeIndexes);
            }
        }

        /// <summary>
        ///     Clear recorded indexes
        /// </summary>
        public void ClearChangeIndexes()
        {
            lock (syncRoot)
            {
                changeIndexes.Clear();
            }
        }

        /// <summary>
        ///     Flush current memory store, apply the changes to real storage (store.db). Should called before deconstruction
        ///     of a write to gmds.
        /// </summary>
        public void ForceUpdate()
        {
            lock (this.syncRoot)
            {
                // With nothing staged the store is not called at all, so no change indexes are
                // recorded.
                if (!data.Any())
                {
                    return;
                }

                // The loop repeats until every staged entry has been marked Done. Each pass sends
                // one StoreRange call for the entries it merged.
                do
                {
                    IDictionary<MediaObjectId, IObjectMetadata> mergedData = new Dictionary<MediaObjectId, IObjectMetadata>();
                    bool merged = false;

                    foreach (var o in this.data)
                    {
                        if (!o.Done)
                        {
                            if (mergedData.ContainsKey(o.MediaObjectId))
                            {
                                // This cast assumes that the first metadata staged for an id is an
                                // ObjectMetadata. Any other IObjectMetadata gives null here, and
                                // the merge fails with a null reference. The first staged instance
                                // is also modified in place, so the caller's object changes.
                                var m = mergedData[o.MediaObjectId] as ObjectMetadata;

                                // Merge the general metadata first.
                                m.GeneralMetadata = m.GeneralMetadata.Union(o.Metadata.GeneralMetadata);

                                // Process the stream metadata
                                List<IPropertyContainer> newStreams = new List<IPropertyContainer>();
                                IPropertyKey originalStreamNumberKey = PropertyKeyFactory.Create(PredefinedPropertyKey.OriginalStreamNumber);

                                // Add all streams from new metadata that are not part of old metadata
                                for (int i = 0; i < o.Metadata.StreamCount; ++i)
                                {
                                    IPropertyContainer newStreamMetadata = o.Metadata.GetStreamMetadata(i);
                                    // A new stream with no original stream number matches no old
                                    // stream, so it is added as it is.
                                    if (!newStreamMetadata.HasProperty(originalStreamNumberKey)
                                        || GMDSFunctionalImpl.GetStreamMetadataFromOriginalNumber(newStreamMetadata.GetInt32(originalStreamNumberKey), m) == null)
                                    {
                                        newStreams.Add(newStreamMetadata);
                                    }
                                }

                                // Now merge all streams that exist on both sides and add all streams only from old metadata
                                for (int i = 0; i < m.StreamCount; ++i)
                                {
                                    IPropertyContainer oldStreamMetadata = m.GetStreamMetadata(i);
                                    // Old streams without an original stream number match no new
                                    // stream, so they are kept as they are.
                                    if (o.Metadata.StreamCount == 0)
                                    {
                                        // If new metadata has no streams then keep all previously added stream infos
                                        newStreams.Add(oldStreamMetadata);
                                    }
                                    else if (oldStreamMetadata.HasProperty(originalStreamNumberKey))
                                    {
                                        IPropertyContainer newStreamMetadata = GMDSFunctionalImpl.GetStreamMetadataFromOriginalNumber(oldStreamMetadata.GetInt32(originalStreamNumberKey), o.Metadata as ObjectMetadata);
                                        if (newStreamMetadata != null)
                                        {
                                            // The old and new streams with the same original
                                            // stream number are combined into one container.
                                            newStreams.Add(oldStreamMetadata.Union(newStreamMetadata));
                                        }
                                        else
                                        {
                                            newStreams.Add(oldStreamMetadata);
                                        }
                                    }
                                    else
                                    {
                                        newStreams.Add(oldStreamMetadata);
                                    }
                                }

                                // Clear all old stream infos and add all combined ones once.
                                while (m.StreamCount > 0)
                                {
                                    m.RemoveStream(0);
                                }

                                foreach (IPropertyContainer streamMetadata in newStreams)
                                {
                                    m.AppendStream(streamMetadata);
                                }
                            }
                            else
                            {
                                mergedData.Add(o.MediaObjectId, o.Metadata);
                            }

                            o.Done = true;

                            // The flag makes sure the store is only called when this pass actually
                            // consumed at least one entry.
                            if (!merged)
                            {
                                merged = true;
                            }
                        }
                    }

                    if (merged)
                    {
                        // Only the merged metadata is written here. If StoreRange throws, the
                        // entries holding the merged metadata are staged again for the next flush;
                        // the entries merged into them stay Done.
                        try
                        {
                            changeIndexes.AddRange(this.globalMetadataStore.StoreRange(mergedData));
                        }
                        catch
                        {
                            foreach (var o in data.Where(x => mergedData[x.MediaObjectId] == x.Metadata))
                            {
                                o.Done = false;
                            }
                            throw;
                        }
                    }
                }
                while (data.Any(x => !x.Done));
                
                // Every entry is Done at this point, so the buffer is emptied and the next Store
                // starts a new batch.
                data.Clear();
            }
        }
    }
}
