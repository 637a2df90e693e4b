/*
 * Plugins receive a host exposing its config directory, then start and stop.
 */
namespace ML.Svc
{
    public interface IServicePlugin
    {
        string GetPluginName();
        bool Init(IServiceHost host);
        bool Start();
        void Stop();
    }

    public interface IServiceHost
    {
        string GetConfigDir();
    }
}
