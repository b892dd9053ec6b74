/*
 * Runs Program's quiet download path against a local ReleaseServer and checks the returned paths,
 * the leftover files, the requests the server saw and the error text. xUnit makes a new instance
 * for each test and disposes it afterwards, so each test has its own server, port and temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace IxneVio.EmTroLy.Setup.Tests
{
    public class QuietDownloadTests : IDisposable
    {
        private readonly ReleaseServer _server = new ReleaseServer();
        private readonly String _dir = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        private readonly String _out;

        public QuietDownloadTests()
        {
            Directory.CreateDirectory(_dir);
            _out = Path.Combine(_dir, "emtroly.exe");
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        private BootstrapOptions QuietOptions(Int32 port, params String[] more)
        {
            return Program.ParseArgs(new[] { "--quiet", "--test-loopback-port", port.ToString() }.Concat(more).ToArray());
        }

        /// <summary>
        /// Expects the download to throw and returns Program's friendly text for that exception; a
        /// download that succeeds fails the test instead.
        /// </summary>
        private String FailureMessage(BootstrapOptions options)
        {
            try { Program.DownloadAndVerifyInstaller(options, null, null); }
            catch (Exception ex) { return Program.FormatFriendlyErrorMessage(ex); }
            throw new Xunit.Sdk.XunitException("the download did not fail");
        }

        [Fact]
        public void QuietRunDownloadsVerifiesAndLaunchesTheInstaller()
        {
            BootstrapOptions options = QuietOptions(_server.Port, "--out", _out);
            Program.ConfigureTls();
            List<KeyValuePair<String, Int32>> reports = new List<KeyValuePair<String, Int32>>();
            // The last progress report must reach 100, and one report must name v1.0.24, the tag
            // built from the manifest's 1.0.24.
            String exe = Program.DownloadAndVerifyInstaller(options, (text, pct) => reports.Add(new KeyValuePair<String, Int32>(text, pct)), null);
            Assert.Equal(_out, exe);
            Assert.Equal(_server.Installer, File.ReadAllBytes(exe));
            Assert.Equal(100, reports.Last().Value);
            Assert.Contains(reports, r => r.Key.Contains("v1.0.24"));

            // The launched exe is expected to write started.txt into _dir, holding its working
            // directory; the poll allows it 30 seconds.
            Program.LaunchInstaller(exe);
            String started = Path.Combine(_dir, "started.txt");
            Stopwatch clock = Stopwatch.StartNew();
            while (!File.Exists(started) && clock.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(100);
            // The file can exist before its text is written, so a short pause comes before the
            // read.
            Thread.Sleep(200);
            Assert.Contains(_dir, File.ReadAllText(started));
        }

        [Fact]
        public void ChecksumThatFailsOrIsMissingIsRefusedAndLeavesNoFile()
        {
            // A wrong checksum and text with no checksum must each throw InvalidDataException and
            // leave nothing in _dir.
            _server.SetSha256Text(new String('0', 64) + "  emtroly.exe\n");
            Assert.Throws<InvalidDataException>(() => Program.DownloadAndVerifyInstaller(QuietOptions(_server.Port, "--out", _out), null, null));
            Assert.Empty(Directory.GetFiles(_dir));

            _server.SetSha256Text("no checksum here");
            Assert.Throws<InvalidDataException>(() => Program.DownloadAndVerifyInstaller(QuietOptions(_server.Port, "--out", _out), null, null));
            Assert.Empty(Directory.GetFiles(_dir));
        }

        [Fact]
        public void CacheKeepsOnlyThisReleaseAndReusesIt()
        {
            String previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, which puts the cache
            // inside _dir; the StartsWith check confirms this, and finally restores the variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            try
            {
                String cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"IxneVio\EmTroLy\bootstrap");
                Directory.CreateDirectory(cache);
                // With no --out the result goes to the cache, where the older release's file must
                // be removed.
                File.WriteAllText(Path.Combine(cache, "emtroly-1.0.23.exe"), "old");

                String first = Program.DownloadAndVerifyInstaller(QuietOptions(_server.Port), null, null);
                Assert.Equal(Path.Combine(cache, "emtroly-1.0.24.exe"), first);
                Assert.StartsWith(_dir, first);
                Assert.False(File.Exists(Path.Combine(cache, "emtroly-1.0.23.exe")));

                String second = Program.DownloadAndVerifyInstaller(QuietOptions(_server.Port), null, null);
                Assert.Equal(first, second);
                // The second call returns the same path while the exe was requested only once, so
                // the cached copy was reused.
                Assert.Single(_server.Requested, "/download/emtroly.exe");
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            }
        }

        [Fact]
        public void FailuresBecomeFriendlyMessages()
        {
            // Each status set on the checksum path must appear in the message with its code; a
            // port with nothing listening gives the network text, and other exceptions keep their
            // own message after a fixed prefix.
            _server.Statuses["/download/emtroly.exe.sha256"] = 404;
            Assert.Contains("đang hoàn tất đóng gói (404)", FailureMessage(QuietOptions(_server.Port, "--out", _out)));
            _server.Statuses["/download/emtroly.exe.sha256"] = 429;
            Assert.Contains("giới hạn lượt tải đồng thời (429)", FailureMessage(QuietOptions(_server.Port, "--out", _out)));
            _server.Statuses["/download/emtroly.exe.sha256"] = 503;
            Assert.Contains("bận tạm thời (503)", FailureMessage(QuietOptions(_server.Port, "--out", _out)));
            Assert.StartsWith("Không kết nối được mạng tới GitHub", FailureMessage(QuietOptions(ReleaseServer.FreePort(), "--out", _out)));
            Assert.Equal("Không tải được bộ cài mới nhất: boom", Program.FormatFriendlyErrorMessage(new IOException("boom")));
        }

        [Fact]
        public void LoopbackModeRefusesARedirectAwayFrom127001()
        {
            // localhost is the same server under another host name; the mirror path appearing in
            // Requested shows the redirect was followed, yet the download must still throw and
            // write nothing.
            _server.Redirects["/download/emtroly.exe"] = "http://localhost:" + _server.Port + "/mirror/emtroly.exe";
            _server.Files["/mirror/emtroly.exe"] = _server.Installer;
            WebException ex = Assert.Throws<WebException>(() => Program.DownloadAndVerifyInstaller(QuietOptions(_server.Port, "--out", _out), null, null));
            Assert.Equal("Chỉ chấp nhận kết nối HTTPS an toàn.", ex.Message);
            Assert.Contains("/mirror/emtroly.exe", _server.Requested);
            Assert.Empty(Directory.GetFiles(_dir));
        }
    }
}
