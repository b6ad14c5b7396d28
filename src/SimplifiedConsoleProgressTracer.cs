/*
 * Reports test-run events to the console, one unformatted line at a time. It writes the discovered
 * test count at the start, then each finished test's result and title with details for failures,
 * errors from test threads and trace messages, and "Done." at the end. Only TestFinished takes the
 * lock.
 */
using System;
using System.Linq;
using TechTalk.SpecRun.Framework;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Results;
using TechTalk.SpecRun.Framework.TestSuiteStructure;

namespace TechTalk.SpecRun.ConsoleRunner
{
    /// <summary>
    /// Plain lines with no cursor moves, for redirected output and the Visual Studio
    /// integrations. There is no keyboard to watch, so OnClientCancel is never raised.
    /// </summary>
    public class SimplifiedConsoleProgressTracer : ITestRunTracer
    {
        private readonly object writeSynchRoot = new object();

#pragma warning disable 67
        public event Action OnClientCancel;
#pragma warning restore 67

        public void TestRunStarted(TestSuite testSuite, TestProfile testProfile)
        {
            // Counts the sequence after filtering, so a filter that selects one test gives
            // "Discovered 1 tests".
            Console.WriteLine("Discovered {0} tests", testSuite.GetTestSequence().Count());
        }

        public void TestRunFinished(TestRunResult testRunResult)
        {
            Console.WriteLine("Done.");
            if (testRunResult.FrameworkError != null)
                Console.WriteLine(testRunResult.FrameworkError);
        }

        // Starts and cancellations print nothing.
        public void TestThreadStarted(TestThreadResult testThreadResult)
        {
        }

        public void TestThreadFinished(TestThreadResult testThreadResult)
        {
            // A thread that ends without an error prints nothing.
            if (testThreadResult.TestThreadError != null)
                Console.WriteLine("Thread#{0} stopped: {1}", testThreadResult.ThreadId, testThreadResult.TestThreadError.Message);
        }

        public void TestStarted(TestItemExecutionResult testItemExecutionResult)
        {
        }

        public void TestFinished(TestItemExecutionResult testItemExecutionResult)
        {
            // The lock keeps a failure's lines together when several threads finish at once.
            lock (writeSynchRoot)
            {
                // Prints, for example, "Failed: fails with 'quotes' | [brackets]". Only the Failed
                // group adds the indented error and the stack trace. The error text is written
                // raw, so "broken\nbadly" spans two lines.
                Console.WriteLine("{0}: {1}", testItemExecutionResult.ResultType, testItemExecutionResult.ExecutionTitle);
                if (testItemExecutionResult.ResultType.GetGroup() == TestNodeResultTypeGroup.Failed)
                {
                    Console.WriteLine("  " + testItemExecutionResult.Result.Error);
                    Console.WriteLine(testItemExecutionResult.Result.StackTrace);
                }
            }
        }

        public void StopReportingCancellations()
        {
        }

        public void TraceMessage(int testThreadId, string message)
        {
            // A negative thread id prints the bare message. Ids of 0 and up get a prefix, as in
            // "Thread#0: text".
            Console.WriteLine(testThreadId < 0 ? message : string.Format("Thread#{0}: {1}", testThreadId, message));
        }
    }
}
