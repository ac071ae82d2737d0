/*
 * Holds one media object's metadata: a general property container, an ordered list of per-stream
 * containers, extraction bookkeeping (keys tried, per-key property source, file time, size,
 * poisoned and license flags) and database state (deleted flag, change index, primary key). The
 * setters for tried keys, source types, the poisoned and license flags, file time and size each OR
 * a bit into ChangedFlags, and DataReady resets it to None, so callers can tell which groups
 * changed since the last reset. Stream list access, the tried-key set and source types are guarded
 * by one lock object, which Clone also holds while copying. Clone and RemoveOtherProperties end
 * with TrimRightEmptyStreams, and both Combine variants end with CombineExtractionInfo.
 */
using System;

namespace Ellemex.Framework.GlobalMetadataStore
{
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This is the internal implementation of the <see cref="SmmContracts.IObjectMetadata"/>.
    /// It can be used as well to store all metadata and information of a media object.
    /// As stream multiple IPropertyContainer can be stored (<see cref="AppendStream(IPropertyContainer)"/>
    /// and <see cref="InsertStream(IPropertyContainer, int)"/>, which are available as well through the interface.
    /// Additionally a list is provided with things that were tried to be extracted (<see cref="AddHasPropertyBeenTriedToExtract"/>
    /// </summary>
    internal class ObjectMetadata : IObjectMetadata, IMediaObjectExtractionInfo, IMediaObjectDatabaseInfo
    {
        #region member fields
        /// <summary>
        /// Bits for ChangedFlags, marking what changed since DataReady last cleared the flags.
        /// Bit 0x01 is unused, and All (0x7E) is exactly the six defined bits.
        /// </summary>
        [Flags]
        internal enum ChangedEntries
        {
            None = 0x00,
            ExtractedFields = 0x02,
            IsPoisioned = 0x04,
            IsLimitedByLicense = 0x08,
            SourceType = 0x10,
            FileModificationTime = 0x20,
            Size = 0x40,
            All = 0x7E
        }
        /// <summary>
        /// ORed by the setters below and by the tried-key methods, reset only by DataReady, and
        /// copied as is by Clone when extraction info is cloned.
        /// </summary>
        internal ChangedEntries ChangedFlags { get; set; }

        /// <summary>
        /// Not used inside this class except that Clone carries it over when
        /// cloneExtractionAndDatabaseInfo is true.
        /// </summary>
        internal long PKMediaObject { get; set; }

        private IPropertyContainer generalMetadata = new PropertyContainer();
        private List<IPropertyContainer> streamMetadata = new List<IPropertyContainer>();

        private HashSet<IPropertyKey> extractedFields = new HashSet<IPropertyKey>();

        private Dictionary<IPropertyKey, PropertySource> sourceTypes = new Dictionary<IPropertyKey, PropertySource>();

        /// <summary>
        /// Keys in here but not in the generalMetadata or streamMetadata have already been checked and haven't been
        /// in the object
        /// </summary>
        private HashSet<IPropertyKey> deletedFields = new HashSet<IPropertyKey>();

        private bool isDeleted;
        /// <summary>
        /// Filled by the second constructor or by AdoptDatabaseInfo; the public setter is internal,
        /// so outside callers only read it.
        /// </summary>
        private long lastChangeIndex;
        private bool isPoisoned;
        private bool isLimitedByLicense;

        // necessary to have nice clone from loaded metadata
        private object lockSetData = new Object();

        private const int INVALID_EXTRACTORVERSION = -1;
        /// <summary>
        /// Zero ticks equals DateTime.MinValue, which CombineExtractionInfo treats as "no time
        /// known" and then takes the other object's time.
        /// </summary>
        private DateTime fileModificationTime = new DateTime(0);//set to an invalid time

        /// <summary>
        /// -1 means size unknown; CombineExtractionInfo only takes the other object's size while
        /// this is still -1.
        /// </summary>
        private long size = -1;

        #endregion member fields

        public ObjectMetadata()
        {
            // The field initializers already built an empty general container and empty stream
            // list, so a new instance reports IsEmpty as true.
            ChangedFlags = ChangedEntries.None;
        }

