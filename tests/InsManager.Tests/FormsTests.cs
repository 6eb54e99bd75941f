/*
 * Checks the wizard dialog's startup and the smaller forms (language choice, credentials, debug
 * log window) on STA threads from StartupScope. Each form is shown modally and acted on from a
 * Windows Forms timer; the test then asserts the language, culture, typed values or log lines the
 * form left behind. The full dialog's system check is stopped by closing its message boxes until
 * the page gives up.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using ZenroTro.InsManager.Examples;
using ZenroTro.InsManager.GUI.Forms;
using ZenroTro.InsManager.GUI.UserControls;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Tests
{
    public class FormsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own scope, disposed in
        /// Dispose.
        /// </summary>
        private readonly StartupScope scope = new StartupScope();

        public void Dispose() => scope.Dispose();

        // From a timer, not through Invoke, whose execution context would undo a culture change.
        private static DialogResult ShowAndDo(Form form, Action act)
        {
            // The action runs on the first tick, about 100 ms after Shown, on the form's thread. A
            // form still open 200 ticks later, about 20 s, is closed so ShowDialog returns.
            int ticks = 0;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    if (++ticks == 1) act();
                    else if (ticks > 200) form.Close();
                };
                form.Shown += (s, e) => timer.Start();
                return form.ShowDialog();
            }
        }

        // Under Mono the system check stops at the Err_WMIError question: not Yes, so it gives up.
        private static void StopSystemCheck(BaseUserControl gathering)
        {
            // Up to 500 rounds 20 ms apart, about 10 s, closing boxes and pumping messages until
            // the page sets m_cannotInstall.
            for (int i = 0; i < 500 && !StartupScope.Field<bool>(gathering, "m_cannotInstall"); i++)
            {
                try
                {
                    // Copied to an array before posting, so closing a box does not change the list
                    // being read.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                        box.BeginInvoke(new Action(box.Close));
                }
                catch (InvalidOperationException) { } // the list changed while it was read
                // This is the UI thread, so DoEvents runs the posted closes and lets the check
                // move on.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal("user cancelled", AppInformation.InstallFailedMessage);
        }

        [Fact]
        public void DialogBuiltAsMainBuildsItHasThePagesInOrderWithTitles()
        {
            var expected = new[]
            {
                (typeof(UCGatheringInformation), "Tit_Gathering"), (typeof(UCGatheringWarningWeb), "Tit_CheckFinish"),
                (typeof(UCInstallDirectory), "Tit_InstallDir"), (typeof(UCInstallReady), "Tit_InstallReady"),
                (typeof(UCProxy), "Tit_Proxy"), (typeof(UCDownload), "Tit_Download"),
                (typeof(UCInstallation), "Tit_DoWork"), (typeof(UCFinish), "Tit_Finish"), (typeof(UCMessage), "Tit_Failed"),
            };
            Environment.SetEnvironmentVariable("TEMP", scope.Dir); // its log goes to %TEMP%
            StartupScope.RunSta(() =>
            {
                // No arguments and a fresh work folder: the assertions below expect the defaults
                // Open then chooses for language, culture and subsidiary.
                using (var dialog = StartWithTempFolder.Open(scope.Dir + "/work", new string[0]))
                {
                    Assert.Equal("en", AppInformation.Language);
                    Assert.Equal("en", CultureInfo.CurrentUICulture.Name);
                    Assert.Equal("GRM", Environment.GetEnvironmentVariable("SUBSIDIARY"));
                    var pages = StartupScope.Field<BaseUserControl[]>(dialog, "pages");
                    try
                    {
                        Assert.Equal(expected.Select(p => p.Item1), pages.Select(p => p.GetType()));
                        // Pairs each page with its expected title key, and the key also serves as
                        // the assertion message.
                        foreach (var (page, (_, title)) in pages.Zip(expected, (p, e) => (p, e)))
                        {
                            Assert.False(string.IsNullOrEmpty(page.TabInfoTitle), title);
                            Assert.Equal(LangResourcesManager.GetString(title), page.TabInfoTitle);
                        }
                    }
                    finally
                    {
                        // In finally so the system check is stopped and the pages disposed even
                        // when an assertion fails.
                        StopSystemCheck(pages[0]);
                        // Pages not yet shown are not in the dialog's controls, so the dialog does not
                        // dispose them; Mono's X11 driver throws when the finalizer does.
                        foreach (var page in pages) page.Dispose();
                    }
                }
            });
        }

        [Fact]
        public void LangSelectOkSetsLanguageAndCulture()
        {
            AppInformation.ApplicationConfig = StartupScope.Config;
            StartupScope.RunSta(() =>
            {
                // Starts from the invariant culture, so the "en" asserted below must come from the
                // OK click.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                using (var form = new LangSelectForm())
                {
                    var result = ShowAndDo(form, () => StartupScope.Field<Button>(form, "buttonOK").PerformClick());

                    Assert.Equal(DialogResult.OK, result);
                    Assert.Equal("en", AppInformation.Language);
                    Assert.Equal("en", CultureInfo.CurrentUICulture.Name);
                    Assert.Equal("en", Properties.Resources.Culture.Name);
                }
            });
        }

        [Fact]
        public void LangSelectClosedWithoutOkLeavesLanguageUnset()
        {
            AppInformation.ApplicationConfig = StartupScope.Config;
            StartupScope.RunSta(() =>
            {
                using (var form = new LangSelectForm())
                {
                    // Closing without OK must leave the language as it was, null after the scope's
                    // reset.
                    Assert.NotEqual(DialogResult.OK, ShowAndDo(form, form.Close));
                    Assert.Null(AppInformation.Language);
                }
            });
        }

        [Theory]
        [InlineData("buttonOK", DialogResult.OK)]
        [InlineData("buttonCancel", DialogResult.Cancel)]
        public void UserAuthDialogReturnsTypedCredentials(string button, DialogResult expected)
        {
            // Sets English before the form is built, so its label is compared against the English
            // resource string.
            LangResourcesManager.ChangeLang("en");
            StartupScope.RunSta(() =>
            {
                using (var form = new UserAuthDialog())
                {
                    Assert.Equal(LangResourcesManager.GetString("Lab_Username"), StartupScope.Field<Label>(form, "label_username").Text);
                    var result = ShowAndDo(form, () =>
                    {
                        StartupScope.Field<TextBox>(form, "text_username").Text = "alice";
                        StartupScope.Field<TextBox>(form, "text_password").Text = "s3cret";
                        // Both buttons are covered: the typed values stay readable after either
                        // one, only the dialog result differs.
                        StartupScope.Field<Button>(form, button).PerformClick();
                    });

                    Assert.Equal(expected, result);
                    Assert.Equal("alice", form.UserName);
                    Assert.Equal("s3cret", form.Password);
                }
            });
        }

        [Fact]
        public void DebugLogWindowShowsLoggedLines()
        {
            AppInformation.DebugMode = true;
            string[] items = null;
            StartupScope.RunSta(() =>
            {
                LogWriter.ShowDebugLogWindow();
                var window = StartupScope.GetStatic<Form>(typeof(LogWriter), "debugWindow");
                Assert.IsType<DebugLogForm>(window);
                Task.Run(() =>
                {
                    // Waits up to about 10 s for the window's showflag, then writes from this
                    // worker thread; the list is read and the window closed through Invoke, which
                    // ends Application.Run.
                    for (int i = 0; i < 500 && !StartupScope.Field<bool>(window, "showflag"); i++) Thread.Sleep(20);
                    LogWriter.Write("part1 ");
                    LogWriter.WriteLine("part2 from a worker");
                    window.Invoke(new Action(() =>
                    {
                        items = StartupScope.Field<ListBox>(window, "listBox1").Items.Cast<object>().Select(i => i.ToString()).ToArray();
                        window.Close();
                    }));
                });
                Application.Run(window);
            });

            // The Write and WriteLine parts must end one list line together, after the line's " :
            // " prefix.
            Assert.Contains(items, i => i.EndsWith(" : part1 part2 from a worker"));
        }
    }
}
