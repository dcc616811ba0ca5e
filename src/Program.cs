using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace BraroNix.WebSetup
{
	static class Program
	{
		/// "/name=value" and "/name" switches; "/feed=<url>" points the setup at another update feed.
		[STAThread]
		static int Main(string[] args)
		{
			var switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var a in args)
			{
				if (!a.StartsWith("/")) continue;
				var eq = a.IndexOf('=');
				if (eq < 0) switches[a.Substring(1)] = "";
				else switches[a.Substring(1, eq - 1)] = a.Substring(eq + 1);
			}
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// The registered UninstallString starts the uninstaller copy with no arguments.
			if (switches.ContainsKey("uninstall") ||
				string.Equals(Path.GetFileName(Application.ExecutablePath), Installer.Uninstaller, StringComparison.OrdinalIgnoreCase))
				return Uninstall.Run(switches);
			var installer = new Installer();
			string feed;
			if (switches.TryGetValue("feed", out feed)) installer.FeedUrl = feed;
			Application.Run(new SetupForm(installer));
			return 0;
		}
	}
}
