using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Debugger
{
    /// <summary>
    /// Runs an external disassembler on bytes written to a temporary file and returns its text
    /// output, optionally shifting each instruction address.
    /// </summary>
    public class DisassemblerWrapper
    {
        /// <summary>
        /// Shared by all instances so that file names made in the same tick still differ through
        /// the random suffix.
        /// </summary>
        private static Random _random = new Random();

        public string DisassemblerPath { get; set; }
        public string TempPath { get; set; }

        public DisassemblerWrapper()
        {
            // A relative path, so it resolves against the current working directory, not the
            // executable's folder.
            this.DisassemblerPath = Path.Combine(".", "disasm32.exe");
            this.TempPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Disassembles a sequence of bytes, with a possible patch offset.
        /// </summary>
        /// <param name="Bytes">A sequence of bytes to disassemble.</param>
        /// <param name="PatchOffset">An offset to add to each instruction address outputted by the disassembler.</param>
        /// <returns>The disassembled sequence of bytes.</returns>
        public string Disassemble(byte[] Bytes, uint PatchOffset)
        {
            // Write the byte data to a temporary file...
            string TempFilePath = TempPath + "\\" + Environment.TickCount + _random.Next() + ".bin";
            File.WriteAllBytes(TempFilePath, Bytes);

            // Start the disassembler on the file and read the data it writes to standard output.
            Process DisassemblerProcess = Process.Start(new ProcessStartInfo(DisassemblerPath, "\"" + TempFilePath + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            StringBuilder ProcessOutput = new StringBuilder();
            string ProcessOutputLine = "";
            // Drains output while the process runs so it cannot block on a full stdout pipe.
            while (!DisassemblerProcess.HasExited && !string.IsNullOrEmpty(ProcessOutputLine = DisassemblerProcess.StandardOutput.ReadToEnd()))
                ProcessOutput.Append(ProcessOutputLine);
            // Picks up whatever was still buffered after the process exited.
            ProcessOutput.Append(DisassemblerProcess.StandardOutput.ReadToEnd());

            // Split the process' output by newlines and skip the first 4 lines, which don't contain any useful information.
            string[] ProcessOutputLines = ProcessOutput.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(4).ToArray();
            // Output with no more than the four header lines gives an empty result rather than a
            // join of nothing.
            if (ProcessOutputLines.Length == 0)
                return "";

            // Patch the the instruction addresses if an offset was specified.
            if (PatchOffset != 0)
            {
                for (int i = 0; i < ProcessOutputLines.Length; i++)
                {
                    // Each line must start with an 8-digit hex address. For example "00000010"
                    // with offset 0x401000 gives 0x401010, written as "00401010". The uint sum
                    // wraps on overflow.
                    uint PatchedDisassemblyAddress = Convert.ToUInt32(ProcessOutputLines[i].Remove(8), 16) + PatchOffset;
                    // Only the first 8 characters are replaced, so the rest of the line stays the
                    // same.
                    ProcessOutputLines[i] = PatchedDisassemblyAddress.ToString("X8") + ProcessOutputLines[i].Substring(8);
                }
            }

            // Combine all lines of the process' output.
            return ProcessOutputLines.Aggregate((x, y) => x + "\n" + y);
        }

        /// <summary>
        /// Disassembles a sequence of bytes.
        /// </summary>
        /// <param name="Bytes">A sequence of bytes to disassemble.</param>
        /// <returns>The disassembled sequence of bytes.</returns>
        public string Disassemble(byte[] Bytes)
        {
            return Disassemble(Bytes, 0);
        }
    }
}
