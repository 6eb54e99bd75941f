using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZenroTro.InsManager.GUI.UserControls;
using ZenroTro.InsManager.inCAD.Exchange;
using ZenroTro.InsManager.Source;
using H = ZenroTro.InsManager.Tests.DialogHarness;

namespace ZenroTro.InsManager.Tests
{
    // The jobs of the normal install, through InstallCommonDialog against tests/run.sh's stand-ins.
    public class InstallJobTests : IDisposable
    {
        /// <summary>
        /// Display names the manager uses as keys of its planning dictionaries and in its log
        /// lines.
        /// </summary>
        const string Runtime = "ZenroTro Runtime", License = "ZenroTro License Service",
            Viewer = "Frames Viewer Engine", Database = "Frames Database Engine (x64)",
            App = "BraviTro Frames", Alpha = "Frames for AlphaCAD", Beta = "Frames for BetaCAD";
        /// <summary>
        /// Ends with a backslash so an edition name can be appended to form each edition's key.
        /// </summary>
        const string EditionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\BraviTro Frames\";

        H dialog;
        /// <summary>
        /// Under ScratchDir, which ResetMachine deletes before each test.
        /// </summary>
        readonly string installDir = Path.Combine(H.ScratchDir, "install", "BraviTro Frames");

        /// <summary>
        /// xUnit builds one instance per test, so this reset and seed runs before each test.
        /// </summary>
        public InstallJobTests()
        {
            H.ResetMachine();
            H.SeedCads();
        }

        public void Dispose() => dialog?.Dispose();

        [Fact]
        public void SystemCheckReadsRegistryAndPlansTheInstall()
        {
            // With the runtime's path already in the registry, only the other three components are
            // planned.
            H.Seed("value", @"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\Runtime", "InstallPath", @"C:\Program Files\ZenroTro\Runtime");
            dialog = H.Start();

            dialog.RunSystemCheck();

            Assert.Equal(new[] { License, Viewer, Database }, AppInformation.CompDict.Keys.ToArray());
            var license = AppInformation.CompDict[License];
            Assert.Equal(@"Components\License\setup.exe", license.FileName);
            Assert.Contains(@"REGKEY=""HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\LicenseService"" REGNAME=Channel REGVALUE=GRM", license.Arguments);
            // The components' working folder is the first three characters of TempDir.
            Assert.Equal("/d/", license.WorkingDirectory);

            // Compared after Distinct, so only which CADs were found and their order are checked.
            Assert.Equal(new[] { "alphacad", "betacad" }, AppInformation.InstalledCad.Distinct().ToArray());
            Assert.Equal(new[] { App, Alpha, Beta }, AppInformation.InstallDict.Keys.ToArray());
            Assert.Equal(@"Frames\setup.exe", AppInformation.InstallDict[App].FileName);
            Assert.Contains(@"INSTALLDIR=""%INSTALLDIR%\Frames"" /l*v", AppInformation.InstallDict[App].Arguments);
            Assert.Contains(@"REGKEY=""" + EditionKey + @"BetaCAD"" REGNAME=Version REGVALUE=1.2.0.0", AppInformation.InstallDict[Beta].Arguments);
            Assert.Equal(@"Contents\Frames\Res", AppInformation.SupportFile[App]);
            Assert.Equal(new[] { Alpha }, AppInformation.DbImport.Keys.ToArray());
            Assert.Empty(AppInformation.UninstallProcessDict);
            Assert.Empty(AppInformation.CheckErrorList);

            string log = H.ManagerLog();
            Assert.Contains("Check ZenroTro Runtime --- Installed", log);
            Assert.Contains("Check ZenroTro License Service --- No", log);
            Assert.Contains("Check AlphaCAD 2024 --- Installed", log);
            Assert.Contains("Check BetaCAD V8L2 --- Installed", log);
            Assert.Equal(H.InstallDirectory, dialog.CurrentIndex);
            // The system check asks only the WMI question; any other box would show up here.
            Assert.Single(dialog.MessageBoxes); // the WMI question only
        }

