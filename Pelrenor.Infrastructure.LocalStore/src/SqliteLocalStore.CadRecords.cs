/*
 * Declares private, immutable positional records that hold CAD data inside the store: vectors,
 * bounds, text styles, measurements, layout-fit evidence, protected runs and a writeback operation
 * header. Because they are private, only SqliteLocalStore's own members can build or read them.
 * Their equality is by value, member by member.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    private sealed record StoredCadProtectedRun(string Token, string Kind, string OriginalText);

    private sealed record StoredVector3(double X, double Y, double Z);

    /// <summary>
    /// Nesting two StoredVector3 values means equality compares all six coordinates of Min and Max.
    /// </summary>
    private sealed record StoredBounds3(StoredVector3 Min, StoredVector3 Max);

    private sealed record StoredCadTextStyle(string StyleName, double Height, double WidthFactor, string Color, string Alignment);

    /// <summary>
    /// Width and Height are separate fields. Nothing in this record ties them to the Bounds
    /// extents.
    /// </summary>
    private sealed record StoredCadNativeMeasurement(StoredBounds3 Bounds, int LineCount, double Width, double Height);

    /// <summary>
    /// Record equality compares BoundaryIds by list reference, not by its items. Two instances
    /// holding equal but distinct lists are therefore unequal.
    /// </summary>
    private sealed record StoredCadLayoutFitEvidence(
        string CoordinateSystem,
        StoredBounds3 CandidateBounds,
        string RegionKind,
        StoredBounds3 AvailableBounds,
        double Clearance,
        IReadOnlyList<string> BoundaryIds);

    private sealed partial record StoredCadWritebackOperationHeader(
        OperationId OperationId,
        WorkspaceId WorkspaceId,
        ScopeId ScopeId,
        WorkspaceRevision BaseRevision,
        ScopeOrigin CreatedFrom,
        DateTimeOffset ScopeCreatedAt,
        string DrawingIdentity,
        string DrawingInstanceId,
        string Mode,
        string TargetLanguage,
        string TargetLayer,
        string DeliveryPolicy,
        string PlanHash,
        DateTimeOffset PlannedAt,
        WorkspaceRevision PlanResultRevision,
        DateTimeOffset? ReceiptCompletedAt,
        WorkspaceRevision? ReceiptResultRevision,
        string HostVersion);
}
