// The start: does the part of Windows Installer, which runs MiddleTierConfig as a custom action, and no more.
// Usage: Setup.exe <InstallationName>
using System;
using System.Collections;
using System.Configuration.Install;

namespace Setup
{
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			MiddleTierConfig.MiddleTierConfig installer = new MiddleTierConfig.MiddleTierConfig();
			installer.Context = new InstallContext();
			installer.Context.Parameters["InstallationName"] = args[0];
			installer.Context.Parameters["assemblypath"] = installer.GetType().Assembly.Location;
			IDictionary state = new Hashtable();
			try
			{
				installer.Install(state);
				installer.Commit(state);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				installer.Rollback(state);
				return 1;
			}
			return 0;
		}
	}
}
