/*
 * Runs a fixed-size, borderless launcher window that starts the game client, checks and repairs
 * its files through PatcherEngine, and opens the game folder and external links. The constructor
 * loads LauncherConfig and images and lays out every control by absolute coordinates. Patching
 * runs on a thread-pool thread, and each UI change from it is marshalled back with BeginInvoke.
 * The shared busy flag is set before the work is queued and cleared only in FinishPatch. While it
 * is set, buttons are disabled, Escape is ignored and closing is cancelled. ThemeCard paints the
 * panel that holds the main controls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GarsaDex {
    sealed class LauncherV2 : Form {
        static readonly Color Gold = Color.FromArgb(221, 169, 91);
        static readonly Color Cream = Color.FromArgb(247, 232, 208);
        static readonly Color Muted = Color.FromArgb(181, 166, 148);
        static readonly Color Good = Color.FromArgb(91, 194, 127);
        static readonly Color Bad = Color.FromArgb(221, 85, 75);

        readonly string installDirectory;
        readonly LauncherConfig config;
        readonly Image background;
        readonly Image logo;
        readonly ThemeCard card;
        readonly Label statusTitle;
        readonly Label statusDetail;
        readonly Label progressLabel;
        readonly Panel statusDot;
        readonly Panel progressFill;
        readonly Panel progressTrack;
        readonly ThemeButton playButton;
        readonly ThemeButton updateButton;
        readonly ThemeButton repairButton;
        readonly ThemeButton closeButton;
        readonly ThemeButton folderButton;
        /// <summary>
        /// True from the moment a patch is queued until FinishPatch runs on the UI thread. It
        /// guards every entry point that could start a second patch or close the window.
        /// </summary>
        bool busy;
        Action<string, Exception> patchErrorReporter = ShowError;

        public LauncherV2() {
            // The base directory usually ends with a separator; it is trimmed so the path has no
            // trailing separator.
            installDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            try {
                config = LauncherConfig.Load(installDirectory);
            } catch (Exception ex) {
                MessageBox.Show("Não foi possível ler launcher.ini:\n" + ex.Message,
                    "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                config = new LauncherConfig();
            }
            background = LoadImage(Path.Combine(installDirectory, "assets", "background.png"));
            logo = LoadImage(Path.Combine(installDirectory, "assets", "logo-fire.png"));

            Text = "CylaVan Evolution — Launcher";
            // Minimum and maximum equal the client size, so the window cannot be resized and the
            // hard-coded bounds below stay valid.
            ClientSize = new Size(1060, 610);
            MinimumSize = new Size(1060, 610);
            MaximumSize = new Size(1060, 610);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(11, 13, 19);
            DoubleBuffered = true;
            // KeyPreview lets the form see Escape in FormKeyDown even when a child button has
            // focus.
            KeyPreview = true;

            var minimize = new ThemeButton("—", ThemeButtonKind.Window);
            minimize.Bounds = new Rectangle(970, 18, 32, 31); minimize.TabStop = false;
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            Controls.Add(minimize);
            closeButton = new ThemeButton("×", ThemeButtonKind.Window);
            closeButton.Bounds = new Rectangle(1009, 18, 32, 31); closeButton.TabStop = false;
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            card = new ThemeCard();
            card.Bounds = new Rectangle(47, 172, 448, 390);
            Controls.Add(card);
            card.Controls.Add(MakeLabel("ACESSO AO JOGO", new Rectangle(25, 16, 398, 19), 11, Gold, FontStyle.Bold));
            card.Controls.Add(MakeLabel("Bem-vindo ao CylaVan", new Rectangle(25, 40, 398, 34), 24, Cream, FontStyle.Bold));
            card.Controls.Add(MakeLabel("Escolha sua próxima jornada.", new Rectangle(25, 75, 398, 22), 13, Muted, FontStyle.Regular));
            playButton = new ThemeButton("JOGAR AGORA", ThemeButtonKind.Primary);
            playButton.Subtitle = "INICIAR O CLIENTE DO JOGO";
            playButton.Bounds = new Rectangle(25, 108, 398, 65);
            playButton.Click += PlayClick;
            card.Controls.Add(playButton);
            updateButton = new ThemeButton("ATUALIZAR", ThemeButtonKind.Secondary);
            updateButton.Subtitle = "VERIFICAR ARQUIVOS";
            updateButton.Bounds = new Rectangle(25, 185, 193, 48);
            updateButton.Click += delegate { BeginPatch(false); };
            card.Controls.Add(updateButton);
            repairButton = new ThemeButton("REPARAR", ThemeButtonKind.Secondary);
            repairButton.Subtitle = "CORRIGIR ARQUIVOS";
            repairButton.Bounds = new Rectangle(230, 185, 193, 48);
            repairButton.Click += delegate { BeginPatch(true); };
            card.Controls.Add(repairButton);
            folderButton = new ThemeButton("ABRIR PASTA DO JOGO  ›", ThemeButtonKind.Text);
            folderButton.Bounds = new Rectangle(24, 239, 399, 28);
            folderButton.Click += OpenFolder;
            card.Controls.Add(folderButton);

            statusDot = new Panel();
            statusDot.Bounds = new Rectangle(25, 287, 10, 10);
            statusDot.BackColor = Good;
            // Clipping the panel to an ellipse turns the 10×10 square into a round status dot.
            using (var path = new GraphicsPath()) { path.AddEllipse(0, 0, 10, 10); statusDot.Region = new Region(path); }
            card.Controls.Add(statusDot);
            statusTitle = MakeLabel("", new Rectangle(43, 280, 350, 22), 13, Cream, FontStyle.Bold);
            card.Controls.Add(statusTitle);
            statusDetail = MakeLabel("", new Rectangle(25, 305, 398, 21), 11, Muted, FontStyle.Regular);
            statusDetail.AutoEllipsis = true;
            card.Controls.Add(statusDetail);
            progressTrack = new Panel();
            progressTrack.Bounds = new Rectangle(25, 338, 398, 6);
            progressTrack.BackColor = Color.FromArgb(76, 58, 47);
            card.Controls.Add(progressTrack);
            progressFill = new Panel();
            // The fill starts at zero width inside the track. Progress is shown by changing only
            // its Width.
            progressFill.Bounds = new Rectangle(0, 0, 0, 6);
            progressFill.BackColor = Color.FromArgb(230, 102, 48);
            progressTrack.Controls.Add(progressFill);
            progressLabel = MakeLabel("", new Rectangle(25, 349, 398, 20), 10, Gold, FontStyle.Regular);
            card.Controls.Add(progressLabel);

            var website = new ThemeButton(string.IsNullOrWhiteSpace(config.WebsiteUrl)
                ? "SITE  ·  EM BREVE" : "SITE", ThemeButtonKind.Footer);
            website.Bounds = new Rectangle(47, 575, 156, 25);
            website.Click += delegate { OpenOptionalLink(config.WebsiteUrl, "site"); };
            Controls.Add(website);
            var discord = new ThemeButton(string.IsNullOrWhiteSpace(config.DiscordUrl)
                ? "DISCORD  ·  EM BREVE" : "DISCORD", ThemeButtonKind.Footer);
            discord.Bounds = new Rectangle(211, 575, 171, 25);
            discord.Click += delegate { OpenOptionalLink(config.DiscordUrl, "Discord"); };
            Controls.Add(discord);
            var development = MakeLabel("VERSÃO PRIVADA  •  EM DESENVOLVIMENTO", new Rectangle(689, 575, 323, 25), 11, Cream, FontStyle.Regular);
            development.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(development);

            // The window has no border, so pressing on the form or the card background is what
            // lets the user move it.
            MouseDown += BeginDrag;
            card.MouseDown += BeginDrag;
            KeyDown += FormKeyDown;
            RefreshIdleStatus();
        }

        static Image LoadImage(string path) {
            // A missing image yields null, and OnPaint then draws a plain fill or text instead.
            if (!File.Exists(path)) return null;
            // The image is copied into a new Bitmap so the file stream can be closed. An image
            // made by Image.FromStream needs its stream to stay open, and the copy also leaves the
            // file unlocked.
            using (var stream = File.OpenRead(path))
            using (var image = Image.FromStream(stream)) return new Bitmap(image);
        }

        /// <summary>
        /// pixels is a font size in pixels, not points, because GraphicsUnit.Pixel is used. Text
        /// sizes therefore do not follow display scaling, which matches AutoScaleMode.None.
        /// </summary>
        static Label MakeLabel(string value, Rectangle bounds, float pixels, Color color, FontStyle weight) {
            return new Label {
                Bounds = bounds, Text = value, ForeColor = color, BackColor = Color.Transparent,
                Font = new Font("Segoe UI", pixels, weight, GraphicsUnit.Pixel), TextAlign = ContentAlignment.MiddleLeft
            };
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The background is cropped to cover the window without stretching. For a 1920×1080
            // image, 1.778 exceeds 1060/610 ≈ 1.738, so width = (int)(1080 × 1.738) = 1876 and the
            // crop starts at x = (1920 − 1876) / 2 = 22.
            if (background != null) {
                float imageRatio = (float)background.Width / background.Height;
                float windowRatio = (float)ClientSize.Width / ClientSize.Height;
                Rectangle source;
                if (imageRatio > windowRatio) {
                    int width = (int)(background.Height * windowRatio);
                    source = new Rectangle((background.Width - width) / 2, 0, width, background.Height);
                } else {
                    int height = (int)(background.Width / windowRatio);
                    source = new Rectangle(0, (background.Height - height) / 2, background.Width, height);
                }
                graphics.DrawImage(background, ClientRectangle, source, GraphicsUnit.Pixel);
            } else graphics.Clear(BackColor);

            // The left 610 pixels get a horizontal gradient from mostly opaque dark to
            // transparent. This keeps the card and text readable over the image.
            using (var shade = new LinearGradientBrush(new Rectangle(0, 0, 610, Height),
                    Color.FromArgb(188, 5, 6, 12), Color.FromArgb(0, 5, 6, 12), LinearGradientMode.Horizontal))
                graphics.FillRectangle(shade, 0, 0, 610, Height);
            using (var top = new SolidBrush(Color.FromArgb(85, 7, 7, 13))) graphics.FillRectangle(top, 0, 0, Width, 69);
            if (logo != null) graphics.DrawImage(logo, new Rectangle(48, 23, 442, 148));
            else using (var font = new Font("Georgia", 38, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Gold)) graphics.DrawString("CylaVan Evolution", font, brush, 50, 69);
            // The divider sits just above the footer buttons at y 575.
            using (var line = new Pen(Color.FromArgb(155, 175, 121, 62), 1)) graphics.DrawLine(line, 47, 570, 1013, 570);
        }

        bool HasPatchSource { get {
            // Patching needs both locations. With either one blank, Play launches directly and
            // Update and Repair only show a message.
            return !string.IsNullOrWhiteSpace(config.ManifestLocation)
                && !string.IsNullOrWhiteSpace(config.FilesBaseLocation);
        } }

        string GamePath() {
            string executable = config.GameExecutable;
            // Only a bare file name ending in .exe is accepted. For example, "bin\game.exe" is
            // rejected because Path.GetFileName returns "game.exe", which differs from the input.
            // A null result means no usable client.
            if (string.IsNullOrWhiteSpace(executable) || Path.GetFileName(executable) != executable
                || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(installDirectory, executable);
        }

        /// <summary>
        /// Sets the idle state from whether the client executable exists, and also resets the
        /// progress bar to empty.
        /// </summary>
        void RefreshIdleStatus() {
            string game = GamePath();
            bool available = game != null && File.Exists(game);
            playButton.Enabled = available;
            statusDot.BackColor = available ? Good : Bad;
            statusTitle.Text = available ? "Cliente do jogo encontrado" : "Cliente do jogo não encontrado";
            statusDetail.Text = available
                ? (HasPatchSource ? "Fonte de atualizações configurada." : "Atualizações aguardam a hospedagem dos patches.")
                : "Verifique a instalação ou use Reparar quando houver patches.";
            progressLabel.Text = available ? "EXECUTÁVEL DISPONÍVEL" : "INSTALAÇÃO INCOMPLETA";
            progressFill.Width = 0;
        }

        void PlayClick(object sender, EventArgs e) {
            if (busy) return;
            string game = GamePath();
            // The file is checked again at click time because it may have been removed since the
            // last status refresh.
            if (game == null || !File.Exists(game)) {
                RefreshIdleStatus(); MessageBox.Show("O executável do jogo não foi encontrado nesta pasta.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            // With a patch source, Play first runs the update in launch-after mode, and
            // FinishPatch starts the game. Without one, the game starts at once.
            if (HasPatchSource) BeginPatch(false, true); else LaunchGame(game);
        }

        void LaunchGame(string game) {
            try {
                // The game runs from the install directory so its relative paths resolve there.
                // The launcher closes only if the start succeeded; otherwise it stays open with an
                // error.
                Process.Start(new ProcessStartInfo(game) { WorkingDirectory = installDirectory });
                Close();
            } catch (Exception ex) { ShowError("Não foi possível abrir o jogo", ex); }
        }

        void BeginPatch(bool repair) { BeginPatch(repair, false); }

        void BeginPatch(bool repair, bool launchAfterPatch) {
            if (busy) return;
            if (!HasPatchSource) {
                MessageBox.Show("A hospedagem dos patches ainda não foi configurada.\n\nO jogo pode ser iniciado normalmente. Para ativar Atualizar e Reparar, configure ManifestLocation e FilesBaseLocation em launcher.ini.",
                    "Atualizações CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string game = GamePath();
            // This running-game check applies only to manual Update and Repair. In launch-after
            // mode it is made on the worker thread, and only when an update is found.
            if (!launchAfterPatch && game != null
                && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game)).Length > 0) {
                MessageBox.Show("Feche o jogo antes de atualizar ou reparar os arquivos.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Everything is locked before the work is queued, so a second click cannot start
            // another patch.
            busy = true;
            playButton.Enabled = false; updateButton.Enabled = false; repairButton.Enabled = false;
            closeButton.Enabled = false; folderButton.Enabled = false;
            statusDot.BackColor = Gold; statusTitle.Text = repair ? "Reparando arquivos" : "Verificando atualizações";
            statusDetail.Text = "Conferindo o manifesto do jogo..."; progressLabel.Text = "ARQUIVOS GRANDES PODEM DEMORAR";
            progressFill.Width = 0;
            ThreadPool.QueueUserWorkItem(delegate {
                // These locals carry the worker's outcome to FinishPatch. failure is set instead
                // of throwing so that the UI thread can always be told.
                Exception failure = null; PatchResult outcome = null; bool noNewRelease = false;
                try {
                    if (launchAfterPatch) {
                        // In launch-after mode NeedsUpdate is asked first. If it reports nothing
                        // to do, Apply is skipped and noNewRelease reaches FinishPatch.
                        noNewRelease = !PatcherEngine.NeedsUpdate(installDirectory, config.ManifestLocation,
                            config.FilesBaseLocation, ReportPatchProgress);
                        if (!noNewRelease && game != null && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game)).Length > 0)
                            throw new IOException("Há arquivos a atualizar ou reparar. Feche o jogo antes de alterar os arquivos.");
                    }
                    if (!noNewRelease) outcome = PatcherEngine.Apply(installDirectory, config.ManifestLocation,
                        config.FilesBaseLocation, ReportPatchProgress);
                } catch (Exception ex) { failure = ex; }
                // The handle check is needed because BeginInvoke cannot post to a control whose
                // handle is gone.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { FinishPatch(outcome, failure, launchAfterPatch, noNewRelease); }));
            });
        }

        /// <summary>
        /// Called from the worker thread, so every control change is posted to the UI thread.
        /// </summary>
        void ReportPatchProgress(PatchProgress progress) {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate {
                statusDetail.Text = progress.Message ?? "Atualizando...";
                // The percent is clamped to 0–100 before scaling. With the 398-pixel track, 50
                // gives a fill width of 199 and 150 gives the full 398.
                int percent = Math.Max(0, Math.Min(100, progress.Percent));
                progressFill.Width = progressTrack.Width * percent / 100;
                progressLabel.Text = percent + "%  •  ARQUIVOS GRANDES PODEM DEMORAR";
            }));
        }

        void FinishPatch(PatchResult result, Exception failure, bool launchAfterPatch, bool noNewRelease) {
            // busy is cleared first, so that the Close inside LaunchGame is not cancelled by
            // OnFormClosing.
            busy = false;
            updateButton.Enabled = true; repairButton.Enabled = true; closeButton.Enabled = true;
            folderButton.Enabled = true;
            if (failure != null) {
                // On failure, Play depends only on whether the executable exists, and no launch is
                // attempted even in launch-after mode.
                string game = GamePath(); playButton.Enabled = game != null && File.Exists(game);
                statusDot.BackColor = Bad; statusTitle.Text = "Atualização interrompida";
                statusDetail.Text = "Confira a fonte dos patches e tente novamente."; progressLabel.Text = "FALHA NA ATUALIZAÇÃO";
                patchErrorReporter("Não foi possível concluir a atualização", failure);
                return;
            }
            statusDot.BackColor = Good;
            // result is read only when noNewRelease is false; in that case Apply has returned it,
            // because otherwise failure would be set.
            statusTitle.Text = noNewRelease || result.Updated == 0 ? "Cliente atualizado" : "Atualização concluída";
            statusDetail.Text = noNewRelease
                ? "Nenhuma nova versão disponível."
                : result.Checked + " arquivos conferidos; " + result.Updated + " atualizados.";
            progressFill.Width = progressTrack.Width; progressLabel.Text = "100%  •  CONCLUÍDO";
            string gamePath = GamePath();
            playButton.Enabled = gamePath != null && File.Exists(gamePath);
            // The game starts automatically only when the patch came from Play and the executable
            // still exists after patching.
            if (launchAfterPatch && playButton.Enabled) { LaunchGame(gamePath); }
        }

        void OpenFolder(object sender, EventArgs e) {
            try { Process.Start(installDirectory); } catch (Exception ex) { ShowError("Não foi possível abrir a pasta do jogo", ex); }
        }

        void OpenOptionalLink(string value, string label) {
            if (string.IsNullOrWhiteSpace(value)) {
                MessageBox.Show("O link do " + label + " ainda não foi configurado.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Uri uri;
            // Only absolute https links are opened. Other schemes and relative text are refused
            // before anything is passed to Process.Start.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) {
                MessageBox.Show("O link do " + label + " precisa começar com https://.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // AbsoluteUri passes the parsed, normalised form rather than the raw configured text.
            try { Process.Start(uri.AbsoluteUri); } catch (Exception ex) { ShowError("Não foi possível abrir o link", ex); }
        }

        static void ShowError(string introduction, Exception ex) {
            MessageBox.Show(introduction + ":\n" + ex.Message, "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        void BeginDrag(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            // Releasing mouse capture and sending the non-client left-button-down message with the
            // caption hit-test code makes Windows drag the borderless window as if its title bar
            // were held.
            NativeMethods.ReleaseCapture(); NativeMethods.SendMessage(Handle, NativeMethods.WmNcLbuttonDown, (IntPtr)NativeMethods.HtCaption, IntPtr.Zero);
        }

        void FormKeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape && !busy) { e.Handled = true; Close(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Any close is cancelled while a patch runs, but the message appears only when the
            // user asked to close.
            if (busy) {
                e.Cancel = true;
                if (e.CloseReason == CloseReason.UserClosing)
                    MessageBox.Show("Aguarde a atualização terminar antes de fechar o launcher.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The form owns both bitmaps made by LoadImage, and either may be null.
                if (background != null) background.Dispose();
                if (logo != null) logo.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Dark panel that holds the main controls. It paints its own gradient background, a one-pixel
    /// frame, two divider lines and a red stripe on the left edge.
    /// </summary>
    sealed class ThemeCard : Panel {
        /// <summary>
        /// User painting with full WM_PAINT handling and double buffering keeps the gradient from
        /// flickering when it is redrawn.
        /// </summary>
        public ThemeCard() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.FromArgb(26, 22, 23); }
        protected override void OnPaintBackground(PaintEventArgs e) {
            using (var brush = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(24, 22, 24), Color.FromArgb(33, 23, 21), LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var frame = new Pen(Color.FromArgb(174, 123, 66), 1)) e.Graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
            using (var accent = new Pen(Color.FromArgb(112, 70, 48), 1)) {
                // y 273 falls between the folder button and the status row, and y 101 falls
                // between the subtitle label and the Play button. Moving those controls means
                // moving these lines as well.
                e.Graphics.DrawLine(accent, 25, 273, Width - 25, 273);
                e.Graphics.DrawLine(accent, 25, 101, Width - 25, 101);
            }
            using (var stripe = new SolidBrush(Color.FromArgb(154, 45, 28))) e.Graphics.FillRectangle(stripe, 0, 0, 5, Height);
        }
    }
}