        [Fact]
        public void ComponentWithoutRegistryCheckIsPlannedAndAnAlEditionCheckFindsTheEdition()
        {
            H.Seed("old-alphacad", "1.1.0.0");
            // The hook runs after the config is read and before the message loop, so both edits
            // are in place before the check starts.
            dialog = H.StartWith(() =>
            {
                var config = AppInformation.ApplicationConfig;
                int i = config.ComponentList.FindIndex(c => c.Name == Runtime);
                var runtime = config.ComponentList[i];
                // Items are copied out, changed and written back, so the change reaches the list
                // even for value-type items.
                runtime.Reg = default(Config.RegKey);
                config.ComponentList[i] = runtime;
                var checks = config.InstallList.SelectMany(a => a.Exec).SelectMany(x => x.Editions).First(e => e.Name == Alpha).InstallCheck;
                var anyValue = checks[0];
                // The seeded older version is still found under this "AL" check, so Alpha drops
                // out of the plan while Beta stays.
                anyValue.Check = "AL";
                checks[0] = anyValue;
                config.RegKeyList();
            });

            dialog.RunSystemCheck();

            Assert.Contains(Runtime, AppInformation.CompDict.Keys);
            Assert.Equal(new[] { App, Beta }, AppInformation.InstallDict.Keys.ToArray());
            Assert.Empty(AppInformation.UninstallProcessDict);
            Assert.Contains("Check BraviTro Frames Frames for AlphaCAD --- Installed", H.ManagerLog());
        }

        [Fact]
        public void ChosenFolderReachesInstallDirAndTheReadyPageListsThePlan()
        {
            dialog = H.Start();
            dialog.RunSystemCheck();

            dialog.ChooseFolder(installDir);

            Assert.Equal(installDir, AppInformation.SelectInstallDirectory);
            Assert.Equal(installDir, Environment.GetEnvironmentVariable("INSTALLDIR"));
            string ready = dialog.Read(() => H.FindControl(dialog.Page(H.InstallReady), "textBox1").Text);
            // Lines may end in CRLF or LF and are trimmed, so each planned item must fill a whole
            // line of the ready page.
            var lines = ready.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.Trim()).ToList();
            foreach (string item in new[] { installDir, Runtime, License, Viewer, Database, App, Alpha, Beta })
                Assert.Contains(item, lines);
        }

        [Fact]
        public void ConnectionTestWithoutProxyDownloadsTheChecklistAndOpensNext()
        {
            dialog = H.Start();
            dialog.RunSystemCheck();
            dialog.ChooseFolder(installDir);
            string checklist = Path.Combine(H.TempDir, "ALBERIO", "chklist.txt");
            // Deleted so the checklist afterwards can only come from the second connection test.
            File.Delete(checklist); // read by the system check; the connection test fetches it again
            dialog.GoToProxyPage();
            Assert.False(dialog.NextEnabled);
            // A file where its folder goes: the download fails without a network error.
            string folder = Path.GetDirectoryName(checklist);
            Directory.Delete(folder, true);
            // An empty file takes the folder's place, so saving the checklist fails locally.
            File.WriteAllText(folder, "");
            dialog.SetChecked(dialog.Page(H.Proxy), "chk_setProxy", false);
            dialog.ClickButton(dialog.Page(H.Proxy), "button1");
            dialog.AnswerMessageBox(LangResourcesManager.GetString("Mes_NotConnectInternet"), DialogResult.OK);
            Assert.False(dialog.NextEnabled);
            // Removed again so the second test can create the folder and save the file.
            File.Delete(folder);

            dialog.TestConnectionWithoutProxy();

            Assert.Equal(File.ReadAllBytes(Path.Combine(H.ServerDir, "ALBERIO", "chklist.txt")), File.ReadAllBytes(checklist));
            Assert.True(dialog.NextEnabled && dialog.CurrentIndex == H.Proxy);
            Assert.Equal("", AppInformation.ProxyAddress);
            Assert.Contains("Download start : http://localhost:8080/ALBERIO/chklist.txt", H.ManagerLog());
        }

