// Stand-in for the product web site hosting _Services/: runs the client access service on localhost until stopped.
using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MEC.Configuration.Base;

namespace ClientAccessService
{
    public static class Program
    {
        /// <summary>Opens the service at &lt;siteUrl&gt;_Services/ClientAccessService.svc.</summary>
        public static ServiceHost Open(ClientAccessService service, string siteUrl)
        {
            var host = new ServiceHost(service, new Uri(new Uri(siteUrl), "_Services/"));
            host.AddServiceEndpoint(typeof(IClientAccessService), new BasicHttpBinding(), ClientAccessContract.ServiceFile);
            host.Open();
            return host;
        }

        public static int Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            var users = settings["Users"].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(u => u.Split(':')).ToDictionary(u => u[0], u => u[1]);
            var service = new ClientAccessService(settings["ServerVersion"], users, settings["Features"].Split(','));
            var host = Open(service, settings["Url"]);
            Console.WriteLine("Client access service at {0}_Services/{1}", settings["Url"], ClientAccessContract.ServiceFile);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            host.Close();
            return 0;
        }
    }
}
