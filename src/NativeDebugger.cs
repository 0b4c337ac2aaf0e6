/*
 * Drives native debugging in DebuggerComponents.dll from managed code. StartProcess or Attach sets
 * Running to true and queues the native call on the thread pool with DebugCallback and this
 * instance's id. The native side reports back through that callback, and only Exception messages
 * reach ExceptionCaught. Stop clears Running and passes the same id to the native Stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Debugger
{
    public class NativeDebugger
    {
        private const string DllPath = "DebuggerComponents.dll";

        public event EventHandler<ExceptionEventArgs> ExceptionCaught;

        private int _id;
        public bool Running { get; private set; }

        public NativeDebugger()
        {
            _id = Environment.TickCount;
        }

        private void RaiseExceptionCaught(ExceptionInfo Exception)
        {
            // Copying the delegate first keeps a handler that unsubscribes after the null check
            // from causing a NullReferenceException.
            var TmpExceptionCaughtHandler = ExceptionCaught;

            if (TmpExceptionCaughtHandler != null)
                TmpExceptionCaughtHandler(this, new ExceptionEventArgs(Exception));
        }

        private void SetRunning(bool Value)
        {
            // Starting twice, or stopping when not running, throws here before any native call is
            // made.
            if (Running == Value)
                throw new InvalidOperationException("The debugger is " + (Value ? "already" : "not") + "  running.");
            Running = Value;
        }

        private void DebugCallback(DebuggerMessage Message)
        {
            if (Message.MessageType == DebugMessageType.Exception)
            {
                RaiseExceptionCaught(Message.Exception);
            }
        }

        [DllImport(DllPath)]
        private static extern void StartProcess(string Path, [MarshalAs(UnmanagedType.FunctionPtr)]Callback Callback, int Id);

        public void StartProcess(string Path)
        {
            SetRunning(true);

            // Returns at once; the native call runs on a pool thread.
            ThreadPool.QueueUserWorkItem(x => StartProcess(Path, DebugCallback, _id));
        }

        [DllImport(DllPath)]
        private static extern void Attach(int ProcessId, [MarshalAs(UnmanagedType.FunctionPtr)]Callback Callback, int Id);

        public void Attach(int ProcessId)
        {
            SetRunning(true);

            ThreadPool.QueueUserWorkItem(x => Attach(ProcessId, DebugCallback, _id));
        }

        [DllImport(DllPath)]
        private static extern void Stop(int Id);

        public void Stop()
        {
            SetRunning(false);

            Stop(_id);

            Running = false;
        }
    }
}
