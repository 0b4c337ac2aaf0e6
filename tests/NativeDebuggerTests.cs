/*
 * Runs real debug sessions against the helper programs Faulting and Waiting.sh, using Linux /proc
 * files to see whether a process is traced, alive or sleeping. Each test starts or attaches a
 * NativeDebugger, waits for its effect, then calls Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Debugger.Tests
{
    /// <summary>
    /// One class, so that its debuggers, whose ids come from Environment.TickCount, never run at
    /// the same time.
    /// </summary>
    public class NativeDebuggerTests
    {
        private static readonly string FaultingPath = Path.GetFullPath("Faulting");

        private static void WaitFor(Func<bool> Condition)
        {
            // Polls up to 500 times, 20 ms apart (about 10 seconds), then asserts the condition
            // once more so that a timeout fails the test.
            for (int i = 0; i < 500 && !Condition(); i++)
                Thread.Sleep(20);
            Assert.True(Condition());
        }

        /// <summary>
        /// Starts a session and checks that it reports the test program's one fault: reading
        /// address 0x10.
        /// </summary>
        private static void AssertOneReadAt10(Action<NativeDebugger> Start)
        {
            NativeDebugger Debugger = new NativeDebugger();
            // Exceptions raised by the session are queued here so the test can wait for them with
            // a timeout.
            BlockingCollection<ExceptionInfo> Caught = new BlockingCollection<ExceptionInfo>();
            Debugger.ExceptionCaught += (Sender, e) => Caught.Add(e.Exception);

            Start(Debugger);
            // The first exception may take up to 10 seconds; a second one arriving within a
            // further 500 ms fails the test.
            Assert.True(Caught.TryTake(out ExceptionInfo Exception, 10000));
            Assert.False(Caught.TryTake(out _, 500));
            Debugger.Stop();

            // 0xC0000005 is the access-violation status code, and the fault is reported at the
            // instruction pointer.
            Assert.Equal(0xC0000005, Exception.ExceptionCode);
            Assert.Equal(Exception.Context.Eip, Exception.ExceptionAddress);
            Assert.Contains("Read access violation at 00000010\r\n", Exception.ToString());
        }

        [Fact]
        public void StartProcessReportsTheFault()
        {
            AssertOneReadAt10(Debugger => Debugger.StartProcess(FaultingPath));
        }

        /// <summary>
        /// Starts the test program waiting for its byte, by sh in the background, so that Process,
        /// which waits for its own children, does not take the stops that the debugger waits for.
        /// </summary>
        private static int StartWaitingProgram(out StreamWriter Input)
        {
            ProcessStartInfo StartInfo = new ProcessStartInfo("/bin/sh") { RedirectStandardInput = true, RedirectStandardOutput = true };
            StartInfo.ArgumentList.Add("-c");
            // The shell keeps its stdin as fd 3, runs the program with argument wait reading from
            // it in the background, then prints that job's id with $!. The program's stdin is the
            // pipe behind Input, so it waits until a byte is written.
            StartInfo.ArgumentList.Add("exec 3<&0; \"$0\" wait <&3 3<&- & echo $!");
            StartInfo.ArgumentList.Add(FaultingPath);
            Process Shell = Process.Start(StartInfo);
            Input = Shell.StandardInput;
            return int.Parse(Shell.StandardOutput.ReadLine());
        }

        private static bool Traced(int ProcessId)
        {
            // A TracerPid of 0 in /proc status means no process is tracing it.
            return !File.ReadAllText("/proc/" + ProcessId + "/status").Contains("TracerPid:\t0\n");
        }

        [Fact]
        public void AttachReportsTheFault()
        {
            int ProcessId = StartWaitingProgram(out StreamWriter Input);
            AssertOneReadAt10(Debugger =>
            {
                Debugger.Attach(ProcessId);
                WaitFor(() => Traced(ProcessId));
                Input.Write('x');
            });
        }

        [Fact]
        public void StopKillsAStartedProgramDetachesAnAttachedOneAndEachSessionStartsAndStopsOnce()
        {
            string ScriptPath = Path.GetFullPath("Waiting.sh");
            // A leftover pid file from an earlier run would let the wait below see an old process.
            File.Delete(ScriptPath + ".pid");
            NativeDebugger Debugger = new NativeDebugger();
            // Stop before any start throws, and so does a second StartProcess on a running
            // session.
            Assert.Throws<InvalidOperationException>(() => Debugger.Stop());

            Debugger.StartProcess(ScriptPath);
            Assert.Throws<InvalidOperationException>(() => Debugger.StartProcess(ScriptPath));
            int ProcessId = 0;
            // Waits until the script has written a pid and that process is running sleep.
            WaitFor(() => File.Exists(ScriptPath + ".pid") && int.TryParse(File.ReadAllText(ScriptPath + ".pid"), out ProcessId)
                && File.ReadAllText("/proc/" + ProcessId + "/comm") == "sleep\n");
            Debugger.Stop();

            Assert.False(Debugger.Running);
            // The process directory disappearing shows Stop killed the started program.
            WaitFor(() => !Directory.Exists("/proc/" + ProcessId));

            ProcessId = StartWaitingProgram(out StreamWriter Input);
            Debugger.Attach(ProcessId);
            WaitFor(() => Traced(ProcessId));
            Debugger.Stop();
            // After Stop the attached program is no longer traced, so writing its byte lets it go
            // on and fault without the debugger.
            WaitFor(() => !Traced(ProcessId));
            Input.Write('x');
        }
    }
}
