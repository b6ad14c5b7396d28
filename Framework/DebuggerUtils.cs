using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TechTalk.SpecRun.Framework
{
    public static class DebuggerUtils
    {
        /// <summary>
        /// True as soon as a debugger is attached; false ("debugging is over") when a line or the
        /// end of input arrives on standard input first.
        /// </summary>
        public static bool WaitForDebuggerToAttach()
        {
            // Standard input is read in the background, so the loop can keep checking for the
            // debugger meanwhile.
            var input = Task.Run(() => Console.In.ReadLine());
            while (!Debugger.IsAttached)
            {
                if (input.Wait(100))
                    return false;
            }
            return true;
        }
    }
}
