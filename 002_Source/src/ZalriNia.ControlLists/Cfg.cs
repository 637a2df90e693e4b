using System;
using System.Configuration;

namespace ZalriNia.ControlLists
{
    internal static class Cfg
    {
        private const int DefaultBatchSize = 1000;

        static Cfg()
        {
            // Read once per process, so a changed setting takes effect only after a restart. If
            // the value is missing, empty or unparsable, the size is 1000. A value of 0 or below
            // is accepted as is.
            BatchSize = GetValueFromConfiguration("multinode:batchsize", DefaultBatchSize);
        }

        /// <summary>
        /// Batch processing size in a multi-node environment
        /// </summary>
        public static int BatchSize { get; private set; }


        /// <summary>
        /// Retrieve the value of a entry in the appSettings section of the configuration file
        /// </summary>
        internal static T GetValueFromConfiguration<T>(string valuename, T defaultValue)
        {
            string tempStr = ConfigurationManager.AppSettings[valuename];
            if (!string.IsNullOrEmpty(tempStr))
            {
                T value;
                try
                {
                    // Conversion failures fall back to the default. For example, "500" gives 500
                    // and "abc" gives defaultValue.
                    value = (T)Convert.ChangeType(tempStr, typeof(T));
                }
                catch (Exception)
                {
                    value = defaultValue;
                }

                return value;
            }

            return defaultValue;
        }
    }
}
