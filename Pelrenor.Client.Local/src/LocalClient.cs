/*
 * Connects to a per-user local host over a named pipe and runs commands on it, launching the host
 * from a launch manifest when the pipe cannot be reached. Each public call opens its own session,
 * first connecting (with a launch and bounded retries after a failure). A hello exchange then
 * checks the protocol revision, build compatibility, frame limit and the manifest's expected
 * build, and one request follows whose terminal reply becomes the result before the pipe is
 * disposed. Every request from one LocalClient carries the same client instance id, made once per
 * instance, while each request gets a fresh request id. The factory builds options from the
 * current user and environment overrides, and the extension class maps data commands onto
 * ExecuteAsync with global scopes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Pelrenor.Contracts.Local;
namespace Pelrenor.Client.Local;
public sealed partial class LocalClient{private readonly LocalClientOptions _options;private readonly LengthPrefixedJsonFrameCodec _codec=new(LocalProtocol.MaxFrameBytes);private readonly string _clientInstanceId="client_"+Guid.NewGuid().ToString("N");
/// <summary>
/// Validate runs only here, so an instance never starts with an empty pipe name, a non-version
/// client build or out-of-range timings. Later changes to the same mutable options object are not
/// checked again.
/// </summary>
public LocalClient(LocalClientOptions options){_options=options??throw new ArgumentNullException(nameof(options));_options.Validate();}
/// <summary>
/// Opens a full session, hello checks included, and disposes it at once. Success shows the host is
/// reachable and compatible, but the pipe is not kept for later calls.
/// </summary>
public async Task<LocalHelloInfo>ConnectAsync(CancellationToken cancellationToken){using var session=await OpenSessionAsync(cancellationToken).ConfigureAwait(false);return session.Hello;}
/// <summary>
/// An explicit Scope wins; otherwise a workspace scope is built from WorkspaceId, using an empty id
/// when it is null. When both are given, the scope must be of kind "workspace" with the same id, so
/// Scope=Workspace("a") with WorkspaceId "b" throws. The session is opened before this check, so a
/// mismatch is raised only after connect and hello have already run.
/// </summary>
public async Task<LocalExecutionResult<TResult>>ExecuteAsync<TPayload,TResult>(LocalExecutionRequest<TPayload>execution,IProgress<LocalProgressEvent>?progress,CancellationToken cancellationToken)where TPayload:class where TResult:class{if(execution==null)throw new ArgumentNullException(nameof(execution));if(execution.Payload==null)throw new ArgumentException("Execution payload cannot be null.",nameof(execution));using var session=await OpenSessionAsync(cancellationToken).ConfigureAwait(false);var scope=execution.Scope??LocalRequestScopeDto.Workspace(execution.WorkspaceId??string.Empty);if(execution.Scope!=null&&execution.WorkspaceId!=null&&(scope.Kind!="workspace"||execution.WorkspaceId!=scope.Id))throw new ArgumentException("Execution scope does not match workspace identity.",nameof(execution));var request=LocalEnvelopeFactory.ScopedRequest(execution.Command,"request_"+Guid.NewGuid().ToString("N"),execution.OperationId,_clientInstanceId,scope,execution.ExpectedRevision,execution.Payload);
// The terminal value is paired with the hello from this same session, so callers can see which
// host build and instance answered.
return new LocalExecutionResult<TResult>(await SendAndReadTerminalAsync<TResult>(session.Stream,request,progress,cancellationToken).ConfigureAwait(false),session.Hello);}
/// <summary>
/// Scope is left unset, so ExecuteAsync builds a workspace scope from workspaceId. No progress
/// reporter is passed.
/// </summary>
public async Task<GetOperationStatusResultDto>GetStatusAsync(string operationId,string workspaceId,long expectedRevision,CancellationToken cancellationToken){var result=await ExecuteAsync<EmptyPayload,GetOperationStatusResultDto>(new LocalExecutionRequest<EmptyPayload>{Command="get_operation_status",OperationId=operationId,WorkspaceId=workspaceId,ExpectedRevision=expectedRevision,Payload=new EmptyPayload()},null,cancellationToken).ConfigureAwait(false);return result.Value;}
/// <summary>
/// A null reason is sent as an empty string. Only the host's CancellationRequested flag is
/// returned.
/// </summary>
public async Task<bool>CancelAsync(string operationId,string workspaceId,long expectedRevision,string reason,CancellationToken cancellationToken){var result=await ExecuteAsync<CancelOperationRequestDto,CancelOperationResultDto>(new LocalExecutionRequest<CancelOperationRequestDto>{Command="cancel_operation",OperationId=operationId,WorkspaceId=workspaceId,ExpectedRevision=expectedRevision,Payload=new CancelOperationRequestDto{Reason=reason??string.Empty}},null,cancellationToken).ConfigureAwait(false);return result.Value.CancellationRequested;}
/// <summary>
/// Only timeout and I/O failures lead to the launch path; other exceptions, cancellation included,
/// pass through unchanged. Without a manifest the failure becomes client.host_unavailable.
/// StartVerified's return value is disposed at once, so the client holds nothing from the launch,
/// and any start failure is wrapped with the same code before the bounded reconnect loop runs.
/// </summary>
private async Task<LocalPipeSession>OpenSessionAsync(CancellationToken cancellationToken){NamedPipeClientStream stream;try{stream=await ConnectPipeAsync(cancellationToken).ConfigureAwait(false);}catch(Exception exception)when(IsConnectFailure(exception)){if(_options.LaunchManifest==null)throw new LocalClientException("client.host_unavailable","LocalHost pipe is unavailable and no trusted launch manifest was configured.",innerException:exception);try{using(_options.LaunchManifest.StartVerified()){}}catch(Exception ex){throw new LocalClientException("client.host_unavailable","Trusted LocalHost could not be started.",innerException:ex);}stream=await ConnectAfterLaunchAsync(cancellationToken).ConfigureAwait(false);}
// If hello fails, the stream is disposed before rethrowing because nothing owns it yet. On success
// the session owns the stream and disposes it.
try{var hello=await PerformHelloAsync(stream,cancellationToken).ConfigureAwait(false);return new LocalPipeSession(stream,hello);}catch{stream.Dispose();throw;}}
/// <summary>
/// Makes up to LaunchRetryCount connect attempts, waiting LaunchRetryDelay between them but not
/// before the first. With the defaults that is 20 attempts and 19 waits of 250 ms, each attempt
/// also bounded by ConnectTimeout. A count of 0 skips the loop and fails at once with no inner
/// exception. A canceled delay throws out of the loop instead of being retried.
/// </summary>
private async Task<NamedPipeClientStream>ConnectAfterLaunchAsync(CancellationToken cancellationToken){Exception? lastFailure=null;for(var attempt=0;attempt<_options.LaunchRetryCount;attempt++){if(attempt>0&&_options.LaunchRetryDelay>TimeSpan.Zero)await Task.Delay(_options.LaunchRetryDelay,cancellationToken).ConfigureAwait(false);try{return await ConnectPipeAsync(cancellationToken).ConfigureAwait(false);}catch(Exception ex)when(IsConnectFailure(ex)){lastFailure=ex;}}
// lastFailure holds only the final attempt's error.
throw new LocalClientException("client.host_unavailable","LocalHost did not expose its Pipe within the bounded launch retry window.",innerException:lastFailure);}
/// <summary>
/// Connects to a pipe on the local machine ("."). The timeout is rounded up to whole milliseconds,
/// so 1.2 ms becomes 2 and a tiny positive value never turns into 0. checked guards the int cast,
/// and Validate's 30-second cap keeps the value well in range. The pipe is disposed on any failure
/// because the caller never receives it.
/// </summary>
private async Task<NamedPipeClientStream>ConnectPipeAsync(CancellationToken cancellationToken){var pipe=new NamedPipeClientStream(".",_options.PipeName,PipeDirection.InOut,PipeOptions.Asynchronous);try{var timeout=checked((int)Math.Ceiling(_options.ConnectTimeout.TotalMilliseconds));await pipe.ConnectAsync(timeout,cancellationToken).ConfigureAwait(false);return pipe;}catch{pipe.Dispose();throw;}}
/// <summary>
/// The hello runs under the system scope with revision 0 and its own hello_ operation id, sending
/// this client's protocol revision and build identity.
/// </summary>
private async Task<LocalHelloInfo>PerformHelloAsync(NamedPipeClientStream stream,CancellationToken cancellationToken){var request=LocalEnvelopeFactory.ScopedRequest("hello","request_"+Guid.NewGuid().ToString("N"),"hello_"+Guid.NewGuid().ToString("N"),_clientInstanceId,LocalRequestScopeDto.System(),0,new HelloRequestDto{CompatibilityRevision=LocalProtocol.CompatibilityRevision,ClientBuild=_options.ClientBuild});
// A host rejection coded protocol.compatibility_mismatch is rethrown as a local exception with the
// same code, the client revision, a fixed note and the host's message. Other remote errors
// propagate unchanged.
HelloResultDto hello;try{hello=await SendAndReadTerminalAsync<HelloResultDto>(stream,request,null,cancellationToken).ConfigureAwait(false);}catch(LocalRemoteException ex)when(string.Equals(ex.Code,"protocol.compatibility_mismatch",StringComparison.Ordinal)){throw new LocalClientException("protocol.compatibility_mismatch",$"LocalHost hello rejected client compatibility revision {LocalProtocol.CompatibilityRevision}; "+"当前连接很可能仍由旧版或 Debug Host 占用，请结束该 Host 后重新启动同一安装目录的 Host。"+$"原始消息：{ex.Message}",innerException:ex);}
// The host's reply is checked on the client side as well: the revision must match exactly, and the
// two build strings must pass LocalBuildCompatibility.
if(hello.CompatibilityRevision!=LocalProtocol.CompatibilityRevision||!LocalBuildCompatibility.AreCompatible(_options.ClientBuild,hello.HostBuild))throw new LocalClientException("protocol.compatibility_mismatch","LocalHost hello is not compatible with this client.");
// The host's frame limit must lie in 1..LocalProtocol.MaxFrameBytes, the same ceiling the codec
// was built with, so the host cannot advertise more than this client accepts. When a manifest is
// configured, the host build must equal its expected build ignoring case, even if the host was
// already running and no launch happened.
if(string.IsNullOrWhiteSpace(hello.HostInstanceId)||hello.MaxFrameBytes<=0||hello.MaxFrameBytes>LocalProtocol.MaxFrameBytes)throw new LocalClientException("client.result_invalid","LocalHost hello contained invalid identity or resource limits.");if(_options.LaunchManifest!=null&&!string.Equals(_options.LaunchManifest.ExpectedHostBuild,hello.HostBuild,StringComparison.OrdinalIgnoreCase))throw new LocalClientException("client.host_build_mismatch","Connected LocalHost build did not match the trusted deployment manifest.");return new LocalHelloInfo{HostBuild=hello.HostBuild,HostInstanceId=hello.HostInstanceId,MaxFrameBytes=hello.MaxFrameBytes};}
/// <summary>
/// Builds the exception for an invalid host event sequence. It carries the request's operation id
/// and whether the host had already accepted the request.
/// </summary>
private static LocalClientException SequenceError(LocalRequestEnvelope request,string detail,bool accepted)=>new("client.event_sequence_invalid",$"LocalHost event sequence is invalid: {detail}",request.OperationId,accepted);
/// <summary>
/// Only these two types count as connect failures, so errors such as UnauthorizedAccessException or
/// cancellation never trigger a host launch.
/// </summary>
private static bool IsConnectFailure(Exception? exception)=>exception is TimeoutException or IOException;
/// <summary>
/// Disposing the session disposes its pipe, while the hello info stays readable afterwards.
/// EmptyPayload has no members and serves as the payload for status queries.
/// </summary>
private sealed class LocalPipeSession:IDisposable{public LocalPipeSession(NamedPipeClientStream stream,LocalHelloInfo hello){Stream=stream;Hello=hello;}public NamedPipeClientStream Stream{get;}public LocalHelloInfo Hello{get;}public void Dispose()=>Stream.Dispose();}private sealed class EmptyPayload;}
/// <summary>
/// Code is the machine-readable error code, such as client.host_unavailable. OperationId defaults
/// to empty and RequestAccepted to false when the thrower supplies neither.
/// </summary>
public class LocalClientException:Exception{public LocalClientException(string code,string message,string operationId="",bool requestAccepted=false,Exception? innerException=null):base(message,innerException){Code=code;OperationId=operationId;RequestAccepted=requestAccepted;}public string Code{get;}public string OperationId{get;}public bool RequestAccepted{get;}}
/// <summary>
/// Adds a retryable flag and an optional current revision to the base code, operation id and
/// accepted flag.
/// </summary>
public sealed class LocalRemoteException:LocalClientException{public LocalRemoteException(string code,string message,string operationId,bool requestAccepted,bool retryable,long? currentRevision):base(code,message,operationId,requestAccepted){Retryable=retryable;CurrentRevision=currentRevision;}public bool Retryable{get;}public long? CurrentRevision{get;}}
/// <summary>
/// Passes an already-canceled token, so the exception's CancellationToken reports cancellation even
/// though no caller token is involved.
/// </summary>
public sealed class LocalOperationCanceledException:OperationCanceledException{public LocalOperationCanceledException(string operationId):base($"Local operation '{operationId}' was canceled.",new CancellationToken(true)){OperationId=operationId;}public string OperationId{get;}}
/// <summary>
/// Unlike LocalOperationCanceledException, this keeps the caller's token and whether the request
/// had been accepted.
/// </summary>
public sealed class LocalWaitCanceledException:OperationCanceledException{public LocalWaitCanceledException(string operationId,bool requestAccepted,CancellationToken cancellationToken):base("Waiting for the local operation was canceled.",cancellationToken){OperationId=operationId;RequestAccepted=requestAccepted;}public string OperationId{get;}public bool RequestAccepted{get;}}
/// <summary>
/// A non-blank pipe override from the environment replaces the SID-derived name after trimming
/// whitespace.
/// </summary>
public static class LocalClientFactory{private const string ManifestEnvironmentVariable="PELRENOR_DEV_LOCALHOST_MANIFEST";private const string PipeEnvironmentVariable="PELRENOR_DEV_LOCALHOST_PIPE";public static LocalClient CreateForCurrentUser(System.Reflection.Assembly? callerAssembly=null,string? explicitManifestPath=null){var options=LocalClientOptions.ForCurrentUser();var pipeOverride=Environment.GetEnvironmentVariable(PipeEnvironmentVariable);if(!string.IsNullOrWhiteSpace(pipeOverride))options.PipeName=pipeOverride.Trim();
// An explicit manifest path wins over the environment variable. The caller location comes from the
// given assembly, else the entry assembly, and either may be null or empty.
var manifestOverride=explicitManifestPath;if(string.IsNullOrWhiteSpace(manifestOverride))manifestOverride=Environment.GetEnvironmentVariable(ManifestEnvironmentVariable);var caller=callerAssembly?.Location;if(string.IsNullOrWhiteSpace(caller))caller=System.Reflection.Assembly.GetEntryAssembly()?.Location;
// The constructor validates the combined options, so a bad override surfaces there rather than on
// the first call.
options.LaunchManifest=LocalRuntimeLocator.ResolveManifest(manifestOverride,caller);return new LocalClient(options);}}
/// <summary>
/// WorkspaceId and Scope are alternatives that ExecuteAsync checks against each other. Payload
/// starts as null and must be set before execution.
/// </summary>
public sealed class LocalExecutionRequest<TPayload>{public string Command{get;set;}=string.Empty;public string OperationId{get;set;}=string.Empty;public string? WorkspaceId{get;set;}public LocalRequestScopeDto? Scope{get;set;}public long ExpectedRevision{get;set;}public TPayload Payload{get;set;}=default!;}
/// <summary>
/// MaxFrameBytes holds the host's declared limit, already checked to lie within the protocol
/// maximum.
/// </summary>
public sealed class LocalHelloInfo{public string HostBuild{get;set;}=string.Empty;public string HostInstanceId{get;set;}=string.Empty;public int MaxFrameBytes{get;set;}}
public sealed class LocalProgressEvent{public string OperationId{get;set;}=string.Empty;public string Stage{get;set;}=string.Empty;public int? Percent{get;set;}}
/// <summary>
/// Pairs a terminal value with the hello from the session that produced it.
/// </summary>
public sealed class LocalExecutionResult<TResult>{public LocalExecutionResult(TResult value,LocalHelloInfo hello){Value=value;Hello=hello;}
public TResult Value{get;}public LocalHelloInfo Hello{get;}}
/// <summary>
/// The pipe name is derived from the current user's SID (the user name outside Windows), so each
/// user gets a distinct endpoint.
/// </summary>
public sealed class LocalClientOptions{public string PipeName{get;set;}=string.Empty;public string ClientBuild{get;set;}=string.Empty;public TimeSpan ConnectTimeout{get;set;}=TimeSpan.FromSeconds(2);public int LaunchRetryCount{get;set;}=20;public TimeSpan LaunchRetryDelay{get;set;}=TimeSpan.FromMilliseconds(250);public LocalHostLaunchManifest? LaunchManifest{get;set;}public static LocalClientOptions ForCurrentUser(){string sid;if(OperatingSystem.IsWindows()){using var identity=WindowsIdentity.GetCurrent();sid=identity.User?.Value??throw new InvalidOperationException("Current Windows identity has no SID.");}else{
// Outside Windows the user name stands in for the SID; the host derives its endpoint from the same value.
sid=Environment.UserName;}return new LocalClientOptions{PipeName=LocalEndpointNames.FromSid(sid).PipeName,ClientBuild=LocalBuildIdentity.ForAssembly(typeof(LocalClientOptions).Assembly)};}
/// <summary>
/// Allowed ranges are ConnectTimeout above 0 and up to 30 s, LaunchRetryCount 0..200, and
/// LaunchRetryDelay 0..5 s. A zero delay makes retries run back to back. ClientBuild must yield a
/// major version through LocalBuildCompatibility.
/// </summary>
internal void Validate(){if(string.IsNullOrWhiteSpace(PipeName))throw new ArgumentException("Pipe name cannot be empty.",nameof(PipeName));if(!LocalBuildCompatibility.TryGetMajor(ClientBuild,out _))throw new ArgumentException("Client build must be a version identity.",nameof(ClientBuild));if(ConnectTimeout<=TimeSpan.Zero||ConnectTimeout>TimeSpan.FromSeconds(30))throw new ArgumentOutOfRangeException(nameof(ConnectTimeout));if(LaunchRetryCount<0||LaunchRetryCount>200)throw new ArgumentOutOfRangeException(nameof(LaunchRetryCount));if(LaunchRetryDelay<TimeSpan.Zero||LaunchRetryDelay>TimeSpan.FromSeconds(5))throw new ArgumentOutOfRangeException(nameof(LaunchRetryDelay));}}
/// <summary>
/// Prefers the informational version, which can carry text the numeric version lacks, then the
/// assembly version. Falls back to "1.0.0" when neither exists.
/// </summary>
internal static class LocalBuildIdentity{public static string ForAssembly(System.Reflection.Assembly assembly){var informational=assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;if(!string.IsNullOrWhiteSpace(informational))return informational;return assembly.GetName().Version?.ToString()??"1.0.0";}}
/// <summary>
/// Each data command gets a global scope named after its area ("settings", "credentials",
/// "knowledge", "backups"), a fresh operation id and revision 0. Only update_settings passes a
/// caller-supplied expected revision.
/// </summary>
public static class LocalDataClientExtensions{public static async Task<GetSettingsResultDto>GetSettingsAsync(this LocalClient client,CancellationToken cancellationToken)=>(await ExecuteAsync<EmptyLocalRequestDto,GetSettingsResultDto>(client,"get_settings","settings",0,new EmptyLocalRequestDto(),cancellationToken).ConfigureAwait(false)).Value;
/// <summary>
/// The caller's expectedRevision flows into the request, unlike the other commands here, which fix
/// it at 0.
/// </summary>
public static async Task<UpdateSettingsResultDto>UpdateSettingsAsync(this LocalClient client,RuntimeSettingsDto settings,long expectedRevision,CancellationToken cancellationToken){if(settings==null)throw new ArgumentNullException(nameof(settings));return(await ExecuteAsync<UpdateSettingsRequestDto,UpdateSettingsResultDto>(client,"update_settings","settings",expectedRevision,new UpdateSettingsRequestDto{Settings=settings},cancellationToken).ConfigureAwait(false)).Value;}
public static async Task<CredentialStateResultDto>SetCredentialAsync(this LocalClient client,string name,string secret,CancellationToken cancellationToken)=>(await ExecuteAsync<SetCredentialRequestDto,CredentialStateResultDto>(client,"set_credential","credentials",0,new SetCredentialRequestDto{Name=name,Secret=secret},cancellationToken).ConfigureAwait(false)).Value;
public static async Task<CredentialStateResultDto>DeleteCredentialAsync(this LocalClient client,string name,CancellationToken cancellationToken)=>(await ExecuteAsync<CredentialNameRequestDto,CredentialStateResultDto>(client,"delete_credential","credentials",0,new CredentialNameRequestDto{Name=name},cancellationToken).ConfigureAwait(false)).Value;
public static async Task<CredentialStateResultDto>HasCredentialAsync(this LocalClient client,string name,CancellationToken cancellationToken)=>(await ExecuteAsync<CredentialNameRequestDto,CredentialStateResultDto>(client,"has_credential","credentials",0,new CredentialNameRequestDto{Name=name},cancellationToken).ConfigureAwait(false)).Value;
/// <summary>
/// A null request is rejected under the parameter's own name before any pipe is opened; otherwise
/// ExecuteAsync would report it against execution.
/// </summary>
public static async Task<VerifyProviderResultDto>VerifyProviderAsync(this LocalClient client,VerifyProviderRequestDto request,CancellationToken cancellationToken){if(request==null)throw new ArgumentNullException(nameof(request));return(await ExecuteAsync<VerifyProviderRequestDto,VerifyProviderResultDto>(client,"verify_provider","settings",0,request,cancellationToken).ConfigureAwait(false)).Value;}
/// <summary>
/// The same early null check applies here, before any pipe is opened.
/// </summary>
public static async Task<ImportKnowledgeResultDto>ImportKnowledgeAsync(this LocalClient client,ImportKnowledgeRequestDto request,CancellationToken cancellationToken){if(request==null)throw new ArgumentNullException(nameof(request));return(await ExecuteAsync<ImportKnowledgeRequestDto,ImportKnowledgeResultDto>(client,"import_knowledge","knowledge",0,request,cancellationToken).ConfigureAwait(false)).Value;}
/// <summary>
/// The filter is sent as the payload itself, so a null filter is rejected here first.
/// </summary>
public static async Task<ListKnowledgeResultDto>ListKnowledgeAsync(this LocalClient client,ListKnowledgeRequestDto filter,CancellationToken cancellationToken){if(filter==null)throw new ArgumentNullException(nameof(filter));return(await ExecuteAsync<ListKnowledgeRequestDto,ListKnowledgeResultDto>(client,"list_knowledge","knowledge",0,filter,cancellationToken).ConfigureAwait(false)).Value;}
public static async Task<CreateKnowledgeSnapshotResultDto>CreateKnowledgeSnapshotAsync(this LocalClient client,CreateKnowledgeSnapshotRequestDto request,CancellationToken cancellationToken){if(request==null)throw new ArgumentNullException(nameof(request));return(await ExecuteAsync<CreateKnowledgeSnapshotRequestDto,CreateKnowledgeSnapshotResultDto>(client,"create_knowledge_snapshot","knowledge",0,request,cancellationToken).ConfigureAwait(false)).Value;}
public static async Task<CreateBackupResultDto>CreateBackupAsync(this LocalClient client,CancellationToken cancellationToken)=>(await ExecuteAsync<EmptyLocalRequestDto,CreateBackupResultDto>(client,"create_backup","backups",0,new EmptyLocalRequestDto(),cancellationToken).ConfigureAwait(false)).Value;
public static async Task<ListBackupsResultDto>ListBackupsAsync(this LocalClient client,CancellationToken cancellationToken)=>(await ExecuteAsync<EmptyLocalRequestDto,ListBackupsResultDto>(client,"list_backups","backups",0,new EmptyLocalRequestDto(),cancellationToken).ConfigureAwait(false)).Value;
/// <summary>
/// WorkspaceId is never set, so the scope-mismatch check in LocalClient.ExecuteAsync cannot fire
/// for these commands. This method is not async, so a null client throws directly to the caller
/// instead of through the returned task.
/// </summary>
private static Task<LocalExecutionResult<TResult>>ExecuteAsync<TPayload,TResult>(LocalClient client,string command,string logicalScope,long expectedRevision,TPayload payload,CancellationToken cancellationToken)where TPayload:class where TResult:class{if(client==null)throw new ArgumentNullException(nameof(client));return client.ExecuteAsync<TPayload,TResult>(new LocalExecutionRequest<TPayload>{Command=command,OperationId="operation_"+Guid.NewGuid().ToString("N"),Scope=LocalRequestScopeDto.Global(logicalScope),ExpectedRevision=expectedRevision,Payload=payload},null,cancellationToken);}}
