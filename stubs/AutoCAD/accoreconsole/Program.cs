// Stand-in for AutoCAD 2026's core console (accoreconsole.exe, release 25.1). Not Autodesk software.
//   accoreconsole [/i drawing] [/s script] [/ld plugin.dll]... [/c "input line"]... [/l lang]
// Opens the drawing (a stand-in drawing file, see AcMgd.StandIn/DatabaseServices/DrawingFile.cs) or
// a new one, loads the /ld plug-ins (NETLOAD), then reads commands and prompt answers: the /c lines
// first, then the script, or else the console input. It ends at QUIT or at the end of its input,
// calling each plug-in's IExtensionApplication.Terminate. Host commands: NETLOAD, QUIT,
// -PDFSHXTEXT (PdfShxText.cs); a line starting with "(" is an AutoLISP expression (Lisp.cs).
using System.Text;
using AcMgd.StandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcCoreConsole.StandIn;

/// <summary>
/// Each pass of the command loop raises Idle first, then pushes any text queued on the document's
/// PendingInput ahead of the remaining input, and reads one command or AutoLISP line. Each command
/// runs inside Run, so a failure is printed and the loop goes on until QUIT sets _quit or the input
/// ends.
/// </summary>
internal static class Program
{
    private const string Usage =
        "Usage: accoreconsole [/i drawing] [/s script] [/ld plugin.dll]... [/c \"input line\"]... [/l lang]";

    private static bool _quit;

    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        string? drawing = null;
        string? script = null;
        var modules = new List<string>();
        var lines = new List<string>();
        for (var index = 0; index < args.Length; index++)
        {
            var option = args[index];
            string Value() => index + 1 < args.Length ? args[++index] : throw new ArgumentException("Missing value for " + option);
            try
            {
                switch (option.ToLowerInvariant().Replace('-', '/'))
                {
                    case "/i": drawing = Value(); break;
                    case "/s": script = Value(); break;
                    case "/ld": modules.Add(Value()); break;
                    case "/c": lines.Add(Value()); break;
                    // The /l value is read and ignored in this stub, whereas the real core console
                    // uses it to choose the language.
                    case "/l": Value(); break;
                    case "/?" or "/h" or "/help": Console.WriteLine(Usage); return 0;
                    default: throw new ArgumentException("Unknown option " + option);
                }
            }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message);
                Console.Error.WriteLine(Usage);
                return 1;
            }
        }

        Console.WriteLine("AutoCAD Core Console stand-in, release " + CoreApplication.Version.ToString(2) + " (plain replacement, not Autodesk software)");
        var database = new Database(drawing is null, false);
        if (drawing is not null)
        {
            try
            {
                database.ReadDwgFile(drawing, FileOpenMode.OpenForReadAndAllShare, true, null);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception error)
            {
                Console.Error.WriteLine("Cannot open " + drawing + ": " + error.Message);
                return 1;
            }
        }
        if (script is not null && !File.Exists(script))
        {
            Console.Error.WriteLine("Script not found: " + script);
            return 1;
        }

        RegisterHostCommands();
        var document = CoreApplication.DocumentManager.Add(database);
        Console.WriteLine("Drawing: " + document.Name);
        var readers = script is null ? new[] { Console.In } : new TextReader[] { new StreamReader(script, Encoding.UTF8) };
        HostInput.SetBaseInput(lines, readers, echo: script is not null || lines.Count > 0 || Console.IsInputRedirected);
        foreach (var module in modules) Run(document, () => Netload(module));

        var lisp = new Lisp(document);
        while (!_quit)
        {
            CoreApplication.RaiseIdle();
            if (document.PendingInput.Count > 0)
            {
                var pending = new StringBuilder();
                while (document.PendingInput.TryDequeue(out var text)) pending.Append(text);
                HostInput.PushText(pending.ToString());
            }
            var input = HostInput.ReadCommand("\nCommand: ");
            if (input is null) break;
            if (input is not string word || word.Trim().Length == 0) continue;
            if (word.StartsWith('('))
            {
                Run(document, () => HostInput.Write(Lisp.Format(lisp.Evaluate(word)) + "\n"));
                continue;
            }
            var entry = CommandTable.Find(word);
            if (entry is null)
            {
                HostInput.Write("Unknown command \"" + word.TrimStart('_', '.').ToUpperInvariant() + "\".  Press F1 for help.\n");
                continue;
            }
            Run(document, () => CommandTable.Run(document, entry));
        }

        ExtensionLoader.TerminateAll(error => Console.Error.WriteLine("Terminate failed: " + error));
        CoreApplication.DocumentManager.Close(document);
        return 0;
    }

    /// <summary>Runs one command; its failure is reported and the console goes on, as AutoCAD does.</summary>
    internal static void Run(Document document, Action action)
    {
        try
        {
            action();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception error)
        {
            HostInput.Write("\n; error: " + error.Message + "\n");
        }
        catch (LispError error)
        {
            HostInput.Write("; error: " + error.Message + "\n");
        }
        catch (System.Exception error)
        {
            HostInput.Write("\nUnhandled exception: " + error.GetType().FullName + ": " + error.Message + "\n");
            Console.Error.WriteLine(error);
        }
    }

    private static void RegisterHostCommands()
    {
        CommandTable.Register(new CommandEntry("NETLOAD", CommandFlags.Modal, document =>
        {
            var path = HostInput.ReadLine("\nAssembly file name: ") as string;
            if (!string.IsNullOrWhiteSpace(path)) Netload(path);
        }));
        CommandTable.Register(new CommandEntry("QUIT", CommandFlags.Modal, document =>
        {
            if (Convert.ToInt32(CoreApplication.GetSystemVariable("DBMOD")) != 0)
            {
                var discard = document.Editor.GetKeywords(new PromptKeywordOptions("\nReally want to discard all changes to drawing? [Yes/No] <N>: ", "Yes No") { AllowNone = true });
                if (discard.StringResult != "Yes") return;
            }
            _quit = true;
        }));
        PdfShxText.Register();
    }

    private static void Netload(string path)
    {
        try
        {
            ExtensionLoader.Load(path.Trim().Trim('"'));
        }
        catch (System.Exception error) when (error is not Autodesk.AutoCAD.Runtime.Exception)
        {
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.FileAccessErr,
                "Cannot load assembly. Error details: " + error.GetType().FullName + ": " + error.Message);
        }
    }
}
