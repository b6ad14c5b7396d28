/*
 * Runs a test suite from the command line. It resolves a target, either a test profile file or a
 * test assembly, against a base folder; loads and adjusts a test profile; builds the execution
 * configuration with a tracer and logger; runs the suite through ExecutionEngine; and keeps the
 * concluded result. Callers set the properties and then call Run, which follows this fixed order:
 * base folder, target check, profile, configuration, optional debugger wait, execution, summary. A
 * missing or wrongly typed target raises SpecRunConfigurationException, and Run returns false only
 * when waiting for a debugger does not succeed.
 */
using System;
using System.IO;
using System.Linq;
using TechTalk.SpecRun.Framework;
using TechTalk.SpecRun.Framework.Configuration;
using TechTalk.SpecRun.Framework.Logging;
using TechTalk.SpecRun.Framework.Results;

namespace TechTalk.SpecRun.ConsoleRunner
{
    public class ConsoleRunnerEngine
    {
        private const string PROFILE_EXTENSION = ".srprofile";
        const string DEFAULT_PROFILE = "Default" + PROFILE_EXTENSION;

        /// <summary>
        /// Set only when the suite actually runs. It is left unchanged when Run returns false or
        /// throws.
        /// </summary>
        public TestNodeResultType RunResult { get; private set; }

        private readonly ITestProfileLoader testProfileLoader = new TestProfileLoader();
        private readonly ExecutionEngine executionEngine = new ExecutionEngine();

        public string Target { get; set; }
        public string BaseFolder { get; set; }
        public string OutputFolder { get; set; }
        public string LogFile { get; set; }
        public string ReportFile { get; set; }
        public string Filter { get; set; }
        public ToolIntegration ToolIntegration { get; set; }
        public bool ShouldWaitForDebuggerToAttach { get; set; }

        private string TargetAbsolute
        {
            // Resolved against BaseFolder, so it is correct only after CalculateBaseFolder has
            // run.
            get { return GetAbsolutePath(Target); }
        }

