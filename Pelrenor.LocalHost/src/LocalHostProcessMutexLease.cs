using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelrenor.LocalHost;

/// <summary>
/// Ownership of the per-user host mutex. A mutex belongs to the thread that took it, so one
/// dedicated thread takes it, holds it while the lease lives and releases it on Dispose.
/// </summary>
internal sealed class LocalHostProcessMutexLease : IDisposable
{
    private readonly ManualResetEventSlim _release = new(false);
    private readonly Thread _owner;

    private LocalHostProcessMutexLease(Thread owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Returns null when another process (or another lease) already owns the mutex. An abandoned
    /// mutex, left by a host that died, is taken over.
    /// </summary>
    public static LocalHostProcessMutexLease? TryAcquire(string mutexName, string userSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);
        var acquired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        LocalHostProcessMutexLease? lease = null;
        var owner = new Thread(() =>
        {
            Mutex mutex;
            try
            {
                mutex = Open(mutexName, userSid);
            }
            catch (Exception exception)
            {
                acquired.SetException(exception);
                return;
            }

            using (mutex)
            {
                bool owned;
                try
                {
                    owned = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    owned = true;
                }

                acquired.SetResult(owned);
                if (!owned)
                {
                    return;
                }

                lease!._release.Wait();
                mutex.ReleaseMutex();
            }
        })
        {
            IsBackground = true,
            Name = "Pelrenor.LocalHost mutex"
        };
        lease = new LocalHostProcessMutexLease(owner);
        owner.Start();
        if (acquired.Task.GetAwaiter().GetResult())
        {
            return lease;
        }

        owner.Join();
        lease._release.Dispose();
        return null;
    }

    public void Dispose()
    {
        if (_release.IsSet)
        {
            return;
        }

        _release.Set();
        _owner.Join();
        _release.Dispose();
    }

    /// <summary>
    /// On Windows the mutex is opened for the user's SID alone; elsewhere a plain named mutex,
    /// which the runtime keeps per user.
    /// </summary>
    private static Mutex Open(string mutexName, string userSid)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(userSid),
                MutexRights.Synchronize | MutexRights.Modify,
                AccessControlType.Allow));
            return MutexAcl.Create(false, mutexName, out _, security);
        }

        return new Mutex(false, mutexName);
    }
}
