// The host's part: composes the store component with MEF, stores one entry per id given on the
// command line, reads each back and prints it.
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Ellemex.Framework.GlobalMetadataStore;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

/// <summary>
/// Writes each broadcast to the console instead of sending it anywhere; it is exported below so
/// that composition has an ISimpleIpc to hand to any part that imports one.
/// </summary>
class ConsoleMessenger : ISimpleIpc
{
    public void Broadcast(SimpleIpcMessage message)
    {
        Console.WriteLine("broadcast: " + message);
    }
}

static class Program
{
    static int Main(string[] args)
    {
        // A database path and at least one id are needed, and exit code 2 marks a usage error.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: <database path> <id>...");
            return 2;
        }

        var catalog = new AssemblyCatalog(typeof(GlobalMetadataStoreCore).Assembly);
        using (var container = new CompositionContainer(catalog))
        {
            container.ComposeExportedValue("SmmConfiguration.GmdsDatabasePath", args[0]);
            container.ComposeExportedValue<ISimpleIpc>(new ConsoleMessenger());
            var store = container.GetExportedValue<IGlobalMetadataStore>();

            var fileType = PropertyKeyFactory.Create(PredefinedPropertyKey.FileType);
            // This one UTC time is stored as the file modification time and passed again as the
            // file change time on read-back, so the two match.
            var fileTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            for (int i = 1; i < args.Length; i++)
            {
                var id = new MediaObjectId(args[i]);
                var metadata = store.CreateEmptyObjectMetadata();
                // The file type is the text after the last dot, so "photo.jpg" gives "jpg"; with
                // no dot, LastIndexOf gives -1 and the whole id is kept, so "notes" stays "notes".
                metadata.GeneralMetadata.SetString(fileType, args[i].Substring(args[i].LastIndexOf('.') + 1));
                metadata.ExtractionInfo.FileModificationTime = fileTime;
                store.Store(id, metadata);

                Console.WriteLine(id + ":");
                Console.WriteLine(store.GetMetadata(id, fileTime, new[] { fileType }));
            }
            Console.WriteLine("LastChangeIndex: " + store.LastChangeIndex);
        }
        return 0;
    }
}
