using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelAiAddin.Tests
{
    /// <summary>
    /// Points HOME and the XDG folders at one temporary folder and puts the CLI stand-ins first on
    /// PATH. Every test class calls Init before it touches a project class, since several of them
    /// read the folders once, in static fields.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "excelai-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string ConfigHome = Path.Combine(Home, ".config");
        public static readonly string DataHome = Path.Combine(Home, ".local", "share");
        public static readonly string StubCli;
        public static readonly string PathWithStubs;

        static TestEnvironment()
        {
            Directory.CreateDirectory(ConfigHome);
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "cli")))
                dir = dir.Parent;
            StubCli = Path.Combine(dir.FullName, "stubs", "cli");
            PathWithStubs = StubCli + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", PathWithStubs);
        }

        public static void Init() { }

        /// <summary>Writes a file under the temporary home, creating its folder.</summary>
        public static string WriteHomeFile(string relativePath, string content)
        {
            string path = Path.Combine(Home, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }
    }
}
