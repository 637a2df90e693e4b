using System;
using System.Linq;
using System.Threading;
using MEC.Configuration.Base;
using ML.Svc.Utils;

namespace MEC.ConfigurationServices
{
    /// <summary>
    /// The product's configuration rules, read from the settings file. The service host publishes it over .NET Remoting;
    /// in a process whose remoting configuration names it, CreateInstance returns the published one.
    /// </summary>
    public class ConfigurationService : MarshalByRefObject, IRuleDb
    {
        private static int _usn;

        public static ConfigurationService CreateInstance()
        {
            return new ConfigurationService();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public int InternalContextValue { get; set; }

        public IRule Read(string uri)
        {
            Rule rule = ProductSettings.Load().Rules.FirstOrDefault(r => r.Uri == uri);
            if (rule == null)
                throw new ArgumentException("The product settings hold no rule " + uri, "uri");
            return rule;
        }

        public object GetDBValue(int prop)
        {
            if (prop != DbProps.USN)
                throw new ArgumentOutOfRangeException("prop", prop, "The rule database has no value of that number");
            return _usn;
        }

        /// <summary>Moves the update sequence number, so that readers of the configuration read it again.</summary>
        public void TriggerUSNUpdate()
        {
            Interlocked.Increment(ref _usn);
        }

        public void UnInit()
        {
        }
    }
}
