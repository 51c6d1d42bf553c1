using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Holds the instruction text for the translator and the glossary rules for fixed term
/// translations, loaded together before translating.
/// </summary>
internal sealed record LoadedTranslationKnowledge(
    string PromptText,
    IReadOnlyList<GlossaryRule> Glossary);