        public ObjectMetadata(DateTime fileModificationTime, long lastChangeIndex, bool setChangedFlags = false)
        {
            if (true == setChangedFlags)
            {
                // FileModificationTime is assigned below through its setter, which adds the
                // FileModificationTime bit in both branches: with setChangedFlags true the result
                // is 0x02|0x04|0x08|0x10|0x20 = 0x3E, with false it is 0x20. Size is never flagged
                // here.
                ChangedFlags |= (ChangedEntries.ExtractedFields | ChangedEntries.IsPoisioned | ChangedEntries.IsLimitedByLicense | ChangedEntries.SourceType);
            }
            else
            {
                ChangedFlags = ChangedEntries.None;
            }
            this.FileModificationTime = fileModificationTime;
            this.LastChangeIndex = lastChangeIndex;
        }

        #region interface implementations

        /// <summary>
        /// The metadata will be copied to a new one.
        /// If keysToCopy is null, all metadata are copied.
        /// Otherwise only the listed keys are being copied.
        /// Also the information which keys were tried to be extracted will be
        /// copied in case keysToCopy is null
        /// </summary>
        /// <param name="keysToCopy">
        /// The keys which shall be copied or null if all keys should be copied.
        /// </param>
        /// <param name="cloneExtractionAndDatabaseInfo">(optional) Specifies whether to clone</param>
        public IObjectMetadata Clone(IEnumerable<IPropertyKey> keysToCopy = null, bool cloneExtractionAndDatabaseInfo = true)
        {
            // Stays null when keysToCopy is null, and the container Clone calls below receive that
            // null for the all-keys case.
            HashSet<IPropertyKey> checkKeys = null;
            if (keysToCopy != null)
            {
                // A caller-supplied HashSet is reused directly rather than copied, so its own
                // comparer decides key matches.
                checkKeys = keysToCopy as HashSet<IPropertyKey>;
                if (checkKeys == null)
                {
                    checkKeys = new HashSet<IPropertyKey>(keysToCopy);
                }
            } 
            // Created before taking the lock. Without extraction info the clone gets a zero-tick
            // file time and only the change index, and its ChangedFlags stays at 0x20 from the
            // constructor's setter call; with extraction info the flags are overwritten further
            // down.
            ObjectMetadata clone = cloneExtractionAndDatabaseInfo ? new ObjectMetadata(this.fileModificationTime, this.lastChangeIndex) : new ObjectMetadata(new DateTime(0), this.lastChangeIndex);

            lock (this.lockSetData)
            {
                // Streams are cloned in order with the same key filter, so stream numbers in the
                // clone match the source until trailing empty streams are trimmed after the lock.
                clone.generalMetadata = generalMetadata.Clone(checkKeys);
                foreach (IPropertyContainer container in this.streamMetadata)
                {
                    clone.streamMetadata.Add(container.Clone(checkKeys));
                }

                if (cloneExtractionAndDatabaseInfo)
                {
                    if (checkKeys != null)
                    {
                        // Only keys that are both requested and present in this object's
                        // bookkeeping are copied; the clone's collections start empty, so the Add
                        // calls cannot hit duplicate keys.
                        foreach (IPropertyKey key in checkKeys)
                        {
                            if (this.extractedFields.Contains(key))
                            {
                                clone.extractedFields.Add(key);
                            }
                            if (this.sourceTypes.ContainsKey(key))
                            {
                                clone.sourceTypes.Add(key, this.sourceTypes[key]);
                            }

                            if (this.deletedFields.Contains(key))
                            {
                                clone.deletedFields.Add(key);
                            }
                        }
                    }
                    else
                    {
                        // New collections are built so that later changes to the clone do not show
                        // up in this object, and the other way round.
                        clone.extractedFields = new HashSet<IPropertyKey>(this.extractedFields);
                        clone.sourceTypes = new Dictionary<IPropertyKey, PropertySource>(this.sourceTypes);
                        clone.deletedFields = new HashSet<IPropertyKey>(this.deletedFields);                    
                    }

                    // Copies the deleted flag, change index and license flag straight into fields,
                    // so no ChangedFlags bits are added by this call.
                    clone.AdoptDatabaseInfo(this);
                    clone.isPoisoned = this.IsPoisoned;
                    clone.size = this.Size;


                    // Replaces whatever the constructor and the copies above set, so the clone
                    // reports exactly the same pending changes as the source.
                    clone.ChangedFlags = this.ChangedFlags;
                    clone.PKMediaObject = this.PKMediaObject;
                }
            }

            // A key filter can leave streams empty; only empty ones at the end are dropped. For
            // example, streams [A, empty, empty] become [A], while [empty, A] stays as is.
            clone.TrimRightEmptyStreams();

            return clone;
        }


