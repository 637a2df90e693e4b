/*
 * Reads four integer settings from appSettings once, in the static constructor, and falls back to
 * built-in defaults. Every resolved value is logged.
 */
using System;
using System.Configuration;
using ZalriNia.Logger;

namespace ZalriNia.CentralizedConfiguration
{
    internal static class Cfg
    {
        #region Private Member Variables
        private static ILoggerEx _log = LogManager.GetLogger("Multinode.Conf");
        /// <summary>
        /// The interval defaults are in milliseconds: 30 * 1000 is 30 seconds and 86400000 is 24
        /// hours.
        /// </summary>
        private const int DefaultConfigRefreshInterval = 30 * 1000;
        private const int DefaultBatchSize = 8000;
        private const int DefaultTransferInterval = 30 * 1000;
        private const int DefaultTicketManagerInterval = 86400000; // 24 Hours
        #endregion
        #region Constructors

        /// <summary>
        /// Runs once before first use, so a setting changed after that is not picked up until the
        /// process restarts.
        /// </summary>
        static Cfg()
        {
            BatchSize = GetValueFromConfiguration("multinode:batchsize.fulldl", DefaultBatchSize);
            ConfigRefreshInterval = GetValueFromConfiguration("multinode:config.refresh.interval", DefaultConfigRefreshInterval);
            TransferInterval = GetValueFromConfiguration("multinode:trxinterval", DefaultTransferInterval);
            TicketManagerCheckInterval = GetValueFromConfiguration("multinode:tminterval", DefaultTicketManagerInterval);
        }

        #endregion;
        #region Properties

        public static int BatchSize
        { get; private set; }

        public static int ConfigRefreshInterval
        { get; private set; }

        public static int TransferInterval
        { get; private set; }

        public static int TicketManagerCheckInterval { get; private set; }

        #endregion


        #region Internal Methods
        /// <summary>
        /// A missing or empty setting returns the default with an Info log. A value that
        /// Convert.ChangeType cannot turn into T also returns the default, but logs a Warn. For
        /// example, "abc" for multinode:batchsize.fulldl fails the int conversion and yields 8000.
        /// </summary>
        internal static T GetValueFromConfiguration<T>(string valuename, T defaultValue)
        {
            string valuestring = ConfigurationManager.AppSettings[valuename];
            if (!string.IsNullOrEmpty(valuestring))
            {
                T value;
                try
                {
                    value = (T)Convert.ChangeType(valuestring, typeof(T));
                    _log.Info("Conf value: {0} => {1}", valuename, value);
                }
                catch // Illegal config data type
                {
                    value = defaultValue;
                    _log.Warn("Conf value: {0} => {1} (default)", valuename, value);
                }
                return value;
            }
            _log.Info("Conf value: {0} => {1} (default)", valuename, defaultValue);
            return defaultValue;
        }
        #endregion
    }
}
