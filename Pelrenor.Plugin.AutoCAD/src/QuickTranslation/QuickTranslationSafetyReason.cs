/*
 * Immutable record pairing a code string with a message string.
 */
namespace Pelrenor.Plugin.AutoCAD.QuickTranslation;
sealed record QuickTranslationSafetyReason(string Code,string Message);
