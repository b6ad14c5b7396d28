using System.Collections.Generic;

namespace TechTalk.SpecRun.Framework.TestSuiteStructure
{
    public class TestSuite
    {
        private readonly List<TestNode> testNodes;

        public TestSuite(IEnumerable<TestNode> testNodes)
        {
            this.testNodes = new List<TestNode>(testNodes);
        }

        /// <summary>
        /// The tests in the order they are run.
        /// </summary>
        public IEnumerable<TestNode> GetTestSequence()
        {
            return testNodes;
        }
    }
}
