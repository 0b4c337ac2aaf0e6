/*
 * Holds the details of one caught exception and turns them into a text report. ToString writes the
 * message, the x86 general registers from Context, an access violation line when one is set, and a
 * disassembly section. DisassembleInstructions copies ExceptionInstructionCount bytes from the
 * unmanaged ExceptionInstructions pointer and passes them to a shared DisassemblerWrapper, which
 * starts an external process on each call.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Debugger
{
    // Exception information.
    public struct ExceptionInfo
    {
        /// <summary>
        /// Static, so every ExceptionInfo shares one wrapper along with its disassembler and temp
        /// paths.
        /// </summary>
        private static DisassemblerWrapper _disassembler = new DisassemblerWrapper();

        public uint ExceptionCode;
        public string ExceptionMessage;
        public uint ExceptionAddress;
        public AccessViolationType AccessViolationType;
        public uint AccessViolationAddress;
        public CONTEXT Context;
        public IntPtr ExceptionInstructions;
        public int ExceptionInstructionCount;

        public string DisassembleInstructions()
        {
            // A negative ExceptionInstructionCount makes this allocation throw, and the pointer
            // must hold at least that many readable bytes.
            byte[] Instructions = new byte[ExceptionInstructionCount];
            Marshal.Copy(ExceptionInstructions, Instructions, 0, Instructions.Length);
            // ExceptionAddress is added to each disassembler address, so a line at buffer address
            // 00000010 with ExceptionAddress 00401000 becomes 00401010.
            string DisassembledInstructions = _disassembler.Disassemble(Instructions, ExceptionAddress);
            if (string.IsNullOrEmpty(DisassembledInstructions))
                return "";

            // The last line of the disassembly is trimmed off.
            string[] DisassemblyLines = DisassembledInstructions.SplitLines(true);
            // Disassemble joins its lines with \n; here empty lines are dropped and the rest are
            // rejoined with \r\n to match the report.
            return DisassemblyLines.Take(DisassemblyLines.Length - 1).Aggregate((x, y) => x + "\r\n" + y);
        }

        public override string ToString()
        {
            // Each register prints as eight uppercase hex digits, in the order Edi through Eip.
            string ExceptionInformation =
                "Exception:\r\n\r\n" + ExceptionMessage + "\r\n\r\n" +
                string.Format("Edi = {0:X8}\r\n" +
                              "Esi = {1:X8}\r\n" +
                              "Ebx = {2:X8}\r\n" +
                              "Edx = {3:X8}\r\n" +
                              "Ecx = {4:X8}\r\n" +
                              "Eax = {5:X8}\r\n" +
                              "Ebp = {6:X8}\r\n" +
                              "Esp = {7:X8}\r\n" +
                              "Eip = {8:X8}\r\n\r\n",
                                Context.Edi,
                                Context.Esi,
                                Context.Ebx,
                                Context.Edx,
                                Context.Ecx,
                                Context.Eax,
                                Context.Ebp,
                                Context.Esp,
                                Context.Eip);

            // If it's an access violation we need to add information about that.
            if (AccessViolationType != AccessViolationType.None)
                ExceptionInformation += string.Format("{0} access violation at {1:X8}\r\n\r\n", AccessViolationType, AccessViolationAddress);

            // Disassemble the instructions...
            string InstructionDisassembly = DisassembleInstructions();
            if (!string.IsNullOrEmpty(InstructionDisassembly))
                ExceptionInformation += "Disassembly\r\n\r\n" + InstructionDisassembly + "\r\n\r\n";

            return ExceptionInformation;
        }
    }
}
