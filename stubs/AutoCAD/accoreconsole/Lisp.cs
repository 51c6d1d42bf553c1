// Stand-in for the AutoLISP of AutoCAD 2026's core console: enough of it for the scripts that
// drive the console (setq, getvar, setvar, getenv, strcat, command).
// Not Autodesk software.
using System.Globalization;
using System.Text;
using AcMgd.StandIn;
using Autodesk.AutoCAD.ApplicationServices;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcCoreConsole.StandIn;

/// <summary>
/// Only setq is handled as a special form; every other head has its arguments evaluated and goes to
/// Call, which knows six functions, and any other name raises the "no function definition" error
/// that AutoLISP gives.
/// </summary>
internal sealed class Lisp(Document document)
{
    private readonly Dictionary<string, object?> _symbols = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Symbol(string Name);

    public object? Evaluate(string text)
    {
        var position = 0;
        object? result = null;
        while (SkipSpace(text, ref position) < text.Length) result = Eval(Read(text, ref position));
        return result;
    }

    /// <summary>A value as the console echoes it: strings quoted, nil for nothing.</summary>
    public static string Format(object? value) => value switch
    {
        null => "nil",
        true => "T",
        string text => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        double number => number.ToString("0.0#####", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        List<object?> list => "(" + string.Join(" ", list.Select(Format)) + ")",
        Symbol symbol => symbol.Name.ToUpperInvariant(),
        _ => value.ToString() ?? "nil",
    };

    private object? Eval(object? form)
    {
        switch (form)
        {
            case Symbol { Name: var name } when name.Equals("nil", StringComparison.OrdinalIgnoreCase): return null;
            case Symbol { Name: var name } when name.Equals("T", StringComparison.OrdinalIgnoreCase): return true;
            case Symbol symbol: return _symbols.GetValueOrDefault(symbol.Name);
            case List<object?> { Count: 0 }: return null;
            case List<object?> list:
                var head = list[0] as Symbol ?? throw new LispError("bad function: " + Format(list[0]));
                var args = list.Skip(1).ToList();
                switch (head.Name.ToLowerInvariant())
                {
                    case "setq":
                        object? value = null;
                        for (var index = 0; index + 1 < args.Count; index += 2)
                            _symbols[(args[index] as Symbol ?? throw new LispError("bad argument type: symbolp")).Name] = value = Eval(args[index + 1]);
                        return value;
                }
                return Call(head.Name, args.Select(Eval).ToList());
            default:
                return form;
        }
    }

    private object? Call(string name, List<object?> args)
    {
        switch (name.ToLowerInvariant())
        {
            case "getvar":
                try { return Normalize(CoreApplication.GetSystemVariable(Text(args, 0))); }
                catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
            case "setvar":
                CoreApplication.SetSystemVariable(Text(args, 0), args.ElementAtOrDefault(1) ?? throw new LispError("bad argument type: nil"));
                return args[1];
            case "getenv":
                return Environment.GetEnvironmentVariable(Text(args, 0));
            case "strcat":
                return string.Concat(args.Select((_, index) => Text(args, index)));
            case "command":
                return Command(args);
            default:
                throw new LispError("no function definition: " + name.ToUpperInvariant());
        }
    }

    /// <summary>(command "name" answer ...): runs the command with the answers to its prompts; nil or "" is Enter.</summary>
    private object? Command(List<object?> args)
    {
        if (args.Count == 0) return null;
        var name = Text(args, 0);
        var entry = CommandTable.Find(name);
        if (entry is null)
        {
            HostInput.Write("Unknown command \"" + name.TrimStart('_', '.').ToUpperInvariant() + "\".\n");
            return null;
        }
        var answers = args.Skip(1).Select(value => value switch
        {
            null => string.Empty,
            string text => text,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => (object?)Format(value),
        });
        using (HostInput.PushArguments(answers)) CommandTable.Run(document, entry);
        return null;
    }

    private static object? Normalize(object value) => value is short number ? (int)number : value;

    private static string Text(List<object?> args, int index)
        => args.ElementAtOrDefault(index) as string ?? throw new LispError("bad argument type: stringp " + Format(args.ElementAtOrDefault(index)));

    private static int SkipSpace(string text, ref int position)
    {
        while (position < text.Length)
        {
            // A semicolon always starts a comment that runs to the end of the line, so AutoLISP's
            // inline ;| ... |; comment ends at the line's end and not at |;.
            if (char.IsWhiteSpace(text[position])) position++;
            else if (text[position] == ';') while (position < text.Length && text[position] != '\n') position++;
            else break;
        }
        return position;
    }

    private static object? Read(string text, ref int position)
    {
        SkipSpace(text, ref position);
        if (position >= text.Length) throw new LispError("malformed list on input");
        var c = text[position];
        if (c == '(')
        {
            position++;
            var list = new List<object?>();
            while (SkipSpace(text, ref position) < text.Length && text[position] != ')') list.Add(Read(text, ref position));
            if (position >= text.Length) throw new LispError("malformed list on input");
            position++;
            return list;
        }
        if (c == ')') throw new LispError("extra right paren on input");
        if (c == '"')
        {
            var builder = new StringBuilder();
            for (position++; position < text.Length && text[position] != '"'; position++)
            {
                if (text[position] == '\\' && position + 1 < text.Length)
                {
                    position++;
                    // An escape other than n, t, e or r gives the escaped character itself, so an
                    // octal \nnn code, which AutoLISP turns into one character, reads as its
                    // digits.
                    builder.Append(text[position] switch { 'n' => '\n', 't' => '\t', 'e' => '\u001b', 'r' => '\r', var other => other });
                }
                else builder.Append(text[position]);
            }
            position++;
            return builder.ToString();
        }
        // The quote mark is not a delimiter and no quote form is read, so 'x becomes the symbol
        // named 'x, while AutoLISP reads it as (quote x).
        var start = position;
        while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('(' or ')' or '"')) position++;
        var atom = text[start..position];
        if (int.TryParse(atom, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
        if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return real;
        return new Symbol(atom);
    }
}

internal sealed class LispError(string message) : Exception(message);
