// Stand-in for the AutoCAD host machinery behind the managed API: where prompts get their answers
// (the host's input: command line, script or console, as AutoCAD scripts feed them: a space or a
// line end ends a word), the command table ([CommandMethod] commands and the host's own), and
// NETLOAD (loading a plug-in assembly and its IExtensionApplication). Used by the Editor and by the
// accoreconsole stand-in. Plain replacement, not Autodesk code.
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace AcMgd.StandIn;

/// <summary>The answers to prompts: a stack of sources, the host's base input at the bottom.</summary>
internal static class HostInput
{
    /// <summary>Answer that cancels the prompt (AutoCAD scripts write it as *Cancel*).</summary>
    internal static readonly string[] CancelWords = ["*Cancel*"];

    private static readonly List<Frame> Frames = new();

    static HostInput() => Frames.Add(new LineFrame(new[] { Console.In }, echo: Console.IsInputRedirected, fallThrough: false));

    internal static TextWriter Output { get; set; } = Console.Out;

    /// <summary>Replaces the base input: the given lines first, then each reader in turn.</summary>
    internal static void SetBaseInput(IEnumerable<string> lines, IEnumerable<TextReader> readers, bool echo)
    {
        Frames.Clear();
        Frames.Add(new LineFrame(new[] { new StringReader(string.Join("\n", lines)) }.Concat(readers), echo, fallThrough: false));
    }

    /// <summary>Input read before the frames below it; when it runs out, reading goes on below.</summary>
    internal static void PushText(string text) => Frames.Add(new LineFrame(new[] { new StringReader(text) }, echo: true, fallThrough: true));

    /// <summary>Answers for one command run through Editor.Command: reading stops (cancels) when they run out.</summary>
    internal static IDisposable PushArguments(IEnumerable<object?> items)
    {
        var frame = new ArgumentFrame(items);
        Frames.Add(frame);
        return new Pop(frame);
    }

    internal static void Write(string text)
    {
        Output.Write(text);
        Output.Flush();
    }

    /// <summary>The next word (or object handed to Editor.Command); "" is Enter; null when the input is exhausted.</summary>
    internal static object? ReadWord(string prompt) => Read(prompt, wholeLine: false);

    /// <summary>The rest of the current line (for prompts that accept spaces).</summary>
    internal static object? ReadLine(string prompt) => Read(prompt, wholeLine: true);

    /// <summary>
    /// Input at the command prompt: a word, or a whole AutoLISP expression when the input there
    /// starts with "(" (read on over line ends until its parentheses close).
    /// </summary>
    internal static object? ReadCommand(string prompt)
    {
        Write(prompt);
        while (Frames.Count > 0)
        {
            var frame = Frames[^1];
            if (frame is LineFrame lines && lines.TryReadExpression(out var expression))
            {
                if (frame.Echo) Write(expression + "\n");
                return expression;
            }
            if (frame.TryRead(false, out var item))
            {
                if (frame.Echo) Write(Echo(item));
                return item;
            }
            if (!frame.FallThrough) break;
            Frames.RemoveAt(Frames.Count - 1);
        }
        return null;
    }

    private static object? Read(string prompt, bool wholeLine)
    {
        Write(prompt);
        while (Frames.Count > 0)
        {
            var frame = Frames[^1];
            if (frame.TryRead(wholeLine, out var item))
            {
                if (frame.Echo) Write(Echo(item));
                return item;
            }
            if (!frame.FallThrough) break;
            Frames.RemoveAt(Frames.Count - 1);
        }
        return null;
    }

    private static string Echo(object? item) => (item as string ?? (item is null ? string.Empty : "<" + item.GetType().Name + ">")) + "\n";

    private abstract class Frame(bool echo, bool fallThrough)
    {
        internal bool Echo { get; } = echo;
        internal bool FallThrough { get; } = fallThrough;
        internal abstract bool TryRead(bool wholeLine, out object? item);
    }

    private sealed class ArgumentFrame(IEnumerable<object?> items) : Frame(true, false)
    {
        private readonly Queue<object?> _items = new(items);

        internal override bool TryRead(bool wholeLine, out object? item)
        {
            item = _items.Count > 0 ? _items.Dequeue() ?? string.Empty : null;
            return item is not null;
        }
    }

    private sealed class LineFrame(IEnumerable<TextReader> readers, bool echo, bool fallThrough) : Frame(echo, fallThrough)
    {
        private readonly Queue<TextReader> _readers = new(readers);
        private string? _rest;

        internal override bool TryRead(bool wholeLine, out object? item)
        {
            item = null;
            if (_rest is null)
            {
                var line = NextLine();
                if (line is null) return false;
                _rest = line;
                if (line.Trim().Length == 0)
                {
                    _rest = null;
                    item = string.Empty;
                    return true;
                }
            }
            if (wholeLine)
            {
                item = _rest.Trim();
                _rest = null;
                return true;
            }
            var (word, rest) = Split(_rest);
            _rest = rest.Trim().Length == 0 ? null : rest;
            item = word;
            return true;
        }

        internal bool HasMore()
        {
            if (_rest is not null) return true;
            var line = NextLine();
            if (line is null) return false;
            _rest = line;
            return true;
        }

