/*
 * Tests for the download and post-install helpers: checksum comparison, refusals of the
 * install-count file, the proxy lines written into ModelNumberConfig.csv, and file downloads from
 * the local server. Each class takes its folder from a StartupScope and disposes the scope after
 * each test. The proxy tests also set INSTALLDIR and the AppInformation proxy fields, which are
 * static state shared with other code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZenroTro.InsManager.inCAD.Components;
using ZenroTro.InsManager.Offline;
using ZenroTro.InsManager.Source;

namespace ZenroTro.InsManager.Tests
{
    public class CheckSumTests : IDisposable
    {
        private readonly StartupScope scope = new StartupScope();

        public void Dispose() => scope.Dispose();

        /// <summary>
        /// The hash given is compared as a lower-case hex string. The same digest in upper case
        /// fails, as does other content, and a missing file gives false instead of an exception.
        /// </summary>
        [Theory]
        [InlineData("abc", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", true)]
        [InlineData("abc", "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", false)] // lower-case hex only
        [InlineData("abd", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", false)]
        [InlineData(null, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", false)] // no file
        public void CheckSumComparesSha256(string content, string hash, bool expected)
        {
            var file = Path.Combine(scope.Dir, "download.zip");
            // With null content no file is written, so CheckSum is called on a path that does not
            // exist.
            if (content != null) File.WriteAllText(file, content);

            Assert.Equal(expected, Source.WebClient.CheckSum(file, hash));
        }
    }

    // Only refusals: no valid count file and no key for one are made here.
    public class InstallCountInfoTests : IDisposable
    {
        private static readonly byte[] Key = new byte[16], IV = new byte[16];
        private readonly StartupScope scope = new StartupScope();

        public void Dispose() => scope.Dispose();

        [Fact]
        public void MissingCountFileIsNotFound()
        {
            // No insinfo.msmrd under the folder gives NG_NotFound.
            Assert.Equal(InstallCountInfo.Status.NG_NotFound, InstallCountInfo.ReadInstallCountInfo(scope.Dir, Key, IV).ReadStatus);
        }

        [Fact]
        public void CountFileThatDoesNotDecryptWithTheKeyIsRefused()
        {
            Directory.CreateDirectory(Path.Combine(scope.Dir, "MSM_RD"));
            // The file exists and is 32 bytes long, but its content is not a record that decrypts
            // with Key and IV. The status is therefore NG_DeviceNotMatch, not NG_NotFound.
            File.WriteAllBytes(Path.Combine(scope.Dir, "MSM_RD", "insinfo.msmrd"), Encoding.ASCII.GetBytes("not an install count file, 32 b."));

            Assert.Equal(InstallCountInfo.Status.NG_DeviceNotMatch, InstallCountInfo.ReadInstallCountInfo(scope.Dir, Key, IV).ReadStatus);
        }
    }

    public class ProxySettingWriterTests : IDisposable
    {
        private const string Original = "ModelNumber,A-100\r\nServer,example\r\n";
        private readonly StartupScope scope = new StartupScope();
        private readonly string csv;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from the original CSV
        /// and from proxy use turned on. INSTALLDIR tells the writer where Frames/Config is.
        /// </summary>
        public ProxySettingWriterTests()
        {
            Environment.SetEnvironmentVariable("INSTALLDIR", scope.Dir);
            Directory.CreateDirectory(Path.Combine(scope.Dir, "Frames", "Config"));
            csv = Path.Combine(scope.Dir, "Frames", "Config", "ModelNumberConfig.csv");
            File.WriteAllText(csv, Original);
            AppInformation.UseProxy = true;
            AppInformation.ProxyAddress = "proxy.local";
            AppInformation.ProxyPort = "3128";
            AppInformation.ProxyUserName = "alice";
            AppInformation.ProxyPassword = "s3cret";
        }

        public void Dispose() => scope.Dispose();

        [Fact]
        public void ProxyLinesArePrependedAndTheOriginalKept()
        {
            // True means the proxy lines were written.
            Assert.True(ProxySettingWriter.WriteProxySetting());

            var text = File.ReadAllText(csv);
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // The first three lines hold the flag, server and port in plain text.
            Assert.Equal(new[] { "UseProxySetting,1", "ProxyServer,proxy.local", "ProxyPort,3128" }, lines.Take(3));
            // The user ID and password are written as Base64-shaped text, and the password never
            // appears as given.
            Assert.Matches(@"^ProxyID,[A-Za-z0-9+/]+=*$", lines[3]);
            Assert.Matches(@"^ProxyPassword,[A-Za-z0-9+/]+=*$", lines[4]);
            Assert.DoesNotContain("s3cret", lines[4]);
            // The original content follows the new lines unchanged, ending with a newline.
            Assert.EndsWith("\n" + Original + Environment.NewLine, text);
        }

        [Fact]
        public void FileThatHasProxySettingsIsLeftAlone()
        {
            // A file that already has a ProxyServer line makes the writer return false and leave
            // the file untouched.
            File.WriteAllText(csv, "ProxyServer,other\r\n");

            Assert.False(ProxySettingWriter.WriteProxySetting());
            Assert.Equal("ProxyServer,other\r\n", File.ReadAllText(csv));
        }

        [Fact]
        public void NoProxyWritesNothing()
        {
            // With proxy use off, the writer reports success but changes nothing.
            AppInformation.UseProxy = false;

            Assert.True(ProxySettingWriter.WriteProxySetting());
            Assert.Equal(Original, File.ReadAllText(csv));
        }
    }

    // The stand-in server ignores Range.
    public class DownloaderTests : IDisposable
    {
        private const string Url = "http://localhost:8080/ALBERIO/chklist.txt";
        /// <summary>
        /// The file the test server serves for Url, used to compare the downloaded bytes.
        /// </summary>
        private static string Served => Path.Combine(DialogHarness.ServerDir, "ALBERIO", "chklist.txt");
        private readonly StartupScope scope = new StartupScope();

        public void Dispose() => scope.Dispose();

        [Fact]
        public async Task DownloadWithoutHandlersEndsWithTheFile()
        {
            string path = Path.Combine(scope.Dir, "chklist.txt");

            // The async download without progress or completion handlers still returns true and
            // leaves the complete file.
            Assert.True(await new Downloader().DownloadFileAsync(Url, path));
            Assert.Equal(File.ReadAllBytes(Served), File.ReadAllBytes(path));
        }

        [Fact]
        public void PartFileIsReplacedWhenTheServerSendsTheWholeFile()
        {
            string path = Path.Combine(scope.Dir, "chklist.txt");
            // An earlier partial file sits at the target. Because the whole file comes back, the
            // result equals the served file, with "part" replaced rather than prepended.
            File.WriteAllText(path, "part");

            Assert.True(new Downloader().DownloadFile(Url, path));
            Assert.Equal(File.ReadAllBytes(Served), File.ReadAllBytes(path));
        }
    }
}
