/*
 * Wraps a caught exception's details so NativeDebugger can pass them to ExceptionCaught handlers.
 */
using System;

namespace Debugger
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionInfo Exception { get; private set; }

        public ExceptionEventArgs(ExceptionInfo Exception)
        {
            this.Exception = Exception;
        }
    }
}
