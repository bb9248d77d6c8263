/*
 * Chooses which launcher window to run. If either new art file exists in the assets folder,
 * LauncherArtForm is tried first, and an exception from it brings up a warning before falling back
 * to LauncherV2. Without that art, LauncherV2 runs directly.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GarsaDex {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string assetsDirectory = Path.Combine(baseDirectory, "assets");
            bool hasNewArt = File.Exists(Path.Combine(assetsDirectory, "patcher-art-refined.png")) ||
                             File.Exists(Path.Combine(assetsDirectory, "patcher-art-final.jpg"));

            if (hasNewArt) {
                try {
                    Application.Run(new LauncherArtForm());
                    // Returning here after the art window closes normally keeps the fallback
                    // window from opening as well.
                    return;
                } catch (Exception exception) {
                    MessageBox.Show("Não foi possível abrir o novo visual do patcher:\n" + exception.Message + "\n\nO visual anterior será carregado.",
                        "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            Application.Run(new LauncherV2());
        }
    }
}
