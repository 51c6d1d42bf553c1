using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// Draws the included layout candidates as green transient copies over the drawing. Nothing is
/// written: each copy is built in a transaction that is never committed, the same way the native
/// probe measured it, and only its clone is shown.
/// </summary>
internal sealed class CadTransientLayoutPreview : IDisposable
{
    private readonly Document _document;
    private readonly CadDocumentOperationLease _lease;
    private readonly List<Entity> _drawables = new();
    private readonly IntegerCollection _viewports = new();
    private bool _disposed;

    public CadTransientLayoutPreview(Document document, CadDocumentOperationLease lease)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _lease = lease ?? throw new ArgumentNullException(nameof(lease));
    }

    /// <summary>
    /// Replaces the current preview with the given choices and returns how many copies are shown.
    /// Either every choice is shown or none: the first refused copy clears the whole preview.
    /// </summary>
    public int Show(IReadOnlyList<CadLayoutPreviewChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!CadDocumentControllerRegistry.IsCurrent(_lease, _document, CadDrawingIdentity.ComputePathHash(_document.Name)))
            throw new InvalidOperationException("预览文档租约已失效。");
        Clear();
        var copies = CreateCopies(choices);
        var manager = TransientManager.CurrentTransientManager;
        try
        {
            foreach (var copy in copies)
            {
                if (!manager.AddTransient(copy, TransientDrawingMode.DirectShortTerm, 128, _viewports))
                    throw new InvalidOperationException("AutoCAD 未接受版面 preview，已清除本次显示。");
                _drawables.Add(copy);
            }
        }
        catch
        {
            foreach (var copy in copies.Except(_drawables)) copy.Dispose();
            Clear();
            throw;
        }

        _document.Editor.UpdateScreen();
        return _drawables.Count;
    }

    /// <summary>Erases every shown copy; erase errors are ignored so each copy is still disposed.</summary>
    public void Clear()
    {
        if (_drawables.Count == 0) return;
        foreach (var drawable in _drawables)
        {
            try { TransientManager.CurrentTransientManager.EraseTransient(drawable, _viewports); }
            catch { }
            drawable.Dispose();
        }
        _drawables.Clear();
        try { _document.Editor.UpdateScreen(); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        Clear();
        _disposed = true;
    }

    private List<Entity> CreateCopies(IReadOnlyList<CadLayoutPreviewChoice> choices)
    {
        var copies = new List<Entity>(choices.Count);
        try
        {
            var database = _document.Database;
            using var documentLock = _document.LockDocument();
            // Never committed: every clone appended below is rolled back when it is disposed.
            using var transaction = database.TransactionManager.StartTransaction();
            foreach (var choice in choices)
            {
                var set = choice.CandidateSet;
                var candidate = choice.Candidate;
                var source = CadLayoutEvidenceReader.OpenSource(database, transaction, set.SourceHandle);
                if (!CadProtectedContentCodec.TryRestore(set.SourceObjectType, candidate.TargetText, set.ProtectedRuns, out var targetText))
                    throw new InvalidDataException("版面候选的保护内容无效。");
                var clone = source.Clone() as Entity ?? throw new InvalidOperationException("AutoCAD 无法复制 preview 源对象。");
                CadLayoutEntityApplier.Apply(clone, candidate.Strategy, candidate.TextHeight, candidate.WidthFactor, candidate.MTextWidth, targetText);
                var owner = (BlockTableRecord)transaction.GetObject(source.OwnerId, OpenMode.ForWrite);
                owner.AppendEntity(clone);
                transaction.AddNewlyCreatedDBObject(clone, true);
                // Justified DBText reports its final position only once it is in the database.
                if (clone is DBText text) text.AdjustAlignment(database);
                var copy = (Entity)clone.Clone();
                copy.ColorIndex = 3;
                copies.Add(copy);
            }

            return copies;
        }
        catch
        {
            foreach (var copy in copies) copy.Dispose();
            throw;
        }
    }
}
