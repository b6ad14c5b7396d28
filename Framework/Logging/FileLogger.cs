using System;
using System.IO;

namespace TechTalk.SpecRun.Framework.Logging
{
    /// <summary>
    /// Writes each message as one timestamped line. Test threads log concurrently, so writes are
    /// serialized.
    /// </summary>
    public class FileLogger : ITestLogger
    {
        private readonly StreamWriter writer;
        private readonly object writeSynchRoot = new object();

        public FileLogger(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            writer = new StreamWriter(path);
        }

        public void Log(string message)
        {
            lock (writeSynchRoot)
            {
                writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message);
            }
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
