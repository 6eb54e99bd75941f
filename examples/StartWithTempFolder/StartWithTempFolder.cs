using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZenroTro.InsManager.GUI.Forms;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Examples
{
    /// <summary>
    /// Starts the install dialog as Program.Main does, with one step replaced: the temp folder is
    /// the first command line argument instead of a fixed NTFS drive, which Mono does not report.
    /// The Windows-only steps (single-instance mutex, .NET 4.5 and administrator checks) are left
    /// out. Usage: StartWithTempFolder.exe /d/MSMRDINSTALLTEMP [InsManager switches]
    /// </summary>
    static class StartWithTempFolder
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var dialog = Open(args[0], args.Skip(1).ToArray());
            if (dialog != null)
            {
                Application.Run(dialog);
            }
            LogWriter.WriteLine("Application Exit.");
        }

        /// <summary>
        /// Program.Main's steps up to the install dialog; null where Main would return.
        /// </summary>
        internal static InstallCommonDialog Open(string tempDirectory, string[] args)
        {
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Config).Assembly.Location);
            AppInformation.ApplicationConfig = Config.Deserialize();
            if (AppInformation.ApplicationConfig == null)
            {
                return null;
            }

            LogWriter.SetLogOutputDir(
                AppInformation.ApplicationConfig.LogFileOutput.CommonDirectory,
                LogWriter.ExpandEnviromentVariables(AppInformation.ApplicationConfig.LogFileOutput.ManagerFileName));
            AppInformation.SetDebugMode(args);
            LogWriter.ShowDebugLogWindow();
            LogWriter.WriteLine("=====Start Install Manager=====");

            // In place of Program.SetInstallTempFolder.
            AppInformation.InstallTempDirectory = Directory.CreateDirectory(tempDirectory).FullName;
            LogWriter.WriteLine("Set install temp : {0}", AppInformation.InstallTempDirectory);

            if (args.Contains("/qn") && !AppInformation.CheckSilentInstall(args))
            {
                Environment.Exit(2);
            }

            if (AppInformation.ApplicationConfig.LanguageList.Count > 1)
            {
                new LangSelectForm().ShowDialog();
            }
            else
            {
                AppInformation.Language = AppInformation.ApplicationConfig.LanguageList.First().Code;
            }

            Environment.SetEnvironmentVariable("LANG", AppInformation.Language, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("SUBSIDIARY", AppInformation.ApplicationConfig.Subsidiary, EnvironmentVariableTarget.Process);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(AppInformation.Language);
            Properties.Resources.Culture = new CultureInfo(AppInformation.Language);
            LangResourcesManager.ChangeLang(AppInformation.Language);

            var dialog = new InstallCommonDialog();
            dialog.Visible = !AppInformation.SilentInstall;
            return dialog;
        }
    }
}
