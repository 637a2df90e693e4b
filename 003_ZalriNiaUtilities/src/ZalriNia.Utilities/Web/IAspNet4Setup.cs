namespace ZalriNia.Utilities.Web
{
	/// <summary>
	/// Defines methods to manage the ASP.NET 4x installation on a web server.
	/// </summary>
	public interface IAspNet4Setup
	{
        /// <summary>
        /// Verifies if ASP.NET 4.0 is installed.
        /// </summary>
        /// <param name="website">The website.</param>
        /// <returns><c>true</c> if ASP.NET 4.0 is installed, otherwise <c>false</c>.</returns>        
        bool IsRegistered(WebSite website = null);
        
        /// <summary>
		/// Determines if ASP.NET 4.0 is enabled.
		/// </summary>
		/// <returns><c>TRUE</c> if it is enabled, otherwise <c>FALSE</c>.</returns>
		bool IsEnabled();

		/// <summary>
		/// Determines if ASP.NET 4.0 is enabled.
		/// </summary>
		/// <param name="site">The web site whose settings are checked.</param>
		/// <returns><c>TRUE</c> if it is enabled, otherwise <c>FALSE</c>.</returns>
		bool IsEnabled(WebSite site);

		/// <summary>
		/// Registers ASP.NET 4.0 scripts map with every site and sub applications of the server.
		/// </summary>
		void Register();

        /// <summary>
        /// Registers ASP.NET 4.0 scripts map with the given site.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <param name="virtualDirectory">The virtual directory.</param>
        void RegisterScriptMaps(WebSite site, VirtualDirectory virtualDirectory);

		/// <summary>
		/// Determines if ASP.NET 4.0 is enabled or disabled.
		/// </summary>
		/// <param name="value"><c>TRUE</c> if it is enabled, otherwise <c>FALSE</c>.</param>
		void Enable(bool value);

		/// <summary>
		/// Determines if ASP.NET 4.0 is enabled or disabled.
		/// </summary>
		/// <param name="value"><c>TRUE</c> if it is enabled, otherwise <c>FALSE</c>.</param>
		/// <param name="site">The web site whose settings are changed.</param>
		void Enable(bool value, WebSite site);
	}

	internal interface IAspNet4SetupEx : IAspNet4Setup
	{
		bool IsEnabled(WebSite site, VirtualDirectory virtualDirectory);

		void Enable(bool value, WebSite site, VirtualDirectory virtualDirectory);
	}
}
