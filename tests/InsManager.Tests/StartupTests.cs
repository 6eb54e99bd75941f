/*
 * Keeps tests independent of the program's static state. StartupScope saves selected environment
 * variables, the current folder and cultures, and runs Reset on both construction and Dispose.
 * Reset clears AppInformation's mutable statics, reruns its static constructor, blanks LogWriter
 * fields and empties the language list. The scope also offers reflection helpers for private
 * fields and RunSta for code that needs an STA thread. StartupTests uses the scope to check
 * loading the embedded config, parsing switches, writing the log file and expanding variables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Tests
{
    // Per-test temp folder; the program's statics, environment, current folder and cultures put back after.
    internal sealed class StartupScope : IDisposable
    {
        /// <summary>
        /// Saved values include null for unset variables, and setting null in Dispose removes the
        /// variable again.
        /// </summary>
        private static readonly string[] Vars = { "INSTALLDIR", "ICADDIR", "LANG", "SUBSIDIARY", "TEMP" };
        /// <summary>
        /// Lazy, so tests that only read the embedded config deserialize it once; tests that assign
        /// it call Config.Deserialize themselves.
        /// </summary>
        private static readonly Lazy<Config> config = new Lazy<Config>(Config.Deserialize);
        private readonly Dictionary<string, string> savedVars;
        private readonly string savedCwd = Environment.CurrentDirectory;
        private readonly CultureInfo savedCulture = CultureInfo.CurrentCulture, savedUiCulture = CultureInfo.CurrentUICulture;

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every scope gets its own folder.
        /// </summary>
        public readonly string Dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "imtest-" + Guid.NewGuid().ToString("N"))).FullName;

        public static Config Config => config.Value;

        public StartupScope()
        {
            // Captured before Reset and before the test changes anything, so Dispose restores the
            // values from before the test.
            savedVars = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
            Reset();
        }

        public static void Reset()
        {
            // The type initializer only sets the fields that have initializers.
            foreach (var f in typeof(AppInformation).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            // Rerunning the static constructor after the loop gives initialized fields their
            // starting values again.
            typeof(AppInformation).TypeInitializer.Invoke(null, null);
            SetStatic(typeof(LogWriter), "LogOutputPath", string.Empty);
            SetStatic(typeof(LogWriter), "LogFileName", string.Empty);
            SetStatic(typeof(LogWriter), "debugWindow", null);
            SetStatic(typeof(LogWriter), "m_LeftPosition", 0);
            // LangList is a static of another type, so the AppInformation loop does not reach it.
            Source.Checker.CheckInfomation.LangList.Clear();
        }

        public void Dispose()
        {
            Reset();
            foreach (var v in savedVars) Environment.SetEnvironmentVariable(v.Key, v.Value);
            Environment.CurrentDirectory = savedCwd;
            Thread.CurrentThread.CurrentCulture = savedCulture;
            Thread.CurrentThread.CurrentUICulture = savedUiCulture;
            // A null Resources.Culture makes resource lookups follow the current UI culture again.
            Properties.Resources.Culture = null;
            // An IOException, such as a file still open, leaves the temp folder behind rather than
            // failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// GetField returns null for a wrong name, so these helpers then throw
        /// NullReferenceException.
        /// </summary>
        public static void SetStatic(Type type, string name, object value) =>
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        public static T GetStatic<T>(Type type, string name) =>
            (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static T Field<T>(object obj, string name) =>
            (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);

        // An exception on the STA thread (or in its message loop) fails the test.
        public static void RunSta(Action action)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                // ExitThread ends a running message loop so that action returns and the thread can
                // finish.
                ThreadExceptionEventHandler onError = (s, e) => { error = e.Exception; Application.ExitThread(); };
                Application.ThreadException += onError;
                try { action(); }
                catch (Exception e) { error = error ?? e; }
                finally { Application.ThreadException -= onError; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // After 60 seconds the assertion fails without waiting longer for the thread.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "STA thread did not finish");
            // ExceptionDispatchInfo rethrows on the test thread with the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    public class StartupTests : IDisposable
    {
        private readonly StartupScope scope = new StartupScope();

        public void Dispose() => scope.Dispose();

        [Fact]
        public void EmbeddedConfigLoadsWithTheOneForcedLanguageAndSubsidiary()
        {
            var config = Config.Deserialize();

            Assert.NotNull(config);
            var lang = Assert.Single(config.LanguageList);
            Assert.Equal("en", lang.Code);
            Assert.Equal("English(GRM)", lang.Value);
            Assert.Equal("GRM", config.Subsidiary);
            Assert.Equal("x64", config.TargetCPU);
        }

        [Theory]
        [InlineData("/FORCEINSTALL=1", true, false, false)]
        [InlineData("/notsupportedos", false, true, false)]
        [InlineData("/INSTALLDEBUGMODE=1", false, false, true)]
        // Whole arguments, case included.
        [InlineData("/forceinstall=1|/NOTSUPPORTEDOS|/INSTALLDEBUGMODE=1 |/INSTALLDEBUGMODE=0", false, false, false)]
        public void SetDebugModeSwitches(string args, bool force, bool notCheckOS, bool debug)
        {
            // Rows are split on '|', so the last row passes four arguments and none of them
            // matches.
            AppInformation.SetDebugMode(args.Split('|'));

            Assert.Equal(force, AppInformation.ForceInstall);
            Assert.Equal(notCheckOS, AppInformation.NotCheckOS);
            Assert.Equal(debug, AppInformation.DebugMode);
            // Debug mode also presets the install folder; the other switches leave it null.
            Assert.Equal(debug ? @"C:\BraviTro Frames" : null, AppInformation.SelectInstallDirectory);
        }

        [Theory]
        [InlineData("/qn|/INSTALLDIR=/opt/frames", "/opt/frames", null, false)]
        [InlineData("/qn", @"C:\BraviTro Frames", null, false)]
        [InlineData("/qn|/lang=en", @"C:\BraviTro Frames", "en", false)]
        [InlineData("/qn|/lang=ja", @"C:\BraviTro Frames", null, false)]
        [InlineData("/qn||/norestart", @"C:\BraviTro Frames", null, false)]
        [InlineData("/qn|/norestart|", @"C:\BraviTro Frames", null, true)]
        public void CheckSilentInstallSwitches(string args, string dir, string lang, bool reboot)
        {
            // Needed for /lang: the config lists only "en", so "/lang=ja" leaves Language null.
            AppInformation.ApplicationConfig = StartupScope.Config;

            Assert.True(AppInformation.CheckSilentInstall(args.Split('|')));

            Assert.True(AppInformation.SilentInstall);
            Assert.Equal(dir, AppInformation.SelectInstallDirectory);
            Assert.Equal(dir, Environment.GetEnvironmentVariable("INSTALLDIR"));
            Assert.Equal(lang, AppInformation.Language);
            Assert.Equal(reboot, AppInformation.NeedOSReboot);
            Assert.Equal(reboot, AppInformation.CheckOSRebootNow);
        }

        [Fact]
        public void CheckSilentInstallFailsWithoutConfigForLang()
        {
            // Without ApplicationConfig assigned, /lang makes the check fail and SilentInstall
            // stays false.
            Assert.False(AppInformation.CheckSilentInstall(new[] { "/qn", "/lang=en" }));
            Assert.False(AppInformation.SilentInstall);
        }

        [Fact]
        public void LogFileFromTheConfigIsWritten()
        {
            // The config's log folder expands from TEMP, so pointing it at scope.Dir puts the log
            // under scope.Dir\BraviTro Frames\InsManager.
            Environment.SetEnvironmentVariable("TEMP", scope.Dir);
            var log = StartupScope.Config.LogFileOutput;

            Assert.True(LogWriter.SetLogOutputDir(log.CommonDirectory, LogWriter.ExpandEnviromentVariables(log.ManagerFileName)));
            LogWriter.WriteLine("hello {0}", 42);

            var file = Assert.Single(Directory.GetFiles(Path.Combine(scope.Dir, "BraviTro Frames", "InsManager")));
            // InsManager_ plus 14 digits, so %NOW% in the configured name was expanded.
            Assert.Matches(@"^InsManager_\d{14}\.log$", Path.GetFileName(file));
            Assert.Matches(@"^.+ : hello 42\r?\n$", File.ReadAllText(file));
        }

        [Fact]
        public void LogFolderThatCannotBeMadeTurnsFileLoggingOff()
        {
            // A file where a folder is needed makes creating blocker/logs fail.
            var blocker = Path.Combine(scope.Dir, "file");
            File.WriteAllText(blocker, "");

            Assert.False(LogWriter.SetLogOutputDir(Path.Combine(blocker, "logs"), "x.log"));
            LogWriter.WriteLine("not written");

            // Only the blocker exists: no log folder and no log file were made.
            Assert.Equal(new[] { blocker }, Directory.GetFileSystemEntries(scope.Dir));
            // The install's end moves the logs into the install folder: there are none to move.
            AppInformation.ApplicationConfig = Config.Deserialize();
            Environment.SetEnvironmentVariable("INSTALLDIR", Path.Combine(scope.Dir, "inst"));
            LogWriter.MoveLogFolder();
            // InstallLog is created even though there were no logs to move.
            Assert.True(Directory.Exists(Path.Combine(scope.Dir, "inst", "InstallLog")));
        }

        [Fact]
        public void ExpandNowGivesFourteenDigits()
        {
            // %NOW% expands to exactly 14 digits.
            Assert.Matches(@"^<\d{14}>$", "<%NOW%>".ExpandEnviromentVariables());
        }

        [Fact]
        public void ExpandGuidGivesOneBracedGuidPerCall()
        {
            // One call gives the same GUID for each %GUID%; a second call gives a new one.
            var first = "%GUID%|%GUID%".ExpandEnviromentVariables().Split('|');
            var second = "%GUID%".ExpandEnviromentVariables();

            Assert.Matches(@"^\{[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\}$", first[0]);
            Assert.Equal(first[0], first[1]);
            Assert.NotEqual(first[0], second);
        }

        [Theory]
        [InlineData(@"%installdir%\Log", @"/opt/frames\Log")]
        [InlineData(@"%NO_SUCH_VAR_IMTEST%\Log", @"%NO_SUCH_VAR_IMTEST%\Log")]
        public void ExpandMatchesVariableNamesInAnyCase(string text, string expected)
        {
            // Set in upper case, yet "%installdir%" in the first row still expands; an unknown
            // name stays as written.
            Environment.SetEnvironmentVariable("INSTALLDIR", "/opt/frames");

            Assert.Equal(expected, text.ExpandEnviromentVariables());
        }
    }
}
