/*
 * Lists the message kinds the native debugger sends to its callback and the access violation kinds
 * an exception can report.
 */
namespace Debugger
{
    public enum DebugMessageType : int
    {
        ProcessStarted = 1,
        ErrorStartingProcess = 2,
        Exception = 3,
        GetThreadContextFailed = 4,
        DebugActiveProcessFailed = 5,
        DebugSetProcessKillOnExitFailed = 6,
    }

    // Access violation type of an exception.
    public enum AccessViolationType : int
    {
        None = 0,
        Read = 1,
        Write = 2,
        Dep = 3,
    }
}
