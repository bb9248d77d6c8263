/*
 * Builds a fixed-size borderless window that starts a game executable from the install directory
 * and runs a background patch pass. The constructor reads launcher.ini, falling back to a default
 * config on error, loads optional artwork and lays out buttons on a card panel, while OnPaint
 * draws the background, logo and footer behind them. The update and repair buttons both go through
 * BeginPatch, which sets the shared busy flag, disables the action buttons and queues
 * PatcherEngine.Apply on a thread pool thread. Progress and completion are posted back to the UI
 * thread with BeginInvoke, and FinishPatch clears busy. While busy, the play, patch and close
 * buttons do nothing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GarsaDex {
    internal sealed class LauncherForm : Form {
        private static readonly Color Gold = Color.FromArgb(222, 173, 94);
        private static readonly Color Cream = Color.FromArgb(248, 223, 182);

        private readonly string installDirectory;
        private readonly LauncherConfig config;
        private readonly Image scenery;
        private readonly Image logo;
        private readonly Panel card;
        private readonly Label status;
        private readonly Label progressText;
        private readonly Panel progressFill;
        private readonly Panel progressTrack;
        private readonly Button playButton;
        private readonly Button updateButton;
        private readonly Button repairButton;
        /// <summary>
        /// Set in BeginPatch and cleared in FinishPatch, both on the UI thread; the play, patch and
        /// close handlers check it.
        /// </summary>
        private bool busy;

        public LauncherForm() {
            // Trimming the trailing separator leaves a plain folder path, which is also what the
            // folder button hands to Process.Start.
            installDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            // A missing or unreadable launcher.ini must not stop the window from opening, so the
            // error is shown and a default LauncherConfig is used instead.
            try {
                config = LauncherConfig.Load(installDirectory);
            } catch (Exception exception) {
                MessageBox.Show("Não foi possível ler launcher.ini:\n" + exception.Message,
                    "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                config = new LauncherConfig();
            }

            // LoadImage returns null when a file is absent, and OnPaint then draws a plain fill or
            // a text title in its place.
            scenery = LoadImage(Path.Combine(installDirectory, "assets", "background.png"));
            logo = LoadImage(Path.Combine(installDirectory, "assets", "logo-fire.png"));

            Text = "CylaVan Evolution — Launcher";
            ClientSize = new Size(1060, 610);
            // Setting both size limits to the client size pins the window, since with no border
            // the window and client areas are the same.
            MinimumSize = new Size(1060, 610);
            MaximumSize = new Size(1060, 610);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(15, 16, 21);
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);

            Button close = MakeButton("×", new Rectangle(1013, 15, 31, 30), Color.FromArgb(94, 21, 22), Cream, 16, FontStyle.Regular);
            // Closing is ignored during a patch, but minimizing stays allowed.
            close.Click += delegate { if (!busy) Close(); };
            Controls.Add(close);
            Button minimize = MakeButton("—", new Rectangle(975, 15, 31, 30), Color.FromArgb(30, 26, 26), Cream, 12, FontStyle.Regular);
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Controls.Add(minimize);

            card = new Panel();
            card.Bounds = new Rectangle(43, 167, 454, 405);
            card.BackColor = Color.FromArgb(27, 23, 23);
            card.Paint += CardPaint;
            Controls.Add(card);

            Label eyebrow = MakeLabel("O PORTAL ESTÁ ABERTO", new Rectangle(25, 20, 400, 20), 10, Gold, FontStyle.Bold);
            card.Controls.Add(eyebrow);

            Label title = MakeLabel("Sua jornada começa aqui", new Rectangle(25, 43, 405, 34), 19, Cream, FontStyle.Bold);
            card.Controls.Add(title);

            playButton = MakeButton("JOGAR AGORA", new Rectangle(25, 96, 403, 58), Color.FromArgb(136, 29, 24), Color.FromArgb(255, 232, 186), 17, FontStyle.Bold);
            playButton.Click += PlayClick;
            card.Controls.Add(playButton);

            updateButton = MakeButton("VERIFICAR E ATUALIZAR", new Rectangle(25, 168, 403, 43), Color.FromArgb(54, 36, 29), Cream, 10, FontStyle.Bold);
            updateButton.Click += delegate { BeginPatch(false); };
            card.Controls.Add(updateButton);

            repairButton = MakeButton("REPARAR ARQUIVOS", new Rectangle(25, 219, 194, 39), Color.FromArgb(36, 33, 32), Cream, 9, FontStyle.Bold);
            repairButton.Click += delegate { BeginPatch(true); };
            card.Controls.Add(repairButton);

            Button folder = MakeButton("ABRIR PASTA", new Rectangle(234, 219, 194, 39), Color.FromArgb(36, 33, 32), Cream, 9, FontStyle.Bold);
            folder.Click += delegate { Process.Start(installDirectory); };
            card.Controls.Add(folder);

            status = MakeLabel("Cliente pronto para jogar.", new Rectangle(25, 272, 400, 22), 9.5f, Cream, FontStyle.Regular);
            card.Controls.Add(status);

            progressTrack = new Panel();
            progressTrack.Bounds = new Rectangle(25, 304, 403, 12);
            progressTrack.BackColor = Color.FromArgb(75, 55, 44);
            card.Controls.Add(progressTrack);
            progressFill = new Panel();
            progressFill.Bounds = new Rectangle(0, 0, 0, 12);
            progressFill.BackColor = Color.FromArgb(224, 86, 39);
            progressTrack.Controls.Add(progressFill);
            progressText = MakeLabel("", new Rectangle(25, 324, 400, 20), 8.5f, Gold, FontStyle.Regular);
            card.Controls.Add(progressText);

            Button site = MakeButton("SITE", new Rectangle(25, 355, 125, 30), Color.FromArgb(27, 23, 23), Cream, 8.5f, FontStyle.Bold);
            site.Click += delegate { OpenOptionalLink(config.WebsiteUrl, "Site"); };
            card.Controls.Add(site);
            Button discord = MakeButton("DISCORD", new Rectangle(164, 355, 125, 30), Color.FromArgb(27, 23, 23), Cream, 8.5f, FontStyle.Bold);
            discord.Click += delegate { OpenOptionalLink(config.DiscordUrl, "Discord"); };
            card.Controls.Add(discord);
            Label soon = MakeLabel("EM DESENVOLVIMENTO", new Rectangle(303, 356, 125, 26), 7.2f, Gold, FontStyle.Regular);
            soon.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(soon);

            // The card covers part of the form and would otherwise take these presses itself, so
            // both forward left-button presses to BeginDrag.
            MouseDown += BeginDrag;
            card.MouseDown += BeginDrag;
        }

        /// <summary>
        /// The border is drawn at Width - 1 and Height - 1 because DrawRectangle covers one pixel
        /// more than its size. The divider at y 84 sits between the title, which ends at 77, and
        /// the play button, which starts at 96. It runs from x 25 to 428, matching the buttons'
        /// edges (25 + 403).
        /// </summary>
        private void CardPaint(object sender, PaintEventArgs e) {
            using (Pen border = new Pen(Color.FromArgb(176, 119, 55), 1))
                e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            using (Pen divider = new Pen(Color.FromArgb(122, 71, 43), 1))
                e.Graphics.DrawLine(divider, 25, 84, 428, 84);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The scenery is stretched to the 1060 x 610 client rectangle whatever its own size,
            // so bicubic interpolation is set before drawing.
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            if (scenery != null) {
                e.Graphics.DrawImage(scenery, ClientRectangle);
            } else {
                e.Graphics.Clear(Color.FromArgb(17, 18, 24));
            }

            // A translucent black band, alpha 72 of 255, darkens the left 550 pixels behind the
            // logo (x 45 to 505) and the card (x 43 to 497).
            using (SolidBrush overlay = new SolidBrush(Color.FromArgb(72, 0, 0, 0)))
                e.Graphics.FillRectangle(overlay, 0, 0, 550, Height);
            if (logo != null) {
                e.Graphics.DrawImage(logo, new Rectangle(45, 18, 460, 140));
            } else {
                using (Font titleFont = new Font("Georgia", 30, FontStyle.Bold))
                using (SolidBrush brush = new SolidBrush(Gold))
                    e.Graphics.DrawString("CylaVan Evolution", titleFont, brush, 55, 55);
            }
            // The footer rule at y 587 sits just below the card, whose bottom edge is at 167 + 405
            // = 572.
            using (Pen goldLine = new Pen(Color.FromArgb(160, 111, 57), 1))
                e.Graphics.DrawLine(goldLine, 43, 587, 1015, 587);
            using (Font small = new Font("Segoe UI", 8))
            using (SolidBrush cream = new SolidBrush(Cream))
                e.Graphics.DrawString("CYLAVAN EVOLUTION  •  CLIENTE PRIVADO DE DESENVOLVIMENTO", small, cream, 46, 591);
        }

        /// <summary>
        /// The decoded image is copied into a new Bitmap so the stream and file can be closed,
        /// because an image from Image.FromStream needs its stream kept open. Only a missing file
        /// gives null; a file that fails to decode throws out of the constructor.
        /// </summary>
        private static Image LoadImage(string path) {
            if (!File.Exists(path)) return null;
            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }
        private static Label MakeLabel(string text, Rectangle bounds, float size, Color color, FontStyle style) {
            return new Label() { Bounds = bounds, Text = text, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", size, style), TextAlign = ContentAlignment.MiddleLeft };
        }
        private static Button MakeButton(string text, Rectangle bounds, Color back, Color fore, float fontSize, FontStyle style) {
            return new Button() {
                Bounds = bounds, Text = text, BackColor = back, ForeColor = fore,
                Font = new Font("Segoe UI", fontSize, style), FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(177, 119, 56), BorderSize = 1, MouseOverBackColor = Color.FromArgb(161, 52, 31), MouseDownBackColor = Color.FromArgb(104, 25, 22) },
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
        }
        /// <summary>
        /// Rejects an empty name, any name with a directory part and any name not ending in .exe.
        /// For example, bin\game.exe gives game.exe from GetFileName, which differs from the input,
        /// so only a file directly in the install directory can be started.
        /// </summary>
        private void PlayClick(object sender, EventArgs e) {
            if (busy) return;
            string executable = config.GameExecutable;
            if (executable.Length == 0 || Path.GetFileName(executable) != executable ||
                !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                MessageBox.Show("Executável do jogo inválido em launcher.ini.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string path = Path.Combine(installDirectory, executable);
            if (!File.Exists(path)) {
                MessageBox.Show("O executável do jogo não foi encontrado. Clique em Reparar Arquivos quando uma fonte de atualização estiver configurada.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                // The working directory is set so that the game's relative paths resolve against
                // the install directory. The window is minimized only if the start succeeds.
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = installDirectory });
                WindowState = FormWindowState.Minimized;
            } catch (Exception exception) {
                MessageBox.Show("Não foi possível abrir o jogo:\n" + exception.Message, "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BeginPatch(bool repair) {
            if (busy) return;
            // Both source settings are needed. If either is empty, only an information box appears
            // and no state changes.
            if (config.ManifestLocation.Length == 0 || config.FilesBaseLocation.Length == 0) {
                MessageBox.Show("O patcher está pronto, mas a fonte de atualizações ainda não foi configurada.\n\nQuando o servidor de patches estiver disponível, informe ManifestLocation e FilesBaseLocation em launcher.ini.",
                    "Atualizações CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The running check uses the name without its extension, so game.exe is matched as
            // game. Any process with that name blocks patching.
            string processName = Path.GetFileNameWithoutExtension(config.GameExecutable);
            if (Process.GetProcessesByName(processName).Length > 0) {
                MessageBox.Show("Feche o jogo antes de atualizar ou reparar os arquivos.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The UI is locked before the work is queued, so a second click cannot start another
            // pass.
            busy = true;
            playButton.Enabled = false; updateButton.Enabled = false; repairButton.Enabled = false;
            status.Text = repair ? "Conferindo todos os arquivos..." : "Procurando atualizações...";
            progressText.Text = "Aguarde; não feche o launcher.";
            progressFill.Width = 0;

            // Exceptions are caught on the worker thread rather than left to escape, because an
            // unhandled exception on a thread pool thread ends the process. The outcome reaches
            // FinishPatch only while the form still has a live handle; otherwise it is dropped.
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null; PatchResult result = null;
                try {
                    result = PatcherEngine.Apply(installDirectory, config.ManifestLocation, config.FilesBaseLocation, ReportPatchProgress);
                } catch (Exception exception) { failure = exception; }
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(delegate { FinishPatch(result, failure); }));
            });
        }
        /// <summary>
        /// This is passed to Apply as its callback and may run off the UI thread, so each control
        /// change is posted with BeginInvoke. A null message falls back to a default text. The
        /// percent is clamped to 0 to 100 and scaled with integer division, so 37 gives 403 * 37 /
        /// 100 = 149 pixels, and 150 is held at 100, giving the full 403.
        /// </summary>
        private void ReportPatchProgress(PatchProgress progress) {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate {
                status.Text = progress.Message ?? "Atualizando...";
                int percent = Math.Max(0, Math.Min(100, progress.Percent));
                progressFill.Width = progressTrack.Width * percent / 100;
                progressText.Text = percent + "%";
            }));
        }
        /// <summary>
        /// The buttons are re-enabled before the branch so that both success and failure unlock the
        /// UI. On success the bar is filled completely, and the status wording depends on whether
        /// any file was updated.
        /// </summary>
        private void FinishPatch(PatchResult result, Exception failure) {
            busy = false;
            playButton.Enabled = true; updateButton.Enabled = true; repairButton.Enabled = true;
            if (failure != null) {
                status.Text = "Atualização interrompida.";
                progressText.Text = "Nenhum arquivo não verificado foi instalado.";
                MessageBox.Show("Não foi possível concluir a atualização:\n" + failure.Message,
                    "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            progressFill.Width = progressTrack.Width;
            status.Text = result.Updated == 0 ? "Cliente atualizado." : "Atualização concluída.";
            progressText.Text = result.Checked + " arquivos conferidos; " + result.Updated + " atualizados.";
        }
        /// <summary>
        /// An empty value only shows an information box. Anything else must parse as an absolute
        /// https URI, so an http address or one with no scheme is refused. The normalized
        /// AbsoluteUri is passed to the shell.
        /// </summary>
        private void OpenOptionalLink(string value, string name) {
            if (value.Length == 0) {
                MessageBox.Show("O link do " + name + " ainda não foi configurado.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) {
                MessageBox.Show("O link do " + name + " precisa começar com https://.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try { Process.Start(uri.AbsoluteUri); }
            catch (Exception exception) { MessageBox.Show("Não foi possível abrir o link:\n" + exception.Message, "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        private void BeginDrag(object sender, MouseEventArgs e) {
            // Releasing mouse capture and then sending the non-client button-down message with the
            // caption hit-test makes Windows handle the press as a title-bar drag, so the
            // borderless window can be moved.
            if (e.Button != MouseButtons.Left) return;
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(Handle, NativeMethods.WmNcLbuttonDown, (IntPtr)NativeMethods.HtCaption, IntPtr.Zero);
        }
        protected override void Dispose(bool disposing) {
            // The form owns the two loaded bitmaps and frees them on disposal; either may be null
            // when its file was absent.
            if (disposing) { if (scenery != null) scenery.Dispose(); if (logo != null) logo.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
