using System.Reflection;

namespace Pelrenor.Core.Sessions;

/// <summary>
/// Kept from renaming so the member names stay stable wherever they appear as text.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public enum TranslationUnitStatus
{
    Extracted,
    Draft,
    Approved,
    Written,
    Failed,

    // Other names for the states above; declared after them, so text and JSON keep the first name.
    Pending = Extracted,
    Translated = Draft,
    Drafted = Draft,
    NeedsReview = Draft,
    Reviewed = Approved,
    WrittenBack = Written,
    extracted = Extracted,
    translated = Draft,
    reviewed = Approved,
    written = Written,
    failed = Failed
}
