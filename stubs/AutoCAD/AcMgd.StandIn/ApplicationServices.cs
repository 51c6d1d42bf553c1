// Stand-in for Autodesk.AutoCAD.ApplicationServices (+ .Core) of AutoCAD 2026 (25.1): the
// application object, its system variables, the open documents with their events and locks.
// Plain replacement, not Autodesk code.
using System.Collections;
using System.Globalization;
using AcMgd.StandIn;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static Version Version => Core.Application.Version;

        /// <summary>Shows a WPF window beside the host (AutoCAD would parent it to its main window).</summary>
        public static void ShowModelessWindow(System.Windows.Window formToShow) => formToShow.Show();
    }

    public sealed class Document : DisposableWrapper
    {
        private readonly string _name;

        internal Document(Database database, string name)
        {
            Database = database;
            _name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>The drawing's file path, or "DrawingN.dwg" for a drawing never saved.</summary>
        public string Name => string.IsNullOrEmpty(Database.Filename) ? _name : Database.Filename;

        internal int LockCount { get; set; }
        internal Queue<string> PendingInput { get; } = new();
        internal Dictionary<Type, object> CommandObjects { get; } = new();

        public DocumentLock LockDocument() => new(this);

        /// <summary>Queues the string as typed input, run after the current command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            ArgumentNullException.ThrowIfNull(command);
            PendingInput.Enqueue(command);
        }
    }

    public sealed class DocumentLock : DisposableWrapper
    {
        private readonly Document _document;

        internal DocumentLock(Document document)
        {
            _document = document;
            document.LockCount++;
        }

        protected override void Dispose(bool disposing) => _document.LockCount--;
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) => Document = document;
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentDestroyedEventArgs : EventArgs
    {
        internal DocumentDestroyedEventArgs() { }
    }

    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new();
        private Document? _active;
        private int _untitled;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler? DocumentDestroyed;

#nullable disable annotations
        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value is null || ReferenceEquals(value, _active)) return;
                if (!_documents.Contains(value)) throw new Exception(ErrorStatus.InvalidInput);
                _active = value;
                HostApplicationServices.WorkingDatabase = value.Database;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
#nullable restore

        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        /// <summary>Opens a database as a document (a drawing never saved is named DrawingN.dwg) and makes it active.</summary>
        internal Document Add(Database database)
        {
            var name = string.IsNullOrEmpty(database.Filename) ? "Drawing" + ++_untitled + ".dwg" : database.Filename;
            database.DisableUndoRecording(false);
            var document = new Document(database, name);
            _documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!_documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Remove(document);
            if (ReferenceEquals(_active, document))
            {
                _active = null;
                if (_documents.Count > 0) MdiActiveDocument = _documents[^1];
            }
            document.Database.Dispose();
            document.Dispose();
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs());
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["FILEDIA"] = (short)1,
            ["SAVETIME"] = (short)10,
            ["TRUSTEDPATHS"] = string.Empty,
            ["PDFSHXTHRESHOLD"] = (short)90,
            ["PDFSHXBESTFONT"] = (short)1,
        };

        private static readonly HashSet<string> ReadOnly = new(StringComparer.OrdinalIgnoreCase) { "DBMOD" };

        public static DocumentCollection DocumentManager { get; } = new();

        /// <summary>AutoCAD 2026 is release 25.1.</summary>
        public static Version Version { get; } = new(25, 1, 0, 0);

        public static event EventHandler? Idle;

        /// <summary>
        /// Host and drawing variables: DBMOD comes from the active drawing; the others are kept by
        /// the host. An unknown name is InvalidInput, as in AutoCAD.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            var database = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "DBMOD": return database?.DbMod ?? (short)0;
            }
            return Variables.TryGetValue(name, out var value) ? value : throw new Exception(ErrorStatus.InvalidInput, "Unknown system variable: " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReadOnly.Contains(name)) throw new Exception(ErrorStatus.InvalidInput, "Read-only system variable: " + name);
            if (!Variables.TryGetValue(name, out var current)) throw new Exception(ErrorStatus.InvalidInput, "Unknown system variable: " + name);
            try
            {
                Variables[name] = current is string ? Convert.ToString(value, CultureInfo.InvariantCulture)! : Convert.ChangeType(value, current.GetType(), CultureInfo.InvariantCulture);
            }
            catch (System.Exception error) when (error is FormatException or InvalidCastException or OverflowException)
            {
                throw new Exception(ErrorStatus.InvalidInput, "Invalid value for " + name);
            }
        }

        /// <summary>Raised by the host each time it waits for the next command.</summary>
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
