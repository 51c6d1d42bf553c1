/*
 * Serves the host's local data commands by reading each request's payload, calling the settings
 * store, credential vault, knowledge repository, backup repository or worker supervisor, and
 * wrapping the outcome in a result envelope. DispatchAsync is the single entry point: one switch
 * picks the command and a shared set of catch clauses turns cancellation, missing files, bad
 * stored data and bad requests into typed error envelopes. Settings and credential writes that
 * report a real change advance the shared configuration epoch, while reads, verification,
 * knowledge and backup commands leave it alone.
 */
using System.Text.Json;
using Pelrenor.Contracts.Local;
using Pelrenor.Infrastructure.LocalData;

namespace Pelrenor.LocalHost;

/// <summary>
/// The host's own data commands: settings (its revision travels in the envelope's expected
/// revision), provider verification, credentials, knowledge assets and snapshots, and backups of
/// the catalog database. A change of settings or credentials advances the configuration epoch, so
/// the translation worker is initialized again before its next request.
/// </summary>
internal sealed class LocalDataCommandService
{
    private readonly RuntimeSettingsStore _settings;
    private readonly CredentialVault _credentials;
    private readonly KnowledgeRepository _knowledge;
    private readonly LocalBackupRepository _backups;
    /// <summary>
    /// Shared with the translation side; advanced only after a settings write or credential change
    /// that actually took effect.
    /// </summary>
    private readonly RuntimeConfigurationEpoch _epoch;
    /// <summary>
    /// Used here only to verify a provider and model; this class never reinitializes the worker
    /// itself.
    /// </summary>
    private readonly TranslationWorkerSupervisor _worker;

