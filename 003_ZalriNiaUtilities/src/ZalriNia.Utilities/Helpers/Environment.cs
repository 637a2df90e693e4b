using ZalriNia.Utilities.NativeWrappers;
using ZalriNia.Logger;

namespace ZalriNia.Utilities
{
    public class Environment
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("ZalriNia.Utilities");
        
        #region ENVIRONMENT STUFF

        /// <summary>
        /// Represents all possible bitness of a system configuration
        /// </summary>
        private enum MachineBitness
        {
            Unknown = 0,
            OsIs64Bit = 1,
            OsIs32Bit = 2,
        }
        
        /// <summary>
        /// Stores bitness of the current machine on which this
        /// proces is running
        /// </summary>
        private static MachineBitness _machineBitness = MachineBitness.Unknown;
        
        /// <summary>
        /// Returns true if this current process is running on an x64 based
        /// operating system.
        /// </summary>
        public static bool Is64BitOperatingSystem()
        {
            if (_machineBitness == MachineBitness.Unknown)
            {

                if (System.IntPtr.Size == 8)  // 8 bytes == 64 bits
                {
                    Log.Verbose(
                        "We are running on a 64bit Operating System");
                    _machineBitness = MachineBitness.OsIs64Bit;
                }
                else 
                {
                    bool isWow64 =
                        DllHelper.DoesWin32MethodExist(
                            "kernel32.dll", "IsWow64Process")
                        && NativeProcess.IsWow64Process();
                    
                    _machineBitness = isWow64 ? MachineBitness.OsIs64Bit : MachineBitness.OsIs32Bit;
                    
                    if (_machineBitness == MachineBitness.OsIs64Bit)
                    {
                        Log.Verbose(
                            "We are running on a 64bit Operating System");
                    }
                    else
                    {
                        Log.Verbose(
                            "We are running on a 32bit Operating System");            
                    }
                }
            }
            
            return (_machineBitness == MachineBitness.OsIs64Bit);
        }
        #endregion

    }
}
