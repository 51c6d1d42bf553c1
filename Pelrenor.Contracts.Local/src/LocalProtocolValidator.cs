/*
 * Sorts every wire command into fixed, case-sensitive groups and decides whether one request frame
 * may be routed. The group predicates are built from the sets, and IsRecognitionCommand joins
 * seven of them into one test. TryValidateRequest runs its checks one after another and stops at
 * the first failure. It calls IsKnownCommand, then IsScopeAllowed, which uses the same predicates
 * and the data-scope table. IsIdentity applies one rule to frame identities and to scope ids, and
 * Fail fills both out values in one step.
 */
using System.Text.Json;

namespace Pelrenor.Contracts.Local;

/// <summary>
/// The command groups the host routes by, and the checks every request frame must pass before it
/// is routed. The 31 recognition commands split into text correction, source generation, source
/// preview, source plan, run, capture and the plain review group; list_recognition_capture_artifacts
/// belongs to the review group, not to capture, and cancel_operation is no recognition command.
/// </summary>
public static class LocalProtocolValidator
{
    /// <summary>
    /// The limit is counted in UTF-16 code units, since IsIdentity compares it with string.Length.
    /// </summary>
    private const int MaxIdentityLength = 128;

    /// <summary>
    /// With the ordinal comparer, matching is exact and case-sensitive, so a command sent as
    /// "Correct_Recognition_Text" is unknown.
    /// </summary>
    private static readonly HashSet<string> TextCorrectionCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.CorrectRecognitionText,
        LocalCommands.GetRecognitionTextCorrection,
        LocalCommands.ApplyRecognitionTextCorrection
    };

    private static readonly HashSet<string> SourceGenerationCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.PrepareRecognizedSourceGeneration,
        LocalCommands.GetRecognizedSourceGeneration,
        LocalCommands.ListRecognizedSourceGenerations,
        LocalCommands.RecordRecognizedSourceReceipt,
        LocalCommands.AuditRecognizedSourceTargets
    };

    private static readonly HashSet<string> SourcePreviewCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.SubmitRecognizedSourcePreview,
        LocalCommands.GetRecognizedSourcePreview,
        LocalCommands.AdoptRecognizedSourcePreview
    };

    private static readonly HashSet<string> SourcePlanCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.BuildRecognizedSourcePlan,
        LocalCommands.GetRecognizedSourcePlan,
        LocalCommands.ListRecognizedSourcePlans
    };

    private static readonly HashSet<string> RunCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.RunRecognition,
        LocalCommands.GetRecognitionRun,
        LocalCommands.ListRecognitionRuns,
        LocalCommands.ReadRecognitionRunArtifact
    };

    private static readonly HashSet<string> CaptureCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.BeginRecognitionCaptureUpload,
        LocalCommands.AppendRecognitionCaptureUpload,
        LocalCommands.CompleteRecognitionCaptureUpload,
        LocalCommands.AbortRecognitionCaptureUpload,
        LocalCommands.GetRecognitionCaptureArtifact,
        LocalCommands.ReadRecognitionCaptureArtifact
    };

    /// <summary>
    /// list_recognition_documents sits in this group, but IsScopeAllowed gives it a global scope
    /// rule ahead of the recognition scope rule.
    /// </summary>
    private static readonly HashSet<string> ReviewCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.ListRecognitionDocuments,
        LocalCommands.ListRecognitionCaptureArtifacts,
        LocalCommands.CreateRecognitionDocument,
        LocalCommands.GetRecognitionDocument,
        LocalCommands.PutRecognitionReview,
        LocalCommands.GetRecognitionReview,
        LocalCommands.UpdateRecognitionReview
    };

    /// <summary>
    /// Workspace-scoped commands; get_operation_status reads the ledger of a workspace.
    /// </summary>
    private static readonly HashSet<string> WorkspaceCommands = new(StringComparer.Ordinal)
    {
        LocalCommands.AttachCadScope,
        LocalCommands.CreateWorkspace,
        LocalCommands.GetWorkspace,
        LocalCommands.ApplyCandidate,
        LocalCommands.SetReviewDecision,
        LocalCommands.SetProtection,
        LocalCommands.TranslateScope,
        LocalCommands.AnalyzeCadGrouping,
        LocalCommands.BuildCadLayoutCandidates,
        LocalCommands.EvaluateCadLayout,
        LocalCommands.BuildCadWritebackPlan,
        LocalCommands.RecordCadWritebackReceipt,
        LocalCommands.GetCadWritebackOperations,
        LocalCommands.GetOperationStatus
    };

    /// <summary>
    /// Data commands and the logical global scope each one must arrive in.
    /// </summary>
    private static readonly Dictionary<string, string> DataCommandScopes = new(StringComparer.Ordinal)
    {
        [LocalCommands.GetSettings] = LocalLogicalScopes.Settings,
        [LocalCommands.UpdateSettings] = LocalLogicalScopes.Settings,
        [LocalCommands.VerifyProvider] = LocalLogicalScopes.Settings,
        [LocalCommands.SetCredential] = LocalLogicalScopes.Credentials,
        [LocalCommands.DeleteCredential] = LocalLogicalScopes.Credentials,
        [LocalCommands.HasCredential] = LocalLogicalScopes.Credentials,
        [LocalCommands.ImportKnowledge] = LocalLogicalScopes.Knowledge,
        [LocalCommands.ListKnowledge] = LocalLogicalScopes.Knowledge,
        [LocalCommands.CreateKnowledgeSnapshot] = LocalLogicalScopes.Knowledge,
        [LocalCommands.CreateBackup] = LocalLogicalScopes.Backups,
        [LocalCommands.ListBackups] = LocalLogicalScopes.Backups
    };

    /// <summary>
    /// Like every group predicate here, a null command gives false rather than an exception.
    /// </summary>
    public static bool IsRecognitionTextCorrectionCommand(string? command) => Contains(TextCorrectionCommands, command);

    public static bool IsRecognizedSourceGenerationCommand(string? command) => Contains(SourceGenerationCommands, command);

    public static bool IsRecognizedSourcePreviewCommand(string? command) => Contains(SourcePreviewCommands, command);

    public static bool IsRecognizedSourcePlanCommand(string? command) => Contains(SourcePlanCommands, command);

    public static bool IsRecognitionRunCommand(string? command) => Contains(RunCommands, command);

    public static bool IsRecognitionCaptureCommand(string? command) => Contains(CaptureCommands, command);

    /// <summary>
    /// The review set has no public predicate of its own, so it is reached only through this union.
    /// </summary>
    public static bool IsRecognitionCommand(string? command) =>
        IsRecognitionTextCorrectionCommand(command) ||
        IsRecognizedSourceGenerationCommand(command) ||
        IsRecognizedSourcePreviewCommand(command) ||
        IsRecognizedSourcePlanCommand(command) ||
        IsRecognitionRunCommand(command) ||
        IsRecognitionCaptureCommand(command) ||
        Contains(ReviewCommands, command);

    public static bool IsWorkspaceCommand(string? command) => Contains(WorkspaceCommands, command);

    /// <summary>
    /// The null check comes first because Dictionary.ContainsKey throws on a null key.
    /// </summary>
    public static bool IsDataCommand(string? command) => command is not null && DataCommandScopes.ContainsKey(command);

    /// <summary>
    /// hello and cancel_operation belong to no set, so they are matched by name here; a null
    /// command matches nothing and gives false.
    /// </summary>
    public static bool IsKnownCommand(string? command) =>
        command is LocalCommands.Hello or LocalCommands.CancelOperation ||
        IsRecognitionCommand(command) || IsWorkspaceCommand(command) || IsDataCommand(command);

    /// <summary>
    /// Checks one request frame in a fixed order: protocol and version, kind, identities, command,
    /// scope, revision, payload. The first failure gives the error code and a message for the
    /// reply. The scope must fit the command: hello in the system scope; list_recognition_documents
    /// in the global recognition_catalog scope; every other recognition command in a recognition
    /// scope; data commands in their logical global scope; workspace commands in a workspace
    /// scope; cancel_operation in any well-formed scope.
    /// </summary>
    public static bool TryValidateRequest(LocalRequestEnvelope? request, out string errorCode, out string message)
    {
        // The out values must be set before any return; a frame that passes leaves both as empty
        // strings.
        errorCode = string.Empty;
        message = string.Empty;
        if (request is null)
            return Fail(LocalContractErrorCodes.InvalidFrame, "Request frame is empty.", out errorCode, out message);
        // Only the exact version passes; older and newer versions are refused alike.
        if (!string.Equals(request.Protocol, LocalProtocol.Name, StringComparison.Ordinal) || request.ProtocolVersion != LocalProtocol.Version)
            return Fail(LocalContractErrorCodes.VersionUnsupported, "Protocol name or version is not supported.", out errorCode, out message);
        if (!string.Equals(request.Kind, LocalEnvelopeKinds.Request, StringComparison.Ordinal))
            return Fail(LocalContractErrorCodes.KindInvalid, "Only request frames may be sent to the host.", out errorCode, out message);
        // One failing identity is enough, and all three give the same code and message.
        if (!IsIdentity(request.RequestId) || !IsIdentity(request.OperationId) || !IsIdentity(request.ClientInstanceId))
            return Fail(LocalContractErrorCodes.IdentityMissing, "Request, operation or client identity is missing or malformed.", out errorCode, out message);
        // Checking the command before the scope means IsScopeAllowed always receives a non-null,
        // known command.
        if (!IsKnownCommand(request.Command))
            return Fail(LocalContractErrorCodes.CommandUnknown, "Command is unknown.", out errorCode, out message);
        // A missing scope gets the same IdentityMismatch code as a scope that does not fit.
        if (request.Scope is null || !IsScopeAllowed(request.Command, request.Scope))
            return Fail(LocalContractErrorCodes.IdentityMismatch, "Scope does not fit the command.", out errorCode, out message);
        // Zero passes; only negative values are refused.
        if (request.ExpectedRevision < 0)
            return Fail(LocalContractErrorCodes.RequestInvalid, "Expected revision cannot be negative.", out errorCode, out message);
        // Arrays, strings, numbers and JSON null all fail here, while an empty object {} passes.
        if (request.Payload.ValueKind != JsonValueKind.Object)
            return Fail(LocalContractErrorCodes.RequestInvalid, "Payload must be a JSON object.", out errorCode, out message);
        // Reaching this point means every check passed, in the order listed above.
        return true;
    }

    /// <summary>
    /// The tests run in order and the first one that matches the command decides the result.
    /// Commands that fall through to the final switch are cancel_operation only, because unknown
    /// commands were already refused.
    /// </summary>
    private static bool IsScopeAllowed(string command, LocalRequestScopeDto scope)
    {
        // The id must be null or empty; a whitespace id fails here.
        if (command == LocalCommands.Hello)
            return scope.Kind == LocalScopeKinds.System && string.IsNullOrEmpty(scope.Id);
        // This test must come before IsRecognitionCommand. That predicate also returns true for
        // this command, so the check would otherwise demand a recognition scope.
        if (command == LocalCommands.ListRecognitionDocuments)
            return IsGlobal(scope, LocalLogicalScopes.RecognitionCatalog);
        // For example, update_settings passes only with kind global and an id that equals the
        // settings logical name exactly.
        if (DataCommandScopes.TryGetValue(command, out var logical))
            return IsGlobal(scope, logical);
        // The scope id must pass the same identity rule as the frame identities.
        if (IsRecognitionCommand(command))
            return scope.Kind == LocalScopeKinds.Recognition && IsIdentity(scope.Id);
        // Workspace commands, including get_operation_status, need a workspace scope whose id
        // passes the identity rule.
        if (IsWorkspaceCommand(command))
            return scope.Kind == LocalScopeKinds.Workspace && IsIdentity(scope.Id);
        // cancel_operation may name an operation of any scope.
        return scope.Kind switch
        {
            LocalScopeKinds.Workspace or LocalScopeKinds.Recognition or LocalScopeKinds.Global => IsIdentity(scope.Id),
            LocalScopeKinds.System => string.IsNullOrEmpty(scope.Id),
            _ => false
        };
    }

    /// <summary>
    /// The comparison is ordinal, so a logical name that differs only in case does not match.
    /// </summary>
    private static bool IsGlobal(LocalRequestScopeDto scope, string logical) =>
        scope.Kind == LocalScopeKinds.Global && string.Equals(scope.Id, logical, StringComparison.Ordinal);

    /// <summary>
    /// Identities are opaque: any trimmed, non-empty text of at most 128 characters without control
    /// characters, so "operation_…", "hello_…", bare GUIDs and plugin ids such as "cad-attach-…"
    /// all pass.
    /// </summary>
    private static bool IsIdentity(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= MaxIdentityLength &&
        value == value.Trim() && !value.Any(char.IsControl);

    /// <summary>
    /// A null command returns false without reaching the set.
    /// </summary>
    private static bool Contains(HashSet<string> set, string? command) => command is not null && set.Contains(command);

    /// <summary>
    /// Fail always returns false, so every check can end with return Fail(...).
    /// </summary>
    private static bool Fail(string code, string text, out string errorCode, out string message)
    {
        // The reply code and message come only from here, which keeps each failure message paired
        // with its code.
        errorCode = code;
        message = text;
        return false;
    }
}
