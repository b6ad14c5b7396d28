/*
 * Takes log messages one at a time and is disposable, as FileLogger closes its file.
 */
using System;

namespace TechTalk.SpecRun.Framework.Logging
{
    public interface ITestLogger : IDisposable
    {
        void Log(string message);
    }
}
