using System.Reflection;

namespace TechTalk.SpecRun.Framework.TestSuiteStructure
{
    /// <summary>
    /// One test method.
    /// </summary>
    public class TestNode
    {
        public string Title { get; private set; }
        public string[] Tags { get; private set; }
        public MethodInfo Method { get; private set; }

        public TestNode(string title, string[] tags, MethodInfo method)
        {
            Title = title;
            Tags = tags;
            Method = method;
        }

        /// <summary>
        /// Tests run in the runner's own process, the only target there is.
        /// </summary>
        public string TestTarget
        {
            get { return "Default"; }
        }
    }
}
