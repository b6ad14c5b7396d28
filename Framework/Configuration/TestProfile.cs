using System.Collections.Generic;
using System.Linq;

namespace TechTalk.SpecRun.Framework.Configuration
{
    /// <summary>
    /// A test run's settings. A new instance is the empty default profile: every part present,
    /// one thread.
    /// </summary>
    public class TestProfile
    {
        public TestProfileSettings TestProfileSettings { get; } = new TestProfileSettings();
        public ExecutionSettings ExecutionSettings { get; } = new ExecutionSettings();

        /// <summary>
        /// Relative paths are resolved against the profile's base folder.
        /// </summary>
        public List<string> TestAssemblyPaths { get; } = new List<string>();
        public FilterConfiguration FilterConfiguration { get; } = new FilterConfiguration();

        /// <summary>
        /// One entry a test thread.
        /// </summary>
        public IEnumerable<ExecutionModelSettings> GetExecutionModelSettings()
        {
            return Enumerable.Range(0, ExecutionSettings.TestThreadCount).Select(i => new ExecutionModelSettings());
        }
    }
}
