/*
 * Tests a patcher that compares an install directory against a manifest of hashes and fetches
 * missing or changed files, either from a local folder or over HTTP. Install.Source fills root
 * with a manifest and a files folder from path/content pairs. Installed seeds the install
 * directory. Each test then calls PatcherEngine.Apply or NeedsUpdate and checks counts, file
 * contents, errors and the progress reports gathered in reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace GarsaDex.Tests {
    public class PatcherEngineTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random temporary
        /// install directory.
        /// </summary>
        readonly string installDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<PatchProgress> reports = new List<PatchProgress>();
        /// <summary>
        /// Install.Source sets this through its out parameter. Manifest and Files depend on it, so
        /// it must be set before either is read.
        /// </summary>
        string root;

        public PatcherEngineTests() { Directory.CreateDirectory(installDirectory); }

        string Manifest { get { return Path.Combine(root, "manifest.txt"); } }
        string Files { get { return Path.Combine(root, "files"); } }

        void Installed(string path, string content) {
            string file = Path.Combine(installDirectory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        string InstalledText(string path) { return File.ReadAllText(Path.Combine(installDirectory, path)); }

        [Fact]
        public void ApplyInstallsMissingAndChangedFilesAndLeavesEqualOnes() {
            Install.Source(out root, "same.txt", "same", "changed.txt", "new", "data/missing.txt", "missing");
            Installed("same.txt", "same");
            Installed("changed.txt", "old");
            // The timestamp is recorded so the test can prove that a file whose content already
            // matches is not rewritten.
            DateTime untouched = File.GetLastWriteTimeUtc(Path.Combine(installDirectory, "same.txt"));

            PatchResult result = PatcherEngine.Apply(installDirectory, Manifest, Files, reports.Add);

            // All three manifest entries are checked, but only the changed file and the missing
            // file count as updated.
            Assert.Equal(3, result.Checked);
            Assert.Equal(2, result.Updated);
            Assert.Equal("new", InstalledText("changed.txt"));
            Assert.Equal("missing", InstalledText("data/missing.txt"));
            Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(installDirectory, "same.txt")));
            Assert.Contains(reports, report => report.Message.Contains("data/missing.txt"));
            Assert.All(reports, report => Assert.InRange(report.Percent, 0, 100));
            Assert.Equal(100, reports[reports.Count - 1].Percent);
        }

        [Fact]
        public void ApplyRefusesAFetchedFileWhoseHashDiffersAndKeepsTheInstalledOne() {
            Install.Source(out root, "game.dat", "published");
            // The manifest already holds the hash of "published". Overwriting the served copy
            // makes the fetched bytes fail that hash.
            File.WriteAllText(Path.Combine(Files, "game.dat"), "corrupted on the host");
            Installed("game.dat", "old");

            var error = Assert.Throws<InvalidDataException>(() => PatcherEngine.Apply(installDirectory, Manifest, Files, reports.Add));

            Assert.Contains("game.dat", error.Message);
            // The rejected download must leave the installed copy exactly as it was.
            Assert.Equal("old", InstalledText("game.dat"));
        }

        [Fact]
        public void NeedsUpdateFindsMissingOrChangedFilesWithoutFetching() {
            Install.Source(out root, "a.txt", "a", "b.txt", "b");
            Installed("a.txt", "a");
            Assert.True(PatcherEngine.NeedsUpdate(installDirectory, Manifest, Files, reports.Add));
            Installed("b.txt", "changed");
            Assert.True(PatcherEngine.NeedsUpdate(installDirectory, Manifest, Files, reports.Add));
            // NeedsUpdate only compares hashes; the differing file is left on disk untouched.
            Assert.Equal("changed", InstalledText("b.txt"));
            Installed("b.txt", "b");
            Assert.False(PatcherEngine.NeedsUpdate(installDirectory, Manifest, Files, reports.Add));
        }

        [Fact]
        public void UnreadableSourcesAndLinesAreErrors() {
            Install.Source(out root, "a.txt", "a");
            Assert.Throws<IOException>(() => PatcherEngine.Apply(installDirectory, Path.Combine(root, "absent.txt"), Files, reports.Add));
            File.Delete(Path.Combine(Files, "a.txt"));
            var download = Assert.Throws<IOException>(() => PatcherEngine.Apply(installDirectory, Manifest, Files, reports.Add));
            Assert.Contains("a.txt", download.Message);
            // The three lines are a non-hash value, a path that climbs out of the install
            // directory, and a hash with no path.
            foreach (string line in new[] { "nothash  a.txt", Install.Sha256("a") + "  ../outside.txt", Install.Sha256("a") }) {
                File.WriteAllText(Manifest, "\n# fine\n" + line + "\n");
                var error = Assert.Throws<InvalidDataException>(() => PatcherEngine.NeedsUpdate(installDirectory, Manifest, Files, reports.Add));
                Assert.Contains("linha 3", error.Message);
            }
        }

        [Fact]
        public void ApplyReadsManifestAndFilesOverHttp() {
            Install.Source(out root, "sub dir/file.txt", "served");
            // Binding to port 0 lets the OS pick a free port. Stopping the listener frees that
            // port so HttpListener can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var server = new HttpListener()) {
                string prefix = "http://127.0.0.1:" + port + "/";
                server.Prefixes.Add(prefix);
                server.Start();
                // GetContext throws once the listener is disposed at the end of the using block.
                // The swallowed exception ends the loop, and IsBackground keeps the thread from
                // holding the process open.
                var serving = new Thread(delegate() {
                    try {
                        while (true) {
                            HttpListenerContext context = server.GetContext();
                            // The path is unescaped so a request for "sub%20dir/file.txt" maps
                            // back to the folder with a space in its name.
                            string file = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                            byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                            // A missing file gets status 404 with an empty body.
                            context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    } catch (Exception) { }
                }) { IsBackground = true };
                serving.Start();

                // The files base is prefix + "files", so the fetched URL must carry the escaped
                // "sub dir" segment.
                PatchResult result = PatcherEngine.Apply(installDirectory, prefix + "manifest.txt", prefix + "files", reports.Add);

                Assert.Equal(1, result.Updated);
                Assert.Equal("served", InstalledText("sub dir/file.txt"));
            }
        }
    }
}
