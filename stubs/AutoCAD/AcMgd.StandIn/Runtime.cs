// Stand-in for Autodesk.AutoCAD.Runtime (AutoCAD 2026 managed API): base wrappers, the host's
// exception with its ErrorStatus, and the attribute/interface a plug-in uses to register with the
// host. Plain replacement, not Autodesk code.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>
/// Plain managed types: error codes, the host exception that carries one, a base whose Dispose
/// calls the virtual Dispose(true) only once, and the command attribute and plug-in interface.
/// </summary>
public enum ErrorStatus
{
    OK = 0,
    NotImplementedYet = 4,
    InvalidInput = 5,
    InvalidIndex = 19,
    FileNotFound = 36,
    NullObjectId = 46,
    InvalidExtents = 52,
    WasErased = 56,
    WrongDatabase = 58,
    NotOpenForWrite = 70,
    KeyNotFound = 83,
    DuplicateKey = 84,
    NoDatabase = 86,
    AlreadyInDb = 88,
    WrongObjectType = 90,
    NotInDatabase = 95,
    UnknownHandle = 114,
    NoActiveTransactions = 131,
    InvalidDwgVersion = 150,
    BadDwgHeader = 157,
    FileAccessErr = 160,
    OnLockedLayer = 200,
    LockViolation = 415,
}

/// <summary>The host's own exception: its Message is the "e" + ErrorStatus name, as AutoCAD prints it.</summary>
public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : base("e" + errorStatus) => ErrorStatus = errorStatus;
    public Exception(ErrorStatus errorStatus, string message) : base(message) => ErrorStatus = errorStatus;
    public ErrorStatus ErrorStatus { get; }
}

public abstract class DisposableWrapper : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Empty in this stub because no native object sits behind a wrapper; AutoCAD frees the wrapped
    /// native object here.
    /// </summary>
    protected virtual void Dispose(bool disposing) { }
}

public abstract class RXObject : DisposableWrapper
{
    public virtual object Clone() => MemberwiseClone();
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

[Flags]
public enum CommandFlags
{
    Modal = 0,
    Transparent = 1,
    UsePickSet = 2,
    Redraw = 4,
    NoPerspective = 8,
    NoMultiple = 16,
    NoTileMode = 32,
    NoPaperSpace = 64,
    NoOem = 256,
    Undefined = 512,
    InProgress = 1024,
    Defun = 2048,
    NoNewStack = 65536,
    NoInternalLock = 131072,
    DocReadLock = 524288,
    DocExclusiveLock = 1048576,
    Session = 2097152,
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
    public CommandMethodAttribute(string globalName, CommandFlags flags)
    {
        GlobalName = globalName;
        Flags = flags;
    }

    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}
