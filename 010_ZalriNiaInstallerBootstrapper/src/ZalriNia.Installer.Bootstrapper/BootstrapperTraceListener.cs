/*
 * Sends System.Diagnostics trace output to the bootstrapper engine's log at debug level; Write and
 * WriteLine both log the message as given, so WriteLine adds no line break.
 */
using System.Diagnostics;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace ZalriNia.Installer.Bootstrapper
{
	public class BootstrapperTraceListener : TraceListener
	{
		private readonly Engine _engine;
		
		public BootstrapperTraceListener(Engine engine)
		{
			_engine = engine;
		}
		
		public override void Write(string message)
		{
			_engine.Log(LogLevel.Debug, message);
		}
		
		public override void WriteLine(string message)
		{
			_engine.Log(LogLevel.Debug, message);
		}
	}
}
