using System;

namespace TechTalk.SpecRun.Framework.Results
{
    public class TestThreadResult
    {
        public int ThreadId { get; set; }

        /// <summary>
        /// The exception that ended the thread, else null.
        /// </summary>
        public Exception TestThreadError { get; set; }
    }
}
