/*
 * Detects configuration changes by polling a "Refresh" value under the antispam engine registry
 * key. It remembers the last value seen and reports a change whenever a newly read value differs.
 * The stored value starts at 0, so the first call reports a change unless the registry also gives
 * 0.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using ZalriNia.Logger;
using MEC.ReportingActivity;

namespace MEC.ReportingActivity
{
    public class RefreshContextHelper
    {
        public static ILoggerEx Log = LogManager.GetLogger("ReportingActivity");
        private uint _refreshContextValue;

        /// <summary>
        /// Returns 0 when the ENGCFG key is missing, which is the same as the initial stored value.
        /// </summary>
        private uint ReadRefreshContext()
        {
            var productPath = RegistryHelper.GetAntispamRegistryPath(null);
            var key = Registry.LocalMachine.OpenSubKey(productPath + "\\Engines\\ENGCFG");
            if(key == null)
            {
                return 0;
            }
            using (key)
            {
                // The value is unboxed as int and reinterpreted as uint, so a stored -1 reads as
                // 4294967295.
                var value = (int)key.GetValue("Refresh");
                return (uint)value;
            }
        }

        /// <summary>
        /// Side effect: a detected change replaces the stored value, so the next call with the same
        /// registry value returns false.
        /// </summary>
        public bool IsConfigurationChanged()
        {
            var newContext = ReadRefreshContext();
            Log.Info("REFRESHCONTEXT::[{0}][{1}]", newContext, _refreshContextValue);
            if (_refreshContextValue == newContext)
            {
                return false;
            }
            
            _refreshContextValue = newContext;
            return true;
        }
    }
}
