/*
 * Tracks at most one quick translation run per document key (keys compared without regard to case)
 * and publishes a status snapshot through StatusChanged after each change. A worker calls TryStart
 * to get a cancellation token, then ReportProgress, then TryBeginWriteback before writing results,
 * and finally Complete, Cancelled or Fail, which removes the run and disposes its token source.
 * Calls carrying a runId that does not match the current run are ignored, so an older worker
 * cannot alter a newer run. Run state changes only under _sync, while cancelling and raising
 * events happen after the lock is released.
 */
namespace Pelrenor.Plugin.AutoCAD.QuickTranslation;
public sealed class QuickTranslationCoordinator
{ readonly object _sync=new(); readonly Dictionary<string,ActiveRun> _activeRuns=new(StringComparer.OrdinalIgnoreCase);
public static QuickTranslationCoordinator Instance { get; }=new();
public event EventHandler<QuickTranslationStatusChangedEventArgs>? StatusChanged;
/// <summary>
/// Returns false with a default token if the document already has a run; a negative totalGroups is
/// stored as 0.
/// </summary>
public bool TryStart(string documentKey,string runId,int totalGroups,out CancellationToken cancellationToken)
 { Throw.IfNull(documentKey,nameof(documentKey)); Throw.IfNull(runId,nameof(runId)); QuickTranslationRunStatus? status=null; lock(_sync)
   { if(_activeRuns.ContainsKey(documentKey)) { cancellationToken=default; return false; } var cancellation=new CancellationTokenSource(); var run=new ActiveRun(runId,Math.Max(0,totalGroups),cancellation); _activeRuns.Add(documentKey,run); cancellationToken=cancellation.Token; status=CreateStatus(documentKey,run,QuickTranslationRunPhase.Translating,"正在后台翻译，可继续操作 CAD"); }
   Publish(status); return true; }
public bool IsRunning(string documentKey) { lock(_sync) return _activeRuns.ContainsKey(documentKey); }
/// <summary>
/// When no run exists, the status is Idle with empty ids and zero counts.
/// </summary>
public bool TryGetStatus(string documentKey,out QuickTranslationRunStatus status)
 { lock(_sync) { if(_activeRuns.TryGetValue(documentKey,out var run)) { status=CreateStatus(documentKey,run,run.Phase,run.Message); return true; } }
   status=new QuickTranslationRunStatus(documentKey,string.Empty,QuickTranslationRunPhase.Idle,0,0,string.Empty); return false; }
/// <summary>
/// Ignored once cancellation has been requested. Progress is clamped: with TotalGroups 10, a report
/// of 12 stores 10 and -3 stores 0. A blank message falls back to the default text.
/// </summary>
public void ReportProgress(string documentKey,string runId,int completedGroups,string message)
 { QuickTranslationRunStatus? status=null; lock(_sync)
   { if(!TryGetRun(documentKey,runId,out var run)||run.Cancellation.IsCancellationRequested) return; run.CompletedGroups=Math.Max(0,Math.Min(completedGroups,run.TotalGroups)); run.Message=string.IsNullOrWhiteSpace(message)?"正在后台翻译，可继续操作 CAD":message; status=CreateStatus(documentKey,run,run.Phase,run.Message); }
   Publish(status); }
/// <summary>
/// Refuses once cancelled, so no results are written after a cancel. On success, progress jumps to
/// TotalGroups.
/// </summary>
public bool TryBeginWriteback(string documentKey,string runId)
 { QuickTranslationRunStatus? status=null; lock(_sync)
   { if(!TryGetRun(documentKey,runId,out var run)||run.Cancellation.IsCancellationRequested||run.Phase==QuickTranslationRunPhase.Cancelling) return false; run.Phase=QuickTranslationRunPhase.Writing; run.CompletedGroups=run.TotalGroups; run.Message="翻译完成，正在写入译文..."; status=CreateStatus(documentKey,run,run.Phase,run.Message); }
   Publish(status); return true; }
/// <summary>
/// No runId is needed here. The run stays registered in the Cancelling phase until the worker calls
/// Cancelled, Fail or Complete, so IsRunning remains true until then.
/// </summary>
public bool Cancel(string documentKey)
 { QuickTranslationRunStatus? status=null; CancellationTokenSource cancellation; lock(_sync)
   { if(!_activeRuns.TryGetValue(documentKey,out var run)) return false; run.Phase=QuickTranslationRunPhase.Cancelling; run.Message="正在取消快速翻译..."; cancellation=run.Cancellation; status=CreateStatus(documentKey,run,run.Phase,run.Message); }
   cancellation.Cancel(); Publish(status); return true; }
public void CancelAll()
 { List<(CancellationTokenSource,QuickTranslationRunStatus)> cancellations; lock(_sync)
   { cancellations=new List<(CancellationTokenSource,QuickTranslationRunStatus)>(_activeRuns.Count);
     foreach(var (documentKey,run) in _activeRuns) { run.Phase=QuickTranslationRunPhase.Cancelling; run.Message="版本已停止使用，正在取消快速翻译..."; cancellations.Add((run.Cancellation,CreateStatus(documentKey,run,run.Phase,run.Message))); } }
   // Between the snapshot and Cancel, a run can finish and dispose its source, which is why
   // ObjectDisposedException is ignored.
   foreach(var (cancellation,status) in cancellations) { try { cancellation.Cancel(); } catch(ObjectDisposedException) { } Publish(status); } }
public void Complete(string documentKey,string runId,string message) => Finish(documentKey,runId,QuickTranslationRunPhase.Completed,message);
public void Cancelled(string documentKey,string runId,string message) => Finish(documentKey,runId,QuickTranslationRunPhase.Cancelled,message);
public void Fail(string documentKey,string runId,string message) => Finish(documentKey,runId,QuickTranslationRunPhase.Failed,message);
/// <summary>
/// The phase and message come from the arguments, not from the stored run. Removing the run frees
/// the document key for the next TryStart.
/// </summary>
void Finish(string documentKey,string runId,QuickTranslationRunPhase phase,string message)
 { QuickTranslationRunStatus? status=null; CancellationTokenSource? cancellation=null; lock(_sync)
   { if(!TryGetRun(documentKey,runId,out var run)) return; _activeRuns.Remove(documentKey); cancellation=run.Cancellation; status=CreateStatus(documentKey,run,phase,message); }
   cancellation.Dispose(); Publish(status); }
/// <summary>
/// Run ids are compared ordinally and case-sensitively, unlike document keys.
/// </summary>
bool TryGetRun(string documentKey,string runId,out ActiveRun run) { if(_activeRuns.TryGetValue(documentKey,out var candidate)&&string.Equals(candidate.RunId,runId,StringComparison.Ordinal)) { run=candidate; return true; } run=null!; return false; }
static QuickTranslationRunStatus CreateStatus(string documentKey,ActiveRun run,QuickTranslationRunPhase phase,string message) => new(documentKey,run.RunId,phase,run.TotalGroups,run.CompletedGroups,message);
/// <summary>
/// Each subscriber is called separately, and its exceptions are swallowed so that one failing
/// handler does not stop the others or the caller.
/// </summary>
void Publish(QuickTranslationRunStatus status) { var handler=StatusChanged; if(handler is null) return; var args=new QuickTranslationStatusChangedEventArgs(status); foreach(EventHandler<QuickTranslationStatusChangedEventArgs> invocation in handler.GetInvocationList()) { try { invocation(this,args); } catch { } } }
/// <summary>
/// Holds the mutable state of a run; it is read and changed only while _sync is held.
/// </summary>
sealed class ActiveRun
 { public ActiveRun(string runId,int totalGroups,CancellationTokenSource cancellation) { RunId=runId; TotalGroups=totalGroups; Cancellation=cancellation; Phase=QuickTranslationRunPhase.Translating; Message="正在后台翻译，可继续操作 CAD"; }
   public string RunId { get; } public int TotalGroups { get; } public CancellationTokenSource Cancellation { get; }
   public int CompletedGroups { get; set; } public QuickTranslationRunPhase Phase { get; set; } public string Message { get; set; } }
}
