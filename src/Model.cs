/*
 * Loads a signed release manifest, checks it against a built-in P-256 public key and validates
 * every entry, then brings the install folder in line with it. Missing decides which files are
 * wrong, using cached size and timestamp marks or full SHA-256 hashing. Download fetches each
 * distinct blob once, with resume and retry, and copies it to any duplicate paths. State lives in
 * a hidden .launcher folder; State.files is shared by worker threads under stateLock, and Phase,
 * Done and Total report progress for whichever step is running. UpdateLauncher separately replaces
 * the running executable and starts the new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Match3D.RebornLauncher
{
    /// <summary>
    /// payload and signature are base64 text; FetchRelease verifies the signature over the decoded
    /// payload bytes before parsing them as a Release.
    /// </summary>
    public sealed class Channel { public string payload { get; set; } = ""; public string signature { get; set; } = ""; }
    /// <summary>
    /// Only accepted by FetchRelease when product matches, it has 1 to 50000 files, and sequence is
    /// not below the caller's minimum.
    /// </summary>
    public sealed class Release
    {
        public long sequence { get; set; }
        public string product { get; set; } = "";
        public string version { get; set; } = "";
        public string created { get; set; } = "";
        public LauncherInfo launcher { get; set; } = new LauncherInfo();
        public List<Entry> files { get; set; } = new List<Entry>();
    }
    /// <summary>
    /// UpdateLauncher requires the downloaded executable to match both size and sha256, and sha256
    /// must be 64 lowercase hex characters.
    /// </summary>
    public sealed class LauncherInfo
    {
        public int build { get; set; }
        public string sha256 { get; set; } = "";
        public long size { get; set; }
    }
    /// <summary>
    /// Engine checks p with SafePath, compares s to the file length, compares h to the hex SHA-256
    /// of the unpacked content, and treats z above zero as a gzip blob of z bytes.
    /// </summary>
    public sealed class Entry
    {
        public string p { get; set; } = "";
        public long s { get; set; }
        public string h { get; set; } = "";
        public long z { get; set; }
    }
    /// <summary>
    /// Persisted as .launcher/state.json; version is only set once a full Download finishes.
    /// </summary>
    public sealed class InstallState
    {
        public string version { get; set; } = "";
        public Dictionary<string, Mark> files { get; set; } = new Dictionary<string, Mark>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Record fills h and s from the entry and t from the file's UTC last write ticks; Missing
    /// trusts h without rehashing only while s and t still match the disk.
    /// </summary>
    public sealed class Mark
    {
        public string h { get; set; } = "";
        public long s { get; set; }
        public long t { get; set; }
    }

    internal sealed class Engine
    {
        internal const string Product = "Match3D Reborn Unity66";
        internal readonly string Dir;
        internal const string GameExe = "Match3D Reborn.exe";
        internal InstallState State;
        internal string Phase = "";
        /// <summary>
        /// Byte counts for the current Phase; workers change Done through Interlocked, and Fetch
        /// subtracts bytes again when a part file is thrown away.
        /// </summary>
        internal long Done, Total;
        private string Meta { get { return Path.Combine(Dir, ".launcher"); } }
        private string StateFile { get { return Path.Combine(Meta, "state.json"); } }
        /// <summary>
        /// Guards State.files against the parallel hashing and download workers and makes SaveState
        /// calls run one at a time.
        /// </summary>
        private readonly object stateLock = new object();

        /// <summary>
        /// Coordinates of the P-256 public key that channel signatures are checked against.
        /// </summary>
        private static readonly byte[] KeyX = Convert.FromBase64String("kVma9sQajPIXkh92iJBKPEdDUKTxA0fKpiAf6TxJX7k=");
        private static readonly byte[] KeyY = Convert.FromBase64String("QzLfYxJ5eNnloM6GwNx8/+N2zwihaFzpYdA8jhG3jnc=");
        private static readonly char[] Invalid = Path.GetInvalidFileNameChars();

        internal Engine(string dir)
        {
            Dir = dir;
            State = LoadState();
        }

        internal static Release FetchRelease(long minimumSequence)
        {
            // The signature must be exactly 64 bytes and verify over the raw payload before any of
            // the payload is parsed.
            var channel = Program.Json.Deserialize<Channel>(Encoding.UTF8.GetString(Net.GetBytes("channel.json", 8000000, true)));
            if (channel == null) throw new InvalidDataException("channel");
            var raw = Convert.FromBase64String(channel.payload);
            var sig = Convert.FromBase64String(channel.signature);
            using (var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = KeyX, Y = KeyY } }))
                if (sig.Length != 64 || !ecdsa.VerifyData(raw, sig, HashAlgorithmName.SHA256))
                    throw new CryptographicException(Lang.T("not_signed"));
            var release = Program.Json.Deserialize<Release>(Encoding.UTF8.GetString(raw))
                          ?? throw new InvalidDataException("release");
            if (release.product != Product || release.files.Count == 0 || release.files.Count > 50000)
                throw new InvalidDataException("release product");
            if (release.sequence < minimumSequence) throw new Shown(Lang.T("older_release"));
            // Case-insensitive, so two entries differing only in letter case, which would land on
            // the same file, are rejected.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in release.files)
                if (!SafePath(f.p) || !IsHash(f.h) || f.s < 0 || f.z < 0 || !paths.Add(f.p))
                    throw new InvalidDataException("release entry " + f.p);
            if (!IsHash(release.launcher.sha256)) throw new InvalidDataException("launcher hash");
            return release;
        }

        /// <summary>
        /// Only lowercase digits are allowed, matching Hex's "x2" output so hashes can be compared
        /// with plain string equality.
        /// </summary>
        private static bool IsHash(string h) { return h != null && h.Length == 64 && h.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        /// <summary>
        /// Accepts only relative forward-slash paths of at most 240 characters with no empty, "."
        /// or ".." segment, no .launcher segment, no invalid file-name characters and no trailing
        /// dot or space; for example "data/a.bin" passes while "data//a.bin" and "../a.bin" fail.
        /// The launcher executable at the root is also refused.
        /// </summary>
        private static bool SafePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 240 || p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0
                || p.StartsWith("/", StringComparison.Ordinal)) return false;
            foreach (var part in p.Split('/'))
                if (part.Length == 0 || part == "." || part == ".." || part.Equals(".launcher", StringComparison.OrdinalIgnoreCase)
                    || part.IndexOfAny(Invalid) >= 0 || part.EndsWith(".", StringComparison.Ordinal)
                    || part.EndsWith(" ", StringComparison.Ordinal)) return false;
            return !p.Equals("Match3D Reborn Launcher.exe", StringComparison.OrdinalIgnoreCase);
        }

        private string Full(string relative) { return Path.Combine(Dir, relative.Replace('/', '\\')); }
        private static string Hex(byte[] hash) { var sb = new StringBuilder(64); foreach (var b in hash) sb.Append(b.ToString("x2")); return sb.ToString(); }

        /// <summary>
        /// Any read or parse error is logged and yields an empty state, which makes Missing hash
        /// every file.
        /// </summary>
        private InstallState LoadState()
        {
            try { if (File.Exists(StateFile)) return Program.Json.Deserialize<InstallState>(File.ReadAllText(StateFile)) ?? new InstallState(); }
            catch (Exception e) { Program.Log("state: " + e.Message); }
            return new InstallState();
        }
        /// <summary>
        /// Serialises a copy of the state to state.json.tmp, then deletes state.json and moves the
        /// temporary file into its place.
        /// </summary>
        internal void SaveState()
        {
            lock (stateLock)
            {
                Directory.CreateDirectory(Meta);
                try { File.SetAttributes(Meta, File.GetAttributes(Meta) | FileAttributes.Hidden); } catch (IOException) { }
                var copy = new InstallState { version = State.version, files = new Dictionary<string, Mark>(State.files, StringComparer.OrdinalIgnoreCase) };
                var tmp = StateFile + ".tmp";
                File.WriteAllText(tmp, Program.Json.Serialize(copy));
                Program.TryDelete(StateFile);
                File.Move(tmp, StateFile);
            }
        }
        /// <summary>
        /// The timestamp is read after the file is in place, so the next quick check in Missing can
        /// match it.
        /// </summary>
        private void Record(Entry e)
        {
            var info = new FileInfo(Full(e.p));
            lock (stateLock)
                State.files[e.p] = new Mark { s = e.s, h = e.h, t = info.LastWriteTimeUtc.Ticks };
        }

        internal bool IsInstalled { get { return State.version.Length > 0 && File.Exists(Full(GameExe)); } }
        /// <summary>
        /// Matches running processes by full executable path, so a game copy elsewhere does not
        /// count; processes whose module cannot be read are skipped, and every process object is
        /// disposed.
        /// </summary>
        internal bool GameRunning()
        {
            var path = Full(GameExe);
            var all = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe));
            try
            {
                foreach (var p in all)
                    try { if (Program.SamePath(p.MainModule.FileName, path)) return true; }
                    catch (Exception) { /* another user's process */ }
            }
            finally { foreach (var p in all) p.Dispose(); }
            return false;
        }

        /// <summary>
        /// Returns the entries that are absent, the wrong size, or hash differently from h. With
        /// deep false, a file whose size and timestamp match its Mark is judged by the stored hash
        /// alone; all other present files are hashed.
        /// </summary>
        internal List<Entry> Missing(Release release, bool deep, CancellationToken stop)
        {
            var bad = new ConcurrentBag<Entry>();
            var toHash = new List<Entry>();
            foreach (var f in release.files)
            {
                var info = new FileInfo(Full(f.p));
                if (!info.Exists || info.Length != f.s) { bad.Add(f); continue; }
                Mark mark;
                lock (stateLock) State.files.TryGetValue(f.p, out mark);
                if (!deep && mark != null && mark.t == info.LastWriteTimeUtc.Ticks && mark.s == f.s)
                {
                    if (mark.h != f.h) bad.Add(f);
                    continue;
                }
                toHash.Add(f);
            }
            // Total covers only the files that will actually be hashed.
            Phase = "verify"; Done = 0; Total = toHash.Sum(e => e.s);
            // Up to four files are hashed at once; cancellation is checked after each 1 MiB read
            // as well as by Parallel.ForEach.
            Parallel.ForEach(toHash, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = stop }, e =>
            {
                using (var hashing = SHA256.Create())
                using (var file = new FileStream(Full(e.p), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                {
                    var buf = new byte[1 << 20]; int n;
                    while ((n = file.Read(buf, 0, buf.Length)) > 0)
                    {
                        stop.ThrowIfCancellationRequested();
                        hashing.TransformBlock(buf, 0, n, null, 0);
                        Interlocked.Add(ref Done, n);
                    }
                    hashing.TransformFinalBlock(buf, 0, 0);
                    // A match records a fresh Mark so the next non-deep check can skip hashing
                    // this file.
                    if (Hex(hashing.Hash) == e.h) Record(e); else bad.Add(e);
                }
            });
            if (toHash.Count > 0) SaveState();
            return bad.ToList();
        }

        internal static long Transfer(Entry e) { return e.z > 0 ? e.z : e.s; }
        private string Part(Entry e) { return Path.Combine(Meta, "dl", e.h + (e.z > 0 ? ".gz" : "") + ".part"); }
        /// <summary>
        /// Sums the growth of each target file plus the bytes still to download, and adds 512 MiB.
        /// Example: s 100 with 40 bytes already on disk and z 30 with a 10-byte part gives 60 + 20
        /// = 80. Max(0) stops larger existing files from pushing the total below zero.
        /// </summary>
        internal long DiskNeeded(List<Entry> missing)
        {
            long total = 0;
            foreach (var e in missing)
            {
                var info = new FileInfo(Full(e.p));
                total += e.s - (info.Exists ? info.Length : 0);
                var part = new FileInfo(Part(e));
                total += Transfer(e) - (part.Exists ? Math.Min(part.Length, Transfer(e)) : 0);
            }
            return Math.Max(0, total) + (512L << 20);
        }

        /// <summary>
        /// Entries sharing a hash form one group, so each blob is fetched once for its first entry
        /// and copied to the rest. Done starts at the bytes already held in part files so progress
        /// carries over from earlier runs. Stale tracked files are removed and version is set only
        /// after every group succeeds.
        /// </summary>
        internal void Download(Release release, List<Entry> missing, CancellationToken stop)
        {
            Directory.CreateDirectory(Path.Combine(Meta, "dl"));
            var blobs = missing.GroupBy(e => e.h).Select(g => g.ToList()).ToList();
            Phase = "download"; Total = blobs.Sum(g => Transfer(g[0]));
            Done = blobs.Sum(g => { var p = new FileInfo(Part(g[0])); return p.Exists ? Math.Min(p.Length, Transfer(g[0])) : 0; });
            // Largest blobs are queued first.
            var queue = new ConcurrentQueue<List<Entry>>(blobs.OrderByDescending(g => Transfer(g[0])));
            Exception failure = null;
            DateTime lastSave = DateTime.UtcNow;
            using (var abort = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                // Between one and six long-running workers drain the shared queue.
                Task.WaitAll(Enumerable.Range(0, Math.Min(6, Math.Max(1, blobs.Count))).Select(_ => Task.Factory.StartNew(() =>
                {
                    Wire wire = null;
                    try
                    {
                        List<Entry> group;
                        while (!abort.IsCancellationRequested && queue.TryDequeue(out group))
                        {
                            var first = group[0];
                            // Up to six attempts per group; the sleeps before attempts 2 to 6 are
                            // 700, 2800, 6300, 8000 and 8000 ms. The sixth failure passes the
                            // filter and reaches the outer catch.
                            for (int attempt = 1; ; attempt++)
                            {
                                try
                                {
                                    Fetch(first, ref wire, abort.Token);
                                    foreach (var twin in group.Skip(1)) CopyTwin(first, twin);
                                    break;
                                }
                                catch (Exception e) when (!(e is OperationCanceledException) && !abort.IsCancellationRequested && attempt < 6)
                                {
                                    Program.Log("retry " + first.p + " #" + attempt + ": " + e.Message);
                                    // The connection is dropped after a failure because its state
                                    // is unknown.
                                    if (wire != null) wire.Dispose();
                                    wire = null;
                                    Thread.Sleep(Math.Min(8000, 700 * attempt * attempt));
                                }
                            }
                            if ((DateTime.UtcNow - lastSave).TotalSeconds > 8) { lastSave = DateTime.UtcNow; SaveState(); }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception e) { if (failure == null) failure = e; Program.Log("download failed: " + e); abort.Cancel(); }
                    finally { if (wire != null) wire.Dispose(); }
                }, TaskCreationOptions.LongRunning)).ToArray());
                // Progress is saved before cancellation or failure is raised, so a later run keeps
                // the finished files.
                SaveState();
                stop.ThrowIfCancellationRequested();
                if (failure != null) throw failure;
                var keep = new HashSet<string>(release.files.Select(f => f.p), StringComparer.OrdinalIgnoreCase);
                // Files tracked in state but absent from the new release are deleted from disk and
                // forgotten.
                foreach (var stale in State.files.Keys.Where(k => !keep.Contains(k)).ToList()) { Program.TryDelete(Full(stale)); State.files.Remove(stale); }
                State.version = release.version;
                SaveState();
                try { Directory.Delete(Path.Combine(Meta, "dl"), true); } catch (IOException) { }
            }
        }
        /// <summary>
        /// Copies the just-verified first file through a .m3dnew staging file; the target's
        /// attributes are reset first so a read-only file can be deleted.
        /// </summary>
        private void CopyTwin(Entry source, Entry twin)
        {
            var target = Full(twin.p);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            var staging = target + ".m3dnew";
            File.Copy(Full(source.p), staging, true);
            if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
            File.Move(staging, target);
            Record(twin);
        }

        /// <summary>
        /// Resumes the part file named after h, checks the result, then moves it into place. A part
        /// longer than its blob is deleted and its size taken back out of Done, because Download
        /// counted it as Min(length, size).
        /// </summary>
        private void Fetch(Entry e, ref Wire wire, CancellationToken stop)
        {
            var part = Part(e);
            long size = Transfer(e);
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (offset > size) { Interlocked.Add(ref Done, -size); Program.TryDelete(part); offset = 0; }
            if (offset < size)
            {
                if (wire == null) wire = Net.Open();
                var current = wire;
                // Disposing the connection on cancellation unblocks a pending read; the resulting
                // exception is rethrown as OperationCanceledException.
                using (stop.Register(() => current.Dispose()))
                {
                    Response r;
                    try { r = wire.Get("/match3d-downloads/unity66/blobs/" + e.h + (e.z > 0 ? ".gz" : ""), offset); }
                    catch (Exception) when (stop.IsCancellationRequested) { throw new OperationCanceledException(stop); }
                    // A 200 status carries the whole body, so offset returns to zero and the
                    // FileMode.Create below truncates the part.
                    if (r.Status == 200 && offset > 0) { Interlocked.Add(ref Done, -offset); offset = 0; } // server ignored Range
                    else if (r.Status != 200 && r.Status != 206) throw new IOException("HTTP " + r.Status + " " + e.p);
                    var buf = new byte[256 << 10];
                    using (var local = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        try { int n; while ((n = r.Body.Read(buf, 0, buf.Length)) > 0)
                            { local.Write(buf, 0, n); offset += n; Interlocked.Add(ref Done, n);
                              // Stops a server that sends more than Transfer(e) bytes from growing
                              // the part file without limit.
                              if (offset > size) throw new InvalidDataException("download larger than expected: " + e.p); }
                        }
                        catch (Exception) when (stop.IsCancellationRequested) { throw new OperationCanceledException(stop); }
                    }
                    if (!r.KeepAlive) { wire.Dispose(); wire = null; }
                }
                // A short body keeps the part file, so the next attempt resumes from its end.
                if (offset != size) throw new IOException("incomplete download: " + e.p);
            }
            var target = Full(e.p); Directory.CreateDirectory(Path.GetDirectoryName(target));
            // An uncompressed part becomes the target itself; a gzip part is unpacked into
            // target.m3dnew.
            var produced = e.z > 0 ? target + ".m3dnew" : part;   // fresh file, so no leftover past the new end
            long written = 0; string hash;
            try
            {
                using (var hashing = SHA256.Create())
                {
                    var buf = new byte[1 << 20]; int n;
                    using (var packed = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                    using (var content = e.z > 0 ? (Stream)new GZipStream(packed, CompressionMode.Decompress) : packed)
                    using (var local = e.z > 0 ? new FileStream(produced, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20) : null)
                        while ((n = content.Read(buf, 0, buf.Length)) > 0)
                        { stop.ThrowIfCancellationRequested(); hashing.TransformBlock(buf, 0, n, null, 0); if (local != null) local.Write(buf, 0, n); written += n; }
                    hashing.TransformFinalBlock(buf, 0, 0);
                    hash = Hex(hashing.Hash);
                }
            }
            catch (InvalidDataException) { Program.TryDelete(part); if (e.z > 0) Program.TryDelete(produced); Interlocked.Add(ref Done, -size); throw; }
            if (hash != e.h || written != e.s)
            { Program.TryDelete(part); if (e.z > 0) Program.TryDelete(produced); Interlocked.Add(ref Done, -size); throw new InvalidDataException("checksum mismatch: " + e.p); }
            if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
            File.Move(produced, target);
            if (e.z > 0) Program.TryDelete(part);
            Record(e);
        }

        /// <summary>
        /// Checks size and hash of the downloaded bytes, renames the running executable to .old,
        /// moves the .new copy into its place, and moves the old one back if that step fails. The
        /// new process is started with --updated followed by the other arguments, each wrapped in
        /// double quotes. Returns true whenever it does not throw.
        /// </summary>
        internal static bool UpdateLauncher(LauncherInfo info, string[] args)
        {
            var bytes = Net.GetBytes("launcher/" + info.sha256 + ".exe", 64000000, false);
            using (var sha = SHA256.Create())
                if (bytes.Length != info.size || Hex(sha.ComputeHash(bytes)) != info.sha256)
                    throw new InvalidDataException("launcher checksum");
            var exe = Program.Self;
            var staged = exe + ".new";
            var over = exe + ".old";
            File.WriteAllBytes(staged, bytes);
            Program.TryDelete(over);
            File.Move(exe, over);
            try { File.Move(staged, exe); }
            catch { File.Move(over, exe); throw; }
            var arguments = string.Join(" ", args.Where(a => a != "--updated").Select(a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(exe, "--updated " + arguments) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
            Program.Log("launcher updated to build " + info.build);
            return true;
        }
    }
}
