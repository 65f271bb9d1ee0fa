using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// The tests share the M3D_LAUNCHER_SERVER and M3D_LAUNCHER_LANG variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Match3D.RebornLauncher.Tests
{
    /// <summary>
    /// A loopback HTTP server laid out as the download server, which M3D_LAUNCHER_SERVER points
    /// the launcher at. It answers "Range: bytes=N-" with 206, records each request's path and
    /// range, and can ignore ranges, close each connection, or stall a body part-way.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        public readonly ConcurrentQueue<(string Path, string Range)> Requests = new ConcurrentQueue<(string Path, string Range)>();
        public bool IgnoreRange, CloseEach;
        private readonly string root = Path.Combine(Path.GetTempPath(), "m3d-server-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener listener = new HttpListener();
        private readonly ManualResetEventSlim unstall = new ManualResetEventSlim();
        private string stallPath;
        private int stallAfter;

        public LoopbackServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(address + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("M3D_LAUNCHER_SERVER", address);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static byte[] Bytes(int seed, int length) { var b = new byte[length]; new Random(seed).NextBytes(b); return b; }
        public static string Hash(byte[] data) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))); }

        /// <summary>Serves data under /match3d-downloads/unity66/ and returns its file there.</summary>
        public string Put(string path, byte[] data)
        {
            var file = Path.Combine(root, "match3d-downloads", "unity66", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            return file;
        }

        /// <summary>Serves content as a blob, gzipped when asked, and returns its release entry.</summary>
        public Entry Blob(string p, byte[] content, bool gzip = false)
        {
            var e = new Entry { p = p, s = content.Length, h = Hash(content) };
            if (!gzip) { Put("blobs/" + e.h, content); return e; }
            var packed = new MemoryStream();
            using (var z = new GZipStream(packed, CompressionMode.Compress)) z.Write(content, 0, content.Length);
            var gz = packed.ToArray();
            Put("blobs/" + e.h + ".gz", gz);
            e.z = gz.Length;
            return e;
        }

        /// <summary>The next answer for the path sends only its first bytes until Unstall.</summary>
        public void Stall(string path, int after) { stallPath = path; stallAfter = after; unstall.Reset(); }
        public void Unstall() { unstall.Set(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(c));
            }
        }

        private void Answer(HttpListenerContext c)
        {
            var path = c.Request.Url.AbsolutePath;
            var range = c.Request.Headers["Range"];
            Requests.Enqueue((path, range));
            var file = Path.Combine(root, path.TrimStart('/'));
            try
            {
                c.Response.KeepAlive = !CloseEach;
                if (!File.Exists(file)) { c.Response.StatusCode = 404; c.Response.Close(); return; }
                var data = File.ReadAllBytes(file);
                var from = range == null || IgnoreRange ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                if (from > 0)
                {
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                }
                c.Response.ContentLength64 = data.Length - from;
                var output = c.Response.OutputStream;
                if (path == stallPath)
                {
                    stallPath = null;
                    output.Write(data, from, stallAfter);
                    output.Flush();
                    unstall.Wait(30000);
                    from += stallAfter;
                }
                output.Write(data, from, data.Length - from);
                c.Response.Close();
            }
            catch (Exception) { c.Response.Abort(); }
        }

        public void Dispose()
        {
            unstall.Set();
            listener.Close();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