        internal bool TryReadExpression(out string expression)
        {
            expression = string.Empty;
            if (!HasMore() || !_rest!.TrimStart().StartsWith('(')) return false;
            var text = new StringBuilder();
            var line = _rest.TrimStart();
            var depth = 0;
            var inString = false;
            while (true)
            {
                for (var index = 0; index < line.Length; index++)
                {
                    var c = line[index];
                    text.Append(c);
                    if (inString)
                    {
                        if (c == '\\' && index + 1 < line.Length) text.Append(line[++index]);
                        else if (c == '"') inString = false;
                        continue;
                    }
                    if (c == '"') inString = true;
                    else if (c == '(') depth++;
                    else if (c == ')' && --depth == 0)
                    {
                        var remainder = line[(index + 1)..];
                        _rest = remainder.Trim().Length == 0 ? null : remainder;
                        expression = text.ToString();
                        return true;
                    }
                }
                var next = NextLine();
                if (next is null)
                {
                    _rest = null;
                    expression = text.ToString();
                    return true;
                }
                text.Append('\n');
                line = next;
            }
        }

        private string? NextLine()
        {
            while (_readers.Count > 0)
            {
                var line = _readers.Peek().ReadLine();
                if (line is not null) return line.TrimEnd('\r');
                _readers.Dequeue();
            }
            return null;
        }

        /// <summary>One word: up to the next space, or a "quoted string" taken whole.</summary>
        private static (string Word, string Remainder) Split(string text)
        {
            var start = 0;
            while (start < text.Length && text[start] == ' ') start++;
            if (start < text.Length && text[start] == '"')
            {
                var close = text.IndexOf('"', start + 1);
                if (close > start) return (text[(start + 1)..close], text[(close + 1)..]);
            }
            var end = text.IndexOf(' ', start);
            return end < 0 ? (text[start..], string.Empty) : (text[start..end], text[(end + 1)..]);
        }
    }

    private sealed class Pop(Frame frame) : IDisposable
    {
        public void Dispose() => Frames.Remove(frame);
    }
}

/// <summary>A command the host knows: a plug-in's [CommandMethod] or one of the host's own.</summary>
internal sealed record CommandEntry(string GlobalName, CommandFlags Flags, Action<Document> Run);

internal static class CommandTable
{
    private static readonly Dictionary<string, CommandEntry> Commands = new(StringComparer.OrdinalIgnoreCase);

    internal static void Register(CommandEntry entry) => Commands[entry.GlobalName] = entry;

    /// <summary>"_" (global name) and "." (built-in) prefixes are dropped; "-NAME" falls back to NAME.</summary>
    internal static CommandEntry? Find(string name)
    {
        var key = name.Trim().TrimStart('_', '.');
        if (Commands.TryGetValue(key, out var entry)) return entry;
        return key.StartsWith('-') && Commands.TryGetValue(key.TrimStart('-'), out entry) ? entry : null;
    }

    /// <summary>Runs a command in the document; the pick-first set survives only into UsePickSet commands.</summary>
    internal static void Run(Document document, CommandEntry entry)
    {
        if ((entry.Flags & CommandFlags.UsePickSet) == 0) document.Editor.ClearImpliedSelection();
        using (document.LockDocument()) entry.Run(document);
    }
}

/// <summary>NETLOAD: loads a plug-in assembly, starts its IExtensionApplication and registers its commands.</summary>
internal static class ExtensionLoader
{
    private static readonly List<(Assembly Assembly, IExtensionApplication? Application)> Loaded = new();

    internal static Assembly Load(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.FileNotFound, "Cannot load assembly: " + fullPath);
        var assembly = Assembly.LoadFrom(fullPath);
        if (Loaded.Any(item => item.Assembly == assembly)) return assembly;
        var types = LoadableTypes(assembly);
        foreach (var type in types)
            foreach (var method in CommandMethods(type))
                foreach (var command in method.GetCustomAttributes<CommandMethodAttribute>())
                    CommandTable.Register(new CommandEntry(command.GlobalName, command.Flags, document => Invoke(document, method)));
        var applicationType = types.FirstOrDefault(type => typeof(IExtensionApplication).IsAssignableFrom(type) && type is { IsAbstract: false, IsInterface: false });
        var application = applicationType is null ? null : (IExtensionApplication)Activator.CreateInstance(applicationType, nonPublic: true)!;
        Loaded.Add((assembly, application));
        application?.Initialize();
        return assembly;
    }

    /// <summary>Calls Terminate on every loaded application, last loaded first.</summary>
    internal static void TerminateAll(Action<System.Exception> report)
    {
        for (var index = Loaded.Count - 1; index >= 0; index--)
        {
            try { Loaded[index].Application?.Terminate(); }
            catch (System.Exception error) { report(error); }
        }
        Loaded.Clear();
    }

    private static void Invoke(Document document, MethodInfo method)
    {
        object? target = null;
        if (!method.IsStatic && !document.CommandObjects.TryGetValue(method.DeclaringType!, out target))
        {
            target = Activator.CreateInstance(method.DeclaringType!, nonPublic: true);
            document.CommandObjects[method.DeclaringType!] = target!;
        }
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException error) when (error.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
        }
    }

    private static IEnumerable<MethodInfo> CommandMethods(Type type)
    {
        try { return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
        catch (System.Exception) { return []; }
    }

    /// <summary>The assembly's types; types that cannot load here (e.g. WPF windows without the desktop runtime) are skipped.</summary>
    private static IReadOnlyList<Type> LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException error) { return error.Types.Where(type => type is not null).ToList()!; }
    }
}
