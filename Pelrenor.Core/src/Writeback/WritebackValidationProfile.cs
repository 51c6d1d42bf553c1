/*
 * Chooses how strictly writeback is validated: standard, quick-translation safety only, or strict.
 */
using System.IO.Compression;
using System.Reflection;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Writeback;

[Obfuscation(Feature = "renaming", Exclude = true)]
public enum WritebackValidationProfile
{
    Standard,
    QuickTranslationSafetyOnly,
    Strict
}
