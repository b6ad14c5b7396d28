using System.IO;

namespace TechTalk.SpecRun.Framework.Configuration
{
    public class TestProfileSettings
    {
        public string ProjectName { get; set; }
        public string Name { get; set; }
        public string UniqueId { get; set; }
        public string BaseFolder { get; set; }

        /// <summary>
        /// The output folder as given; null when none was.
        /// </summary>
        public string OutputFolderSetting { get; set; }

        /// <summary>
        /// OutputFolderSetting, or TestResults when none was given, resolved against BaseFolder.
        /// </summary>
        public string OutputFolder
        {
            get { return Path.GetFullPath(Path.Combine(BaseFolder, OutputFolderSetting ?? "TestResults")); }
        }
    }
}
