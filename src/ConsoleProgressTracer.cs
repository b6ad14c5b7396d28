/*
 * Draws a live status panel on the console during a test run: one row per test thread, with a
 * character per test and a colored message, followed by a progress line with a percentage and a
 * remaining-time estimate. TestRunStarted must be called first, because it sizes the per-thread
 * state, draws the panel and starts a background key watcher. The test and thread callbacks then
 * update that shared per-thread state and redraw through WriteStatus, which moves the cursor back
 * to the top of the panel and rewrites it under a lock. Ctrl+C sets a cancelling flag, which the
 * next TestStarted or TestFinished turns into an exception unless StopReportingCancellations was
 * called. TestRunFinished stops the watcher and prints the final panel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TechTalk.SpecRun.Framework;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Logging;
using TechTalk.SpecRun.Framework.Results;
using TechTalk.SpecRun.Framework.TestSuiteStructure;

namespace TechTalk.SpecRun.ConsoleRunner
{
    public class ConsoleProgressTracer : ITestRunTracer
    {
        /// <summary>
        /// Per-thread state read by the panel. Status starts with the "Thread#n: " prefix, then
        /// gets one character per test: "." while a test runs, replaced by a result letter when the
        /// test finishes.
        /// </summary>
        class TestThreadInfo
        {
            public readonly StringBuilder Status;
            public TestThreadResult Result;
            public string TraceMessage;
            public TestItemExecutionResult CurrentTestExecution;

            public TestThreadInfo(int threadId)
            {
                Status = new StringBuilder("Thread#" + threadId + ": ");
            }
        }

        const ConsoleColor DefaultColor = ConsoleColor.Gray;
        private int threadCount;
        private int testCount;
        private int completedTestCount;
        private int rowLength;
        /// <summary>
        /// Indexed directly by the thread id from the callbacks, so those ids must lie in
        /// 0..threadCount-1.
        /// </summary>
        private TestThreadInfo[] testRunStatus;
        private bool reportCancellations = true;
        /// <summary>
        /// Measures the time since the last redraw, for the 200 ms throttle in WriteStatus.
        /// totalTimeStopwatch runs for the whole run and feeds the remaining-time estimate.
        /// </summary>
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly object writeStatusSynchRoot = new object();
        /// <summary>
        /// Written by the key-watcher thread and read by the test threads in EvaluateCancelling and
        /// by the watcher loop itself.
        /// </summary>
        private bool cancelling;
        private readonly Stopwatch totalTimeStopwatch = new Stopwatch();
        private Thread ctrlCThread;
        /// <summary>
        /// True between TestRunStarted and TestRunFinished. TraceMessage uses it to decide whether
        /// a global message must be inserted above the panel or can be printed plainly.
        /// </summary>
        private bool isTestStatusOnDisplay;

        public event Action OnClientCancel;

        /// <summary>
        /// The panel depends on moving the cursor, so ConsoleRunnerEngine uses this tracer only
        /// when the console reports a positive largest window width, and otherwise picks the
        /// simplified tracer.
        /// </summary>
        public static bool IsEnabled()
        {
            return Console.LargestWindowWidth > 0;
        }

        public void TestRunStarted(TestSuite testSuite, TestProfile testProfile)
        {
            threadCount = testProfile.ExecutionSettings.TestThreadCount;
            testCount = testSuite.GetTestSequence().Count();
            // Read once per run, so later changes to the buffer width are not seen. All truncation
            // and padding use this width.
            rowLength = Console.BufferWidth;
            testRunStatus = Enumerable.Range(0, threadCount).Select(i => new TestThreadInfo(i)).ToArray();
            Console.WriteLine();
            Console.WriteLine("SpecRun Console Tracer - press CTRL+C to stop before starting the next test");
            Console.WriteLine();
            Console.WriteLine("Discovered {0} tests", testCount);

            // Ctrl+C now arrives as a key that ConsoleInputWatcher reads, instead of ending the
            // process. Ctrl+Break still raises CancelKeyPress, and the handler does not set
            // Cancel, so the process still stops after the message.
            Console.TreatControlCAsInput = true;
            Console.CancelKeyPress += ConsoleOnCtrlBreakPress;
            // A background thread, so it cannot keep the process alive after the run ends.
            ctrlCThread = new Thread(ConsoleInputWatcher);
            ctrlCThread.IsBackground = true;
            ctrlCThread.Start();

            totalTimeStopwatch.Start();
            stopwatch.Start();
            
            // The first draw prints threadCount rows plus one progress line. ResetPosition later
            // moves up exactly that many lines, so every redraw must print the same number of
            // lines.
            WriteTestStatus();
            isTestStatusOnDisplay = true;
        }

        private void ConsoleInputWatcher()
        {
            // Polls every 250 ms rather than blocking in ReadKey, so the loop can notice
            // cancelling. It ends after the first Ctrl+C.
            while (!cancelling)
            {
                if (Console.KeyAvailable)
                {
                    var key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.C && key.Modifiers == ConsoleModifiers.Control)
                    {
                        ConsoleOnCtrlCPress();
                        return;
                    }
                }
                else
                {
                    Thread.Sleep(250);
                }
            }
        }

        private void ConsoleOnCtrlCPress()
        {
            // The forced redraw leaves the cursor just below the panel, so the cancel message is
            // printed beneath it instead of over a thread row.
            WriteStatus(null, force:true);

            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("CTRL+C pressed - cancelling... ");
            Console.ForegroundColor = DefaultColor;
            cancelling = true;

            // Copied to a local so the delegate cannot change to null between the check and the
            // call.
            var handler = OnClientCancel;
            if (handler != null) handler();
        }

        private void ConsoleOnCtrlBreakPress(object sender, ConsoleCancelEventArgs consoleCancelEventArgs)
        {
            WriteStatus(null, force:true);

            Console.WriteLine("CTRL+Break pressed - stopping immediately. To stop test execution gracefully use Ctrl+C.");
        }

        private void ResetPosition()
        {
            // After each redraw the cursor sits on the line below the panel, so moving up
            // threadCount+1 lines returns it to the first thread row.
            Console.SetCursorPosition(0, Console.CursorTop-threadCount-1);
        }

        private void WriteTestStatus()
        {
            // Leaves room for a message after the longest status, at most 20 columns or a quarter
            // of the row. If that does not fit, the same number of leading characters is cut from
            // every row so the newest results stay visible. Example: rowLength 80 and a longest
            // status of 75 give 95, so startIndex is 16 and each row loses its first 16
            // characters, prefix included.
            int maxWidth = testRunStatus.Max(trs => trs.Status.Length);
            maxWidth += Math.Min(20, rowLength/4);
            int startIndex = maxWidth < rowLength ? 0 : maxWidth - rowLength + 1;

            foreach (TestThreadInfo thread in testRunStatus)
            {
                string text = thread.Status.ToString();
                // A row shorter than startIndex becomes empty.
                text = startIndex == 0 ? text : (startIndex >= text.Length ? "" : text.Substring(startIndex));

                WriteThreadStatusLine(text, thread);
            }
            if (testCount > 0)
            {
                // Integer division truncates, so 7 of 9 tests shows "77% completed".
                string percentText = string.Format("{0}% completed", (completedTestCount*100/testCount));

                // An estimate is shown only while the run is partly done. Example: 30 of 120 tests
                // after 50 s gives a ratio of 0.25, an estimated total of 200 s and 150 s
                // remaining. That is 100 or more, so it shows (150+30)/60 = 3 minutes, rounded to
                // the nearest minute. Elapsed time is counted in whole seconds, so the estimate is
                // 0 during the first second.
                if (completedTestCount > 0 && completedTestCount < testCount)
                {
                    // micro-est: calculate remaining time
                    double completedRatio = (double)completedTestCount / testCount;
                    long elapsedSeconds = totalTimeStopwatch.ElapsedMilliseconds/1000;
                    long totalEstimatedSeconds = (long)(elapsedSeconds/completedRatio);
                    long remainingSeconds = totalEstimatedSeconds - elapsedSeconds;
                    if (remainingSeconds < 100)
                    {
                        percentText += string.Format(", {0} seconds remaining", remainingSeconds);
                    }
                    else
                    {
                        percentText += string.Format(", {0} minutes remaining", (remainingSeconds + 30)/60);
                    }
                }
                WriteLineWithClean(percentText);
            } 
            else
            {
                WriteLineWithClean("");
            }
        }

        /// <summary>
        /// Picks one message per row, in this priority: a thread error (the whole row turns red),
        /// then a trace message (cyan), then the title of the current test (dark cyan, or red once
        /// its result is in the Failed group).
        /// </summary>
        private void WriteThreadStatusLine(string text, TestThreadInfo threadStatus)
        {
            ConsoleColor foregroundColor = DefaultColor;
            ConsoleColor combinedMessageColor = DefaultColor;
            var testThreadResult = threadStatus.Result;
            string combinedMessage = "";
            if (testThreadResult != null && testThreadResult.TestThreadError != null)
            {
                combinedMessage = testThreadResult.TestThreadError.Message;
                combinedMessageColor = ConsoleColor.Red;
                foregroundColor = ConsoleColor.Red;
            }
            else if (!string.IsNullOrEmpty(threadStatus.TraceMessage))
            {
                combinedMessage = threadStatus.TraceMessage;
                combinedMessageColor = ConsoleColor.Cyan;
            }
            else if (threadStatus.CurrentTestExecution != null)
            {
                combinedMessage = threadStatus.CurrentTestExecution.ExecutionTitle;
                var testTarget = threadStatus.CurrentTestExecution.TestItemResult.TestNode.TestTarget;
                // The target is appended only when it is not "Default".
                if (testTarget != "Default")
                    combinedMessage = string.Format("{0} (target: {1})", combinedMessage, testTarget);
                combinedMessageColor = ConsoleColor.DarkCyan;
                if (threadStatus.CurrentTestExecution.Result != null && threadStatus.CurrentTestExecution.ResultType.GetGroup() == TestNodeResultTypeGroup.Failed)
                    combinedMessageColor = ConsoleColor.Red;
            }
            if (combinedMessage.Length > 0)
            {
                // Line breaks are flattened so the message stays on one row, keeping the panel's
                // line count fixed.
                combinedMessage = " " + combinedMessage.Replace(Environment.NewLine, " ").Replace('\n', ' ');
                text = text.TrimEnd();
            }

            Console.ForegroundColor = foregroundColor;
            // Colors each character by its result letter: S green, E red, I, W and ? yellow, P
            // dark magenta. Other characters, such as the prefix and the "." of a running test,
            // use the row's base color.
            foreach (var c in text)
            {
                switch (c)
                {
                    case 'S':
                        Console.ForegroundColor = ConsoleColor.Green;
                        break;
                    case 'E':
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;
                    case 'I':
                    case 'W':
                    case '?':
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;
                    case 'P':
                        Console.ForegroundColor = ConsoleColor.DarkMagenta;
                        break;
                    default:
                        Console.ForegroundColor = foregroundColor;
                        break;
                }
                Console.Write(c);
            }

            // The message is cut to the columns left after the status, minus one, so it does not
            // fill the buffer's last column.
            if (combinedMessage.Length > rowLength - text.Length - 1)
                combinedMessage = combinedMessage.Substring(0, rowLength - text.Length - 1);

            Console.ForegroundColor = combinedMessageColor;
            Console.Write(combinedMessage);
            Console.ForegroundColor = DefaultColor;
            // Padding with spaces up to rowLength-1 erases text left on that row by an earlier,
            // longer redraw.
            Console.WriteLine(new string(' ', rowLength - text.Length - combinedMessage.Length - 1));
        }

        /// <summary>
        /// Splits the text into lines and writes each one with a prefix: prefix on the first line
        /// and nextLinePrefix (which defaults to prefix) on the rest. Each line is padded to clear
        /// old panel content. A line of rowLength characters or more is broken at rowLength-1, and
        /// the rest continues with a two-space indent. Example: with rowLength 80, a 100-character
        /// line is written as 79 characters, then as "  " plus the remaining 21.
        /// </summary>
        private void WriteLineWithClean(string text, string prefix = "", string nextLinePrefix = null, TextWriter resultWriter = null)
        {
            resultWriter = resultWriter ?? Console.Out;
            // CRLF is normalized first, so the split on '\n' leaves no stray '\r' characters.
            text = text.Replace(Environment.NewLine, "\n");
            string[] parts = text.Split(new[]{'\n'}, StringSplitOptions.None);
            nextLinePrefix = nextLinePrefix ?? prefix;

            bool first = true;
            foreach (string part in parts) // multiline
            {
                string line = (first ? prefix : nextLinePrefix) + part;
                first = false;
                while (line.Length >= rowLength)
                {
                    resultWriter.WriteLine(line.Substring(0, rowLength-1));
                    line = "  " + line.Substring(rowLength - 1); // only allow (rowLength - 2) characters
                }
                resultWriter.Write(line);
                resultWriter.WriteLine(new string(' ', rowLength - line.Length - 1));
            }
        }

        /// <summary>
        /// Stops the key watcher and restores the console's normal Ctrl+C handling before the final
        /// forced redraw. The flag is then cleared so later global trace messages print as plain
        /// lines.
        /// </summary>
        public void TestRunFinished(TestRunResult testRunResult)
        {
            if (ctrlCThread != null)
            {
                if (ctrlCThread.IsAlive)
                    ctrlCThread.Abort();
                ctrlCThread = null;
            }
            Console.CancelKeyPress -= ConsoleOnCtrlBreakPress;
            Console.TreatControlCAsInput = false;
            WriteStatus(null, force:true);
            isTestStatusOnDisplay = false;
            Console.WriteLine();
            Console.WriteLine("Done.");
            if (testRunResult.FrameworkError != null)
                Console.WriteLine(testRunResult.FrameworkError);
        }

        public void TestThreadStarted(TestThreadResult testThreadResult)
        {
        }

        /// <summary>
        /// Stores the thread result so WriteThreadStatusLine shows its error. The redraw is forced
        /// only when there is an error.
        /// </summary>
        public void TestThreadFinished(TestThreadResult testThreadResult)
        {
            testRunStatus[testThreadResult.ThreadId].TraceMessage = "";
            testRunStatus[testThreadResult.ThreadId].Result = testThreadResult;
            WriteStatus(null, force: testThreadResult.TestThreadError != null);
        }

        private void WriteStatus(TestItemExecutionResult errorResult, bool force = false)
        {
            // Unforced redraws without an error are skipped if the last redraw was less than 200
            // ms ago. A failed result is always drawn so that its details are printed.
            if (!force && errorResult == null && stopwatch.ElapsedMilliseconds < 200) return; // too often update would slow down the test running

            WriteMessageOnStatusDisplay(() =>
                                            {
                                                if (errorResult != null)
                                                {
                                                    Console.ForegroundColor = ConsoleColor.Red;
                                                    // The error is written to standard error at the
                                                    // panel's position, and the panel is then redrawn
                                                    // below it, so errors build up above the panel.
                                                    WriteLineWithClean(errorResult.TestItemResult.Title + ": " + errorResult.Result.Error, "[ERROR] ", "        ", Console.Error);
                                                    if (!string.IsNullOrEmpty(errorResult.Result.StackTrace))
                                                    {
                                                        Console.ForegroundColor = ConsoleColor.DarkRed;
                                                        WriteLineWithClean(errorResult.Result.StackTrace, "  ", resultWriter: Console.Error);
                                                    }
                                                    Console.ForegroundColor = DefaultColor;
                                                }
                                            });
            // Restarted only after an actual redraw, so the throttle measures time since the last
            // draw.
            stopwatch.Restart();
        }

        private void WriteMessageOnStatusDisplay(Action statusWriter)
        {
            // Test threads call in at the same time. Moving the cursor, writing the content and
            // redrawing the panel must happen as one unit, or the cursor arithmetic in
            // ResetPosition goes wrong.
            lock (writeStatusSynchRoot)
            {
                ResetPosition();
                statusWriter();
                WriteTestStatus();
            }
        }

        public void TestStarted(TestItemExecutionResult testItemExecutionResult)
        {
            // Callbacks with a negative thread id have no panel row.
            if (testItemExecutionResult.ThreadId < 0) return;
            var threadInfo = testRunStatus[testItemExecutionResult.ThreadId];
            // If a trace message was showing, the redraw is forced so the message disappears at
            // once.
            bool hadTrace = !string.IsNullOrEmpty(threadInfo.TraceMessage);
            threadInfo.TraceMessage = "";
            // Placeholder for the running test, which TestFinished replaces with the result
            // letter.
            threadInfo.Status.Append(".");
            threadInfo.CurrentTestExecution = testItemExecutionResult;
            WriteStatus(null, force: hadTrace);

            EvaluateCancelling();
        }

        public void TestFinished(TestItemExecutionResult testItemExecutionResult)
        {
            // Only the execution with index 0 advances the progress count. Interlocked is used
            // because several test threads finish tests concurrently.
            if (testItemExecutionResult.TestItemExecutionIndex == 0)
            {
                Interlocked.Increment(ref completedTestCount);
            }

            if (testItemExecutionResult.ThreadId < 0) return;
            var threadInfo = testRunStatus[testItemExecutionResult.ThreadId];
            threadInfo.TraceMessage = "";

            var sb = threadInfo.Status;
            // Removes the last character, which is expected to be the "." added by TestStarted.
            if (sb.Length > 0)
                sb.Remove(sb.Length-1, 1);
            else
                Console.WriteLine("finish without start: {0}", testItemExecutionResult.TestItemResult.Id);

            switch (testItemExecutionResult.Result.ResultType.GetGroup())
            {
                case TestNodeResultTypeGroup.Passed:
                    sb.Append(testItemExecutionResult.Result.ResultType == TestNodeResultType.Inconclusive ? 'I' : 'S');
                    break;
                case TestNodeResultTypeGroup.Pending:
                    sb.Append('P');
                    break;
                case TestNodeResultTypeGroup.Warning:
                    sb.Append('W');
                    break;
                case TestNodeResultTypeGroup.Failed:
                case TestNodeResultTypeGroup.ConfigError:
                    sb.Append('E');
                    break;
                default:
                    sb.Append('?');
                    break;
            }

            // Only the Failed group prints error details. ConfigError shows an E but prints no
            // details.
            WriteStatus(testItemExecutionResult.Result.ResultType.GetGroup() == TestNodeResultTypeGroup.Failed ? testItemExecutionResult : null);

            // Cleared after the redraw, so the redraw still showed the finished test's title, in
            // red if it failed.
            threadInfo.CurrentTestExecution = null;

            EvaluateCancelling();
        }

        public void StopReportingCancellations()
        {
            // From now on a pending Ctrl+C no longer throws from TestStarted or TestFinished.
            reportCancellations = false;
        }

        public void TraceMessage(int testThreadId, string message)
        {
            // A negative thread id means a message for the whole run. While the panel is shown,
            // the message is inserted above the panel; otherwise it is printed as a plain line.
            if (testThreadId < 0)
            {
                if (isTestStatusOnDisplay)
                {
                    WriteMessageOnStatusDisplay(() => WriteLineWithClean(message));
                }
                else
                {
                    Console.WriteLine(message);
                }
                return;
            }
            // Shown in cyan on the thread's row until the thread's next TestStarted, TestFinished
            // or TestThreadFinished clears it.
            testRunStatus[testThreadId].TraceMessage = message;
            WriteStatus(null, force:true);
        }

        private void EvaluateCancelling()
        {
            if (!reportCancellations)
                return;

            // Thrown from inside the tracer callback, so it surfaces on the test thread that
            // reported the start or finish.
            if (cancelling)
                throw new TestRunCancelledException();
        }
    }
}
