/*
 * One execution's outcome: its result type, the unwrapped exception's message and stack trace, and
 * its duration.
 */
using System;

namespace TechTalk.SpecRun.Framework.Results
{
    public class TestResult
    {
        public TestNodeResultType ResultType { get; set; }
        public string Error { get; set; }
        public string StackTrace { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