        public void RemoveOtherProperties(IEnumerable<IPropertyKey> keys)
        {
            // The same key list is applied to the general container and to every stream, after
            // which trailing streams left empty are removed.
            this.GeneralMetadata.RemoveOtherProperties(keys);

            for (int i = 0; i < this.StreamCount; ++i)
            {
                this.GetStreamMetadata(i).RemoveOtherProperties(keys);
            }

            TrimRightEmptyStreams();
        }

        public IPropertyContainer GeneralMetadata
        {
            get
            {
                return this.generalMetadata;
            }
            internal set
            {
                this.generalMetadata = value;
            }
        }

        /// <summary>
        /// The lock only guards the list lookup; the returned container is then used by the caller
        /// without this lock. An index outside 0..StreamCount-1 makes List throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IPropertyContainer GetStreamMetadata(int streamNumber)
        {
            lock (this.lockSetData)
            {
                return this.streamMetadata[streamNumber];
            }
        }


        public int StreamCount
        {
            get
            {
                lock (this.lockSetData)
                {
                    return this.streamMetadata.Count;
                }
            }
        }


        public void AppendStream(IPropertyContainer container)
        {
            lock (this.lockSetData)
            {
                this.streamMetadata.Add(container);
            }
        }

        /// <summary>
        /// Index may range from 0 to StreamCount; inserting at StreamCount appends.
        /// </summary>
        public void InsertStream(IPropertyContainer streamContainer, int index)
        {
            lock (this.lockSetData)
            {
                this.streamMetadata.Insert(index, streamContainer);
            }
        }

