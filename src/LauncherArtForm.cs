/*
 * Shows a borderless launcher window made from one fixed-size piece of artwork, and turns
 * rectangles on that artwork into buttons for play, update, repair, settings, links, minimize and
 * close. All layout uses art pixel coordinates; mouse points are scaled into art space for
 * hit-testing, and repaint areas and painting are scaled back to the window size. A 50 ms UI timer
 * eases the hover and press highlights and repaints the animated glows and the status band. Update
 * and repair run on a thread-pool worker; progress and the final result come back to the UI thread
 * through BeginInvoke. The busy flag locks every action except minimize and blocks closing until
 * FinishPatch clears it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace GarsaDex
{
    internal sealed class LauncherArtForm : Form
    {
        /// <summary>
        /// Every hotspot, effect and status coordinate below is in this art space, so the loaded
        /// image must match it exactly.
        /// </summary>
        const int ArtWidth = 1536, ArtHeight = 1024;
        readonly string installDirectory;
        readonly LauncherConfig config;
        readonly Image art;
        readonly System.Windows.Forms.Timer animationTimer;
        readonly Stopwatch animationClock = Stopwatch.StartNew();
        /// <summary>
        /// Indexed by (int)ArtAction, so each enum value must be a non-negative number below the
        /// enum's member count.
        /// </summary>
        readonly float[] highlightStrength = new float[Enum.GetValues(typeof(ArtAction)).Length];
        /// <summary>
        /// Searched in array order, so where rectangles overlap the earlier entry wins the hit
        /// test.
        /// </summary>
        readonly Tuple<ArtAction, Rectangle>[] hotspots;
        /// <summary>
        /// ArtAction.None in these three fields means no hotspot; UpdateHighlights gives pressed
        /// priority over hovered, and hovered over keyboardFocus.
        /// </summary>
        ArtAction hovered;
        ArtAction pressed;
        ArtAction keyboardFocus;
        /// <summary>
        /// Clamped to 0–100 by ReportPatchProgress; FinishPatch sets it to 100 and
        /// RefreshIdleStatus sets it back to 0.
        /// </summary>
        int progressPercent;
        bool busy;
        bool playAllowed;

        string statusTitle = "", statusDetail = "";
        bool effectsEnabled = true;
        Action<string, Exception> patchErrorReporter = ShowError;

        internal LauncherArtForm()
        {
            // Trimming the trailing separator gives a plain folder path for Path.Combine and for
            // launching the folder.
            installDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // A config that fails to load does not stop the launcher: the user is warned and a
            // default LauncherConfig is used.
            try { config = LauncherConfig.Load(installDirectory); }
            catch (Exception error)
            { MessageBox.Show("Não foi possível ler launcher.ini:\n" + error.Message, "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning); config = new LauncherConfig(); }
            // The PNG is tried first because only it carries the alpha channel used for the shaped
            // window; the JPG is the fallback.
            string artPath = Path.Combine(installDirectory, "assets", "patcher-art-refined.png");
            if (!File.Exists(artPath)) artPath = Path.Combine(installDirectory, "assets", "patcher-art-final.jpg");
            if (!File.Exists(artPath)) throw new FileNotFoundException("Imagem do patcher não encontrada.", artPath);
            // Copying into a new Bitmap lets the stream and the decoded image be disposed right
            // away; an image from Image.FromStream otherwise needs its stream kept open.
            using (FileStream artStream = File.OpenRead(artPath)) using (Image original = Image.FromStream(artStream)) art = new Bitmap(original);
            if (art.Width != ArtWidth || art.Height != ArtHeight) throw new InvalidDataException("A arte do patcher deve ter 1536 × 1024 pixels.");

            // Each Spot is x, y, width, height in art pixels; a rectangle is live only while
            // IsActionEnabled allows its action.
            hotspots = new[]
            {
                Spot(ArtAction.Play, 237, 416, 444, 91),
                Spot(ArtAction.Update, 229, 517, 145, 100),
                Spot(ArtAction.Repair, 378, 517, 146, 100),
                Spot(ArtAction.Settings, 529, 517, 150, 100),
                Spot(ArtAction.WhatsApp, 228, 699, 139, 61),
                Spot(ArtAction.Instagram, 372, 699, 147, 61),
                Spot(ArtAction.Facebook, 522, 699, 157, 61),
                Spot(ArtAction.Website, 227, 768, 137, 63),
                Spot(ArtAction.Discord, 368, 768, 138, 63),
                Spot(ArtAction.About, 509, 768, 170, 63),
                Spot(ArtAction.Minimize, 1252, 209, 44, 43),
                Spot(ArtAction.Close, 1298, 209, 44, 43)
            };

            Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The window never grows past 75% of the art or past what fits the current screen's
            // work area. Example: a 1920×1040 work area gives maxScale ≈ 1.016, so the scale is
            // 0.75 and the client is 1152×768; a 1280×720 area gives ≈ 0.703 and a 1080×720
            // client.
            double maxScale = Math.Min(workArea.Width / (double)ArtWidth, workArea.Height / (double)ArtHeight);
            double displayScale = Math.Min(0.75, maxScale);
            ClientSize = new Size((int)Math.Round(ArtWidth * displayScale), (int)Math.Round(ArtHeight * displayScale));
            Text = "CylaVan Evolution — Patcher";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;
            // Only the PNG is used to shape the window, since a JPG has no transparency to cut
            // away.
            if (Path.GetExtension(artPath).Equals(".png", StringComparison.OrdinalIgnoreCase))
                Region = CreateArtRegion((Bitmap)art, ClientSize);
            KeyPreview = true;
            DoubleBuffered = true;
            // With user painting and double buffering the whole art is drawn in OnPaint with no
            // background erase, which stops flicker at each timer repaint.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

            animationTimer = new System.Windows.Forms.Timer { Interval = 50 };
            animationTimer.Tick += delegate
            {
                // Highlights keep easing even when effects are off or the window is minimized, so
                // a hover fades out normally.
                UpdateHighlights();
                if (!effectsEnabled || WindowState == FormWindowState.Minimized) return;
                // Only the emitting accessory lights need continuous redrawing.
                // Leaving the rest of the static artwork untouched keeps the pointer motion economical.
                InvalidateArt(new Rectangle(960, 490, 230, 300));
                // These rectangles match the torch, candle and status-band areas drawn by
                // DrawEffects and DrawStatus, each a little larger than what it covers.
                InvalidateArt(new Rectangle(105, 560, 105, 210));
                InvalidateArt(new Rectangle(1330, 555, 110, 210));
                InvalidateArt(new Rectangle(714, 65, 110, 110));
                InvalidateArt(new Rectangle(714, 824, 110, 112));
                InvalidateArt(new Rectangle(240, 631, 445, 59));
            };
            animationTimer.Start();
            // Sets the first play state and status text from whether the game executable exists.
            RefreshIdleStatus();
        }

        static Tuple<ArtAction, Rectangle> Spot(ArtAction action, int x, int y, int width, int height)
        {
            return Tuple.Create(action, new Rectangle(x, y, width, height));
        }

        /// <summary>
        /// Builds the window outline from the art's alpha: every horizontal run of non-transparent
        /// pixels becomes one rectangle, scaled to displaySize and merged into one Region.
        /// </summary>
        static Region CreateArtRegion(Bitmap image, Size displaySize)
        {
            var rect = new Rectangle(0, 0, image.Width, image.Height);
            // Format32bppArgb stores each pixel as four bytes, blue, green, red, alpha, so the
            // alpha is at byte offset 3.
            BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] pixels; int stride = Math.Abs(data.Stride);
            // The pixels are copied out so the bitmap can be unlocked before the long scan runs.
            try { pixels = new byte[stride * image.Height]; Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
            finally { image.UnlockBits(data); }
            // One outer rectangle per opaque run keeps the custom frame lightweight and precise
            // for this ornate artwork. Coordinates are mapped back to the visible window scale.
            using (var path = new GraphicsPath(FillMode.Winding))
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // The sign of the stride decides whether row y is read from the top or the
                    // bottom of the copied buffer.
                    int row = (data.Stride > 0 ? y : image.Height - 1 - y) * stride;
                    for (int x = 0; x < image.Width; )
                    {
                        while (x < image.Width && pixels[row + x * 4 + 3] == 0) x++;
                        // After skipping the transparent pixels, start marks the first opaque one
                        // and x stops just past the last one, giving the half-open run [start, x).
                        int start = x; while (x < image.Width && pixels[row + x * 4 + 3] != 0) x++;
                        if (x != start)
                        {
                            // Left and top round down while right and bottom round up. At 1152 px
                            // width, a run from 100 to 103 maps to left 75 and right ceil(77.25) =
                            // 78; row 10 at 768 px height maps to top 7 and bottom ceil(8.25) = 9.
                            int left = start * displaySize.Width / ArtWidth;
                            // Round the right and bottom edges outward; flooring them leaves a
                            // one-pixel alpha seam on the scaled custom frame.
                            int right = (x * displaySize.Width + ArtWidth - 1) / ArtWidth;
                            int top = y * displaySize.Height / ArtHeight;
                            int bottom = ((y + 1) * displaySize.Height + ArtHeight - 1) / ArtHeight;
                            // Math.Max keeps each scaled run at least one pixel wide and tall so
                            // thin runs are not lost.
                            path.AddRectangle(new Rectangle(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top)));
                        }
                    }
                }
                // Winding fill mode makes overlapping rectangles join into one area instead of
                // cancelling out.
                return new Region(path);
            }
        }

        internal bool EffectsEnabled
        {
            get { return effectsEnabled; }
            // A full invalidate is needed because turning effects on or off changes areas all over
            // the art.
            set { effectsEnabled = value; Invalidate(); }
        }

        internal bool PlayAllowed { get { return playAllowed; } }
        internal string StatusTitle { get { return statusTitle; } }
        internal bool HasPatchSource
        {
            // Patching needs both a manifest and a file base; if either is blank, Update and
            // Repair only show a notice.
            get { return !string.IsNullOrWhiteSpace(config.ManifestLocation) && !string.IsNullOrWhiteSpace(config.FilesBaseLocation); }
        }

        /// <summary>
        /// Returns null unless the setting is a bare file name ending in .exe. Example: "game.exe"
        /// resolves inside the install folder, while "bin\game.exe" or "..\game.exe" fail the
        /// GetFileName check.
        /// </summary>
        string GamePath()
        {
            string executable = config.GameExecutable;
            // Do not allow a relative .ini entry to escape the patcher folder.
            if (string.IsNullOrWhiteSpace(executable) || Path.GetFileName(executable) != executable ||
                !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(installDirectory, executable);
        }

        void RefreshIdleStatus()
        {
            string path = GamePath();
            // Play stays disabled until the executable exists; this check runs again at startup,
            // on a failed Play and after each patch.
            playAllowed = path != null && File.Exists(path);
            statusTitle = playAllowed ? "CLIENTE LOCALIZADO" : "CLIENTE NÃO ENCONTRADO";
            statusDetail = playAllowed ? (HasPatchSource ? "Fonte de atualizações configurada" : "Patches aguardando hospedagem")
                                       : "Verifique a pasta de instalação";
            progressPercent = 0;
            // Only the status banner changes here, so only its area is repainted.
            InvalidateArt(new Rectangle(240, 631, 445, 59));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The art is stretched to the window first. The transform set next makes every later
            // drawing call use art coordinates, so the effects line up with the picture at any
            // scale.
            g.DrawImage(art, ClientRectangle);
            // Save and Restore keep the scale transform and smoothing mode from reaching later
            // painting.
            GraphicsState state = g.Save();
            g.ScaleTransform(ClientSize.Width / (float)ArtWidth, ClientSize.Height / (float)ArtHeight);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (effectsEnabled) DrawEffects(g);
            // Interaction and status are drawn even with effects off; only the animated glows
            // depend on the flag.
            DrawInteraction(g);
            DrawStatus(g);
            g.Restore(state);
        }

        void DrawEffects(Graphics g)
        {
            float time = (float)animationClock.Elapsed.TotalSeconds;
            // breath goes from 0 to 1 over about 2.86 s (2π / 2.2), and the glow alphas are set
            // from it. For the orb this gives an alpha from 36 to 86.
            float breath = 0.5f + 0.5f * (float)Math.Sin(time * 2.2f);
            // The orb backs the portal; the torches and candles receive their own soft light.
            DrawGlow(g, new RectangleF(958, 490, 208, 298), Color.FromArgb(255, 76, 36),
                     36 + (int)(50 * breath));
            using (var portal = new GraphicsPath())
            {
                portal.AddArc(978, 511, 152, 139, 180, 180);    // circular portal head
                portal.AddLine(1130, 580, 1130, 762);           // right side
                portal.AddLine(1130, 762, 978, 762);            // flat base
                portal.CloseFigure();
                GraphicsState clip = g.Save();
                // Intersecting with the portal outline keeps the moving blobs and embers inside
                // the frame drawn in the art.
                g.SetClip(portal, CombineMode.Intersect);
                for (int i = 0; i < 4; i++)
                {
                    // Each of the four blobs has its own speed and phase offset, so they drift out
                    // of step with each other.
                    float phase = (float)Math.Sin(time * (0.68f + i * 0.12f) + i * 1.8f);
                    float rise = (float)Math.Cos(time * (0.57f + i * 0.08f) + i);
                    DrawGlow(g, new RectangleF(960 + i * 36 + phase * 29, 540 + i * 43 + rise * 24, 108, 120),
                             Color.FromArgb(255, 113, 96), 52 + (int)(36 * breath));
                }
                DrawEmbers(g, 1052, 749, 59, 202, time, 22, 48); // fire ascending from inside the frame
                // Undoes only the portal clip; the outer state saved in OnPaint still holds the
                // art transform.
                g.Restore(clip);
            }
            DrawGlow(g, new RectangleF(112, 586, 82, 128), Color.FromArgb(255, 95, 36), 33 + (int)(48 * breath));
            DrawGlow(g, new RectangleF(1338, 586, 86, 128), Color.FromArgb(255, 95, 36), 33 + (int)(48 * breath));
            DrawEmbers(g, 151, 708, 31, 126, time, 14, 58);
            DrawEmbers(g, 1380, 709, 28, 127, time, 14, 58);
            DrawGlow(g, new RectangleF(723, 72, 92, 104), Color.FromArgb(255, 66, 48), 24 + (int)(28 * breath));
            DrawGlow(g, new RectangleF(722, 830, 93, 105), Color.FromArgb(255, 57, 40), 24 + (int)(28 * breath));
        }

        /// <summary>
        /// Fills an ellipse with a radial gradient from the colour at the given alpha in the centre
        /// to fully transparent at the edge. Alpha above 255 is clamped.
        /// </summary>
        static void DrawGlow(Graphics g, RectangleF area, Color color, int alpha)
        {
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(area);
                using (var brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Color.FromArgb(Math.Min(255, alpha), color.R, color.G, color.B);
                    brush.SurroundColors = new[] { Color.FromArgb(0, color.R, color.G, color.B) };
                    g.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Draws count particles that rise from (baseX, baseY) up by height while fading out. Each
        /// has a life fraction that wraps from 1 back to 0, so it reappears at the base.
        /// </summary>
        static void DrawEmbers(Graphics g, float baseX, float baseY, float spread, float height, float time, int count, int intensity)
        {
            for (int i = 0; i < count; i++)
            {
                float speed = 0.16f + (i % 5) * 0.038f;
                // Example: particle 0 has speed 0.16 and repeats every 6.25 s; the i * 0.317
                // offset spreads the particles along the climb.
                float life = (time * speed + i * 0.317f) % 1f;
                float x = baseX + (float)Math.Sin(time * (0.6f + i * 0.07f) + i * 2.3f) *
                    spread * (0.18f + life * 0.48f);
                float y = baseY - life * height;
                float radius = 1.2f + (i % 3) * 0.55f;
                // Alpha falls linearly to 0 at the top. The core is three times brighter than the
                // halo, capped at 255.
                int fade = (int)(intensity * (1f - life));
                using (var halo = new SolidBrush(Color.FromArgb(fade, 255, 156, 68))) g.FillEllipse(halo, x - radius * 2, y - radius * 2, radius * 4, radius * 4);
                using (var core = new SolidBrush(Color.FromArgb(Math.Min(255, fade * 3), 255, 215, 143)))
                    g.FillEllipse(core, x - radius / 2, y - radius / 2, radius, radius);
            }
        }

        void UpdateHighlights()
        {
            // Only one hotspot is targeted at a time; a disabled target, such as Play without a
            // client or anything but minimize while busy, targets nothing.
            ArtAction target = pressed != ArtAction.None ? pressed : hovered != ArtAction.None ? hovered : keyboardFocus;
            if (!IsActionEnabled(target)) target = ArtAction.None;
            foreach (Tuple<ArtAction, Rectangle> spot in hotspots)
            {
                int index = (int)spot.Item1;
                // A pressed hotspot aims past full strength to 1.35 so the press looks brighter
                // than a hover.
                float desired = spot.Item1 == target ? (pressed == target ? 1.35f : 1f) : 0f;
                float current = highlightStrength[index];
                // Each 50 ms tick closes 32% of the gap. From 0 toward 1 this gives 0.32, 0.54,
                // 0.69, ... and the value snaps to the target once within 0.015.
                float next = current + (desired - current) * 0.32f;
                if (Math.Abs(next - desired) < 0.015f) next = desired;
                // Hotspots whose strength barely changes are skipped, so at rest the timer
                // repaints nothing for them.
                if (Math.Abs(next - current) < 0.005f) continue;
                highlightStrength[index] = next;
                InvalidateArt(spot.Item2);
            }
        }

        /// <summary>
        /// Redraws each lit hotspot's slice of the art with its red, green and blue channels scaled
        /// up, which brightens only that button.
        /// </summary>
        void DrawInteraction(Graphics g)
        {
            foreach (Tuple<ArtAction, Rectangle> spot in hotspots)
            {
                float strength = highlightStrength[(int)spot.Item1];
                if (strength < 0.015f) continue;
                // At strength 1 red is ×1.38, green ×1.32 and blue ×1.16; at the pressed 1.35, red
                // reaches about ×1.51.
                var matrix = new ColorMatrix { Matrix00 = 1 + .38f * strength, Matrix11 = 1 + .32f * strength, Matrix22 = 1 + .16f * strength };
                using (var attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(matrix);
                    var destination = spot.Item2;
                    // The source rectangle is in art pixels and the destination is in art
                    // coordinates under the scale transform, so the brighter slice lies exactly on
                    // the original.
                    g.DrawImage(art, destination, destination.X, destination.Y, destination.Width, destination.Height,
                                GraphicsUnit.Pixel, attributes);
                }
            }
        }

        // Draws the status text and progress bar over the artwork's blank banner.
        void DrawStatus(Graphics g)
        {
            // Warm text when the client was found or work is running; a reddish tone when idle
            // without a client.
            Color statusColor = playAllowed || busy ? Color.FromArgb(250, 223, 173) : Color.FromArgb(255, 155, 119);
            // While busy the engine's progress message replaces the title.
            string statusText = busy && !string.IsNullOrWhiteSpace(statusDetail) ? statusDetail : statusTitle;
            using (var font = new Font("Georgia", 14f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(statusColor))
            using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center })
                g.DrawString(statusText, font, brush, new RectangleF(294, 649, busy ? 266 : 323, 20), format);
            if (busy)
            {
                using (var percentFont = new Font("Georgia", 13f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var percentBrush = new SolidBrush(Color.FromArgb(255, 191, 91)))
                using (var percentFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                    g.DrawString(progressPercent + "%", percentFont, percentBrush, new RectangleF(565, 649, 52, 20), percentFormat);
            }
            // The track is always drawn; the fill, the moving head glow or the idle spark go on
            // top of it.
            using (var track = new SolidBrush(Color.FromArgb(165, 87, 43, 24))) g.FillRectangle(track, 294, 667, 323, 5);
            // progressPercent stays at 100 after a finished patch, so the bar remains full while
            // idle until RefreshIdleStatus clears it.
            if (busy || progressPercent > 0)
            {
                // Preserve the artwork's intentional empty start at 0%. Once a determinate
                // patch job reports progress, draw the exact proportional segment live.
                float fill = 323 * progressPercent / 100f;
                if (fill > 0)
                using (var bar = new LinearGradientBrush(new RectangleF(294, 667, 323, 5), Color.FromArgb(178, 65, 28),
                                                        Color.FromArgb(255, 191, 78), 0f))
                    g.FillRectangle(bar, 294, 667, fill, 5);
                if (effectsEnabled && busy)
                {
                    // The glow sits on the fill's leading edge and pulses on its own faster cycle.
                    float x = 294 + fill, emberFlow = 0.5f + 0.5f * (float)Math.Sin(animationClock.Elapsed.TotalSeconds * 5.1);
                    DrawGlow(g, new RectangleF(x - 17, 657, 34, 24), Color.FromArgb(255, 180, 76), 75 + (int)(55 * emberFlow));
                }
            }
            else if (effectsEnabled)
            {
                // A moving spark suggests activity while idle; the real percentage is drawn
                // once work is under way.
                float sparkOffset = (float)(animationClock.Elapsed.TotalSeconds * 67 % 375) - 26;
                var spark = new RectangleF(294 + sparkOffset, 667, 50, 5);
                GraphicsState state = g.Save();
                // The clip hides the parts of the spark outside the track.
                g.SetClip(new RectangleF(294, 667, 323, 5), CombineMode.Intersect);
                using (var brush = new LinearGradientBrush(spark, Color.FromArgb(0, 255, 176, 69), Color.FromArgb(0, 255, 176, 69), 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, 255, 176, 69), Color.FromArgb(185, 255, 194, 84), Color.FromArgb(0, 255, 176, 69) },
                        Positions = new[] { 0f, .5f, 1f }
                    }
                }) g.FillRectangle(brush, spark);
                g.Restore(state);
            }
        }

        Point ToArtPoint(Point point)
        {
            // Maps a client point to art pixels; Math.Max stops division by zero when the client
            // area is empty. Example: (576, 384) in a 1152×768 window becomes (768, 512).
            return new Point(point.X * ArtWidth / Math.Max(1, ClientSize.Width), point.Y * ArtHeight / Math.Max(1, ClientSize.Height));
        }

        ArtAction HitTest(Point point)
        {
            foreach (Tuple<ArtAction, Rectangle> spot in hotspots)
                if (spot.Item2.Contains(point)) return spot.Item1;
            return ArtAction.None;
        }

        /// <summary>
        /// Returns the rectangle for the action that contains the point; otherwise the first
        /// rectangle for that action; otherwise Rectangle.Empty.
        /// </summary>
        Rectangle GetHotspot(ArtAction action, Point point)
        {
            foreach (Tuple<ArtAction, Rectangle> spot in hotspots)
                if (spot.Item1 == action && spot.Item2.Contains(point)) return spot.Item2;
            foreach (Tuple<ArtAction, Rectangle> spot in hotspots)
                if (spot.Item1 == action) return spot.Item2;
            return Rectangle.Empty;
        }

        /// <summary>
        /// Scales an art rectangle to client pixels and widens it 3 px to the left and top and 4 px
        /// to the right and bottom, covering truncated division and anti-aliased edges. Example:
        /// the status band (240, 631, 445, 59) at 1152×768 becomes (177, 470, 340, 51).
        /// </summary>
        void InvalidateArt(Rectangle artRect)
        {
            var bounds = new Rectangle(
                artRect.X * ClientSize.Width / ArtWidth - 3,
                artRect.Y * ClientSize.Height / ArtHeight - 3,
                artRect.Width * ClientSize.Width / ArtWidth + 7,
                artRect.Height * ClientSize.Height / ArtHeight + 7);
            Invalidate(bounds);
        }

        void InvalidateAction(ArtAction action)
        {
            foreach (Tuple<ArtAction, Rectangle> spot in hotspots)
                if (spot.Item1 == action) InvalidateArt(spot.Item2);
        }

        bool IsActionEnabled(ArtAction action)
        {
            // Once patching has begun, every secondary control is deliberately locked to
            // prevent a partial patch and a conflicting patch from running concurrently.
            // Only the minimize command remains useful during a long download.
            if (busy) return action == ArtAction.Minimize;
            if (action == ArtAction.Play) return playAllowed;
            return action != ArtAction.None;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            ArtAction newHovered = HitTest(ToArtPoint(e.Location));
            // No repaint while the pointer moves within the same hotspot or over empty art.
            if (newHovered == hovered) return;
            // Both the old and the new hotspot are repainted so one loses its highlight while the
            // other gains it.
            InvalidateAction(hovered);
            hovered = newHovered;
            // A disabled hotspot keeps the default cursor.
            Cursor = IsActionEnabled(newHovered) ? Cursors.Hand : Cursors.Default;
            InvalidateAction(hovered);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            InvalidateAction(hovered);
            hovered = ArtAction.None;
            Cursor = Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            ArtAction action = HitTest(ToArtPoint(e.Location));
            // A press on a hotspot only arms it; the action runs on release in OnMouseUp.
            if (action != ArtAction.None)
            {
                pressed = action;
                InvalidateAction(pressed);
            }
            else
            {
                // On empty art, releasing the mouse capture and sending a non-client button-down
                // with the caption hit code makes Windows drag this borderless window as if by its
                // title bar.
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(Handle, NativeMethods.WmNcLbuttonDown, (IntPtr)NativeMethods.HtCaption, IntPtr.Zero);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || pressed == ArtAction.None) return;
            ArtAction action = pressed;
            // pressed is cleared before Activate so the highlight eases back even if the action
            // opens a modal box.
            pressed = ArtAction.None;
            InvalidateAction(action);
            // Releasing outside the hotspot that was pressed cancels the click.
            if (HitTest(ToArtPoint(e.Location)) == action) Activate(action);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; return; }
            // The F keys skip IsActionEnabled; BeginPatch still returns at once while busy.
            if (e.KeyCode == Keys.F5) { BeginPatch(false); e.Handled = true; return; }
            if (e.KeyCode == Keys.F6) { BeginPatch(true); e.Handled = true; return; }
            if (e.KeyCode == Keys.F2) { ShowPatcherSettings(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Tab)
            {
                var order = new[] { ArtAction.Play, ArtAction.Update, ArtAction.Repair, ArtAction.Settings,
                                    ArtAction.WhatsApp, ArtAction.Instagram, ArtAction.Facebook, ArtAction.Website,
                                    ArtAction.Discord, ArtAction.About, ArtAction.Minimize, ArtAction.Close };
                // With no focus yet, IndexOf gives -1, so Tab moves to Play ((-1+1) % 12 = 0) and
                // Shift+Tab moves to Minimize ((-1+11) % 12 = 10).
                int current = Array.IndexOf(order, keyboardFocus);
                InvalidateAction(keyboardFocus);
                // Adding Length - 1 steps back one place without giving a negative index to the
                // modulo.
                current = (current + (e.Shift ? order.Length - 1 : 1)) % order.Length;
                keyboardFocus = order[current];
                InvalidateAction(keyboardFocus);
                e.Handled = true; e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            { if (keyboardFocus != ArtAction.None) Activate(keyboardFocus); e.Handled = true; }
        }

        void Activate(ArtAction action)
        {
            // This check repeats the UpdateHighlights rule, so a click arriving between highlight
            // updates still cannot run a locked action.
            if (!IsActionEnabled(action)) return;
            switch (action)
            {
                case ArtAction.Play: Play(); break;
                case ArtAction.Update: BeginPatch(false); break;
                case ArtAction.Repair: BeginPatch(true); break;
                case ArtAction.Settings: ShowSettings(); break;
                case ArtAction.WhatsApp: OpenOptionalLink(config.WhatsAppUrl, "WhatsApp"); break;
                case ArtAction.Instagram: OpenOptionalLink(config.InstagramUrl, "Instagram"); break;
                case ArtAction.Facebook: OpenOptionalLink(config.FacebookUrl, "Facebook"); break;
                case ArtAction.Website: OpenOptionalLink(config.WebsiteUrl, "site"); break;
                case ArtAction.Discord: OpenOptionalLink(config.DiscordUrl, "Discord"); break;
                case ArtAction.About: MessageBox.Show("CylaVan Evolution — versão privada em desenvolvimento.\nOs links e a fonte de patches serão configurados antes do lançamento.", "Sobre o patcher", MessageBoxButtons.OK, MessageBoxIcon.Information); break;
                case ArtAction.Minimize: WindowState = FormWindowState.Minimized; break;
                case ArtAction.Close: Close(); break;
            }
        }

        void Play()
        {
            string path = GamePath();
            if (path == null || !File.Exists(path))
            {
                // Refreshing here turns Play off and updates the banner when the executable has
                // vanished since the last check.
                RefreshIdleStatus();
                MessageBox.Show("O executável do jogo não foi encontrado nesta pasta.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // With a patch source set, Play first checks for updates. The game starts from
            // FinishPatch only after a successful, unblocked run.
            if (HasPatchSource) { BeginPatch(false, true); return; }
            LaunchGame(path);
        }

        void LaunchGame(string game)
        {
            // Close is called only when Process.Start succeeded; a failed start leaves the
            // launcher open with an error.
            try { Process.Start(new ProcessStartInfo(game) { WorkingDirectory = installDirectory }); Close(); }
            catch (Exception error) { ShowError("Não foi possível abrir o jogo", error); }
        }

        void BeginPatch(bool repair)
        {
            BeginPatch(repair, false);
        }

        /// <summary>
        /// Checks run in order: already busy, no patch source, then game running. The running-game
        /// check is left to the worker when launching after the patch, so it only blocks if files
        /// must change.
        /// </summary>
        void BeginPatch(bool repair, bool launchAfterPatch)
        {
            if (busy) return;
            if (!HasPatchSource)
            {
                MessageBox.Show("A hospedagem dos patches ainda não foi configurada.\n\nO jogo pode ser iniciado normalmente. Para ativar Atualizar e Reparar, configure ManifestLocation e FilesBaseLocation em launcher.ini.", "Atualizações CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string game = GamePath();
            if (!launchAfterPatch && game != null && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game)).Length > 0)
            {
                MessageBox.Show("Feche o jogo antes de atualizar ou reparar os arquivos.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // busy is set on the UI thread before the worker is queued, so a second request
            // returns at the top of this method.
            busy = true; statusTitle = repair ? "REPARANDO ARQUIVOS" : "VERIFICANDO ATUALIZAÇÕES";
            statusDetail = "Lendo manifesto..."; progressPercent = 0;
            InvalidateArt(new Rectangle(240, 631, 445, 59));
            // The worker never touches form state directly; it only calls engine methods and then
            // posts its outcome.
            ThreadPool.QueueUserWorkItem(delegate
            {
                PatchResult result = null; Exception failure = null; bool noNewRelease = false;
                try
                {
                    // Before launching, only patch when the manifest reports pending changes;
                    // the game must be closed if files are to be changed.
                    if (launchAfterPatch)
                    {
                        // NeedsUpdate returning false sets noNewRelease, so Apply is skipped and
                        // the game can start even while it is already running.
                        noNewRelease = !PatcherEngine.NeedsUpdate(installDirectory, config.ManifestLocation, config.FilesBaseLocation, ReportPatchProgress);
                        if (!noNewRelease && game != null && Process.GetProcessesByName(
                                Path.GetFileNameWithoutExtension(game)).Length > 0)
                            throw new IOException("Há arquivos a atualizar ou reparar. Feche o jogo antes de alterar os arquivos.");
                    }
                    if (!noNewRelease)
                        result = PatcherEngine.Apply(installDirectory, config.ManifestLocation, config.FilesBaseLocation, ReportPatchProgress);
                }
                catch (Exception error) { failure = error; }
                // Without this guard, BeginInvoke on a destroyed window would throw on the worker.
                if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => FinishPatch(result, failure, launchAfterPatch, noNewRelease)));
            });
        }

        // Always marshal progress updates through the UI thread.
        void ReportPatchProgress(PatchProgress progress)
        {
            // May be called from the worker thread; updates that arrive after the window is gone
            // are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((Action)(() =>
            {
                statusDetail = progress.Message ?? "Atualizando...";
                // Out-of-range engine values are clamped, so 120 shows 100 and -5 shows 0.
                progressPercent = Math.Max(0, Math.Min(100, progress.Percent));
                InvalidateArt(new Rectangle(240, 631, 445, 59));
            }));
        }

        void FinishPatch(PatchResult result, Exception failure, bool launchAfterPatch, bool noNewRelease)
        {
            // busy is cleared first so IsActionEnabled unlocks the buttons and OnFormClosing lets
            // LaunchGame's Close through.
            busy = false;
            if (failure != null)
            {
                string gamePath = GamePath();
                // playAllowed is checked again because a patch may have added, changed or removed
                // the executable.
                playAllowed = gamePath != null && File.Exists(gamePath);
                statusTitle = "ATUALIZAÇÃO INTERROMPIDA"; statusDetail = "Confira a fonte dos patches";
                // Errors go through the replaceable reporter field, which defaults to ShowError.
                patchErrorReporter.Invoke("Não foi possível concluir a atualização", failure);
            }
            else
            {
                string game = GamePath();
                playAllowed = game != null && File.Exists(game);
                // noNewRelease is tested first because result stays null when Apply was skipped;
                // the short-circuit keeps result from being read.
                statusTitle = noNewRelease || result.Updated == 0 ? "CLIENTE ATUALIZADO" : "ATUALIZAÇÃO CONCLUÍDA";
                statusDetail = noNewRelease ? "Nenhuma nova versão disponível" : result.Checked + " conferidos · " + result.Updated + " atualizados";
                progressPercent = 100;
                // A patch that leaves no executable does not launch; the status still shows what
                // was checked.
                if (launchAfterPatch && playAllowed) LaunchGame(game);
            }
            InvalidateArt(new Rectangle(240, 631, 445, 59));
        }

        void ShowSettings()
        {
            string gameSettings = Path.Combine(installDirectory, "config.exe");
            if (!File.Exists(gameSettings))
            {
                MessageBox.Show("O configurador do jogo (config.exe) não foi encontrado nesta pasta.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Starts the game folder's config.exe as a separate process; the launcher stays open.
            try { Process.Start(new ProcessStartInfo(gameSettings) { WorkingDirectory = installDirectory, UseShellExecute = true }); }
            catch (Exception error) { ShowError("Não foi possível abrir as configurações do jogo", error); }
        }

        /// <summary>
        /// Modal dialog with the configured executable, patch-source status, a live effects toggle
        /// and buttons that open the game folder or launcher.ini.
        /// </summary>
        void ShowPatcherSettings()
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Configurações — CylaVan Evolution";
                dialog.ClientSize = new Size(520, 285);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                dialog.BackColor = Color.FromArgb(27, 21, 21); dialog.ForeColor = Color.FromArgb(246, 222, 181);
                dialog.Font = new Font("Segoe UI", 10);
                var title = new Label { Text = "CONFIGURAÇÕES DO PATCHER", Bounds = new Rectangle(24, 19, 465, 30), Font = new Font("Georgia", 16, FontStyle.Bold), ForeColor = Color.FromArgb(242, 188, 104) };
                dialog.Controls.Add(title);
                var exe = new Label { Text = "Executável: " + config.GameExecutable, Bounds = new Rectangle(24, 60, 470, 25) };
                dialog.Controls.Add(exe);
                var source = new Label { Text = HasPatchSource ? "Atualizações: fonte configurada" : "Atualizações: aguardando hospedagem", Bounds = new Rectangle(24, 88, 470, 25) };
                dialog.Controls.Add(source);
                var toggle = new CheckBox { Text = "Ativar efeitos visuais", Bounds = new Rectangle(24, 125, 290, 26), Checked = effectsEnabled, ForeColor = Color.FromArgb(246, 222, 181) };
                // The toggle writes through EffectsEnabled, so the art repaints at once while the
                // dialog is still open.
                toggle.CheckedChanged += delegate { EffectsEnabled = toggle.Checked; };
                dialog.Controls.Add(toggle);

                Button folder = DialogButton("ABRIR PASTA DO JOGO", new Rectangle(24, 175, 224, 38));
                folder.Click += delegate { OpenFolder(); };
                dialog.Controls.Add(folder);
                Button configButton = DialogButton("ABRIR LAUNCHER.INI", new Rectangle(262, 175, 224, 38));
                configButton.Click += delegate { OpenConfig(); };
                dialog.Controls.Add(configButton);
                Button close = DialogButton("FECHAR", new Rectangle(364, 232, 122, 36));
                close.Click += delegate { dialog.Close(); };
                dialog.Controls.Add(close);
                // The using block disposes the dialog and the controls it holds once it closes.
                dialog.ShowDialog(this);
            }
        }

        static Button DialogButton(string text, Rectangle bounds)
        {
            var button = new Button { Text = text, Bounds = bounds, BackColor = Color.FromArgb(67, 32, 27), ForeColor = Color.FromArgb(251, 224, 175), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = Color.FromArgb(202, 132, 70);
            return button;
        }

        /// <summary>
        /// Starts the folder path itself, leaving it to the shell to open.
        /// </summary>
        void OpenFolder()
        { try { Process.Start(installDirectory); } catch (Exception error) { ShowError("Não foi possível abrir a pasta", error); } }

        void OpenConfig()
        {
            string path = Path.Combine(installDirectory, "launcher.ini");
            if (!File.Exists(path)) { MessageBox.Show("O arquivo launcher.ini não foi encontrado.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // launcher.ini is opened with the program registered for that file type.
            try { Process.Start(path); }
            catch (Exception error) { ShowError("Não foi possível abrir launcher.ini", error); }
        }

        void OpenOptionalLink(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                MessageBox.Show("O link do " + name + " ainda não foi configurado.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Uri parsed;
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps)
            {
                MessageBox.Show("O link do " + name + " precisa começar com https://.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // AbsoluteUri passes the parsed, normalised form of the address to the shell, not the
            // raw setting text.
            try { Process.Start(parsed.AbsoluteUri); }
            catch (Exception error) { ShowError("Não foi possível abrir o link", error); }
        }

        static void ShowError(string heading, Exception error)
        {
            MessageBox.Show(heading + ":\n" + error.Message, "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is cancelled while busy so a patch is not cut off mid-write; the notice
            // appears only when the user asked to close.
            if (busy) { e.Cancel = true;
                if (e.CloseReason == CloseReason.UserClosing) MessageBox.Show("Aguarde a atualização terminar antes de fechar o patcher.", "CylaVan", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and the loaded art are disposed here; the art is used on every paint.
            if (disposing) { if (animationTimer != null) animationTimer.Dispose(); if (art != null) art.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
