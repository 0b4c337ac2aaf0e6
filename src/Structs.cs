using System;

namespace Debugger
{
    // Delegate prototype for the debugger messages.
    public delegate void Callback(DebuggerMessage Value);

    // Message to send to the message callback.
    public struct DebuggerMessage
    {
        public DebugMessageType MessageType;
        public string Message;
        public ExceptionInfo Exception;
    }
}
