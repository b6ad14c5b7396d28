/*
 * Options for one run, passed to ExecutionEngine; ExecuteTestSuite replaces ReportFilePath with
 * its absolute path under the output folder, so the value changes during a run.
 */
using TechTalk.SpecRun.Framework.Logging;

namespace TechTalk.SpecRun.Framework
{
    public class TestRunExecutionConfiguration
    {
        /// <summary>
        /// Relative to the output folder, or absolute.
        /// </summary>
        public string ReportFilePath { get; set; }
        public ITestRunTracer TestRunTracer { get; set; }
        public ITestLogger Logger { get; set; }
        public bool BuildServerMode { get; set; }
        public bool TestDebuggingMode { get; set; }
    }
}
