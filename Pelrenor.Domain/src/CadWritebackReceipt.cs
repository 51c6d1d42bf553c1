/*
 * Holds the immutable record of a completed CAD writeback. Create checks the plan hash, drawing
 * identity, instance ID and host version, copies the items once into a read-only collection, and
 * trims the strings before calling the private constructor, so every instance has passed those
 * checks. HasSameFacts compares two receipts field by field and pairs their items by unit ID
 * instead of by position. CompletedCadWritebackOperation bundles a receipt with its plan and a
 * revision that may be null.
 */
namespace Pelrenor.Domain;

public sealed class CadWritebackReceipt
{
    private CadWritebackReceipt(
        OperationId operationId,
        string planHash,
        string drawingIdentity,
        string drawingInstanceId,
        string hostVersion,
        IReadOnlyList<CadWritebackReceiptItem> items,
        DateTimeOffset completedAt)
    {
        OperationId = operationId;
        PlanHash = planHash;
        DrawingIdentity = drawingIdentity;
        DrawingInstanceId = drawingInstanceId;
        HostVersion = hostVersion;
        Items = items;
        CompletedAt = completedAt;
    }

    public OperationId OperationId { get; }

    public string PlanHash { get; }

    public string DrawingIdentity { get; }

    public string DrawingInstanceId { get; }

    public string HostVersion { get; }

    public IReadOnlyList<CadWritebackReceiptItem> Items { get; }

    public DateTimeOffset CompletedAt { get; }

    /// <summary>
    /// Cheap scalar and count comparisons run first, so the dictionary is built only when they all
    /// agree; CompletedAt must match exactly, offset included.
    /// </summary>
    public bool HasSameFacts(CadWritebackReceipt other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (OperationId != other.OperationId ||
            PlanHash != other.PlanHash ||
            DrawingIdentity != other.DrawingIdentity ||
            DrawingInstanceId != other.DrawingInstanceId ||
            HostVersion != other.HostVersion ||
            CompletedAt != other.CompletedAt ||
            Items.Count != other.Items.Count)
        {
            return false;
        }

        // Create guarantees unique unit IDs on both sides, so ToDictionary cannot throw on
        // duplicate keys here; with equal counts and every item found, the two lists match one to
        // one. For example, items [A, B] against [B, A] return true.
        var otherByUnit = other.Items.ToDictionary(static item => item.UnitId);
        // Matched items are compared with the == operator of CadWritebackReceiptItem, so its
        // notion of equality decides the result.
        return Items.All(item => otherByUnit.TryGetValue(item.UnitId, out var otherItem) && item == otherItem);
    }

    public static CadWritebackReceipt Create(
        OperationId operationId,
        string planHash,
        string drawingIdentity,
        string drawingInstanceId,
        string hostVersion,
        IEnumerable<CadWritebackReceiptItem> items,
        DateTimeOffset completedAt)
    {
        // The plan hash is validated and stored untrimmed, unlike the three strings below.
        if (!TranslationUnit.IsLowerSha256(planHash))
            throw new ArgumentException(
                "Receipt plan hash must be lowercase SHA256.",
                nameof(planHash));
        // Length limits apply to the untrimmed input, so surrounding spaces count toward the 256
        // and 128 limits even though they are trimmed off before storage.
        if (string.IsNullOrWhiteSpace(drawingIdentity) ||
            drawingIdentity.Length > 256)
            throw new ArgumentException(
                "Receipt drawing identity is invalid.",
                nameof(drawingIdentity));
        if (string.IsNullOrWhiteSpace(drawingInstanceId) ||
            drawingInstanceId.Length > 128)
            throw new ArgumentException(
                "Receipt drawing instance ID is invalid.",
                nameof(drawingInstanceId));
        if (string.IsNullOrWhiteSpace(hostVersion) ||
            hostVersion.Length > 128)
            throw new ArgumentException(
                "Receipt host version is invalid.",
                nameof(hostVersion));
        ArgumentNullException.ThrowIfNull(items);
        // Enumerating once into an array fixes the item set, so later changes to the caller's
        // sequence cannot alter the receipt.
        var snapshot = items.ToArray();
        // The null test comes first and || short-circuits, so the UnitId projection never touches
        // a null item. Example: unit IDs u1, u2, u1 give 2 distinct against length 3, which
        // throws.
        if (snapshot.Any(static item => item is null) ||
            snapshot.Select(static item => item.UnitId).Distinct().Count() !=
                snapshot.Length)
            throw new ArgumentException(
                "Receipt item unit IDs must be unique.",
                nameof(items));
        // The array is reachable only through the ReadOnlyCollection wrapper, so callers cannot
        // cast Items back and mutate it.
        return new CadWritebackReceipt(
            operationId,
            planHash,
            drawingIdentity.Trim(),
            drawingInstanceId.Trim(),
            hostVersion.Trim(),
            new System.Collections.ObjectModel.ReadOnlyCollection<CadWritebackReceiptItem>(
                snapshot),
            completedAt);
    }
}

public sealed record CompletedCadWritebackOperation(
    CadWritebackPlan Plan,
    CadWritebackReceipt Receipt,
    WorkspaceRevision? ReceiptResultRevision);
