/*
 * Runs the install steps of a wizard page on a BackgroundWorker and shows their progress as rows
 * in a grid. The Load handler adds one row per step in a fixed order: uninstalls, component and
 * install processes, content packages, then database imports. It then starts bgInstaller, which
 * works through the same lists in the same order and advances progressIndex once per finished
 * step. timer1 repaints the grid from progressIndex, and timer2 creeps the progress bar while an
 * external process runs. When the worker ends, a Canceled or Failed AppInformation.InstallState
 * starts bgUninstaller to run every configured uninstall command; otherwise the page requests a
 * tab change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;
using static ZenroTro.InsManager.Source.Config;
using Application = ZenroTro.InsManager.Source.Config.Application;
using Shortcut = ZenroTro.InsManager.Source.Config.Shortcut;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// Both workers touch controls only through Invoke, which blocks the worker until the UI thread
    /// has run the lambda, so each step's label and bar changes are on screen before its process
    /// starts.
    /// </summary>
    internal class UCInstallation : BaseUserControl
    {
        /// <summary>
        /// The GIF is loaded in the Load handler. The same Bitmap object sits in the current row's
        /// status cell and timer1_Tick advances its frames, so the cell animates without being
        /// reassigned.
        /// </summary>
        private Bitmap animatedImage = null;
        /// <summary>
        /// Number of finished steps, which is also the grid row index of the step in progress. With
        /// five rows and progressIndex 2, rows 0 and 1 show a check and row 2 the spinner. The
        /// process and DB loops advance it inside Invoke, while the content loop advances it on the
        /// worker thread. No loop advances it once cancellation is pending, so the interrupted row
        /// stays current and receives cancelImage.
        /// </summary>
        private int progressIndex = 0;
        private List<int> m_installedApplicationID = new List<int>();

        /// <summary>
        /// Component and install start infos keyed by their row text, filled in the Load handler
        /// from CompDict first and then InstallDict, and walked by the worker's second loop.
        /// Dictionary.Add throws on a repeated key, so two steps with the same text stop the Load
        /// handler.
        /// </summary>
        private Dictionary<string, ProcessStartInfo> processDict;
        /// <summary>
        /// Shown on the current row instead of the spinner once InstallState is Canceled or Failed.
        /// </summary>
        private Bitmap cancelImage = null;

        /// <summary>
        /// This is a relative path, so File.Exists resolves it against the process current
        /// directory, not the install directory. The file is only read after every step has
        /// succeeded.
        /// </summary>
        private const string REGCODEPATH = @".\ALBERIO\regcode.alberio";

        #region デザイナーで作成
        private System.ComponentModel.IContainer components;
        private ExtendedDataGridView dataGridView1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.ComponentModel.BackgroundWorker bgInstaller;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.DataGridViewImageColumn ColumnStatus;
        private System.Windows.Forms.DataGridViewTextBoxColumn columNumber;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnText;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnExecutePath;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnExecuteArgs;
        private System.ComponentModel.BackgroundWorker bgUninstaller;
        private System.Windows.Forms.Timer timer2;
        #endregion
        /// <summary>
        /// Sets the page's tab number, title and caption, and clears both seek flags before the
        /// page starts any work.
        /// </summary>
        public UCInstallation()
        {
            InitializeComponent();
            this.TabIndexNumber = 4;
            this.TabInfoTitle = LangResourcesManager.GetString(() => Resources.Tit_DoWork);
            this.TabInfoCaption = LangResourcesManager.GetString(() => Resources.Cap_DoWork);
            this.CanSeekBackFlag = false;
            this.CanSeekNextFlag = false;
        }
        /// <summary>
        /// Builds the step rows and starts the worker. The row order must stay identical to the
        /// loop order in bgInstaller_DoWork, because timer1 uses progressIndex directly as a row
        /// index.
        /// </summary>
        private void UCInstallation_Load(object sender, EventArgs e)
        {
            this.animatedImage = (Bitmap)Bitmap.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTro.InsManager.Resources.gif-load.gif"));
            ImageAnimator.Animate(this.animatedImage, new EventHandler(this.Image_Framechanged));
            this.cancelImage = (Bitmap)Bitmap.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTro.InsManager.Resources.close_red.png"));

            // Set before the worker starts so that timer1 shows the spinner on the first row
            // rather than cancelImage.
            AppInformation.InstallState = InstallState.Install;

            processDict = new Dictionary<string, ProcessStartInfo>();

            // Uninstall rows get no processDict entry; the worker reads UninstallProcessDict
            // itself.
            foreach (KeyValuePair<string, ProcessStartInfo> unKv in AppInformation.UninstallProcessDict)
            {
                // A blank 10 by 10 bitmap fills the image column until timer1 swaps in a status
                // image. The number column is Rows.Count + 1, so rows are numbered 1, 2, 3 in
                // insertion order.
                object[] row = { new Bitmap(10, 10), dataGridView1.Rows.Count + 1, string.Format(LangResourcesManager.GetString(() => Resources.Txt_Uninstall), unKv.Key) };
                dataGridView1.Rows.Add(row);
            }

            foreach (KeyValuePair<string, ProcessStartInfo> keyValuePair in AppInformation.CompDict)
            {
                object[] row = new object[3];
                row[0] = new Bitmap(10, 10);
                row[1] = this.dataGridView1.Rows.Count + 1;
                row[2] = keyValuePair.Key;
                dataGridView1.Rows.Add(row);
                this.processDict.Add(keyValuePair.Key, keyValuePair.Value);
            }

            {
                // Prefix carried over from the last header entry into the names of the entries
                // that follow it.
                string group = "";
                foreach (KeyValuePair<string, ProcessStartInfo> install in AppInformation.InstallDict)
                {
                    // An entry with a null start info is a group header. It gets no row and no
                    // process; it only sets the prefix to its key plus a space.
                    if (install.Value == null)
                    {
                        group = install.Key + " ";
                        continue;
                    }

                    // Contains is case-sensitive. For example, header "Tools" (null), then "for
                    // A", gives row "Tools for A"; a following "B" clears the prefix first and
                    // gives row "B". Only entries whose key contains "for" inherit a header.
                    if (!install.Key.Contains("for"))
                    {
                        group = "";
                    }

                    object[] row = { new Bitmap(10, 10), this.dataGridView1.Rows.Count + 1, group + install.Key };
                    // Arguments are expanded in place on the shared ProcessStartInfo, so the
                    // object stored in processDict already holds the expanded text.
                    install.Value.Arguments = LogWriter.ExpandEnviromentVariables(install.Value.Arguments);
                    dataGridView1.Rows.Add(row);
                    processDict.Add(group + install.Key, install.Value);
                }

                // One row per content package, even though a package can hold several archives;
                // the worker advances progressIndex once per package.
                foreach (KeyValuePair<string, string> support in AppInformation.SupportFile)
                {
                    object[] row = { new Bitmap(10, 10), this.dataGridView1.Rows.Count + 1, string.Format(LangResourcesManager.GetString(() => Resources.Txt_UnzipContents), support.Key) };
                    dataGridView1.Rows.Add(row);
                }

                foreach (KeyValuePair<string, ProcessStartInfo> dbimport in AppInformation.DbImport)
                {
                    object[] row = { new Bitmap(10, 10), this.dataGridView1.Rows.Count + 1, string.Format(LangResourcesManager.GetString(() => Resources.Txt_DBConstruction), dbimport.Key) };
                    dataGridView1.Rows.Add(row);
                }

                // The video is started before the worker, so it plays while the steps run. A
                // missing video file is skipped and a failed open is only logged.
                PlayVideo();
                this.bgInstaller.RunWorkerAsync();
                // This value only holds until timer2's first tick, which resets Maximum to 1000;
                // the content step later sets its own scale.
                this.progressBar1.Maximum = 10;
                this.timer1.Start();

            }
        }

        /// <summary>
        /// ImageAnimator.Animate needs a handler, but frames are advanced by UpdateFrames in
        /// timer1_Tick, so nothing has to happen here.
        /// </summary>
        private void Image_Framechanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Worker body. A failed step sets InstallState to Failed with a message and returns;
        /// cancellation returns at the next check between steps. Both paths, as well as exceptions,
        /// reach the finally block, which attempts the temp cleanup and always moves the log
        /// folder.
        /// </summary>
        private void bgInstaller_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only affects resource lookups made on this worker thread; lookups inside the Invoke
            // lambdas run on the UI thread with that thread's culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(AppInformation.Language);

            LogWriter.WriteLine("--Install start");

            // Set to the executable of the current process step. The outer catch uses a non-empty
            // value to report "Cannot open setup file" instead of "Fatal error". The variable is
            // not cleared after the process loops, so an exception in a later step is reported
            // with the last path.
            string execFilePath = string.Empty;
            try
            {
                // Cleared at start because the content step extracts every zip found under this
                // folder; archives left from an earlier run would otherwise be extracted again.
                string tempFolder = Path.Combine(AppInformation.InstallTempDirectory, "Res");
                if (Directory.Exists(tempFolder))
                {
                    // Read-only flags are cleared first because Directory.Delete fails on
                    // read-only files.
                    RemoveDirectoryReadOnly(tempFolder);
                    Directory.Delete(tempFolder, true);
                }

                foreach (KeyValuePair<string, ProcessStartInfo> unins in AppInformation.UninstallProcessDict)
                {
                    // Cancellation is only checked between steps; a process that is already
                    // running is waited for until it ends.
                    if (bgInstaller.CancellationPending)
                    {
                        return;
                    }

                    this.Invoke(new Action(() =>
                    {
                        // A single & in a Label marks the mnemonic character, so it is doubled to
                        // be shown literally.
                        this.label1.Text = LogWriter.FormatString(LangResourcesManager.GetString(() => Resources.Lab_Uninstall), unins.Key.Replace("&", "&&"));
                        this.progressBar1.Value = 0;
                        this.timer2.Start();
                    }));
                    LogWriter.WriteLine("Uninstall Start {0}", unins.Key);
                    LogWriter.WriteLine(" --CommandLine : {0} {1}", unins.Value.FileName, unins.Value.Arguments);
                    // Recorded before Process.Start so that a failure to start is reported with
                    // this path by the outer catch.
                    execFilePath = AppInformation.GetFullPath(unins.Value.FileName);
                    Process p = Process.Start(unins.Value);
                    p.WaitForExit();
                    LogWriter.WriteLine("Return Code = {0}", p.ExitCode);
                    // 3010 and 1641 are the standard Windows installer codes for success with a
                    // reboot required or initiated. They count as success and only set
                    // NeedOSReboot.
                    if (p.ExitCode == 1641 || p.ExitCode == 3010)
                    {
                        LogWriter.WriteLine(LogType.Warning, "Need OS reboot.");
                        AppInformation.NeedOSReboot = true;
                    }
                    else if (p.ExitCode != 0)
                    {
                        // Any other nonzero code fails the whole install. The message holds the
                        // step name, the expanded command line and the exit code. The return leads
                        // through finally to RunWorkerCompleted, which starts the rollback.
                        LogWriter.WriteLine("uninstall failed.");
                        AppInformation.InstallState = InstallState.Failed;
                        StringBuilder message = new StringBuilder();
                        message.AppendLine(unins.Key);
                        message.AppendLine();
                        message.AppendLine("command line : " + AppInformation.GetFullPath(unins.Value.FileName) + " " + Environment.ExpandEnvironmentVariables(unins.Value.Arguments));
                        message.AppendLine("exit code : " + p.ExitCode);
                        message.AppendLine();
                        AppInformation.InstallFailedMessage = message.ToString();
                        return;
                    }

                    // Waits 3 s, then waits for the first running process with this name, if there
                    // is one; a process that starts later than that is not waited for.
                    Thread.Sleep(3000);

                    Process[] childProcess = Process.GetProcessesByName("FramesSQLServerRemover");
                    if (childProcess.Any() == true)
                    {
                        LogWriter.WriteLine("wait for exit : FramesSQLServerRemover.exe");
                        childProcess.First().WaitForExit();
                    }

                    // The step is marked done on the UI thread. timer2 is stopped and the bar
                    // filled, so the next step starts again from 0.
                    this.Invoke(new Action(() =>
                    {
                        timer2.Stop();
                        progressBar1.Value = progressBar1.Maximum;
                        if (!this.bgInstaller.CancellationPending)
                        {
                            this.progressIndex++;
                        }
                    }));
                }

                // Second loop: component processes, then install processes, in the order they were
                // added in the Load handler.
                foreach (KeyValuePair<string, ProcessStartInfo> progkvp in processDict)
                {
                    if (this.bgInstaller.CancellationPending)
                    {
                        return;
                    }

                    this.Invoke(new Action(() =>
                    {
                        this.label1.Text = string.Format(LangResourcesManager.GetString(() => Resources.Lab_DoWork), progkvp.Key.Replace("&", "&&"));
                        this.progressBar1.Value = 0;
                        this.timer2.Start();
                    }));

                    try
                    {
                        // A FileName for which AppInformation.GetFullPath throws is treated by the
                        // catch as a download address. An .msi extension, compared
                        // case-insensitively, gets the "open" verb.
                        execFilePath = AppInformation.GetFullPath(progkvp.Value.FileName);
                        if( string.Compare(Path.GetExtension(execFilePath), ".msi", true) == 0 ) {
                            progkvp.Value.Verb = "open";
                        }
                        progkvp.Value.FileName = execFilePath;
                    }
                    catch
                    {
                        // The last '/' segment names the file. For ".../pkg/setup.exe" the name is
                        // "setup.exe", which is saved as tempFolder\setup.exe and then run hidden
                        // with the "open" verb. FileName is overwritten with the local path.
                        string url = progkvp.Value.FileName;
                        string name = url.Split('/').Reverse().ToArray()[0];
                        string path = Path.Combine(tempFolder, name);
                        WebClient.DownloadFile(url, path);
                        progkvp.Value.FileName = path;
                        progkvp.Value.Verb = "open";
                        progkvp.Value.WindowStyle = ProcessWindowStyle.Hidden;
                    }

                    LogWriter.WriteLine("Install Start {0}", progkvp.Key);
                    LogWriter.WriteLine(" --CommandLine : {0} {1}", progkvp.Value.FileName, progkvp.Value.Arguments);

                    // Normalized again so the process starts from an absolute path; the log lines
                    // above show the value before this step.
                    progkvp.Value.FileName = Path.GetFullPath(progkvp.Value.FileName);
                    
                    Process p = Process.Start(progkvp.Value);
                    if (p != null) p.WaitForExit();

                    LogWriter.WriteLine("Return Code = {0}", p.ExitCode);
                    // Same exit-code rules as the uninstall loop: 3010 and 1641 set NeedOSReboot,
                    // and any other nonzero code fails the install.
                    if(p.ExitCode == 1641 || p.ExitCode == 3010) {
                        LogWriter.WriteLine(LogType.Warning, "Need OS reboot.");
                        AppInformation.NeedOSReboot = true;
                    }
                    else if (p.ExitCode != 0)
                    {
                        LogWriter.WriteLine("Install failed.");
                        AppInformation.InstallState = InstallState.Failed;
                        StringBuilder message = new StringBuilder();
                        message.AppendLine(progkvp.Key);
                        message.AppendLine();
                        message.AppendLine("command line : " + AppInformation.GetFullPath(progkvp.Value.FileName) + " " + Environment.ExpandEnvironmentVariables(progkvp.Value.Arguments));
                        message.AppendLine("exit code : " + p.ExitCode);
                        message.AppendLine();
                        AppInformation.InstallFailedMessage = message.ToString();
                        return;
                    } 

                    this.Invoke(new Action(() =>
                    {
                        this.progressBar1.Value = this.progressBar1.Maximum;
                        if (!this.bgInstaller.CancellationPending)
                        {
                            this.progressIndex++;
                        }
                    }));
                }
                // timer2 stops after the last process step, so its ticks cannot reset Maximum to
                // 1000 while the content step drives the bar itself.
                this.Invoke(new Action(() =>
                {
                    if (timer2.Enabled)
                    {
                        timer2.Stop();
                    }
                    this.progressBar1.Value = 0;
                }));

                // コンテンツのインストール

                foreach (KeyValuePair<string, string> support in AppInformation.SupportFile)
                {
                    if (bgInstaller.CancellationPending)
                    {
                        return;
                    }
                    this.Invoke(new Action(() =>
                    {
                        this.label1.Text = string.Format(LangResourcesManager.GetString(() => Resources.Lab_DoWorkRes), support.Key.Replace("&","&&"));
                        this.progressBar1.Value = 0;
                    }));

                    // Three possible sources per package: common content, the selected language
                    // and the configured subsidiary. Folders that don't exist are skipped.
                    List<string> tmpFolder = new List<string>();
                    tmpFolder.Add(AppInformation.GetFullPath(support.Value) + @"\COMMON");
                    tmpFolder.Add(AppInformation.GetFullPath(support.Value) + @"\LANG\" + AppInformation.Language);
                    tmpFolder.Add(AppInformation.GetFullPath(support.Value) + @"\SUBSIDIARY\" + AppInformation.ApplicationConfig.Subsidiary);

                    try
                    {
                        // Contentを一時コピー
                        if (!Directory.Exists(tempFolder))
                        {
                            Directory.CreateDirectory(tempFolder);
                        }
                        foreach (string folderName in tmpFolder)
                        {
                            if (Directory.Exists(folderName))
                            {
                                LogWriter.WriteLine("Copy to temporary : {0}", folderName);
                                // Each source goes to its own GUID-named subfolder, so same-named
                                // files from different sources don't overwrite one another in
                                // tempFolder.
                                Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(folderName, Path.Combine(tempFolder, Guid.NewGuid().ToString()), true);
                            }
                        }

                        // The search is recursive, so every archive from all copied sources of
                        // this package is extracted into the same target folder. Extraction
                        // overwrites, so for an entry present in two archives the one extracted
                        // later wins.
                        string[] zipfile = Directory.GetFiles(tempFolder, "*.zip", System.IO.SearchOption.AllDirectories);
                        LogWriter.WriteLine("Check zip files. {0} files found", zipfile.Length);

                        this.Invoke(new Action(() =>
                        {
                            // The scale is 100 per archive. With 3 archives Maximum is 300, and
                            // halfway through the second archive (25 of 50 entries, zipcount 1)
                            // the bar shows (25 / 50 + 1) * 100 = 150.
                            this.progressBar1.Maximum = zipfile.Length * 100;
                            this.progressBar1.Value = 0;
                        }));

                        // Number of archives fully processed so far; it forms the base of the
                        // progress value.
                        int zipcount = 0;
                        foreach (string zip in zipfile)
                        {
                            if (this.bgInstaller.CancellationPending)
                            {
                                return;
                            }

                            LogWriter.WriteLine("Unzip : {0}", zip);

                            // A float, so counter / Entries.Count is not integer division, which
                            // would stay 0 until the last entry.
                            float counter = 0;
                            // The using has no braces, so it covers the whole foreach and the
                            // archive is closed after the last entry.
                            using (ZipArchive zipList = ZipFile.OpenRead(zip))
                            foreach (ZipArchiveEntry entry in zipList.Entries)
                            {
                                // Break only leaves the entry loop; the archive loop's own check
                                // then returns.
                                if (this.bgInstaller.CancellationPending)
                                {
                                    break;
                                }

                                counter++;
                                // Zip entry names use '/', which is converted to '\'. A name
                                // ending in a separator is a directory entry: only the bar moves,
                                // and its folder is created when a file under it is extracted. An
                                // empty name also counts as a directory, since LastIndexOf returns
                                // -1 and Length - 1 is -1.
                                string entryPath = entry.FullName.Replace("/", @"\");
                                if (entryPath.LastIndexOf(@"\") == entryPath.Length - 1)
                                {
                                    // ディレクトリ
                                    this.Invoke(new Action(() =>
                                    {
                                        this.progressBar1.Value = (int)(((counter / zipList.Entries.Count) + zipcount) * 100);
                                    }));
                                }
                                else
                                {
                                    // ファイル
                                    string path = Path.Combine(AppInformation.SelectInstallDirectory, AppInformation.SupportKey[support.Key], entryPath);
                                    // The target is the install directory plus the package's
                                    // SupportKey entry. The base gets exactly one trailing
                                    // separator, so a prefix test on "D:\I\Pkg\" does not also
                                    // accept "D:\I\PkgX\". An entry such as "..\x.txt" resolves to
                                    // "D:\I\x.txt", fails the test and fails the whole package.
                                    string baseDirectory = Path.GetFullPath(Path.Combine(AppInformation.SelectInstallDirectory, AppInformation.SupportKey[support.Key]))
                                        .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                    if (!Path.GetFullPath(path).StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                                        throw new Exception(string.Format("Invalid entry path.\r\n{0}", entry.FullName));
                                    // Write leaves the log line open; the retry count or the bare
                                    // newline below completes it.
                                    LogWriter.Write("ExtractTo : {0} -> {1}...", entry.FullName, path);

                                    string directory = Path.GetDirectoryName(path);
                                    if (!Directory.Exists(directory))
                                    {
                                        Directory.CreateDirectory(directory);
                                    }

                                    // Up to 1000 attempts 10 ms apart, so a file that stays
                                    // unwritable holds the step for at least 10 s before the
                                    // package fails. Any exception triggers a retry, not only a
                                    // locked file.
                                    int retryCount = 0;
                                    bool isSuccessful = false;

                                    for (int t = 0; t < 1000; t++)
                                    {
                                        try
                                        {
                                            entry.ExtractToFile(path, true);
                                            isSuccessful = true;
                                            break;
                                        }
                                        catch
                                        {
                                            retryCount++;
                                            Thread.Sleep(10);
                                        }
                                    }

                                    if( isSuccessful == false)
                                        throw new Exception(string.Format("Copy failed.\r\n{0}", path));

                                    if (0 < retryCount)
                                        LogWriter.WriteLine("{0}", retryCount);
                                    else
                                        LogWriter.WriteLine();

                                    this.Invoke(new Action(() =>
                                    {
                                        this.progressBar1.Value = (int)(((counter / zipList.Entries.Count) + zipcount) * 100);
                                    }));
                                }
                            }

                            zipcount++;
                        }
                        // tempFolder is shared by all packages, so it is removed after each one.
                        // Otherwise the next package's zip search would find this package's
                        // archives and extract them again into the other target.
                        RemoveDirectoryReadOnly(tempFolder);
                        Directory.Delete(tempFolder, true);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while copying or extracting, including the path check and
                        // exhausted retries, fails the install with a generic message naming the
                        // package. Files already extracted stay in place.
                        LogWriter.WriteLine(LogType.Error, "copy failed. {0}", ex.Message);
                        LogWriter.WriteLine(LogType.Error, support.Key);
                        LogWriter.WriteLine(LogType.Debug, ex.ToString());

                        AppInformation.InstallState = InstallState.Failed;
                        AppInformation.InstallFailedMessage = string.Format("Failed to copy the content file.\r\n{0}", support.Key);
                        return;
                    }

                    // Advanced once per package, after all of its archives.
                    if (!this.bgInstaller.CancellationPending)
                    {
                        this.progressIndex++;
                    }
                }

                // Written once, after all content and before the database steps; it has no row in
                // the grid.
                ZenroTro.InsManager.inCAD.Components.ProxySettingWriter.WriteProxySetting();

                foreach (KeyValuePair<string, ProcessStartInfo> dbimport in AppInformation.DbImport)
                {
                    this.Invoke(new Action(() =>
                    {
                        this.progressBar1.Value = 0;
                        this.timer2.Start();
                    }));

                    // Stages the database files and rewrites their placeholders before the process
                    // starts. DeleteDBDataFile removes both the staged and the source folder after
                    // the process exits, whatever its exit code.
                    CopyDBData();

                    LogWriter.WriteLine("DB Construction - {0}", dbimport.Key);
                    LogWriter.WriteLine(" --CommandLine : {0} {1}", dbimport.Value.FileName, dbimport.Value.Arguments);

                    // The same object as dbimport.Value, so the expanded FileName and Arguments
                    // and the redirect settings below are stored back into DbImport.
                    ProcessStartInfo startInfo = dbimport.Value;

                    // パス設定
                    string path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "Path", null) as string;
                    // path holds the machine-wide Path value from the registry. It replaces,
                    // rather than extends, this process's PATH, and the child started below
                    // inherits it. The child therefore sees changes to the machine Path made since
                    // this process started, but no per-user entries. If the value is missing, the
                    // inherited PATH stays unchanged.
                    if (!string.IsNullOrEmpty(path))
                    {
                        // set system path variables to process path variables 
                        Environment.SetEnvironmentVariable("PATH", path, EnvironmentVariableTarget.Process);
                        path = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
                        LogWriter.WriteLine(LogType.Infomation, "process path variable update");
                        LogWriter.WriteLine(LogType.Debug, path);
                    }
                    else
                    {
                        LogWriter.WriteLine(LogType.Warning, "cannot get path variable");
                    }

                    // 一時ログディレクトリ作成
                    string logPath = Path.Combine(AppInformation.SelectInstallDirectory, @"Frames\LogFile");
                    // The log folder under the install directory must exist before DB.log is
                    // written into it.
                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }

                    // Expanded through LogWriter, so placeholders it knows, such as the
                    // %INSTALLDIR% used in CopyDBData, can appear in the command.
                    startInfo.FileName = LogWriter.ExpandEnviromentVariables(dbimport.Value.FileName);
                    startInfo.Arguments = LogWriter.ExpandEnviromentVariables(dbimport.Value.Arguments);

                    // RedirectStandardOutput only works with UseShellExecute false, which also
                    // means the file is started directly rather than through the shell.
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;

                    Process p = Process.Start(startInfo);
                    // The output is read to its end before WaitForExit; waiting first could block
                    // both processes once the pipe buffer fills. Every import writes the same
                    // DB.log, so only the last import's output remains.
                    File.WriteAllText(Path.Combine(logPath, "DB.log"), p.StandardOutput.ReadToEnd(), Encoding.UTF8);

                    p.WaitForExit();
                    LogWriter.WriteLine("Return Code = {0}", p.ExitCode);

                    DeleteDBDataFile();

                    // Unlike the process steps, any nonzero code here fails the install, 3010
                    // included.
                    if (p.ExitCode != 0)
                    {
                        LogWriter.WriteLine("Install failed.");
                        AppInformation.InstallState = InstallState.Failed;
                        StringBuilder message = new StringBuilder();
                        message.AppendLine(dbimport.Key);
                        message.AppendLine();
                        message.AppendLine("command line : " + AppInformation.GetFullPath(dbimport.Value.FileName) + " " + Environment.ExpandEnvironmentVariables(dbimport.Value.Arguments));
                        message.AppendLine("exit code : " + p.ExitCode);
                        message.AppendLine();
                        AppInformation.InstallFailedMessage = message.ToString();
                        return;
                    }
                    // Marker file named after DBImportVersion, created only after a zero exit
                    // code.
                    SetDBCreatedFlag(AppInformation.DBImportVersion);

                    this.Invoke(new Action(() =>
                    {
                        this.timer2.Stop();
                        this.progressBar1.Value = this.progressBar1.Maximum;
                        if (!this.bgInstaller.CancellationPending)
                        {
                            this.progressIndex++;
                        }
                    }));
                }

                // Reached only when all steps above have succeeded. Portal links and registry
                // entries are written after the language, subsidiary and install directory.
                ApplicationInstallSettings.WriteApplicationInfomation(new ApplicationInstallSettings.ApplicationInfomation
                    (AppInformation.Language, AppInformation.ApplicationConfig.Subsidiary, AppInformation.SelectInstallDirectory));

                // Each Portal name must match an ApplicationName member exactly, since this
                // Enum.Parse overload is case-sensitive. An unknown name throws, is caught and
                // only logged, so one bad entry does not fail the install.
                foreach (Shortcut portal in AppInformation.ApplicationConfig.Portal)
                {
                    if (this.bgInstaller.CancellationPending)
                    {
                        return;
                    }

                    try
                    {
                        ApplicationInstallSettings.WriteApplicationPath((ApplicationName)Enum.Parse(typeof(ApplicationName), portal.Portal), LogWriter.ExpandEnviromentVariables(portal.Link));
                        LogWriter.WriteLine("Create portal link : {0}", portal.Portal);
                    }
                    catch
                    {
                        LogWriter.WriteLine(LogType.Error, "Portal key error : {0}", portal.Portal);
                    }
                }

                foreach (InstallInfo installinfo in AppInformation.ApplicationConfig.InstallRegKey)
                {
                    ApplicationInstallSettings.WriteInstallApplicationInfo(installinfo.Name, installinfo.Key);
                }

                // Resolved against the current directory; see REGCODEPATH.
                if (File.Exists(REGCODEPATH))
                {
                    ZenroTro.InsManager.inCAD.Exchange.CustomerIDRegister.RegisterCustomerCodeFromFile(REGCODEPATH);
                }

                // Only reached without an early return or exception; the finally block and
                // RunWorkerCompleted both branch on this value.
                AppInformation.InstallState = InstallState.Successfull;
            }
            catch (Exception ex)
            {
                // Any step that throws fails the install. When an executable path was recorded,
                // the user is told the setup file could not be opened and InstallFailedMessage is
                // set. Otherwise a fatal error is shown and InstallFailedMessage keeps whatever it
                // held.
                AppInformation.InstallState = InstallState.Failed;
                if (!string.IsNullOrEmpty(execFilePath))
                {
                    MessageBox.Show("Cannot open setup file.\r\n" + execFilePath, AppInformation.DialogTitle);
                    AppInformation.InstallFailedMessage = "Cannot open setup file:\r\n" + LogWriter.ExpandEnviromentVariables(execFilePath);
                    LogWriter.WriteLine(LogType.Error, "Cannot open setup file. : {0}", LogWriter.ExpandEnviromentVariables(execFilePath));
                    LogWriter.WriteLine(LogType.Debug, ex.ToString());
                }
                else
                {
                    LogWriter.WriteLine(LogType.Error, "Fatal error : {0}", ex.Message);
                    LogWriter.WriteLine(LogType.Debug, ex.ToString());
                    MessageBox.Show("Fatal error\r\n" + ex.Message, AppInformation.DialogTitle);
                }
            }
            finally
            {
                // Cleanup runs after every outcome, including cancellation and failure returns.
                // Its own errors are only logged, so they cannot change InstallState.
                try
                {
                    LogWriter.WriteLine("Clean up temporary files.");
                    // After a cancellation the label shows the cancel text and timer2 animates the
                    // bar during cleanup.
                    if (AppInformation.InstallState == InstallState.Canceled)
                    {
                        this.Invoke(new Action(() =>
                        {
                            this.label1.Text = LangResourcesManager.GetString(() => Resources.Lab_Cancel);
                            this.progressBar1.Value = 0;
                            this.timer2.Start();
                        }));
                    }
                    // Successful installs also remove the named component, unzip and hash
                    // leftovers explicitly, before the whole temp folder is removed below.
                    if (AppInformation.InstallState == InstallState.Successfull)
                    {
                        // コンポーネントディレクトリ削除
                        string tmpPath = LogWriter.ExpandEnviromentVariables(Path.Combine(AppInformation.InstallTempDirectory, "Components"));
                        string UnzippedDir = LogWriter.ExpandEnviromentVariables(Path.Combine(AppInformation.InstallTempDirectory, "insmgr"));
                        string alberioDir = LogWriter.ExpandEnviromentVariables(Path.Combine(AppInformation.InstallTempDirectory, "ALBERIO"));
                        string hashFilePath = LogWriter.ExpandEnviromentVariables(Path.Combine(AppInformation.InstallTempDirectory, "hashValue.csv"));
                        if (Directory.Exists(tmpPath))
                        {
                            Directory.Delete(tmpPath, true);
                        }
                        if (Directory.Exists(UnzippedDir))
                        {
                            Directory.Delete(UnzippedDir, true);
                        }
                        if (Directory.Exists(alberioDir))
                        {
                            Directory.Delete(alberioDir, true);
                        }
                        if (File.Exists(hashFilePath))
                            File.Delete(hashFilePath);
                    }
                    // The rule is added to the existing ACL rather than replacing it. With both
                    // inherit flags and no propagation limit, it applies to the folder, its
                    // subfolders and its files. WorldSid is the Everyone group.
                    if (AppInformation.InstallState == InstallState.Successfull)
                    {
                        // 一式を全ユーザーが読み取り・実行できるようにする（書き換えは管理者だけ）
                        DirectorySecurity security = Directory.GetAccessControl(AppInformation.SelectInstallDirectory);
                        FileSystemAccessRule rule = new FileSystemAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                            AccessControlType.Allow);
                        security.AddAccessRule(rule);
                        Directory.SetAccessControl(AppInformation.SelectInstallDirectory, security);
                    }

                    // 一時ディレクトリ削除
                    string path = AppInformation.InstallTempDirectory;
                    // Files are deleted one by one so the bar can count them, with Maximum set to
                    // the file count. Invoke is synchronous, so the bar receives count before the
                    // increment: after the k-th file it shows k - 1. Directory.Delete then removes
                    // the emptied folder tree.
                    if (Directory.Exists(LogWriter.ExpandEnviromentVariables(path)))
                    {
                        System.Collections.ObjectModel.ReadOnlyCollection<string> files = Microsoft.VisualBasic.FileIO.FileSystem.GetFiles(
                            LogWriter.ExpandEnviromentVariables(path), Microsoft.VisualBasic.FileIO.SearchOption.SearchAllSubDirectories, "*.*");
                        this.Invoke(new Action(() =>
                        {
                            this.label1.Text = LangResourcesManager.GetString(() => Resources.Lab_DeleteTempFile);
                            this.progressBar1.Maximum = files.Count;
                            this.progressBar1.Value = 0;
                        }));
                        int count = 0;
                        foreach (string fileName in files)
                        {
                            System.IO.File.Delete(fileName);
                            this.Invoke(new Action(() =>
                            {
                                this.progressBar1.Value = count;
                            }));
                            count++;
                        }
                        Directory.Delete(LogWriter.ExpandEnviromentVariables(path), true);
                    }

                    // This folder under ComponentWorkDirectory is deleted in its own try, so a
                    // failure there is logged and not passed to the outer catch.
                    string TmpPathSQL = Path.Combine(AppInformation.ComponentWorkDirectory, "SQLEXPR_x64_ENU");
                    if (Directory.Exists(TmpPathSQL))
                    {
                        try
                        {
                            LogWriter.WriteLine("trying to delete SQL Server installer temp directory. " + TmpPathSQL);
                            Directory.Delete(TmpPathSQL, true);
                            LogWriter.WriteLine("deleted : " + TmpPathSQL);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.WriteLine(LogType.Error, "SQL Server installer temp directory delete error.");
                            LogWriter.WriteLine(LogType.Error, ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cleanup errors are logged and swallowed; InstallState keeps the value it was
                    // given above.
                    LogWriter.WriteLine(LogType.Error, ex.Message);
                    LogWriter.WriteLine(LogType.Debug, ex.ToString());
                }
                finally
                {
                    // Runs even if cleanup failed. Afterwards, read-only flags are cleared on the
                    // InstallLog folder under the install directory.
                    LogWriter.MoveLogFolder();

                    RemoveDirectoryReadOnly(LogWriter.ExpandEnviromentVariables(@"%installdir%\InstallLog"));
                }
            }

            LogWriter.WriteLine("--Install end");
        }

        /// <summary>
        /// Ticks every 10 ms on the UI thread. On every tick, rows before progressIndex get the
        /// check image. The row at progressIndex gets the spinner while the install runs and
        /// cancelImage after a cancel or failure. Once progressIndex equals the row count there is
        /// no current row and every row shows a check.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // 工程一覧のコントロール制御
            this.Invoke(new Action(() =>
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Invalidate();
                    for (int i = 0; i < progressIndex; i++)
                    {
                        dataGridView1.Rows[i].Cells[0].Value = Resources.check;
                    }
                    // Moves the GIF to its current frame; because the cell holds this same Bitmap,
                    // Invalidate and Update repaint the new frame.
                    ImageAnimator.UpdateFrames(this.animatedImage);

                    if (progressIndex < dataGridView1.Rows.Count)
                    {
                        if (AppInformation.InstallState != InstallState.Canceled && AppInformation.InstallState != InstallState.Failed)
                        {
                            dataGridView1.Rows[progressIndex].Cells[0].Value = this.animatedImage;
                        }
                        else
                        { 
                            dataGridView1.Rows[progressIndex].Cells[0].Value = this.cancelImage;
                        }

                    }
                    dataGridView1.Update();
                }
            }));
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. Cancel or failure starts the rollback and
        /// returns with timer1 still running, so the grid keeps showing cancelImage;
        /// bgUninstaller_RunWorkerCompleted stops it. Success requests
        /// PageDirection.NowPageChanged, and any other state returns to tab 2.
        /// </summary>
        private void bgInstaller_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if( AppInformation.InstallState == InstallState.Canceled || AppInformation.InstallState == InstallState.Failed)
            {
                this.bgUninstaller.RunWorkerAsync();
                return;
            }
            else if( AppInformation.InstallState == InstallState.Successfull)
            {
                this.TabChangeRequest(PageDirection.NowPageChanged);
            }
            else
            {
                this.TabChangeRequest(2);
            }
            this.timer1.Stop();
        }

        /// <summary>
        /// Recursively clears ReadOnly on a folder, its files and its subfolders so that a
        /// following Directory.Delete can succeed. Any exception silently ends the walk of that
        /// folder: its remaining files and subfolders keep their flags. A failure inside a
        /// subfolder does not stop that subfolder's siblings. A missing folder does nothing.
        /// </summary>
        private void RemoveDirectoryReadOnly(string directoryPath)
        {
            try
            {
                var files = Directory.GetFiles(directoryPath);
                FileAttributes directoryAttributes = File.GetAttributes(directoryPath);
                directoryAttributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(directoryPath, directoryAttributes);
                foreach (var file in files)
                {
                    FileAttributes attributes = File.GetAttributes(file);
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(file, attributes);
                }
                foreach (var childDirectory in Directory.GetDirectories(directoryPath))
                {
                    RemoveDirectoryReadOnly(childDirectory);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rollback runs every uninstall command of every configured application, whether or not
        /// its install step ran, and waits for each one. A command that fails to start is logged
        /// and the next one still runs; exit codes are only logged.
        /// </summary>
        private void bgUninstaller_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.Invoke(new Action(() =>{
                    this.timer2.Stop();
                    this.progressBar1.Value = 0;
                    this.progressBar1.Maximum = 100;
                    this.label1.Text = Resources.Lab_Rollback;
                    this.label1.Text = LangResourcesManager.GetString(() => Resources.Lab_Rollback);
                }));
                LogWriter.WriteLine("Start rollback.");
                foreach (Application app in AppInformation.ApplicationConfig.InstallList)
                {
                    foreach (Application.AppExec appExec in app.Exec)
                    {
                        foreach (Application.AppExec.Uninstall uninstal in appExec.Uninstalls)
                        {
                            try
                            {
                                ProcessStartInfo ProcInfo = new ProcessStartInfo();
                                ProcInfo.FileName = uninstal.ExePath;
                                ProcInfo.Arguments = uninstal.Args;
                                // The extension test here is case-sensitive, so ".MSI" takes the
                                // runas branch like any non-msi command.
                                if (Path.GetExtension(uninstal.ExePath).Equals(".msi"))
                                {
                                    ProcInfo.Verb = "open";
                                }
                                else
                                {
                                    ProcInfo.Verb = "runas";
                                }

                                LogWriter.WriteLine("commandline : {0} {1}", ProcInfo.FileName, ProcInfo.Arguments);

                                Process p = Process.Start(ProcInfo);
                                p.WaitForExit();

                                LogWriter.WriteLine("Exit code = {0}", p.ExitCode);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.WriteLine(LogType.Warning, "Run error : {0}", ex.Message);
                                LogWriter.WriteLine(LogType.Debug, ex.ToString());
                            }
                            LogWriter.WriteLine("Process exit.");
                        }
                    }
                }
                LogWriter.WriteLine("Rollback finish.");
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
            }
        }

        /// <summary>
        /// インストールを中止します。
        /// </summary>
        public override void CancelInstall()
        {
            // CancelAsync only sets CancellationPending. The worker sees it at its next check
            // between steps, so a running setup process finishes first. The label and failure text
            // change at once on the calling thread.
            base.CancelInstall();

            // 自動スレッド実行中断
            this.bgInstaller.CancelAsync();
            LogWriter.WriteLine(LogType.Warning, "User cancelled");

            label1.Text = LangResourcesManager.GetString(() => Resources.Lab_Cancel);
            AppInformation.InstallFailedMessage = LangResourcesManager.GetString(() => Resources.Txt_Cancel);
        }

        /// <summary>
        /// Ends the rollback by returning to tab 2 and stopping timer1. InstallState becomes
        /// CancelFinish only after TabChangeRequest(2) has returned.
        /// </summary>
        private void bgUninstaller_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.TabChangeRequest(2);
            this.timer1.Stop();

            AppInformation.InstallState = InstallState.CancelFinish;
        }

        /// <summary>
        /// Ticks every 200 ms while a process runs. Maximum is forced to 1000 and Value steps by
        /// one up to 998, so the bar creeps to nearly full in about 200 s and never fills by
        /// itself. Each step fills it when its process exits.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            progressBar1.Maximum = 1000;
            if (progressBar1.Value < progressBar1.Maximum - 1)
            {
                progressBar1.Value++;
            }
        }
        /// <summary>
        /// Opens the tutorial video for the selected language from the current directory with its
        /// default handler.
        /// </summary>
        private void PlayVideo()
        {
            string path = Path.GetFullPath(string.Format(@".\ALBERIO\tutorial_{0}.mp4", AppInformation.Language));

            try
            {
                if (File.Exists(path))
                {
                    Process.Start(path);
                    LogWriter.WriteLine("open : {0}", path);
                }
            }
            catch
            {
                LogWriter.WriteLine(LogType.Error, "open : {0}", path);
            }
        }
        /// <summary>
        /// Copies the DBData source into the staging folder, overwriting existing files. Only
        /// top-level .sql files are rewritten; .sql files in subfolders keep the placeholder.
        /// </summary>
        private void CopyDBData()
        {

            string pathFrom = LogWriter.ExpandEnviromentVariables(@"%INSTALLDIR%\Frames\Data\DBData");
            string pathTo = LogWriter.ExpandEnviromentVariables(@"%INSTALLDIR%\Frames\DBData"); ;

            LogWriter.WriteLine("Copy : {0} -> {1}", pathFrom, pathTo);
            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(pathFrom, pathTo, true);

            // バッチファイルの "[AppDirectory]" を書き替えする
            ReplacePath(LogWriter.ExpandEnviromentVariables(@"%INSTALLDIR%\Frames\DBData\DB.bat"));
            // SQLファイルの "[AppDirectory]" を書き替えする
            string[] sqlFiles = Directory.GetFiles(pathTo, "*.sql", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string sqlFile in sqlFiles)
            {
                ReplacePath(sqlFile);
            }
        }

        /// <summary>
        /// DB.bat gets the folder above DBData; every other file gets the DBData folder itself. The
        /// test is case-sensitive and needs "DB.bat" after the start of the path, which a full path
        /// always gives. The stream is rewound and truncated before writing, so a shorter result
        /// leaves no old bytes behind. The writer uses UTF-8 without a byte order mark, whatever
        /// the input encoding.
        /// </summary>
        private void ReplacePath(string path)
        {
            LogWriter.WriteLine("edit : {0}", path);
            using (FileStream fil = new FileStream(LogWriter.ExpandEnviromentVariables(path), FileMode.Open, FileAccess.ReadWrite))
            {
                string txt = string.Empty;
                using (StreamReader sr = new StreamReader(fil))
                using (StreamWriter sw = new StreamWriter(fil))
                {
                    txt = sr.ReadToEnd();
                    if (0 < path.IndexOf("DB.bat"))
                    {
                        txt = System.Text.RegularExpressions.Regex.Replace(txt,
                            @"\[AppDirectory\]", LogWriter.ExpandEnviromentVariables(@"%INSTALLDIR%\Frames"));
                    }
                    else
                    {
                        txt = System.Text.RegularExpressions.Regex.Replace(txt,
                            @"\[AppDirectory\]", LogWriter.ExpandEnviromentVariables(@"%INSTALLDIR%\Frames\DBData"));
                    }

                    LogWriter.WriteLine(LogType.Debug, "{0}", txt);

                    fil.Seek(0, SeekOrigin.Begin);
                    fil.SetLength(0);
                    sw.Write(txt);
                }
            }
        }

        /// <summary>
        /// Creates, or empties, a zero-length marker file whose name carries
        /// AppInformation.DBImportVersion; Close releases the handle at once.
        /// </summary>
        private void SetDBCreatedFlag(string version)
        {
            string path = LogWriter.ExpandEnviromentVariables(string.Format( @"%INSTALLDIR%\Frames\DBData_V{0}.txt", AppInformation.DBImportVersion));
            LogWriter.WriteLine("Create : {0}", path);

            File.Create(path).Close();

        }

        /// <summary>
        /// Removes the staged DBData folder and its source under Data after each import, even a
        /// failed one. Folders that don't exist are skipped.
        /// </summary>
        private static void DeleteDBDataFile()
        {
            // tempファイルのためDBDataディレクトリのみ削除
            string path = Path.Combine(AppInformation.SelectInstallDirectory, @"Frames\DBData");
            if (Directory.Exists(path))
            {
                DeleteDirectory(path);
            }

            // Data\DBデータも削除
            path = Path.Combine(AppInformation.SelectInstallDirectory, @"Frames\Data\DBData");
            if (Directory.Exists(path))
            {
                DeleteDirectory(path);
            }
        }
        /// <summary>
        /// Takes a path; the DirectoryInfo overload does the work.
        /// </summary>
        static void DeleteDirectory(string directoryPath)
        {
            DeleteDirectory(new DirectoryInfo(directoryPath));
        }

        /// <summary>
        /// Clears ReadOnly depth first so that Delete(true) does not fail on protected entries.
        /// Files get Normal and folders get Directory, which also drops other attributes such as
        /// Hidden. Subfolders are deleted before their parent.
        /// </summary>
        static void DeleteDirectory(DirectoryInfo directoryInfo)
        {
            // 読み取り専用属性を解除する
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    file.Attributes = FileAttributes.Normal;
                }
            }

            foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
            {
                DeleteDirectory(subDirectory);
            }

            if ((directoryInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                directoryInfo.Attributes = FileAttributes.Directory;
            }

            // ディレクトリを削除する
            directoryInfo.Delete(true);
        }

        #region デザイナーで作成
        /// <summary>
        /// components holds timer1 and timer2, so disposing it disposes both timers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// timer1 repaints every 10 ms and timer2 creeps the bar every 200 ms. bgInstaller must
        /// support cancellation for CancelAsync to be allowed; bgUninstaller does not. The path and
        /// argument columns are hidden, and rows only fill the first three cells. The bar's Maximum
        /// of 6 is replaced in the Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.bgInstaller = new System.ComponentModel.BackgroundWorker();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.dataGridView1 = new ZenroTro.InsManager.GUI.UserControls.ExtendedDataGridView();
            this.ColumnStatus = new System.Windows.Forms.DataGridViewImageColumn();
            this.columNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnText = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnExecutePath = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnExecuteArgs = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.bgUninstaller = new System.ComponentModel.BackgroundWorker();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // bgInstaller
            // 
            this.bgInstaller.WorkerReportsProgress = true;
            this.bgInstaller.WorkerSupportsCancellation = true;
            this.bgInstaller.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgInstaller_DoWork);
            this.bgInstaller.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgInstaller_RunWorkerCompleted);
            // 
            // timer1
            // 
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(3, 25);
            this.progressBar1.Maximum = 6;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(479, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 12);
            this.label1.TabIndex = 1;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeColumns = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.Control;
            this.dataGridView1.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.Disable;
            this.dataGridView1.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridView1.ColumnHeadersVisible = false;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColumnStatus,
            this.columNumber,
            this.ColumnText,
            this.ColumnExecutePath,
            this.ColumnExecuteArgs});
            this.dataGridView1.Location = new System.Drawing.Point(3, 59);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dataGridView1.RowTemplate.DefaultCellStyle.BackColor = System.Drawing.Color.White;
            this.dataGridView1.RowTemplate.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
            this.dataGridView1.RowTemplate.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.White;
            this.dataGridView1.RowTemplate.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.Black;
            this.dataGridView1.RowTemplate.Height = 21;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.Size = new System.Drawing.Size(479, 194);
            this.dataGridView1.TabIndex = 0;
            this.dataGridView1.TabStop = false;
            // 
            // ColumnStatus
            // 
            this.ColumnStatus.FillWeight = 13.38376F;
            this.ColumnStatus.HeaderText = "status";
            this.ColumnStatus.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom;
            this.ColumnStatus.Name = "ColumnStatus";
            this.ColumnStatus.ReadOnly = true;
            this.ColumnStatus.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.ColumnStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // columNumber
            // 
            this.columNumber.FillWeight = 20F;
            this.columNumber.HeaderText = "number";
            this.columNumber.Name = "columNumber";
            this.columNumber.ReadOnly = true;
            this.columNumber.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // ColumnText
            // 
            this.ColumnText.FillWeight = 233.3168F;
            this.ColumnText.HeaderText = "text";
            this.ColumnText.Name = "ColumnText";
            this.ColumnText.ReadOnly = true;
            // 
            // ColumnExecutePath
            // 
            this.ColumnExecutePath.HeaderText = "executepath";
            this.ColumnExecutePath.Name = "ColumnExecutePath";
            this.ColumnExecutePath.ReadOnly = true;
            this.ColumnExecutePath.Visible = false;
            // 
            // ColumnExecuteArgs
            // 
            this.ColumnExecuteArgs.HeaderText = "args";
            this.ColumnExecuteArgs.Name = "ColumnExecuteArgs";
            this.ColumnExecuteArgs.ReadOnly = true;
            this.ColumnExecuteArgs.Visible = false;
            // 
            // bgUninstaller
            // 
            this.bgUninstaller.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgUninstaller_DoWork);
            this.bgUninstaller.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgUninstaller_RunWorkerCompleted);
            // 
            // timer2
            // 
            this.timer2.Interval = 200;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // UCInstallation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dataGridView1);
            this.Name = "UCInstallation";
            this.Size = new System.Drawing.Size(485, 256);
            this.Load += new System.EventHandler(this.UCInstallation_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
