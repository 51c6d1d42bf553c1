/*
 * Builds shared request data and helpers for host tests. Drawing builds a one-source, one-unit
 * workspace request from a text, and Translate builds a scope over that unit. UseProviderAsync
 * switches the provider and model in settings. Progress records the stage of each reported event.
 */
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// A one-text drawing, as the plug-in's extraction sends it.
/// </summary>
internal static class Samples
{
    /// <summary>
    /// The ⟨F1⟩ token is what makes Drawing attach a protected run.
    /// </summary>
    public const string Text = "楼层 ⟨F1⟩";

    public static readonly string Fingerprint = HostRun.Sha(Text);

    /// <summary>
    /// The source and its unit share the id source-1 and a fingerprint over the same text; a text
    /// without ⟨F1⟩ gets no protected runs on either.
    /// </summary>
    public static CreateWorkspaceRequestDto Drawing(string instance, string text = Text) => new()
    {
        CadDocument = new CadLayoutDocumentDto
        {
            DrawingIdentity = "sample.dwg",
            DrawingInstanceId = instance,
            ExtractedAt = DateTimeOffset.UtcNow,
            Sources =
            [
                new CadSourceSnapshotDto
                {
                    SourceId = "source-1", ObjectHandle = "1A", ObjectType = "DBText", Space = "model", LayoutName = "Model",
                    LayerName = "0", LayerVisible = true, RawText = text, NormalizedText = text, SourceFingerprint = HostRun.Sha(text),
                    Bounds = new CadBounds3Dto { Max = new CadVector3Dto { X = 10, Y = 2 } },
                    Style = new CadTextStyleSnapshotDto { StyleName = "Standard", Height = 2.5, WidthFactor = 1 },
                    ProtectedRuns = text.Contains("⟨F1⟩") ? [new CadProtectedRunDto { Token = "⟨F1⟩", Kind = "mtext_format", OriginalText = "{" }] : [],
                    ExtractedAt = DateTimeOffset.UtcNow
                }
            ]
        },
        Units =
        [
            new WorkspaceUnitSeedDto
            {
                UnitId = "unit-1", SourceId = "source-1", SourceText = text, SourceFingerprint = HostRun.Sha(text),
                ProtectedRuns = text.Contains("⟨F1⟩") ? [new ProtectedRunDto { Token = "⟨F1⟩", Kind = "mtext_format" }] : []
            }
        ]
    };

    /// <summary>
    /// ExplicitUnitIds names unit-1, the only unit Drawing seeds.
    /// </summary>
    public static TranslateScopeRequestDto Translate(string snapshotId = "snapshot_empty") => new()
    {
        ScopeId = "scope-translate",
        CreatedFrom = "selection",
        ExplicitUnitIds = ["unit-1"],
        SourceLanguage = "zh-CN",
        TargetLanguage = "en",
        Domain = "cad",
        KnowledgeSnapshotId = snapshotId
    };

    /// <summary>
    /// The current settings are read first because the update must pass their revision. The result
    /// is then read again so the caller gets the settings and revision as they stand after the
    /// update.
    /// </summary>
    public static async Task<GetSettingsResultDto> UseProviderAsync(LocalClient client, string providerId, string modelId)
    {
        var settings = await client.GetSettingsAsync(CancellationToken.None);
        settings.Settings.ProviderId = providerId;
        settings.Settings.ModelId = modelId;
        await client.UpdateSettingsAsync(settings.Settings, settings.Revision, CancellationToken.None);
        return await client.GetSettingsAsync(CancellationToken.None);
    }

    public sealed class Progress(List<string> stages) : IProgress<LocalProgressEvent>
    {
        public void Report(LocalProgressEvent value)
        {
            // The lock lets Report be called from several threads without corrupting the shared
            // list.
            lock (stages)
            {
                stages.Add(value.Stage);
            }
        }
    }
}
