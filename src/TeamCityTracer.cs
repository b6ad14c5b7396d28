/*
 * Reports a run as TeamCity service messages. The run is one suite named after the profile's
 * project, and each test gets a testStarted, an optional testFailed or testIgnored, and a
 * testFinished with its duration. The suite name is saved in TestRunStarted and reused by
 * TestRunFinished, so those two calls must come in that order. Every attribute value is escaped
 * before it is written.
 */
using System;
using System.Text;
using TechTalk.SpecRun.Framework;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Results;
using TechTalk.SpecRun.Framework.TestSuiteStructure;

namespace TechTalk.SpecRun.ConsoleRunner
{
    /// <summary>
    /// Writes TeamCity service messages to standard output. There is no keyboard to watch, so
    /// OnClientCancel is never raised.
    /// </summary>
    public class TeamCityTracer : ITestRunTracer
    {
        private string suiteName;

#pragma warning disable 67
        public event Action OnClientCancel;
#pragma warning restore 67

        public void TestRunStarted(TestSuite testSuite, TestProfile testProfile)
        {
            // If TestRunFinished runs without this call first, suiteName is null and Escape writes
            // name=''.
            suiteName = testProfile.TestProfileSettings.ProjectName;
            WriteServiceMessage("testSuiteStarted", "name", suiteName);
        }

        public void TestRunFinished(TestRunResult testRunResult)
        {
            WriteServiceMessage("testSuiteFinished", "name", suiteName);
        }

        // Threads and cancellations have no TeamCity messages.
        public void TestThreadStarted(TestThreadResult testThreadResult)
        {
        }

        public void TestThreadFinished(TestThreadResult testThreadResult)
        {
        }

        public void TestStarted(TestItemExecutionResult testItemExecutionResult)
        {
            WriteServiceMessage("testStarted", "name", testItemExecutionResult.ExecutionTitle);
        }

        public void TestFinished(TestItemExecutionResult testItemExecutionResult)
        {
            var name = testItemExecutionResult.ExecutionTitle;
            var result = testItemExecutionResult.Result;
            // Groups other than the four below, such as passed tests, get only the testFinished
            // message.
            switch (result.ResultType.GetGroup())
            {
                case TestNodeResultTypeGroup.Failed:
                case TestNodeResultTypeGroup.ConfigError:
                    WriteServiceMessage("testFailed", "name", name, "message", result.Error, "details", result.StackTrace);
                    break;
                case TestNodeResultTypeGroup.Skipped:
                case TestNodeResultTypeGroup.Pending:
                    // When there is no error text, the result type's name is used instead, for
                    // example message='Ignored'.
                    WriteServiceMessage("testIgnored", "name", name, "message", result.Error ?? result.ResultType.ToString());
                    break;
            }
            // The duration is truncated, not rounded, so 12.7 ms becomes duration='12'.
            WriteServiceMessage("testFinished", "name", name, "duration", ((long)result.Duration.TotalMilliseconds).ToString());
        }

        public void StopReportingCancellations()
        {
        }

        public void TraceMessage(int testThreadId, string message)
        {
            // The thread id is dropped, so TeamCity gets only the text.
            WriteServiceMessage("message", "text", message);
        }

        private static void WriteServiceMessage(string messageName, params string[] attributeNamesAndValues)
        {
            var message = new StringBuilder("##teamcity[" + messageName);
            // The arguments come as name, value pairs. An odd count makes index i + 1 throw
            // IndexOutOfRangeException.
            for (int i = 0; i < attributeNamesAndValues.Length; i += 2)
                message.AppendFormat(" {0}='{1}'", attributeNamesAndValues[i], Escape(attributeNamesAndValues[i + 1]));
            Console.WriteLine(message.Append("]"));
        }

        private static string Escape(string value)
        {
            // The pipe is replaced first so the pipes added by the later replacements are not
            // doubled. For example, "'quotes' | [brackets]" becomes "|'quotes|' || |[brackets|]".
            // A null value becomes empty.
            return (value ?? "").Replace("|", "||").Replace("'", "|'").Replace("\n", "|n").Replace("\r", "|r").Replace("[", "|[").Replace("]", "|]");
        }
    }
}
