/*
 * Runs the installer's information-gathering step on a BackgroundWorker. It logs the OS, rejects a
 * CPU/OS mismatch, and reads registry values or an environment check to find which components, CAD
 * versions and applications are already present. Results go into the shared AppInformation state:
 * registry check flags through UpdateRegKeyState, the InstalledCad list, and the uninstall
 * dictionary. SetInstallApplication then turns that state into ProcessStartInfo entries in
 * InstallDict, CompDict and DbImport, skipping anything already installed. When the worker
 * finishes, RunWorkerCompleted uses m_cannotInstall, the silent flag and CheckErrorList to choose
 * the next screen through TabChangeRequest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using ZenroTro.InsManager.Source;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source.Checker;
using static ZenroTro.InsManager.Source.Config;
using ZenroTro.InsManager.Source.iCAD;
using System.Threading;
using System.Globalization;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// 情報収集中の処理を行うUserControl。
    /// </summary>
    internal class UCGatheringInformation : BaseUserControl
    {
        /// <summary>
        /// Set by DoWork and SetInstallApplication when installation must stop: user cancel, CPU
        /// mismatch, old version, or nothing to install. RunWorkerCompleted reads it to route to
        /// UCMessage instead of the install screens.
        /// </summary>
        private bool m_cannotInstall;
        /// <summary>
        /// Set during the application check when an installed string version is below 1.1;
        /// SetInstallApplication then shows an error and ends the process.
        /// </summary>
        private bool oldVersionInstalled;

        /// <summary>
        /// Designer container; Dispose releases it only when disposing and it was created.
        /// </summary>
        private IContainer components;
        private Label label1;
        private ProgressBar progressBar1;
        /// <summary>
        /// Worker whose DoWork and RunWorkerCompleted handlers are wired in InitializeComponent and
        /// started from the Load handler.
        /// </summary>
        private BackgroundWorker gathererBG;
        private Label label2;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public UCGatheringInformation()
        {
            InitializeComponent();

            // The tab index comes from the DisplayControls enum, the same values TabChangeRequest
            // uses to switch screens.
            TabIndexNumber = (int)GUIApp.DisplayControls.UCGatheringInformation;
            TabInfoTitle = LangResourcesManager.GetString (() => Resources.Tit_Gathering);
            TabInfoCaption = LangResourcesManager.GetString (() => Resources.Cap_Gathering);
            // Both navigation flags are off, so the user cannot move away while gathering runs;
            // only the worker's TabChangeRequest calls move on.
            CanSeekNextFlag = false;
            CanSeekBackFlag = false;
        }

        #region "別スレッドで情報を取得"

        /// <summary>
        /// データ取得を行うBackGround Thread用ハンドラー。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gathererBG_DoWork(object sender, DoWorkEventArgs e)
        {
            LogWriter.WriteLine(LogType.Debug, "Call UCGatheringInformation.gathererBG_DoWork()");

            // Read before the culture is set; a WMI failure yields null and a query with no
            // instances yields an empty string, and both are treated as unknown below.
            string osInfomation = GetOSInfomation();

            // The worker thread does not take the UI thread's culture, so it is set here before
            // any Resources string is read, including Err_WMIError just below.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(AppInformation.Language);

            LogWriter.WriteLine("Check installed application and components.");
            LogWriter.WriteLine(@"Configuration version : {0}", AppInformation.ApplicationConfig.Version);
            if (string.IsNullOrEmpty(osInfomation))
            {
                LogWriter.WriteLine(@"OS : Unknown");
                // Any answer but Yes cancels: the flag and failure text are set and DoWork returns
                // before any checks, so SetInstallApplication never runs.
                if (MessageBox.Show(Resources.Err_WMIError, AppInformation.ApplicationConfig.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    this.m_cannotInstall = true;
                    AppInformation.InstallFailedMessage = "user cancelled";
                    return;
                }
            }

            else
            {
                LogWriter.WriteLine(@"OS : {0}", osInfomation);
            }

            LogWriter.WriteLine(@"64 bit OS : {0}", Environment.Is64BitOperatingSystem ? "Yes" : "No");
            var osVersion = Environment.OSVersion.Version;

            // チェック処理
            Checker.CheckAll();

            LogWriter.Write(@"Check Frames --- ");
            // インストールされているフレームを確認
            var installInfomation = ApplicationInstallSettings.GetApplicationInfomation();
            // A stored install directory counts as an existing installation: the alive flag is
            // raised and that directory is preselected for the install.
            if (installInfomation != null && !string.IsNullOrEmpty(installInfomation.InstallDir))
            {
                AppInformation.InstalledApplicationAlive = true;
                AppInformation.SelectInstallDirectory = installInfomation.InstallDir;
                LogWriter.WriteLine("Installed");
            }
            else
            {
                LogWriter.WriteLine("No");
            }

            // CPU情報をセットしておく
            Environment.SetEnvironmentVariable("CPU", Environment.Is64BitOperatingSystem ? "x64" : "x86", EnvironmentVariableTarget.Process);

            // インストールしようとしているアプリケーションがサポートしているCPUとOSで一致するか確認
            if (!AppInformation.ApplicationConfig.TargetCPU.ToLower().Equals("anycpu"))
            {

                // Lower-cased comparison, so "AnyCPU" skips both tests. A 32-bit OS accepts only
                // an x86 target, and a 64-bit OS rejects an x86 target; for example TargetCPU
                // "x64" on a 32-bit OS gives Err_32bitOS and "x86" on a 64-bit OS gives
                // Err_64bitOS.
                if (!Environment.Is64BitOperatingSystem && !AppInformation.ApplicationConfig.TargetCPU.ToLower().Equals("x86"))
                {
                    // サポートしていないOSの場合
                    this.m_cannotInstall = true;
                    MessageBox.Show(LangResourcesManager.GetString (() => Resources.Err_32bitOS));
                    AppInformation.InstallFailedMessage = LangResourcesManager.GetString(() => Resources.Err_32bitOS);
                    return;
                }

                if (Environment.Is64BitOperatingSystem && AppInformation.ApplicationConfig.TargetCPU.ToLower().Equals("x86"))
                {
                    // サポートしていないOSの場合
                    this.m_cannotInstall = true;
                    MessageBox.Show(LangResourcesManager.GetString (() => Resources.Err_64bitOS));
                    AppInformation.InstallFailedMessage = LangResourcesManager.GetString(() => Resources.Err_64bitOS);
                    return;
                }
            }

            // A fresh list for each run; the CAD loop below fills it, and SetInstallApplication
            // checks edition IDs against it.
            AppInformation.InstalledCad = new List<string>();

            LogWriter.WriteLine(@"OS Version --- {0} ", osVersion.Major + "." + osVersion.Minor + "." + osVersion.Build);
            // コンポーネントのアップデートが必要かチェック
            foreach (var component in AppInformation.ApplicationConfig.ComponentList)
            {
                // Each component has its own try, so a bad registry root or an unparsable required
                // value only writes a debug trace and the loop goes on to the next component.
                try
                {
                    LogWriter.Write(@"Check {0} --- ", component.Name);

                    // 対応しているOSバージョンの確認
                    if (IsOsUnmatch(component))
                    {
                        LogWriter.WriteLine (@"OS Unmatch");
                        continue;
                    }

                    // CPU依存のコンポーネントならCPUをチェック
                    if (!string.IsNullOrEmpty(component.CPU))
                    {
                        // Only two CPU values pass: "x64" on a 64-bit OS or "x86" on a 32-bit OS.
                        // "x64" on a 32-bit OS, "x86" on a 64-bit OS, or any other string all log
                        // Skip.
                        if (!(component.CPU == @"x64" && Environment.Is64BitOperatingSystem))
                        {
                            if (!(component.CPU == @"x86" && !Environment.Is64BitOperatingSystem))
                            {
                                LogWriter.WriteLine(@"Skip");
                                continue;
                            }
                        }
                    }

                    // レジストリからコンポーネントのバージョンを確認
                    var result = Registry.GetValue(component.Reg.Key, component.Reg.Name, null);
                    // With no value name configured, the key's default value is read instead.
                    if (string.IsNullOrEmpty(component.Reg.Name))
                    {
                        result = Registry.GetValue(component.Reg.Key, null, null);
                    }

                    // Registry.GetValue returns the given default, null, when the key or value is
                    // missing, so null means not present.
                    if (result == null)
                    {
                        LogWriter.WriteLine (@"No");
                        continue;
                    }

                    // 型の確認
                    if (component.Reg.Check == @"AL")
                    {
                        // With the AL check, presence alone is enough. The updated check goes back
                        // through UpdateRegKeyState; SetInstallApplication later reads Installed
                        // through RegKeys to decide what still needs installing.
                        var target = component.Reg;
                        target.Installed = true;
                        AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                        LogWriter.WriteLine (@"Installed");
                        LogWriter.WriteLine (@"AL_{0}_{1}_{2}", component.Reg.Key, component.Reg.Name, result.ToString());
                        continue;
                    }
                    
                    // EQ_Value方式の場合
                    if (component.Reg.Check == @"EQ" && result.ToString() == component.Reg.Value)
                    {
                        // The EQ check compares the value's string form with the configured Value
                        // using case-sensitive string equality; a DWORD 1 becomes "1", for
                        // example.
                        var target = component.Reg;
                        target.Installed = true;
                        AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                        LogWriter.WriteLine (@"Installed");
                        LogWriter.WriteLine(@"AL_{0}_{1}_{2}", component.Reg.Key, component.Reg.Name, result.ToString());
                        continue;
                    }
                    
                    // Registry.GetValue returns REG_SZ data as string and REG_DWORD data as int,
                    // so the comparison method depends on the stored type.
                    if (result.GetType() == typeof (string))
                    {
                        // バージョンアップの必要があるか確認
                        Version resultVersion;
                        // A string that is not a version, such as "abc", gives TryParse false and
                        // logs No.
                        if (Version.TryParse((string) result, out resultVersion))
                        {
                            // Version.Parse throws on a malformed configured value; the catch at
                            // the end of this component's try logs it.
                            Version requiredVersion = Version.Parse(component.Reg.Value);
                            // With Reg.Value "2.0" and registry "2.1.0", minor 1 > 0 so the
                            // component is Installed; registry "1.9" is lower and logs Lower
                            // version.
                            if (component.Reg.Check == @"MT" && resultVersion >= requiredVersion)
                            {
                                var target = component.Reg;
                                target.Installed = true;
                                AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                LogWriter.WriteLine (@"Installed");
                                LogWriter.WriteLine(@"AL_{0}_{1}_{2}", component.Reg.Key, component.Reg.Name, result.ToString());
                            }
                            else
                            {
                                // Reached whenever the check is not MT or the version is lower.
                                LogWriter.WriteLine (@"Lower version");
                            }
                        }
                        else
                        {
                            LogWriter.WriteLine (@"No");
                        }
                    }
                    else if (result.GetType() == typeof (int))
                    {
                        // バージョンアップの必要があるか確認
                        int resultVersion = (int)result;
                        // int.Parse throws if the configured Value is not an integer; the
                        // per-component catch handles it.
                        int requiredVersion = int.Parse(component.Reg.Value);
                        if (component.Reg.Check == @"MT" && resultVersion >= requiredVersion)
                        {
                            var target = component.Reg;
                            target.Installed = true;
                            AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                            LogWriter.WriteLine (@"Installed");
                            LogWriter.WriteLine(@"AL_{0}_{1}_{2}", component.Reg.Key, component.Reg.Name, result.ToString());
                        }
                        else
                        {
                            LogWriter.WriteLine (@"Lower version");
                        }
                    }
                    else
                    {
                        // Other registry types, such as long for REG_QWORD, string[] for
                        // REG_MULTI_SZ or byte[] for binary, are not compared.
                        LogWriter.WriteLine (@"Not");
                    }

                }
                catch (Exception ex)
                {
                    LogWriter.WriteLine (LogType.Debug, ex.ToString());
                }
            }
            

            // CADのバージョンを取得
            foreach (var cad in AppInformation.ApplicationConfig.CadList)
            {
                // Every registry or environment hit adds the CAD's ID, so one CAD can appear more
                // than once in InstalledCad; later code only uses Contains.
                foreach (var cadVersion in cad.CadVersions)
                {
                    if (cadVersion.RegKey != null)
                    {
                        foreach (var regKey in cadVersion.RegKey)
                        {
                            // An exception here abandons this key silently, without ending the log
                            // line, and moves to the next key.
                            try
                            {
                                LogWriter.Write(@"Check {0} {1} --- ", cad.Name, cadVersion.Name);

                                // The read comes before the SK test, so an exception from GetValue
                                // skips even an SK entry.
                                var result = Registry.GetValue(regKey.Key, regKey.Name, null);
                                // チェックをスキップ
                                if (regKey.Check == @"SK")
                                {
                                    // With SK, the CAD counts as installed without looking at the
                                    // registry result.
                                    LogWriter.WriteLine(@"Skip");
                                    AppInformation.InstalledCad.Add(cad.CadID);
                                    continue;
                                }

                                if (result == null)
                                {
                                    LogWriter.WriteLine(@"No");
                                    continue;
                                } 

                                // AL方式
                                if (regKey.Check == @"AL")
                                {
                                    // As with components, an AL hit is marked through
                                    // UpdateRegKeyState and the CAD ID is recorded.
                                    var target = regKey;
                                    target.Installed = true;
                                    AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                    LogWriter.WriteLine(@"Installed");

                                    AppInformation.InstalledCad.Add (cad.CadID);
                                    continue;
                                }

                                // EQ_Value方式の場合
                                if (regKey.Check == @"EQ" && result.ToString() == regKey.Value)
                                {
                                    var target = regKey;
                                    target.Installed = true;
                                    AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                    LogWriter.WriteLine(@"Installed");

                                    AppInformation.InstalledCad.Add(cad.CadID);
                                    continue;
                                }
                                
                                // Reached for an EQ mismatch or any other check code; the CAD is
                                // not recorded for this key.
                                LogWriter.WriteLine(@"No");

                            }
                            catch (Exception)
                            {
                            }

                        }
                    }

                    // Environment entries are a second detection route, used alongside registry
                    // keys.
                    if (cadVersion.EnvKey != null)
                    {

                        foreach (var environments in cadVersion.EnvKey)
                        {
                            // Only entries with this one key are handled; any other key is
                            // ignored.
                            if (environments.Key == @"iCAD")
                            {
                                try
                                {
                                    LogWriter.Write(@"Check {0} {1} --- ", cad.Name, cadVersion.Name);

                                    // Without ICADDIR the CAD is treated as absent for this entry
                                    // and the version is not read.
                                    if (!VersionGetter.CheckEnvironmentValueInstalled())
                                    {
                                        LogWriter.WriteLine(@"No");
                                        continue;
                                    }

                                    // The version read through VersionGetter is checked against
                                    // the entry's Value; only when CheckVersion returns true is
                                    // the CAD ID recorded.
                                    if (VersionGetter.CheckVersion(VersionGetter.GetVersion(), environments.Value))
                                    {
                                        LogWriter.WriteLine(@"Installed");
                                        AppInformation.InstalledCad.Add(cad.CadID);
                                    }
                                    else
                                    {
                                        LogWriter.WriteLine(@"Lower version");
                                    }
                                }
                                catch (Exception)
                                {
                                }

                            }
                        }
                    }
                }
            }


            // インストールしたいアプリケーションの中で上書きインストールしなくてはいけないものか確認
            foreach (var app in AppInformation.ApplicationConfig.InstallList)
            {
                // Each edition's InstallCheck keys decide whether that edition is already
                // installed; a hit also raises InstalledApplicationAlive, and a lower version
                // queues an uninstall.
                foreach (var exec in app.Exec)
                {
                    foreach (var edition in exec.Editions)
                    {
                        foreach (var check in edition.InstallCheck)
                        {
                            try
                            {
                                LogWriter.Write(@"Check {0} {1} --- ", app.Name, edition.Name);

                                // null means the key or value is missing, so the edition is
                                // treated as not installed and no uninstall is queued.
                                var result = Registry.GetValue(check.Key, check.Name, null);

                                // 条件に達していない
                                if (result == null)
                                {
                                    LogWriter.WriteLine(@"No");
                                    continue;
                                }

                                // AL方式
                                if (check.Check == @"AL")
                                {
                                    // The AL check marks the edition installed as soon as the
                                    // value exists.
                                    var target = check;
                                    target.Installed = true;
                                    AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                    AppInformation.InstalledApplicationAlive = true;
                                    LogWriter.WriteLine(@"Installed");
                                    continue;
                                }


                                // EQ_Value方式の場合
                                if (check.Check == @"EQ" && result.ToString() == check.Value)
                                {
                                    var target = check;
                                    target.Installed = true;
                                    AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                    AppInformation.InstalledApplicationAlive = true;
                                    LogWriter.WriteLine(@"Installed");
                                    continue;
                                }

                                // As for components, string data is compared as Version and DWORD
                                // data as int.
                                if (result.GetType() == typeof(string))
                                {
                                    Version resultVersion;
                                    if (Version.TryParse((string)result, out resultVersion))
                                    {
                                        // Version.Parse throws on a malformed configured value;
                                        // the catch below logs it and moves to the next check.
                                        Version requiredVersion = Version.Parse(check.Value);
                                        // With Value "3.0" and registry "3.2", the edition is
                                        // installed; registry "2.5" falls to the uninstall branch.
                                        if (check.Check == @"MT" && resultVersion >= requiredVersion)
                                        {
                                            var target = check;
                                            target.Installed = true;
                                            AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                            AppInformation.InstalledApplicationAlive = true;
                                            LogWriter.WriteLine(@"Installed");
                                        }
                                        else
                                        {
                                            // For example, a registry value of "1.0.5" is below
                                            // 1.1 and sets the flag that stops the run in
                                            // SetInstallApplication.
                                            if (resultVersion < new Version(1, 1))
                                            {
                                                this.oldVersionInstalled = true;
                                            }
                                            // Logged for a lower version and for any non-MT check
                                            // code.
                                            LogWriter.WriteLine (@"Need Uninstall");

                                            // アンインストールUI表示処理
                                            foreach (var uninstall in exec.Uninstalls)
                                            {
                                                // Only uninstall entries whose CADID matches this
                                                // edition's ID are queued.
                                                if (edition.ID == uninstall.CADID)
                                                {
                                                    ProcessStartInfo startInfo = new ProcessStartInfo();
                                                    startInfo.FileName = uninstall.ExePath;
                                                    // A verbose Windows Installer log switch is
                                                    // appended, and the whole argument string goes
                                                    // through LogWriter.ExpandEnviromentVariables before
                                                    // being stored.
                                                    startInfo.Arguments = LogWriter.ExpandEnviromentVariables(uninstall.Args + @" /l*v ""%temp%\BraviTro Frames\InsManager\unins%now%.log""");
                                                    // With the runas verb and shell execute, the
                                                    // uninstaller starts elevated. It is only stored
                                                    // here, not started.
                                                    startInfo.Verb = "runas";
                                                    // Keyed by application name, so a later matching
                                                    // entry replaces an earlier one for the same
                                                    // application.
                                                    AppInformation.UninstallProcessDict[app.Name] = startInfo;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (result.GetType() == typeof(int))
                                {
                                    // REG_DWORD data is compared as an integer; int.Parse throws
                                    // on a non-numeric configured value.
                                    int resultVersion = (int)result;
                                    int requiredVersion = int.Parse(check.Value);
                                    if (check.Check == @"MT" && resultVersion >= requiredVersion)
                                    {
                                        var target = check;
                                        target.Installed = true;
                                        AppInformation.ApplicationConfig.UpdateRegKeyState(target);
                                        AppInformation.InstalledApplicationAlive = true;
                                        LogWriter.WriteLine (@"Installed");
                                    }
                                    else
                                    {
                                        LogWriter.WriteLine (@"Need Uninstall");

                                        // アンインストールUI表示処理
                                        foreach (var uninstall in exec.Uninstalls)
                                        {
                                            // Unlike the string branch, every uninstall entry is
                                            // queued, with unexpanded arguments and no log switch;
                                            // the last one wins under the application name.
                                            ProcessStartInfo startInfo = new ProcessStartInfo();
                                            startInfo.FileName = uninstall.ExePath;
                                            startInfo.Arguments = uninstall.Args;
                                            startInfo.Verb = "runas";
                                            AppInformation.UninstallProcessDict[app.Name] = startInfo;
                                        }
                                    }

                               }
                                else
                                {
                                    LogWriter.WriteLine(@"No");
                                }

                            }
                            catch (Exception ex)
                            {
                                // The message goes to the error log and the full trace to the
                                // debug log; the loop then moves to the next check.
                                LogWriter.WriteLine(LogType.Error, ex.Message);
                                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                            }
                        }
                    }

                }
            }

            // Runs last on the worker thread because it reads the Installed flags, InstalledCad
            // and oldVersionInstalled set above.
            SetInstallApplication();

        }

        /// <summary>
        /// Installディクショナリにアプリケーションの実行ファイルを入れる。
        /// </summary>
        private void SetInstallApplication()
        {
            // For each application and executable it builds the installer entries, then per
            // edition queues installers for uninstalled editions whose CAD is present, then needed
            // components. After that it handles the old-version exit and the nothing-to-install
            // case.
            LogWriter.WriteLine(LogType.Debug, "Call UCGatheringInformation.SetInstallApplication()");

            // コンポーネント＆フレームのインストーラーをセット
            foreach (var app in AppInformation.ApplicationConfig.InstallList)
            {
                foreach (var exec in app.Exec)
                {
                    // 実行パスが指定されていない場合 => 設定しない
                    if (string.IsNullOrEmpty(exec.ExecutePath))
                    {
                        // A null value still keeps the key in InstallDict; the final
                        // nothing-to-install count ignores null entries.
                        AppInformation.InstallDict[app.Name] = null;
                    }
                    else
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = exec.ExecutePath;
                        // The verbatim literals put \" on each side of the log path from
                        // OutputLogPath, which is keyed by the application ID.
                        startInfo.Arguments = LogWriter.ExpandEnviromentVariables(exec.Args) + @" /l*v \""" + AppInformation.ApplicationConfig.LogFileOutput.OutputLogPath(app.ID.ToString()) + @"\""";
                        startInfo.Verb = "runas";
                        AppInformation.InstallDict[app.Name] = startInfo;
                    }

                    // Becomes true only if at least one edition of this executable gets an
                    // installer.
                    bool needInstall = false;
                    foreach (var edition in exec.Editions)
                    {
                        // CADがインストールされていない場合は、スキップ。現在はiCADのみ対応
                        if (exec.Editions.Count > 0 &&
                            !AppInformation.InstalledCad.Contains(edition.ID))
                        {
                            // The CAD was not detected by the checks, so the edition's first
                            // install check is used. If that check says installed, the edition
                            // goes on to the install step below; otherwise the user is told which
                            // CAD is missing.
                            var check = AppInformation.ApplicationConfig.RegKeys[edition.InstallCheck[0].ID];

                            // 指定されているCADがインストールされていない
                            if (!check.Installed)
                            {
                                // Looked up by CadID matching the edition's ID.
                                string cadName =
                                    AppInformation.ApplicationConfig.CadList.Find(tmp => tmp.CadID == edition.ID).Name;

                                LogWriter.WriteLine("Could not find cad application. {0}", cadName);

                                StringBuilder mes = new StringBuilder();
                                // Starts with the localized message formatted with the CAD name,
                                // then lists its versions.
                                mes.Append (LogWriter.FormatString(LangResourcesManager.GetString(() =>  Resources.Mes_NotCADInstalled), cadName));

                                var cad = AppInformation.ApplicationConfig.CadList.Find(tmp => tmp.CadID == edition.ID);

                                var versions = cad.CadVersions;

                                // The first version is added after a space and the rest after
                                // commas; versions "A" and "B" give " A, B".
                                foreach (var ver in versions)
                                {
                                    if (versions[0].Equals(ver))
                                    {
                                        mes.Append (@" " + ver.Name);
                                    }
                                    else
                                    {
                                        mes.Append (@", " + ver.Name);
                                    }
                                }

                                // This flag stops SetInstallApplication's final all-installed
                                // message, since the cause is a missing CAD.
                                AppInformation.CadNotInstalled = true;
                                AppInformation.InstallFailedMessage = mes.ToString();

                                MessageBox.Show(mes.ToString());
                                // The edition is skipped, so needInstall is not set for it.
                                continue;
                            }
                        }

                        try
                        {
                            // Only the edition's first install check decides; the edition is
                            // queued only if that check is not installed and no entry with the
                            // edition's name exists yet.
                            var check = AppInformation.ApplicationConfig.RegKeys[edition.InstallCheck.First().ID];

                            // ContainsKey keeps an existing entry under the same name from being
                            // replaced.
                            if (!check.Installed && !AppInformation.InstallDict.ContainsKey(edition.Name))
                            {
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = LogWriter.ExpandEnviromentVariables(edition.ExecutePath);
                                // Combines the executable's arguments, a log switch for the
                                // edition ID, and the edition's own arguments, all expanded
                                // together.
                                startInfo.Arguments = LogWriter.ExpandEnviromentVariables(exec.Args + @" /l*v \""" + AppInformation.ApplicationConfig.LogFileOutput.OutputLogPath(edition.ID) + @"\"" " + edition.Args);
                                startInfo.Verb = "runas";
                                AppInformation.InstallDict[edition.Name] = startInfo;
                                needInstall = true;
                                if (!string.IsNullOrEmpty(edition.SupportDirectory))
                                {
                                    // Support data is keyed by "application edition", and its key
                                    // joins the executable and edition support keys with a
                                    // backslash.
                                    AppInformation.SupportFile[app.Name + @" " + edition.Name] = edition.SupportDirectory;
                                    AppInformation.SupportKey[app.Name + @" " + edition.Name] = exec.SupportKey + @"\" + edition.SupportKey;
                                }
                                if (edition.DbImport != null)
                                {
                                    // The database import runs with no window and without the
                                    // shell, so it is started directly and cannot use a verb.
                                    ProcessStartInfo dbInfo = new ProcessStartInfo();
                                    dbInfo.FileName = edition.DbImport.Path;
                                    dbInfo.Arguments = edition.DbImport.Args;
                                    dbInfo.CreateNoWindow = true;
                                    dbInfo.UseShellExecute = false;

                                    AppInformation.DbImport[edition.Name] = dbInfo;
                                    // A single value, so the last edition with an import sets it.
                                    AppInformation.DBImportVersion = edition.DbImport.Version;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // If an executable has editions but none needs installing, its own installer
                    // entry is dropped, together with its support files and components.
                    if (exec.Editions.Count > 0 && !needInstall)
                    {
                        AppInformation.InstallDict.Remove(app.Name);
                    }
                    else
                    {
                        // インストールの中で組み込む予定のコンポーネントも、実行ファイルを取得
                        if (!string.IsNullOrEmpty (exec.SupportDirectory))
                        {
                            AppInformation.SupportFile[app.Name] = exec.SupportDirectory;
                            AppInformation.SupportKey[app.Name] = exec.SupportKey;
                        }

                        foreach (var componentID in exec.NeedComponent)
                        {
                            // First throws if no component has this ID; this part has no try, so
                            // the exception ends DoWork.
                            Source.Config.Component componentCfg = AppInformation.ApplicationConfig.ComponentList.First(tmp => tmp.ID == componentID);
                            // A component without a registry check counts as not installed.
                            var check = componentCfg.Reg.ID != null ? AppInformation.ApplicationConfig.RegKeys[componentCfg.Reg.ID] : componentCfg.Reg;

                            // すでにインストールしてあるものはスキップ
                            if (!check.Installed)
                            {
                                // The OS filter from the gathering step is applied again, so an
                                // OS-unmatched component is never queued even though it was never
                                // marked installed.
                                if (IsOsUnmatch(componentCfg))
                                {
                                    LogWriter.WriteLine (@"OS Unmatch");
                                }
                                else
                                {
                                    ProcessStartInfo startInfo = new ProcessStartInfo();
                                    startInfo.FileName = LogWriter.ExpandEnviromentVariables(componentCfg.Path);
                                    startInfo.Arguments = componentCfg.Args;
                                    startInfo.WorkingDirectory = AppInformation.ComponentWorkDirectory;
                                    // .msi files are opened with the open verb; any other
                                    // installer uses runas.
                                    if (Path.GetExtension(componentCfg.Path) != @".msi")
                                    {
                                        startInfo.Verb = "runas";
                                    }
                                    else
                                    {
                                        startInfo.Verb = "open";
                                    }

                                    // Keyed by component name, so a component needed by several
                                    // executables is queued once.
                                    AppInformation.CompDict[componentCfg.Name] = startInfo;
                                }
                            }
                        }
                    }
                }
            }


            // Environment.Exit ends the whole process right after the error box, so
            // RunWorkerCompleted does not run.
            if (this.oldVersionInstalled)
            {
                MessageBox.Show(LangResourcesManager.GetString(() => Resources.Err_NeedUninstallOldVersion),
                                AppInformation.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);

                this.m_cannotInstall = true;

                LogWriter.WriteLine(LogType.Error , "old version installed. please uninstall frames first.");

                // プロセスを強制終了
                Environment.Exit(0);
            }
            
            // 何もインストールするものがないとき
            if (AppInformation.InstallDict.Count (tmp => tmp.Value != null) == 0 && !AppInformation.SilentInstall)
            {
                // The all-installed message appears only when no earlier failure or missing CAD
                // already explains why nothing is queued.
                if (!this.m_cannotInstall && !AppInformation.CadNotInstalled)
                {
                    MessageBox.Show(LangResourcesManager.GetString (() => Resources.Err_AllInstalled),
                        AppInformation.DialogTitle);

                    AppInformation.InstallFailedMessage = LangResourcesManager.GetString(() => Resources.Err_AllInstalled);
                    LogWriter.WriteLine("All application installed.");
                }

                // Set in every nothing-to-install case, so RunWorkerCompleted also routes to
                // UCMessage.
                this.m_cannotInstall = true;
                TabChangeRequest((int) GUIApp.DisplayControls.UCMessage);
            }
        }

        /// <summary>
        /// データ取得完了時に呼ばれるイベント。
        /// 次に表示するコントロールを決定するリクエストを発行する。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gathererBG_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LogWriter.WriteLine(LogType.Debug, "Call UCGatheringInformation.gathererBG_RunWorkerCompleted()");

            try
            {
                // A silent install always goes to UCInstalling, whatever m_cannotInstall holds.
                if (AppInformation.SilentInstall)
                {
                    TabChangeRequest((int) GUIApp.DisplayControls.UCInstalling);
                    return;
                }

                // Errors are counted by their message text in the current language; an entry with
                // an empty message there does not count.
                if (!this.m_cannotInstall)
                {
                    // チェックエラーがなければインストールモード選択へ
                    if (AppInformation.CheckErrorList.Where(tmp => !string.IsNullOrEmpty(tmp.Message[AppInformation.Language])).ToList().Count ==
                                   0)
                    {
                        // No error messages, so the user goes to the install mode screen;
                        // otherwise to UCAppConfirm to review them.
                        TabChangeRequest((int) GUIApp.DisplayControls.UCInstallMode);
                    }
                    else
                    {
                        TabChangeRequest((int) GUIApp.DisplayControls.UCAppConfirm);
                    }
                }
                else
                {
                    TabChangeRequest((int) GUIApp.DisplayControls.UCMessage);
                }
            }
            catch (Exception ex)
            {
                // Any exception while routing, such as reading a check message, is logged and
                // shown as a fatal error on the message screen.
                LogWriter.WriteLine(LogType.Error, ex.ToString());
                AppInformation.InstallFailedMessage = @"Fatal error.";
                TabChangeRequest((int) GUIApp.DisplayControls.UCMessage);
            }
        }

        #endregion

        /// <summary>
        /// 最初に表示されるときに取得スレッドを起動する。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UCGatheringInformation_Load(object sender, EventArgs e)
        {

            LogWriter.WriteLine(LogType.Debug, "Call UCGatheringInformation.UCGatheringInformation_Load()");

            // The install state is reset before the worker starts, so a new gathering run begins
            // from None.
            AppInformation.InstallState = InstallState.None;
            gathererBG.RunWorkerAsync();
        }

        /// <summary>
        /// OSのバージョン情報を取得する。
        /// </summary>
        /// <returns></returns>
        private string GetOSInfomation()
        {
            LogWriter.WriteLine(LogType.Debug, "Call UCGatheringInformation.GetOSInfomation()");

            try
            {
                // win32_OSから情報取得
                ManagementClass mc = new ManagementClass(@"Win32_OperatingSystem");
                // Win32_OperatingSystem is queried through WMI with a 10-second timeout.
                string result = "";
                mc.Options.Timeout = new TimeSpan(0, 0, 10);
                // Each instance overwrites result, so the last instance wins; with no instances
                // the empty string is returned.
                foreach (ManagementObject mObject in mc.GetInstances())
                {
                    // For example, caption "X", service pack "SP1" and build "1234" give "X: SP1
                    // Build 1234".
                    result = mObject[@"Caption"].ToString();

                    if (mObject[@"CSDVersion"] != null)
                    {
                        result = result + @": " + mObject[@"CSDVersion"].ToString();
                    }

                    result = result + @" Build " + mObject[@"BuildNumber"].ToString();
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the method then returns null.
                LogWriter.WriteLine (LogType.Error, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// SQLServerのインストールされているバージョンを取得
        /// </summary>
        /// <returns></returns>
        private IEnumerable<string> GetInstalledSQLServerVersion()
        {
            try
            {
                // Only subkey names of exactly three digits match; "110" matches but "MSSQL11"
                // does not. A missing key makes OpenSubKey return null, the call then throws, and
                // the catch returns an empty list. Where is deferred, but GetSubKeyNames runs
                // inside the try.
                return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server", false).GetSubKeyNames().Where(tmp => Regex.IsMatch(tmp, @"^[0-9]{3}$"));
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Error, ex.ToString());
                return new List<string>();
            }
        }

        /// <summary>
        /// OSが一致しているか確認する。
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        private bool IsOsUnmatch(Source.Config.Component component)
        {
            bool result = false;
            // Uses the version the process sees through Environment.OSVersion.
            int osMajorVer = Environment.OSVersion.Version.Major;
            int osBuildVer = Environment.OSVersion.Version.Build;

            int versionNo;

            // OSが一致しているか確認
            if (!string.IsNullOrEmpty(component.OS) && int.TryParse(component.OS, out versionNo))
            {
                // An empty or non-numeric OS value never marks a mismatch, so the component
                // applies to every OS.
                if (osMajorVer != versionNo)
                {
                    result = true;
                }
                else
                {
                    // ビルド番号はOSが一致する場合のみ確認する。

                    if (!string.IsNullOrEmpty(component.BuildNoUnder) &&
                        int.TryParse(component.BuildNoUnder, out versionNo) &&
                        osBuildVer >= versionNo)
                    {
                        // BuildNoUnder is an exclusive upper bound: with 22000, build 22621 is
                        // unmatched and build 19045 passes.
                        result = true;
                    }
                    
                    // BuildNoOrMore is an inclusive lower bound: with 17763, build 17134 is
                    // unmatched and 17763 passes. Both bounds can apply together.
                    if (!string.IsNullOrEmpty(component.BuildNoOrMore) &&
                        int.TryParse(component.BuildNoOrMore, out versionNo) &&
                        osBuildVer < versionNo)
                    {
                        result = true;
                    }
                }
            }

            // true means skip the component; both the gathering loop and SetInstallApplication use
            // it.
            return result;
        }

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit dispose, not from a finalizer; base
            // disposal always follows.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// コントロールの初期化。
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UCGatheringInformation));
            this.gathererBG = new BackgroundWorker();
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.label2 = new Label();
            this.SuspendLayout();
            // 
            // gathererBG
            // 
            this.gathererBG.DoWork += new DoWorkEventHandler(this.gathererBG_DoWork);
            this.gathererBG.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.gathererBG_RunWorkerCompleted);
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.MarqueeAnimationSpeed = 30;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Style = ProgressBarStyle.Marquee;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // UCGatheringInformation
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.Name = "UCGatheringInformation";
            this.Load += new EventHandler(this.UCGatheringInformation_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
