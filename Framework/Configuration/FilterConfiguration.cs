namespace TechTalk.SpecRun.Framework.Configuration
{
    public class FilterConfiguration
    {
        /// <summary>
        /// "@tag" or text, "!" negates a term, "&amp;" joins terms, "|" joins alternatives. Null
        /// selects every test.
        /// </summary>
        public string FilterExpression { get; set; }
    }
}
