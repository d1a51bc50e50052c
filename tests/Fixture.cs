/*
 * Helpers for the tests. They find the checkout root by walking up from the test output folder to
 * the first folder that holds "stubs". They run the installer's entry point inside the test
 * process and make fresh temporary folders. LocalServer serves a folder over HTTP on the loopback
 * address and records every path that is requested, so tests can check exactly what the installer
 * fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Heroica
{
    internal static class Fixture
    {
        // The checkout's root, found from the test output folder.
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Climbs one parent at a time. If no ancestor has "stubs", GetDirectoryName eventually
        /// returns null and Path.Combine throws.
        /// </summary>
        private static string FindRoot(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // Program.Main as a user starts it; returns its exit code.
        public static int Main(params string[] args)
        {
            // ExecuteAssembly runs the installer's entry point in this process with these
            // arguments and returns its exit code.
            return AppDomain.CurrentDomain.ExecuteAssembly(typeof(Installer).Assembly.Location, args);
        }

        // A fresh folder; with launcher set, a copy of the stand-in launcher folder.
        public static string Folder(bool launcher)
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets a new, unused
            // folder name.
            string dir = Path.Combine(Path.GetTempPath(), "heroica-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (launcher)
                foreach (string file in Directory.GetFiles(Path.Combine(Root, "stubs", "minecraft")))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }
    }

    // Serves the files under a folder on 127.0.0.1, 404 for the rest, and notes each path asked for.
    internal sealed class LocalServer : IDisposable
    {
        public readonly List<string> Requests = new List<string>();
        public readonly string Address;
        private readonly HttpListener listener = new HttpListener();

        public LocalServer(string root)
        {
            // Binding to port 0 makes the operating system pick a free port. The probe then
            // releases it so HttpListener can take the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "127.0.0.1:" + port;
            listener.Prefixes.Add("http://" + Address + "/");
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(() => Serve(root)) { IsBackground = true }.Start();
        }

        private void Serve(string root)
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the serving loop.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                // Requests is written under a lock from the serving thread.
                lock (Requests) Requests.Add(path);
                // With a null root the path is still recorded, but every request gets a 404.
                string file = root == null ? null : Path.Combine(root, path.TrimStart('/'));
                if (file != null && File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
