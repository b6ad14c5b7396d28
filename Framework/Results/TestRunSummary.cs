using System.Collections.Generic;
using System.Linq;

namespace TechTalk.SpecRun.Framework.Results
{
    public class TestRunSummary
    {
        /// <summary>
        /// The worst result of the run: Succeeded for an empty run, ConfigurationError when the
        /// run has a framework error.
        /// </summary>
        public TestNodeResultType ConcludedResult { get; private set; }

        public int Total { get; private set; }

        /// <summary>
        /// The count of each result type that occurred, best first.
        /// </summary>
        public IDictionary<TestNodeResultType, int> ResultCounts { get; private set; }

        public TestRunSummary(TestRunResult testRunResult)
        {
            Total = testRunResult.TestItemResults.Count;
            ResultCounts = testRunResult.TestItemResults.GroupBy(r => r.Result.ResultType).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count());
            ConcludedResult = testRunResult.FrameworkError != null
                                  ? TestNodeResultType.ConfigurationError
                                  : ResultCounts.Keys.DefaultIfEmpty(TestNodeResultType.Succeeded).Max();
        }
    }
}