    /// <summary>
    /// Every dependency is required, so a missing one fails at construction rather than on the
    /// first command that needs it.
    /// </summary>
    public LocalDataCommandService(
        RuntimeSettingsStore settings,
        CredentialVault credentials,
        KnowledgeRepository knowledge,
        LocalBackupRepository backups,
        RuntimeConfigurationEpoch epoch,
        TranslationWorkerSupervisor worker)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
        _backups = backups ?? throw new ArgumentNullException(nameof(backups));
        _epoch = epoch ?? throw new ArgumentNullException(nameof(epoch));
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    /// <summary>
    /// Membership is decided by the protocol validator, not by this switch; a command it accepts
    /// but the switch lacks reaches the default case and is reported as an invalid request.
    /// </summary>
    public bool CanHandle(string command) => LocalProtocolValidator.IsDataCommand(command);

    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // The catch clauses below are shared by every case, so any case's exception of a listed
        // type becomes an error envelope instead of escaping.
        try
        {
            switch (request.Command)
            {
                case LocalCommands.GetSettings:
                {
                    // The parsed payload is discarded; the call still runs so that anything Read
                    // throws is reported through the catch clauses like any other malformed
                    // request.
                    LocalRecognitionCommandService.Read<EmptyLocalRequestDto>(request);
                    var snapshot = await _settings.GetAsync(token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new GetSettingsResultDto
                    {
                        Revision = snapshot.Revision,
                        Settings = ToDto(snapshot.Settings),
                        UpdatedAt = snapshot.UpdatedAt
                    });
                }
                case LocalCommands.UpdateSettings:
                {
                    var input = LocalRecognitionCommandService.Read<UpdateSettingsRequestDto>(request);
                    // The expected revision comes from the envelope, not the payload, so a client
                    // must echo the revision it last read.
                    var write = await _settings.UpdateAsync(FromDto(input.Settings), request.ExpectedRevision, token).ConfigureAwait(false);
                    // A conflict returns the store's current revision so the client can re-read
                    // and retry without a separate query.
                    if (write.Status == RuntimeSettingsWriteStatus.RevisionConflict)
                    {
                        return LocalEnvelopeFactory.Error(
                            request,
                            LocalContractErrorCodes.SettingsRevisionConflict,
                            "Settings changed since they were read; read them again before saving.",
                            currentRevision: write.Snapshot.Revision);
                    }

                    // Any status other than Written and RevisionConflict, such as a write that
                    // changed nothing, reports Changed as false and leaves the epoch untouched, so
                    // the worker is not reinitialized needlessly.
                    if (write.Status == RuntimeSettingsWriteStatus.Written)
                    {
                        _epoch.Advance();
                    }

                    return LocalEnvelopeFactory.Result(request, new UpdateSettingsResultDto
                    {
                        Revision = write.Snapshot.Revision,
                        Changed = write.Status == RuntimeSettingsWriteStatus.Written,
                        UpdatedAt = write.Snapshot.UpdatedAt
                    });
                }
                case LocalCommands.VerifyProvider:
                {
                    var input = LocalRecognitionCommandService.Read<VerifyProviderRequestDto>(request);
                    var configured = (await _settings.GetAsync(token).ConfigureAwait(false)).Settings;
                    // Blank or whitespace ids fall back to the saved settings independently, so
                    // sending an empty ProviderId with ModelId "m" verifies the configured
                    // provider with model "m".
                    var providerId = string.IsNullOrWhiteSpace(input.ProviderId) ? configured.ProviderId : input.ProviderId;
                    var modelId = string.IsNullOrWhiteSpace(input.ModelId) ? configured.ModelId : input.ModelId;
                    var verification = await _worker.VerifyAsync(providerId, modelId, token).ConfigureAwait(false);
                    // The resolved ids are echoed back so the caller knows which pair was actually
                    // tested; verification does not save them or advance the epoch.
                    return LocalEnvelopeFactory.Result(request, new VerifyProviderResultDto
                    {
                        ProviderId = providerId,
                        ModelId = modelId,
                        Verified = verification.Verified,
                        ErrorCode = verification.ErrorCode
                    });
                }
                case LocalCommands.SetCredential:
                {
                    var input = LocalRecognitionCommandService.Read<SetCredentialRequestDto>(request);
                    // Set and delete share the Credential helper so that both report state and
                    // advance the epoch the same way.
                    return Credential(request, await _credentials.SetAsync(input.Name, input.Secret, token).ConfigureAwait(false));
                }
                case LocalCommands.DeleteCredential:
                {
                    var input = LocalRecognitionCommandService.Read<CredentialNameRequestDto>(request);
                    return Credential(request, await _credentials.DeleteAsync(input.Name, token).ConfigureAwait(false));
                }
                case LocalCommands.HasCredential:
                {
                    var input = LocalRecognitionCommandService.Read<CredentialNameRequestDto>(request);
                    var presence = await _credentials.HasAsync(input.Name, token).ConfigureAwait(false);
                    // A presence check never mutates, so Changed is fixed at false and the epoch
                    // is not advanced.
                    return LocalEnvelopeFactory.Result(request, new CredentialStateResultDto
                    {
                        Name = presence.Name,
                        Exists = presence.Exists,
                        Revision = presence.Revision,
                        Changed = false
                    });
                }
                case LocalCommands.ImportKnowledge:
                {
                    var input = LocalRecognitionCommandService.Read<ImportKnowledgeRequestDto>(request);
                    // Empty languages are turned into null by Optional; the null-forgiving marks
                    // only silence the nullable warning and do not stop null from being passed on.
                    var imported = await _knowledge.ImportAsync(new KnowledgeImportRequest(
                        input.SourcePath,
                        LocalTranslationContextService.ParseKind(input.Kind),
                        Optional(input.SourceLanguage)!,
                        Optional(input.TargetLanguage)!,
                        input.Domain), token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new ImportKnowledgeResultDto
                    {
                        Asset = ToDto(imported.Asset),
                        Imported = imported.Imported
                    });
                }
                case LocalCommands.ListKnowledge:
                {
                    var input = LocalRecognitionCommandService.Read<ListKnowledgeRequestDto>(request);
                    // A missing kind means no kind filter; the language and domain filters are
                    // passed on exactly as received, without the empty-to-null step used by
                    // import.
                    var assets = await _knowledge.ListAsync(
                        input.Kind is null ? null : LocalTranslationContextService.ParseKind(input.Kind),
                        input.SourceLanguage,
                        input.TargetLanguage,
                        input.Domain,
                        token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new ListKnowledgeResultDto { Assets = assets.Select(ToDto).ToList() });
                }
                case LocalCommands.CreateKnowledgeSnapshot:
                {
                    var input = LocalRecognitionCommandService.Read<CreateKnowledgeSnapshotRequestDto>(request);
                    var snapshot = await _knowledge.CreateSnapshotAsync(input.AssetIds, token).ConfigureAwait(false);
                    // Each snapshot asset carries its content hash and size, letting the caller
                    // identify exactly which content the snapshot fixed.
                    return LocalEnvelopeFactory.Result(request, new CreateKnowledgeSnapshotResultDto
                    {
                        SnapshotId = snapshot.SnapshotId,
                        CreatedAt = snapshot.CreatedAt,
                        Assets = snapshot.Assets.Select(asset => new KnowledgeSnapshotAssetDto
                        {
                            AssetId = asset.AssetId,
                            Kind = LocalTranslationContextService.KindName(asset.Kind),
                            ContentSha256 = asset.ContentSha256,
                            ContentSizeBytes = asset.ContentSizeBytes
                        }).ToList()
                    });
                }
                case LocalCommands.CreateBackup:
                {
                    LocalRecognitionCommandService.Read<EmptyLocalRequestDto>(request);
                    LocalBackup backup;
                    // Any backup failure except cancellation is handled here, so file or data
                    // errors raised while backing up never reach the outer clauses and always come
                    // back as a retryable BackupFailed.
                    try
                    {
                        backup = await _backups.CreateAsync(token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // Only the exception's type name goes to standard error; its message is
                        // not written out or returned to the caller.
                        await Console.Error.WriteLineAsync($"Pelrenor.LocalHost backup failed: {exception.GetType().Name}").ConfigureAwait(false);
                        return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.BackupFailed, "The backup could not be written.", retryable: true);
                    }

                    return LocalEnvelopeFactory.Result(request, new CreateBackupResultDto { Backup = ToDto(backup) });
                }
                case LocalCommands.ListBackups:
                {
                    LocalRecognitionCommandService.Read<EmptyLocalRequestDto>(request);
                    // Unlike creation, listing has no local catch, so its failures go through the
                    // shared clauses below.
                    var backups = await _backups.ListAsync(token).ConfigureAwait(false);
                    return LocalEnvelopeFactory.Result(request, new ListBackupsResultDto { Backups = backups.Select(ToDto).ToList() });
                }
                default:
                    // Thrown as ArgumentException so the last catch clause reports it as
                    // RequestInvalid with this message.
                    throw new ArgumentException("Unknown data command.");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return LocalEnvelopeFactory.Canceled(request);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.KnowledgeNotFound, "The knowledge file, asset or snapshot does not exist.");
        }
        catch (Exception exception) when (exception is LocalDataFormatException or LocalDataIntegrityException)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.LocalDataInvalid, exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.RequestInvalid, exception.Message);
        }
    }

    /// <summary>
    /// A changed credential may be one the worker was initialized with, so it counts as a
    /// configuration change.
    /// </summary>
    private LocalResponseEnvelope Credential(LocalRequestEnvelope request, CredentialMutationResult result)
    {
        // Any status other than Changed, such as deleting a name that was never stored, reports
        // the current state without touching the epoch.
        if (result.Status == CredentialMutationStatus.Changed)
        {
            _epoch.Advance();
        }

        // The same shape answers HasCredential, so callers handle set, delete and presence results
        // alike.
        return LocalEnvelopeFactory.Result(request, new CredentialStateResultDto
        {
            Name = result.Name,
            Exists = result.Exists,
            Revision = result.Revision,
            Changed = result.Status == CredentialMutationStatus.Changed
        });
    }

    /// <summary>
    /// The wire sends an unset language as an empty string; the repository takes null for it.
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Field-for-field copy; a setting added to RuntimeSettings must be added here and in FromDto,
    /// or it is dropped on read or on save.
    /// </summary>
    private static RuntimeSettingsDto ToDto(RuntimeSettings settings) => new()
    {
        ProviderId = settings.ProviderId,
        ModelId = settings.ModelId,
        DefaultSourceLanguage = settings.DefaultSourceLanguage,
        DefaultTargetLanguage = settings.DefaultTargetLanguage,
        DefaultDomain = settings.DefaultDomain,
        RequestTimeoutSeconds = settings.RequestTimeoutSeconds,
        MaxBatchSize = settings.MaxBatchSize,
        DeepSeekThinkingMode = settings.DeepSeekThinkingMode,
        MaxInputTokens = settings.MaxInputTokens,
        MaxOutputTokens = settings.MaxOutputTokens
    };

    /// <summary>
    /// A null settings object throws ArgumentNullException, which DispatchAsync reports as
    /// RequestInvalid.
    /// </summary>
    private static RuntimeSettings FromDto(RuntimeSettingsDto settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new RuntimeSettings(
            settings.ProviderId,
            settings.ModelId,
            settings.DefaultSourceLanguage,
            settings.DefaultTargetLanguage,
            settings.DefaultDomain,
            settings.RequestTimeoutSeconds,
            settings.MaxBatchSize,
            settings.DeepSeekThinkingMode,
            settings.MaxInputTokens,
            settings.MaxOutputTokens);
    }

    /// <summary>
    /// Null languages become empty strings on the way out, the reverse of Optional, so the wire
    /// never carries null for them.
    /// </summary>
    private static KnowledgeAssetDto ToDto(KnowledgeAsset asset) => new()
    {
        AssetId = asset.AssetId,
        Kind = LocalTranslationContextService.KindName(asset.Kind),
        SourceLanguage = asset.SourceLanguage ?? string.Empty,
        TargetLanguage = asset.TargetLanguage ?? string.Empty,
        Domain = asset.Domain,
        ContentSha256 = asset.ContentSha256,
        ContentSizeBytes = asset.ContentSizeBytes,
        OriginalFileName = asset.OriginalFileName,
        ImportedAt = asset.ImportedAt
    };

    /// <summary>
    /// Exposes the schema version, size and hash recorded with each backup so a caller can check a
    /// backup's database before relying on it.
    /// </summary>
    private static LocalBackupDto ToDto(LocalBackup backup) => new()
    {
        BackupId = backup.BackupId,
        StoreSchemaVersion = backup.StoreSchemaVersion,
        DatabaseSizeBytes = backup.DatabaseSizeBytes,
        DatabaseSha256 = backup.DatabaseSha256,
        CreatedAt = backup.CreatedAt
    };
}
