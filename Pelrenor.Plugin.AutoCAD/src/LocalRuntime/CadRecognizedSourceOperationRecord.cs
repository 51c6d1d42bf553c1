/*
 * Defines the JSON payloads the generator stores in the drawing. An operation record holds one
 * generation's plan, authorization, receipt and source window in the named objects dictionary,
 * while a target marker on each created entity ties it to that generation, its plan row and its
 * receipt. IsBoundTo is the check that handoff and audit use to accept a marker.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.ApplicationServices;
using Pelrenor.Contracts.Local;
using AcRx = Autodesk.AutoCAD.Runtime;
using AcColors = Autodesk.AutoCAD.Colors;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Deserialization rejects unknown members, so all fields here must match what was written.
/// </summary>
internal sealed class CadRecognizedSourceOperationRecord
{
    public string Schema { get; set; } = "pelrenor-recognized-source-operation.v1";
    public RecognizedSourcePlanDto Plan { get; set; } = new();
    public RecognizedSourceGenerationDto Generation { get; set; } = new();
    public RecognizedSourceReceiptDto Receipt { get; set; } = new();
    public CadBounds3Dto SourceWindow { get; set; } = new();
    public string SourceToolSha256 { get; set; } = string.Empty;
}

internal sealed class CadRecognizedSourceTargetMarker
{
    public string Schema { get; set; } = "pelrenor-recognized-source.v1";
    public string GenerationId { get; set; } = string.Empty;
    public string GenerationSha256 { get; set; } = string.Empty;
    public string ReceiptSha256 { get; set; } = string.Empty;
    public string LineId { get; set; } = string.Empty;
    public string TextSha256 { get; set; } = string.Empty;
    public string TargetFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// The generation id and hash, line id and text hash must match, and both stored hashes must be
    /// well formed; the fingerprint is compared only when an expected target is given.
    /// </summary>
    internal bool IsBoundTo(RecognizedSourceGenerationDto generation,
        RecognizedSourcePlanRowDto row, RecognizedSourceTargetDto? expected) =>
        Schema == "pelrenor-recognized-source.v1" &&
        GenerationId == generation.Id && GenerationSha256 == generation.GenerationSha256 &&
        LineId == row.LineId && TextSha256 == row.TextSha256 && IsSha(TargetFingerprint) &&
        IsSha(ReceiptSha256) && (expected is null || TargetFingerprint == expected.TargetFingerprint);
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form TargetFingerprint produces; uppercase
    /// or null fails.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(c =>
        c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
