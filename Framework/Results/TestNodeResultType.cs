/*
 * Ranks every result type from best to worst and maps each to a coarser group.
 */
namespace TechTalk.SpecRun.Framework.Results
{
    /// <summary>
    /// Ordered from best to worst, so the worst result of a run is the largest value.
    /// </summary>
    public enum TestNodeResultType
    {
        /// <summary>
        /// Zero, so an unset result type reads Succeeded.
        /// </summary>
        Succeeded,
        Ignored,
        Inconclusive,
        Pending,
        RandomlyFailed,
        Failed,
        ConfigurationError
    }

    public enum TestNodeResultTypeGroup
    {
        Passed,
        Skipped,
        Pending,
        Warning,
        Failed,
        ConfigError
    }

    public static class TestNodeResultTypeExtensions
    {
        public static TestNodeResultTypeGroup GetGroup(this TestNodeResultType resultType)
        {
            switch (resultType)
            {
                case TestNodeResultType.Succeeded:
                // Inconclusive counts as passed, not as a warning or failure.
                case TestNodeResultType.Inconclusive:
                    return TestNodeResultTypeGroup.Passed;
                case TestNodeResultType.Ignored:
                    return TestNodeResultTypeGroup.Skipped;
                case TestNodeResultType.Pending:
                    return TestNodeResultTypeGroup.Pending;
                // A test that passed only on a retry is grouped as a warning.
                case TestNodeResultType.RandomlyFailed:
                    return TestNodeResultTypeGroup.Warning;
                case TestNodeResultType.Failed:
                    return TestNodeResultTypeGroup.Failed;
                // ConfigurationError and any value outside the enum fall here.
                default:
                    return TestNodeResultTypeGroup.ConfigError;
            }
        }
    }
}
