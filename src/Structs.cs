using System;
using System.Runtime.InteropServices;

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

    // Thread context of the debugged process, in the Win32 x86 CONTEXT layout.
    [StructLayout(LayoutKind.Sequential)]
    public struct CONTEXT
    {
        public uint ContextFlags;
        public uint Dr0;
        public uint Dr1;
        public uint Dr2;
        public uint Dr3;
        public uint Dr6;
        public uint Dr7;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 112)]
        public byte[] FloatSave;
        public uint SegGs;
        public uint SegFs;
        public uint SegEs;
        public uint SegDs;
        public uint Edi;
        public uint Esi;
        public uint Ebx;
        public uint Edx;
        public uint Ecx;
        public uint Eax;
        public uint Ebp;
        public uint Eip;
        public uint SegCs;
        public uint EFlags;
        public uint Esp;
        public uint SegSs;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] ExtendedRegisters;
    }
}
