/*
 * Names the tool a run integrates with; IsVisualStudioIntegration is true only for the three
 * Visual Studio members, false for None and TeamCity.
 */
namespace TechTalk.SpecRun.Framework
{
    public enum ToolIntegration
    {
        None,
        TeamCity,
        VS2010,
        VS2012,
        VS2013
    }

    public static class ToolIntegrationExtensions
    {
        public static bool IsVisualStudioIntegration(this ToolIntegration toolIntegration)
        {
            return toolIntegration == ToolIntegration.VS2010 || toolIntegration == ToolIntegration.VS2012 || toolIntegration == ToolIntegration.VS2013;
        }
    }
}
