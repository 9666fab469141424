/*
 * Configures NLog to send every level from Trace to Fatal to a colored console, then creates a
 * DataClient.STPClient and prints a greeting.
 */
using System;

namespace Test2
{
    class Program
    {
        static void Main(string[] args)
        {
            // Logging is set up before the client is constructed, so any messages logged during
            // construction reach the console.
            LogConf();
            DataClient.STPClient stp = new DataClient.STPClient();
            Console.WriteLine("Hello World!");
        }

        private static void LogConf()
        {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();
            NLog.Targets.ColoredConsoleTarget target = new NLog.Targets.ColoredConsoleTarget()
            {
                Name = "logcon",
                Layout = "${time}|${level:uppercase=true}|${logger}|${message}${when:when=length('${exception}')>0:Inner=|}${exception:format=ToString,StackTrace}"
            };
            // The "*" pattern applies this rule to every logger name.
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, target, "*");
            NLog.LogManager.Configuration = config;
        }
    }
}
