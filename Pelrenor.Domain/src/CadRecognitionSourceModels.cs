/*
 * Immutable records that carry recognized CAD source data: a text style and a positioned text row
 * with its members.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelrenor.Domain;

/// <summary>
/// Record equality compares every field, so two styles match only when all values, fingerprint
/// included, are identical.
/// </summary>
public sealed record CadRecognizedSourceStyle(
    string Handle,
    string Name,
    string FontFile,
    string BigFontFile,
    double XScale,
    double ObliqueAngle,
    bool Vertical,
    string FontDescriptorJson,
    string Fingerprint);

/// <summary>
/// Default record equality compares Members by list reference, not by contents.
/// </summary>
public sealed record CadRecognizedSourceRow(
    string LineId,
    string Text,
    string TextSha256,
    long ContentVersion,
    string ObjectType,
    CadVector3 Position,
    double Height,
    double Width,
    double AngleDegrees,
    IReadOnlyList<CadRecognizedSourceMember> Members,
    DateTimeOffset MembersConfirmedAt);
