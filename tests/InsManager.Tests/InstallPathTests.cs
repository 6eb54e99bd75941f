/*
 * Drives the installer wizard through its less common routes and checks, once each run ends, the
 * pages it asked for, the install state, the logs and the registry. The routes are checklist
 * warnings and alerts, missing CAD hosts, a connection test through an authenticating proxy,
 * download failures and timeouts, installer failure and cancellation with rollback, uninstalling
 * an older edition first, and silent install. The constructor resets the machine for each test.
 * Tests start a dialog through the harness and register undo actions in the cleanup list, which
 * Dispose runs after disposing the dialog. InstallToTheMessagePage runs the shared route up to the
 * message page and records InstallState when the installation page is hidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenroTro.InsManager.GUI.UserControls;
using ZenroTro.InsManager.inCAD.Components;
using ZenroTro.InsManager.Source;
using ZenroTro.InsManager.Source.Checker;
using H = ZenroTro.InsManager.Tests.DialogHarness;

namespace ZenroTro.InsManager.Tests
{
    // The other ways an install goes, through InstallCommonDialog against tests/run.sh's stand-ins.
    public class InstallPathTests : IDisposable
    {
        /// <summary>
        /// Component names as they appear as keys in InstallDict and CompDict and inside log lines
        /// such as "Install Start " plus the name.
        /// </summary>
        const string Runtime = "ZenroTro Runtime", License = "ZenroTro License Service",
            App = "BraviTro Frames", Alpha = "Frames for AlphaCAD", Beta = "Frames for BetaCAD";
        /// <summary>
        /// Ends with a backslash so that appending "AlphaCAD" or "BetaCAD" gives the per-edition
        /// key whose Version value installers write and uninstallers remove.
        /// </summary>
        const string EditionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\BraviTro Frames\";
        /// <summary>
        /// Key probed by the checklist's REG rows; the first test seeds Version 5.2 here so the
        /// pattern 5.* matches.
        /// </summary>
        const string ScanGuardKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\ScanGuard\Engine";

        /// <summary>
        /// Two tests replace this mid-run; they dispose the earlier dialog themselves, since
        /// Dispose only reaches the current one.
        /// </summary>
        H dialog;
        readonly string installDir = Path.Combine(H.ScratchDir, "install", "BraviTro Frames");
        /// <summary>
        /// Run in list order by Dispose; StartTinyproxy inserts at index 0 so the proxy is stopped
        /// before the other actions run.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();

        /// <summary>
        /// Localized texts, so the assertions match the boxes and pages in whatever language the
        /// resources give.
        /// </summary>
        static string S(string name) => LangResourcesManager.GetString(name);
        static string Wmi => S("Err_WMIError");
        /// <summary>
        /// Reads the manager's log from the InstallLog folder under installDir; callers read it
        /// after the run has ended.
        /// </summary>
        string InstallLog => H.ManagerLog(Path.Combine(installDir, "InstallLog"));

        public InstallPathTests() => H.ResetMachine();

        public void Dispose()
        {
            // The finally makes the cleanup actions run even if disposing the dialog throws, so
            // moved server files and changed settings are put back for later tests.
            try { dialog?.Dispose(); }
            finally { cleanup.ForEach(a => a()); }
        }

        // A matching checklist row: None -> the warning page; Alert -> its box, then the message page.
        [Fact]
        public void CheckResultsShowTheWarningPageOrEndOnAnAlert()
        {
            // Both CAD hosts are present; only the scanner key of the first checklist row is
            // seeded, so the OtherScanner row has nothing to match.
            H.SeedCads();
            H.Seed("value", ScanGuardKey, "Version", "5.2");
            // The image named in the checklist row is looked up under this err folder, in its "en"
            // subfolder; the whole folder is deleted recursively at cleanup.
            string errDir = Path.Combine(H.ProgramDir, "ALBERIO", "err");
            cleanup.Add(() => Directory.Delete(errDir, true));
            // Arbitrary image bytes, compared byte for byte with the copy the manager makes.
            byte[] image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
            Directory.CreateDirectory(Path.Combine(errDir, "en"));
            File.WriteAllBytes(Path.Combine(errDir, "en", "scanguard.png"), image);
            const string Warning = "ScanGuard 5 is running. The installation may take longer.";
            // Row fields follow the header written by WriteChecklist: flag, category, product,
            // keyword (key, value name, pattern), image, English text; flag "0" is the one that
            // ends up as CheckFlag.None.
            dialog = H.StartWith(() => WriteChecklist(
                new[] { "0", "REG", "ScanGuard 5", ScanGuardKey + ",Version,5.*", "scanguard.png", Warning },
                new[] { "0", "REG", "OtherScanner", @"HKEY_LOCAL_MACHINE\SOFTWARE\OtherScanner,Version", "other.png", "Another scanner is running." }));

            // The WMI box comes first on each start here; Yes lets the system check go on.
            dialog.AnswerMessageBox(Wmi, DialogResult.Yes);
            dialog.WaitForPage(H.GatheringWarningWeb);

            // Only the row whose key and pattern matched is in CheckErrorList.
            var row = Assert.Single(AppInformation.CheckErrorList);
            Assert.Equal(new object[] { CheckFlag.None, "ScanGuard 5", "scanguard.png" }, new object[] { row.Flag, row.Product, row.ImagePath });
            string chklist = Path.Combine(H.LogDir, "chklist");
            string html = File.ReadAllText(Assert.Single(Directory.GetFiles(chklist, "*.html")));
            Assert.Contains("<h4>ScanGuard 5</h4>", html);
            Assert.Contains("<div>" + Warning + "</div>", html);
            // The page's image points at the copy in the chklist log folder, not at the err folder
            // it came from.
            Assert.Contains("<img src=\"file:///" + Path.Combine(chklist, "scanguard.png") + "\"", html);
            Assert.DoesNotContain("OtherScanner", html);
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(chklist, "scanguard.png")));
            // A None row leaves Next enabled, so the warning does not stop the wizard.
            Assert.True(dialog.NextEnabled);
            dialog.ClickNext();
            dialog.WaitForPage(H.InstallDirectory);

            // The same row as an Alert.
            dialog.Dispose();
            // ResetMachine wipes the seeded CAD hosts and scanner value too, so both are seeded
            // again.
            H.ResetMachine();
            H.SeedCads();
            H.Seed("value", ScanGuardKey, "Version", "5.2");
            const string Alert = "ScanGuard 5 is not supported. Uninstall it first.";
            // Flag "1" yields CheckFlag.Alert, as asserted below; this row has no image.
            dialog = H.StartWith(() => WriteChecklist(new[] { "1", "REG", "ScanGuard 5", ScanGuardKey + ",Version,5.*", "", Alert }));
            dialog.AnswerMessageBox(Wmi, DialogResult.Yes);

            // The alert's text is shown verbatim in a message box; OK on it leads to the message
            // page.
            Assert.Equal(Alert, dialog.AnswerMessageBox(Alert, DialogResult.OK));
            dialog.WaitForPage(H.Message);
            // The warning page is still requested before the message page replaces it.
            Assert.Equal(new[] { H.GatheringWarningWeb, H.Message }, dialog.PageRequests.ToArray());
            Assert.Equal(CheckFlag.Alert, Assert.Single(AppInformation.CheckErrorList).Flag);
            // chklist is the folder path from the first half; the new HTML holds no product
            // heading, so the alert row is not rendered there.
            Assert.DoesNotContain("<h4>", File.ReadAllText(Assert.Single(Directory.GetFiles(chklist, "*.html"))));
        }

        [Fact]
        public void MissingCadLeavesItsEditionOutOrEndsWithNothingToInstall()
        {
            // Only AlphaCAD is present, so BetaCAD's check fails.
            H.Seed("alphacad");
            dialog = H.Start();
            dialog.AnswerMessageBox(Wmi, DialogResult.Yes);

            string notBeta = string.Format(S("Mes_NotCADInstalled"), "BetaCAD");
            // The returned box text is the formatted message with a suffix after it, which this
            // assertion fixes exactly.
            Assert.Equal(notBeta + " V8L2", dialog.AnswerMessageBox(notBeta, DialogResult.OK));
            dialog.WaitForPage(H.InstallDirectory);
            // The BetaCAD edition is dropped from InstallDict; the application itself stays,
            // listed before its edition.
            Assert.Equal(new[] { App, Alpha }, AppInformation.InstallDict.Keys.ToArray());
            dialog.ChooseFolder(installDir);
            dialog.ConnectWithoutProxy();
            dialog.DownloadAndInstall();
            Assert.Equal(InstallState.Successfull, AppInformation.InstallState);
            // Clears the harness's registry cache so the values the installer processes wrote are
            // read fresh.
            H.ClearRegistryCache();
            Assert.Equal("1.2.0.0", Registry.GetValue(EditionKey + "AlphaCAD", "Version", null));
            Assert.Null(Registry.GetValue(EditionKey + "BetaCAD", "Version", null));
            // No BetaCAD setup log means its installer never ran.
            Assert.False(File.Exists(Path.Combine(installDir, "InstallLog", "Frames_BetaCAD_setup.log")));

            // No CAD at all.
            dialog.Dispose();
            H.ResetMachine();
            dialog = H.Start();
            dialog.AnswerMessageBox(Wmi, DialogResult.Yes);
            string notAlpha = string.Format(S("Mes_NotCADInstalled"), "AlphaCAD");
            // With no host at all, one box per edition appears, AlphaCAD first, each with its own
            // suffix.
            Assert.Equal(notAlpha + " 2023, 2024", dialog.AnswerMessageBox(notAlpha, DialogResult.OK));
            dialog.AnswerMessageBox(notBeta, DialogResult.OK);
            dialog.WaitForPage(H.Message);

            // Every InstallDict entry is null, which is what ends the run on the message page.
            Assert.DoesNotContain(AppInformation.InstallDict, kv => kv.Value != null);
            // The failure message is the text of the last box shown, BetaCAD's.
            Assert.Equal(notBeta + " V8L2", dialog.FailureMessage);
            Assert.Equal(notBeta + " V8L2", dialog.MessagePageText);
            // WMI, AlphaCAD and BetaCAD boxes: three in all.
            Assert.Equal(3, dialog.MessageBoxes.Count); // no Err_AllInstalled
        }

        [Fact]
        public void ConnectionTestThroughAProxyAsksForCredentialsAndTheyReachTheProduct()
        {
            // The download URL setting is changed below; its old value is restored through
            // cleanup.
            var settings = Properties.Settings.Default;
            object url = settings["DownLoadURL_GRM"];
            cleanup.Add(() => settings["DownLoadURL_GRM"] = url);
            // A loopback URL would bypass the proxy: the host name, as tinyproxy's resolver gives it.
            string host = Dns.GetHostName(), target = "http://" + host + ":8080/";
            // getent resolves the host name to IPv4 the way the system resolver does; the address
            // is the first space-separated field of its output.
            string address = H.Run("getent", new[] { "ahostsv4", host }).Split(' ')[0];
            // On a non-loopback address a python http.server serves ServerDir on port 8081 bound
            // to it, and the target moves there; otherwise the target stays on port 8080.
            if (!IPAddress.IsLoopback(IPAddress.Parse(address)))
            {
                var server = StartProcess("python3", "-m http.server 8081 --bind " + address, H.ServerDir);
                cleanup.Add(() => Stop(server));
                target = "http://" + host + ":8081/";
                // Gives the server a second to start listening before anything requests from it.
                System.Threading.Thread.Sleep(1000);
            }
            settings["DownLoadURL_GRM"] = target;
            // Fails early with the URL in the message if WebProxy would skip the proxy for this
            // target.
            Assert.False(new WebProxy("127.0.0.1", 8888).IsBypassed(new Uri(target)), target + " would bypass the proxy");
            // The proxy requires basic authentication as user/secret, so a request without
            // credentials gets a 407.
            string proxyLog = StartTinyproxy(8888, "user", "secret");
            H.SeedCads();
            dialog = H.Start();
            dialog.RunSystemCheck();
            dialog.ChooseFolder(installDir);
            dialog.GoToProxyPage();
            var page = dialog.Page(H.Proxy);
            // The checklist is deleted so that its presence later proves the connection test
            // downloaded it through the proxy.
            string checklist = Path.Combine(H.TempDir, "ALBERIO", "chklist.txt");
            File.Delete(checklist);

            // Address without a port.
            dialog.SetChecked(page, "chk_setProxy", true);
            dialog.Type(page, "text_address", "127.0.0.1");
            dialog.Type(page, "text_port", "");
            dialog.ClickButton(page, "button1");
            dialog.AnswerMessageBox(S("Err_Empty_PortNumber"), DialogResult.OK);
            Assert.False(dialog.NextEnabled);
            Assert.False(File.Exists(checklist));
            // The proxy logs "Connect (file descriptor" for each accepted connection; its absence
            // shows none was made.
            Assert.DoesNotContain("Connect (file descriptor", File.ReadAllText(proxyLog));

            // The proxy answers 407: Cancel in UserAuthDialog.
            dialog.Type(page, "text_port", "8888");
            dialog.ClickButton(page, "button1");
            var auth = dialog.WaitForForm("UserAuthDialog");
            dialog.ClickButton(auth, "buttonCancel");
            dialog.AnswerMessageBox(S("Mes_NotConnectInternet"), DialogResult.OK);
            Assert.False(dialog.NextEnabled);
            Assert.False(File.Exists(checklist));
            // "Request (file descriptor" shows the first attempt did reach the proxy.
            Assert.Contains("Request (file descriptor", File.ReadAllText(proxyLog));

            // Again, with the credentials typed in UserAuthDialog.
            dialog.ClickButton(page, "button1");
            // Waits for a visible UserAuthDialog other than the one already cancelled.
            Form auth2 = null;
            dialog.WaitUntil(() => (auth2 = H.OpenForms("UserAuthDialog").FirstOrDefault(f => f != auth && f.Visible)) != null,
                TimeSpan.FromSeconds(30), "a new UserAuthDialog", allowBoxes: true);
            dialog.Type(auth2, "text_username", "user");
            dialog.Type(auth2, "text_password", "secret");
            dialog.ClickButton(auth2, "buttonOK");
            dialog.AnswerMessageBox(S("Mes_ConnectionTestSuccess"), DialogResult.OK);
            dialog.WaitUntil(() => dialog.NextEnabled, TimeSpan.FromSeconds(30), "Next after the connection test");

            // The credentials typed in the dialog are kept in AppInformation alongside the address
            // and port.
            Assert.True(File.Exists(checklist));
            Assert.Equal(new[] { "127.0.0.1", "8888", "user", "secret" },
                new[] { AppInformation.ProxyAddress, AppInformation.ProxyPort, AppInformation.ProxyUserName, AppInformation.ProxyPassword });
            string log = File.ReadAllText(proxyLog);
            // The proxy log shows the absolute URL requested and the connection it opened to the
            // host name.
            Assert.Contains("GET " + target + "ALBERIO/chklist.txt", log);
            Assert.Contains("Established connection to host \"" + host + "\"", log);

            dialog.DownloadAndInstall();
            // Install downloads go through the same proxy.
            Assert.Contains("GET " + target + "Components/License/setup.exe", File.ReadAllText(proxyLog));
            // A byte order mark is trimmed from each line's start before comparing.
            var config = File.ReadAllLines(Path.Combine(installDir, "Frames", "ModelNumberConfig.csv")).Select(l => l.TrimStart('\uFEFF')).ToList();
            // Five proxy lines come before the file's own content; the ID and password are
            // encrypted with the writer's private Encrypt, called by reflection in Encrypt below.
            Assert.Equal(new[] { "UseProxySetting,1", "ProxyServer,127.0.0.1", "ProxyPort,8888", "ProxyID," + Encrypt("user"), "ProxyPassword," + Encrypt("secret") },
                config.GetRange(0, 5));
            Assert.Equal(new[] { "Key,Value", "ModelNumber,BTF-120" }, config.GetRange(5, 2));
        }

        [Fact]
        public void DownloadFailureEndsOnTheMessagePageNamingTheFile()
        {
            // With the license setup gone the server answers 404 for it.
            MoveAway(Path.Combine("Components", "License", "setup.exe"));
            InstallToTheMessagePage();

            Assert.Contains("404", dialog.FailureMessage);
            // The failure names the missing file by its relative backslash path after a bullet.
            Assert.Contains(@"・Components\License\setup.exe", dialog.FailureMessage);
            Assert.Contains(@"・Components\License\setup.exe", dialog.MessagePageText);
            // The route never reaches the installation page, so InstallState is still None.
            Assert.Equal(new[] { H.InstallDirectory, H.Download, H.Message }, dialog.PageRequests.ToArray()); // no installation page
            Assert.Equal(InstallState.None, AppInformation.InstallState); // the installation never started
            // HeartBeat is a private timer on the download page, read through reflection inside
            // Read; it must be stopped once the download has failed.
            Assert.False(dialog.Read(() => ((System.Windows.Forms.Timer)H.GetField(dialog.Page(H.Download), "HeartBeat")).Enabled));
        }

        // The server answers after the heartbeat's limit (39 s): the download is cancelled before that.
        [Fact]
        public void SlowDownloadIsCancelledWhenTheHeartbeatGivesUp()
        {
            // The URL setting points at SlowServer, which holds back the runtime setup for 50 s;
            // the old URL is put back at cleanup.
            string url = Properties.Settings.Default.DownLoadURL_GRM;
            Properties.Settings.Default["DownLoadURL_GRM"] = SlowServer.Url;
            cleanup.Add(() => Properties.Settings.Default["DownLoadURL_GRM"] = url);
            var server = new SlowServer("Components/Runtime/setup.exe", TimeSpan.FromSeconds(50));
            cleanup.Add(server.Dispose);

            InstallToTheMessagePage();
            // Waits up to 40 s for the log to record the time-out, just past the heartbeat's 39 s
            // limit.
            dialog.WaitUntil(() => ReadLog(H.LogDir).Contains("Download time out : " + SlowServer.Url), TimeSpan.FromSeconds(40), "the download's end");

            Assert.Contains("Download timed out.", ReadLog(H.LogDir));
            // One request only: the download is not retried after the time-out.
            Assert.Equal(1, server.Requests);
            Assert.DoesNotContain(H.Installation, dialog.PageRequests);
        }

        [Fact]
        public void MissingHashListEndsOnTheMessagePage()
        {
            // Without the hash list the download stage cannot proceed and ends on the message
            // page.
            MoveAway("hashValue.csv");
            InstallToTheMessagePage();

            Assert.Contains("hashValue.csv", dialog.FailureMessage);
            Assert.Equal(new[] { H.InstallDirectory, H.Download, H.Message }, dialog.PageRequests.ToArray());
        }

        [Fact]
        public void InstallationFailureRollsBackAndShowsTheCommandLine()
        {
            // The extra argument, added after the system check, makes BetaCAD's installer exit
            // with code 3; the state recorded when the installation page is hidden is Failed.
            Assert.Equal(InstallState.Failed, InstallToTheMessagePage(() => AppInformation.InstallDict[Beta].Arguments += " /exitcode=3"));

            string message = dialog.FailureMessage;
            // The message starts with the failing component's name on a line of its own; carriage
            // returns are removed before comparing.
            Assert.StartsWith(Beta + "\n", message.Replace("\r", ""));
            Assert.Matches(@"command line : \S*Frames.BetaCAD.setup\.exe .*REGKEY=.*BetaCAD.* /exitcode=3", message);
            Assert.Contains("exit code : 3", message);
            Assert.Equal(message.Replace("\r", ""), dialog.MessagePageText.Replace("\r", ""));
            string log = InstallLog;
            // Log positions: the rollback must start after the failure is logged.
            int failed = log.IndexOf("Install failed."), rollback = log.IndexOf("Start rollback.");
            Assert.True(failed > 0 && rollback > failed, "rollback after the failure");
            // Rollback runs the uninstaller for both editions, BetaCAD included, each with its own
            // registry key.
            Assert.Contains(@"commandline : ALBERIO\Uninstall\FramesSetup.exe /uninstall /quiet REGKEY=""" + EditionKey + @"AlphaCAD"" REGNAME=Version", log);
            Assert.Contains(@"commandline : ALBERIO\Uninstall\FramesSetup.exe /uninstall /quiet REGKEY=""" + EditionKey + @"BetaCAD"" REGNAME=Version", log);
            // Two successful exits after the rollback starts: one per uninstaller.
            Assert.Equal(2, H.CountOf(log.Substring(rollback), "Exit code = 0"));
            Assert.Contains("Rollback finish.", log);
            // AlphaCAD had installed before the failure; its uninstaller took it away.
            Assert.Contains("registry written: " + EditionKey + "AlphaCAD Version = 1.2.0.0",
                File.ReadAllText(Path.Combine(installDir, "InstallLog", "Frames_AlphaCAD_setup.log")));
            // The value AlphaCAD's installer wrote is gone after the rollback.
            H.ClearRegistryCache();
            Assert.Null(Registry.GetValue(EditionKey + "AlphaCAD", "Version", null));
        }

        [Fact]
        public void ContentThatDoesNotUnzipRollsBack()
        {
            // MoveAway returns the served path; writing text there makes the server hand out a
            // file that is not a zip, and cleanup deletes it before restoring the original.
            File.WriteAllText(MoveAway(Path.Combine("Contents", "Frames", "Res", "COMMON", "frames_common.zip")), "not a zip");

            Assert.Equal(InstallState.Failed, InstallToTheMessagePage());
            Assert.StartsWith("Failed to copy the content file.", dialog.FailureMessage);
            Assert.Contains("Start rollback.", InstallLog);
        }

        [Fact]
        public void CancelDuringTheInstallationRollsBack()
        {
            H.SeedCads();
            dialog = H.Start();
            dialog.RunSystemCheck();
            // Makes the first step sleep 8 s so that Cancel lands while it runs.
            AppInformation.CompDict[Runtime].Arguments += " /sleep=8000"; // the first step
            dialog.ChooseFolder(installDir);
            dialog.ConnectWithoutProxy();
            dialog.ClickNext();
            dialog.WaitForPage(H.Installation, TimeSpan.FromMinutes(2));
            // Cancel is clicked only once the log shows the first step has started.
            dialog.WaitUntil(() => ReadLog(H.LogDir).Contains("Install Start " + Runtime), TimeSpan.FromSeconds(30), "the first step");

            dialog.ClickCancel();
            Assert.Equal(S("Cnf_CancelInstall"), dialog.AnswerMessageBox(S("Cnf_CancelInstall"), DialogResult.Yes));
            dialog.WaitForPage(H.Message, TimeSpan.FromMinutes(2));
            // CancelFinish is awaited separately, since the state may be set after the message
            // page shows.
            dialog.WaitUntil(() => AppInformation.InstallState == InstallState.CancelFinish, TimeSpan.FromSeconds(30), "CancelFinish");

            Assert.Equal(S("Txt_Cancel"), dialog.FailureMessage);
            Assert.Equal(S("Txt_Cancel"), dialog.MessagePageText);
            string log = InstallLog;
            // Order in the log: cancel is logged while the step runs, the step still ends with
            // return code 0, then the rollback starts.
            int start = log.IndexOf("Install Start " + Runtime), cancelled = log.IndexOf("User cancelled"),
                ended = log.IndexOf("Return Code = 0", start), rollback = log.IndexOf("Start rollback.");
            Assert.True(start >= 0 && start < cancelled && cancelled < ended && ended < rollback, "start < cancel < step's end < rollback");
            // The License step after it never starts.
            Assert.DoesNotContain("Install Start " + License, log);
            Assert.Equal(2, H.CountOf(log.Substring(rollback), "Exit code = 0"));
            Assert.Contains("Rollback finish.", log);
            H.ClearRegistryCache();
            // The runtime's InstallPath value reads as shown after the rollback.
            Assert.Equal(@"C:\Program Files\ZenroTro\Runtime", Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\Runtime", "InstallPath", null));
        }

        // An edition at 1.1.0.0 (below 1.2.0.0, not below 1.1): its uninstaller runs first.
        [Fact]
        public void OldVersionIsUninstalledFirst()
        {
            H.SeedCads();
            H.Seed("old-alphacad", "1.1.0.0");
            dialog = H.Start();
            dialog.RunSystemCheck();

            // One uninstall entry, keyed by the application name, runs the edition's uninstaller
            // quietly with its registry key and a log option; the edition stays in InstallDict to
            // be installed again.
            var uninstall = Assert.Single(AppInformation.UninstallProcessDict);
            Assert.Equal(App, uninstall.Key);
            Assert.Equal(@"ALBERIO\Uninstall\FramesSetup.exe", uninstall.Value.FileName);
            Assert.StartsWith(@"/uninstall /quiet REGKEY=""" + EditionKey + @"AlphaCAD"" REGNAME=Version /l*v ", uninstall.Value.Arguments);
            Assert.Contains(Alpha, AppInformation.InstallDict.Keys);
            Assert.Contains("Check BraviTro Frames Frames for AlphaCAD --- Need Uninstall", H.ManagerLog());
            dialog.ChooseFolder(installDir);
            dialog.ConnectWithoutProxy();
            dialog.ClickNext();
            dialog.WaitForPage(H.Installation, TimeSpan.FromMinutes(2));
            // The first grid row's third cell on the installation page names the uninstall step,
            // so it is listed before the installers.
            string firstRow = dialog.Read(() => ((DataGridView)H.FindControl(dialog.Page(H.Installation), "dataGridView1")).Rows[0].Cells[2].Value as string);
            Assert.Equal(string.Format(S("Txt_Uninstall"), App), firstRow);
            dialog.WaitForPage(H.Finish, TimeSpan.FromMinutes(5));

            string log = InstallLog;
            int uninstalled = log.IndexOf("Uninstall Start " + App), installed = log.IndexOf("Install Start ");
            Assert.True(uninstalled >= 0 && uninstalled < installed, "the uninstaller runs before the installers");
            int commandLine = log.IndexOf(@" --CommandLine : ALBERIO\Uninstall\FramesSetup.exe /uninstall /quiet REGKEY=""" + EditionKey + "AlphaCAD");
            Assert.True(uninstalled < commandLine && commandLine < installed, "the uninstaller's command line");
            // A single unins*.log in InstallLog shows the uninstaller removed the old Version
            // value.
            string unins = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(installDir, "InstallLog"), "unins*.log")));
            Assert.Contains("registry removed: " + EditionKey + "AlphaCAD Version", unins);
            Assert.Equal(InstallState.Successfull, AppInformation.InstallState);
            H.ClearRegistryCache();
            Assert.Equal("1.2.0.0", Registry.GetValue(EditionKey + "AlphaCAD", "Version", null));
        }

        // With the package in the temp folder.
        [Fact]
        public void SilentInstallRunsHiddenAndClosesItself()
        {
            // Copies each file named in the first column of hashValue.csv (quotes trimmed,
            // backslashes turned into slashes), plus the list itself, into TempDir, so the silent
            // run finds the package there without downloading.
            foreach (string rel in File.ReadAllLines(Path.Combine(H.ServerDir, "hashValue.csv")).Select(l => l.Split(',')[0].Trim('"').Replace('\\', '/')).Concat(new[] { "hashValue.csv" }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(H.TempDir, rel)));
                File.Copy(Path.Combine(H.ServerDir, rel), Path.Combine(H.TempDir, rel), true);
            }
            H.SeedCads();
            // /qn runs without the wizard, with the install folder and language given on the
            // command line.
            dialog = H.Start("/qn", "/installdir=" + installDir, "/lang=en");
            dialog.Answer(Wmi, DialogResult.Yes); // Mono only: WMI is missing

            // The dialog closes itself when done; the test waits for that.
            dialog.WaitForExit(TimeSpan.FromMinutes(5));

            Assert.True(AppInformation.SilentInstall);
            Assert.False(dialog.WasShown);
            Assert.False(dialog.Dialog.Visible);
            // Only the installation and finish pages are requested; none of the wizard's input
            // pages.
            Assert.Equal(new[] { H.Installation, H.Finish }, dialog.PageRequests.ToArray());
            Assert.Equal(InstallState.Successfull, AppInformation.InstallState);
            Assert.Equal(installDir, AppInformation.SelectInstallDirectory);
            H.ClearRegistryCache();
            Assert.Equal(new object[] { "1.2.0.0", "1.2.0.0", "GRM" }, new[] { Registry.GetValue(EditionKey + "AlphaCAD", "Version", null),
                Registry.GetValue(EditionKey + "BetaCAD", "Version", null), Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\LicenseService", "Channel", null) });
            // Content, help, per-edition files and the setup log all land under installDir.
            foreach (string file in new[] { "Frames/ModelNumberConfig.csv", "Frames/Help/en/readme.txt", "Frames/AlphaCAD/AlphaCAD.ini", "Frames/BetaCAD/BetaCAD.ini", "Frames/DBData_V1.2.0.txt", "InstallLog/Frames_setup.log" })
                Assert.True(File.Exists(Path.Combine(installDir, file)), file);
            Assert.Contains("--Install end", InstallLog);
            // The log has no download start, showing the package came from TempDir.
            Assert.DoesNotContain("Download start", InstallLog);
        }

        // Moves the server's file away for the test (put back after it); gives its path.
        string MoveAway(string relPath)
        {
            // The original is renamed with ".away"; cleanup deletes anything the test put at the
            // path, which File.Delete skips if absent, and renames the original back.
            string served = Path.Combine(H.ServerDir, relPath);
            File.Move(served, served + ".away");
            cleanup.Add(() => { File.Delete(served); File.Move(served + ".away", served); });
            return served;
        }

        // Gives the state as the installation page left.
        InstallState InstallToTheMessagePage(Action afterSystemCheck = null)
        {
            // Seeds both CAD hosts and takes the shared route: system check, the caller's change,
            // folder, no proxy, then Next.
            H.SeedCads();
            dialog = H.Start();
            dialog.RunSystemCheck();
            afterSystemCheck?.Invoke();
            dialog.ChooseFolder(installDir);
            dialog.ConnectWithoutProxy();
            var stateAtEnd = InstallState.None;
            // Records the state when the installation page is hidden; on routes that never show it
            // the result stays None.
            dialog.OnPageHidden(H.Installation, () => stateAtEnd = AppInformation.InstallState);
            dialog.ClickNext();
            dialog.WaitForPage(H.Message, TimeSpan.FromMinutes(5));
            return stateAtEnd;
        }

        // UTF-16LE with BOM, tabs, an image column.
        static void WriteChecklist(params string[][] rows)
        {
            // The header's last column, "lang:en", heads the text column; each row is joined with
            // tabs and ends in CRLF.
            var lines = new[] { new[] { "flag", "category", "product", "keyword", "image", "lang:en" } }.Concat(rows);
            File.WriteAllText(Path.Combine(H.TempDir, "ALBERIO", "chklist.txt"),
                string.Concat(lines.Select(r => string.Join("\t", r) + "\r\n")), new UnicodeEncoding(false, true));
        }

        // Stopped at Dispose; gives its log file.
        string StartTinyproxy(int port, string user, string password)
        {
            string dir = Path.Combine(H.ScratchDir, "tinyproxy");
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "tinyproxy.log"), conf = Path.Combine(dir, "tinyproxy.conf");
            bool root = Environment.UserName == "root";
            File.WriteAllText(conf, (root ? "User root\nGroup root\n" : "") + "Port " + port + "\nListen 127.0.0.1\nTimeout 60\nMaxClients 20\n" +
                "Allow 127.0.0.1\nBasicAuth " + user + " " + password + "\nLogFile \"" + log + "\"\nLogLevel Info\n");
            // -d keeps tinyproxy in the foreground so the process can be killed at cleanup.
            var proxy = StartProcess("tinyproxy", "-d -c '" + conf + "'", dir);
            cleanup.Insert(0, () => Stop(proxy));
            // Polls up to 100 times 100 ms (10 s) until the log shows the main loop started or the
            // process exits.
            for (int i = 0; i < 100 && !proxy.HasExited && !(File.Exists(log) && File.ReadAllText(log).Contains("Starting main loop")); i++)
                System.Threading.Thread.Sleep(100);
            // On an early exit the log so far goes into the failure message.
            Assert.False(proxy.HasExited, "tinyproxy did not start: " + (File.Exists(log) ? File.ReadAllText(log) : ""));
            return log;
        }

        /// <summary>
        /// UseShellExecute false starts the program directly in the given working directory.
        /// </summary>
        static Process StartProcess(string file, string args, string dir) =>
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir });

        static void Stop(Process p)
        {
            // Kills a running process and waits up to 5 s for it to end.
            if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
        }

        /// <summary>
        /// Calls the writer's private static Encrypt, so the expected lines match whatever it
        /// produces.
        /// </summary>
        static string Encrypt(string text) => (string)typeof(ProxySettingWriter).GetMethod("Encrypt", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { text });

        static string ReadLog(string folder)
        {
            // An IOException, such as a log not yet there, gives an empty string so polling
            // callers keep waiting.
            try { return H.ManagerLog(folder); }
            catch (IOException) { return ""; }
        }
    }
}
