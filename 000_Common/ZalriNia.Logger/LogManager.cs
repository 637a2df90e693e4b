/*
 * Hands out one logger per name, built by a replaceable factory that writes files by default;
 * creation and replacement run under one lock.
 */
using System;
using System.Collections.Generic;

namespace ZalriNia.Logger
{
    public static class LogManager
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, ILoggerEx> _loggers = new Dictionary<string, ILoggerEx>();
        private static Func<string, ILoggerEx> _factory = name => new FileLogger(name);

        public static ILoggerEx GetLogger(string name)
        {
            lock (_sync)
            {
                ILoggerEx logger;
                if (!_loggers.TryGetValue(name, out logger))
                {
                    logger = _factory(name);
                    _loggers[name] = logger;
                }
                return logger;
            }
        }

        public static void RegisterLoggerFactory(Func<string, ILoggerEx> factory)
        {
            lock (_sync)
            {
                _factory = factory;
                // Clearing makes later GetLogger calls build with the new factory; loggers already
                // handed out keep writing the old way.
                _loggers.Clear();
            }
        }
    }

    public static class MasterLogger
    {
        /// <summary>
        /// Created once through LogManager, so a factory registered after that does not change it.
        /// </summary>
        public static readonly ILoggerEx Instance = LogManager.GetLogger("Master");
    }
}
