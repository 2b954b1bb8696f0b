/*
 * Runs the installer's install or uninstall steps from the command line, as a setup host would,
 * passing each key=value argument in as a context parameter.
 */
using System.Collections;
using System.Configuration.Install;

namespace AddinInstaller.Example
{
	/// <summary>
	/// Does the setup host's part: Example.exe install|uninstall key=value ...
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var installer = new Installer { Context = new InstallContext() };
			// Index 0 holds the verb, so parsing starts at 1; each argument splits at its first
			// '=', so "a=b=c" gives key "a" and value "b=c".
			for (int i = 1; i < args.Length; i++)
			{
				int split = args[i].IndexOf('=');
				installer.Context.Parameters[args[i].Substring(0, split)] = args[i].Substring(split + 1);
			}

			var state = new Hashtable();
			if (args[0] == "install")
			{
				try
				{
					installer.Install(state);
				}
				catch
				{
					installer.Rollback(state);
					throw;
				}
				installer.Commit(state);
			}
			else if (args[0] == "uninstall")
			{
				installer.Uninstall(state);
			}
		}
	}
}
