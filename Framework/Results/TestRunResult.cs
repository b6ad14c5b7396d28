using System;
using System.Collections.Generic;

namespace TechTalk.SpecRun.Framework.Results
{
    public class TestRunResult
    {
        /// <summary>
        /// Set when a test assembly could not be loaded; the run then concludes ConfigurationError.
        /// </summary>
        public string FrameworkError { get; set; }

        /// <summary>
        /// The tests that were run, in the order they were discovered.
        /// </summary>
        public List<TestItemResult> TestItemResults { get; } = new List<TestItemResult>();
        public TimeSpan Duration { get; set; }

        public TestRunSummary Summary
        {
            get { return new TestRunSummary(this); }
        }
    }
}
