/*
 * Hands out the web server manager and the ASP.NET 4 setup interface.
 */
namespace ZalriNia.Utilities.Web
{
	public interface IWebServerManagerFactory
	{
		IWebServerManager GetManager();
		IAspNet4Setup GetAspNetConfiguration();
	}
}
