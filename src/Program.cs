using System;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;

namespace Match3D.RebornLauncher
{
    internal static class Program
    {
        internal const int Version = 1;
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        internal static readonly string Self = Path.GetFullPath(typeof(Program).Assembly.Location);
        internal static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Match3D Reborn Launcher");
        private static readonly object logLock = new object();

        [STAThread]
        private static void Main(string[] args)
        {
            new Application().Run(new LauncherWindow(Settings.Load(), args));
        }

        internal static void Log(string line)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Home);
                    File.AppendAllText(Path.Combine(Home, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        internal static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Log("delete " + path + ": " + e.Message); }
        }

        internal static bool SamePath(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        internal static string Size(long bytes)
        {
            var c = CultureInfo.CurrentCulture;
            if (bytes < 1024) return bytes.ToString(c) + " B";
            if (bytes < 1 << 20) return (bytes / 1024.0).ToString("0", c) + " KB";
            if (bytes < 1 << 30) return (bytes / 1048576.0).ToString("0.0", c) + " MB";
            return (bytes / 1073741824.0).ToString("0.00", c) + " GB";
        }

        internal static string Eta(double seconds)
        {
            if (seconds < 60) return Lang.T("under_minute");
            var minutes = (long)Math.Ceiling(seconds / 60);
            return minutes < 60 ? Lang.T("minutes", minutes) : Lang.T("hours", minutes / 60, minutes % 60);
        }
    }

    internal sealed class Settings
    {
        private static string Stored { get { return Path.Combine(Program.Home, "settings.json"); } }
        public string InstallDir { get; set; }
        public long Sequence { get; set; }

        internal static Settings Load()
        {
            try { if (File.Exists(Stored)) return Program.Json.Deserialize<Settings>(File.ReadAllText(Stored)) ?? new Settings(); }
            catch (Exception e) { Program.Log("settings: " + e.Message); }
            return new Settings();
        }

        internal void Save()
        {
            Directory.CreateDirectory(Program.Home);
            File.WriteAllText(Stored, Program.Json.Serialize(this));
        }
    }
}
