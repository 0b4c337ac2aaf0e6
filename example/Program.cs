using System;
using Debugger;

namespace Example
{
    /// <summary>
    /// Debugs the program whose path is the argument, or the running process whose id it is, and
    /// prints the report of each exception until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] Args)
        {
            NativeDebugger Session = new NativeDebugger();
            Session.ExceptionCaught += (Sender, e) => Console.WriteLine(e.Exception.ToString());

            int ProcessId;
            if (int.TryParse(Args[0], out ProcessId))
                Session.Attach(ProcessId);
            else
                Session.StartProcess(Args[0]);

            Console.ReadLine();
            Session.Stop();
        }
    }
}
