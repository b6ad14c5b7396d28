/*
 * Parses a SpecRun.exe command line into a ConsoleRunnerEngine, runs it and maps the outcome to an
 * exit code. Parsing stops at the first bad argument and prints the usage text, so nothing runs. A
 * SpecRunConfigurationException thrown during the run also gives 2. Otherwise the result group of
 * the finished run chooses between 1 and 0.
 */
using System;
using System.Linq;
using TechTalk.SpecRun.Framework;
using TechTalk.SpecRun.Framework.Results;

namespace TechTalk.SpecRun.ConsoleRunner
{
    /// <summary>
    /// SpecRun.exe run &lt;target&gt; [options]: sets the engine's properties from the command line and
    /// turns the run's result into the exit code: 0 passed, 1 failed, 2 wrong command line or
    /// configuration.
    /// </summary>
    public static class Program
    {
        private const string USAGE = @"Usage: SpecRun.exe run <target.srprofile|target.dll> [/baseFolder:<folder>] [/outputFolder:<folder>]
    [/log:<file>] [/report:<file>] [/filter:<expression>] [/toolIntegration:None|TeamCity|VS2010|VS2012|VS2013]
    [/debug] [/buildServerMode]";

        public static int Main(string[] args)
        {
            // The verb "run" matches in any case. The target is used exactly as given, and options
            // start at the third argument.
            if (args.Length < 2 || !args[0].Equals("run", StringComparison.InvariantCultureIgnoreCase))
                return PrintUsage();

            var engine = new ConsoleRunnerEngine { Target = args[1] };
            foreach (var arg in args.Skip(2))
            {
                // Splits at the first colon only, so "/filter:a:b" gives the name "/filter" and
                // the value "a:b". Switches without a colon get a null value. A repeated option
                // keeps its last value.
                var separatorIndex = arg.IndexOf(':');
                var name = separatorIndex < 0 ? arg : arg.Substring(0, separatorIndex);
                var value = separatorIndex < 0 ? null : arg.Substring(separatorIndex + 1);
                ToolIntegration toolIntegration;
                // Option names match in any case, so "/OutputFolder:x" and "/outputfolder:x" are
                // the same option.
                switch (name.ToLowerInvariant())
                {
                    case "/basefolder":
                        engine.BaseFolder = value;
                        break;
                    case "/outputfolder":
                        engine.OutputFolder = value;
                        break;
                    case "/log":
                        engine.LogFile = value;
                        break;
                    case "/report":
                        engine.ReportFile = value;
                        break;
                    case "/filter":
                        engine.Filter = value;
                        break;
                    case "/toolintegration":
                        // Parsing ignores case, so "vs2012" works. A missing value is null, fails
                        // to parse and prints the usage text.
                        if (!Enum.TryParse(value, true, out toolIntegration))
                            return PrintUsage();
                        engine.ToolIntegration = toolIntegration;
                        break;
                    case "/debug":
                        engine.ShouldWaitForDebuggerToAttach = true;
                        break;
                    case "/buildservermode":
                        engine.BuildServerMode = true;
                        break;
                    default:
                        return PrintUsage();
                }
            }

            try
            {
                engine.Run();
            }
            catch (SpecRunConfigurationException ex)
            {
                Console.WriteLine(ex.Message);
                return 2;
            }
            var resultGroup = engine.RunResult.GetGroup();
            // Other groups give 0, as in the tests where a run's only failure passes on retry.
            return resultGroup == TestNodeResultTypeGroup.Failed || resultGroup == TestNodeResultTypeGroup.ConfigError ? 1 : 0;
        }

        private static int PrintUsage()
        {
            Console.WriteLine(USAGE);
            return 2;
        }
    }
}
