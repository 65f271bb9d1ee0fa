using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Match3D.RebornLauncher.Tests.LoopbackServer;

namespace Match3D.RebornLauncher.Tests
{
    /// <summary>
    /// Drives Engine as LauncherWindow does, behind FetchRelease: each release is built in code.
    /// </summary>
    public sealed class EngineTests : IDisposable
    {
        private const string Blobs = "/match3d-downloads/unity66/blobs/";
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly LoopbackServer server = new LoopbackServer();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "m3d-game-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            server.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static Release Release(string version, params Entry[] files)
        {
            return new Release { product = Engine.Product, version = version, files = files.ToList() };
        }

        private string OnDisk(Entry e) { return Hash(File.ReadAllBytes(Path.Combine(dir, e.p))); }

        private void Install(Release release)
        {
            var engine = new Engine(dir);
            engine.Download(release, engine.Missing(release, false, None), None);
        }

        /// <summary>
        /// Starts a download of missing, cancels it once entry's first bytes have arrived, and checks
        /// that it ended as cancelled with those bytes kept in the entry's .part file.
        /// </summary>
        private void Pause(Engine engine, Release release, List<Entry> missing, Entry entry, int after)
        {
            var blob = entry.h + (entry.z > 0 ? ".gz" : "");
            server.Stall(Blobs + blob, after);
            using (var pause = new CancellationTokenSource())
            {
                var run = Task.Run(() => engine.Download(release, missing, pause.Token));
                Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref engine.Done) >= after, 20000));
                pause.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() => run.GetAwaiter().GetResult());
            }
            server.Unstall();
            var part = Path.Combine(dir, ".launcher", "dl", blob + ".part");
            Assert.Equal(after, new FileInfo(part).Length);
        }

        [Fact]
        public void FirstInstallFetchesEachBlobOnceAndRecordsTheVersion()
        {
            var release = Release("1.0",
                server.Blob(Engine.GameExe, Bytes(1, 30000)),
                server.Blob("data/level.bin", Bytes(2, 20000)),
                server.Blob("data/music.ogg", new byte[50000], gzip: true),
                server.Blob("readme.txt", Bytes(3, 500)),
                server.Blob("docs/readme.txt", Bytes(3, 500)));
            var engine = new Engine(dir);
            Assert.False(engine.IsInstalled);
            var missing = engine.Missing(release, false, None);
            Assert.Equal(5, missing.Count);

            engine.Download(release, missing, None);

            foreach (var e in release.files) Assert.Equal(e.h, OnDisk(e));
            Assert.True(engine.IsInstalled);
            Assert.Equal(4, server.Requests.Count);
            Assert.Contains(server.Requests, r => r.Path == Blobs + release.files[2].h + ".gz");
            var reopened = new Engine(dir);
            Assert.Equal("1.0", reopened.State.version);
            Assert.Empty(reopened.Missing(release, true, None));
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedBlobAndRemovesOnlyTrackedFiles()
        {
            var exe = server.Blob(Engine.GameExe, Bytes(1, 3000));
            var dropped = server.Blob("data/old.bin", Bytes(2, 1000));
            Install(Release("1.0", exe, server.Blob("data/a.bin", Bytes(3, 2000)), dropped));
            var mine = Path.Combine(dir, "data", "mine.cfg");
            File.WriteAllText(mine, "user");
            var changed = server.Blob("data/a.bin", Bytes(4, 2500));
            var next = Release("2.0", exe, changed);
            while (server.Requests.TryDequeue(out _)) { }

            var engine = new Engine(dir);
            engine.Download(next, engine.Missing(next, false, None), None);

            Assert.Equal(new[] { Blobs + changed.h }, server.Requests.Select(r => r.Path));
            Assert.Equal(changed.h, OnDisk(changed));
            Assert.False(File.Exists(Path.Combine(dir, dropped.p)));
            Assert.True(File.Exists(mine));
            Assert.Equal("2.0", new Engine(dir).State.version);
        }

        [Fact]
        public void ShallowCheckTrustsMarksAndDeepCheckRehashes()
        {
            var altered = server.Blob("a.bin", Bytes(1, 1000));
            var shortened = server.Blob("b.bin", Bytes(2, 1000));
            var release = Release("1.0", altered, shortened);
            Install(release);
            // Mono sets write times to the microsecond only, so the mark is taken at a time it keeps.
            var a = Path.Combine(dir, altered.p);
            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(a, time);
            var engine = new Engine(dir);
            Assert.Empty(engine.Missing(release, true, None));
            var bytes = File.ReadAllBytes(a);
            bytes[10] ^= 0xFF;
            File.WriteAllBytes(a, bytes);
            File.SetLastWriteTimeUtc(a, time);
            File.WriteAllBytes(Path.Combine(dir, shortened.p), new byte[10]);

            Assert.Equal(new[] { "b.bin" }, engine.Missing(release, false, None).Select(e => e.p));
            Assert.Equal(new[] { "a.bin", "b.bin" }, engine.Missing(release, true, None).Select(e => e.p).OrderBy(p => p));
        }

        [Fact]
        public void PauseKeepsThePartAndResumeAsksForTheRest()
        {
            var big = server.Blob("big.bin", Bytes(1, 100000));
            var release = Release("1.0", big);
            var engine = new Engine(dir);
            var missing = engine.Missing(release, false, None);
            Pause(engine, release, missing, big, 40000);

            engine.Download(release, missing, None);

            Assert.Equal((Blobs + big.h, "bytes=40000-"), server.Requests.Last());
            Assert.Equal(big.h, OnDisk(big));
        }

        [Fact]
        public void ResumeWorksWhenTheServerIgnoresRangeAndClosesEachConnection()
        {
            var files = Enumerable.Range(1, 8).Select(i => server.Blob("f" + i + ".bin", Bytes(i, 10000 * i))).ToArray();
            var release = Release("1.0", files);
            var engine = new Engine(dir);
            Pause(engine, release, new List<Entry> { files[7] }, files[7], 30000);
            server.IgnoreRange = server.CloseEach = true;

            engine.Download(release, engine.Missing(release, false, None), None);

            Assert.Contains((Blobs + files[7].h, "bytes=30000-"), server.Requests);
            foreach (var e in files) Assert.Equal(e.h, OnDisk(e));
        }

        [Fact]
        public void DamagedBlobFailsAfterItsRetriesAndLeavesTheTargetAlone()
        {
            var entry = server.Blob("a.bin", Bytes(1, 1000));
            server.Put("blobs/" + entry.h, Bytes(2, 1000));
            var release = Release("1.0", entry);
            var engine = new Engine(dir);

            Assert.Throws<InvalidDataException>(() => engine.Download(release, engine.Missing(release, false, None), None));

            Assert.Equal(6, server.Requests.Count);
            Assert.False(File.Exists(Path.Combine(dir, entry.p)));
        }

        [Fact]
        public void DiskNeededCountsWhatIsNotYetOnDiskOrInThePartPlusAMargin()
        {
            var packed = server.Blob("music.ogg", Bytes(1, 1000), gzip: true);
            var release = Release("1.0", packed);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, packed.p), new byte[400]);
            var engine = new Engine(dir);
            var missing = engine.Missing(release, false, None);
            Pause(engine, release, missing, packed, 100);

            Assert.Equal(1000 - 400 + packed.z - 100 + (512L << 20), engine.DiskNeeded(missing));
        }
    }
}
