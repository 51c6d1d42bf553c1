/*
 * Turns a knowledge base into a payload of three plain entry arrays and back again, so the
 * glossary, translation memory and correction memory can travel together.
 */
using Pelrenor.Core.Knowledge;

namespace Pelrenor.Core.Translation;

public sealed record TranslationWorkflowKnowledgePayload(
    GlossaryEntry[] GlossaryEntries,
    TranslationMemoryEntry[] TranslationMemoryEntries,
    CorrectionMemoryEntry[] CorrectionMemoryEntries)
{
    public static TranslationWorkflowKnowledgePayload FromKnowledgeBase(TranslationKnowledgeBase knowledgeBase)
    {
        if (knowledgeBase is null)
        {
            throw new ArgumentNullException(nameof(knowledgeBase));
        }

        // ToArray takes a snapshot of each entry collection into its own array.
        return new TranslationWorkflowKnowledgePayload(
            knowledgeBase.Glossary.Entries.ToArray(),
            knowledgeBase.TranslationMemory.Entries.ToArray(),
            knowledgeBase.CorrectionMemory.Entries.ToArray());
    }

    public TranslationKnowledgeBase ToKnowledgeBase()
    {
        // Any null array is swapped for an empty one, so a payload with a missing member still
        // rebuilds an empty store instead of passing null to the constructor.
        return new TranslationKnowledgeBase(
            new Glossary(GlossaryEntries ?? Array.Empty<GlossaryEntry>()),
            new TranslationMemory(TranslationMemoryEntries ?? Array.Empty<TranslationMemoryEntry>()),
            new CorrectionMemory(CorrectionMemoryEntries ?? Array.Empty<CorrectionMemoryEntry>()));
    }
}
