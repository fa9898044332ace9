/*
 * Shows a fixed-size Windows Forms dialog, scaled for the screen's DPI, that collects an install
 * folder and four option flags and then runs the installation on a separate thread while showing
 * its progress. The constructor reads the DPI before building anything, because every later pixel
 * size and font goes through S or F. The header logo is drawn by hand on a 512-unit design grid.
 * Clicking install locks the inputs, copies the checkbox states and passes them to
 * Program.PerformInstallation on a new thread. Progress reports and the final outcome return to
 * the UI thread through BeginInvoke. The form closes on success and unlocks its inputs on failure.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;

namespace HawkEyePrintSetup
{
    /// <summary>
    /// The constructor builds every control in code. The fields below are the controls that
    /// OnInstallClick reads or toggles later.
    /// </summary>
    sealed class SetupWizardForm : Form
    {
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, clamped to the range 1 to 3. It is assigned
        /// once in the constructor before any S or F call, so all layout uses the same factor. For
        /// example, 144 DPI gives 1.5, and 48 DPI is raised to 1.
        /// </summary>
        private readonly float dpiScale;

        /// <summary>
        /// Converts a design size at 96 DPI into device pixels. At a scale of 1.25, S(660) is 825
        /// and S(3) is 3.75, which rounds to 4.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * dpiScale); }

        /// <summary>
        /// Builds the font in GraphicsUnit.Pixel so that text grows by the same dpiScale factor as
        /// the layout. Any size below 10 pixels is raised to 10.
        /// </summary>
        private Font F(int px, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", Math.Max(10f, px * dpiScale), style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Traces four quarter arcs clockwise from the top-left corner, each with diameter 2r.
        /// CloseFigure then links them with the straight edges. For r = 16, d is 32, so the
        /// top-right arc starts at x + w - 32. The 2-unit minimum keeps a zero radius from
        /// producing a degenerate arc.
        /// </summary>
        private static GraphicsPath CreateRoundedRectPath(float x, float y, float w, float h, float r)
        {
            GraphicsPath path = new GraphicsPath();
            float d = Math.Max(2f, r * 2f);
            path.AddArc(x, y, d, d, 180f, 90f);
            path.AddArc(x + w - d, y, d, d, 270f, 90f);
            path.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
            path.AddArc(x, y + h - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private readonly TextBox dirBox;
        private readonly Button browseBtn;
        private readonly CheckBox chkDesktop;
        private readonly CheckBox chkStartMenu;
        private readonly CheckBox chkAutoStart;
        private readonly CheckBox chkLaunchNow;
        private readonly ProgressBar progressBar;
        private readonly Label statusLabel;
        private readonly Button installBtn;
        private readonly Button cancelBtn;
        // True while the worker thread installs. The process ends when the form closes, so the
        // form refuses to close until the install is done.
        private bool installing;

        public SetupWizardForm()
        {
            // Layout is scaled by hand through S and F, so automatic scaling is turned off to keep
            // WinForms from scaling the sizes a second time.
            this.AutoScaleMode = AutoScaleMode.None;
            // A Graphics object for the form reports the monitor's DPI before any control is
            // sized.
            using (Graphics g = this.CreateGraphics())
            {
                dpiScale = Math.Max(1f, Math.Min(3f, g.DpiX / 96f));
            }
            this.Text = "鹰眼打印 · 电脑端官方安装向导 v1.7.2";
            this.ClientSize = new Size(S(660), S(476));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(241, 245, 249);

            // A missing resource returns null and is skipped. Any error while reading the icon is
            // swallowed, and the window keeps its default icon.
            try
            {
                using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("hawkeye.ico"))
                {
                    if (iconStream != null)
                    {
                        this.Icon = new Icon(iconStream);
                    }
                }
            }
            catch { }

            // Header Panel
            Panel headerPanel = new Panel();
            headerPanel.Location = new Point(0, 0);
            headerPanel.Size = new Size(S(660), S(96));
            headerPanel.BackColor = Color.FromArgb(15, 23, 42);

            PictureBox logoBox = new PictureBox();
            logoBox.Location = new Point(S(24), S(20));
            logoBox.Size = new Size(S(52), S(52));
            logoBox.BackColor = Color.Transparent;
            // Redraws the logo on every paint rather than caching a bitmap, so it stays sharp at
            // any box size.
            logoBox.Paint += delegate(object s, PaintEventArgs pe) {
                Graphics g = pe.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Uses the shorter side so the drawing stays square. S2 maps the 512-unit grid
                // onto it: in a 52-pixel box, S2(480) is 48.75.
                int sz = Math.Min(logoBox.Width, logoBox.Height);
                Func<float, float> S2 = v => v * sz / 512f;

                // Draws the inset rounded square background. Its gradient runs diagonally across
                // the whole box, not just the inset shape.
                using (GraphicsPath gp = CreateRoundedRectPath(S2(16), S2(16), S2(480), S2(480), S2(112)))
                using (LinearGradientBrush br = new LinearGradientBrush(new PointF(0, 0), new PointF(sz, sz), Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216)))
                {
                    g.FillPath(br, gp);
                }

                // The shapes are filled in order and each one covers the last. The paper strip
                // comes first, then the white body overlaps its lower edge.
                using (GraphicsPath paper = CreateRoundedRectPath(S2(150), S2(96), S2(212), S2(84), S2(16)))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(147, 197, 253)))
                {
                    g.FillPath(b, paper);
                }

                using (GraphicsPath body = CreateRoundedRectPath(S2(86), S2(168), S2(340), S2(196), S2(44)))
                using (SolidBrush b = new SolidBrush(Color.White))
                {
                    g.FillPath(b, body);
                }

                using (SolidBrush b = new SolidBrush(Color.FromArgb(245, 158, 11)))
                {
                    g.FillEllipse(b, S2(130), S2(208), S2(24), S2(24));
                }

                // Both Bezier curves join the same two endpoints. One set of control points sits
                // above them (y 235.33) and the other below (y 336.67), so the closed figure is a
                // lens shape centred at (256, 286).
                using (GraphicsPath beak = new GraphicsPath())
                {
                    PointF p1 = new PointF(S2(168), S2(286));
                    PointF p2 = new PointF(S2(344), S2(286));
                    PointF c1 = new PointF(S2(226.67f), S2(235.33f));
                    PointF c2 = new PointF(S2(285.33f), S2(235.33f));
                    PointF c3 = new PointF(S2(285.33f), S2(336.67f));
                    PointF c4 = new PointF(S2(226.67f), S2(336.67f));
                    beak.AddBezier(p1, c1, c2, p2);
                    beak.AddBezier(p2, c3, c4, p1);
                    beak.CloseFigure();
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 64, 175)))
                    {
                        g.FillPath(b, beak);
                    }
                }

                // The next three circles form an eye. The orange disc (222 + 34) and the dark disc
                // (240 + 16) share the centre (256, 286). The white highlight is centred at (268,
                // 274), so it sits up and to the right.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(245, 158, 11)))
                {
                    g.FillEllipse(b, S2(222), S2(252), S2(68), S2(68));
                }

                using (SolidBrush b = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    g.FillEllipse(b, S2(240), S2(270), S2(32), S2(32));
                }

                using (SolidBrush b = new SolidBrush(Color.White))
                {
                    g.FillEllipse(b, S2(260), S2(266), S2(16), S2(16));
                }
            };
            headerPanel.Controls.Add(logoBox);

            Label title = new Label();
            title.Text = "鹰眼打印 · 电脑端全功能版 (v1.7.2)";
            title.ForeColor = Color.White;
            title.Font = F(21, FontStyle.Bold);
            title.AutoSize = false;
            title.Location = new Point(S(90), S(18));
            title.Size = new Size(S(550), S(32));
            title.TextAlign = ContentAlignment.MiddleLeft;

            Label subTitle = new Label();
            subTitle.Text = "100% 永久免费 · 6位连接码远程打印 + 局域网直连 + 家中网关 (支持共享 USB 打印机)";
            subTitle.ForeColor = Color.FromArgb(147, 197, 253);
            subTitle.Font = F(13, FontStyle.Regular);
            subTitle.AutoSize = false;
            subTitle.Location = new Point(S(90), S(54));
            subTitle.Size = new Size(S(550), S(24));
            subTitle.TextAlign = ContentAlignment.MiddleLeft;

            Panel accentLine = new Panel();
            // Starts at 93 and is 3 units tall, so it ends at 96, the bottom edge of the header.
            accentLine.Location = new Point(0, S(93));
            accentLine.Size = new Size(S(660), S(3));
            accentLine.BackColor = Color.FromArgb(37, 99, 235);

            headerPanel.Controls.Add(title);
            headerPanel.Controls.Add(subTitle);
            headerPanel.Controls.Add(accentLine);
            this.Controls.Add(headerPanel);

            // Directory Panel
            Panel dirPanel = new Panel();
            dirPanel.Location = new Point(S(20), S(112));
            dirPanel.Size = new Size(S(620), S(92));
            dirPanel.BackColor = Color.White;
            dirPanel.BorderStyle = BorderStyle.FixedSingle;

            Label dirLabel = new Label();
            dirLabel.Text = "选择安装位置：";
            dirLabel.Font = F(14, FontStyle.Bold);
            dirLabel.ForeColor = Color.FromArgb(15, 23, 42);
            dirLabel.AutoSize = false;
            dirLabel.Location = new Point(S(16), S(12));
            dirLabel.Size = new Size(S(580), S(24));
            dirLabel.TextAlign = ContentAlignment.MiddleLeft;
            dirPanel.Controls.Add(dirLabel);

            dirBox = new TextBox();
            // This is only the starting text; the user can type any path, and OnInstallClick
            // checks only that it is not blank.
            dirBox.Text = Program.GetDefaultInstallDir();
            dirBox.Font = F(14, FontStyle.Regular);
            dirBox.Location = new Point(S(16), S(44));
            dirBox.Size = new Size(S(486), S(32));
            dirBox.SelectionStart = 0;
            dirBox.SelectionLength = 0;
            dirPanel.Controls.Add(dirBox);

            browseBtn = new Button();
            browseBtn.Text = "浏览...";
            browseBtn.Font = F(13, FontStyle.Regular);
            browseBtn.Location = new Point(S(512), S(42));
            browseBtn.Size = new Size(S(90), S(32));
            browseBtn.BackColor = Color.FromArgb(248, 250, 252);
            browseBtn.ForeColor = Color.FromArgb(30, 41, 59);
            browseBtn.FlatStyle = FlatStyle.Flat;
            browseBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            browseBtn.Cursor = Cursors.Hand;
            // Opens the folder picker at the current text. The chosen folder gets HawkEyePrint
            // appended unless its text already ends with that name, ignoring case. So D:\Apps
            // becomes D:\Apps\HawkEyePrint, while D:\hawkeyeprint stays as it is.
            browseBtn.Click += delegate {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "请选择「鹰眼打印」安装文件夹";
                    fbd.SelectedPath = dirBox.Text;
                    if (fbd.ShowDialog(this) == DialogResult.OK)
                    {
                        // If the dialog is cancelled or returns an empty path, the box keeps its
                        // current text.
                        if (!string.IsNullOrEmpty(fbd.SelectedPath))
                        {
                            string target = fbd.SelectedPath;
                            if (!target.EndsWith("HawkEyePrint", StringComparison.OrdinalIgnoreCase))
                            {
                                target = Path.Combine(target, "HawkEyePrint");
                            }
                            dirBox.Text = target;
                        }
                    }
                }
            };
            dirPanel.Controls.Add(browseBtn);
            this.Controls.Add(dirPanel);

            // Tasks Panel
            Panel tasksPanel = new Panel();
            tasksPanel.Location = new Point(S(20), S(218));
            tasksPanel.Size = new Size(S(620), S(164));
            tasksPanel.BackColor = Color.White;
            tasksPanel.BorderStyle = BorderStyle.FixedSingle;

            Label optLabel = new Label();
            optLabel.Text = "快捷方式与启动选项：";
            optLabel.Font = F(14, FontStyle.Bold);
            optLabel.ForeColor = Color.FromArgb(15, 23, 42);
            optLabel.AutoSize = false;
            optLabel.Location = new Point(S(16), S(12));
            optLabel.Size = new Size(S(580), S(24));
            optLabel.TextAlign = ContentAlignment.MiddleLeft;
            tasksPanel.Controls.Add(optLabel);

            chkDesktop = new CheckBox();
            chkDesktop.Text = " 在桌面创建「鹰眼打印」快捷方式图标 (推荐)";
            chkDesktop.Font = F(14, FontStyle.Regular);
            chkDesktop.ForeColor = Color.FromArgb(30, 41, 59);
            chkDesktop.Checked = true;
            chkDesktop.AutoSize = false;
            chkDesktop.Location = new Point(S(20), S(42));
            chkDesktop.Size = new Size(S(580), S(26));
            tasksPanel.Controls.Add(chkDesktop);

            chkStartMenu = new CheckBox();
            chkStartMenu.Text = " 在「开始菜单」创建程序组与一键卸载入口";
            chkStartMenu.Font = F(14, FontStyle.Regular);
            chkStartMenu.ForeColor = Color.FromArgb(30, 41, 59);
            chkStartMenu.Checked = true;
            chkStartMenu.AutoSize = false;
            chkStartMenu.Location = new Point(S(20), S(70));
            chkStartMenu.Size = new Size(S(580), S(26));
            tasksPanel.Controls.Add(chkStartMenu);

            // Auto-start is the only option that starts unchecked.
            chkAutoStart = new CheckBox();
            chkAutoStart.Text = " 开机自动启动 (适合将本机长期作为家中远程打印网关的用户)";
            chkAutoStart.Font = F(14, FontStyle.Regular);
            chkAutoStart.ForeColor = Color.FromArgb(30, 41, 59);
            chkAutoStart.Checked = false;
            chkAutoStart.AutoSize = false;
            chkAutoStart.Location = new Point(S(20), S(98));
            chkAutoStart.Size = new Size(S(580), S(26));
            tasksPanel.Controls.Add(chkAutoStart);

            chkLaunchNow = new CheckBox();
            chkLaunchNow.Text = " 安装完成后立即启动「鹰眼打印」";
            chkLaunchNow.Font = F(14, FontStyle.Bold);
            chkLaunchNow.ForeColor = Color.FromArgb(29, 78, 216);
            chkLaunchNow.Checked = true;
            chkLaunchNow.AutoSize = false;
            chkLaunchNow.Location = new Point(S(20), S(126));
            chkLaunchNow.Size = new Size(S(580), S(26));
            tasksPanel.Controls.Add(chkLaunchNow);
            this.Controls.Add(tasksPanel);

            // Progress and Action row
            progressBar = new ProgressBar();
            progressBar.Location = new Point(S(20), S(396));
            progressBar.Size = new Size(S(620), S(14));
            // The range is 0 to 100. The progress callback clamps every reported value into this
            // range before assigning it.
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            this.Controls.Add(progressBar);

            statusLabel = new Label();
            statusLabel.Text = "点击「立即安装」开始部署 (支持随时在 Windows 设置中标准卸载)";
            statusLabel.Font = F(12, FontStyle.Regular);
            statusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            statusLabel.AutoSize = false;
            statusLabel.Location = new Point(S(20), S(422));
            statusLabel.Size = new Size(S(370), S(36));
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.Controls.Add(statusLabel);

            installBtn = new Button();
            installBtn.Text = "立即安装";
            installBtn.Font = F(15, FontStyle.Bold);
            installBtn.ForeColor = Color.White;
            installBtn.BackColor = Color.FromArgb(37, 99, 235);
            installBtn.FlatStyle = FlatStyle.Flat;
            installBtn.FlatAppearance.BorderSize = 0;
            installBtn.Location = new Point(S(400), S(418));
            installBtn.Size = new Size(S(136), S(42));
            installBtn.Cursor = Cursors.Hand;
            installBtn.Click += new EventHandler(OnInstallClick);
            this.Controls.Add(installBtn);

            cancelBtn = new Button();
            cancelBtn.Text = "取消";
            cancelBtn.Font = F(14, FontStyle.Regular);
            cancelBtn.BackColor = Color.White;
            cancelBtn.ForeColor = Color.FromArgb(51, 65, 85);
            cancelBtn.FlatStyle = FlatStyle.Flat;
            cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            cancelBtn.Location = new Point(S(546), S(418));
            cancelBtn.Size = new Size(S(94), S(42));
            cancelBtn.Cursor = Cursors.Hand;
            // Close still passes through the FormClosing handler below, so it does nothing while
            // an install is running.
            cancelBtn.Click += delegate { this.Close(); };
            this.Controls.Add(cancelBtn);

            // Also catches the title-bar close button and Alt+F4, which the disabled cancel button
            // does not cover.
            this.FormClosing += delegate(object s, FormClosingEventArgs fe) {
                if (installing)
                {
                    fe.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Validates the folder, freezes the form, and starts the worker thread. The method returns
        /// at once; everything after that happens through callbacks marshaled back by BeginInvoke.
        /// </summary>
        private void OnInstallClick(object sender, EventArgs e)
        {
            string targetDir = dirBox.Text.Trim();
            // Trimming first means a path of only spaces is rejected here, just like an empty one.
            if (string.IsNullOrEmpty(targetDir))
            {
                MessageBox.Show("请选择有效的安装目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every input is locked before the thread starts, so the folder and options cannot
            // change mid-install. Setting installing to true at this point makes the closing guard
            // active.
            installBtn.Enabled = false;
            browseBtn.Enabled = false;
            dirBox.ReadOnly = true;
            chkDesktop.Enabled = false;
            chkStartMenu.Enabled = false;
            chkAutoStart.Enabled = false;
            chkLaunchNow.Enabled = false;
            cancelBtn.Enabled = false;
            installing = true;

            // The checkbox states are copied into locals on the UI thread, so the worker never
            // reads controls directly.
            bool desktop = chkDesktop.Checked;
            bool startMenu = chkStartMenu.Checked;
            bool autoStart = chkAutoStart.Checked;
            bool launchNow = chkLaunchNow.Checked;

            Thread installThread = new Thread(delegate() {
                try
                {
                    // The callback runs on the worker thread. BeginInvoke queues the UI update
                    // without waiting, so the install is not held up by painting. A reported 120
                    // shows as 100 and -5 shows as 0. If BeginInvoke throws, that single update is
                    // dropped.
                    Program.PerformInstallation(targetDir, desktop, startMenu, autoStart, launchNow, delegate(int pct, string msg) {
                        try
                        {
                            this.BeginInvoke(new Action(delegate() {
                                progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, pct));
                                statusLabel.Text = msg;
                            }));
                        }
                        catch { }
                    });

                    // installing must be cleared before Close runs; otherwise the FormClosing
                    // handler would cancel the close. The message box appears only when the app is
                    // not being launched right away.
                    this.BeginInvoke(new Action(delegate() {
                        installing = false;
                        if (!launchNow)
                        {
                            MessageBox.Show(this, "「鹰眼打印」已安装完成！您可以随时通过桌面图标启动。", "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        this.Close();
                    }));
                }
                catch (Exception ex)
                {
                    // On failure the form stays open, shows the exception message and unlocks the
                    // folder controls and the install and cancel buttons so the user can retry.
                    this.BeginInvoke(new Action(delegate() {
                        // installing is cleared first so the user can close the form after seeing
                        // the error.
                        installing = false;
                        MessageBox.Show(this, "安装过程中发生错误：" + ex.Message, "安装提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        installBtn.Enabled = true;
                        browseBtn.Enabled = true;
                        dirBox.ReadOnly = false;
                        cancelBtn.Enabled = true;
                    }));
                }
            });
            // The apartment state must be set before Start, because it cannot be changed
            // afterwards. As a background thread, it does not keep the process alive on its own.
            installThread.SetApartmentState(ApartmentState.STA);
            installThread.IsBackground = true;
            installThread.Start();
        }
    }
}
