/*
 * Builds a TestProfile from a .srprofile XML file. Each known child of the root is looked up by
 * local name, and its attributes or text fill the matching part of a new profile; anything missing
 * keeps the profile's defaults. Malformed XML and non-numeric counts are rethrown as
 * SpecRunConfigurationException naming the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TechTalk.SpecRun.Framework.Configuration
{
    /// <summary>
    /// Reads a .srprofile file. Elements are matched by local name, so the root may declare any
    /// XML namespace; every element and attribute may be left out.
    /// </summary>
    public class TestProfileLoader : ITestProfileLoader
    {
        public TestProfile LoadTestProfileFromFile(string path)
        {
            try
            {
                // Only XmlException and FormatException are wrapped below; other exceptions, such
                // as one for a missing file, pass through unchanged.
                var root = XDocument.Load(path).Root;
                if (root.Name.LocalName != "TestProfile")
                    throw new SpecRunConfigurationException("Invalid test profile '{0}': the root element has to be TestProfile.", path);

                var testProfile = new TestProfile();
                var settings = GetElement(root, "Settings");
                testProfile.TestProfileSettings.ProjectName = (string)settings?.Attribute("projectName");
                testProfile.TestProfileSettings.Name = (string)settings?.Attribute("name");
                testProfile.TestProfileSettings.BaseFolder = (string)settings?.Attribute("baseFolder");
                testProfile.TestProfileSettings.OutputFolderSetting = (string)settings?.Attribute("outputFolder");

                var execution = GetElement(root, "Execution");
                // The int? cast throws FormatException on text like "two", which surfaces as
                // "Invalid test profile '<path>': ..."; a missing attribute or Execution element
                // gives 1.
                testProfile.ExecutionSettings.TestThreadCount = (int?)execution?.Attribute("testThreadCount") ?? 1;
                testProfile.ExecutionSettings.RetryCount = (int?)execution?.Attribute("retryCount") ?? 0;

                var assemblyPaths = GetElement(root, "TestAssemblyPaths");
                // Only direct children named TestAssemblyPath count, in file order, each trimmed
                // of surrounding whitespace.
                if (assemblyPaths != null)
                    testProfile.TestAssemblyPaths.AddRange(assemblyPaths.Elements().Where(e => e.Name.LocalName == "TestAssemblyPath").Select(e => e.Value.Trim()));

                // Null when there is no Filter element, otherwise the element's whole text
                // content.
                testProfile.FilterConfiguration.FilterExpression = (string)GetElement(root, "Filter");
                return testProfile;
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException)
            {
                throw new SpecRunConfigurationException("Invalid test profile '{0}': {1}", path, ex.Message);
            }
        }

        public TestProfile LoadTestProfileFromFirstExistingFile(IEnumerable<string> paths)
        {
            // Paths are tried in order; File.Exists is false for a folder, so a folder path is
            // skipped.
            var path = paths.FirstOrDefault(File.Exists);
            return path == null ? null : LoadTestProfileFromFile(path);
        }

        private static XElement GetElement(XElement parent, string localName)
        {
            return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }
    }
}
