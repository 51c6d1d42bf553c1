/*
 * Tracks which AutoCAD document is active so that an operation can capture a lease and later check
 * that the same drawing is still current. The registry hooks the document manager's activation and
 * destruction events and feeds them, under one lock, into a single tracker. Each Document object
 * gets a random key through a weak table. The tracker raises an epoch on every change of active
 * document, close or invalidation, so a lease taken before such a change stops matching.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Snapshot from Capture that stays valid only while the epoch, active key, drawing identity and
/// per-key instance id all still match.
/// </summary>
internal sealed record CadDocumentOperationLease(
    string DocumentKey,
    string DrawingIdentity,
    string DrawingInstanceId,
    long ActivationEpoch);

internal sealed class CadDocumentOperationTracker
{
    /// <summary>
    /// Maps each document key to a random instance id that lasts from first activation until Close,
    /// so a key closed and later reactivated gets a new id and older leases fail.
    /// </summary>
    private readonly Dictionary<string, string> _instanceIds = new(StringComparer.Ordinal);
    private long _activationEpoch;
    private string? _activeDocumentKey;

    public void Activate(string documentKey)
    {
        if (string.IsNullOrWhiteSpace(documentKey))
        {
            throw new ArgumentException("Document key cannot be empty.", nameof(documentKey));
        }

        // Activating the key that is already active changes nothing, so the epoch stays put and
        // existing leases remain current.
        if (string.Equals(_activeDocumentKey, documentKey, StringComparison.Ordinal))
        {
            return;
        }

        _activeDocumentKey = documentKey;
        _activationEpoch++;
        // Switching back to a known document keeps its instance id, but the epoch has already
        // moved, so leases from before the switch no longer pass IsCurrent.
        if (!_instanceIds.ContainsKey(documentKey))
        {
            _instanceIds.Add(documentKey, "drawing-instance-" + Guid.NewGuid().ToString("N"));
        }
    }

    public void Close(string documentKey)
    {
        if (string.IsNullOrWhiteSpace(documentKey))
        {
            return;
        }

        _instanceIds.Remove(documentKey);
        if (string.Equals(_activeDocumentKey, documentKey, StringComparison.Ordinal))
        {
            _activeDocumentKey = null;
        }

        // The epoch moves even when the closed key was not active, which voids every outstanding
        // lease.
        _activationEpoch++;
    }

    public void InvalidateActive()
    {
        // Instance ids are kept, but Capture throws until the next Activate, and the epoch bump
        // voids existing leases.
        _activeDocumentKey = null;
        _activationEpoch++;
    }

    public CadDocumentOperationLease Capture(string documentKey, string drawingIdentity)
    {
        // Example: after Activate("a") the epoch is 1, Capture("a", d) returns a lease with epoch
        // 1, and Capture("b", d) throws.
        if (!string.Equals(_activeDocumentKey, documentKey, StringComparison.Ordinal) ||
            !_instanceIds.TryGetValue(documentKey, out var instanceId))
        {
            throw new InvalidOperationException("当前 AutoCAD 文档尚未激活到 CAD controller。");
        }

        return new CadDocumentOperationLease(documentKey, drawingIdentity, instanceId, _activationEpoch);
    }

    /// <summary>
    /// A null lease is never current, and the drawing identity must equal the one given at Capture,
    /// compared ordinally.
    /// </summary>
    public bool IsCurrent(CadDocumentOperationLease? lease, string activeDocumentKey, string drawingIdentity)
    {
        return lease is not null &&
               lease.ActivationEpoch == _activationEpoch &&
               string.Equals(_activeDocumentKey, activeDocumentKey, StringComparison.Ordinal) &&
               string.Equals(lease.DocumentKey, activeDocumentKey, StringComparison.Ordinal) &&
               string.Equals(lease.DrawingIdentity, drawingIdentity, StringComparison.Ordinal) &&
               _instanceIds.TryGetValue(activeDocumentKey, out var instanceId) &&
               string.Equals(lease.DrawingInstanceId, instanceId, StringComparison.Ordinal);
    }
}

internal static class CadDocumentControllerRegistry
{
    private static readonly object Gate = new();
    private static readonly ConditionalWeakTable<Document, DocumentKey> DocumentKeys = [];
    private static readonly CadDocumentOperationTracker Tracker = new();
    /// <summary>
    /// Guards against subscribing the event handlers twice.
    /// </summary>
    private static bool _initialized;

    public static void Initialize()
    {
        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }

            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            Application.DocumentManager.DocumentDestroyed += OnDocumentDestroyed;
            _initialized = true;
            // No activation event will report a document that is already active, so the tracker is
            // seeded with it here.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is not null)
            {
                Tracker.Activate(GetKey(document));
            }
        }
    }

    public static void Terminate()
    {
        lock (Gate)
        {
            if (!_initialized)
            {
                return;
            }

            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            Application.DocumentManager.DocumentDestroyed -= OnDocumentDestroyed;
            // Outstanding leases go stale, and a later Capture re-initializes and re-seeds from
            // the active document.
            Tracker.InvalidateActive();
            _initialized = false;
        }
    }

    public static CadDocumentOperationLease Capture(Document? document, string drawingIdentity)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        lock (Gate)
        {
            // The Monitor lock is re-entrant, so taking Gate again inside Initialize on the same
            // thread does not block.
            Initialize();
            var key = GetKey(document);
            // Only the active document is activated here, so capturing any other document throws
            // from Tracker.Capture.
            if (ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document))
            {
                Tracker.Activate(key);
            }

            return Tracker.Capture(key, drawingIdentity);
        }
    }

    public static bool IsCurrent(CadDocumentOperationLease? lease, Document expectedDocument, string drawingIdentity)
    {
        lock (Gate)
        {
            var active = Application.DocumentManager.MdiActiveDocument;
            // Fails as soon as another document is active, even if the lease's own document still
            // exists.
            return active is not null &&
                   ReferenceEquals(active, expectedDocument) &&
                   Tracker.IsCurrent(lease, GetKey(active), drawingIdentity);
        }
    }

    private static void OnDocumentActivated(
        object? sender,
        Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
    {
        if (e.Document is null)
        {
            return;
        }

        lock (Gate)
        {
            Tracker.Activate(GetKey(e.Document));
        }
    }

    private static void OnDocumentDestroyed(
        object? sender,
        Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventArgs e)
    {
        lock (Gate)
        {
            // Destroying any document, not only the active one, clears the active key and bumps
            // the epoch, and the destroyed document's instance id is left in place here.
            Tracker.InvalidateActive();
        }
    }

    private static string GetKey(Document document)
    {
        // The weak table ties each key to the Document object's lifetime, so the same object
        // always yields the same key and a new Document gets a fresh one.
        var key = DocumentKeys.GetValue(
            document,
            static _ => new DocumentKey(Guid.NewGuid().ToString("N")));
        return key.Value;
    }

    private sealed record DocumentKey(string Value);
}
