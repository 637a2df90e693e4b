/*
 * Reads, writes, creates and deletes Windows registry keys and values through Microsoft.Win32
 * hives and views. Each write and delete operation comes as a void method and as a Try form that
 * returns bool, and reads also have a generic typed form. Every call that takes a RegistryView
 * defaults it to RegistryView.Default, which selects the view matching the calling process's
 * bitness.
 */
namespace ZalriNia.Utilities
{
    using System.Collections.Generic;

    using Microsoft.Win32;

    public interface IRegistryServices
    {
        /// <summary>
        /// These default arguments are bound at the call site through the interface type; calling
        /// an implementation directly uses whatever defaults it declares itself.
        /// </summary>
        object GetValue(RegistryHive hive, string path, string valueName, RegistryView view = RegistryView.Default);
        T GetValue<T>(RegistryHive hive, string path, string valueName, RegistryView view = RegistryView.Default);
        bool TryGetValue<T>(RegistryHive hive, string path, string valueName, out T value, RegistryView view = RegistryView.Default);

        /// <summary>
        /// Takes no hive or view, so both are fixed by the implementation rather than chosen by the
        /// caller.
        /// </summary>
        object GetValueFromHklm32(string path, string valueName);
        T GetValueFromHklm32<T>(string path, string valueName);

        bool PathExists(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default);

        bool ValueExists(RegistryHive registryHive, string path, string valueName, RegistryView registryView = RegistryView.Default);

        void DeleteValue(RegistryHive registryHive, string path, string valueName, RegistryView registryView = RegistryView.Default);

        bool TryDeleteValue(RegistryHive registryHive, string path, string valueName, RegistryView registryView = RegistryView.Default);

        void DeleteKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default);

        bool TryDeleteKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default);

        bool TrySetValue(RegistryHive registryHive, string path, string valueName, object value, RegistryView registryView = RegistryView.Default);

        void SetValue(RegistryHive registryHive, string path, string valueName, object value, RegistryView registryView = RegistryView.Default);

        /// <summary>
        /// Dictionary keys are value names, and all entries go under the single given path.
        /// </summary>
        bool TrySetValues(RegistryHive registryHive, string path, IDictionary<string, object> values, RegistryView registryView = RegistryView.Default);

        void SetValues(
            RegistryHive registryHive,
            string path,
            IDictionary<string, object> values,
            RegistryView registryView = RegistryView.Default);

        bool TryCreateKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default);

        void CreateKey(RegistryHive registryHive, string path, RegistryView registryView = RegistryView.Default);
    }
}
