/*
 * Runs the download step of an installer wizard. It lists every component, installer and
 * support-file group in a grid, then on a background worker fetches a hashValue.csv table and
 * checks with HEAD requests that each file exists on the server. It then downloads whatever is
 * missing or fails its SHA1 check into the install temp directory. Progress is shared through
 * progressIndex, which timer1_Tick turns into check marks and an animated icon on the grid rows,
 * and bytesReceive, which feeds the kilobyte label. HeartBeat acts as a stall watchdog: download
 * activity resets NoDownloadCount, and after too many silent ticks the shared
 * CancellationTokenSource is cancelled. Failures store a message in
 * AppInformation.InstallFailedMessage and request tab 3, while success requests the next page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenroTro.InsManager.Properties;
using ZenroTro.InsManager.Source;
using System.Security.AccessControl;

using System.ComponentModel.Design;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace ZenroTro.InsManager.GUI.UserControls
{
    /// <summary>
    /// Wizard page that leaves itself through TabChangeRequest once all downloads finish or one
    /// fails.
    /// </summary>
    internal class UCDownload : BaseUserControl
    {
        //progressbarアニメーション用のImage
        private Bitmap animatedImage;
        //経過表示の列番号
        private int progressIndex;
        //実行対象
        private Dictionary<string, ProcessStartInfo> processDict;
        //実行対象のサイズ
        private long bytesReceive;

        //ダウンロード情報格納場所
        private string downloadDirPath = "";
        /// <summary>
        /// リビジョン情報
        /// </summary>
        private Dictionary<string, string> hashValue = new Dictionary<string, string>();

        //ダウンロードが止まったらUIスレッドのハートビートからダウンロードをキャンセルさせる。
        private int NoDownloadCount = 0;
        /// <summary>
        /// Number of HeartBeat ticks without progress that are tolerated; HeartBeat_Tick cancels
        /// once NoDownloadCount exceeds it, so with MAXTIMEOUTWAIT at 3000 ms the thirteenth silent
        /// tick, about 39 seconds, ends the download.
        /// </summary>
        private readonly int MAXTIMEOUTCOUNT = 12;
        /// <summary>
        /// Interval in milliseconds given to HeartBeat by the constructor after
        /// InitializeComponent, so this value wins over the designer setting.
        /// </summary>
        private readonly int MAXTIMEOUTWAIT = 3000;
        /// <summary>
        /// One source shared by every Download call; once HeartBeat_Tick cancels it, its token
        /// stays cancelled for the life of this control.
        /// </summary>
        private CancellationTokenSource downloadCancel = new CancellationTokenSource();

        //ダウンロード状態更新
        private DateTime lastUpdate;

        /// <summary>
        /// コンストラク
        /// </summary>
        public UCDownload()
        {
            InitializeComponent();
            TabIndexNumber = 8;
            TabInfoTitle = LangResourcesManager.GetString(() => Resources.Tit_Download);
            TabInfoCaption = LangResourcesManager.GetString(() => Resources.Cap_Download);

            CanSeekBackFlag = false;
            CanSeekNextFlag = false;

            WebConnectType webConnectType = WebConnectType.Production;
            HeartBeat.Interval = MAXTIMEOUTWAIT;

            // The server base address is read from application settings under the label of the
            // Production value; DownloadHashValue reads the same setting again on its own.
            downloadDirPath = Settings.Default[EnumStringAttribute.GetLabel(webConnectType)].ToString();
        }

        /// <summary>
        /// Always returns Production, the same type the constructor and DownloadHashValue use to
        /// pick their settings key.
        /// </summary>
        public static WebConnectType GetWebConnectType()
        {
            return WebConnectType.Production;
        }

        /// <summary>
        /// ・実行対象のダウンロードを開始する。
        /// </summary>
        private void UCDownload_Load(object sender, EventArgs e)
        {
            // An exception while building the list is only logged; bgDownloader is then never
            // started, so the page shows no progress and HeartBeat never starts its timeout.
            try
            {
                //アニメーション実行
                animatedImage = (Bitmap)Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTro.InsManager.Resources.gif-load.gif"));
                // Image_Framechanged is empty, so frame changes cause no repaint here; the
                // Invalidate and UpdateFrames calls in timer1_Tick do the redraw.
                ImageAnimator.Animate(animatedImage, Image_Framechanged);
                processDict = new Dictionary<string, ProcessStartInfo>();
                // Component entries come first, ahead of installers and support files; each row
                // holds a blank status image, a 1-based number and the display name.
                foreach (KeyValuePair<string, ProcessStartInfo> p in AppInformation.CompDict)
                {
                    object[] row = { new Bitmap(10, 10), dataGridView1.Rows.Count + 1, p.Key };
                    dataGridView1.Rows.Add(row);
                    // Dictionary.Add throws on a duplicate key, which the catch below only logs,
                    // leaving the worker unstarted.
                    processDict.Add(p.Key, p.Value);
                }

                string distName = "";
                // A null ProcessStartInfo marks a group heading: its key becomes a prefix for
                // later entries and gets no row of its own.
                foreach (KeyValuePair<string, ProcessStartInfo> p in AppInformation.InstallDict)
                {
                    if (p.Value == null)
                    {
                        distName = p.Key + " ";
                        continue;
                    }

                    // Only names containing "for" keep the heading prefix, and any other entry
                    // clears it. Example: heading "Suite", then "Tool for A" gives "Suite Tool for
                    // A", then "Viewer" clears the prefix and stays "Viewer".
                    if (!p.Key.Contains("for"))
                    {
                        distName = "";
                    }
                    // The prefixed name is both the row text and the processDict key, so two
                    // entries with the same combined name make Add throw.
                    object[] row = { new Bitmap(10, 10), dataGridView1.Rows.Count + 1, distName + p.Key };
                    dataGridView1.Rows.Add(row);
                    processDict.Add(distName + p.Key, p.Value);
                }

                // Support files get one row per group but no processDict entry; their files are
                // chosen later from hashValue by the worker.
                foreach (KeyValuePair<string, string> p in AppInformation.SupportFile)
                {
                    object[] row = { new Bitmap(10, 10), dataGridView1.Rows.Count + 1, string.Format(LangResourcesManager.GetString(() => Resources.Txt_DownloadContents), p.Key) };
                    dataGridView1.Rows.Add(row);
                }
                // Started only after processDict is filled, because the worker reads it.
                bgDownloader.RunWorkerAsync();
                //プログレスバーを最大値に設定
                progressBar1.Maximum = 100;
                //タイマーを開始する
                timer1.Start();

                // HeartBeat starts counting before the hash table and HEAD checks run; during that
                // phase only a successful HEAD response resets its counter.
                Invoke(new Action(() =>
                {
                    HeartBeat.Start();
                }));
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine(LogType.Error, ex.Message);
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
            }
        }

        private void Image_Framechanged(object sender, EventArgs e) { }

        /// <summary>
        /// ダウンロード処理のBG部分、アニメーションとか
        /// </summary>
        private async void bgDownloader_DoWork(object sender, DoWorkEventArgs e)
        {
            // The || short-circuits, so no HEAD checks are sent if the hash table cannot be read.
            // Each method moves to the failure page itself before returning false.
            if(!DownloadHashValue() || !ProcessCalcDownloadFileSize())
            {
                return;
            }

            // Shows the bytes counted so far, zero on a fresh control, before the first file
            // starts.
            updateProgress(0);
            await ProcessDownload();
        }

        /// <summary>
        /// Despite its name, this totals no sizes; each file is only checked for existence with a
        /// HEAD request, program files first, then the support files picked from hashValue, and the
        /// first missing program file stops the whole check.
        /// </summary>
        private bool ProcessCalcDownloadFileSize()
        {
            LogWriter.WriteLine("Get all download file size.");

            try
            {
                //ダウンロードする範囲決める
                foreach (KeyValuePair<string,ProcessStartInfo> p in processDict)
                {
                    // watl4のためのUrlを作る。
                    string downloadURL = Path.Combine(downloadDirPath, p.Value.FileName.Replace("\\", "/"));
                    // A missing program file fails the check; an exception from WebRequest.Create
                    // for a bad URL also ends here, through the outer catch that returns false.
                    if (!CalcDownloadFileSize(p.Value.FileName, downloadURL))
                    {
                        Invoke(new Action(() => HeartBeat.Stop()));
                        TabChangeRequest(3);
                        timer1.Stop();
                        // Downloadに失敗したとき
                        return false;
                    }
                }

                //サポートファイル
                foreach (KeyValuePair<string, string> p in AppInformation.SupportFile)
                {
                    // Collects hashValue keys under this group's path that lie in the common
                    // folder, the current language folder or the current subsidiary folder. A key
                    // matching several tests is added once per match. Example: with Language "en",
                    // key "Data\Res\LANG\en\a.txt" is taken for a group whose value is "Data".
                    List<string> stringList = new List<string>();
                    foreach (var revData in hashValue)
                    {
                        if (revData.Key.Contains(p.Value))
                        {
                            if (revData.Key.Contains(@"Res\COMMON"))
                            {
                                stringList.Add(revData.Key);
                            }

                            if (revData.Key.Contains(@"Res\LANG\" + AppInformation.Language))
                            {
                                stringList.Add(revData.Key);
                            }

                            if (revData.Key.Contains(@"Res\SUBSIDIARY\" + AppInformation.ApplicationConfig.Subsidiary))
                            {
                                stringList.Add(revData.Key);
                            }
                        }
                    }

                    // Errors inside one support group are logged and the loop moves on to the next
                    // group, so such an error does not fail the check.
                    try
                    {
                        foreach (string fileData in stringList)
                        {
                            // watl4のためのUrlを作る。
                            string downloadURL = Path.Combine(downloadDirPath, fileData).Replace("\\", "/");
                            // Passing true makes a 404 count as success, so support files missing
                            // on the server are tolerated.
                            if (!CalcDownloadFileSize(fileData, downloadURL, true))
                            {
                                Invoke(new Action(() => HeartBeat.Stop()));
                                TabChangeRequest(3);
                                timer1.Stop();
                                // Downloadに失敗したとき
                                return false;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        LogWriter.WriteLine(LogType.Error, ex.Message);
                        LogWriter.WriteLine(LogType.Error, ex.StackTrace);
                    }
                }
            }
            catch(Exception e)
            {
                LogWriter.WriteLine(LogType.Error, e.Message);
                LogWriter.WriteLine(LogType.Error, e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads in the same order as the check: every processDict file, then each support
        /// group. It advances progressIndex once per file and once per group, matching the rows
        /// added in UCDownload_Load. Files already on disk whose SHA1 matches are skipped but still
        /// counted in bytesReceive. Each download is awaited before the next one starts.
        /// </summary>
        private async Task<bool> ProcessDownload()
        {
            Dictionary<Task<bool>, CancellationTokenSource> taskTable = new Dictionary<Task<bool>, CancellationTokenSource>();

            try
            {
                Invoke(new Action(() => { progressBar1.Value = 1; }));
                lastUpdate = DateTime.Now;

                //ダウンロードする範囲決める
                foreach (KeyValuePair<string, ProcessStartInfo> p in processDict)
                {
                    // Doubling & keeps the Label from treating it as a mnemonic prefix.
                    Invoke(new Action(() => { label_downloadMessage.Text = string.Format(LangResourcesManager.GetString(() => Resources.Lab_Download), p.Key.Replace("&", "&&")); }));

                    // watl4のためのUrlを作る。
                    string downloadURL = Path.Combine(downloadDirPath, p.Value.FileName.Replace("\\", "/").Replace("./", string.Empty));
                    // The local target keeps the server-relative layout under InstallTempDirectory
                    // with forward slashes; IsNecessaryDownload turns them back into backslashes
                    // before matching hash keys.
                    string path = Path.Combine(AppInformation.InstallTempDirectory, p.Value.FileName).Replace("\\", "/");

                    // The watchdog is paused while the local file is checked, so a long SHA1 pass
                    // over a large file cannot count as a stalled download.
                    Invoke(new Action(() => { HeartBeat.Stop(); }));
                    // A file is reused only if it exists and its hash matches; a missing hash
                    // entry forces a new download.
                    if (File.Exists(path) && !IsNecessaryDownload(path))
                    {
                        //すでにダウンロード済のファイル
                        var file = new FileInfo(path);
                        // Called before bytesReceive grows, so the label already shows the new
                        // total. Example: with bytesReceive at 2048 and a 1024-byte file, the
                        // label shows 3, then bytesReceive becomes 3072.
                        updateProgress(file.Length);
                        bytesReceive += file.Length;
                        progressIndex++;
                        continue;
                    }

                    // Resetting before restarting gives each download a full timeout window
                    // instead of inheriting ticks from the previous file.
                    NoDownloadCount = 0;  // タイムアウトさせない
                    Invoke(new Action(() => { HeartBeat.Start(); }));

                    string dstDirectory = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dstDirectory))
                    {
                        Directory.CreateDirectory(dstDirectory);
                    }

                    LogWriter.WriteLine("Download start : {0}", downloadURL);
                    // All downloads share the token of downloadCancel, so a HeartBeat timeout
                    // reaches whichever file is in flight.
                    Task<bool> task = Download(p.Key, downloadURL, path, downloadCancel.Token);
                    bool ret = await task;
                    await task.ContinueWith(t => taskTable.Remove(t));

                    // A failed download stops the loop at once; every false result from Download
                    // has already set InstallFailedMessage.
                    if (!ret)
                    {
                        TabChangeRequest(3);
                        timer1.Stop();
                        // Downloadに失敗したとき
                        return false;
                    }
                    progressIndex++;
                }

                //サポートファイル
                foreach (KeyValuePair<string, string> p in AppInformation.SupportFile)
                {
                    Invoke(new Action(() => { label_downloadMessage.Text = string.Format(LangResourcesManager.GetString(() => Resources.Lab_DownloadRes), p.Key.Replace("&", "&&")); }));
                    // Uses the same folder rules as ProcessCalcDownloadFileSize, so both passes go
                    // over the same files.
                    List<string> srcList = new List<string>();

                    foreach (var revData in hashValue)
                    {
                        if (revData.Key.Contains(p.Value))
                        {
                            if (revData.Key.Contains(@"Res\COMMON"))
                            {
                                srcList.Add(revData.Key);
                            }

                            if (revData.Key.Contains(@"Res\LANG\" + AppInformation.Language))
                            {
                                srcList.Add(revData.Key);
                            }

                            if (revData.Key.Contains(@"Res\SUBSIDIARY\" + AppInformation.ApplicationConfig.Subsidiary))
                            {
                                srcList.Add(revData.Key);
                            }

                        }
                    }

                    try
                    {
                        foreach (string fileData in srcList)
                        {
                            // watl4のためのUrlを作る。
                            string downloadURL = Path.Combine(downloadDirPath, fileData).Replace("\\", "/").Replace("./", string.Empty);
                            string path = Path.Combine(AppInformation.InstallTempDirectory, fileData).Replace("\\", "/");
                            // Skipped files here add to bytesReceive but not to progressIndex,
                            // which moves once per support group after its inner loop.
                            if (File.Exists(path) && !IsNecessaryDownload(path))
                            {
                                //すでにダウンロード済のファイル
                                var file = new FileInfo(path);
                                updateProgress(file.Length);
                                bytesReceive += file.Length;
                                continue;
                            }

                            string dstDirectory = Path.GetDirectoryName(path);
                            if (!Directory.Exists(dstDirectory))
                            {
                                Directory.CreateDirectory(dstDirectory);
                            }

                            LogWriter.WriteLine("Download start : {0}", downloadURL);
                            // With ignoreFileNotFound true, a 404 deletes any partial file and
                            // returns true, so a support file absent on the server is passed over.
                            Task<bool> task = Download(fileData, downloadURL, path, downloadCancel.Token, true);
                            bool ret = await task;
                            await task.ContinueWith(t => taskTable.Remove(t));
                            if (!ret)
                            {
                                TabChangeRequest(3);
                                timer1.Stop();
                                // Downloadに失敗したとき
                                return false;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        LogWriter.WriteLine(LogType.Error, e.Message);
                        LogWriter.WriteLine(LogType.Error, e.StackTrace);
                        // Rethrown so the outer catch stops the whole download and moves to the
                        // failure page, unlike the check pass, which only logs.
                        throw;
                    }
                    progressIndex++;
                }
            }
            catch(Exception e)
            {
                // Uncaught errors, including a failure to create a directory, land here and end on
                // tab 3.
                Invoke(new Action(() => HeartBeat.Stop()));
                TabChangeRequest(3);
                timer1.Stop();
                LogWriter.WriteLine(LogType.Error, e.Message);
                LogWriter.WriteLine(LogType.Error, e.StackTrace);
                return false;
            }

            // Reached only when every file was fetched, skipped or tolerated; the page change and
            // both timer stops run together on the UI thread.
            Invoke(new Action(() => {
                //最後画面遷移前に実行必要かどうかチェック
                TabChangeRequest(PageDirection.NowPageChanged);
                timer1.Stop();
                HeartBeat.Stop();
            }));

            return true;
        }
        /// <summary>
        /// ダウンロード対象がサーバーに存在するか確認する。
        /// </summary>
        private bool CalcDownloadFileSize(string fileName,string downloadURL,bool ignoreFileNotFound = false)
        {
            // WebRequest.Create sits outside the try, so a malformed or unsupported URL throws to
            // the caller.
            WebRequest req = WebRequest.Create(downloadURL);
            // HEAD asks for headers only, so existence is tested without transferring the body.
            req.Method = "HEAD";

            try
            {
                using (WebResponse res = req.GetResponse())
                {
                    // A successful response counts as activity for the watchdog.
                    NoDownloadCount = 0;
                }
            }
            catch (WebException ex)
            {
                // Only a ProtocolError carries an HTTP response; other statuses, such as a timeout
                // or a name failure, skip this block and fall through to return true.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    // Only 404 decides the result here; other HTTP errors close the response and
                    // also return true.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (!ignoreFileNotFound)
                        {
                            StringBuilder failedReason = new StringBuilder();
                            failedReason.AppendLine(ex.Message);
                            failedReason.AppendLine("・" + fileName);
                            AppInformation.InstallFailedMessage = failedReason.ToString();
                            LogWriter.WriteLine(LogType.Error, ex.Message);
                            LogWriter.WriteLine(LogType.Error, ex.StackTrace);

                            if(response != null)
                            {
                                LogWriter.WriteLine(LogType.Error, "StatusCode:" + response.StatusCode.ToString());
                                LogWriter.WriteLine(LogType.Error, "StatusDescription:" + response.StatusDescription);
                            }
                        }

                        // Closed on both branches so the underlying connection is released.
                        response.Close();

                        if ( ignoreFileNotFound == true )
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                        
                    }
                    // 404以外はDownloadしようとしてるので、エラー
                    response.Close();
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Error, e.Message);
                LogWriter.WriteLine(LogType.Error, e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Streams one file through Source.Downloader while its progress events feed the watchdog
        /// and the size label. Returns true on completion, ignoreFileNotFound on a 404, and false
        /// on any other error, setting InstallFailedMessage for each false result.
        /// </summary>
        private async Task<bool> Download(string fileName, string downloadURL, string dstFilePath, CancellationToken token, bool ignoreFileNotFound = false)
        {
            //WebConnectでDownloadとチェック同時にやってしまう。
            //ファイルが別方法でダウンロードしたファイルでなければ、そのままダウンロードを継続できる。
            try
            {
                // Restarted here as well, since ProcessDownload pauses HeartBeat around its local
                // checks.
                Invoke(new Action(() => HeartBeat.Start()));
                Source.Downloader downloader = new Source.Downloader();
                // Each progress report resets the stall counter, so a slow but moving download
                // does not time out.
                downloader.DownloadedSizeChange += (current, size) => {
                    NoDownloadCount = 0;
                    // current is added to bytesReceive, which holds the total of the previous
                    // files, so the label shows overall progress. Example: 5120 bytes before plus
                    // 2048 now shows 7.
                    long bytes = bytesReceive + current;

                    Invoke(new Action(() =>
                    {
                        // Errors while setting the label are swallowed so that progress reporting
                        // cannot end the download.
                        try{ label_downloadSize2.Text = (bytes / 1024).ToString("#,0") + label_downloadSizeUnit.Text; }
                        catch (Exception){ }
                    })); 
                };
                downloader.DownloadComplete += (max) =>
                {
                    // bytesReceive grows only on completion, so a file that fails midway adds
                    // nothing to the total.
                    bytesReceive += max;
                };
                await downloader.DownloadFileAsync(downloadURL, dstFilePath, token);
                return true;
            }
            catch (WebException ex)
            {
                // Stopped on failure so the watchdog does not time out again while the caller
                // moves to the failure page.
                Invoke(new Action(() => HeartBeat.Stop()));
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        // Removes the partial file left by the failed request, so a later run does
                        // not find it on disk.
                        if (File.Exists(dstFilePath))
                        {
                            File.Delete(dstFilePath);
                        }

                        if (!ignoreFileNotFound)
                        {
                            StringBuilder failedReason = new StringBuilder();
                            failedReason.AppendLine(ex.Message);
                            failedReason.AppendLine("・" + downloadURL);
                            AppInformation.InstallFailedMessage = failedReason.ToString();
                            LogWriter.WriteLine("HResult:");
                            LogWriter.WriteLine(LogType.Error, ex.HResult.ToString());
                            LogWriter.WriteLine("Message:");
                            LogWriter.WriteLine(LogType.Error, ex.Message);
                            if (ex.InnerException != null)
                            {
                                LogWriter.WriteLine("InnerException.Message:");
                                LogWriter.WriteLine(LogType.Error, ex.InnerException.Message);
                            }
                            LogWriter.WriteLine("Status:");
                            LogWriter.WriteLine(LogType.Error, ex.Status.ToString());
                            LogWriter.WriteLine("StackTrace:");
                            LogWriter.WriteLine(LogType.Error, ex.StackTrace);
                            LogWriter.WriteLine("Source:");
                            LogWriter.WriteLine(LogType.Error, ex.Source);
                            if (response != null)
                            {
                                LogWriter.WriteLine(LogType.Error, "StatusCode:" + response.StatusCode.ToString());
                                LogWriter.WriteLine(LogType.Error, "StatusDescription:" + response.StatusDescription);
                            }
                        }
                        // Support files pass true and continue after a 404; program files pass
                        // false and fail.
                        return ignoreFileNotFound;
                    }
                    else
                    {
                        StringBuilder failedReason = new StringBuilder();
                        failedReason.AppendLine(ex.Message);
                        failedReason.AppendLine("・" + downloadURL);
                        AppInformation.InstallFailedMessage = failedReason.ToString();
                        LogWriter.WriteLine("HResult:");
                        LogWriter.WriteLine(LogType.Error, ex.HResult.ToString());
                        LogWriter.WriteLine("Message:");
                        LogWriter.WriteLine(LogType.Error, ex.Message);
                        if (ex.InnerException != null)
                        {
                            LogWriter.WriteLine("InnerException.Message:");
                            LogWriter.WriteLine(LogType.Error, ex.InnerException.Message);
                        }
                        LogWriter.WriteLine("Status:");
                        LogWriter.WriteLine(LogType.Error, ex.Status.ToString());
                        LogWriter.WriteLine("StackTrace:");
                        LogWriter.WriteLine(LogType.Error, ex.StackTrace);
                        LogWriter.WriteLine("Source:");
                        LogWriter.WriteLine(LogType.Error, ex.Source);
                        if (response != null)
                        {
                            LogWriter.WriteLine(LogType.Error, "StatusCode:" + response.StatusCode.ToString());
                            LogWriter.WriteLine(LogType.Error, "StatusDescription:" + response.StatusDescription);
                        }
                        return false;
                    }
                }

                // Non-HTTP web failures, such as connection errors, name the file rather than the
                // URL in the failure message.
                StringBuilder failedReason2 = new StringBuilder();
                failedReason2.AppendLine(ex.Message);
                failedReason2.AppendLine("・" + fileName);
                AppInformation.InstallFailedMessage = failedReason2.ToString();

                LogWriter.WriteLine("HResult:");
                LogWriter.WriteLine(LogType.Error, ex.HResult.ToString());
                LogWriter.WriteLine("Message:");
                LogWriter.WriteLine(LogType.Error, ex.Message);
                if (ex.InnerException != null)
                {
                    LogWriter.WriteLine("InnerException.Message:");
                    LogWriter.WriteLine(LogType.Error, ex.InnerException.Message);
                }
                LogWriter.WriteLine("Status:");
                LogWriter.WriteLine(LogType.Error, ex.Status.ToString());
                LogWriter.WriteLine("StackTrace:");
                LogWriter.WriteLine(LogType.Error, ex.StackTrace);
                LogWriter.WriteLine("Source:");
                LogWriter.WriteLine(LogType.Error, ex.Source);

                // Response is null when no server reply arrived, so it is checked before its
                // status is logged.
                HttpWebResponse response2 = (HttpWebResponse)ex.Response;
                if (response2 != null)
                {
                    LogWriter.WriteLine(LogType.Error, "StatusCode:" + response2.StatusCode.ToString());
                    LogWriter.WriteLine(LogType.Error, "StatusDescription:" + response2.StatusDescription);
                }
                return false;
            }
            catch (Exception ex)
            {
                // Catches all non-web exceptions from Downloader or the file system and reports
                // them with the file name.
                Invoke(new Action(() => HeartBeat.Stop()));
                StringBuilder failedReason = new StringBuilder();
                failedReason.AppendLine(ex.Message);
                failedReason.AppendLine("・" + fileName);
                AppInformation.InstallFailedMessage = failedReason.ToString();

                LogWriter.WriteLine("HResult:");
                LogWriter.WriteLine(LogType.Error, ex.HResult.ToString());
                LogWriter.WriteLine("Message:");
                LogWriter.WriteLine(LogType.Error, ex.Message);
                if (ex.InnerException != null)
                {
                    LogWriter.WriteLine("InnerException.Message:");
                    LogWriter.WriteLine(LogType.Error, ex.InnerException.Message);
                }
                LogWriter.WriteLine("StackTrace:");
                LogWriter.WriteLine(LogType.Error, ex.StackTrace);
                LogWriter.WriteLine("Source:");
                LogWriter.WriteLine(LogType.Error, ex.Source);

                return false;
            }
        }
        /// <summary>
        /// 定期的にダウンロードの状態を監視する
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Runs every 10 ms on the UI thread. Rows above progressIndex get the check image, and
            // the row at progressIndex shows the GIF, whose frame UpdateFrames advances. Example:
            // progressIndex 2 marks rows 0 and 1 and animates row 2.
            Invoke(new Action(() =>
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    dataGridView1.Invalidate();
                    for (int i = 0; i < progressIndex; i++)
                    {
                        dataGridView1.Rows[i].Cells[0].Value = Resources.check;
                    }
                    ImageAnimator.UpdateFrames(animatedImage);
                    // Once progressIndex reaches the row count, all rows show checks and no GIF is
                    // placed.
                    if(progressIndex < dataGridView1.Rows.Count)
                    {
                        dataGridView1.Rows[progressIndex].Cells[0].Value = animatedImage;
                    }
                    dataGridView1.Update();
                }
            }));
        }

        /// <summary>  
        /// SHA1ファイルハッシュ値を検査する 
        /// </summary>  
        /// <param name="fileName">チェックするファイル名</param>  
        /// <returns>bool</returns>  
        private bool IsNecessaryDownload(string fileName)
        {
            // Without a hash table, every existing file is downloaded again.
            if (hashValue == null || hashValue.Count == 0)
            {
                return true;
            }

            try
            {
                // Backslashes make the local path comparable with the keys read from
                // hashValue.csv.
                fileName = fileName.Replace("/", "\\");
                foreach (var revData in hashValue)
                {
                    // Uses substring matching: the first key contained in the full path decides,
                    // and a path with no matching key falls through to true.
                    if (fileName.Contains(revData.Key))
                    {
                        string sha1 = revData.Value;
                        // Returns false, meaning keep the file, only when CheckSum matches the
                        // stored SHA1.
                        return Source.WebClient.CheckSum(fileName, sha1) ? false : true;
                    }
                }
            }
            catch
            {
            }
            // An error during the check and a path with no matching key both mean download.
            return true;
        }

        private void updateProgress(long nowDownloadSize)
        {
            // Adds a size not yet counted to bytesReceive for display only; the caller updates
            // bytesReceive itself.
            long nowDownloadBytes = bytesReceive + nowDownloadSize;
            // Integer division by 1024 truncates to whole kilobytes, and "#,0" adds group
            // separators. Example: 1,536,000 bytes shows 1,500 followed by the unit label's text.
            Invoke(new Action(() => { label_downloadSize2.Text = (nowDownloadBytes / 1024).ToString("#,0") + label_downloadSizeUnit.Text; }));
        }

        /// <summary>
        /// ハッシュ値ダウンロード
        /// </summary>
        private bool DownloadHashValue()
        {
            // The table is first saved to the install temp directory, then parsed line by line as
            // path,hash.
            string revTmpPath = Path.Combine(AppInformation.InstallTempDirectory, @"hashValue.csv");
            WebConnectType type = WebConnectType.Production;
            string downloadUrl = Settings.Default[EnumStringAttribute.GetLabel(type)].ToString();
            downloadUrl = Path.Combine(downloadUrl, @"hashValue.csv");
            try
            {
                Source.Downloader downloader = new Source.Downloader();
                // If DownloadFile returns false, hashValue stays empty and true is still returned,
                // so every file is downloaded and no support files are selected.
                if (downloader.DownloadFile(downloadUrl, revTmpPath))
                {
                    using (StreamReader sr = new StreamReader(revTmpPath))
                    {
                        while (!sr.EndOfStream)
                        {
                            // Only the first two comma-separated fields are used, after stripping
                            // double quotes; extra fields are ignored.
                            string[] items = sr.ReadLine().Split(',');
                            // 「パス,ハッシュ値」でない行（空行など）は飛ばす
                            if (items.Length < 2)
                            {
                                continue;
                            }
                            // CSVの各データ（前後のダブルクォーテーションを除去して格納する）
                            items[0] = items[0].Replace("\"", string.Empty);
                            items[1] = items[1].Replace("\"", string.Empty);
                            // Indexer assignment lets a repeated path overwrite the earlier hash
                            // instead of throwing.
                            hashValue[items[0]] = items[1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // ハッシュ一覧がないとコンテンツを決められないので、失敗画面に遷移
                AppInformation.InstallFailedMessage = ex.Message;
                // Any exception, including a read error, ends on the failure page before any HEAD
                // request is sent.
                LogWriter.WriteLine(LogType.Error, ex.Message);
                Invoke(new Action(() => HeartBeat.Stop()));
                TabChangeRequest(3);
                timer1.Stop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// ダウンロード終了時のコールバック
        /// ダウンロードが止まったらダウンロードをキャンセルし、失敗画面に遷移させる。
        /// </summary>
        private void HeartBeat_Tick(object sender, EventArgs e)
        {
            // Each tick marks one interval with no reported progress; activity elsewhere sets the
            // count back to 0.
            NoDownloadCount++;

            // 1回ならログを吐かないように、すこし遅らせる
            if (NoDownloadCount > 1)
            {
                // Logs from the second tick on, counting ticks past the first. Example: a count of
                // 5 logs 4/12.
                LogWriter.WriteLine(LogType.Debug, "NoDownloadCount : {0}/{1}", NoDownloadCount - 1, MAXTIMEOUTCOUNT);
            }

            // Example: the thirteenth tick in a row gives 13 > 12 and cancels, about 39 seconds
            // after the last progress.
            if (NoDownloadCount > MAXTIMEOUTCOUNT)
            {
                // ハートビートで決める
                downloadCancel.Cancel();

                // Unlike the other failure paths here, this one also marks InstallState as Failed.
                AppInformation.InstallFailedMessage = "Download timed out.";
                AppInformation.InstallState = InstallState.Failed;
                LogWriter.WriteLine(LogType.Error, "Download timed out.");
                //失敗画面に遷移
                Invoke(new Action(() => {
                    HeartBeat.Stop();
                    TabChangeRequest(3);
                }));
            }
        }

        /// <summary>
        /// Left empty; completion and failure are handled inside the download methods themselves.
        /// </summary>
        private void bgDownloader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns timer1 and HeartBeat, so disposing it releases both timers.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

#region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。
        /// このメソッドの内容をコード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UCDownload));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.bgDownloader = new System.ComponentModel.BackgroundWorker();
            this.label_downloadSizeUnit = new System.Windows.Forms.Label();
            this.label_downloadSize = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label_downloadMessage = new System.Windows.Forms.Label();
            this.label_downloadSize2 = new System.Windows.Forms.Label();
            this.dataGridView1 = new ZenroTro.InsManager.GUI.UserControls.ExtendedDataGridView();
            this.ColumnStatus = new System.Windows.Forms.DataGridViewImageColumn();
            this.columNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnText = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnExecutePath = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnExecuteArgs = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.HeartBeat = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // bgDownloader
            // 
            this.bgDownloader.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgDownloader_DoWork);
            this.bgDownloader.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgDownloader_RunWorkerCompleted);
            // 
            // label_downloadSizeUnit
            // 
            resources.ApplyResources(this.label_downloadSizeUnit, "label_downloadSizeUnit");
            this.label_downloadSizeUnit.Name = "label_downloadSizeUnit";
            // 
            // label_downloadSize
            // 
            resources.ApplyResources(this.label_downloadSize, "label_downloadSize");
            this.label_downloadSize.Name = "label_downloadSize";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Step = 1;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            // 
            // label_downloadMessage
            // 
            resources.ApplyResources(this.label_downloadMessage, "label_downloadMessage");
            this.label_downloadMessage.Name = "label_downloadMessage";
            // 
            // label_downloadSize2
            // 
            resources.ApplyResources(this.label_downloadSize2, "label_downloadSize2");
            this.label_downloadSize2.Name = "label_downloadSize2";
            // 
            // dataGridView1
            // 
            resources.ApplyResources(this.dataGridView1, "dataGridView1");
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
            this.dataGridView1.TabStop = false;
            // 
            // ColumnStatus
            // 
            this.ColumnStatus.FillWeight = 13.38376F;
            resources.ApplyResources(this.ColumnStatus, "ColumnStatus");
            this.ColumnStatus.Name = "ColumnStatus";
            this.ColumnStatus.ReadOnly = true;
            this.ColumnStatus.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.ColumnStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // columNumber
            // 
            this.columNumber.FillWeight = 20F;
            resources.ApplyResources(this.columNumber, "columNumber");
            this.columNumber.Name = "columNumber";
            this.columNumber.ReadOnly = true;
            // 
            // ColumnText
            // 
            this.ColumnText.FillWeight = 233.3168F;
            resources.ApplyResources(this.ColumnText, "ColumnText");
            this.ColumnText.Name = "ColumnText";
            this.ColumnText.ReadOnly = true;
            // 
            // ColumnExecutePath
            // 
            resources.ApplyResources(this.ColumnExecutePath, "ColumnExecutePath");
            this.ColumnExecutePath.Name = "ColumnExecutePath";
            this.ColumnExecutePath.ReadOnly = true;
            // 
            // ColumnExecuteArgs
            // 
            resources.ApplyResources(this.ColumnExecuteArgs, "ColumnExecuteArgs");
            this.ColumnExecuteArgs.Name = "ColumnExecuteArgs";
            this.ColumnExecuteArgs.ReadOnly = true;
            // 
            // HeartBeat
            // 
            this.HeartBeat.Interval = 3000;
            this.HeartBeat.Tick += new System.EventHandler(this.HeartBeat_Tick);
            // 
            // UCDownload
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label_downloadSizeUnit);
            this.Controls.Add(this.label_downloadSize);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label_downloadMessage);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.label_downloadSize2);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.Name = "UCDownload";
            this.Load += new System.EventHandler(this.UCDownload_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

#endregion
        #region フィールド

        /// <summary>
        /// デザイナ変数
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// ダウンロードメッセージを表示させるダイアログ
        /// </summary>
        private ExtendedDataGridView dataGridView1;

        /// <summary>
        /// ダウンロードメッセージを表示させるラベル
        /// </summary>
        private System.Windows.Forms.Label label_downloadMessage;

        /// <summary>
        /// プログレスバー
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// アニメーション用のタイマー
        /// </summary>
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Its text is appended as the unit after the kilobyte counts shown in label_downloadSize2.
        /// </summary>
        private System.Windows.Forms.Label label_downloadSizeUnit;

        private System.Windows.Forms.Label label_downloadSize;

        /// <summary>
        /// Shows the running total in kilobytes, updated by updateProgress and the
        /// DownloadedSizeChange handler.
        /// </summary>
        private System.Windows.Forms.Label label_downloadSize2;

        /// <summary>
        /// Runs bgDownloader_DoWork off the UI thread; UI changes from there go through Invoke.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgDownloader;

        /// <summary>
        /// Per-row status image: a blank bitmap, then the animated GIF while current, then the
        /// check image.
        /// </summary>
        private System.Windows.Forms.DataGridViewImageColumn ColumnStatus;

        /// <summary>
        /// Holds the 1-based position filled in by UCDownload_Load.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn columNumber;

        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnText;

        /// <summary>
        /// The rows added in UCDownload_Load fill only the first three columns, so this column and
        /// the next stay empty.
        /// </summary>
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnExecutePath;

        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnExecuteArgs;

        /// <summary>
        /// Stall watchdog ticking every MAXTIMEOUTWAIT milliseconds and handled by HeartBeat_Tick.
        /// </summary>
        private System.Windows.Forms.Timer HeartBeat;
        #endregion
    }
}
