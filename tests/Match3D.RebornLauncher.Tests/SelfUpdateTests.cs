using System;
using System.IO;
using Xunit;
using static Match3D.RebornLauncher.Tests.LoopbackServer;

namespace Match3D.RebornLauncher.Tests
{
    public sealed class SelfUpdateTests : IDisposable
    {
        private readonly LoopbackServer server = new LoopbackServer();

        public void Dispose() { server.Dispose(); }

        [Fact]
        public void UpdateLauncherRefusesAnExeThatDoesNotMatchTheRelease()
        {
            var published = Bytes(1, 5000);
            var info = new LauncherInfo { build = Program.Version + 1, sha256 = Hash(published), size = published.Length };
            server.Put("launcher/" + info.sha256 + ".exe", Bytes(2, 5000));
            var before = File.ReadAllBytes(Program.Self);

            Assert.Throws<InvalidDataException>(() => Engine.UpdateLauncher(info, new string[0]));

            Assert.Equal(before, File.ReadAllBytes(Program.Self));
            Assert.False(File.Exists(Program.Self + ".new"));
            Assert.False(File.Exists(Program.Self + ".old"));
        }

        [Fact]
        public void GetBytesRefusesBodiesOverItsLimitAndMissingFiles()
        {
            server.Put("channel.json", new byte[1001]);

            Assert.Equal(1001, Net.GetBytes("channel.json", 1001, true).Length);
            Assert.Throws<InvalidDataException>(() => Net.GetBytes("channel.json", 1000, true));
            Assert.StartsWith("HTTP 404", Assert.Throws<IOException>(() => Net.GetBytes("launcher/none.exe", 1000, false)).Message);
        }
    }
}
