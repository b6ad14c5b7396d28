using System.Collections.Generic;

namespace TechTalk.SpecRun.Framework.Configuration
{
    public interface ITestProfileLoader
    {
        TestProfile LoadTestProfileFromFile(string path);

        /// <summary>
        /// Null when none of the files exists.
        /// </summary>
        TestProfile LoadTestProfileFromFirstExistingFile(IEnumerable<string> paths);
    }
}
