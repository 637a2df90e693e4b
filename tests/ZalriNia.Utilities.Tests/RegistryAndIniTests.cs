/*
 * Exercises the registry and INI-file helpers against the real machine. Registry tests write under
 * HKLM in a fresh GUID-named subkey so that runs do not collide. INI tests write a temp file and
 * read it back through the two INI wrapper types. One test links both: the product registry reader
 * is pointed at a key that an INI file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ZalriNia.Utilities.Tests
{
    public class RegistryAndIniTests
    {
        /// <summary>
        /// Writes the text to a new GUID-named .ini file in the temp directory and returns its full
        /// path.
        /// </summary>
        private static string TempFile(string text)
        {
            string file = Path.Combine(Path.GetTempPath(), "ini-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void RegistryServices_SetsReadsAndDeletesValuesAndKeys()
        {
            var registry = new RegistryServices();
            string path = @"SOFTWARE\LANDETRO\Tests\" + Guid.NewGuid().ToString("N");

            registry.CreateKey(RegistryHive.LocalMachine, path);
            registry.SetValues(RegistryHive.LocalMachine, path, new Dictionary<string, object> { { "Port", 8080 }, { "Name", "node1" } });

            Assert.Equal(8080, registry.GetValue<int>(RegistryHive.LocalMachine, path, "Port"));
            // The DWORD written from 8080 comes back both as int and as the string "8080", so
            // GetValue converts to the requested type rather than casting the stored object.
            Assert.Equal("8080", registry.GetValue<string>(RegistryHive.LocalMachine, path, "Port"));
            // The HKLM 32-bit-view helper finds the same value that the hive-based setter wrote.
            Assert.Equal("node1", registry.GetValueFromHklm32<string>(path, "Name"));
            Assert.True(registry.ValueExists(RegistryHive.LocalMachine, path, "Name"));

            // Each deletion is checked twice, by the Try result and by a fresh existence check,
            // first for one value and then for the whole key.
            Assert.True(registry.TryDeleteValue(RegistryHive.LocalMachine, path, "Name"));
            Assert.False(registry.ValueExists(RegistryHive.LocalMachine, path, "Name"));
            Assert.True(registry.TryDeleteKey(RegistryHive.LocalMachine, path));
            Assert.False(registry.PathExists(RegistryHive.LocalMachine, path));
        }

        [Fact]
        public void RegistryServices_TryCallsFailWithoutKeyOrConvertibleValue()
        {
            var registry = new RegistryServices();
            string path = @"SOFTWARE\LANDETRO\Tests\" + Guid.NewGuid().ToString("N");
            registry.CreateKey(RegistryHive.LocalMachine, path);
            registry.SetValue(RegistryHive.LocalMachine, path, "Name", "node1");

            int number;
            string text;
            // A string that cannot convert to int and a missing value both make TryGetValue return
            // false rather than throw. A missing subkey makes the plain GetValue return null.
            Assert.False(registry.TryGetValue(RegistryHive.LocalMachine, path, "Name", out number));
            Assert.False(registry.TryGetValue(RegistryHive.LocalMachine, path, "Missing", out text));
            Assert.Null(registry.GetValue(RegistryHive.LocalMachine, path + @"\None", "Name"));

            // Once the key is gone, both writing to it and deleting it again report false rather
            // than throwing.
            registry.DeleteKey(RegistryHive.LocalMachine, path);
            Assert.False(registry.TrySetValue(RegistryHive.LocalMachine, path, "Name", "node2"));
            Assert.False(registry.TryDeleteKey(RegistryHive.LocalMachine, path));
        }

        [Fact]
        public void IniFile_ReadsAndWritesThroughKernel32()
        {
            // The file opens with a ';' comment line, pads the key and value with spaces, and
            // repeats suitekey in another section. The reads below therefore check trimming,
            // case-insensitive key lookup, and that lookups stay inside the current section.
            string file = TempFile("; product keys\r\n[registrykey]\r\n suitekey = SOFTWARE\\LANDETRO\\Suite \r\n\r\n[Other]\r\nsuitekey=no\r\n");
            var ini = new IniFile(file);
            ini.Section = "registrykey";

            Assert.Equal(@"SOFTWARE\LANDETRO\Suite", ini.GetStrVal("SuiteKey", ""));
            Assert.Equal("none", ini.GetStrVal("missing", "none"));

            // Section is mutable state on the instance: count is written to registrykey, and name
            // goes to the Settings section, which is created by the write.
            ini.SetVal("count", 7);
            ini.Section = "Settings";
            ini.SetVal("name", "node1");
            // A separate instance on the same file sees count, so SetVal reaches the file at once
            // rather than being buffered in the object.
            Assert.Equal(7, new IniFile(file) { Section = "registrykey" }.GetIntVal("count", 0));
            Assert.Equal("node1", ini.GetStrVal("name", ""));
            // Missing keys fall back to the caller's default for both string and int reads.
            Assert.Equal(3, ini.GetIntVal("missing", 3));
            Assert.Equal("no", new IniFile(file) { Section = "Other" }.GetStrVal("suitekey", ""));
        }

        [Fact]
        public void LANDETRORegistry_OpensTheKeyRegistrykeyIniNames()
        {
            string key = @"SOFTWARE\LANDETRO\Tests\" + Guid.NewGuid().ToString("N");
            // The usekey entry in section registrykey names the registry key that LANDETRORegistry
            // opens.
            string ini = TempFile("[registrykey]\r\nusekey=" + key + "\r\n");
            var registry = new RegistryServices();
            registry.CreateKey(RegistryHive.LocalMachine, key + @"\Config");
            registry.SetValue(RegistryHive.LocalMachine, key, "Path", "/opt/product");
            registry.SetValue(RegistryHive.LocalMachine, key + @"\Config", "MaxGroupCount", 12);
            try
            {
                var product = new LANDETRORegistry(ini);

                // An empty subkey name reads from the configured key itself; "Config" reads from
                // its child key.
                Assert.Equal("/opt/product", product.GetStringVal("", "Path"));
                Assert.Equal(12, product.GetIntVal("Config", "MaxGroupCount"));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, and removes the child key before its
                // parent.
                registry.DeleteKey(RegistryHive.LocalMachine, key + @"\Config");
                registry.DeleteKey(RegistryHive.LocalMachine, key);
            }
        }

        [Fact]
        public void NativeWrappersIniFile_GivesSectionsAndKeysOrThrowsWhenAbsent()
        {
            string file = TempFile("[Bootstrapper]\r\nINSTALLDIR=/opt/product\r\nSERIAL_NUMBER=\r\n");
            var ini = new NativeWrappers.IniFile(file);

            // Section lookup through the indexer ignores case ("bootstrapper" finds
            // [Bootstrapper]), and a key with nothing after '=' yields an empty string rather than
            // being absent.
            var section = ini["bootstrapper"];
            Assert.Equal("/opt/product", section["INSTALLDIR"]);
            Assert.Equal("", section["SERIAL_NUMBER"]);
            // The indexers throw ArgumentOutOfRangeException for an absent key or section, whereas
            // Read returns an empty string for a section the file lacks.
            Assert.Throws<ArgumentOutOfRangeException>(() => section["WEBSITE_NUMBER"]);
            Assert.Throws<ArgumentOutOfRangeException>(() => ini["Setup"]);

            Assert.Equal("/opt/product", ini.Read("Bootstrapper", "INSTALLDIR"));
            Assert.Equal("", ini.Read("registrykey", "suitekey"));
        }
    }
}
