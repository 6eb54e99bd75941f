/*
 * Drives the installer's wizard dialog on its own STA thread, while tests act on it from the test
 * thread by posting clicks and polling. ResetMachine and ResetProcess wipe folders, statics,
 * environment variables and Mono's registry cache so each test starts like a fresh process. Seed
 * and PreparePackage lay down registry entries and package files before StartWith opens the
 * dialog, hooks its page-change requests and runs its message loop. Steps such as ChooseFolder or
 * AnswerMessageBox then wait through WaitUntil, which applies the standing Answer rules on each
 * poll and fails on a UI-thread error, a timeout, an early close or an unexpected box. The static
 * uiError is shared by the UI thread's handlers and every wait loop, and Dispose closes any
 * remaining boxes and forces the dialog shut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ZenroTro.InsManager.Examples;
using ZenroTro.InsManager.GUI.Forms;
using ZenroTro.InsManager.GUI.UserControls;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Tests
{
    // Drives InstallCommonDialog as a user does, started as examples/StartWithTempFolder starts it;
    // sets up the machine as examples/run.sh does.
    internal sealed class DialogHarness : IDisposable
    {
        /// <summary>
        /// Positions in the dialog's pages array, compared with its currentIndex; Message is the
        /// failure page, which WaitForPage treats as an immediate error.
        /// </summary>
        public const int GatheringInformation = 0, GatheringWarningWeb = 1, InstallDirectory = 2, InstallReady = 3,
            Proxy = 4, Download = 5, Installation = 6, Finish = 7, Message = 8;
        /// <summary>
        /// Used when a wait gets no timeout; DownloadAndInstall gives the whole download and
        /// installation five minutes instead.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Reading this with the variable unset throws, so every step that copies package files
        /// needs the runner's environment.
        /// </summary>
        public static string ServerDir => Environment.GetEnvironmentVariable("INSMANAGER_SERVER")
            ?? throw new InvalidOperationException("INSMANAGER_SERVER is not set: run the tests with tests/run.sh");
        // Its first 3 characters ("/d/") are the components' working folder.
        public static string TempDir => Environment.GetEnvironmentVariable("INSMANAGER_TEMP") ?? "/d/MSMRDINSTALLTEMP";
        /// <summary>
        /// May be null, for example off Mono; ResetMachine skips null or empty entries rather than
        /// deleting anything for them.
        /// </summary>
        public static string RegistryDir => Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
        /// <summary>
        /// The folder of the assembly holding Config; ALBERIO and its regcode.alberio file are
        /// handled under it.
        /// </summary>
        public static string ProgramDir => Path.GetDirectoryName(typeof(Config).Assembly.Location);
        /// <summary>
        /// A "jobs" folder beside the temp folder, not inside it: with TEMP=/x/tmp this gives
        /// /x/jobs. Seeded CAD folders and the tests' install target live here.
        /// </summary>
        public static string ScratchDir => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath())), "jobs");
        /// <summary>
        /// With TEMP unset the path is relative to the working folder.
        /// </summary>
        public static string LogDir => Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? "", "BraviTro Frames", "InsManager");
        public static string CommonDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraviTro Frames");
        /// <summary>
        /// Five levels up from the program folder; Seed finds stubs/seed.sh under it.
        /// </summary>
        public static string RepoDir => Path.GetFullPath(Path.Combine(ProgramDir, "../../../../.."));

        /// <summary>
        /// Captured once at type initialization so ResetProcess can put back whatever default proxy
        /// a run replaced.
        /// </summary>
        static readonly System.Net.IWebProxy OriginalProxy = System.Net.WebRequest.DefaultWebProxy;
        /// <summary>
        /// Set by ThreadException or by the dialog thread's catch, cleared by StartWith, and
        /// checked on every poll of WaitUntil and WaitForExit.
        /// </summary>
        static Exception uiError;

        /// <summary>
        /// Sends unhandled exceptions on the UI thread into uiError, where the next poll on the
        /// test thread rethrows them as an inner exception.
        /// </summary>
        static DialogHarness() => Application.ThreadException += (s, e) => uiError = e.Exception;

        /// <summary>
        /// Null until StartWith runs; WaitUntil uses that to tell "not started" from "closed".
        /// </summary>
        Thread uiThread;
        /// <summary>
        /// A clicked box is closed by a posted call, so it can stay in OpenForms for a moment;
        /// listing it here keeps the next poll from answering it twice.
        /// </summary>
        readonly List<object> answered = new List<object>();
        /// <summary>
        /// Text fragment and result pairs from Answer; for each box the first rule whose fragment
        /// it contains wins.
        /// </summary>
        readonly List<KeyValuePair<string, DialogResult>> standing = new List<KeyValuePair<string, DialogResult>>();

        public InstallCommonDialog Dialog { get; private set; }
        /// <summary>
        /// Text of each box the harness clicked, in click order; Describe adds them to failure
        /// messages.
        /// </summary>
        public List<string> MessageBoxes { get; } = new List<string>();

        /// <summary>
        /// Deletes the registry, temp, log, common data and scratch folders recursively and the
        /// registration code file, then resets the process state as well.
        /// </summary>
        public static void ResetMachine()
        {
            foreach (string dir in new[] { RegistryDir, TempDir, LogDir, CommonDataDir, ScratchDir })
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true);
            File.Delete(Path.Combine(ProgramDir, "ALBERIO", "regcode.alberio"));
            ResetProcess();
        }

        // As a new process: statics, environment, default proxy, registry cache.
        public static void ResetProcess()
        {
            // Fields without an initializer keep their value through the type initializer: cleared first.
            foreach (var f in typeof(AppInformation).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            // Reruns AppInformation's static constructor on the now-cleared fields, so initialized
            // statics get their starting values again.
            typeof(AppInformation).TypeInitializer.Invoke(null, null);
            AppInformation.InstalledCad = null;
            // Every non-public static of LogWriter goes back to its default, read-only ones too,
            // as no filter is applied here.
            foreach (var f in typeof(LogWriter).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            // Dropping the checker's cached list lets the next system check build it again from
            // the current config.
            typeof(Source.Checker.Checker).GetField("checkInfomationList", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Source.Checker.CheckInfomation.LangList.Clear();
            // Reruns WebClient's static constructor so its statics start over like
            // AppInformation's.
            typeof(Source.WebClient).TypeInitializer.Invoke(null, null);
            System.Net.WebRequest.DefaultWebProxy = OriginalProxy;
            // Variables the manager sets during a run; setting one to null removes it from this
            // process's environment.
            foreach (string name in new[] { "INSTALLDIR", "ICADDIR", "CPU", "NOW" })
                Environment.SetEnvironmentVariable(name, null);
            ClearRegistryCache();
        }

        // Mono's file registry caches every key it opened for the process's life, so what other
        // processes write later is not seen: emptying its KeyHandler tables makes reads fresh.
        public static void ClearRegistryCache()
        {
            var handler = typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
            if (handler == null) return; // not Mono
            // Locks on the KeyHandler Type object, so the clear is serialized against any other
            // code locking that same object.
            lock (handler)
                foreach (string name in new[] { "key_to_handler", "dir_to_handler" })
                    ((Hashtable)handler.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        }

        // stubs/seed.sh into the scratch registry; "betacad" also sets ICADDIR.
        public static void Seed(params string[] args)
        {
            // The first argument picks the mode: "betacad" passes "-" and a BetaCAD folder under
            // ScratchDir ahead of the rest, any other mode gets the registry folder first. For
            // example Seed("value", key, name, data) runs seed.sh RegistryDir value key name data.
            bool beta = args[0] == "betacad";
            var all = beta ? new[] { "-", "betacad", Path.Combine(ScratchDir, "BetaCAD") }.Concat(args.Skip(1)) : new[] { RegistryDir }.Concat(args);
            string output = Run("bash", new[] { Path.Combine(RepoDir, "stubs", "seed.sh") }.Concat(all));
            // Takes the text between the first two single quotes of seed.sh's output as ICADDIR:
            // an output of a'b'c gives b.
            if (beta)
                Environment.SetEnvironmentVariable("ICADDIR", output.Trim().Split('\'')[1]);
        }

        /// <summary>
        /// InstallJobTests calls this right after ResetMachine, so both CAD editions are present in
        /// every test.
        /// </summary>
        public static void SeedCads() { Seed("alphacad"); Seed("betacad"); }

        /// <summary>
        /// Single-quotes each argument for bash, writing an inner quote as '\'' so it arrives
        /// unchanged: it's becomes 'it'\''s'. Only standard output is captured, read to the end
        /// before WaitForExit so a full pipe cannot block the child; a non-zero exit code throws
        /// with that output.
        /// </summary>
        public static string Run(string file, IEnumerable<string> args)
        {
            var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 ? output : throw new InvalidOperationException(file + " failed: " + output);
            }
        }

        /// <summary>
        /// Overwrites the uninstall tree in the program folder and the checklist in the temp folder
        /// from the served package; StartWith calls this before each dialog.
        /// </summary>
        public static void PreparePackage()
        {
            CopyTree(Path.Combine(ServerDir, "ALBERIO", "Uninstall"), Path.Combine(ProgramDir, "ALBERIO", "Uninstall"));
            Directory.CreateDirectory(Path.Combine(TempDir, "ALBERIO"));
            File.Copy(Path.Combine(ServerDir, "ALBERIO", "chklist.txt"), Path.Combine(TempDir, "ALBERIO", "chklist.txt"), true);
        }

        /// <summary>
        /// Recursive copy that overwrites existing files and leaves extra files in the target
        /// alone.
        /// </summary>
        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public static DialogHarness Start(params string[] args) => StartWith(null, args);

        // beforeRun runs on the dialog's thread after Open (the config is read), before Application.Run.
        public static DialogHarness StartWith(Action beforeRun, params string[] args)
        {
            PreparePackage();
            var h = new DialogHarness();
            var opened = new ManualResetEventSlim();
            // Cleared so an error left by an earlier dialog does not fail this one.
            uiError = null;
            h.uiThread = new Thread(() =>
            {
                try
                {
                    // Bound before Open creates any control, so callbacks the dialog posts run on
                    // this thread.
                    BindSynchronizationContext();
                    h.Dialog = StartWithTempFolder.Open(TempDir, args);
                    // Released as soon as Open returns, before the message loop, so the test
                    // thread also sees a null result; the finally sets it again when Open throws.
                    opened.Set();
                    if (h.Dialog == null) return;
                    // Hooks page requests before Application.Run, so requests made while the first
                    // page is shown are caught.
                    h.Record();
                    beforeRun?.Invoke();
                    Application.Run(h.Dialog);
                }
                catch (Exception ex) { uiError = ex; }
                finally { opened.Set(); }
            }) { IsBackground = true, Name = "InstallCommonDialog" };
            // Windows Forms needs an STA thread, which must be set before Start.
            h.uiThread.SetApartmentState(ApartmentState.STA);
            h.uiThread.Start();
            opened.Wait();
            if (h.Dialog == null) throw new InvalidOperationException("Open returned null", uiError);
            // The handle exists only once Application.Run shows the form; until then Invoke on the
            // dialog would fail.
            h.WaitUntil(() => h.Dialog.IsHandleCreated, TimeSpan.FromSeconds(30), "the dialog's window");
            return h;
        }

        // Mono's WindowsFormsSynchronizationContext posts through one static control made on the
        // process's first UI thread, so callbacks stop once it ends: each dialog thread binds its own.
        static void BindSynchronizationContext()
        {
            var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) return; // not Mono
            var control = new Control();
            // Creating the control here gives it a handle owned by this thread, so posts through
            // it run on this thread's message loop.
            control.CreateControl();
            field.SetValue(null, control);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>
        /// False both before StartWith and after the dialog thread has left its message loop.
        /// </summary>
        public bool IsRunning => uiThread != null && uiThread.IsAlive;

        // The pages the pages asked for (own index + step), in order; not Next clicks.
        public List<int> PageRequests { get; } = new List<int>();
        public bool WasShown { get; private set; }

        /// <summary>
        /// Marks the first Shown and prepends a recorder to each page's private
        /// TabPageChangeRequest delegate, so the recorder runs before the dialog's own handler.
        /// </summary>
        void Record()
        {
            Dialog.Shown += (s, e) => WasShown = true;
            var pages = (BaseUserControl[])GetField(Dialog, "pages");
            // Before the dialog's handler, which may show a page that asks for the next one.
            var field = typeof(BaseUserControl).GetField("TabPageChangeRequest", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var page in pages)
            {
                // Records the page's index plus the step: page 2 asking for step 1 records 3. A
                // sender not in the array has index -1, so it records step - 1; the lock guards
                // the list against reads from the test thread.
                BaseUserControl.TabPageChangeRequestEventHandler record = (sender, step) => { lock (PageRequests) PageRequests.Add(Array.IndexOf(pages, sender) + step); };
                field.SetValue(page, Delegate.Combine(record, (Delegate)field.GetValue(page)));
            }
        }

        /// <summary>
        /// Polls every 100 ms, answering standing rules; unlike WaitUntil an unanswered box does
        /// not fail it, only a UI error or the timeout does.
        /// </summary>
        public void WaitForExit(TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (IsRunning)
            {
                if (uiError != null) throw new InvalidOperationException("Error in the UI thread while waiting for the dialog to close", uiError);
                AnswerStanding();
                if (watch.Elapsed > timeout) throw new TimeoutException("The dialog did not close by itself" + Describe());
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Clicks OK on open boxes, sets the private canClose flag and posts Close; errors there
        /// are swallowed since the dialog may already be closing, but a thread still alive after 30
        /// s throws.
        /// </summary>
        public void Dispose()
        {
            if (!IsRunning) return;
            try
            {
                OpenBoxes().ForEach(box => Click(box, DialogResult.OK));
                typeof(InstallCommonDialog).GetField("canClose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Dialog, true);
                Dialog.BeginInvoke(new Action(Dialog.Close));
            }
            catch (Exception) { }
            if (!uiThread.Join(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("The dialog did not close");
        }

        /// <summary>
        /// Reads the field directly, off the UI thread.
        /// </summary>
        public int CurrentIndex => (int)GetField(Dialog, "currentIndex");
        public BaseUserControl Page(int index) => ((BaseUserControl[])GetField(Dialog, "pages"))[index];

        // Fails at once on the message page.
        public void WaitForPage(int index, TimeSpan? timeout = null)
        {
            WaitUntil(() =>
            {
                int current = CurrentIndex;
                if (current == index) return true;
                // Reaching the message page fails at once with the manager's failure text instead
                // of waiting out the timeout.
                if (current == Message) throw new InvalidOperationException("Ended on the message page: " + FailureMessage + Describe());
                return false;
            }, timeout ?? DefaultTimeout, "page " + index);
        }

        /// <summary>
        /// A static of the manager, so it stays readable after the dialog has closed.
        /// </summary>
        public string FailureMessage => AppInformation.InstallFailedMessage;

        public string MessagePageText => Read(() => FindControl(Page(Message), "textBox1").Text);

        /// <summary>
        /// A standing rule with no end: it is applied on every poll of every later wait, and rules
        /// added earlier take precedence.
        /// </summary>
        public void Answer(string textPart, DialogResult result) => standing.Add(new KeyValuePair<string, DialogResult>(textPart, result));

        /// <summary>
        /// Clicks only the first open box containing textPart and returns that box's full text;
        /// allowBoxes keeps other open boxes from failing the wait.
        /// </summary>
        public string AnswerMessageBox(string textPart, DialogResult result, TimeSpan? timeout = null)
        {
            string text = null;
            WaitUntil(() =>
            {
                var box = OpenBoxes().FirstOrDefault(b => BoxText(b).Contains(textPart));
                if (box == null) return false;
                text = BoxText(box);
                Click(box, result);
                return true;
            }, timeout ?? DefaultTimeout, "a message box with \"" + textPart + "\"", allowBoxes: true);
            return text;
        }

        public List<Form> OpenBoxes() => OpenForms("MessageBoxForm").Where(f => !answered.Contains(f)).ToList();

        /// <summary>
        /// Application.OpenForms can change while another thread enumerates it and then throws; up
        /// to 10 failures are retried 50 ms apart, and the eleventh propagates. Forms without a
        /// handle are left out.
        /// </summary>
        public static List<Form> OpenForms(string typeName)
        {
            for (int i = 0; ; i++)
            {
                try { return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == typeName && f.IsHandleCreated).ToList(); }
                catch (InvalidOperationException) when (i < 10) { Thread.Sleep(50); }
            }
        }

        /// <summary>
        /// Reads the box's private msgbox_text field and falls back to the window caption when that
        /// field is missing or not a string.
        /// </summary>
        public static string BoxText(Form box) => (box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string) ?? box.Text;

        /// <summary>
        /// Recorded as answered before the click is posted, so the next poll skips it. The button
        /// carrying the wanted result is clicked on the box's thread; without one the box's
        /// DialogResult is set directly.
        /// </summary>
        void Click(Form box, DialogResult result)
        {
            answered.Add(box);
            MessageBoxes.Add(BoxText(box));
            var buttons = box.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as Button[];
            var button = buttons?.FirstOrDefault(b => b != null && b.DialogResult == result);
            box.BeginInvoke(new Action(() => { if (button != null) button.PerformClick(); else box.DialogResult = result; }));
        }

        public void ClickNext() => ClickButton(Dialog, "buttonNext");
        public void ClickCancel() => ClickButton(Dialog, "buttonCancel");
        public bool NextEnabled => Read(() => ((Button)GetField(Dialog, "buttonNext")).Enabled);

        // Posted, not waited for, so that a message box it opens can be answered.
        public void ClickButton(Control owner, string name)
        {
            var button = (Button)FindControl(owner, name);
            // Enabled and Visible are read through Invoke on the button's thread; a button not
            // ready within 30 s fails the wait.
            WaitUntil(() => (bool)button.Invoke(new Func<bool>(() => button.Enabled && button.Visible)), TimeSpan.FromSeconds(30), name + " enabled");
            button.BeginInvoke(new Action(button.PerformClick));
        }

        /// <summary>
        /// FindControl and the assignment both run on the owner's UI thread.
        /// </summary>
        public void Type(Control owner, string name, string text) => owner.Invoke(new Action(() => FindControl(owner, name).Text = text));

        public void SetChecked(Control owner, string name, bool value) => owner.Invoke(new Action(() => ((CheckBox)FindControl(owner, name)).Checked = value));

        public Form WaitForForm(string typeName, TimeSpan? timeout = null)
        {
            Form form = null;
            WaitUntil(() => (form = OpenForms(typeName).FirstOrDefault()) != null, timeout ?? DefaultTimeout, "form " + typeName, allowBoxes: true);
            return form;
        }

        /// <summary>
        /// Tries a field of that name on the owner first, then searches the Controls tree by Name
        /// recursively; neither found throws.
        /// </summary>
        public static Control FindControl(Control owner, string name)
        {
            if (GetField(owner, name) is Control c) return c;
            return owner.Controls.Find(name, true).FirstOrDefault() ?? throw new ArgumentException("No control " + name + " in " + owner.Name);
        }

        /// <summary>
        /// Runs inline when already on the UI thread, as inside an OnPageHidden action, and through
        /// Invoke otherwise.
        /// </summary>
        public T Read<T>(Func<T> read) => Dialog.InvokeRequired ? (T)Dialog.Invoke(read) : read();

        // Runs the action on the UI thread as the page leaves the screen.
        public void OnPageHidden(int index, Action action)
        {
            var page = Page(index);
            // done limits the action to the first hide; the handler itself stays attached.
            bool done = false;
            page.VisibleChanged += (s, e) => { if (!page.Visible && !done) { done = true; action(); } };
        }

        /// <summary>
        /// Under Mono the check asks the WMI question first; Yes lets it go on to the install
        /// folder page.
        /// </summary>
        public void RunSystemCheck()
        {
            AnswerMessageBox(LangResourcesManager.GetString("Err_WMIError"), DialogResult.Yes);
            WaitForPage(InstallDirectory);
        }

        public void ChooseFolder(string folder)
        {
            WaitForPage(InstallDirectory);
            // currentIndex is set before PageShown fills the box.
            var box = FindControl(Page(InstallDirectory), "textBox1");
            // An empty box means PageShown has not run yet, and typing before it would be
            // overwritten.
            WaitUntil(() => Read(() => box.Text) != "", TimeSpan.FromSeconds(30), "the install folder page's PageShown");
            Type(Page(InstallDirectory), "textBox1", folder);
            ClickNext();
            WaitForPage(InstallReady);
        }

        public void GoToProxyPage()
        {
            WaitForPage(InstallReady);
            ClickNext();
            WaitForPage(Proxy);
        }

        public void ConnectWithoutProxy()
        {
            GoToProxyPage();
            TestConnectionWithoutProxy();
        }

        public void TestConnectionWithoutProxy()
        {
            // button1 is the page's connection test button; with the proxy unchecked the test goes
            // out directly and must report success before Next opens.
            SetChecked(Page(Proxy), "chk_setProxy", false);
            ClickButton(Page(Proxy), "button1");
            AnswerMessageBox(LangResourcesManager.GetString("Mes_ConnectionTestSuccess"), DialogResult.OK);
            WaitUntil(() => NextEnabled, TimeSpan.FromSeconds(30), "Next after the connection test");
        }

        public void DownloadAndInstall()
        {
            ClickNext();
            WaitForPage(Finish, TimeSpan.FromMinutes(5));
        }

        public void RunNormalInstall(string folder)
        {
            RunSystemCheck();
            ChooseFolder(folder);
            ConnectWithoutProxy();
            DownloadAndInstall();
        }

        // Polls, answering boxes Answer covers; fails on a timeout, a UI error, the dialog's end or another box.
        public void WaitUntil(Func<bool> condition, TimeSpan timeout, string what, bool allowBoxes = false)
        {
            var watch = Stopwatch.StartNew();
            // Time the first unexpected box was seen; a box still open more than 2 s later fails
            // the wait, which gives standing rules and posted closes time to act.
            DateTime boxSince = DateTime.MaxValue;
            while (true)
            {
                if (uiError != null) throw new InvalidOperationException("Error in the UI thread while waiting for " + what, uiError);
                AnswerStanding();
                // The condition runs only once a handle exists, so conditions that call Invoke on
                // the dialog are safe to evaluate.
                if (Dialog != null && Dialog.IsHandleCreated && condition()) return;
                // The uiThread check keeps a harness whose thread never started from being
                // reported as closed.
                if (!IsRunning && uiThread != null) throw new InvalidOperationException("The dialog closed while waiting for " + what + Describe());
                if (!allowBoxes && OpenBoxes().Any())
                {
                    if (boxSince == DateTime.MaxValue) boxSince = DateTime.Now;
                    else if (DateTime.Now - boxSince > TimeSpan.FromSeconds(2))
                        throw new InvalidOperationException("Unexpected message box while waiting for " + what + Describe());
                }
                if (watch.Elapsed > timeout) throw new TimeoutException("Timed out waiting for " + what + Describe());
                Thread.Sleep(100);
            }
        }

        void AnswerStanding()
        {
            foreach (var box in OpenBoxes())
            {
                var rule = standing.FirstOrDefault(r => BoxText(box).Contains(r.Key));
                // FirstOrDefault on no match gives a default pair whose Key is null, which stands
                // for "no rule".
                if (rule.Key != null) Click(box, rule.Value);
            }
        }

        string Describe()
        {
            string boxes = string.Join(" | ", OpenBoxes().Select(BoxText));
            // The page shows as -1 while the dialog has no handle, as CurrentIndex is not read
            // then.
            return string.Format(" (page {0}, open boxes: [{1}], answered: [{2}], failure: {3})",
                Dialog?.IsHandleCreated == true ? CurrentIndex : -1, boxes, string.Join(" | ", MessageBoxes), FailureMessage);
        }

        /// <summary>
        /// Looks only at instance fields declared or public on the runtime type, so private fields
        /// of base classes are not found; a missing field gives null.
        /// </summary>
        public static object GetField(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target);

        public static int CountOf(string text, string part)
        {
            int count = 0;
            // The search restarts one character after each hit, so overlapping matches count:
            // "aaa" holds "aa" twice.
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) count++;
            return count;
        }

        /// <summary>
        /// Joins every InsManager_*.log in the folder, with the log folder under TEMP as the
        /// default.
        /// </summary>
        public static string ManagerLog(string folder = null) =>
            string.Join("\n", Directory.GetFiles(folder ?? LogDir, "InsManager_*.log").Select(File.ReadAllText));
    }
}
