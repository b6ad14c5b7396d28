using System;
using System.Diagnostics;

namespace TechTalk.SpecRun.Framework
{
    /// <summary>
    /// Messages on standard output for the IDE that started the run.
    /// </summary>
    public static class SpecRunMessageUtils
    {
        public static void SendDebugReadyMessage()
        {
            Console.WriteLine("##specrun[debugReady processId='{0}']", Process.GetCurrentProcess().Id);
        }

        public static void SendDebugSkipMessage()
        {
            Console.WriteLine("##specrun[debugSkip]");
        }
    }
}
