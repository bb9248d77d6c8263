using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The windows read launcher.ini and the game from the test folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaDex.Tests {
    /// <summary>
    /// The test folder is the install folder that the windows see. Reset lays it out anew for
    /// each window test.
    /// </summary>
    static class Install {
        public static readonly string Directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public const string Game = "Fusion2-normal-dsfix.exe";
        static string Log { get { return Path.Combine(Directory, "stand-in.log"); } }

        /// <summary>
        /// Pumps until a stand-in has written its whole line, then takes the log away and returns
        /// it without the line break ("" after 30 seconds).
        /// </summary>
        public static string TakeLog() {
            string text = "";
            Pump(() => File.Exists(Log) && (text = File.ReadAllText(Log)).EndsWith(Environment.NewLine));
            File.Delete(Log);
            return text.Trim();
        }

        public static void Reset(bool game, string ini = null) {
            foreach (string name in new[] { "launcher.ini", "stand-in.log", Game, "config.exe" })
                File.Delete(Path.Combine(Directory, name));
            if (System.IO.Directory.Exists(Path.Combine(Directory, "patched")))
                System.IO.Directory.Delete(Path.Combine(Directory, "patched"), true);
            if (game) File.Copy(Path.Combine(Directory, "StandIn.exe"), Path.Combine(Directory, Game));
            if (ini != null) File.WriteAllText(Path.Combine(Directory, "launcher.ini"), ini);
        }

        /// <summary>
        /// A patch source in a new temporary folder: files/ with each (path, content) pair, and a
        /// manifest of their SHA-256 sums. Returns the launcher.ini lines that point at it.
        /// </summary>
        public static string Source(out string root, params string[] pathsAndContents) {
            root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(root);
            var manifest = new System.Text.StringBuilder("# test manifest\n");
            for (int i = 0; i < pathsAndContents.Length; i += 2) {
                string file = Path.Combine(root, "files", pathsAndContents[i]);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndContents[i + 1]);
                manifest.Append(Sha256(pathsAndContents[i + 1]) + "  " + pathsAndContents[i] + "\n");
            }
            File.WriteAllText(Path.Combine(root, "manifest.txt"), manifest.ToString());
            return "ManifestLocation=" + Path.Combine(root, "manifest.txt") + "\nFilesBaseLocation=" + Path.Combine(root, "files") + "\n";
        }

        public static string Sha256(string content) {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
        }

        public static T Get<T>(object target, string field) {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Set(object target, string field, object value) {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static void Call(object target, string method, params object[] arguments) {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
        }

        /// <summary>
        /// Runs this thread's message loop until the condition holds or 30 seconds pass.
        /// </summary>
        public static bool Pump(Func<bool> condition) {
            var clock = Stopwatch.StartNew();
            while (!condition()) {
                if (clock.Elapsed > TimeSpan.FromSeconds(30)) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
