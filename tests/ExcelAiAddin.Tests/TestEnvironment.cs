using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelAiAddin.Tests
{
    /// <summary>
    /// The test host starts with HOME and the XDG folders pointing at obj/test-home (see the
    /// project file's run settings); this empties that folder once and puts the real CLIs that
    /// npm installs (node_modules/.bin) first on PATH. Every test class calls Init before it
    /// touches a project class. Run without those settings, the tests stop here rather than touch
    /// the real home.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string ConfigHome = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static readonly string DataHome = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string PathWithClis;

        static TestEnvironment()
        {
            if (Path.GetFileName(Home) != "test-home" || !ConfigHome.StartsWith(Home) || !DataHome.StartsWith(Home))
                throw new InvalidOperationException("Run the tests with dotnet test, which points HOME at obj/test-home; HOME is " + Home);
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(ConfigHome);
            Directory.CreateDirectory(DataHome);

            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "node_modules", ".bin")))
                dir = dir.Parent ?? throw new InvalidOperationException("Run npm install first: node_modules/.bin holds the CLIs");
            PathWithClis = Path.Combine(dir.FullName, "node_modules", ".bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", PathWithClis);
        }

        public static void Init() { }

        /// <summary>Writes a file under the test home, creating its folder.</summary>
        public static string WriteHomeFile(string relativePath, string content)
        {
            string path = Path.Combine(Home, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }
    }
}
