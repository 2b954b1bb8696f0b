/*
 * Tests the add-in Installer on version folders built under a temporary root. Each folder holds an
 * arch subfolder with the loader dll and may hold a .dead marker. Host supplies the context
 * parameters a setup host would. Hold locks a loader dll so that its folder counts as in use. What
 * Install and Uninstall change depends on InstallerVersion, and the log is checked for registry
 * values.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace AddinInstaller.Tests
{
	public class InstallerTests : IDisposable
	{
		/// <summary>
		/// Version folders sit in an "Addin" folder inside a fresh temp folder, and Dispose deletes
		/// that parent.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "AddinRoot" + Guid.NewGuid().ToString("N"), "Addin");

		public void Dispose()
		{
			Directory.Delete(Path.GetDirectoryName(root), true);
		}

		/// <summary>
		/// Reads a non-public static string of Installer by reflection, so the tests use the
		/// installer's own names and paths.
		/// </summary>
		private static string Const(string name)
		{
			return (string)typeof(Installer).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		/// <summary>
		/// Makes a version folder; an add-in folder holds arch/ with the loader dll.
		/// </summary>
		private string Folder(string name, string arch = "x64", bool dead = false)
		{
			string dir = Path.Combine(root, name);
			Directory.CreateDirectory(dir);
			if (arch != null)
			{
				Directory.CreateDirectory(Path.Combine(dir, arch));
				File.WriteAllText(Loader(dir, arch), "");
			}
			if (dead)
			{
				File.WriteAllText(Path.Combine(dir, ".dead"), "");
			}
			return dir;
		}

		private static string Loader(string dir, string arch = "x64")
		{
			return Path.Combine(dir, arch, Const("AddinLoaderDllName"));
		}

		private static IDisposable Hold(string dir, string arch = "x64")
		{
			// FileShare.None holds the dll exclusively until disposed, which marks its folder as
			// in use.
			return new FileStream(Loader(dir, arch), FileMode.Open, FileAccess.Read, FileShare.None);
		}

		/// <summary>
		/// Does the setup host's part: a Context with the custom action's parameters.
		/// </summary>
		private static Installer Host(string installerVersion, string targetDir)
		{
			var installer = new Installer { Context = new InstallContext() };
			installer.Context.Parameters["InstallerVersion"] = installerVersion;
			installer.Context.Parameters["ProductVersion"] = Path.GetFileName(targetDir);
			installer.Context.Parameters["targetdir"] = targetDir + "\\";
			return installer;
		}

		[Fact]
		public void InstallClearsDeadFoldersThatAreNotInUse()
		{
			string current = Folder("2.0.0", dead: true);
			string deadUnused = Folder("1.0.0", dead: true);
			string deadUsed = Folder("1.1.0", "x86", dead: true);
			string alive = Folder("1.2.0");
			// "Other" has no arch folder, so it is left alone even with a .dead marker.
			string other = Folder("Other", null, dead: true);

			using (Hold(deadUsed, "x86"))
			{
				// The held 1.1.0 dead folder survives, the unused 1.0.0 one is deleted, and the
				// current folder loses its own marker.
				Host("v2", current).Install(new Hashtable());
			}

			Assert.False(File.Exists(Path.Combine(current, ".dead")));
			Assert.True(File.Exists(Loader(current)));
			Assert.False(Directory.Exists(deadUnused));
			Assert.True(Directory.Exists(deadUsed));
			Assert.True(Directory.Exists(alive));
			Assert.True(Directory.Exists(other));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void UninstallV3CleansOtherFoldersAndCurrentFolder(bool currentInUse)
		{
			string current = Folder("2.0.0");
			Directory.CreateDirectory(Path.Combine(current, "x86"));
			string unused = Folder("1.0.0");
			string used = Folder("1.1.0", "x86");
			string other = Folder("Other", null);

			using (Hold(used, "x86"))
			using (currentInUse ? Hold(current) : null)
			{
				Host("v3", current).Uninstall(new Hashtable());
			}

			Assert.False(Directory.Exists(unused));
			Assert.True(File.Exists(Path.Combine(used, ".dead")));
			Assert.True(Directory.Exists(other));
			// A held current folder keeps both arch folders and gets a .dead marker; otherwise
			// both go and no marker is written.
			Assert.Equal(currentInUse, File.Exists(Path.Combine(current, ".dead")));
			Assert.Equal(currentInUse, Directory.Exists(Path.Combine(current, "x64")));
			Assert.Equal(currentInUse, Directory.Exists(Path.Combine(current, "x86")));
		}

		[Fact]
		public void UninstallV2LeavesOtherFoldersAlone()
		{
			string current = Folder("2.0.0");
			string unused = Folder("1.0.0");

			Host("v2", current).Uninstall(new Hashtable());

			Assert.False(Directory.Exists(Path.Combine(current, "x64")));
			Assert.True(File.Exists(Loader(unused)));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("v1")]
		public void OtherInstallerVersionChangesNothing(string installerVersion)
		{
			string current = Folder("2.0.0", dead: true);
			string deadUnused = Folder("1.0.0", dead: true);

			// With a null or v1 InstallerVersion, both calls leave markers, loaders and dead
			// folders untouched.
			Host(installerVersion, current).Install(new Hashtable());
			Host(installerVersion, current).Uninstall(new Hashtable());

			Assert.True(File.Exists(Path.Combine(current, ".dead")));
			Assert.True(File.Exists(Loader(current)));
			Assert.True(File.Exists(Loader(deadUnused)));
		}

		[Fact]
		public void RegistryValuesAreLogged()
		{
			string keyName = Const("HKCUFastConnectRegistryPath");
			Registry.SetValue(keyName, "LoadBehavior", 3);
			try
			{
				var installer = Host(null, Folder("2.0.0"));
				// The logger sits in a non-public field; its size before Install is noted so that
				// only new text is searched.
				var logger = (FileLogger)typeof(Installer).GetField("meetingAddinLogger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(installer);
				long logged = File.Exists(logger.FilePath) ? new FileInfo(logger.FilePath).Length : 0;

				installer.Install(new Hashtable());

				string log = File.ReadAllText(logger.FilePath).Substring((int)logged);
				Assert.Contains("LoadBehavior = 3 at " + keyName, log);
				Assert.Contains(Const("HKLMFastConnectRegistryPath") + " not found", log);
			}
			finally
			{
				// DeleteSubKey takes a path relative to HKCU, while SetValue above took a full key
				// name that starts with the hive.
				Registry.CurrentUser.DeleteSubKey(Const("FastConnectRegistryPath"));
			}
		}
	}
}
