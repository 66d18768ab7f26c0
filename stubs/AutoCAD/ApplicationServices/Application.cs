// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here).
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The host application: its documents.</summary>
    public static class Application
    {
        private static DocumentCollection _documentManager;

        public static DocumentCollection DocumentManager => _documentManager ??= new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The host application: its documents.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    /// <summary>The open documents; here one, the active one.</summary>
    public partial class DocumentCollection
    {
        internal DocumentCollection()
        {
            MdiActiveDocument = new Document("Drawing1.dwg", new Database(true, false));
        }

        public Document MdiActiveDocument { get; }

#pragma warning disable CS0067 // one document: it is never deactivated and no other is created
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentCreated;
#pragma warning restore CS0067
    }

    /// <summary>A drawing open in the host, with its command line.</summary>
    public partial class Document
    {
        internal Document(string name, Database database)
        {
            Name = name;
            Database = database;
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues the text as typed command input; the host runs it after the current command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            CommandLine.QueueCommandInput(command);
        }
    }

    /// <summary>A lock on a document, released by Dispose.</summary>
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }

        public void Dispose() { }
    }
}
