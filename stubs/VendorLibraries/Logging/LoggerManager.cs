// Stand-in for the vendor's logging manager (GeniusSports.Logging), used because the vendor
// library is not available here. Keeps the added logger implementations and starts them.
using System.Collections.Generic;

namespace GeniusSports.Logging
{
    public interface ILoggerImplementation
    {
        void Start();
    }

    public static class LoggerManager
    {
        private static readonly List<ILoggerImplementation> Loggers = new List<ILoggerImplementation>();

        public static void AddLogger(ILoggerImplementation logger)
        {
            lock (Loggers)
                Loggers.Add(logger);
        }

        public static void Start()
        {
            lock (Loggers)
                foreach (ILoggerImplementation logger in Loggers)
                    logger.Start();
        }
    }
}
