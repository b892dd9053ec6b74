using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
namespace IxneVio.EmTroLy.Setup
{
    /// <summary>
    /// Carries the parsed command-line settings: ParseArgs fills it, Main picks the run mode from
    /// Quiet, DownloadOnly and RenderPreviewFile, and DownloadAndVerifyInstaller reads OutFile,
    /// VersionTag and TestLoopbackPort to decide where to download from and where to write.
    /// </summary>
    internal sealed class BootstrapOptions
    {
        /// <summary>
        /// Only read in quiet mode, where it makes Main return 0 right after the download and hash
        /// check instead of starting the installer.
        /// </summary>
        public bool DownloadOnly;
        public bool Quiet;
        /// <summary>
        /// When non-blank, the installer is written to this exact path (made absolute), and
        /// cached-installer cleanup is skipped.
        /// </summary>
        public string OutFile = String.Empty;
        /// <summary>
        /// Always stored with a leading "v" and selects the tag-specific release folder instead of
        /// the latest one.
        /// </summary>
        public string VersionTag = String.Empty; // strictly parsed, e.g. v1.0.24
        public string RenderPreviewFile = String.Empty;
        public int TestLoopbackPort;
    }
    internal static class Program
    {
        private const String OfficialReleaseRoot =
            "https://github.com/garnetra/installer_emtroly/releases";
        private const String UserAgentValue =
            "IxneVio-EmTroLy-Setup/1.1";
/// <summary>
/// Exit codes: 2 for a bad argument, 1 for a non-64-bit OS or a quiet-mode failure, 0 for quiet
/// success or when another instance already holds the mutex; the windowed paths return whatever the
/// window sets as ExitCode.
/// </summary>
[STAThread]
        private static Int32 Main(String[] args)
        {
            BootstrapOptions options;
            // ParseArgs only throws ArgumentException for a malformed --version or
            // --test-loopback-port value, and the message goes to stderr.
            try { options = ParseArgs(args); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }
            if (!Environment.Is64BitOperatingSystem)
            {
                if (!options.Quiet)
                {
                    MessageBox.Show("Bộ cài Em Trợ Lý yêu cầu Windows 10/11 64-bit (x64).",
                        "Em Trợ Lý — Anh Lập Trình", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return 1;
            }
            // Must run before any request, because the protocol setting on ServicePointManager
            // applies process-wide to the HttpWebRequest calls made later.
            ConfigureTls();
            // Quiet mode passes null for both callbacks, so there is no progress output and no way
            // to cancel; any exception becomes exit code 1.
            if (options.Quiet)
            {
                try
                {
                    String exe = DownloadAndVerifyInstaller(options, null, null);
                    if (!options.DownloadOnly) LaunchInstaller(exe);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
            // The preview path skips the single-instance mutex, so it can run while a normal setup
            // window is open.
            if (!String.IsNullOrWhiteSpace(options.RenderPreviewFile))
            {
                System.Windows.Application app = new System.Windows.Application();
                SetupWindow win = new SetupWindow(options);
                app.Run(win);
                return win.ExitCode;
            }
            Boolean newInstance;
            // The Local\ prefix limits the name to the current session; a second launch sees
            // newInstance false and exits 0 without showing a window.
            using(Mutex mutex = new Mutex(true, @"Local\EmTroLy-Bootstrap-Setup-SingleInstance", out newInstance))
            {
                if(!newInstance) return 0;
                System.Windows.Application app = new System.Windows.Application();
                SetupWindow win = new SetupWindow(options);
                app.Run(win);
                return win.ExitCode;
            }
        }
        internal static void ConfigureTls()
        {
            // If the combined TLS 1.2 and 1.3 value is rejected, the catch falls back to TLS 1.2
            // alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        }
        internal static BootstrapOptions ParseArgs(String[] args)
        {
            BootstrapOptions options = new BootstrapOptions();
            // A null array yields all defaults.
            if (args == null) return options;
            for (Int32 i = 0; i < args.Length; i++)
            {
                // A null element becomes empty, matches no flag and is ignored; unknown arguments
                // are ignored the same way.
                String arg = args[i] ?? String.Empty;
                if (String.Equals(arg, "--download-only", StringComparison.OrdinalIgnoreCase))
                {
                    options.DownloadOnly = true;
                    continue;
                }
                if (String.Equals(arg, "--quiet", StringComparison.OrdinalIgnoreCase))
                {
                    options.Quiet = true;
                    continue;
                }
                // Value flags need a following element; a trailing "--out" with nothing after it
                // fails the bounds check and is ignored. ++i consumes the value so it is never
                // read as a flag.
                if (String.Equals(arg, "--out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    options.OutFile = args[++i];
                    continue;
                }
                if (String.Equals(arg, "--render-preview", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    options.RenderPreviewFile = args[++i];
                    continue;
                }
                if (String.Equals(arg, "--version", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    String raw = (args[++i] ?? String.Empty).Trim();
                    // Accepts an optional lowercase v and three or four numeric parts: "1.0.24" is
                    // stored as "v1.0.24", "v1.0.24" unchanged, while "1.0" or "V1.0.24" throws.
                    if (!Regex.IsMatch(raw, @"^v?[0-9]+\.[0-9]+\.[0-9]+(\.[0-9]+)?$"))
                        throw new ArgumentException("Invalid version format.");
                    options.VersionTag = raw.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? raw : "v" + raw;
                    continue;
                }
                if (String.Equals(arg, "--test-loopback-port", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    Int32 port;
                    // Non-numeric text, "0" or "70000" all throw.
                    if (!Int32.TryParse(args[++i], out port) || port < 1 || port > 65535)
                        throw new ArgumentException("Invalid loopback port.");
                    options.TestLoopbackPort = port;
                    continue;
                }
            }
            return options;
        }
        /// <summary>
        /// Precedence is loopback port, then version tag, then latest; the installer, hash and
        /// manifest file names are appended to the returned base.
        /// </summary>
        internal static String BuildDownloadBaseUrl(BootstrapOptions options)
        {
            if (options.TestLoopbackPort > 0)
                return "http://127.0.0.1:" + options.TestLoopbackPort + "/download";
            
            // Tag v1.0.24 gives the release root plus /download/v1.0.24; with no tag, the root
            // plus /latest/download is used.
            if (!String.IsNullOrEmpty(options.VersionTag))
                return OfficialReleaseRoot + "/download/" + options.VersionTag;
                
            return OfficialReleaseRoot + "/latest/download";
        }
        /// <summary>
        /// Turns an exception into a Vietnamese user message: the HTTP status is checked first,
        /// then the transport status, then the raw message; a null exception yields the generic
        /// text.
        /// </summary>
        internal static String FormatFriendlyErrorMessage(Exception ex)
        {
            String message = ex == null ? String.Empty : ex.Message ?? String.Empty;
            WebException web = ex as WebException;
            if (web != null)
            {
                // Response is only set when the server answered. Codes other than 404, 403, 429
                // and 500 or above fall through to the transport checks and then to the generic
                // message.
                HttpWebResponse resp = web.Response as HttpWebResponse;
                if (resp != null)
                {
                    Int32 code = (Int32)resp.StatusCode;
                    if (code == 404)
                        return "Phiên bản mới vừa được tạo trên GitHub và đang hoàn tất đóng gói (404). Bạn vui lòng đợi khoảng 1 phút rồi bấm \"Thử lại ngay\".";
                    if (code == 403 || code == 429)
                        return "Máy chủ GitHub đang tạm giới hạn lượt tải đồng thời (" + code + "). Bạn hãy đợi vài giây rồi bấm \"Thử lại ngay\".";
                    if (code >= 500)
                        return "Máy chủ GitHub đang bận tạm thời (" + code + "). Vui lòng bấm \"Thử lại ngay\" sau ít giây.";
                }
                if (web.Status == WebExceptionStatus.NameResolutionFailure
                    || web.Status == WebExceptionStatus.ConnectFailure)
                    return "Không kết nối được mạng tới GitHub. Bạn hãy kiểm tra Wi-Fi / Internet hoặc tường lửa rồi bấm \"Thử lại ngay\".";
                if (web.Status == WebExceptionStatus.Timeout)
                    return "Kết nối mạng bị quá thời gian chờ. Bạn hãy kiểm tra đường truyền rồi bấm \"Thử lại ngay\".";
            }
            if (String.IsNullOrWhiteSpace(message))
                return "Không tải được bộ cài mới nhất. Bạn hãy kiểm tra kết nối mạng rồi bấm \"Thử lại ngay\".";
            return "Không tải được bộ cài mới nhất: " + message;
        }
        /// <summary>
        /// Steps in order: resolve the base URL, read an optional version label, fetch the expected
        /// SHA-256, choose the target path, reuse a cached file whose hash matches, otherwise
        /// download to a part file, verify it, move it into place and prune older cached copies.
        /// Progress runs 8 at start, 10–96 while downloading, 98 while hashing and 100 when done.
        /// </summary>
        internal static String DownloadAndVerifyInstaller(BootstrapOptions options,
            Action<String, Int32> reportProgress, Func<Boolean> isCancelled)
        {
            String baseUrl = BuildDownloadBaseUrl(options);
            if (reportProgress != null)
                reportProgress("Đang kiểm tra phiên bản bộ cài mới nhất trên GitHub...", 8);
            // Empty when the manifest is missing or unreadable; the download still proceeds.
            String versionLabel = ReadLatestVersionLabel(baseUrl);
            String hashText = DownloadSmallText(baseUrl + "/emtroly.exe.sha256", 30000);
            // Takes the first 64-hex-digit token, so a line like "<hash>  emtroly.exe" also works;
            // it is lowercased to match ComputeSha256Hex output. A failure fetching this file
            // propagates to the caller.
            Match m = Regex.Match(hashText ?? String.Empty, @"\b([a-fA-F0-9]{64})\b");
            if (!m.Success) throw new InvalidDataException("Không đọc được mã kiểm tra an toàn SHA-256 từ máy chủ phát hành.");
            String expected = m.Groups[1].Value.ToLowerInvariant();
            String workDir;
            String stablePath;
            if (!String.IsNullOrWhiteSpace(options.OutFile))
            {
                // For a drive-root path, GetDirectoryName returns null and the directory creation
                // below is skipped.
                stablePath = Path.GetFullPath(options.OutFile);
                workDir = Path.GetDirectoryName(stablePath);
            }
            else
            {
                String local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                workDir = Path.Combine(local, @"IxneVio\EmTroLy\bootstrap");
                // Reuse cache only for this exact release, never an older raw "emtroly.exe".
                String releaseSegment = !String.IsNullOrEmpty(versionLabel)
                    ? Regex.Replace(versionLabel, "[^0-9A-Za-z._-]", "")
                    : expected.Substring(0, 12);
                stablePath = Path.Combine(workDir, "emtroly-" + releaseSegment + ".exe");
            }
            if (!String.IsNullOrEmpty(workDir)) Directory.CreateDirectory(workDir);
            // Reuse the current verified release if it is already present.
            if (File.Exists(stablePath))
            {
                // The whole cached file is hashed; on a mismatch execution falls through to a
                // fresh download that replaces it.
                String cachedHash = ComputeSha256Hex(stablePath);
                if (String.Equals(cachedHash, expected, StringComparison.OrdinalIgnoreCase))
                {
                    String label = !String.IsNullOrEmpty(versionLabel) ? " v" + versionLabel : String.Empty;
                    if (reportProgress != null)
                        reportProgress("Đã xác minh an toàn bộ cài" + label + "! Đang mở giao diện Em Trợ Lý...", 100);
                    CleanupOldCachedInstallers(workDir, stablePath, options.OutFile);
                    return stablePath;
                }
            }
            // An 8-hex-digit GUID suffix keeps each attempt's part file distinct; the finally
            // block removes it after a failure, cancellation or hash mismatch, and after a
            // successful Move it no longer exists.
            String temp = stablePath + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + "/emtroly.exe");
                req.Method = "GET";
                req.AllowAutoRedirect = true;
                req.UserAgent = UserAgentValue;
                // Ten minutes to get the response and two minutes per individual read.
                req.Timeout = 600000;
                req.ReadWriteTimeout = 120000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Checks the URI reached after redirects before any body bytes are written.
                    ValidateRedirectHost(resp.ResponseUri, options.TestLoopbackPort > 0);
                    // ContentLength is -1 when the server sends no length, which selects the fixed
                    // 50% branch below.
                    Int64 total = resp.ContentLength;
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 262144))
                    {
                        Byte[] buffer = new Byte[65536];
                        Int64 soFar = 0;
                        // Starting 500 ms in the past makes the first chunk report immediately.
                        Int32 lastTicks = Environment.TickCount - 500;
                        Int32 read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked once per chunk; the throw leaves the partial file for the
                            // finally block to delete.
                            if (isCancelled != null && isCancelled()) throw new OperationCanceledException("Đã hủy tải bộ cài.");
                            output.Write(buffer, 0, read);
                            soFar += read;
                            Int32 now = Environment.TickCount;
                            // Reports at most once per 100 ms, plus on the chunk where soFar
                            // reaches total so the final size is shown.
                            if (reportProgress != null && (now - lastTicks >= 100 || soFar == total))
                            {
                                lastTicks = now;
                                String label = !String.IsNullOrEmpty(versionLabel) ? " v" + versionLabel : String.Empty;
                                if (total > 0)
                                {
                                    // Scales to 96 and clamps to 10–96: 25 MB of 50 MB gives
                                    // 25*96/50 = 48.
                                    Int32 pct = (Int32)Math.Min(96L, Math.Max(10L, (soFar * 96L) / total));
                                    reportProgress(String.Format("Đang tải bộ cài Em Trợ Lý{0} ({1:0.0} / {2:0.0} MB)...", label, soFar / 1048576.0, total / 1048576.0), pct);
                                }
                                else
                                {
                                    reportProgress(String.Format("Đang tải bộ cài Em Trợ Lý{0} ({1:0.0} MB)...", label, soFar / 1048576.0), 50);
                                }
                            }
                        }
                    }
                }
                if (reportProgress != null) reportProgress("Đang đối chiếu mã kiểm tra toàn vẹn SHA-256...", 98);
                // Hashes after the streams are disposed, so every written byte is on disk.
                String actual = ComputeSha256Hex(temp);
                if (!String.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Mã kiểm tra SHA-256 của bộ cài không khớp. Đã hủy để bảo vệ máy tính của bạn.");
                // File.Move throws if the destination exists, so a stale file with a wrong hash is
                // deleted first; if that delete fails, Move throws instead.
                if (File.Exists(stablePath)) { try { File.Delete(stablePath); } catch { } }
                File.Move(temp, stablePath);
                CleanupOldCachedInstallers(workDir, stablePath, options.OutFile);
                if (reportProgress != null)
                    reportProgress("Đã tải xong và xác minh an toàn! Đang mở giao diện Em Trợ Lý...", 100);
                return stablePath;
            }
            finally
            {
                if (File.Exists(temp)) { try { File.Delete(temp); } catch { } }
            }
        }
        private static void ValidateRedirectHost(Uri finalUri, Boolean allowLoopback)
        {
            if (finalUri == null) throw new WebException("URL phản hồi không hợp lệ.");
            if (allowLoopback && String.Equals(finalUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)) return;
            if (!String.Equals(finalUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                throw new WebException("Chỉ chấp nhận kết nối HTTPS an toàn.");
            String host = (finalUri.Host ?? String.Empty).ToLowerInvariant();
            Boolean allowed = host == "github.com" || host.EndsWith(".github.com", StringComparison.Ordinal)
                || host.EndsWith(".githubusercontent.com", StringComparison.Ordinal);
            if (!allowed) throw new WebException("Máy chủ tải về không thuộc GitHub chính thức: " + host);
        }
        /// <summary>
        /// Multiline anchors find a line such as "installer_version=1.0.24" anywhere in the
        /// manifest and return "1.0.24"; any error, including a network failure, yields an empty
        /// string.
        /// </summary>
        private static String ReadLatestVersionLabel(String baseUrl)
        {
            try
            {
                String manifest = DownloadSmallText(baseUrl + "/MANIFEST.txt", 12000);
                Match m = Regex.Match(manifest ?? String.Empty, @"(?m)^installer_version=([0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?)\s*$");
                if (m.Success) return m.Groups[1].Value.Trim();
            }
            catch { }
            return String.Empty;
        }
        /// <summary>
        /// Reads the whole body as UTF-8; GetResponse throws WebException for error statuses, which
        /// callers either catch or pass on.
        /// </summary>
        private static String DownloadSmallText(String url, Int32 timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.AllowAutoRedirect = true;
            req.UserAgent = UserAgentValue;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream st = resp.GetResponseStream())
            using (StreamReader reader = new StreamReader(st, Encoding.UTF8))
                return reader.ReadToEnd();
        }
        /// <summary>
        /// Produces 64 lowercase hex characters, the same form as the lowercased expected value.
        /// </summary>
        private static String ComputeSha256Hex(String filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072))
            {
                Byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (Int32 i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Skipped when an explicit output file was requested, so the user's chosen folder is left
        /// untouched. Otherwise every emtroly-*.exe in the cache folder except the kept file name
        /// is deleted, and all errors are ignored.
        /// </summary>
        private static void CleanupOldCachedInstallers(String workDir, String keepExe, String explicitOutFile)
        {
            if (!String.IsNullOrWhiteSpace(explicitOutFile) || String.IsNullOrEmpty(workDir) || !Directory.Exists(workDir)) return;
            try
            {
                String keepName = Path.GetFileName(keepExe);
                foreach (String file in Directory.GetFiles(workDir, "emtroly-*.exe"))
                {
                    if (!String.Equals(Path.GetFileName(file), keepName, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// UseShellExecute false starts the executable directly with its own folder as working
        /// directory; the process handle is disposed at once without waiting for it to exit.
        /// </summary>
        internal static void LaunchInstaller(String exePath)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exePath;
            psi.WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;
            psi.UseShellExecute = false;
            using (Process.Start(psi)) { }
        }
    }
}
