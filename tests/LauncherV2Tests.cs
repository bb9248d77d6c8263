using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace GarsaDex.Tests {
    public class LauncherV2Tests {
        static LauncherV2 Open() {
            var form = new LauncherV2();
            form.Show();
            return form;
        }

        static void Click(LauncherV2 form, string button) {
            Install.Get<ThemeButton>(form, button).PerformClick();
        }

        static string Status(LauncherV2 form) { return Install.Get<Label>(form, "statusDetail").Text; }

        [Fact]
        public void IdleStatusFollowsTheGameAndThePatchSource() {
            Install.Reset(false);
            using (LauncherV2 form = Open()) {
                Assert.False(Install.Get<ThemeButton>(form, "playButton").Enabled);
                Assert.Equal("Cliente do jogo não encontrado", Install.Get<Label>(form, "statusTitle").Text);
            }
            string root;
            Install.Reset(true, Install.Source(out root));
            using (LauncherV2 form = Open()) {
                Assert.True(Install.Get<ThemeButton>(form, "playButton").Enabled);
                Assert.Equal("Fonte de atualizações configurada.", Status(form));
            }
            Install.Reset(true, "GameExecutable=patched/" + Install.Game + "\n");
            using (LauncherV2 form = Open()) Assert.False(Install.Get<ThemeButton>(form, "playButton").Enabled);
        }

        [Fact]
        public void PlayWithoutPatchSourceStartsTheGameInTheInstallFolderAndCloses() {
            Install.Reset(true);
            LauncherV2 form = Open();
            Click(form, "playButton");
            Assert.Equal(Install.Game + " " + Install.Directory, Install.TakeLog());
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void UpdateInstallsTheChangedFilesAndReportsTheCounts() {
            string root;
            Install.Reset(true, Install.Source(out root, "patched/a.txt", "a", "patched/b.txt", "b"));
            using (LauncherV2 form = Open()) {
                Click(form, "updateButton");
                Assert.True(Install.Get<bool>(form, "busy"));
                Assert.False(Install.Get<ThemeButton>(form, "closeButton").Enabled);
                Assert.True(Install.Pump(() => !Install.Get<bool>(form, "busy")));
                Assert.Equal("2 arquivos conferidos; 2 atualizados.", Status(form));
                Assert.Equal("b", File.ReadAllText(Path.Combine(Install.Directory, "patched", "b.txt")));
                Assert.True(Install.Get<ThemeButton>(form, "closeButton").Enabled);
            }
        }

        [Fact]
        public void RepairFailureIsReportedAndNothingUnverifiedIsInstalled() {
            string root;
            Install.Reset(true, Install.Source(out root, "patched/a.txt", "a"));
            File.WriteAllText(Path.Combine(root, "files", "patched", "a.txt"), "tampered");
            using (LauncherV2 form = Open()) {
                Exception reported = null;
                Install.Set(form, "patchErrorReporter", new Action<string, Exception>((heading, error) => reported = error));
                Click(form, "repairButton");
                Assert.True(Install.Pump(() => reported != null));
                Assert.Contains("patched/a.txt", reported.Message);
                Assert.False(File.Exists(Path.Combine(Install.Directory, "patched", "a.txt")));
                Assert.True(Install.Get<ThemeButton>(form, "playButton").Enabled);
            }
        }

        [Fact]
        public void PlayWithPatchSourceUpdatesFirstOrSaysThereIsNothingNew() {
            string root;
            Install.Reset(true, Install.Source(out root, "patched/a.txt", "a"));
            LauncherV2 form = Open();
            Click(form, "playButton");
            Assert.Equal(Install.Game + " " + Install.Directory, Install.TakeLog());
            Assert.Equal("1 arquivos conferidos; 1 atualizados.", Status(form));
            Assert.Equal("a", File.ReadAllText(Path.Combine(Install.Directory, "patched", "a.txt")));

            form = Open();
            Click(form, "playButton");
            Assert.Equal(Install.Game + " " + Install.Directory, Install.TakeLog());
            Assert.Equal("Nenhuma nova versão disponível.", Status(form));
        }

        [Fact]
        public void CloseButtonAndEscapeCloseTheWindow() {
            Install.Reset(true);
            LauncherV2 form = Open();
            Click(form, "closeButton");
            Assert.True(form.IsDisposed);
            form = Open();
            Install.Call(form, "FormKeyDown", form, new KeyEventArgs(Keys.Escape));
            Assert.True(form.IsDisposed);
        }
    }
}
