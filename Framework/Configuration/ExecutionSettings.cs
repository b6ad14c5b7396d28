namespace TechTalk.SpecRun.Framework.Configuration
{
    public class ExecutionSettings
    {
        public int TestThreadCount { get; set; } = 1;

        /// <summary>
        /// How many times a failed test is run again.
        /// </summary>
        public int RetryCount { get; set; }
    }
}