        public void RemoveStream(int index)
        {
            lock (this.lockSetData)
            {
                this.streamMetadata.RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns this same object, so changes made through the returned interface change this
        /// instance.
        /// </summary>
        public IMediaObjectDatabaseInfo DatabaseInfo
        {
            get
            {
                return this;
            }
        }

        public IMediaObjectExtractionInfo ExtractionInfo
        {
            get
            {
                return this;
            }
        }

        public bool IsEmpty
        {
            get
            {
                // A list holding only empty streams still makes this false, because only the
                // stream count is tested, not whether the streams hold data.
                return this.generalMetadata.IsEmpty && this.StreamCount == 0;
            }
        }

        /// <summary>
        /// Compares the DateModified and DateCreated properties and the file modification time
        /// with DateTime.MinValue.
        /// </summary>
        public void CheckFileTimes()
        {
            IObjectMetadata thisobj = this as IObjectMetadata;

            IPropertyKey key1 = PropertyKeyFactory.Create(PredefinedPropertyKey.WindowsExtension_DateModified);
            IPropertyKey key2 = PropertyKeyFactory.Create(PredefinedPropertyKey.WindowsExtension_DateCreated);
            if (thisobj.GeneralMetadata.HasProperty(key1))
            {
                bool tmp1 = thisobj.GeneralMetadata.GetTimestamp(key1) == DateTime.MinValue;
            }
            if (thisobj.GeneralMetadata.HasProperty(key2))
            {
                bool tmp2 = thisobj.GeneralMetadata.GetTimestamp(key2) == DateTime.MinValue;
            }

            bool tmp3 = thisobj.ExtractionInfo.FileModificationTime == DateTime.MinValue;

        }

        /// <summary>
        /// Searches the general container first, then each stream in order, and stops at the first
        /// container that has the key.
        /// </summary>
        public bool HasProperty(IPropertyKey key)
        {
            if (this.GeneralMetadata.HasProperty(key))
            {
                return true;
            }
            for (int i = 0; i < this.StreamCount; ++i)
            {
                if (this.GetStreamMetadata(i).HasProperty(key))
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            // Produces "General Metadata:\n" followed by the general container text, then
            // "\nStream 0:\n" and its text, and so on for each stream.
            string retVal = "General Metadata:\n";
            IPropertyContainer generalMetadata = this.GeneralMetadata;
            retVal += generalMetadata.ToString();

            for (int i = 0; i < this.StreamCount; ++i)
            {
                retVal += "\nStream " + i + ":\n";
                IPropertyContainer streamMetadata = this.GetStreamMetadata(i);
                retVal += streamMetadata.ToString();
            }

            return retVal;
        }

    #region IMediaObjectDatabaseInfo

        public bool IsDeleted
        {
            get
            {
                return this.isDeleted;
            }
            set
            {
                this.isDeleted = value;
            }
        }

        public long LastChangeIndex
        {
            get
            {
                return this.lastChangeIndex;
            }
            internal set
            {
                this.lastChangeIndex = value;
            }
        }

    #endregion IMediaObjectDatabaseInfo

    #region IMediaObjectExtractionInfo

        public bool GetHasPropertyBeenTriedToExtract(IPropertyKey key)
        {
            lock (this.lockSetData)
            {
                // Answers whether the key was recorded by SetHasPropertyBeenTriedToExtract or
                // AddHasPropertyBeenTriedToExtract, not whether a value exists for it.
                return this.extractedFields.Contains(key);
            }
        }

        public void SetHasPropertyBeenTriedToExtract(IPropertyKey key)
        {
            lock (this.lockSetData)
            {
                this.extractedFields.Add(key);
                // The bit is set even when the key was already in the set.
                this.ChangedFlags |= ChangedEntries.ExtractedFields;
            }
        }

        public void AddHasPropertyBeenTriedToExtract(IMediaObjectExtractionInfo other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            ObjectMetadata otherObjMetadata = other as ObjectMetadata;
            if (otherObjMetadata == null)
            {
                // Only ObjectMetadata is accepted because the copy reads its internal
                // ExtractedFields set and lock.
                throw new NotImplementedException("AddHasPropertyBeenTriedToExtract not implemented for IMediaObjectExtractionInfo other than ObjectMetadata");
            }

            // The other set is copied under its own lock and then added under this one, so no
            // thread holds both locks at once. The ExtractedFields flag is set even when other has
            // no keys.
            IPropertyKey[] otherKeys;
            lock (otherObjMetadata.lockSetData)
            {
                otherKeys = otherObjMetadata.ExtractedFields.ToArray();
            }
            lock (this.lockSetData)
            {
                foreach (IPropertyKey key in otherKeys)
                {
                    this.extractedFields.Add(key);
                }
                this.ChangedFlags |= ChangedEntries.ExtractedFields;
            }
        }

        public void ClearHasPropertyBeenTriedToExtract()
        {
            lock (this.lockSetData)
            {
                this.extractedFields.Clear();
                // The bit is set even when the set was already empty.
                this.ChangedFlags |= ChangedEntries.ExtractedFields;
            }
        }

        public bool RemoveHasPropertyBeenTriedToExtract(IPropertyKey key)
        {
            bool oneErased = false;

            lock (this.lockSetData)
            {
                // The bit is set, and true returned, only when the key was actually present; a
                // missing key leaves ChangedFlags untouched.
                if (this.extractedFields.Contains(key))
                {
                    this.extractedFields.Remove(key);
                    this.ChangedFlags |= ChangedEntries.ExtractedFields;
                    oneErased = true;
                }
            }

            return oneErased;
        }

        public PropertySource GetPropertySourceType(IPropertyKey key)
        {
            lock (lockSetData)
            {
                PropertySource result = PropertySource.UserSetProperty;
                this.sourceTypes.TryGetValue(key, out result);
                return result;
            }
        }

        public void SetPropertySourceType(IPropertyKey key, PropertySource sourceType)
        {
            lock (lockSetData)
            {
                this.sourceTypes[key] = sourceType;
                // An existing entry for the key is overwritten, not rejected.
                this.ChangedFlags |= ChangedEntries.SourceType;
            }
        }

        public bool IsPoisoned
        {
            get
            {
                return this.isPoisoned;
            }
            set
            {
                lock (this.lockSetData)
                {
                    this.isPoisoned = value;
                    // The getter reads the field without the lock; only writes are serialized.
                    this.ChangedFlags |= ChangedEntries.IsPoisioned;
                }
            }
        }

        public bool IsLimitedByLicense
        {
            get
            {
                return this.isLimitedByLicense;
            }
            set
            {
                lock (this.lockSetData)
                {
                    this.isLimitedByLicense = value;
                    this.ChangedFlags |= ChangedEntries.IsLimitedByLicense;
                }
            }
        }

        public DateTime FileModificationTime
        {
            get
            {
                return this.fileModificationTime;
            }
            set
            {
                this.fileModificationTime = value;
                // Setting the same time again still marks FileModificationTime as changed.
                this.ChangedFlags |= ChangedEntries.FileModificationTime;
            }
        }

        public bool IsStoring { get; set; }
        public bool IsUsedByOtherProcess { get; set; }

        public long Size
        {
            get
            {
                return this.size;
            }
            set
            {
                this.size = value;
                // Setting the same size again still marks Size as changed.
                this.ChangedFlags |= ChangedEntries.Size;
            }
        }

    #endregion IMediaObjectExtractionInfo

        public void AdoptDatabaseInfo(IMediaObjectDatabaseInfo databaseInfo)
        {
            if (databaseInfo == null)
            {
                throw new ArgumentNullException("databaseInfo");
            }

            // Fields are assigned directly, bypassing the setters, so adopting database info never
            // marks anything as changed.
            this.isDeleted = databaseInfo.IsDeleted;
            this.lastChangeIndex = databaseInfo.LastChangeIndex;
            this.isLimitedByLicense = databaseInfo.IsLimitedByLicense;
        }

        #endregion interface implementations

        #region public functions
        /// <summary>
        /// Tests if there is anything the info object
        /// </summary>

        public bool HasStreamMetadata()
        {
            bool hasData = false;
            if (StreamCount != 0)
            {
                // Stops at the first non-empty stream, so it returns true when any stream holds
                // data and false when all streams are empty or none exist.
                for (int i = 0; i < StreamCount && !hasData; i++)
                {
                    if (!GetStreamMetadata(i).IsEmpty)
                        hasData = true;
                }
            }
            return hasData;
        }

        /// <summary>
        /// Joins the second objects metadata with us overriding common when there are stream information we remove all streams there.
        /// We take over the ExtractionInfo from the MediaObject.
        /// </summary>
        /// <param name="second">Metadata to join to us</param>
        public void Combine(IObjectMetadata second)
        {
            if (second == null)
            {
                throw new ArgumentException("Invalid parameter");
            }

            // The merged container replaces this object's general container rather than being
            // filled in place.
            generalMetadata = generalMetadata.Union(second.GeneralMetadata);
            // When the second object has no streams, or only empty ones, this object's streams are
            // kept.
            if (second.HasStreamMetadata())
            {
                // Removes from the last index down to 0 so that the remaining indexes stay valid,
                // then inserts the second object's containers at 0, 1, 2 and so on, which rebuilds
                // the list in their order. The same container objects are inserted, not clones.
                for (int i = this.StreamCount; i > 0; i--)
                {
                    this.RemoveStream(i - 1);
                }

                for (int i = 0; i < second.StreamCount; ++i)
                {
                    this.InsertStream(second.GetStreamMetadata(i), i);
                }
            }

            CombineExtractionInfo(second);
            
        }

        /// <summary>
        /// Joins the second objects metadata with us overriding common What will be taken from Each object is taken from me as prio if not empty.
        /// If my stram metadata is empty then take from the object to be joined.
        /// We take over the ExtractionInfo from the MediaObject.
        /// </summary>
        /// <param name="second">Metadata to Combine</param>

        public void CombinePreferMyStreamMetadata(IObjectMetadata second)
        {
            if (second == null)
            {
                throw new ArgumentException("Invalid parameter");
            }

            generalMetadata = generalMetadata.Union(second.GeneralMetadata);
            // Streams are replaced only when all of this object's streams are empty and the second
            // object has at least one non-empty stream; otherwise this object's streams are kept.
            if (HasStreamMetadata() == false && second.HasStreamMetadata() == true)
            {
                for (int i = this.StreamCount; i > 0; i--)
                {
                    this.RemoveStream(i - 1);
                }

                for (int i = 0; i < second.StreamCount; ++i)
                {
                    this.InsertStream(second.GetStreamMetadata(i), i);
                }
            }

            CombineExtractionInfo(second);
        }

        private void CombineExtractionInfo(IObjectMetadata second)
        {
            // The general and stream merges above have already been applied when this throws for a
            // second object of another type.
            ObjectMetadata secondItem = second as ObjectMetadata;
            if (secondItem != null)
            {
                // When this object has no source entries it takes over the second object's
                // dictionary; otherwise only keys it lacks are added.
                if (sourceTypes.Any())
                {
                    // Keys this object already has keep their source, as its properties win in
                    // the merge above.
                    foreach (KeyValuePair<IPropertyKey, PropertySource> entry in secondItem.sourceTypes.Where(pair => !sourceTypes.ContainsKey(pair.Key)).ToArray())
                    {
                        sourceTypes[entry.Key] = entry.Value;
                    }
                }
                else
                {
                    sourceTypes = secondItem.sourceTypes;
                }

                // Both checks go through the property setters, so taking over a value also sets
                // the FileModificationTime or Size bit in ChangedFlags.
                if (ExtractionInfo.FileModificationTime == DateTime.MinValue && secondItem.ExtractionInfo.FileModificationTime != DateTime.MinValue)
                {
                    ExtractionInfo.FileModificationTime = secondItem.ExtractionInfo.FileModificationTime;
                }

                if (ExtractionInfo.Size == -1 && secondItem.ExtractionInfo.Size != -1)
                {
                    ExtractionInfo.Size = secondItem.ExtractionInfo.Size;
                }

            }
            else
            {
                throw new NotImplementedException("Different implementation of IObjectMetadata/IMediaObjectExtractionInfo");
            }
        }

        #endregion public functions

        #region extra public members (not interface)
        internal Dictionary<IPropertyKey, PropertySource> SourceTypes
        {
            get
            {
                return this.sourceTypes;
            }
            set
            {
                this.sourceTypes = value;
            }
        }

        internal HashSet<IPropertyKey> ExtractedFields
        {
            get
            {
                return this.extractedFields;
            }
            set
            {
                this.extractedFields = value;
            }
        }

        internal HashSet<IPropertyKey> DeletedFields
        {
            get
            {
                return this.deletedFields;
            }
            set
            {
                this.deletedFields = value;
            }
        }
        #endregion extra public members (not interface)

        #region internal functions
        /// <summary>
        /// Clears every change bit at once; nothing else here resets ChangedFlags except Clone
        /// copying it.
        /// </summary>
        internal void DataReady()
        {
            ChangedFlags = ChangedEntries.None;
        }

        /// <summary>
        /// Walks from the last stream toward the first and stops at the first non-empty one, so
        /// empty streams before a non-empty one stay and keep their stream numbers. When all
        /// streams are empty, the list ends up with none.
        /// </summary>
        internal void TrimRightEmptyStreams()
        {
            for (int i = StreamCount - 1; i >= 0; i--)
            {
                IPropertyContainer container = GetStreamMetadata(i);
                if (!container.IsEmpty)
                {
                    break;
                }

                RemoveStream(i);
            }
        }
        #endregion internal functions
    }
}
