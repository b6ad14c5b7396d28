using System;

namespace TechTalk.SpecRun.Framework
{
    /// <summary>
    /// Thrown by a tracer to stop the run before the next test.
    /// </summary>
    public class TestRunCancelledException : Exception
    {
        public TestRunCancelledException() : base("The test run was cancelled.")
        {
        }
    }
}
