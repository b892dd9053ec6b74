/*
 * Checks that Program.ParseArgs maps flags to BootstrapOptions and that
 * Program.BuildDownloadBaseUrl picks a base URL from those options.
 */
using System;
using Xunit;

namespace IxneVio.EmTroLy.Setup.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ParseArgsAppliesMainsRules()
        {
            // "--QUIET" shows that flags match regardless of case, and "--unknown" is ignored
            // rather than rejected.
            BootstrapOptions o = Program.ParseArgs(new[] { "--QUIET", "--download-only", "--out", "a.exe",
                "--render-preview", "p.png", "--version", "1.0.24", "--test-loopback-port", "8080", "--unknown" });
            Assert.True(o.Quiet);
            Assert.True(o.DownloadOnly);
            Assert.Equal("a.exe", o.OutFile);
            Assert.Equal("p.png", o.RenderPreviewFile);
            // A bare "1.0.24" gains a "v" prefix; the next line shows that spaces are trimmed and
            // an existing prefix is not doubled.
            Assert.Equal("v1.0.24", o.VersionTag);
            Assert.Equal(8080, o.TestLoopbackPort);
            Assert.Equal("v1.0.24", Program.ParseArgs(new[] { "--version", " v1.0.24 " }).VersionTag);

            // A two-part version throws ArgumentException, and so do ports 0 and 65536, just
            // outside 1 to 65535.
            Assert.Throws<ArgumentException>(() => Program.ParseArgs(new[] { "--version", "1.0" }));
            Assert.Throws<ArgumentException>(() => Program.ParseArgs(new[] { "--test-loopback-port", "0" }));
            Assert.Throws<ArgumentException>(() => Program.ParseArgs(new[] { "--test-loopback-port", "65536" }));

            // A flag with no value after it does not throw: --out stays an empty string and the
            // port stays 0.
            BootstrapOptions trailing = Program.ParseArgs(new[] { "--out" });
            Assert.Equal(String.Empty, trailing.OutFile);
            Assert.Equal(0, Program.ParseArgs(new[] { "--quiet", "--test-loopback-port" }).TestLoopbackPort);
        }

        [Fact]
        public void BuildDownloadBaseUrlPrefersLoopbackThenVersionThenLatest()
        {
            // A loopback port wins over a version; with the port set back to 0 the tag's release
            // URL is used, and with no arguments the latest-release URL is used.
            BootstrapOptions o = Program.ParseArgs(new[] { "--version", "1.0.24", "--test-loopback-port", "8080" });
            Assert.Equal("http://127.0.0.1:8080/download", Program.BuildDownloadBaseUrl(o));
            o.TestLoopbackPort = 0;
            Assert.Equal("https://github.com/garnetra/installer_emtroly/releases/download/v1.0.24", Program.BuildDownloadBaseUrl(o));
            Assert.Equal("https://github.com/garnetra/installer_emtroly/releases/latest/download",
                Program.BuildDownloadBaseUrl(Program.ParseArgs(new String[0])));
        }
    }
}
