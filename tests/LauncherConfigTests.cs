using System.IO;
using Xunit;

namespace GarsaDex.Tests {
    public class LauncherConfigTests {
        static LauncherConfig LoadFrom(string ini) {
            string directory;
            return LoadFrom(ini, out directory);
        }

        static LauncherConfig LoadFrom(string ini, out string directory) {
            directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            if (ini != null) File.WriteAllText(Path.Combine(directory, "launcher.ini"), ini);
            return LauncherConfig.Load(directory);
        }

        [Fact]
        public void MissingFileGivesTheDefaults() {
            LauncherConfig config = LoadFrom(null);
            Assert.Equal("Fusion2-normal-dsfix.exe", config.GameExecutable);
            Assert.Equal("", config.ManifestLocation);
            Assert.Equal("https://discord.gg/example-invite", config.DiscordUrl);
        }

        [Fact]
        public void ReadsKeysCommentsAndRepeatsAsTheFileSays() {
            string directory;
            LauncherConfig config = LoadFrom("# comment\n; WebsiteUrl=https://commented.example/\n  gameexecutable = first.exe \nGameExecutable=client.exe\n"
                + "no equals sign\n=orphan\nManifestLocation=patches/manifest.txt\nFilesBaseLocation=http://127.0.0.1:8000/files/\n"
                + "DiscordUrl=   \nWebsiteUrl=https://site.example/\n", out directory);
            Assert.Equal("client.exe", config.GameExecutable);
            Assert.Equal(Path.Combine(directory, "patches", "manifest.txt"), config.ManifestLocation);
            Assert.Equal("http://127.0.0.1:8000/files/", config.FilesBaseLocation);
            Assert.Equal("https://discord.gg/example-invite", config.DiscordUrl);
            Assert.Equal("https://site.example/", config.WebsiteUrl);
        }

        [Fact]
        public void EmptyGameExecutableReplacesTheDefaultAndRootedPathsPassThrough() {
            string rooted = Path.Combine(Path.GetTempPath(), "manifest.txt");
            LauncherConfig config = LoadFrom("GameExecutable=\nManifestLocation=" + rooted + "\n");
            Assert.Equal("", config.GameExecutable);
            Assert.Equal(rooted, config.ManifestLocation);
        }
    }
}
