using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ZalriNia.Configuration.Model;
using ZalriNia.Configuration.Sections;

namespace ZalriNia.Configuration
{
    /// <summary>
    /// Opens the suite's configuration: the file SuiteConfiguration.xml in the suite folder, which the administrator edits.
    /// </summary>
    public static class ConfigurationFactory
    {
        public const string FileName = "SuiteConfiguration.xml";

        /// <param name="suitePath">the suite folder, relative to the program's folder</param>
        public static SuiteConfiguration Open(string suitePath)
        {
            var folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, suitePath ?? string.Empty));
            SuiteConfiguration configuration;
            using (var stream = File.OpenRead(Path.Combine(folder, FileName)))
                configuration = (SuiteConfiguration)new XmlSerializer(typeof(SuiteConfiguration)).Deserialize(stream);

            // the reporting database file is named relative to the suite folder
            if (!string.IsNullOrEmpty(configuration.Reporting.Path))
                configuration.Reporting.Path = Path.Combine(folder, configuration.Reporting.Path);
            return configuration;
        }
    }

    /// <summary>
    /// The suite's configuration as read when opened.
    /// </summary>
    [XmlRoot("Configuration")]
    public class SuiteConfiguration : IDisposable
    {
        public string AdministratorEmail { get; set; }

        public ReportingSection Reporting { get; set; }

        [XmlArrayItem("LocalDomain")]
        public List<LocalDomain> LocalDomains { get; set; }

        public void Dispose()
        {
            // nothing is held open once read
        }
    }
}

namespace ZalriNia.Configuration.Sections
{
    public enum ReportingBackendType
    {
        JET,
        MsSql
    }

    /// <summary>
    /// Where reporting data is written: a Jet database file, or a Microsoft SQL Server database (password encrypted).
    /// </summary>
    public class ReportingSection
    {
        [XmlAttribute]
        public bool IsEnabled { get; set; }

        [XmlAttribute]
        public ReportingBackendType BackendType { get; set; }

        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public string Server { get; set; }

        [XmlAttribute]
        public string DatabaseName { get; set; }

        [XmlAttribute]
        public string Username { get; set; }

        [XmlAttribute]
        public string Password { get; set; }
    }
}

namespace ZalriNia.Configuration.Model
{
    public class LocalDomain
    {
        [XmlAttribute]
        public string Domain { get; set; }
    }
}
