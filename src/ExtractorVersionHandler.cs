/*
 * Reads an XML history of extractor versions into a map from file type to "fixed" property keys,
 * and keeps stored metadata in line with the highest extractor version. The full constructor runs
 * CheckXML to validate the XML structure, then ParseExtractorVersions to fill currentVersion and
 * fixedContent. InitializeDatabase then compares these with the history stored through the
 * adapter, rewrites older metadata rows in batched transactions and starts a timer. Every 3000 ms
 * the timer callback reloads highestVersion and fixedContent if the stored history has changed.
 * FilterMetadataWhenWrite and FilterMetadataWhenRead strip the fixed keys from metadata whose
 * version is below highestVersion. A mutex shared by the timer callback and Dispose keeps the
 * adapter from being cleared during a poll.
 */
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Extensions;
using Ellemex.Framework.SmmContracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Ellemex.Framework.GlobalMetadataStore
{
    internal class ExtractorVersionHandler : IDisposable
    {
        #region inner class
        /// <summary>
        /// Selects what UpdateAllMetadata rewrites for each row: the filtered metadata, the stored
        /// extractor version, or both combined with a bitwise OR.
        /// </summary>
        [Flags]
        private enum UpdateContent
        {
            None = 0,
            Metadata = 1,
            ExtractorVersion = 2
        }
        #endregion

        #region fields

        /// <summary>
        /// Allowed element names in nesting order; the index is the depth CheckElement expects:
        /// ExtractorVersions 0, ExtractorVersion 1, FileType 2, FixedField 3.
        /// </summary>
        private readonly static string[] nodeNames = { "ExtractorVersions", "ExtractorVersion", "FileType", "FixedField" };
        private static readonly IPropertyKey keyFileType = PropertyKeyFactory.Create(PredefinedPropertyKey.FileType);
        private IDataStorageAdapter adapter;
        private string basePath;
        private const string errorMessage = "Invalid extractor version history file";
        private const string headerName = "ExtractorVersions";
        private const string versionName = "ExtractorVersion";
        private const string fileTypeName = "FileType";
        private const string fixedFieldName = "FixedField";
        private const string versionAttrName = "version";
        private const string nameAttrName = "name";

        /// <summary>
        /// InitializeDatabase skips the equal-versions update pass when highestVersion still has
        /// this value.
        /// </summary>
        internal const int invalidExtractorVersion = 0;

        /// <summary>
        /// Largest version attribute found in the parsed XML; it starts at the int default of 0, so
        /// a history with no ExtractorVersion elements leaves it at 0.
        /// </summary>
        private int currentVersion;
        /// <summary>
        /// Highest version known from storage or from this handler; the timer thread writes it
        /// while the filter methods read it on other threads.
        /// </summary>
        private volatile int highestVersion;

        /// <summary>
        /// Maps a file type string to the keys removed from older metadata of that type; lookups
        /// use the default case-sensitive string comparer. The timer thread replaces the whole
        /// dictionary rather than editing it.
        /// </summary>
        private volatile Dictionary<string, HashSet<IPropertyKey>> fixedContent = new Dictionary<string, HashSet<IPropertyKey>>();

        /// <summary>
        /// Used both as the first delay and as the period of the monitor timer.
        /// </summary>
        private const int timeSpan = 3000;    // unit: millisecond
        private System.Threading.Timer monitorTimer;
        /// <summary>
        /// Held by HighestVersionMonitor during a poll and by Dispose while clearing the adapter.
        /// </summary>
        private Mutex thisLock = new Mutex();

        #endregion

        #region construction/destruction

        /// <summary>
        /// Parse-only constructor: fills currentVersion and fixedContent with no adapter, no
        /// database work and no timer. It disposes itself in finally whether parsing succeeds or
        /// throws, so the instance is only useful for reading CurrentVersion and FixedContent.
        /// </summary>
        internal ExtractorVersionHandler(Stream extractorVersionHistory)
        {
            try
            {
                ParseExtractorVersions(extractorVersionHistory);
            }
            finally
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// Throws if parsing or the database step fails; InitializeDatabase disposes the instance
        /// before rethrowing.
        /// </summary>
        public ExtractorVersionHandler(Stream extractorVersionHistory, IDataStorageAdapter adapter, string basePath)
        {
            Initialize(extractorVersionHistory, adapter, basePath);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing path tears down the timer, adapter and mutex; the finalizer path only
        /// calls NotDisposedError.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the field to null makes a later Dispose skip the timer.
                if (monitorTimer != null)
                {
                    monitorTimer.Dispose();
                    monitorTimer = null;
                }
                // The timer is stopped first. Waiting for the lock lets a running monitor tick
                // finish before the adapter is cleared and the lock is disposed; the monitor
                // returns early once the adapter is null.
                if (thisLock.WaitOne())
                {
                    adapter = null;
                    thisLock.ReleaseMutex();
                }
                thisLock.Dispose();
            }
            else
            {
                this.NotDisposedError();
            }
        }

        // C# finalizer syntax for finalization codes.
        ~ExtractorVersionHandler()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Filters metadata against this extractor's own currentVersion; when that is below
        /// highestVersion, the fixed keys are removed in place and the return value of
        /// FilterMetadata is discarded.
        /// </summary>
        public void FilterMetadataWhenWrite(IObjectMetadata metadata)
        {
            FilterMetadata(metadata, currentVersion, null);
        }

        /// <summary>
        /// version is the extractor version the metadata was stored with; keys are removed from
        /// metadata in place.
        /// </summary>
        public void FilterMetadataWhenRead(IObjectMetadata metadata, int version)
        {
            FilterMetadata(metadata, version, null);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns metadata itself if at least one key was removed, otherwise null; changes are
        /// always made in place. Example: version 3, highestVersion 5, FileType "jpg" mapped to {A,
        /// B}: A and B are removed from the general container and from every stream container. When
        /// removeBinaryKeys is given, keys whose value was a byte[] are collected there so the
        /// caller can delete their binary files.
        /// </summary>
        private IObjectMetadata FilterMetadata(IObjectMetadata metadata, int version, HashSet<IPropertyKey> removeBinaryKeys)
        {
            IObjectMetadata result = null;
            // A version above the highest one known cannot be interpreted, so it is rejected with
            // an exception.
            if (version > highestVersion)
            {
                throw new GlobalMetadataStoreException("Extractor version chaos");
            }
            // Metadata already at the highest version keeps all of its keys.
            if (version != highestVersion)
            {
                if (fixedContent.Any() && metadata.GeneralMetadata.HasProperty(keyFileType))
                {
                    string fileType = metadata.GeneralMetadata.GetString(keyFileType);
                    HashSet<IPropertyKey> fixedList = null;
                    if (fixedContent.TryGetValue(fileType, out fixedList))
                    {
                        foreach (IPropertyKey key in fixedList)
                        {
                            // result is set once; later removals leave it unchanged because it is
                            // the same reference.
                            if (RemoveKey(metadata.GeneralMetadata, key, removeBinaryKeys) && result == null)
                            {
                                result = metadata;
                            }
                            for (int i = 0; i < metadata.StreamCount; i++)
                            {
                                if (RemoveKey(metadata.GetStreamMetadata(i), key, removeBinaryKeys) && result == null)
                                {
                                    result = metadata;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Element names are matched ordinally and without regard to case.
        /// </summary>
        private static bool AreNameEqual(string one, string other)
        {
            return (string.Compare(one, other, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// First pass over the whole stream that looks only at start and end tags and tracks open
        /// elements on a stack. It throws on unknown names, wrong nesting, wrong attributes or
        /// unclosed elements, then rewinds the stream, so the stream must support Seek.
        /// </summary>
        private static void CheckXML(Stream extractorVersionHistory)
        {
            // check if the xml format is valid
            System.Xml.XmlTextReader xreader = new System.Xml.XmlTextReader(extractorVersionHistory);
            // With no resolver, external resources referenced by the document are not fetched.
            xreader.XmlResolver = null;
            Stack<string> elements = new Stack<string>();
            while (xreader.Read())
            {
                if (xreader.NodeType == XmlNodeType.Element || xreader.NodeType == XmlNodeType.EndElement)
                {
                    CheckElement(elements, xreader);
                }
            }
            // A non-empty stack at the end means some element was never closed.
            if (elements.Any())
            {
                throw new GlobalMetadataStoreException(errorMessage);
            }
            extractorVersionHistory.Seek(0, System.IO.SeekOrigin.Begin);
        }

        /// <summary>
        /// A start tag must carry exactly one attribute: "version" on ExtractorVersion, or "name"
        /// on FileType or FixedField. The attribute name is case-sensitive, while the element name
        /// is not. The root element never reaches this method.
        /// </summary>
        private static void CheckAttribute(string elementName, XmlTextReader reader)
        {
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return;
            }
            if (reader.AttributeCount != 1)
            {
                throw new GlobalMetadataStoreException(errorMessage);
            }
            reader.MoveToAttribute(0);
            // there's need for elements FileType or ExtractorVersion to have attribute, check attribute name
            if ((reader.Name == versionAttrName) && AreNameEqual(elementName, versionName))
            {
                return;
            }
            if ((reader.Name == nameAttrName) && (AreNameEqual(elementName, fixedFieldName) || AreNameEqual(elementName, fileTypeName)))
            {
                return;
            }
            throw new GlobalMetadataStoreException(errorMessage);
        }

        /// <summary>
        /// level becomes the index of name in nodeNames because Any stops at the first match. The
        /// root must be the first start tag, and its end tag must come when it is the only open
        /// element. Other elements must sit at their own depth. Example: a non-empty FileType
        /// (level 2) is pushed, so the count must be 3. An empty FixedField (level 3) is not
        /// pushed, so actualLevel is 2 and the count must be 3. A FileType end tag pops, so
        /// actualLevel is 1 and the count must be 2.
        /// </summary>
        private static void CheckElement(Stack<string> elements, XmlTextReader reader)
        {
            string name = reader.Name;
            XmlNodeType type = reader.NodeType;
            int level = -1;
            if (!nodeNames.Any(n => { level++; return AreNameEqual(n, name); }))
            {
                throw new GlobalMetadataStoreException(errorMessage);
            }
            if (level == 0)
            {
                if (((type == XmlNodeType.Element) && elements.Any()) || ((type == XmlNodeType.EndElement) && (elements.Count != 1)))
                {
                    throw new GlobalMetadataStoreException(errorMessage);
                }
                else
                {
                    CheckOneNode(elements, reader);
                }
            }
            else
            {
                CheckOneNode(elements, reader);
                int actualLevel = 0;
                if ((type == XmlNodeType.EndElement) || reader.IsEmptyElement)
                {
                    actualLevel = level - 1;
                }
                else
                {
                    actualLevel = level;
                }
                if (actualLevel + 1 != elements.Count)
                {
                    throw new GlobalMetadataStoreException(errorMessage);
                }
                for (int i = 0; i <= actualLevel; i++  )
                {
                    // Stack.ToArray lists the top first, so index actualLevel - i is the i-th
                    // element from the bottom. Example: the stack [FileType, ExtractorVersion,
                    // ExtractorVersions] with i = 0 picks index 2, ExtractorVersions.
                    if(!AreNameEqual(elements.ToArray()[(actualLevel - i)], nodeNames[i]))
                    {
                        throw new GlobalMetadataStoreException(errorMessage);
                    }
                }
                CheckAttribute(name, reader);
            }
        }

        /// <summary>
        /// Empty elements produce no EndElement node, so only non-empty start tags are pushed. An
        /// end tag must match the popped name, ignoring case.
        /// </summary>
        private static void CheckOneNode(Stack<string> elements, XmlTextReader reader)
        {
            string name = reader.Name;
            XmlNodeType type = reader.NodeType;
            if ((type == XmlNodeType.Element) && !reader.IsEmptyElement)
            {
                elements.Push(name);
            }
            else if (type == XmlNodeType.EndElement)
            {
                string temp = elements.Pop();
                if (string.Compare(name, temp, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new GlobalMetadataStoreException(errorMessage);
                }
            }
        }

        /// <summary>
        /// Runs after CheckXML has rewound the stream. For each ExtractorVersion start tag,
        /// ReadVersionInfo consumes its contents and currentVersion keeps the maximum. Example:
        /// versions 1, 3 and 2 give 3. fixedContent gathers fields from every version, not only the
        /// highest.
        /// </summary>
        private void ParseExtractorVersions(Stream extractorVersionHistory)
        {
            CheckXML(extractorVersionHistory);
            XmlTextReader reader = new XmlTextReader(extractorVersionHistory);
            reader.XmlResolver = null;
            if (!ReadHeader(reader)) // check header
            {
                throw new GlobalMetadataStoreException(errorMessage);
            }
            while (reader.Read())
            {
                if ((reader.NodeType == XmlNodeType.Element) && AreNameEqual(reader.Name, versionName))
                {
                    currentVersion = Math.Max(currentVersion, ReadVersionInfo(reader));
                }
            }
        }

        /// <summary>
        /// Advances until a node named ExtractorVersions or the end of the stream, and returns
        /// false only if the end was reached. The reader is left on the root.
        /// </summary>
        private static bool ReadHeader(XmlTextReader reader)
        {
            do
            {
            } while (reader.Read() && !AreNameEqual(reader.Name, headerName));
            return !reader.EOF;
        }

        /// <summary>
        /// Returns the version attribute and, for a non-empty element, reads children up to its end
        /// tag. A FileType start tag sets the current file type and makes sure it has an entry. A
        /// FixedField adds its key to that file type's set. An empty FileType registers the type
        /// with no fields. Throws if the stream ends first.
        /// </summary>
        private int ReadVersionInfo(XmlTextReader reader)
        {
            // An empty ExtractorVersion element has no end tag and no fields.
            bool isEmptyVersion = reader.IsEmptyElement;
            // Emptiness was captured before this call because ReadVersion moves the reader onto
            // the attribute.
            int version = ReadVersion(reader);
            if (isEmptyVersion)
            {
                return version;
            }

            string fileType = null;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Captured before ReadAttribute moves the reader off the element node.
                        bool isEmptyElement = reader.IsEmptyElement;
                        if (AreNameEqual(reader.Name, versionName))
                        {
                            return version;
                        }
                        if (AreNameEqual(reader.Name, fileTypeName))
                        {
                            fileType = ReadAttribute(reader);
                            // A file type that appears again under a later version reuses the same
                            // set, so its fields merge across versions.
                            if (!fixedContent.ContainsKey(fileType))
                            {
                                fixedContent[fileType] = new HashSet<IPropertyKey>();
                            }
                            if (isEmptyElement)
                            {
                                fileType = null;
                            }
                        }
                        else if (AreNameEqual(reader.Name, fixedFieldName))
                        {
                            string fixedName = ReadAttribute(reader);
                            // The name is first resolved as a legacy id; only when that fails does
                            // it become a custom key.
                            IPropertyKey fixedKey = PropertyKeyFactory.TryCreateFromLegacyId(fixedName);
                            if (fixedKey == null)
                            {
                                fixedKey = PropertyKeyFactory.CreateFromCustomKey(fixedName);
                            }
                            // fileType inside
                            fixedContent[fileType].Add(fixedKey);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (AreNameEqual(reader.Name, versionName))
                        {
                            return version;
                        }
                        if (AreNameEqual(reader.Name, fileTypeName))
                        {
                            fileType = null;
                        }
                        break;
                }
            }
            throw new GlobalMetadataStoreException(errorMessage);
        }

        /// <summary>
        /// Convert.ToInt32 throws on non-numeric text or on values outside the int range.
        /// </summary>
        private static int ReadVersion(XmlTextReader reader)
        {
            return Convert.ToInt32(ReadAttribute(reader), 10);
        }

        /// <summary>
        /// Returns the value of the first attribute; the reader is left positioned on that
        /// attribute.
        /// </summary>
        private static string ReadAttribute(XmlTextReader reader)
        {
            reader.MoveToAttribute(0);
            return reader.Value;
        }

        /// <summary>
        /// Selects rows whose ExtractorVersion differs from highestVersion or is null.
        /// highestVersion is an int, so the concatenated clause holds only digits and an optional
        /// sign. The query runs on a connector without a transaction.
        /// </summary>
        private IEnumerable<DBMetadata> GetAllOldMetadata()
        {
            DBMetadata query = new DBMetadata { PKMediaObject = 0, ObjectId = "", Metadata = new byte[] { }, ExtractorVersion = 0 };
            string where = "WHERE ExtractorVersion != " + highestVersion + " OR ExtractorVersion ISNULL";
            IEnumerable<DBMetadata> result = null;
            using (var connector = adapter.BeginActions(BeginActionTypes.None))
            {
                result = adapter.GetAllMetadataWhere(connector, query, where);
            }
            return result;
        }

        /// <summary>
        /// For each row: deserialize it, optionally filter and reserialize, optionally stamp
        /// highestVersion, store it only if something changed, then delete binary files for removed
        /// byte[] keys. A connector is opened lazily and disposed after every 600 stored rows,
        /// which ends that batch. If an exception occurs, finally disposes any open connector with
        /// NeededToCommit false; earlier batches stay as they are.
        /// </summary>
        private void UpdateAllMetadata(IEnumerable<DBMetadata> dbMds, UpdateContent updateContent)
        {
            if ((dbMds == null) || !dbMds.Any())
            {
                return;
            }
            if (updateContent == UpdateContent.None)
            {
                return;
            }
            BeginActionTypes beginType = BeginActionTypes.StartTransaction | BeginActionTypes.CommitResult;
            IDataStorageConnector connector = null;
            try
            {
                int i = 0;
                foreach (var dbMd in dbMds)
                {
                    if (connector == null)
                    {
                        connector = adapter.BeginActions(beginType);
                    }
                    MediaObjectId moId = new MediaObjectId(dbMd.ObjectId);
                    BinaryDataHandler bdHandler = new BinaryDataHandler(basePath, moId, dbMd.PKMediaObject.Value);
                    ObjectMetadata metadata = MetadataConverter.DeserializeMetadata(new MemoryStream(dbMd.Metadata), null, bdHandler);
                    HashSet<IPropertyKey> removeKeys = new HashSet<IPropertyKey>();
                    // A row with no stored version is treated as version 0.
                    int oldExtractorVersion = 0;
                    if (dbMd.ExtractorVersion != null)
                    {
                        oldExtractorVersion = (int)dbMd.ExtractorVersion.Value;
                    }
                    DBMetadata editedData = null;
                    if ((updateContent & UpdateContent.Metadata) != UpdateContent.None)
                    {
                        IObjectMetadata newMetadata = FilterMetadata(metadata, oldExtractorVersion, removeKeys);
                        if (newMetadata != null)
                        {
                            editedData = new DBMetadata
                            {
                                Metadata = MetadataConverter.SerializeMetadata(newMetadata, bdHandler).ToArray()
                            };
                        }
                    }
                    if ((updateContent & UpdateContent.ExtractorVersion) != UpdateContent.None)
                    {
                        // Only rows whose stored version is null or differs from highestVersion
                        // are stamped.
                        if ((dbMd.ExtractorVersion == null) || (dbMd.ExtractorVersion.Value != highestVersion))
                        {
                            if (editedData != null)
                            {
                                editedData.ExtractorVersion = highestVersion;
                                
                            }
                            else
                            {
                                editedData = new DBMetadata
                                {
                                    ExtractorVersion = highestVersion
                                };
                            }
                        }
                    }
                    if (editedData != null)
                    {
                        adapter.StoreMetadata(connector, dbMd.ObjectId, editedData);
                        ++i;
                        if (removeKeys.Any())
                        {
                            bdHandler.RemoveBinaryFiles(removeKeys);
                        }
                    }
                    // i counts stored rows only, so a batch holds 600 changed rows, not 600
                    // visited rows.
                    if (i == 600)
                    {
                        i = 0;
                        IDataStorageConnector dynamicConnector = connector;
                        // commit every 600
                        connector = null;
                        // Cleared before disposing, so the next row opens a fresh connector and
                        // finally never disposes this one a second time.
                        dynamicConnector.Dispose();
                        Thread.Sleep(100);  // to let other threads more probabilities
                    }
                }
                // prevent from commit error
                if (connector != null)
                {
                    // The last partial batch ends here; connector is cleared first so finally does
                    // not dispose it again with commit turned off.
                    IDataStorageConnector dynamicConnector = connector;
                    connector = null;
                    dynamicConnector.Dispose();
                }
            }
            finally
            {
                if (connector != null)
                {
                    // Failure path: the open batch is disposed without committing.
                    connector.NeededToCommit = false;
                    connector.Dispose();
                    connector = null;
                }
            }
        }

        /// <summary>
        /// Returns the result of container.Remove when a value exists and false otherwise. byte[]
        /// values are recorded only when a set is passed in.
        /// </summary>
        private static bool RemoveKey(IPropertyContainer container, IPropertyKey key, HashSet<IPropertyKey> removedBinaryKeys)
        {
            object value = container.TryGetObject(key);
            if (value != null)
            {
                if (removedBinaryKeys != null)
                {
                    if (value.GetType() == typeof(byte[]))
                    {
                        removedBinaryKeys.Add(key);
                    }
                }
                return container.Remove(key);
            }
            return false;
        }

        /// <summary>
        /// The adapter is assigned only after parsing succeeds, so a malformed stream throws before
        /// any database work.
        /// </summary>
        private void Initialize(Stream extractorVersionHistory, IDataStorageAdapter dbAdapter, string dbBasePath)
        {
            ParseExtractorVersions(extractorVersionHistory);

            adapter = dbAdapter;
            this.basePath = dbBasePath;

            InitializeDatabase();
        }

        /// <summary>
        /// If the stored version is below currentVersion, the new history is stored and committed,
        /// and old rows are filtered without a version stamp. If it is above, the stored fixed
        /// content is adopted, and rows are filtered and stamped. If it is equal and nonzero, rows
        /// are filtered and stamped only when fixedContent is non-empty. Example: stored 4, current
        /// 5 gives highestVersion 5 and the history saved as 5. The row update runs after the
        /// transaction closes, and the timer starts only on success.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                GMDSFunctionalImpl.UseGlobalAccessor();
                UpdateContent updateContent = UpdateContent.None;
                IEnumerable<DBMetadata> oldMetadata = null;
                using (var connector = adapter.BeginActions(BeginActionTypes.StartTransaction))
                {
                    DBExtractorVersionHistory dbEvh = new DBExtractorVersionHistory { FixedContent = new byte[] { } };
                    if (adapter.GetExtractorVersionHistory(connector, dbEvh))
                    {
                        this.highestVersion = dbEvh.ExtractorVersion;
                    }
                    // With no stored history, highestVersion stays 0, so any positive
                    // currentVersion takes this branch.
                    if (this.highestVersion < this.currentVersion)
                    {
                        this.highestVersion = this.currentVersion;
                        oldMetadata = GetAllOldMetadata();
                        updateContent = UpdateContent.Metadata;
                        DBExtractorVersionHistory dbEvhNew = new DBExtractorVersionHistory
                        {
                            ExtractorVersion = this.currentVersion,
                            FixedContent = MetadataConverter.SerializeExtractorVersionInfo(fixedContent).ToArray()
                        };
                        adapter.StoreExtractorVersionHistory(connector, dbEvhNew);
                        connector.NeededToCommit = true;
                    }
                    else if (this.highestVersion > this.currentVersion)
                    {
                        // Fixed content is read back from storage so filtering follows the newer
                        // extractor's field list, not the one parsed here.
                        DBExtractorVersionHistory fixedC = new DBExtractorVersionHistory { FixedContent = new byte[] { } };
                        if (adapter.GetExtractorVersionHistory(connector, fixedC))
                        {
                            fixedContent = MetadataConverter.DeserializeExtractorVersionInfo(new MemoryStream(fixedC.FixedContent));
                        }
                        oldMetadata = GetAllOldMetadata();
                        updateContent = UpdateContent.Metadata | UpdateContent.ExtractorVersion;
                    }
                    else if (this.highestVersion != invalidExtractorVersion)
                    {
                        // for the reason of extractor updated, this.highestVersion != 0
                        // for the reason of fixedContent updated, this.fixedContent.Any() == true
                        if (fixedContent.Any())
                        {
                            oldMetadata = GetAllOldMetadata();
                            updateContent = UpdateContent.Metadata | UpdateContent.ExtractorVersion;
                        }
                    }
                }
                if (updateContent != UpdateContent.None)
                {
                    UpdateAllMetadata(oldMetadata, updateContent);
                }
                // The first poll comes 3000 ms after setup and then every 3000 ms.
                this.monitorTimer = new Timer(this.HighestVersionMonitor, null, timeSpan, timeSpan);
            }
            catch
            {
                this.Dispose();
                throw;
            }
            finally
            {
                GMDSFunctionalImpl.ReleaseGlobalAccessor();
            }
        }

        /// <summary>
        /// Waits up to 200 ms for the lock and skips the tick if it cannot get it. Returns once
        /// Dispose has cleared the adapter. When the stored version differs, fixedContent is
        /// replaced before highestVersion is published. Stored rows are not rewritten here.
        /// </summary>
        private void HighestVersionMonitor(object state)
        {
            if (thisLock.WaitOne(200))
            {
                try
                {
                    if (adapter == null)
                    {
                        return;
                    }
                    Thread.CurrentThread.Name = "HighestVersionMonitor Timer";
                    using (var connector = adapter.BeginActions(BeginActionTypes.None))
                    {
                        DBExtractorVersionHistory dbEvh = new DBExtractorVersionHistory();
                        if (adapter.GetExtractorVersionHistory(connector, dbEvh))
                        {
                            if (this.highestVersion != dbEvh.ExtractorVersion)
                            {
                                DBExtractorVersionHistory fixedC = new DBExtractorVersionHistory { FixedContent = new byte[] { } };
                                adapter.GetExtractorVersionHistory(connector, fixedC);
                                fixedContent = MetadataConverter.DeserializeExtractorVersionInfo(new MemoryStream(fixedC.FixedContent));
                                this.highestVersion = dbEvh.ExtractorVersion;
                            }
                        }
                    }
                }
                finally
                {
                    thisLock.ReleaseMutex();
                }
            }
        }

        #endregion

        #region internal property

        /// <summary>
        /// Returns the live dictionary, which the monitor thread may later replace with another
        /// instance.
        /// </summary>
        internal Dictionary<string, HashSet<IPropertyKey>> FixedContent
        {
            get
            {
                return fixedContent;
            }
        }

        internal int CurrentVersion
        {
            get
            {
                return currentVersion;
            }
        }

        #endregion

        #region public property

        /// <summary>
        /// Reports highestVersion, the version shared through storage, not the currentVersion
        /// parsed from this handler's own XML.
        /// </summary>
        public int Version
        {
            get
            {
                return highestVersion;
            }
        }

        #endregion
    }
}
