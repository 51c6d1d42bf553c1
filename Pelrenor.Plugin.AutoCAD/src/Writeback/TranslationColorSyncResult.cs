namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// Counts from one colour sync pass: recoloured, skipped (source not found) and failed translations.
/// </summary>
internal sealed record TranslationColorSyncResult(int Updated, int Skipped, int Failed);
