using System;
using Xunit;

namespace Match3D.RebornLauncher.Tests
{
    public class LangTests
    {
        [Fact]
        public void EnglishByDefaultUnknownKeysRawAndArgumentsFilled()
        {
            Assert.Equal("en", Lang.Code);
            Assert.Equal("INSTALL", Lang.T("install"));
            Assert.Equal("no_such_key", Lang.T("no_such_key"));
            Assert.Equal("Not enough space on C:: 2 GB needed, 1 GB free.", Lang.T("no_space", "C:", "2 GB", "1 GB"));
        }
    }
}
