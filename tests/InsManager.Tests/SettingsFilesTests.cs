/*
 * Tests that write the install settings files into a shared folder under the common
 * application-data directory and read them back: portal paths, install information, properties and
 * the customer code. Each test instance first stashes and deletes any settings files already
 * there, so every test starts with none. Dispose deletes whatever the test wrote, restores the
 * stashed bytes and removes the folder only if this instance created it and it is now empty. The
 * StartupScope field adds a temp folder and puts program statics back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZenroTro.InsManager.inCAD.Exchange;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Tests
{
    // The shared folder is made first: under Mono the ACL calls after creating it throw.
    public class SettingsFilesTests : IDisposable
    {
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraviTro Frames");
        /// <summary>
        /// These are the only files stashed and cleaned up; any other file a test leaves in Folder
        /// would stop the folder from being removed.
        /// </summary>
        private static readonly string[] Files = { "AppInfo.msmrd", "AppProp.msmrd", "Frames.msmrd", "FramesViewer.msmrd" };
        /// <summary>
        /// A field initializer, so the scope resets program statics before the constructor body
        /// touches any settings file.
        /// </summary>
        private readonly StartupScope scope = new StartupScope();
        /// <summary>
        /// Read before the constructor creates the folder, so Dispose can tell a folder it made
        /// from one that was already there.
        /// </summary>
        private readonly bool folderExisted = Directory.Exists(Folder);
        private readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

        public SettingsFilesTests()
        {
            // Only files that exist are stashed, so Dispose recreates exactly those and no empty
            // placeholders.
            foreach (var path in Files.Select(f => Path.Combine(Folder, f)).Where(File.Exists))
            {
                saved[path] = File.ReadAllBytes(path);
                File.Delete(path);
            }
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            // Deleting every known file before restoring ensures no file the test wrote survives
            // when nothing was stashed for it.
            foreach (var f in Files) File.Delete(Path.Combine(Folder, f));
            foreach (var s in saved) File.WriteAllBytes(s.Key, s.Value);
            // Directory.Delete is non-recursive here, so the emptiness check is what lets it
            // succeed.
            if (!folderExisted && !Directory.EnumerateFileSystemEntries(Folder).Any()) Directory.Delete(Folder);
            scope.Dispose();
        }

        [Fact]
        public void PortalLinksAreWrittenAndReadBack()
        {
            ApplicationInstallSettings.WriteApplicationInfomation(new ApplicationInstallSettings.ApplicationInfomation("en", "GRM", "/opt/f"));
            ApplicationInstallSettings.WriteApplicationPath(ApplicationName.Frames, @"/opt/f\Frames\Frames.exe");
            ApplicationInstallSettings.WriteApplicationPath(ApplicationName.FramesViewer, @"/opt/f\Frames\FramesViewer.exe");
            // Forty keys "Key0".."Key39" with 20-character values push AppProp.msmrd past 1 KiB,
            // which the next line checks before the paths are read.
            ApplicationInstallSettings.WriteApplicationProperties(Enumerable.Range(0, 40).ToDictionary(i => "Key" + i, i => new string('v', 20)));
            Assert.True(new FileInfo(Path.Combine(Folder, "AppProp.msmrd")).Length > 1024);

            var paths = ApplicationInstallSettings.GetApplicationPaths();

            Assert.Equal(2, paths.Count); // AppInfo.msmrd and AppProp.msmrd beside them are skipped
            Assert.Equal(@"/opt/f\Frames\Frames.exe", paths[ApplicationName.Frames]);
            Assert.Equal(@"/opt/f\Frames\FramesViewer.exe", paths[ApplicationName.FramesViewer]);
        }

        [Fact]
        public void InstallInformationIsWrittenAndReadBack()
        {
            // The constructor removed the file, so reading before any write gives null.
            Assert.Null(ApplicationInstallSettings.GetApplicationInfomation());

            ApplicationInstallSettings.WriteApplicationInfomation(new ApplicationInstallSettings.ApplicationInfomation("en", "GRM", "/opt/f"));
            var info = ApplicationInstallSettings.GetApplicationInfomation();

            Assert.Equal(new[] { "en", "GRM", "/opt/f" }, new[] { info.Language, info.Subsidiary, info.InstallDir });
        }

        [Fact]
        public void PropertiesAreAddedReplacedAndReset()
        {
            Assert.Null(ApplicationInstallSettings.GetApplicationProperties());

            Assert.True(ApplicationInstallSettings.WriteApplicationProperties(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }));
            // The two-argument overload merges: "a" becomes "3" and "b" is kept.
            Assert.True(ApplicationInstallSettings.WriteApplicationProperties("a", "3"));
            Assert.Equal(new Dictionary<string, string> { { "a", "3" }, { "b", "2" } }, ApplicationInstallSettings.GetApplicationProperties());

            // Passing false replaces the whole set, so only { c = 4 } remains.
            Assert.True(ApplicationInstallSettings.WriteApplicationProperties("c", "4", false));
            Assert.Equal(new Dictionary<string, string> { { "c", "4" } }, ApplicationInstallSettings.GetApplicationProperties());

            ApplicationInstallSettings.WriteInstallApplicationInfo("Frames", "k");
            Assert.True(ApplicationInstallSettings.UninstallApplicationInfo("Frames"));
            // Uninstall must remove the "[INS]Frames" entry that the install call stored among the
            // properties.
            Assert.DoesNotContain("[INS]Frames", ApplicationInstallSettings.GetApplicationProperties().Keys);
        }

        [Fact]
        public void CustomerCodeFromFileIsRegisteredAndReadBack()
        {
            var file = Path.Combine(scope.Dir, "regcode.txt");
            // The trailing CRLF shows that a line break after the code still reads back as
            // CUST-0042.
            File.WriteAllText(file, CustomerIDRegister.CreateRegistryCode("CUST-0042") + "\r\n");

            Assert.True(CustomerIDRegister.RegisterCustomerCodeFromFile(file));

            Assert.Equal("CUST-0042", ApplicationInstallSettings.GetApplicationProperties()["customId"]);
            Assert.Equal("CUST-0042", CustomerIDRegister.GetCustomerCodeFromFile(file));
        }

        [Theory]
        [InlineData("bm90IGEgY29kZQ==", false, "CUST-0042")] // not one of its codes: nothing written
        [InlineData("", true, "")] // empty file clears the code
        public void CustomerCodeFileThatHoldsNoCode(string content, bool result, string stored)
        {
            // A valid code is stored first, so each row shows whether reading the file keeps it or
            // overwrites it.
            Assert.True(CustomerIDRegister.RegisterCustomerCode(CustomerIDRegister.CreateRegistryCode("CUST-0042")));
            var file = Path.Combine(scope.Dir, "regcode.txt");
            File.WriteAllText(file, content);

            Assert.Equal(result, CustomerIDRegister.RegisterCustomerCodeFromFile(file));
            Assert.Equal(stored, ApplicationInstallSettings.GetApplicationProperties()["customId"]);
        }
    }
}
