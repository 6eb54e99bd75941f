/*
 * Tests for the system check and the iCAD version reader. Check writes a check list into the test
 * folder, points AppInformation.InstallTempDirectory at it, runs Checker.CheckAll and returns the
 * products that ended in CheckErrorList. The check list is a Unicode chklist.txt under ALBERIO,
 * with tab-separated columns: flag, category, product, keyword and message. A class fixture keeps
 * a sleep process running for the PROC rows. Dispose removes the registry keys the tests create
 * under HKLM. VersionGetterTests point ICADDIR at a folder holding ETC/VERSION and read it back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZenroTro.InsManager.Source;
using ZenroTro.InsManager.Source.iCAD;

namespace ZenroTro.InsManager.Tests
{
    /// <summary>
    /// xUnit creates one SleepProcess for all tests of this class and disposes it after the last
    /// one.
    /// </summary>
    public class CheckerTests : IDisposable, IClassFixture<CheckerTests.SleepProcess>
    {
        public sealed class SleepProcess : IDisposable
        {
            /// <summary>
            /// Gives the PROC rows a running process named sleep, for up to 300 seconds.
            /// </summary>
            private readonly Process process = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });

            public SleepProcess()
            {
                // Waits at most 250 × 20 ms = 5 s until the process appears by name in the process
                // list. After that the tests run either way.
                for (int i = 0; i < 250 && !Process.GetProcessesByName("sleep").Any(p => p.Id == process.Id); i++) Thread.Sleep(20);
            }

            public void Dispose()
            {
                // Kill throws InvalidOperationException when the process has already exited, and
                // that case is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.Dispose();
            }
        }

        /// <summary>
        /// The same application key is used in the native and the Wow6432Node Uninstall views, so
        /// an INS row can find one name in both.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ImTestApp";
        private const string Uninstall32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\ImTestApp";
        private const string RegKey = @"SOFTWARE\ImTestChecker";
        private const string Reg = @"HKEY_LOCAL_MACHINE\" + RegKey;
        private readonly StartupScope scope = new StartupScope();

        public void Dispose()
        {
            // With throwOnMissingSubKey false, deleting a key that a test did not create is not an
            // error, so one cleanup serves every test.
            foreach (var key in new[] { Uninstall, Uninstall32, RegKey }) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            scope.Dispose();
        }

        // Gives the products in error.
        private string[] Check(params string[] rows)
        {
            // REG runs last, so this row is an error whenever CheckAll ran to the end. Under Mono a
            // process that exits while PROC reads the names throws and ends CheckAll early (Windows
            // takes the names from its snapshot); such a run is repeated.
            rows = rows.Concat(new[] { "2\tREG\t#end\t" + Reg + "NoKey,x" }).ToArray();
            // One header row, then each test row with a message column, every line ending in CRLF.
            var text = "flag\tcategory\tproduct\tkeyword\tlang:en\r\n" + string.Concat(rows.Select(r => r + "\tmessage\r\n"));
            Directory.CreateDirectory(Path.Combine(scope.Dir, "ALBERIO"));
            File.WriteAllText(Path.Combine(scope.Dir, "ALBERIO", "chklist.txt"), text, Encoding.Unicode);
            AppInformation.InstallTempDirectory = scope.Dir;

            string[] errors = null;
            // Runs CheckAll up to five times and stops once #end appears. A run cut short lacks
            // #end and is repeated. After five runs the last result is returned anyway.
            for (int i = 0; i < 5 && (errors == null || !errors.Contains("#end")); i++)
            {
                // CheckErrorList is shared static state, so it is cleared before each run to keep
                // results from piling up.
                AppInformation.CheckErrorList.Clear();
                Source.Checker.Checker.CheckAll();
                errors = AppInformation.CheckErrorList.Select(e => e.Product).ToArray();
            }
            // The sentinel product is removed, so callers see only their own rows.
            return errors.Where(e => e != "#end").ToArray();
        }

        /// <summary>
        /// Each case pairs a flag and a keyword with whether the row should be an error while the
        /// sleep process runs. The case ",," gives only empty alternatives, which match no process.
        /// </summary>
        [Theory]
        [InlineData("2", "sleep", false)] // Need, present
        [InlineData("2", "nosuchproc", true)] // Need, absent
        [InlineData("0", "sleep", true)] // None, present
        [InlineData("1", "sleep", true)] // Alert, present
        [InlineData("1", "nosuchproc", false)] // Alert, absent
        [InlineData("1", "sl*p", true)]
        [InlineData("1", "sle?p", true)]
        [InlineData("1", "sle?", false)] // wildcards match the whole name
        [InlineData("1", "SLEEP", false)] // case-sensitive
        [InlineData("1", "nosuchproc,sl*", true)] // alternatives
        [InlineData("1", ",,", false)]
        public void ProcessRows(string flag, string keyword, bool error)
        {
            Assert.Equal(error, Check($"{flag}\tPROC\tp\t{keyword}").Contains("p"));
        }

        [Theory]
        [InlineData("2", "ImTest App 1.2", false)]
        [InlineData("2", "ImTest Other*", true)]
        [InlineData("0", "ImTest*App ?.?", true)]
        [InlineData("0", "imtest*", false)]
        public void InstalledSoftwareRows(string flag, string keyword, bool error)
        {
            // The DisplayName the INS keywords are matched against. The 0-flag case "imtest*" is
            // not an error, so matching is case-sensitive.
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall)) key.SetValue("DisplayName", "ImTest App 1.2");

            Assert.Equal(error, Check($"{flag}\tINS\ti\t{keyword}").Contains("i"));
        }

        [Fact]
        public void InstalledSoftwareListedTwiceIsOneError()
        {
            // One DisplayName found under both Uninstall views still yields a single error for
            // product i.
            foreach (var name in new[] { Uninstall, Uninstall32 })
                using (var key = Registry.LocalMachine.CreateSubKey(name)) key.SetValue("DisplayName", "ImTest App 1.2");

            Assert.Equal(new[] { "i" }, Check("1\tINS\ti\tImTest App*"));
        }

        [Theory]
        [InlineData("2", Reg + ",Ver", false)] // two parts: any string value
        [InlineData("2", Reg + ",Missing", true)]
        [InlineData("2", @"HKEY_LOCAL_MACHINE\SOFTWARE\ImTestNoKey,Ver", true)]
        [InlineData("2", Reg + ",Num", true)] // a DWORD counts as absent
        [InlineData("0", Reg + ",Ver,8.2.*", true)]
        [InlineData("0", Reg + ",Ver,9.*", false)]
        [InlineData("0", Reg + ",Ver,9.*,8.*", false)] // only the third part is a pattern
        public void RegistryRows(string flag, string keyword, bool error)
        {
            // Ver is a string, 8.2.1, and Num is a DWORD, 5. With flag 0 and pattern 8.2.*, the
            // value matches, so the row is an error.
            using (var key = Registry.LocalMachine.CreateSubKey(RegKey))
            {
                key.SetValue("Ver", "8.2.1");
                key.SetValue("Num", 5);
            }

            Assert.Equal(error, Check($"{flag}\tREG\tr\t{keyword}").Contains("r"));
        }

        [Theory]
        [InlineData("RAM", "1", true)] // the query fails under Mono (-1): every size fails
        [InlineData("VRAM", "1", true)]
        [InlineData("RAM", "lots", false)] // not a number: skipped
        [InlineData("CPU", "*", true)] // no names: a needed one is missing, and the later checks run
        [InlineData("GPU", "*", true)]
        public void HardwareRowsFailWhenTheQueryFails(string category, string keyword, bool error)
        {
            // Every row uses flag 2, so a check whose query returns nothing counts as failed. A
            // keyword that is not a number is skipped.
            Assert.Equal(error, Check($"2\t{category}\tm\t{keyword}").Contains("m"));
        }

        [Fact]
        public void BadRowAbortsTheWholeLoad()
        {
            // The nosuchproc row alone would be an error, yet the result is empty. Even #end never
            // appears, so nothing from the list was checked, and the loop in Check runs all five
            // times.
            Assert.Empty(Check("2\tPROC\tp\tnosuchproc", "2\tDISK\tbad\tC:"));
        }
    }

    public class VersionGetterTests : IDisposable
    {
        private readonly StartupScope scope = new StartupScope();

        public void Dispose() => scope.Dispose();

        private void WriteVersionFile(string content)
        {
            Directory.CreateDirectory(Path.Combine(scope.Dir, "ETC"));
            File.WriteAllText(Path.Combine(scope.Dir, "ETC", "VERSION"), content);
            // Points ICADDIR at the test folder, so VersionGetter reads the ETC/VERSION file just
            // written.
            Environment.SetEnvironmentVariable("ICADDIR", scope.Dir);
        }

        /// <summary>
        /// The version is the value after "string=". Without that line, GetVersion returns null.
        /// </summary>
        [Theory]
        [InlineData("NAME=iCAD\r\nstring=V8L2-1A\r\n", "V8L2-1A")]
        [InlineData("NAME=iCAD\r\n", null)]
        public void GetVersionReadsTheBareVersion(string content, string expected)
        {
            WriteVersionFile(content);

            Assert.Equal(expected, VersionGetter.GetVersion());
        }

        /// <summary>
        /// The installed version must be at least V8L2-1A. V8L1 is lower in L and fails, while V9L0
        /// is higher in V and passes.
        /// </summary>
        [Theory]
        [InlineData("string=V8L2-1A", true)]
        [InlineData("string=V8L1-1A", false)] // lower L
        [InlineData("string=V9L0-1A", true)] // higher V
        public void CheckVersionComparesTheInstalledVersion(string content, bool expected)
        {
            WriteVersionFile(content);

            Assert.Equal(expected, VersionGetter.CheckVersion(VersionGetter.GetVersion(), "V8L2-1A"));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("/opt/icad", true)]
        public void CheckEnvironmentValueInstalledReadsIcadDir(string icadDir, bool expected)
        {
            // Setting null removes the variable, so it counts as not installed.
            Environment.SetEnvironmentVariable("ICADDIR", icadDir);

            Assert.Equal(expected, VersionGetter.CheckEnvironmentValueInstalled());
        }
    }
}
