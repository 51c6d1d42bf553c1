// Stand-in for AutoCAD's PDFSHXTEXT / -PDFSHXTEXT (SHX text recognition), not Autodesk software.
// AutoCAD compares the selected geometry with the glyphs of the SHX fonts in its settings and
// replaces what matches with text. The stand-in reads no SHX font files, so no geometry matches a
// glyph: it keeps the settings (fonts to compare, each found as a font file the way AutoCAD finds
// one), takes the selection and converts nothing, as AutoCAD does when no font matches.
//   -PDFSHXTEXT  Select objects or [SEttings]: objects, then Enter
//                SEttings -> [Add/Remove] <eXit>: Add or Remove, font names, Enter, Enter
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcMgd.StandIn;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcCoreConsole.StandIn;

internal static class PdfShxText
{
    private static readonly List<string> Fonts = new();

    internal static void Register() => CommandTable.Register(new CommandEntry("PDFSHXTEXT", CommandFlags.Modal, Run));

    private static void Run(Document document)
    {
        var picked = new List<ObjectId>();
        while (HostInput.ReadWord("\nSelect objects or [SEttings]: ") is { } answer)
        {
            if (answer is SelectionSet set)
            {
                picked.AddRange(set.GetObjectIds());
                continue;
            }

            var word = ((string)answer).Trim();
            if (word.Length == 0) break;
            if (HostInput.CancelWords.Contains(word, StringComparer.OrdinalIgnoreCase)) return;
            if (picked.Count == 0 && string.Equals(word.TrimStart('_'), "SETTINGS", StringComparison.OrdinalIgnoreCase))
            {
                Settings(document);
                return;
            }

            foreach (var part in word.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(part, System.Globalization.NumberStyles.HexNumber, null, out var handle) && document.Database.TryGetObjectId(new Handle(handle), out var id))
                    picked.Add(id);
                else
                    document.Editor.WriteMessage("\n*Invalid selection*: " + part);
            }
        }

        var count = picked.Distinct().Count(id => id.Target is Entity { erased: false });
        document.Editor.WriteMessage("\n" + count + " found\n0 objects converted to text, " + count + " kept as geometry (recognition threshold " +
            CoreApplication.GetSystemVariable("PDFSHXTHRESHOLD") + "%, " + Fonts.Count + " fonts to compare; the stand-in holds no SHX font glyphs).\n");
    }

    /// <summary>Keywords may carry AutoCAD's "_" (global name) prefix.</summary>
    private static void Settings(Document document)
    {
        while (HostInput.ReadWord("\nEnter an option [Add/Remove] <eXit>: ") is string option && option.TrimStart('_').Length > 0)
        {
            var add = string.Equals(option.TrimStart('_'), "ADD", StringComparison.OrdinalIgnoreCase);
            if (!add && !string.Equals(option.TrimStart('_'), "REMOVE", StringComparison.OrdinalIgnoreCase))
            {
                document.Editor.WriteMessage("\nInvalid option keyword.");
                continue;
            }

            while (HostInput.ReadWord("\nEnter an SHX font file name <done>: ") is string font && font.Length > 0)
            {
                var name = Path.GetFileName(HostApplicationServices.Current.FindFile(font, document.Database, FindFileHint.FontFile));
                if (add && !Fonts.Contains(name, StringComparer.OrdinalIgnoreCase)) Fonts.Add(name);
                if (!add) Fonts.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
