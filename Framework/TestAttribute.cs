using System;

namespace TechTalk.SpecRun.Framework
{
    /// <summary>
    /// Marks a public instance method with no parameters, of a public class with a public
    /// parameterless constructor, as a test. The tag "ignore" skips it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TestAttribute : Attribute
    {
        public string Title { get; private set; }
        public string[] Tags { get; private set; }

        public TestAttribute(string title, params string[] tags)
        {
            Title = title;
            Tags = tags;
        }
    }
}
