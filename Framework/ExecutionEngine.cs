/*
 * Runs a test suite in three calls whose order the code relies on. PrepareTestProfile fills the
 * names and id used in the log and report title, InitEnvironment creates the output folder and
 * enters the base folder, and ExecuteTestSuite does the run. ExecuteTestSuite loads each assembly,
 * finds test methods by reflection, filters them, and lets threads drain one shared queue,
 * retrying each test while it fails. It then makes ReportFilePath absolute and writes the HTML
 * report, so TraceSummary, which prints the same lines, belongs after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Results;
using TechTalk.SpecRun.Framework.TestSuiteStructure;

namespace TechTalk.SpecRun.Framework
{
    /// <summary>
    /// Discovers, filters and runs the tests of the profile's assemblies on its test threads, and
    /// reports to the tracer, the log, the console and the HTML report.
    /// </summary>
    public class ExecutionEngine
    {
        /// <summary>
        /// Fills what the profile left out.
        /// </summary>
        public void PrepareTestProfile(TestProfile testProfile)
        {
            var settings = testProfile.TestProfileSettings;
            // The project name comes from the first listed assembly only, e.g. "bin\My.Specs.dll"
            // gives "My.Specs"; with no assemblies it stays null.
            if (settings.ProjectName == null && testProfile.TestAssemblyPaths.Count > 0)
                settings.ProjectName = Path.GetFileNameWithoutExtension(testProfile.TestAssemblyPaths[0]);
            settings.Name = settings.Name ?? "Default";
            // Local start time to the second, with no colons in the time part; an id already set
            // is kept.
            settings.UniqueId = settings.UniqueId ?? DateTime.Now.ToString("yyyy-MM-ddTHHmmss");
        }

        public void InitEnvironment(TestProfile testProfile)
        {
            // OutputFolder is combined with BaseFolder, so BaseFolder must be set before this
            // call.
            Directory.CreateDirectory(testProfile.TestProfileSettings.OutputFolder);
            Directory.SetCurrentDirectory(testProfile.TestProfileSettings.BaseFolder);
        }

        public TestRunResult ExecuteTestSuite(TestProfile testProfile, TestRunExecutionConfiguration configuration)
        {
            var stopwatch = Stopwatch.StartNew();
            var tracer = configuration.TestRunTracer;
            var testRun = new TestRunResult();
            var testItems = new List<TestItemResult>();
            foreach (var assemblyPath in testProfile.TestAssemblyPaths)
            {
                try
                {
                    // Path.Combine keeps an absolute assembly path as it is and puts a relative
                    // one under the base folder.
                    var assembly = Assembly.LoadFrom(Path.Combine(testProfile.TestProfileSettings.BaseFolder, assemblyPath));
                    testItems.AddRange(DiscoverTests(assembly).Select(testNode => new TestItemResult(testNode)));
                }
                catch (Exception ex)
                {
                    // A failing assembly does not stop the run: the others still load, and this
                    // message, the last one if several fail, makes the summary conclude
                    // ConfigurationError.
                    testRun.FrameworkError = string.Format("Test assembly '{0}' could not be loaded: {1}", assemblyPath, ex.Message);
                    configuration.Logger.Log(testRun.FrameworkError);
                    tracer.TraceMessage(-1, testRun.FrameworkError);
                }
            }
            // Filtering keeps discovery order, which is the order the queue hands tests out.
            testItems = testItems.Where(testItem => IsSelected(testItem, testProfile.FilterConfiguration.FilterExpression)).ToList();

            // A debugged run uses one thread. The profile is changed too, so the tracer shows one
            // thread.
            if (configuration.TestDebuggingMode)
                testProfile.ExecutionSettings.TestThreadCount = 1;

            configuration.Logger.Log(string.Format("Test run started: {0} {1}, {2} tests on {3} threads",
                                                   testProfile.TestProfileSettings.ProjectName, testProfile.TestProfileSettings.Name,
                                                   testItems.Count, testProfile.ExecutionSettings.TestThreadCount));
            tracer.TestRunStarted(new TestSuite(testItems.Select(testItem => testItem.TestNode)), testProfile);

            // Every thread takes the next test from one shared queue until it is empty or the run
            // is cancelled. Tests already running are let finish.
            var cancellation = new CancellationTokenSource();
            tracer.OnClientCancel += cancellation.Cancel;
            var queue = new ConcurrentQueue<TestItemResult>(testItems);
            // Each thread gets its own id, 0 to TestThreadCount - 1, through the lambda parameter.
            // A count of 0 starts no threads, so no test gets a result; a negative count makes
            // Enumerable.Range throw.
            var threads = Enumerable.Range(0, testProfile.ExecutionSettings.TestThreadCount)
                .Select(threadId => new Thread(() => RunTestThread(threadId, queue, testProfile.ExecutionSettings.RetryCount, configuration, cancellation))).ToList();
            threads.ForEach(thread => thread.Start());
            // Join waits for every thread, so all results exist before they are collected.
            threads.ForEach(thread => thread.Join());
            tracer.OnClientCancel -= cancellation.Cancel;
            tracer.StopReportingCancellations();

            // Tests that a cancel kept from running have no result and are left out.
            testRun.TestItemResults.AddRange(testItems.Where(testItem => testItem.Result != null));
            testRun.Duration = stopwatch.Elapsed;
            // Made absolute here, so the summary can show the report's full path.
            configuration.ReportFilePath = Path.Combine(testProfile.TestProfileSettings.OutputFolder, configuration.ReportFilePath);
            WriteReport(testRun, testProfile, configuration);
            tracer.TestRunFinished(testRun);
            return testRun;
        }

        public void TraceSummary(TestRunResult testRun, TestRunExecutionConfiguration configuration)
        {
            foreach (var line in GetSummaryLines(testRun, configuration))
            {
                Console.WriteLine(line);
                configuration.Logger.Log(line);
            }
        }

        /// <summary>
        /// Shared by TraceSummary and WriteReport, so console, log and report show the same lines.
        /// </summary>
        private static IEnumerable<string> GetSummaryLines(TestRunResult testRun, TestRunExecutionConfiguration configuration)
        {
            var summary = testRun.Summary;
            yield return "Result: " + summary.ConcludedResult;
            // Counts are listed best type first, e.g. "Total: 5, Succeeded: 3, Failed: 2"; an
            // empty run gives "Total: 0".
            yield return string.Format("Total: {0}{1}", summary.Total, string.Concat(summary.ResultCounts.Select(count => string.Format(", {0}: {1}", count.Key, count.Value))));
            yield return string.Format("Duration: {0:0.000}s", testRun.Duration.TotalSeconds);
            yield return "Report: " + configuration.ReportFilePath;
            if (configuration.BuildServerMode)
                yield return "This was a build server run.";
        }

        private static void WriteReport(TestRunResult testRun, TestProfile testProfile, TestRunExecutionConfiguration configuration)
        {
            // Text taken from the profile or the tests is HTML-encoded; the result type is an enum
            // name and is written as is.
            var title = WebUtility.HtmlEncode(testProfile.TestProfileSettings.ProjectName + " - " + testProfile.TestProfileSettings.Name);
            var html = new StringBuilder();
            html.AppendFormat("<html><head><meta charset=\"utf-8\"><title>{0}</title></head><body><h1>{0}</h1>", title).AppendLine();
            foreach (var line in GetSummaryLines(testRun, configuration))
                html.AppendFormat("<p>{0}</p>", WebUtility.HtmlEncode(line)).AppendLine();
            html.AppendLine("<table><tr><th>Test</th><th>Result</th><th>Duration</th><th>Error</th></tr>");
            foreach (var testItem in testRun.TestItemResults)
            {
                html.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2:0.000}s</td><td><pre>{3}</pre></td></tr>",
                                  WebUtility.HtmlEncode(testItem.Title), testItem.Result.ResultType,
                                  testItem.Result.Duration.TotalSeconds, WebUtility.HtmlEncode(testItem.Result.Error)).AppendLine();
            }
            html.AppendLine("</table></body></html>");
            // Creates the report's own folder, which differs from the output folder when
            // ReportFilePath names a subfolder or another absolute location.
            Directory.CreateDirectory(Path.GetDirectoryName(configuration.ReportFilePath));
            File.WriteAllText(configuration.ReportFilePath, html.ToString());
        }

        private static IEnumerable<TestNode> DiscoverTests(Assembly assembly)
        {
            // GetMethods with these flags also returns public methods inherited from base classes.
            return from type in assembly.GetExportedTypes()
                   where type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
                   from method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                   let testAttribute = method.GetCustomAttribute<TestAttribute>()
                   where testAttribute != null && method.GetParameters().Length == 0
                   select new TestNode(testAttribute.Title, testAttribute.Tags, method);
        }

        /// <summary>
        /// "|" separates alternatives, "&amp;" terms that must all match. A term is "@tag" or text
        /// that the title or the id contains, case ignored; "!" negates it.
        /// </summary>
        private static bool IsSelected(TestItemResult testItem, string filterExpression)
        {
            if (string.IsNullOrWhiteSpace(filterExpression))
                return true;
            // "|" binds looser than "&" and there are no parentheses: "@smoke & !slow | login"
            // selects tests tagged smoke whose title and id lack "slow", plus any whose title or
            // id contains "login". An empty term matches everything, since IndexOf of "" is 0, so
            // "a|" selects all tests.
            return filterExpression.Split('|').Any(alternative => alternative.Split('&').All(term => MatchesTerm(testItem, term.Trim())));
        }

        private static bool MatchesTerm(TestItemResult testItem, string term)
        {
            // Negation recurses, so "!!x" equals "x", and a space after "!" is allowed.
            if (term.StartsWith("!"))
                return !MatchesTerm(testItem, term.Substring(1).Trim());
            // Tags are compared whole and case-insensitively; "@" alone looks for an empty tag.
            if (term.StartsWith("@"))
                return testItem.TestNode.Tags.Contains(term.Substring(1), StringComparer.OrdinalIgnoreCase);
            return testItem.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   testItem.Id.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void RunTestThread(int threadId, ConcurrentQueue<TestItemResult> queue, int retryCount, TestRunExecutionConfiguration configuration, CancellationTokenSource cancellation)
        {
            var testThreadResult = new TestThreadResult { ThreadId = threadId };
            configuration.TestRunTracer.TestThreadStarted(testThreadResult);
            try
            {
                TestItemResult testItem;
                // Cancellation is checked only between tests, so the test in hand finishes first.
                while (!cancellation.IsCancellationRequested && queue.TryDequeue(out testItem))
                    RunTestItem(testItem, threadId, retryCount, configuration);
            }
            catch (TestRunCancelledException)
            {
                // A tracer's TestRunCancelledException stops this thread and, through the shared
                // token, all the others before their next test.
                cancellation.Cancel();
            }
            catch (Exception ex)
            {
                // Any other exception ends only this thread; the other threads keep draining the
                // queue.
                testThreadResult.TestThreadError = ex;
            }
            configuration.TestRunTracer.TestThreadFinished(testThreadResult);
        }

        private static void RunTestItem(TestItemResult testItem, int threadId, int retryCount, TestRunExecutionConfiguration configuration)
        {
            var tracer = configuration.TestRunTracer;
            // Runs at most retryCount + 1 times and stops at the first result other than Failed.
            // With retryCount 2, Failed, Failed, Succeeded gives a third execution titled "X
            // (retry 2)" with RandomlyFailed; three failures leave Failed. Ignored, Pending and
            // Inconclusive are not retried.
            for (int executionIndex = 0; executionIndex <= retryCount; executionIndex++)
            {
                var execution = new TestItemExecutionResult
                                {
                                    TestItemResult = testItem,
                                    ExecutionTitle = executionIndex == 0 ? testItem.Title : string.Format("{0} (retry {1})", testItem.Title, executionIndex),
                                    ThreadId = threadId,
                                    TestItemExecutionIndex = executionIndex
                                };
                if (executionIndex > 0)
                    tracer.TraceMessage(threadId, "Retrying failed test: " + testItem.Title);
                tracer.TestStarted(execution);

                var result = Execute(testItem.TestNode);
                // A test that passes only on a retry is unreliable, not good.
                if (executionIndex > 0 && result.ResultType == TestNodeResultType.Succeeded)
                    result.ResultType = TestNodeResultType.RandomlyFailed;
                // The item's result is overwritten on each execution, so it keeps the last one.
                execution.Result = testItem.Result = result;

                configuration.Logger.Log(string.Format("{0}: {1}{2}", result.ResultType, execution.ExecutionTitle, result.Error == null ? "" : " - " + result.Error));
                tracer.TestFinished(execution);
                if (result.ResultType != TestNodeResultType.Failed)
                    return;
            }
        }

        private static TestResult Execute(TestNode testNode)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new TestResult { ResultType = TestNodeResultType.Succeeded };
            // The "ignore" tag, in any casing, gives Ignored without creating an instance.
            if (testNode.Tags.Contains("ignore", StringComparer.OrdinalIgnoreCase))
            {
                result.ResultType = TestNodeResultType.Ignored;
            }
            else
            {
                try
                {
                    // A new instance for each execution, retries included, so no instance state
                    // carries over.
                    var instance = Activator.CreateInstance(testNode.Method.DeclaringType);
                    // Dispose runs even when the test throws; an exception from Dispose itself is
                    // caught below like a test failure.
                    try
                    {
                        testNode.Method.Invoke(instance, null);
                    }
                    finally
                    {
                        (instance as IDisposable)?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Invoke wraps the test's own exception in TargetInvocationException;
                    // unwrapping reports the test's message and stack trace. A failing constructor
                    // lands here too.
                    var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    result.ResultType = GetResultType(error);
                    result.Error = error.Message;
                    result.StackTrace = error.StackTrace;
                }
            }
            // The duration includes creating and disposing the instance.
            result.Duration = stopwatch.Elapsed;
            return result;
        }

        // Test frameworks signal these outcomes with exception types of their own.
        private static TestNodeResultType GetResultType(Exception error)
        {
            var typeName = error.GetType().Name;
            // Checks, in this order, for a case-sensitive substring of the simple type name:
            // "PendingStepException" gives Pending, "IgnoreException" Ignored,
            // "AssertionException" Failed.
            if (typeName.Contains("Pending"))
                return TestNodeResultType.Pending;
            if (typeName.Contains("Inconclusive"))
                return TestNodeResultType.Inconclusive;
            if (typeName.Contains("Ignore"))
                return TestNodeResultType.Ignored;
            return TestNodeResultType.Failed;
        }
    }
}
