using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GarsaDex.Tests {
    public class LauncherArtFormTests {
        static readonly string Assets = Path.Combine(Install.Directory, "assets");

        /// <summary>
        /// With the effects off, a pump of the message loop can catch up with the repaints.
        /// </summary>
        static LauncherArtForm Open() {
            var form = new LauncherArtForm { EffectsEnabled = false };
            form.Show();
            return form;
        }

        /// <summary>
        /// The window point over the middle of an art rectangle, as OnMouseDown receives it.
        /// </summary>
        static MouseEventArgs At(LauncherArtForm form, int x, int y, int width, int height) {
            return new MouseEventArgs(MouseButtons.Left, 1, (x + width / 2) * form.ClientSize.Width / 1536,
                (y + height / 2) * form.ClientSize.Height / 1024, 0);
        }

        static void Key(LauncherArtForm form, Keys key) { Install.Call(form, "OnKeyDown", new KeyEventArgs(key)); }

        /// <summary>
        /// Runs Program.Main and closes the first window it opens; returns that window's type.
        /// </summary>
        static Type OpenedByMain() {
            Type opened = null;
            EventHandler idle = null;
            idle = delegate {
                if (Application.OpenForms.Count == 0) return;
                Application.Idle -= idle;
                opened = Application.OpenForms[0].GetType();
                Application.OpenForms[0].Close();
            };
            Application.Idle += idle;
            typeof(LauncherArtForm).Assembly.GetType("GarsaDex.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return opened;
        }

        [Fact]
        public void MainOpensTheArtWindowWithArtAndLauncherV2Without() {
            Install.Reset(true);
            Assert.Equal(typeof(LauncherArtForm), OpenedByMain());
            string moved = Assets + ".moved";
            Directory.Move(Assets, moved);
            try {
                Assert.Equal(typeof(LauncherV2), OpenedByMain());
            } finally {
                Directory.Move(moved, Assets);
            }
        }

        [Fact]
        public void ArtOfAnotherSizeIsRefused() {
            string art = Path.Combine(Assets, "patcher-art-refined.png");
            File.Move(art, art + ".kept");
            try {
                using (var small = new Bitmap(64, 64)) small.Save(art, ImageFormat.Png);
                Assert.Throws<InvalidDataException>(() => new LauncherArtForm());
            } finally {
                File.Delete(art);
                File.Move(art + ".kept", art);
            }
        }

        [Fact]
        public void IdleStatusFollowsTheGame() {
            Install.Reset(false);
            using (LauncherArtForm form = Open()) {
                Assert.False(form.PlayAllowed);
                Assert.Equal("CLIENTE NÃO ENCONTRADO", form.StatusTitle);
            }
        }

        [Fact]
        public void PressLightsAHotspotAndOnlyAReleaseOnThePressedOneActs() {
            Install.Reset(true);
            File.Copy(Path.Combine(Install.Directory, "StandIn.exe"), Path.Combine(Install.Directory, "config.exe"));
            using (LauncherArtForm form = Open()) {
                // A press lights its hotspot past full strength; Settings starts config.exe, the
                // game's own settings program, in the install folder.
                float[] strength = Install.Get<float[]>(form, "highlightStrength");
                Install.Call(form, "OnMouseDown", At(form, 529, 517, 150, 100));
                Assert.True(Install.Pump(() => strength[(int)ArtAction.Settings] > 1.3f));
                Install.Call(form, "OnMouseUp", At(form, 229, 517, 145, 100));
                Install.Call(form, "OnMouseDown", At(form, 529, 517, 150, 100));
                Install.Call(form, "OnMouseUp", At(form, 529, 517, 150, 100));
                Assert.Equal("config.exe " + Install.Directory, Install.TakeLog());
            }
        }

        [Fact]
        public void TabThenEnterPlaysTheGame() {
            Install.Reset(true);
            LauncherArtForm form = Open();
            Key(form, Keys.Tab);
            Key(form, Keys.Enter);
            Assert.Equal(Install.Game + " " + Install.Directory, Install.TakeLog());
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void F5UpdatesAndF6Repairs() {
            string root;
            Install.Reset(true, Install.Source(out root, "patched/a.txt", "a"));
            using (LauncherArtForm form = Open()) {
                Key(form, Keys.F5);
                Assert.True(Install.Pump(() => form.StatusTitle == "ATUALIZAÇÃO CONCLUÍDA"));
                string installed = Path.Combine(Install.Directory, "patched", "a.txt");
                File.Delete(installed);
                Key(form, Keys.F6);
                Assert.Equal("REPARANDO ARQUIVOS", form.StatusTitle);
                Assert.True(Install.Pump(() => form.StatusTitle == "ATUALIZAÇÃO CONCLUÍDA"));
                Assert.Equal("a", File.ReadAllText(installed));
            }
        }

        [Fact]
        public void F2OpensThePatcherSettingsWhoseCheckBoxTurnsTheEffectsOn() {
            Install.Reset(true);
            using (LauncherArtForm form = Open()) {
                bool? effectsWhileOpen = null;
                var timer = new Timer { Interval = 100 };
                timer.Tick += delegate {
                    foreach (Form open in Application.OpenForms) {
                        if (open == form) continue;
                        timer.Stop();
                        foreach (Control control in open.Controls)
                            if (control is CheckBox) ((CheckBox)control).Checked = true;
                        effectsWhileOpen = form.EffectsEnabled;
                        open.Close();
                        return;
                    }
                };
                timer.Start();
                Key(form, Keys.F2);
                timer.Dispose();
                Assert.True(effectsWhileOpen);
            }
        }
    }
}