        [Fact]
        public void DownloadFetchesEveryFileOnceAndKeepsOneAlreadyThere()
        {
            // One installer already in the temp folder with the right content and an old time stamp.
            string kept = Path.Combine(H.TempDir, "Components", "Runtime", "setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(kept));
            File.Copy(Path.Combine(H.ServerDir, "Components", "Runtime", "setup.exe"), kept);
            var stamp = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(kept, stamp);
            dialog = H.Start();
            dialog.RunSystemCheck();
            dialog.ChooseFolder(installDir);
            dialog.ConnectWithoutProxy();
            // The installation empties the temp folder as it ends.
            Dictionary<string, string> fetched = null;
            DateTime keptStamp = default;
            string log = null;
            // Snapshots the temp folder when the download page leaves the screen, before the
            // installation cleans it up.
            dialog.OnPageHidden(H.Download, () =>
            {
                fetched = Directory.GetFiles(H.TempDir, "*", SearchOption.AllDirectories)
                    .ToDictionary(f => f.Substring(H.TempDir.Length + 1).Replace('/', '\\'), Sha256);
                keptStamp = File.GetLastWriteTimeUtc(kept);
                log = H.ManagerLog();
            });

            dialog.DownloadAndInstall();

            var served = File.ReadAllLines(Path.Combine(H.ServerDir, "hashValue.csv"))
                .Select(l => l.Split(',').Select(v => v.Trim('"')).ToArray()).ToList();
            // The expected set is every served entry outside ALBERIO, plus the hash list itself
            // and the checklist.
            var wanted = served.Select(f => f[0]).Where(f => !f.StartsWith(@"ALBERIO\")).Concat(new[] { "hashValue.csv", @"ALBERIO\chklist.txt" });
            Assert.Equal(wanted.OrderBy(f => f), fetched.Keys.OrderBy(f => f));
            Assert.Equal(Sha256(Path.Combine(H.ServerDir, "hashValue.csv")), fetched["hashValue.csv"]);
            foreach (var file in served.Where(f => !f[0].StartsWith(@"ALBERIO\"))) // right content, fetched once, the kept one not
            {
                Assert.Equal(file[1], fetched[file[0]]);
                // The trailing "\n" anchors each URL, so a path that prefixes another is not
                // counted for it; the pre-placed runtime installer must never be fetched.
                Assert.Equal(file[0] == @"Components\Runtime\setup.exe" ? 0 : 1,
                    H.CountOf(log, "Download start : http://localhost:8080/" + file[0].Replace('\\', '/') + "\n"));
            }
            // An unchanged time stamp shows the kept file was not rewritten.
            Assert.Equal(stamp, keptStamp);
        }

        [Fact]
        public void InstallationRunsTheStandInsAndLeavesTheProductInTheFolder()
        {
            // Writes a registration code for a customer ID, which must come back as customId in
            // the install properties.
            File.WriteAllText(Path.Combine(H.ProgramDir, "ALBERIO", "regcode.alberio"), CustomerIDRegister.CreateRegistryCode("CUST-0042") + "\r\n");
            // Under Mono the ACL call after creating this folder throws: made first.
            Directory.CreateDirectory(H.CommonDataDir);
            dialog = H.Start();

            dialog.RunNormalInstall(installDir);

            Assert.Equal(InstallState.Successfull, AppInformation.InstallState);
            // The setups write the registry from other processes, so the cache is emptied before
            // reading.
            H.ClearRegistryCache();
            const string Z = @"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\";
            Assert.Equal(new object[] { @"C:\Program Files\ZenroTro\Runtime", "GRM", "3.1.0.0", 5, "1.2.0.0", "1.2.0.0" }, new[] {
                Registry.GetValue(Z + "Runtime", "InstallPath", null), Registry.GetValue(Z + "LicenseService", "Channel", null),
                Registry.GetValue(Z + "ViewerEngine", "Version", null), Registry.GetValue(Z + "DatabaseEngine", "Level", null),
                Registry.GetValue(EditionKey + "AlphaCAD", "Version", null), Registry.GetValue(EditionKey + "BetaCAD", "Version", null) });

            // The logs moved to <install folder>\InstallLog, the setups' /l*v logs among them.
            string logs = Path.Combine(installDir, "InstallLog");
            // The log folder under TEMP is left without .log files once they have moved.
            Assert.Empty(Directory.GetFiles(H.LogDir, "*.log"));
            string appLog = File.ReadAllText(Path.Combine(logs, "Frames_setup.log"));
            Assert.Contains("[INSTALLDIR=" + installDir + @"\Frames]", appLog);
            foreach (string cad in new[] { "AlphaCAD", "BetaCAD" })
                Assert.Contains("registry written: " + EditionKey + cad + " Version = 1.2.0.0", File.ReadAllText(Path.Combine(logs, "Frames_" + cad + "_setup.log")));
            string log = H.ManagerLog(logs);
            // The command line joins the temp folder and the component path with a backslash.
            Assert.Contains(" --CommandLine : " + H.TempDir + @"/Components\Runtime\setup.exe /quiet /norestart REGKEY=", log);

            // Content unzipped under the install folder, per support key.
            string frames = Path.Combine(installDir, "Frames"), asWritten = installDir + @"\Frames"; // as the program spells it
            foreach (string file in new[] { @"Help\en\readme.txt", @"Bin\DBImport.exe", @"AlphaCAD\AlphaCAD.ini", @"AlphaCAD\AlphaCAD_GRM.ini",
                @"AlphaCAD\Lang\en\AlphaCAD_messages.txt", @"BetaCAD\BetaCAD.ini", @"BetaCAD\Lang\en\BetaCAD_messages.txt" })
                Assert.True(File.Exists(Path.Combine(frames, file.Replace('\\', '/'))), file);

            // DB data copied with [AppDirectory] replaced (then removed), imported, flagged.
            Assert.Contains(@"edit : " + asWritten + @"\DBData\DB.bat", log);
            string db = File.ReadAllText(Path.Combine(frames, "LogFile", "DB.log"));
            Assert.Contains("INSERT INTO Settings VALUES ('DataFolder', '" + asWritten + @"\DBData')", db);
            Assert.Contains("Imported 5 statement(s) from 2 file(s).", db);
            Assert.DoesNotContain("[AppDirectory]", db);
            Assert.True(File.Exists(Path.Combine(frames, "DBData_V1.2.0.txt")));
            // The copied DB data folder is gone after the import, with only the version marker
            // file left.
            Assert.False(Directory.Exists(Path.Combine(frames, "DBData")));

            // Portal links, install properties with the customer code, install information.
            var links = ApplicationInstallSettings.GetApplicationPaths();
            Assert.Equal(asWritten + @"\Frames.exe", links[ApplicationName.Frames]);
            Assert.Equal(asWritten + @"\FramesViewer.exe", links[ApplicationName.FramesViewer]);
            var props = ApplicationInstallSettings.GetApplicationProperties();
            Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZenroTro\BraviTro Frames", props["[INS]Frames"]);
            Assert.Equal("INSTALLED", props["INSTALLED"]);
            Assert.Equal("CUST-0042", props["customId"]);
            var info = ApplicationInstallSettings.GetApplicationInfomation();
            Assert.Equal(new[] { "en", "GRM", installDir }, new[] { info.Language, info.Subsidiary, info.InstallDir });

            // The tested proxy (none) written before the installed ModelNumberConfig.csv's rows.
            var config = File.ReadAllLines(Path.Combine(frames, "ModelNumberConfig.csv")).Select(l => l.TrimStart('\uFEFF')).ToList();
            // Rows 1 and 2 hold the tested proxy, empty since none was set, and rows 5 and 6 come
            // from the installed file.
            Assert.Equal(new[] { "ProxyServer,", "ProxyPort," }, config.GetRange(1, 2));
            Assert.StartsWith("UseProxySetting,", config[0]);
            Assert.Equal(new[] { "Key,Value", "ModelNumber,BTF-120" }, config.GetRange(5, 2));

            Assert.Equal(H.Finish, dialog.CurrentIndex);
        }

        [Fact]
        public void SecondRunFindsEverythingInstalled()
        {
            dialog = H.Start();
            dialog.RunNormalInstall(installDir);
            // Next on the Finish page closes the dialog, so Dispose only waits for its thread.
            dialog.ClickNext(); // Finish
            dialog.Dispose();
            // Only the process state is reset: the registry and the installed files from the first
            // run stay in place.
            H.ResetProcess();

            dialog = H.Start();
            dialog.AnswerMessageBox(LangResourcesManager.GetString("Err_WMIError"), DialogResult.Yes);
            string shown = dialog.AnswerMessageBox(LangResourcesManager.GetString("Err_AllInstalled"), DialogResult.OK);
            // With nothing left to install, the run ends on the message page, which WaitForPage
            // allows when it is the target.
            dialog.WaitForPage(H.Message);

            Assert.Equal(LangResourcesManager.GetString("Err_AllInstalled"), shown);
            Assert.Equal(shown, dialog.FailureMessage);
            Assert.Equal(shown, dialog.MessagePageText);
            Assert.Empty(AppInformation.CompDict);
            Assert.Empty(AppInformation.InstallDict);
            string log = H.ManagerLog();
            Assert.Contains("Check Frames Database Engine (x64) --- Installed", log);
            Assert.Contains("Check BraviTro Frames Frames for BetaCAD --- Installed", log);
            Assert.Contains("All application installed.", log);
        }

        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
    }
}
