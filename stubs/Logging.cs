// Stand-in for SimHub's log. SimHub, the host program, can't run here; this hands on to log4net,
// configured to print to the console.
using log4net;
using log4net.Config;

namespace SimHub
{
    /// <summary>The host's log.</summary>
    public static class Logging
    {
        /// <summary>The log that plug-ins write to.</summary>
        public static ILog Current { get; } = Create();

        private static ILog Create()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logging).Assembly));
            return LogManager.GetLogger(typeof(Logging));
        }
    }
}
