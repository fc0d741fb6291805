using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// The launcher sits beside the packaged game's app/ and runtime/ folders; downloaded clients
		// are kept per user.
		var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Application.ProductName, "updates");
		Application.Run(new LauncherForm(AppDomain.CurrentDomain.BaseDirectory, updates, ConfigurationManager.AppSettings["UpdateUrl"]));
	}
}
