namespace TechTalk.SpecRun.Framework.Logging
{
    /// <summary>
    /// Used when no log file is asked for: drops every message.
    /// </summary>
    public class NullLogger : ITestLogger
    {
        public void Log(string message)
        {
        }

        public void Dispose()
        {
        }
    }
}