        private bool IsProfileTarget
        {
            get
            {
                // The extension checks ignore case, so "Tests.SRPROFILE" and "Tests.DLL" are both
                // recognized.
                return Target.EndsWith(PROFILE_EXTENSION, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private bool IsAssemblyTarget
        {
            get
            {
                return Target.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public bool BuildServerMode { get; set; }

        public bool Run()
        {
            // Must run first, because every later path, the target included, is resolved against
            // BaseFolder.
            CalculateBaseFolder();

            VerifyTargetFile();

            var testProfile = GetTestProfile();
            executionEngine.PrepareTestProfile(testProfile);

            var executionConfiguration = GetExecutionConfiguration(testProfile);
            using (ITestLogger logger = executionConfiguration.Logger)
            {
                if (ShouldWaitForDebuggerToAttach)
                {
                    // The debugger wait happens only if some execution model runs in process.
                    // Otherwise a skip message is sent, but debugging mode is still switched on.
                    if (HasInProcThread(testProfile))
                    {
                        SpecRunMessageUtils.SendDebugReadyMessage();
                        var debuggingOver = DebuggerUtils.WaitForDebuggerToAttach();
                        // Returns without running any tests. The using block still disposes the
                        // logger.
                        if (!debuggingOver) return false;
                    }
                    else
                        SpecRunMessageUtils.SendDebugSkipMessage();

                    executionConfiguration.TestDebuggingMode = true;
                }

                executionEngine.InitEnvironment(testProfile);
                TestRunResult testRun = executionEngine.ExecuteTestSuite(testProfile, executionConfiguration);

                executionEngine.TraceSummary(testRun, executionConfiguration);

                RunResult = testRun.Summary.ConcludedResult;
            }
            return true;
        }

        private bool HasInProcThread(TestProfile testProfile)
        {
            return testProfile.GetExecutionModelSettings().Any(ms => ms.IsInProcModel);
        }

        private TestRunExecutionConfiguration GetExecutionConfiguration(TestProfile testProfile)
        {
            // An explicit ReportFile overrides the generated name. The NullLogger is replaced by a
            // file logger only when LogFile is set, and that path is resolved against the
            // profile's output folder.
            var executionConfiguration = new TestRunExecutionConfiguration
                                             {
                                                 ReportFilePath = ReportFile ?? GetReportFileName(testProfile),
                                                 TestRunTracer = GetTracer(),
                                                 Logger = new NullLogger(),
                                                 BuildServerMode = BuildServerMode
                                             };
            if (LogFile != null)
                executionConfiguration.Logger = new FileLogger(GetAbsolutePath(testProfile.TestProfileSettings.OutputFolder, LogFile));
            return executionConfiguration;
        }

        private ITestRunTracer GetTracer()
        {
            // TeamCity gets its own tracer and the Visual Studio integrations get the simplified
            // one. Without an integration, the full panel is used when the console supports it,
            // and the simplified tracer otherwise.
            switch (ToolIntegration)
            {
                case ToolIntegration.TeamCity:
                    return new TeamCityTracer();
                case ToolIntegration.VS2010:
                case ToolIntegration.VS2012:
                case ToolIntegration.VS2013:
                    return new SimplifiedConsoleProgressTracer();
            }

            if (!ConsoleProgressTracer.IsEnabled())
            {
                return new SimplifiedConsoleProgressTracer();
            }

            return new ConsoleProgressTracer();
        }

        private string GetReportFileName(TestProfile testProfile)
        {
            // Builds "project_profile_id.html" from the profile settings, for example
            // "Shop_Default_<id>.html".
            return string.Format("{0}_{1}_{2}.html",
                                 testProfile.TestProfileSettings.ProjectName,
                                 testProfile.TestProfileSettings.Name,
                                 testProfile.TestProfileSettings.UniqueId);
        }

        private TestProfile GetTestProfile()
        {
            TestProfile testProfile = LoadTestProfile();

            // A base folder set in the profile is resolved against the engine's BaseFolder. If the
            // profile has none, the engine's folder is used. For the output folder, the profile's
            // setting wins and OutputFolder is only the fallback.
            testProfile.TestProfileSettings.BaseFolder = testProfile.TestProfileSettings.BaseFolder != null
                                                             ? GetAbsolutePath(testProfile.TestProfileSettings.BaseFolder)
                                                             : BaseFolder;
            testProfile.TestProfileSettings.OutputFolderSetting = testProfile.TestProfileSettings.OutputFolderSetting ??
                                                                  OutputFolder;

            if (IsAssemblyTarget)
            {
                var testAssemblyFullPath = TargetAbsolute;

                // Existing assembly paths are resolved against the profile's base folder and
                // compared without case, so an assembly already listed in the profile is not added
                // twice.
                if (!testProfile.TestAssemblyPaths.Any(ap => GetAbsolutePath(testProfile.TestProfileSettings.BaseFolder, ap).Equals(testAssemblyFullPath, StringComparison.InvariantCultureIgnoreCase)))
                    testProfile.TestAssemblyPaths.Add(testAssemblyFullPath);
            }
            // A null, empty or whitespace-only Filter leaves the profile's own filter unchanged.
            if (!string.IsNullOrWhiteSpace(Filter))
            {
                testProfile.FilterConfiguration.FilterExpression = Filter;
            }
            return testProfile;
        }

        private TestProfile LoadTestProfile()
        {
            if (IsProfileTarget)
            {
                return testProfileLoader.LoadTestProfileFromFile(TargetAbsolute);
            }

            // Candidates are tried in order. Example: target "Tests.dll" with TeamCity integration
            // gives "Tests.dll.srprofile", then "TeamCity.srprofile", then "Default.srprofile".
            // Visual Studio integrations also try "VisualStudio.srprofile" before the default.
            var profileCandidates = new[] {Target + PROFILE_EXTENSION};
            if (ToolIntegration != ToolIntegration.None)
            {
                profileCandidates = profileCandidates.Concat(new[] { ToolIntegration + PROFILE_EXTENSION}).ToArray();
                if (ToolIntegration.IsVisualStudioIntegration())
                    profileCandidates = profileCandidates.Concat(new[] { "VisualStudio" + PROFILE_EXTENSION }).ToArray();
            }
            profileCandidates = profileCandidates.Concat(new[] {DEFAULT_PROFILE}).ToArray();

            TestProfile testProfile = testProfileLoader.LoadTestProfileFromFirstExistingFile(profileCandidates.Select(GetAbsolutePath));

            if (testProfile != null)
                return testProfile;

            // If no candidate file exists, an empty profile is used, and the assembly target is
            // then added by GetTestProfile.
            return new TestProfile();
        }

        private void VerifyTargetFile()
        {
            // Existence is checked before the extension, so a missing file is reported as not
            // found even if its type is invalid.
            if (!File.Exists(TargetAbsolute))
            {
                throw new SpecRunConfigurationException("Test target file '{0}' not found.", TargetAbsolute);
            }
            if (!IsProfileTarget && !IsAssemblyTarget)
            {
                throw new SpecRunConfigurationException("Invalid target file '{0}'. The test target file has to be either a test profile or an assembly.", TargetAbsolute);
            }
        }

        private string GetAbsolutePath(string path)
        {
            return GetAbsolutePath(BaseFolder, path);
        }

        private string GetAbsolutePath(string baseFolder, string path)
        {
            // Path.Combine returns an absolute path unchanged, so absolute paths pass through, and
            // GetFullPath resolves segments such as "..".
            return Path.GetFullPath(Path.Combine(baseFolder, path));
        }

        private void CalculateBaseFolder()
        {
            // An explicit base folder takes precedence and is made absolute. Without one, the
            // target's folder is used, and the current directory is the last fallback.
            if (BaseFolder != null)
            {
                BaseFolder = Path.GetFullPath(BaseFolder);
                return;
            }
            if (Target != null)
            {
                // Without an explicit base folder, paths are resolved from the directory of the
                // target file. The target is made absolute first, so it is not combined with
                // its own folder again.
                Target = Path.GetFullPath(Target);
                BaseFolder = Path.GetDirectoryName(Target);
                return;
            }
            BaseFolder = Directory.GetCurrentDirectory();
        }
    }
}
