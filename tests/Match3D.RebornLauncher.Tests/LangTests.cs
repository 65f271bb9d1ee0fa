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

        [Fact]
        public void VariableChoosesTheLanguageByItsExactTwoLetterCode()
        {
            Assert.Equal("de INSTALLIEREN", InNewDomain("DE"));
            Assert.Equal("en INSTALL", InNewDomain("de-DE"));
        }

        /// <summary>Lang reads the variable once per process, so each code is read in an AppDomain of its own.</summary>
        private static string InNewDomain(string code)
        {
            Environment.SetEnvironmentVariable("M3D_LAUNCHER_LANG", code);
            var domain = AppDomain.CreateDomain(code, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(Read);
                return (string)domain.GetData("text");
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("M3D_LAUNCHER_LANG", null);
            }
        }

        private static void Read() { AppDomain.CurrentDomain.SetData("text", Lang.Code + " " + Lang.T("install")); }
    }
}
