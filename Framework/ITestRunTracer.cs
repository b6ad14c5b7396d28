using System;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Results;
using TechTalk.SpecRun.Framework.TestSuiteStructure;

namespace TechTalk.SpecRun.Framework
{
    /// <summary>
    /// Told of every step of a run. A tracer may stop the run by raising OnClientCancel or by
    /// throwing TestRunCancelledException from TestStarted or TestFinished.
    /// </summary>
    public interface ITestRunTracer
    {
        event Action OnClientCancel;

        void TestRunStarted(TestSuite testSuite, TestProfile testProfile);
        void TestRunFinished(TestRunResult testRunResult);
        void TestThreadStarted(TestThreadResult testThreadResult);
        void TestThreadFinished(TestThreadResult testThreadResult);
        void TestStarted(TestItemExecutionResult testItemExecutionResult);
        void TestFinished(TestItemExecutionResult testItemExecutionResult);
        void StopReportingCancellations();

        /// <summary>
        /// A negative testThreadId is a run-level message.
        /// </summary>
        void TraceMessage(int testThreadId, string message);
    }
}
