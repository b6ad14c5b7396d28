using System;

namespace TechTalk.SpecRun.Framework
{
    /// <summary>
    /// A wrong target, profile or setting. The runner prints the message, not a stack trace.
    /// </summary>
    public class SpecRunConfigurationException : Exception
    {
        public SpecRunConfigurationException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }
}
