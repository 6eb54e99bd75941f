/*
 * Runs a single-instance installer launcher that prepares the machine and then hands off to the
 * install dialog. Main holds a named mutex for the whole run and goes through a fixed order: load
 * config, set up logging, pick a temp folder, handle silent-install arguments, ensure .NET 4.5,
 * require admin rights, set the language, then run the form. The helper methods share state only
 * through AppInformation. SetInstallTempFolder must run before StartDotNetInstaller, because the
 * installer is extracted under AppInformation.InstallTempDirectory. Every early return still
 * passes through the finally block that releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using ZenroTro.InsManager.Source;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZenroTro.InsManager
{
	static class Program
	{
		private const string MUTEXNAME = "ZenroTro.InsManager";

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Mutex mutex;
			bool hasHandle = false;
			
			mutex = new Mutex(false, MUTEXNAME);
			try
			{
				// Waits up to 5 seconds for the named mutex. A relaunched instance (see the .NET
				// branch) can therefore start while this process is still exiting and still get
				// the handle.
				hasHandle = mutex.WaitOne(5000, true);
				if (!hasHandle)
				{
					// 先行(同一アプリ起動中)
					return;
				}
				
				//ネットワーク通信でSSLv3を許可しない
				System.Net.ServicePointManager.SecurityProtocol =
				System.Net.SecurityProtocolType.Tls12;

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				Assembly assembly = Assembly.GetEntryAssembly();
				// Makes relative paths used afterwards resolve against the executable's folder
				// rather than the folder it was started from.
				Environment.CurrentDirectory = Path.GetDirectoryName(assembly.Location);
				// A null result means the configuration could not be read, and the app ends
				// without any message.
				AppInformation.ApplicationConfig = Config.Deserialize();
				if (AppInformation.ApplicationConfig == null)
				{
					// config file read error
					return;
				}
				
				// set log config.
				LogWriter.SetLogOutputDir(
					AppInformation.ApplicationConfig.LogFileOutput.CommonDirectory,
					LogWriter.ExpandEnviromentVariables(AppInformation.ApplicationConfig.LogFileOutput.ManagerFileName));

				// detect debug mode.
				AppInformation.SetDebugMode(args);
				
				// use in debug mode
				LogWriter.ShowDebugLogWindow();
				LogWriter.WriteLine("=====Start Install Manager=====");
				
				// Chosen before the .NET check because StartDotNetInstaller writes the setup file
				// beneath this folder.
				if (!SetInstallTempFolder())
				{
					// install failed
					return;
				}
				
				LogWriter.WriteLine("Set current directory : {0}", Environment.CurrentDirectory);

				// ---------------- check silent process -----------------------------

				bool isSilentInstall;
				if (args.Contains("/qn"))
				{
					// silent install
					isSilentInstall = AppInformation.CheckSilentInstall(args);
					if (!isSilentInstall)
					{
						// Exit code 2 ends the process at once and does not return through the
						// rest of Main.
						Environment.Exit(2);
					}
				}

				// Check for .NET Framework 4.5
				if (!CheckInstalledDotNet())
				{
					LogWriter.WriteLine("Not installed .NET Framework 4.5");
					if (StartDotNetInstaller())
					{
						// 成功時再起動オプションをつけて再起動（起動時のオプションは引用符で囲んで引き継ぐ）
						LogWriter.WriteLine("Application restart");
						// Trailing backslashes are doubled so the closing quote is not read as
						// escaped. For example, C:\dir\ becomes "C:\dir\\", which the new process
						// parses back as C:\dir\.
						Process.Start(Assembly.GetExecutingAssembly().Location,
							string.Join(" ", args.Select(a => "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"(\\+)$", "$1$1") + "\"")) + " /restart");
					}
					// Returns whether or not the setup succeeded. On success, the relaunched copy
					// carries on after this instance releases the mutex.
					return;
				}

				// check permission
				LogWriter.WriteLine("Manager mode : DLM");
				// Under UAC, a process that is not elevated reports false here even when the
				// account is in the Administrators group.
				if (!(IsAdmin()))
				{
					LogWriter.WriteLine(LogType.Error, "Not Administrator.");

					MessageBox.Show("You need administrator privileges to software installation.", AppInformation.DialogTitle);
					return;
				}
				
				// /restart is only passed by the relaunch above, after the .NET setup succeeded, so
				// an OS reboot is treated as owed.
				if (args != null && args.Contains("/restart"))
				{
					AppInformation.NeedOSReboot = true;
				}

				// show install dialog.
				FileVersionInfo ver = FileVersionInfo.GetVersionInfo(assembly.Location);
				LogWriter.WriteLine("Manager Version : {0}", ver.FileVersion);
				LogWriter.WriteLine("Loaded configuration file.");

				// show language selector or OK...
				if (AppInformation.ApplicationConfig.LanguageList.Count > 1)
				{
					// Shown whenever there are two or more languages, even if a /lang= argument
					// already set Language during the silent check.
					LogWriter.WriteLine("Show language select dialog.");
					var fLang = new GUI.Forms.LangSelectForm();
					fLang.ShowDialog();
				}
				else if (AppInformation.ApplicationConfig.LanguageList.Count == 1)
				{
					// With exactly one language, that language replaces any value taken from
					// /lang=.
					AppInformation.Language =
						AppInformation.ApplicationConfig.LanguageList.First().Code;
				}
				else
				{
					// wrong config value
					MessageBox.Show("Invalid config file.", AppInformation.DialogTitle);
					return;
				}

				// If Language is still null or empty here, for example because the selection
				// dialog was closed without a choice, no form runs and Main goes straight to the
				// exit log.
				if (AppInformation.Language != null && AppInformation.Language.Length > 0)
				{
					// config file OK.
					Environment.SetEnvironmentVariable(
						"LANG", AppInformation.Language, EnvironmentVariableTarget.Process);
					LogWriter.WriteLine("Set LANG = {0}", AppInformation.Language);

					Environment.SetEnvironmentVariable(
						"SUBSIDIARY", AppInformation.ApplicationConfig.Subsidiary, EnvironmentVariableTarget.Process);
					LogWriter.WriteLine("Set SUBSIDIARY = {0}", AppInformation.ApplicationConfig.Subsidiary);

					// 現在の言語を変更する
					Thread.CurrentThread.CurrentUICulture = new CultureInfo(AppInformation.Language);
					Properties.Resources.Culture = new CultureInfo(AppInformation.Language);
					LangResourcesManager.ChangeLang(AppInformation.Language);

					// 32bit Operating System
					if (!Environment.Is64BitOperatingSystem)
					{
						// Checked after the culture switch so that Err_32bitOS is loaded from the
						// chosen language's resources.
						MessageBox.Show(Properties.Resources.Err_32bitOS, AppInformation.DialogTitle,
							MessageBoxButtons.OK, MessageBoxIcon.Hand);
						LogWriter.WriteLine(LogType.Error, "cannot install to 32bit operating system.");
						return;
					}
						
					// show install dialog according to selected language culture
					var fInstall = new GUI.Forms.InstallCommonDialog();
					fInstall.Visible = !AppInformation.SilentInstall;  // サイレントイントールでは表示しない

					// Blocks until the install form closes, so the mutex stays held for the whole
					// installation.
					Application.Run(fInstall);
				}
				LogWriter.WriteLine("Application Exit.");
			}
			catch (Exception ex)
			{
				// Every unexpected exception ends the run and is logged only at debug level. The
				// finally block below still runs.
				LogWriter.WriteLine(LogType.Debug, ex.ToString());
			}
			finally
			{
				if (hasHandle)
				{
					// Released only when it was acquired, because releasing a mutex this thread
					// does not own throws.
					mutex.ReleaseMutex();
				}
				mutex.Close();
			}
		}
		
		static bool IsAdmin()
		{
			// 現在のユーザーを表す WindowsIdentity オブジェクトを取得する
			WindowsIdentity wi = WindowsIdentity.GetCurrent();

			// WindowsPrincipalオブジェクトを作成する
			WindowsPrincipal wp = new WindowsPrincipal(wi);

			// Administratorsグループに属しているか調べる
			return wp.IsInRole(WindowsBuiltInRole.Administrator);
		}

		static bool CheckInstalledDotNet()
		{
			try
			{
				// If the key or value is missing, the null cast to int below throws, and the catch
				// returns false.
				var regVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
				if ((int)regVal >= 378389)
				{
					// 378389 == .NET Framework 4.5
					return true;
				}
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine(LogType.Debug, ex.ToString());
			}
			return false;
		}

		static bool StartDotNetInstaller()
		{
			try
			{
				var asm = Assembly.GetEntryAssembly();
				// If the resource is absent, strm is null and CopyTo throws, which the catch
				// reports as false.
				var strm = asm.GetManifestResourceStream(@"ZenroTro.InsManager.Comp.dotNetFx45_Full_setup.exe");
				var tempDir = AppInformation.InstallTempDirectory;
				var installerPath = Path.Combine(tempDir, "component", "dotNetFx45_Full_setup.exe");
				var installerDir = Path.GetDirectoryName(installerPath);
				if (!Directory.Exists(installerDir))
				{
					Directory.CreateDirectory(installerDir);
				}
				// FileMode.Create overwrites a setup file left by an earlier run.
				var fStrm = new FileStream(installerPath, FileMode.Create, FileAccess.Write);
				strm.CopyTo(fStrm);
				fStrm.Close();
				strm.Close();
				var psInfo = new ProcessStartInfo(installerPath, @"/passive /norestart");
				// The runas verb asks for elevation. If the user declines the prompt,
				// Process.Start throws and the catch returns false.
				psInfo.Verb = @"runas";    // 管理者権限で起動
				LogWriter.WriteLine("Start .NET Framework 4.5 installer");
				LogWriter.WriteLine(" --CommandLine : {0} {1}", psInfo.FileName, psInfo.Arguments);
				var ps = Process.Start(psInfo);
				ps.WaitForExit();
				LogWriter.WriteLine("Return Code = {0}", ps.ExitCode);
				// 0 (success) and 3010 (success, restart required) are accepted; every other exit
				// code is reported as a failure.
				if (ps.ExitCode != 0 && ps.ExitCode != 3010)
				{
					LogWriter.WriteLine(LogType.Error, "Install failed .NET Framework 4.5");
					MessageBox.Show(string.Format("Failed installation.\r\nMicrosoft .NET Framework 4.5\r\nExit Code = {0}", ps.ExitCode), AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				LogWriter.WriteLine(LogType.Debug, ex.ToString());
				return false;
			}
		}
		
		static bool SetInstallTempFolder()
		{
			LogWriter.WriteLine(LogType.Debug, "Call Program.SetInstallTempFolder()");
			
			// InstallTempを作れるか
			try {
				var driveInfoQuery = from tmp in DriveInfo.GetDrives()
					where tmp.DriveType == DriveType.Fixed && tmp.DriveFormat == "NTFS"
					orderby tmp.AvailableFreeSpace
					select tmp;
				// Reversing the ascending sort puts the drive with the most free space first.
				var vDriveInfoList = driveInfoQuery.Reverse();

				// OSインストール時に3GB必要だから
				long requiredFreeSpace = ((long)1024*1024*1024)*3;
				// Only the roomiest drive is measured; if it is too small, none qualifies. With no
				// fixed NTFS drive, First throws and the outer catch logs it and returns false.
				if (vDriveInfoList.First().AvailableFreeSpace < requiredFreeSpace)
				{
					// The figure shown is 3 GB / 1024³ + 1, so the message asks for 4 GB.
					MessageBox.Show(string.Format(Properties.Resources.Err_InsufficentFreeSpace_Short, requiredFreeSpace / 1024 / 1024 / 1024 + 1), AppInformation.DialogTitle);
					return false;
				}
				
				// Tries drives from most to least free space, and the first drive where the folder
				// can be created wins. An existing folder also counts, because CreateDirectory
				// succeeds on it.
				foreach (var tmp in vDriveInfoList)
				{
					try {
						LogWriter.WriteLine(LogType.Debug, "Check {0}", tmp.RootDirectory.FullName);
						var dirInfo = Directory.CreateDirectory(Path.Combine(tmp.RootDirectory.FullName, "MSMRDINSTALLTEMP"));

						// ComponentWorkDirectory later takes the first three characters of this
						// path, for example D:\.
						AppInformation.InstallTempDirectory = dirInfo.FullName;

						LogWriter.WriteLine("Set install temp : {0}", dirInfo.FullName);
						return true;
					} catch (Exception ex) {
						LogWriter.WriteLine(LogType.Error, ex.ToString());
						continue;
					}
				}
			} catch (Exception ex) {
				LogWriter.WriteLine(LogType.Error, ex.ToString());
			}
			return false;
		}
	}
}
