/*
 * Test support: RecordingMessenger implements the IPC broadcast by keeping every message in a
 * list, and TestStore composes a store through MEF from the store's assembly in a fresh temporary
 * folder, exporting the database path and messenger, and deletes the folder on dispose. It also
 * offers helpers to build metadata and streams, make patterned byte arrays, query the SQLite file
 * directly and list side files. The assembly attribute turns off parallel test runs, which matters
 * because one test changes a static setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Data.SQLite;
using System.IO;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellemex.Framework.GlobalMetadataStore.Tests
{
    /// <summary>
    /// Keeps each broadcast in order so tests can assert on, and clear, what the store sent.
    /// </summary>
    internal sealed class RecordingMessenger : ISimpleIpc
    {
        public readonly List<SimpleIpcMessage> Messages = new List<SimpleIpcMessage>();

        public void Broadcast(SimpleIpcMessage message)
        {
            // Appends under a lock on the list, so concurrent broadcasts add one at a time.
            lock (Messages)
            {
                Messages.Add(message);
            }
        }
    }

    /// <summary>
    /// A store in a folder of its own, composed through MEF the way the host composes it.
    /// </summary>
    internal sealed class TestStore : IDisposable
    {
        public static readonly IPropertyKey FileType = PropertyKeyFactory.Create(PredefinedPropertyKey.FileType);
        public static readonly IPropertyKey FileSize = PropertyKeyFactory.Create(PredefinedPropertyKey.FileSize);
        public static readonly IPropertyKey FileName = PropertyKeyFactory.Create(PredefinedPropertyKey.FileName);
        public static readonly IPropertyKey StreamNumber = PropertyKeyFactory.Create(PredefinedPropertyKey.OriginalStreamNumber);
        public static readonly IPropertyKey Thumbnail = PropertyKeyFactory.Create(PredefinedPropertyKey.Thumbnail);
        /// <summary>
        /// Rating is a custom key; the others are predefined keys.
        /// </summary>
        public static readonly IPropertyKey Rating = PropertyKeyFactory.CreateFromCustomKey("Rating");
        /// <summary>
        /// UTC times that tests compare with exact equality against stored modification times and
        /// side file write times.
        /// </summary>
        public static readonly DateTime Time1 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime Time2 = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc);

        private CompositionContainer container;

        public TestStore()
        {
            // A new GUID folder per instance keeps tests apart; the database and extension folder
            // live in its db subfolder.
            Folder = Path.Combine(Path.GetTempPath(), "gmds-test-" + Guid.NewGuid().ToString("N"));
            Open();
        }

        public string Folder { get; }
        public string DbPath => Path.Combine(Folder, "db", "gmds.db");
        public string ExtensionFolder => Path.Combine(Folder, "db", "gmds_dbext");
        public RecordingMessenger Messenger { get; private set; }
        public IGlobalMetadataStore Store { get; private set; }

        public void Open()
        {
            // Each open gets a fresh messenger, so messages sent by an earlier store instance are
            // not seen.
            Messenger = new RecordingMessenger();
            container = new CompositionContainer(new AssemblyCatalog(typeof(GlobalMetadataStoreCore).Assembly));
            // The store is resolved from this container, so it receives this database path and the
            // messenger below.
            container.ComposeExportedValue("SmmConfiguration.GmdsDatabasePath", DbPath);
            container.ComposeExportedValue<ISimpleIpc>(Messenger);
            Store = container.GetExportedValue<IGlobalMetadataStore>();
        }

        public void Close()
        {
            // Disposing the container disposes the store it created, which the disposed-store test
            // relies on.
            container.Dispose();
            container = null;
        }

        public void Dispose()
        {
            // Skipped when a test closed the store and did not reopen it.
            if (container != null)
            {
                Close();
            }
            Directory.Delete(Folder, true);
        }

        public IObjectMetadata NewMetadata(DateTime fileTime, string fileType = "jpg")
        {
            var metadata = Store.CreateEmptyObjectMetadata();
            metadata.ExtractionInfo.FileModificationTime = fileTime;
            metadata.GeneralMetadata.SetString(FileType, fileType);
            return metadata;
        }

        public static IPropertyContainer NewStream(int number)
        {
            var stream = new PropertyContainer();
            stream.SetInt32(StreamNumber, number);
            return stream;
        }

        /// <summary>
        /// Byte i is seed + i, wrapping past 255, so length 3 with seed 254 gives 254, 255, 0, and
        /// different seeds or lengths give different arrays.
        /// </summary>
        public static byte[] Bytes(int length, byte seed)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = (byte)(seed + i);
            }
            return bytes;
        }

        /// <summary>
        /// Reads without a modification time through GetMetadataForOfflineFile; with no keys given,
        /// params passes an empty array.
        /// </summary>
        public IObjectMetadata Read(MediaObjectId id, params IPropertyKey[] keys)
        {
            return Store.GetMetadataForOfflineFile(id, keys);
        }

        /// <summary>
        /// Opens its own SQLite connection on the file and returns the first column of the first
        /// row, or null when there is none.
        /// </summary>
        public static object QueryDatabase(string dbPath, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return command.ExecuteScalar();
                }
            }
        }

        public string[] SideFiles()
        {
            // Lists every file under the extension folder, searching all subfolders.
            return Directory.GetFiles(ExtensionFolder, "*", SearchOption.AllDirectories);
        }
    }
}
