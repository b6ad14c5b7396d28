namespace TechTalk.SpecRun.Framework.Configuration
{
    public class ExecutionModelSettings
    {
        /// <summary>
        /// Tests run inside the runner's own process; there is no other execution model.
        /// </summary>
        public bool IsInProcModel
        {
            get { return true; }
        }
    }
}
