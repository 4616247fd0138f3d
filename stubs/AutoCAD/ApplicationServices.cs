// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (accoremgd.dll): the open documents,
// each with its database, editor and events; only what Elnetia calls. A document is made with
// its public constructor here, where AutoCAD would open a drawing.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class CommandEventArgs : EventArgs
    {
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class DocumentCollectionEventArgs(Document document) : EventArgs
    {
        public Document Document { get; } = document;
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class Document
    {
        public Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        // Runs no commands, so no command ends.
        public event CommandEventHandler? CommandEnded
        {
            add { }
            remove { }
        }

        public event EventHandler? ViewChanged;

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }

        public DocumentLock LockDocument() => new();

        internal void OnViewChanged() => ViewChanged?.Invoke(this, EventArgs.Empty);

        // This stand-in runs no commands: AutoCAD would run the command named in the string.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
        }
    }

    public sealed class DocumentCollection
    {
        private Document? _active;

        public event DocumentCollectionEventHandler? DocumentActivated;

        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                if (value is not null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }
}
