/*
 * Serves each request from the three dictionaries on a background thread, checking Redirects, then
 * Statuses, then Files, and answering 404 otherwise. Tests change entries before calling Program
 * and read Requested afterwards to see which paths were fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IxneVio.EmTroLy.Setup.Tests
{
    /// <summary>
    /// The release server on loopback for --test-loopback-port: serves /download/MANIFEST.txt,
    /// /download/emtroly.exe (the installer stand-in's built bytes) and its .sha256, and answers
    /// a path with a status code or a redirect when a test asks for it.
    /// </summary>
    internal sealed class ReleaseServer : IDisposable
    {
        internal readonly Int32 Port = FreePort();
        /// <summary>
        /// Reads emtroly.exe from the test output folder, so constructing the server throws if that
        /// file is not there.
        /// </summary>
        internal readonly Byte[] Installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "emtroly.exe"));
        internal readonly Dictionary<String, Byte[]> Files = new Dictionary<String, Byte[]>();
        internal readonly Dictionary<String, Int32> Statuses = new Dictionary<String, Int32>();
        internal readonly Dictionary<String, String> Redirects = new Dictionary<String, String>();
        internal readonly List<String> Requested = new List<String>();
        private readonly HttpListener _listener = new HttpListener();

        internal ReleaseServer()
        {
            Files["/download/MANIFEST.txt"] = Encoding.UTF8.GetBytes("installer_version=1.0.24\n");
            Files["/download/emtroly.exe"] = Installer;
            using (SHA256 sha = SHA256.Create())
                SetSha256Text(BitConverter.ToString(sha.ComputeHash(Installer)).Replace("-", "").ToLowerInvariant() + "  emtroly.exe\n");
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            // The localhost prefix lets a redirect to localhost reach this server under a
            // different host name.
            _listener.Prefixes.Add("http://localhost:" + Port + "/");
            _listener.Start();
            Thread thread = new Thread(Serve);
            // A background thread does not keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        internal void SetSha256Text(String text)
        {
            Files["/download/emtroly.exe.sha256"] = Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is released before it is returned, so
        /// nothing listens on it until a listener claims it.
        /// </summary>
        internal static Int32 FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Int32 port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Dispose closes the listener, which makes GetContext throw and ends this loop.
                try { context = _listener.GetContext(); }
                catch { return; }
                String path = context.Request.Url.AbsolutePath;
                // Every path is recorded before it is answered, including redirected and failed
                // ones.
                lock (Requested) Requested.Add(path);
                HttpListenerResponse response = context.Response;
                String target;
                Int32 status;
                Byte[] body;
                if (Redirects.TryGetValue(path, out target)) response.Redirect(target);
                else if (Statuses.TryGetValue(path, out status)) response.StatusCode = status;
                else if (Files.TryGetValue(path, out body))
                {
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else response.StatusCode = 404;
                // Closing the response sends it, also when only a status or a redirect was set.
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
