/*
 * Integration tests that run the sample tests in this same assembly through Program.Main,
 * ConsoleRunnerEngine or ExecutionEngine. They capture console output and check it, along with the
 * exit code and the files written. Each test instance gets a fresh temporary folder, used as the
 * output folder or as the place for profiles. Run stores Main's return value in exitCode so it can
 * be asserted after reading the output. The counts asserted rely on the exact tests declared in
 * SampleSpecs, FlakySpecs and ParallelSpecs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SpecRun.Tests.Samples;
using TechTalk.SpecRun.ConsoleRunner;
using TechTalk.SpecRun.Framework;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Logging;
using TechTalk.SpecRun.Framework.Results;
using TechTalk.SpecRun.Framework.TestSuiteStructure;
using Xunit;

// Runs change the console and the current directory, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpecRun.Tests
{
    /// <summary>
    /// Runs this assembly's sample tests the way SpecRun.exe does.
    /// </summary>
    public class RunnerTests
    {
        private static readonly string TestAssembly = typeof(SampleSpecs).Assembly.Location;
        /// <summary>
        /// A GUID name gives every test instance its own folder, so reports and profiles from
        /// different tests never mix.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private int exitCode;

        public RunnerTests()
        {
            Directory.CreateDirectory(folder);
        }

        private static string Capture(Action action)
        {
            // Console.Out is restored in finally even if the action throws. In that case the
            // exception propagates and the captured text is lost.
            var originalOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(originalOut);
            }
            return output.ToString();
        }

        private string Run(params string[] args)
        {
            return Capture(() => exitCode = Program.Main(args));
        }

        private string RunAssembly(params string[] options)
        {
            // Each assembly run writes into this test's folder, so relative /report and /log paths
            // land under it.
            return Run(new[] { "run", TestAssembly, "/outputFolder:" + folder }.Concat(options).ToArray());
        }

        private string WriteProfile(string content)
        {
            var profile = Path.Combine(folder, "Test.srprofile");
            // The caller's content goes in before the assembly list. It may be settings elements
            // or, as in the ill-formed case, an unclosed tag that breaks the XML.
            File.WriteAllText(profile, "<TestProfile xmlns='urn:any'>" + content + "<TestAssemblyPaths><TestAssemblyPath>" + TestAssembly + "</TestAssemblyPath></TestAssemblyPaths></TestProfile>");
            return profile;
        }

        [Fact]
        public void WrongCommandLineOrConfigurationExitsWith2()
        {
            // Four cases, each exiting with 2: no arguments, an unknown option, a target file that
            // doesn't exist, and a profile that isn't well-formed XML.
            Assert.Contains("Usage", Run());
            Assert.Equal(2, exitCode);
            Assert.Contains("Usage", RunAssembly("/unknown"));
            Assert.Equal(2, exitCode);
            var missing = Path.Combine(folder, "missing.srprofile");
            Assert.Contains("Test target file '" + missing + "' not found.", Run("run", missing));
            Assert.Equal(2, exitCode);
            var illFormed = WriteProfile("<Settings>");
            Assert.Contains("Invalid test profile '" + illFormed + "'", Run("run", illFormed));
            Assert.Equal(2, exitCode);
        }

        [Fact]
        public void ProfileSettingsReachTheRun()
        {
            // ParallelSpecs only pass when both run at once, on the profile's two threads.
            var profile = WriteProfile("<Settings projectName='Proj' name='Smoke' outputFolder='out' /><Execution testThreadCount='2' /><Filter>ParallelSpecs</Filter>");
            // The relative target below resolves from this directory. outputFolder='out' ends up
            // under the profile's own folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(folder));
            var output = Run("run", Path.Combine(Path.GetFileName(folder), Path.GetFileName(profile)));
            Assert.Equal(0, exitCode);
            Assert.Contains("Total: 2, Succeeded: 2", output);
            // The report name starts with the profile's projectName and name joined as
            // "Proj_Smoke_".
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "out"), "Proj_Smoke_*.html"));
        }

        [Fact]
        public void AssemblyTargetUsesItsOwnProfileOrTheEmptyOne()
        {
            var assemblyProfile = TestAssembly + ".srprofile";
            var defaultProfile = Path.Combine(Path.GetDirectoryName(TestAssembly), "Default.srprofile");
            try
            {
                // This default profile would select only FlakySpecs, so seeing two @fast tests
                // shows the assembly's own profile wins.
                File.WriteAllText(defaultProfile, "<TestProfile><Filter>FlakySpecs</Filter></TestProfile>");
                // The assembly is listed relative to the base folder too, and must run once.
                File.WriteAllText(assemblyProfile, "<TestProfile><TestAssemblyPaths><TestAssemblyPath>" + Path.GetFileName(TestAssembly) + "</TestAssemblyPath></TestAssemblyPaths><Filter>@fast</Filter></TestProfile>");
                Assert.Contains("Total: 2, Succeeded: 2", RunAssembly());
                File.Delete(assemblyProfile);
                File.Delete(defaultProfile);
                // With neither profile present, the run uses an empty profile and the command-line
                // filter selects one test.
                Assert.Contains("Total: 1, Succeeded: 1", RunAssembly("/filter:SampleSpecs.Passes"));
            }
            finally
            {
                // Deleting again here removes the files even when an assertion fails. File.Delete
                // does nothing for a file that is already gone.
                File.Delete(assemblyProfile);
                File.Delete(defaultProfile);
            }
        }

        [Fact]
        public void RunClassifiesOutcomesAndWritesSummaryAndReport()
        {
            // Disposals is static and grows across tests, so the check below compares against this
            // snapshot.
            var disposals = SampleSpecs.Disposals;
            var output = RunAssembly("/report:reports/run.html", "/filter:SampleSpecs", "/buildServerMode");
            Assert.Equal(1, exitCode);
            // The test tagged ignore would fail if it ran.
            Assert.Contains("Result: Failed" + Environment.NewLine + "Total: 7, Succeeded: 2, Ignored: 2, Inconclusive: 1, Pending: 1, Failed: 1", output);
            // Seven tests but six disposals: only the tests that run are disposed, failing ones
            // included, and the tag-ignored test is not.
            Assert.Equal(disposals + 6, SampleSpecs.Disposals);
            var report = Path.Combine(folder, "reports", "run.html");
            Assert.Contains("Report: " + report + Environment.NewLine + "This was a build server run.", output);
            var html = File.ReadAllText(report);
            // The report HTML-encodes the title's apostrophes as &#39;.
            Assert.Contains("<td>fails with &#39;quotes&#39; | [brackets]</td><td>Failed</td>", html);
            Assert.Contains("This was a build server run.", html);
        }

        /// <summary>
        /// Tags match in any case, &amp; and ! combine and negate, | joins tags and titles, and
        /// Class.Method picks one test. The cases select passes and adds; passes; adds and ignores
        /// itself; and the pending test.
        /// </summary>
        [Theory]
        [InlineData("@fast", 2)]
        [InlineData("@FAST & !adds", 1)]
        [InlineData("@math | ignores itself", 2)]
        [InlineData("SampleSpecs.Pending", 1)]
        public void FilterSelectsTests(string filter, int expectedCount)
        {
            Assert.Contains("Discovered " + expectedCount + " tests", RunAssembly("/filter:" + filter));
        }

        [Fact]
        public void ConcludedResultIsTheWorstOrConfigurationError()
        {
            Assert.Contains("Result: Succeeded" + Environment.NewLine + "Total: 0", RunAssembly("/filter:no such test"));
            Assert.Equal(0, exitCode);
            // An assembly that can't be loaded shows up in the result instead of as an exception,
            // so the exit code is 1, not 2.
            var output = Run("run", WriteProfile("<TestAssemblyPaths><TestAssemblyPath>missing.dll</TestAssemblyPath></TestAssemblyPaths>"));
            Assert.Contains("Test assembly 'missing.dll' could not be loaded", output);
            Assert.Contains("Result: ConfigurationError", output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void FailedTestIsRetriedAndAPassingRetryIsRandomlyFailed()
        {
            // Attempt 0 fails and the first retry passes, so the result is RandomlyFailed and the
            // second allowed retry never runs. The run still exits with 0.
            var output = Run("run", WriteProfile("<Execution retryCount='2' /><Filter>FlakySpecs</Filter>"));
            Assert.Contains("Failed: fails every other time" + Environment.NewLine, output);
            Assert.Contains("RandomlyFailed: fails every other time (retry 1)", output);
            Assert.DoesNotContain("(retry 2)", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void LogFileHasATimestampedLinePerExecutionAndTheSummary()
        {
            RunAssembly("/log:logs/run.log", "/filter:@fast");
            var log = File.ReadAllLines(Path.Combine(folder, "logs", "run.log"));
            Assert.Contains(log, line => line.EndsWith(" Succeeded: passes"));
            Assert.Contains(log, line => line.EndsWith(" Result: Succeeded"));
            // Every line, the summary included, starts with a yyyy-MM-dd HH:mm:ss.fff timestamp
            // and a space.
            Assert.All(log, line => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ", line));
        }

        [Fact]
        public void VisualStudioIntegrationWritesPlainLines()
        {
            // The lower-case "vs2012" selects the plain tracer. Its output must contain no ESC
            // character.
            var output = RunAssembly("/toolIntegration:vs2012", "/filter:fails with");
            Assert.Contains("Discovered 1 tests" + Environment.NewLine + "Failed: fails with 'quotes' | [brackets]" + Environment.NewLine + "  broken\nbadly", output);
            Assert.Contains("Done.", output);
            Assert.DoesNotContain("\u001b", output);
        }

        [Fact]
        public void TeamCityIntegrationWritesEscapedServiceMessages()
        {
            // The | filter selects three tests: one failed, one skipped and one passed.
            var output = RunAssembly("/toolIntegration:TeamCity", "/filter:fails with | SampleSpecs.Passes | is skipped");
            Assert.Contains("##teamcity[testSuiteStarted name='SpecRun.Tests']", output);
            Assert.Contains("##teamcity[testFailed name='fails with |'quotes|' || |[brackets|]' message='broken|nbadly' details='", output);
            Assert.Contains("##teamcity[testIgnored name='is skipped' message='Ignored']", output);
            Assert.Matches(@"##teamcity\[testFinished name='passes' duration='\d+'\]", output);
        }

        [Fact]
        public void DebugStopsWhenInputEndsBeforeADebuggerAttaches()
        {
            var originalIn = Console.In;
            // Empty input ends at once, so the wait for a debugger stops after announcing the
            // process id, and Run returns false before any tests are discovered.
            Console.SetIn(new StringReader(""));
            try
            {
                var engine = new ConsoleRunnerEngine { Target = TestAssembly, OutputFolder = folder, ShouldWaitForDebuggerToAttach = true };
                var output = Capture(() => Assert.False(engine.Run()));
                Assert.Contains("##specrun[debugReady processId='" + Process.GetCurrentProcess().Id + "']", output);
                Assert.DoesNotContain("Discovered", output);
            }
            finally
            {
                Console.SetIn(originalIn);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelStopsTheRunBeforeTheRemainingTests(bool throwCancelledException)
        {
            // Calls ExecutionEngine directly with a tracer that cancels after the first of the two
            // @fast tests. Both ways of cancelling leave one result and still write the report
            // under the base folder's TestResults.
            var testProfile = new TestProfile();
            testProfile.TestProfileSettings.BaseFolder = folder;
            testProfile.TestAssemblyPaths.Add(TestAssembly);
            testProfile.FilterConfiguration.FilterExpression = "@fast";
            var configuration = new TestRunExecutionConfiguration { ReportFilePath = "report.html", Logger = new NullLogger(), TestRunTracer = new CancellingTracer { ThrowCancelledException = throwCancelledException } };
            var testRun = new ExecutionEngine().ExecuteTestSuite(testProfile, configuration);
            Assert.Single(testRun.TestItemResults);
            Assert.True(File.Exists(Path.Combine(folder, "TestResults", "report.html")));
        }

        /// <summary>
        /// Cancels after the first test, as the console tracer does on Ctrl+C.
        /// </summary>
        private class CancellingTracer : ITestRunTracer
        {
            /// <summary>
            /// When true, TestFinished cancels by throwing TestRunCancelledException instead of
            /// raising OnClientCancel.
            /// </summary>
            public bool ThrowCancelledException;
            public event Action OnClientCancel;
            public void TestRunStarted(TestSuite testSuite, TestProfile testProfile) { }
            public void TestRunFinished(TestRunResult testRunResult) { }
            public void TestThreadStarted(TestThreadResult testThreadResult) { }
            public void TestThreadFinished(TestThreadResult testThreadResult) { }
            public void TestStarted(TestItemExecutionResult testItemExecutionResult) { }
            public void StopReportingCancellations() { }
            public void TraceMessage(int testThreadId, string message) { }

            public void TestFinished(TestItemExecutionResult testItemExecutionResult)
            {
                if (ThrowCancelledException)
                    throw new TestRunCancelledException();
                OnClientCancel();
            }
        }
    }
}
