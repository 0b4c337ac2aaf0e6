/*
 * Checks the text produced for exceptions: the disassembler's address-prefixed lines, and
 * ExceptionInfo.ToString with its message, register dump, optional access-violation line and
 * disassembly section.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace Debugger.Tests
{
    public class ExceptionReportTests
    {
        // push ebp; mov ebp,esp; ret
        private static readonly byte[] Instructions = { 0x55, 0x89, 0xE5, 0xC3 };

        [Fact]
        public void DisassembleShiftsEachAddressByTheOffset()
        {
            DisassemblerWrapper Disassembler = new DisassemblerWrapper();
            // Each line starts with the given base address plus the instruction's offset in the
            // array, so 0x401000 + 1 gives 00401001 for the second instruction.
            string[] Lines = Disassembler.Disassemble(Instructions, 0x401000).SplitLines();

            Assert.Equal(3, Lines.Length);
            Assert.Matches("^00401000 +55 +push ebp$", Lines[0]);
            Assert.Matches("^00401001 +89E5 +mov ebp,esp$", Lines[1]);
            Assert.Matches("^00401003 +C3 +ret$", Lines[2]);
            // With no base address the first line starts at 00000000, and an empty array gives an
            // empty string.
            Assert.StartsWith("00000000 ", Disassembler.Disassemble(Instructions));
            Assert.Equal("", Disassembler.Disassemble(new byte[0]));
        }

        [Fact]
        public void ToStringReportsRegistersAccessViolationAndDisassemblyWithoutItsLastLine()
        {
            // ExceptionInstructions is a pointer, so the bytes are first copied into unmanaged
            // memory.
            IntPtr Bytes = Marshal.AllocHGlobal(Instructions.Length);
            Marshal.Copy(Instructions, 0, Bytes, Instructions.Length);
            ExceptionInfo Exception = new ExceptionInfo
            {
                ExceptionMessage = "Access violation",
                ExceptionAddress = 0x401000,
                Context = new CONTEXT { Eax = 0x12AB, Esp = 0x22FF00, Eip = 0x401000 },
                ExceptionInstructions = Bytes,
                ExceptionInstructionCount = Instructions.Length,
            };

            string Report = Exception.ToString();
            Assert.StartsWith("Exception:\r\n\r\nAccess violation\r\n\r\nEdi = 00000000\r\n", Report);
            Assert.Contains("\r\nEax = 000012AB\r\nEbp = 00000000\r\nEsp = 0022FF00\r\nEip = 00401000\r\n\r\n", Report);
            // No access-violation line appears while AccessViolationType is left unset.
            Assert.DoesNotContain("access violation at", Report);
            // The report lists only the first two of the three instructions, dropping the last
            // line, and ends with a blank line.
            Assert.Matches("\r\n\r\nDisassembly\r\n\r\n00401000 +55 +push ebp\r\n00401001 +89E5 +mov ebp,esp\r\n\r\n$", Report);

            Exception.AccessViolationType = AccessViolationType.Write;
            Exception.AccessViolationAddress = 0x10;
            // A count of zero drops the disassembly section, so the report ends right after the
            // access-violation line.
            Exception.ExceptionInstructionCount = 0;
            Report = Exception.ToString();
            Assert.EndsWith("Eip = 00401000\r\n\r\nWrite access violation at 00000010\r\n\r\n", Report);
            Marshal.FreeHGlobal(Bytes);
        }
    }
}
