/*
 * Wraps registry access behind IRegistryServices. Every method opens the hive's base key in the
 * requested view, then the subkey, inside nested using blocks, so no handle outlives the call and
 * the only shared state is the static logger. The Try* members report a missing key or a failed
 * step with false. The plain members let exceptions from the registry API through. Typed reads go
 * through GetValue or TryGetValueImpl and then convert the raw object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriNia.Logger;
using Microsoft.Win32;

namespace ZalriNia.Utilities
{
    public class RegistryServices : IRegistryServices
    {
        private static readonly ILoggerEx Log = LogManager.GetLogger("RegistryServices");

        /// <summary>
        /// Returns null both when the key is missing and when the value is absent, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public object GetValue(RegistryHive hive, string path, string valueName, RegistryView view = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(hive, view))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path))
                {
                    if (registryKey == null)
                        return null;

                    return registryKey.GetValue(valueName);
                }
            }
        }

        /// <summary>
        /// Logs the key and value it looks up and the value it finds with that value's runtime
        /// type. The check for a null value is what turns an absent value into a false result.
        /// </summary>
        protected bool TryGetValueImpl(RegistryHive hive, string path, string valueName, out object value, RegistryView view = RegistryView.Default)
        {
            ((ILogger)Log).Info("RegistryServices::TryGetValueImpl({0}, {1}, {2}) >>", hive, path, valueName);
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(hive, view))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path))
                {
                    if (registryKey == null)
                    {
                        ((ILogger)Log).Warn("Key [{0}\\{1}] not found", hive, path);
                        value = null;
                        return false;
                    }

                    value = registryKey.GetValue(valueName, null);

                    if (value == null)
                    {
                        ((ILogger)Log).Warn("Value [{2}] not found in [{0}\\{1}]", hive, path, valueName);
                    }

                    ((ILogger)Log).Info("Value({0}, {1}, {2}) >> {3} [{4}]",
                        hive, path, valueName, value, value != null ? value.GetType().ToString() : "");
                    return (value != null);
                }
            }
        }

        /// <summary>
        /// Converts with Convert.ChangeType rather than a cast, so a REG_DWORD of 5 read as string
        /// gives "5". A missing key or value gives null, which becomes null for reference types and
        /// raises InvalidCastException for value types.
        /// </summary>
        public T GetValue<T>(RegistryHive hive, string path, string valueName, RegistryView view = RegistryView.Default)
        {
            var value = GetValue(hive, path, valueName, view);
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Returns false in two cases: when the key or value is missing, and when conversion
        /// throws. For example, a string value "abc" read as int fails in ChangeType, so the method
        /// returns false with value set to 0.
        /// </summary>
        public bool TryGetValue<T>(RegistryHive hive, string path, string valueName, out T value, RegistryView view = RegistryView.Default)
        {
            object v;
            bool b = TryGetValueImpl(hive, path, valueName, out v, view);

            if (!b)
            {
                value = default(T);
                return false;
            }

            try
            {
                value = (T)Convert.ChangeType(v, typeof(T));
            }
            catch
            {
                value = default(T);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads through the 32-bit view, so from a 64-bit process the lookup lands under
        /// WOW6432Node.
        /// </summary>
        public object GetValueFromHklm32(string path, string valueName)
        {
            return GetValue(RegistryHive.LocalMachine, path, valueName, RegistryView.Registry32);
        }

        /// <summary>
        /// Uses a direct cast, not a conversion, so T must match the stored type exactly. A
        /// REG_DWORD unboxes to int but not to long. A missing key or value yields default(T).
        /// </summary>
        public T GetValueFromHklm32<T>(string path, string valueName)
        {
            var value = GetValue(RegistryHive.LocalMachine, path, valueName, RegistryView.Registry32) ?? default(T);
            return (T)value;
        }

        /// <summary>
        /// Only opens the key for reading to test that it is there.
        /// </summary>
        public bool PathExists(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path))
                {
                    if (registryKey == null)
                        return false;

                    return true;
                }
            }
        }

        /// <summary>
        /// Contains compares value names exactly, and an empty valueName matches only when the
        /// key's default value is set.
        /// </summary>
        public bool ValueExists(RegistryHive registryHive, string path, string valueName, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path))
                {
                    if (registryKey == null)
                        return false;

                    return registryKey.GetValueNames().Contains(valueName);
                }
            }
        }

        /// <summary>
        /// Opens the key writable. The value is deleted only after the name check has passed, and
        /// throwOnMissingValue is false, so an absent value returns false instead of throwing.
        /// </summary>
        public bool TryDeleteValue(RegistryHive registryHive, string path, string valueName, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path, true))
                {
                    if (registryKey == null)
                        return false;

                    if (!registryKey.GetValueNames().Contains(valueName))
                        return false;

                    registryKey.DeleteValue(valueName, false);
                    return true;
                }
            }
        }

        /// <summary>
        /// Passing true makes DeleteValue throw ArgumentException when the value does not exist.
        /// </summary>
        public void DeleteValue(RegistryHive registryHive, string path, string valueName, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path, true))
                {
                    registryKey.DeleteValue(valueName, true);
                }
            }
        }

        /// <summary>
        /// DeleteSubKey does not recurse, so a key with subkeys throws InvalidOperationException.
        /// The true flag also makes a missing key throw.
        /// </summary>
        public void DeleteKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                baseRegistryKey.DeleteSubKey(path, true);
            }
        }

        /// <summary>
        /// Every exception from DeleteSubKey becomes false, including the cases of a missing key, a
        /// key that has subkeys and denied access.
        /// </summary>
        public bool TryDeleteKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                try
                {
                    baseRegistryKey.DeleteSubKey(path, true);
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Success is confirmed afterwards by checking that the name now exists under the key. A
        /// missing key returns false and is not created.
        /// </summary>
        public bool TrySetValue(RegistryHive registryHive, string path, string valueName, object value, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path, true))
                {
                    if (registryKey == null)
                        return false;

                    registryKey.SetValue(valueName, value);

                    return registryKey.GetValueNames().Contains(valueName);
                }
            }
        }

        /// <summary>
        /// RegistryKey.SetValue picks the registry kind from the object's runtime type, for example
        /// int becomes REG_DWORD and string becomes REG_SZ.
        /// </summary>
        public void SetValue(RegistryHive registryHive, string path, string valueName, object value, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path, true))
                {
                    registryKey.SetValue(valueName, value);
                }
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it already exists, so this also returns true for an
        /// existing key.
        /// </summary>
        public bool TryCreateKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.CreateSubKey(path))
                {
                    return registryKey != null;
                }
            }
        }

        /// <summary>
        /// The empty using block only disposes the handle that CreateSubKey returns, leaving the
        /// key created or already present.
        /// </summary>
        public void CreateKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (var key = baseRegistryKey.CreateSubKey(path))
                {
                }
            }
        }

        /// <summary>
        /// Any exception returns false, but entries written before the failing one stay written.
        /// The values are applied in the dictionary's enumeration order.
        /// </summary>
        public bool TrySetValues(RegistryHive registryHive, string path, IDictionary<string, object> values, RegistryView registryView = RegistryView.Default)
        {
            try
            {
                using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
                {
                    using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path, true))
                    {
                        foreach (var kvp in values)
                        {
                            registryKey.SetValue(kvp.Key, kvp.Value);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes every entry with no exception handling, so a failure stops at that entry and
        /// reaches the caller.
        /// </summary>
        public void SetValues(RegistryHive registryHive, string path, IDictionary<string, object> values, RegistryView registryView = RegistryView.Default)
        {
            using (RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(path, true))
                {
                    foreach (var kvp in values)
                    {
                        registryKey.SetValue(kvp.Key, kvp.Value);
                    }
                }
            }
        }
    }
}
