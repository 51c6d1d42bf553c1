/*
 * Holds the current version number of the local workflow protocol, which is 1.
 */
using Pelrenor.Core.Diagnostics;

namespace Pelrenor.Core.Translation;

public static class TranslationWorkflowLocalProtocol
{
    public const int CurrentVersion = 1;
}
