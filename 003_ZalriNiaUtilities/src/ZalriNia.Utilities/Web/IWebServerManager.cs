/*
 * Creates and deletes application pools by name and finds web sites by name or numeric id.
 */
using System.Collections.Generic;

namespace ZalriNia.Utilities.Web
{
	public interface IWebServerManager
	{
		void CreateApplicationPool(string appPoolName);
		void DeleteApplicationPool(string appPoolName);
		IEnumerable<WebSite> GetWebsites();
		WebSite GetWebsite(string name);
		WebSite GetWebsite(int id);
	}
}
