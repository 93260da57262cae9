// Stand-in for the maker's Dornerel.SDK.Logging.DornerelLogger (no registry serves it): loggers over log4net.
// Without a log4net configuration nothing is written.
using log4net;

namespace Dornerel.SDK.Logging
{
    public static class DornerelLogger
    {
        public static ILog Logger { get; } = GetLogger("Dornerel");

        static readonly ILog AlertLogger = GetLogger("Alert");

        public static ILog GetLogger(string name)
        {
            return LogManager.GetLogger(typeof(DornerelLogger).Assembly, name);
        }

        /// <summary>
        /// Writes one alert line for operators.
        /// </summary>
        public static void Alert(string code, string title, string text)
        {
            AlertLogger.Error($"[{code}] {title}: {text}");
        }
    }
}
