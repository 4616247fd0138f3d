// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (accoremgd.dll): the open documents,
// each with its database, editor and events; only what Elnetia calls. A document is made with
// its public constructor here, where AutoCAD would open a drawing.
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class CommandEventArgs(string globalCommandName) : EventArgs
    {
        public string GlobalCommandName { get; } = globalCommandName;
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

        public event CommandEventHandler? CommandEnded;
        public event EventHandler? ViewChanged;

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }

        public DocumentLock LockDocument() => new();

        internal void OnViewChanged() => ViewChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs the [CommandMethod] of that name from the loaded assemblies, then raises CommandEnded.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            string name = command.Trim();
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetCustomAttributes<CommandClassAttribute>())
                .SelectMany(c => c.Type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, name,
                    StringComparison.OrdinalIgnoreCase));
            if (method is null)
            {
                Editor.WriteMessage($"\nUnknown command \"{name}\".");
                return;
            }
            method.Invoke(null, null);
            CommandEnded?.Invoke(this, new CommandEventArgs(name.ToUpperInvariant()));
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
