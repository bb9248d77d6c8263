// Stand-in for the outside programs that the launcher starts: the game client (built as the
// default LauncherConfig.GameExecutable name) and the game's config.exe. It is not the game and
// does nothing of its own: it appends its file name and working directory to stand-in.log in its
// working directory, then exits.
using System;
using System.IO;
using System.Reflection;

namespace GarsaDex.StandIn {
    internal static class Program {
        private static void Main() {
            string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            File.AppendAllText("stand-in.log", name + " " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
