using System.ComponentModel;
using Microsoft.Win32;
using System;
using System.IO;

namespace AddinInstaller
{
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		private const string LoadBehavior = "LoadBehavior";
		private const string FastConnectRegistryPath = @"SOFTWARE\Microsoft\Office\Outlook\Addins\TeamsAddin.FastConnect";
		private const string HKLMFastConnectRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Office\Outlook\Addins\TeamsAddin.FastConnect";
		private const string HKCUFastConnectRegistryPath = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Office\Outlook\Addins\TeamsAddin.FastConnect";
		private const string AddinLoaderDllName = "Microsoft.Teams.AddinLoader.dll";
		private const string x64Arch = "x64";
		private const string x86Arch = "x86";
		private const string InstallerVersionFlag = "InstallerVersion";
		private const string installerV2 = "v2";
		private const string installerV3 = "v3";
		private const string deadFileName = ".dead";
		private IContainer components;
		private char[] charsToTrim = { '\\', '/' };
        private FileLogger meetingAddinLogger;

        public Installer()
        {
            this.InitializeComponent();

			try
			{
				string filePath = this.GetMeetingAddinLogPath();
				this.meetingAddinLogger = new FileLogger(filePath);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Called upon install
		/// </summary>
		/// <param name="stateSaver"></param>
		public override void Install(System.Collections.IDictionary stateSaver)
		{
            base.Install(stateSaver);

			try
			{
				this.LogFastConnectRegistryKeys();

				var installerVersion = Context.Parameters[InstallerVersionFlag];
				if (!this.EnsureInstallerVersionMatch(installerVersion, installerV2) &&
					!this.EnsureInstallerVersionMatch(installerVersion, installerV3))
				{
					return;
				}
				
				var versionBeingInstalled = Context.Parameters["ProductVersion"];
				var targetDir = Context.Parameters["targetdir"];
				this.RunCustomInstallAction(versionBeingInstalled, targetDir);
			}
			catch (Exception ex)
			{
                this.meetingAddinLogger.Log("Encountered an exception during installation");
                this.meetingAddinLogger.Log(ex.Message);
                this.meetingAddinLogger.Log(ex.StackTrace);
			}		
		}

		public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
		}

		public override void Rollback(System.Collections.IDictionary savedState)
		{
			base.Rollback(savedState);
		}

		/// <summary>
		/// Called upon uninstall
		/// </summary>
		/// <param name="savedState"></param>
		public override void Uninstall(System.Collections.IDictionary savedState)
		{
            base.Uninstall(savedState);

			try
            {
				this.LogFastConnectRegistryKeys();

				var installerVersion = Context.Parameters[InstallerVersionFlag];
				if (!this.EnsureInstallerVersionMatch(installerVersion, installerV2) &&
					!this.EnsureInstallerVersionMatch(installerVersion, installerV3))
				{
					return;
				}

				this.meetingAddinLogger.Log("Starting Uninstallation!");

				var targetDir = Context.Parameters["targetdir"];
				var version = Context.Parameters["ProductVersion"];

				var trimmedFolder = this.RemoveTrailingBackslash(targetDir);

				try
                {
					if (this.EnsureInstallerVersionMatch(installerVersion, installerV3))
					{
						this.CleanupUnusedTMAFolders(targetDir);
					}
				}
				catch (Exception ex)
				{
					this.meetingAddinLogger.Log(string.Format("Exception occurred while cleaning up older TMA folders. We'll continue and try to clean up for current version {0}: {1}", version, ex));
				}

				VerifyAndDeleteCurrentFolder(trimmedFolder, version);
				this.meetingAddinLogger.Log("Uninstallation succeeded!");
			}
			catch (Exception ex)
			{
				this.meetingAddinLogger.Log("Encountered an exception during uninstallation");
				this.meetingAddinLogger.Log(ex.Message);
				this.meetingAddinLogger.Log(ex.StackTrace);
			}
		}

		
		void VerifyAndDeleteCurrentFolder(string currentDirectory, string version, bool deleteDirectory = false)
		{
			if (this.IsCurrentVersionBeingUsedByOutlook(currentDirectory))
			{
				this.meetingAddinLogger.Log("Version " + version + " is being used by Outlook, marking folder " + currentDirectory + " dead");
				File.WriteAllText(Path.Combine(currentDirectory, deadFileName), "");
				return;
			}

			if (deleteDirectory)
			{
				Directory.Delete(currentDirectory, true);
				return;
			}

			this.meetingAddinLogger.Log("Version " + version + " is not being used by Outlook, deleting internal folders within " + currentDirectory);

			this.DeleteInternalFolders(currentDirectory);
		}

		private void DeleteInternalFolders(string currentDirectory)
        {
			this.DeleteFolderRecursive(currentDirectory, x64Arch);
			this.DeleteFolderRecursive(currentDirectory, x86Arch);
			}

		private void DeleteFolderRecursive(string currentDirectory, string architecture)
        {
			if (Directory.Exists(Path.Combine(currentDirectory, architecture)))
			{
				Directory.Delete(Path.Combine(currentDirectory, architecture), true);
			}
			}

		private void CleanupUnusedTMAFolders(string targetDir)
		{
			this.meetingAddinLogger.Log("Cleaning up other unnecessary folders if found!");

			var trimmedTargetDir = RemoveTrailingBackslash(targetDir);

			var parentDir = Directory.GetParent(trimmedTargetDir);
			var currentConfigurationDir = new DirectoryInfo(trimmedTargetDir);

			if (parentDir.Exists)
			{
				foreach (var directory in parentDir.EnumerateDirectories())
				{
					// This if block will likely never get hit as the currentConfiguration folder is deleted later by TMA setup 
					// after uninstall custom action runs.
					if (string.Equals(currentConfigurationDir.Name, directory.Name))
					{
						this.meetingAddinLogger.Log("Skip folder " + currentConfigurationDir.FullName + " as we will process it later.");
					}
					else if (this.IsFolderInstalledByTMA(directory))
					{
						VerifyAndDeleteCurrentFolder(directory.FullName, directory.Name, true);
					}
					else
					{
						this.meetingAddinLogger.Log("Skipping " + directory.FullName + ": Not a teams meeting addin folder.");
					}
				}
			}
			else
			{
				this.meetingAddinLogger.Log("Directory " + parentDir.FullName + " does not exist. This is not expected as TMA was just installed and root directory should be present");
			}

			this.meetingAddinLogger.Log("Cleaned up other folders!");
		}

		public bool IsDirectoryEmpty(DirectoryInfo directory)
		{
			if(directory.GetFiles().Length != 0)
			{
				return false;
			}

			if(directory.GetDirectories().Length != 0)
			{
				return false;
			}

			return true;
		}

		private bool IsFolderInstalledByTMA(DirectoryInfo directory)
		{
			if (directory == null)
			{
				this.meetingAddinLogger.Log("Invalid directory, we don't expect empty directory");
				return false;
			}

			if (this.DoesAddinLoaderFileExist(directory, x64Arch) || this.DoesAddinLoaderFileExist(directory, x86Arch))
			{
				this.meetingAddinLogger.Log("Old TMA installation detected in " + directory.FullName);
				return true;
			}

			return false;
		}

		private bool DoesAddinLoaderFileExist(DirectoryInfo currentDirectory, string arch)
        {
			if (currentDirectory == null)
            {
				this.meetingAddinLogger.Log("Invalid directory, we don't expect empty directory");
				return false;
            }

			return File.Exists(Path.Combine(currentDirectory.FullName, arch, AddinLoaderDllName));
		}

		private bool IsCurrentVersionBeingUsedByOutlook(string tmaVersionInstallationFolder)
		{
			// A locked add-in loader dll in the installation folder suggests that TMA is used by Office
			if (this.IsFileBeingUsed(tmaVersionInstallationFolder, x64Arch) || this.IsFileBeingUsed(tmaVersionInstallationFolder, x86Arch))
			{
				this.meetingAddinLogger.Log("Directory " + tmaVersionInstallationFolder + " is being used");
				return true;
			}

			this.meetingAddinLogger.Log("Directory " + tmaVersionInstallationFolder + " is not being used");

			return false;
		}
		private bool IsFileBeingUsed(string folderName, string architecture)
        {
			string filePath = Path.Combine(folderName, architecture, AddinLoaderDllName);
			this.meetingAddinLogger.Log("Checking if file is being used : " + filePath);
			if (!File.Exists(filePath))
            {
				this.meetingAddinLogger.Log("File " + filePath + " does not exist, it's not being used");
				return false;
            }

			if (this.IsFileLocked(filePath))
			{
				this.meetingAddinLogger.Log("File " + filePath + " is locked and is being used.");
				return true;
			}

			this.meetingAddinLogger.Log("File " + filePath + " is not being used");
			return false;
		}

		/// <summary>
		/// Verify whether current file is locked. If locked, it's definitely being used by Outlook
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		private bool IsFileLocked(string filePath)
		{
			FileStream stream = null;

			try
			{
				FileInfo file = new FileInfo(filePath);
				stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException ex)
			{
				this.meetingAddinLogger.Log(string.Format("IOException {0} occurred while checking if file is locked", ex));
				return true;
			}
			catch (Exception ex)
			{
				this.meetingAddinLogger.Log(string.Format("Generic exception {0} occurred while checking if file is locked", ex));
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
			//file is not locked
			return false;
		}

		private string RemoveTrailingBackslash(string folderPath)
		{
			if (!string.IsNullOrWhiteSpace(folderPath))
			{
				folderPath = folderPath.Trim();
				// https://stackoverflow.com/a/24624034
				if (!string.IsNullOrWhiteSpace(folderPath) && folderPath.EndsWith("\\"))
				{
					return folderPath.TrimEnd(this.charsToTrim);
				}
				this.meetingAddinLogger.Log("folderPath=" + folderPath);
			}
			else
			{
				this.meetingAddinLogger.Log("folderPath=" + folderPath + " is empty");
			}
			return folderPath;
		}

		private string GetMeetingAddinLogPath()
		{
            return Path.Combine(GetAddinLocalPath(), "meeting-addin-t21-msi.log");
        }

        private string GetAddinLocalPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\Microsoft\Teams\meeting-addin");
        }

        private void RunCustomInstallAction(string versionBeingInstalled, string targetDir)
        {
            this.meetingAddinLogger.Log("Starting Installation!");

			this.meetingAddinLogger.Log("Installing version " + versionBeingInstalled + " at location " + targetDir);

			var currentInstallationDeadFile = Path.Combine(targetDir, deadFileName);
			if (File.Exists(currentInstallationDeadFile))
            {
				this.meetingAddinLogger.Log("Found current version which is being installed " + versionBeingInstalled + " marked as dead. We'll clear the dead marker, so that we don't clean it up");
				File.Delete(currentInstallationDeadFile);
			}

			// Clean all folders in top level that are not being used
			var rootDirectoryInfo = Directory.GetParent(RemoveTrailingBackslash(targetDir));
			this.meetingAddinLogger.Log("Enumerating directory " + rootDirectoryInfo.FullName + " for folders which may contain .dead marker");
			if (rootDirectoryInfo.Exists)
            {
				foreach (var directory in rootDirectoryInfo.EnumerateDirectories())
                {
					if(this.IsFolderInstalledByTMA(directory))
                    {
						this.meetingAddinLogger.Log("Checking for dead file within directory " + directory.FullName);
						if (File.Exists(Path.Combine(directory.FullName, deadFileName)))
						{
							if(this.IsCurrentVersionBeingUsedByOutlook(directory.FullName))
                            {
								this.meetingAddinLogger.Log("Directory " + directory.FullName + " is being used. We'll skip deleting this folder");
								continue;
                            }

							this.meetingAddinLogger.Log("Directory " + directory.FullName + " will be deleted.");
							directory.Delete(true);
						}
						else
                        {
							this.meetingAddinLogger.Log("Directory " + directory.FullName + " does not have .dead file, it will not be cleaned up.");
						}
                    }
                }
            }
			else
            {
				this.meetingAddinLogger.Log("Directory " + rootDirectoryInfo.FullName + " does not exist. This is not expected as TMA was just installed and root directory should be present");

			}

			this.meetingAddinLogger.Log("Installation Successful!");

		}

		private bool EnsureInstallerVersionMatch(string currentInstallerVersion, string expectedVersion)
		{
			this.meetingAddinLogger.Log("Checking feature flag to determine if we can continue processing further");

			if (string.IsNullOrWhiteSpace(currentInstallerVersion))
			{
				this.meetingAddinLogger.Log("InstallerVersionFlag is empty. We'll not continue processing further. Returning back!");
				return false;
			}

			if (!string.Equals(currentInstallerVersion, expectedVersion, StringComparison.InvariantCultureIgnoreCase))
			{
				meetingAddinLogger.Log($"InstallerVersionFlag value = {currentInstallerVersion}. Expected version {expectedVersion}");
				return false;
			}

			return true;
		}

		private void LogFastConnectRegistryKeys()
		{
			LogFastConnectRegistryKeyAtLocation(HKCUFastConnectRegistryPath);
			LogFastConnectRegistryKeyAtLocation(HKLMFastConnectRegistryPath);
		}

		private void LogFastConnectRegistryKeyAtLocation(string keyName)
		{
			int? fastConnectLoadBehavior = Registry.GetValue(keyName, LoadBehavior, null) as int?;
			if (fastConnectLoadBehavior.HasValue)
			{
				meetingAddinLogger.Log($"{LoadBehavior} = {fastConnectLoadBehavior.Value} at {keyName}");
			}
			else
			{
				meetingAddinLogger.Log($"{keyName} not found");
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
