using TechTalk.SpecRun.Framework.TestSuiteStructure;

namespace TechTalk.SpecRun.Framework.Results
{
    /// <summary>
    /// One test of the run. Result is its last execution's.
    /// </summary>
    public class TestItemResult
    {
        public TestNode TestNode { get; private set; }
        public TestResult Result { get; set; }

        public TestItemResult(TestNode testNode)
        {
            TestNode = testNode;
        }

        /// <summary>
        /// Namespace.Class.Method
        /// </summary>
        public string Id
        {
            get { return TestNode.Method.DeclaringType.FullName + "." + TestNode.Method.Name; }
        }

        public string Title
        {
            get { return TestNode.Title; }
        }
    }
}
