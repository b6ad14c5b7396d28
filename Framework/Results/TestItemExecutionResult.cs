namespace TechTalk.SpecRun.Framework.Results
{
    /// <summary>
    /// One execution of a test: index 0 is the first, 1 the first retry.
    /// </summary>
    public class TestItemExecutionResult
    {
        public TestItemResult TestItemResult { get; set; }
        public string ExecutionTitle { get; set; }
        public int ThreadId { get; set; }
        public int TestItemExecutionIndex { get; set; }

        /// <summary>
        /// Null while the test runs.
        /// </summary>
        public TestResult Result { get; set; }

        public TestNodeResultType ResultType
        {
            get { return Result.ResultType; }
        }
    }
}
