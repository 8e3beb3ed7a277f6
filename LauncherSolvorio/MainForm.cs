/*
 * Runs a borderless Windows Forms launcher that keeps a game client folder up to date and starts
 * the game. The constructor loads the config and builds every control in code. The Load handler
 * then runs a fixed sequence: log header, single-instance mutex, root check, temp cleanup,
 * settings into the UI, asset recovery, merging security lists from the host, and finally the
 * update check. The check downloads latest.ini into Launcher/_UpdateDownload and asks
 * RemoteUpdateInfo for the packages newer than the local version. RunUpdateAsync then downloads
 * each ZIP, verifies its SHA256, and either hands off to the launcher self-updater or applies it
 * as a game package. The flags _checking, _updating, _hasPendingUpdate and _forceUpdate decide
 * which buttons are enabled and whether the progress box stays open, and worker threads reach the
 * controls only through InvokeIfRequired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalbeDor
{
    public class MainForm : Form
    {
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat a click as a press on the
        /// title bar. That is how the borderless form can still be dragged.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        private const int SettingsCollapsedWidth = 112;
        /// <summary>
        /// The settings box reuses the progress box's collapsed height of 42. With both bottom
        /// margins at 8, both collapsed boxes sit at y = 521 - 42 - 8 = 471 and line up.
        /// </summary>
        private const int SettingsCollapsedHeight = ProgressCollapsedHeight;
        private const int SettingsExpandedWidth = 290;
        /// <summary>
        /// When expanded, the settings box sits at y = 521 - 178 - 8 = 335, so it grows upward from
        /// the same bottom edge.
        /// </summary>
        private const int SettingsExpandedHeight = 178;
        private const int SettingsLeft = 40;
        private const int SettingsBottomMargin = 8;

        // Panel de progreso igual que configuracion: cerrado solo muestra "Cliente actualizado".
        private const int ProgressCollapsedWidth = 170;
        private const int ProgressCollapsedHeight = 42;
        private const int ProgressExpandedWidth = 315;
        /// <summary>
        /// When expanded, the progress box sits at y = 521 - 105 - 8 = 408 at x 349, to the right
        /// of the settings box.
        /// </summary>
        private const int ProgressExpandedHeight = 105;
        private const int ProgressLeft = 349;
        private const int ProgressBottomMargin = 8;

        private PictureBox picLogo;
        private Label lblFile;
        private Label lblVersion;
        private Label lblProgressCollapsed;
        private Label lblUpdateStatus;
        private RedProgressBar progressTotal;

        private ComboBox cboResolution;
        private ComboBox cboLanguage;
        private CheckBox chkWindowMode;
        private CheckBox chkMusic;
        private CheckBox chkSound;
        private TextBox txtUser;

        private Button btnUpdate;
        private Button btnPlay;
        private Button btnWeb;
        private Button btnDiscord;
        private Button btnRanking;
        private Button btnShop;
        private Button btnLog;
        private Button btnMinimize;
        private Button btnClose;

        private TextBox txtLog;

        private Panel pnlSettings;
        private Panel pnlProgress;
        private Panel pnlLog;
        private Button btnSettingsPanelGear;

        /// <summary>
        /// All three timers are Windows Forms timers, so their Tick handlers run on the UI thread
        /// and may touch controls directly.
        /// </summary>
        private System.Windows.Forms.Timer blinkTimer;
        private System.Windows.Forms.Timer settingsCollapseTimer;
        private System.Windows.Forms.Timer progressCollapseTimer;

        private Mutex _launcherMutexLocal;
        /// <summary>
        /// Records whether this process created the named mutex. The mutex is released only when
        /// this is true, because a process that did not create it does not own it.
        /// </summary>
        private bool _launcherMutexLocalCreated;

        private string _rootPath;
        private LauncherConfig _config;
        private bool _rootOk;
        private bool _logVisible;
        /// <summary>
        /// _checking and _updating guard against re-entry. While either is set,
        /// CheckForUpdatesAsync returns at once and the update button cannot be pressed.
        /// </summary>
        private bool _checking;
        private bool _updating;
        private bool _hasPendingUpdate;
        private bool _forceUpdate;
        private bool _blinkOn;
        /// <summary>
        /// Set while LoadClientSettingsToUi fills the controls. Setting SelectedItem or Checked
        /// raises the change events, and without this flag each event would save a half-loaded
        /// config.
        /// </summary>
        private bool _loadingSettings;
        private bool _settingsExpanded;
        private bool _progressExpanded;
        /// <summary>
        /// Holds the last entry of _pendingPackages after a check, or null. Its Version is what the
        /// progress text shows as the target.
        /// </summary>
        private RemoteUpdateInfo _remoteInfo;
        private List<RemoteUpdateInfo> _pendingPackages = new List<RemoteUpdateInfo>();

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// The config must be loaded before BuildUi, because LoadVisualAssets inside BuildUi reads
        /// _config.AssetsPath.
        /// </summary>
        public MainForm()
        {
            // The folder of the running executable is treated as the client root; the main exe and
            // the Data folder are checked there.
            _rootPath = Application.StartupPath;
            _config = LauncherConfig.LoadOrCreate(_rootPath);

            ConfigureNetwork();
            BuildUi();
            this.Load += MainForm_Load;
        }

        /// <summary>
        /// Order matters here. _rootOk must be set before SetButtons and the update check, because
        /// both read it. Assets are recovered before LoadVisualAssets runs a second time so that
        /// newly restored images appear. The second CleanUpdateWorkFolders removes the
        /// security_policy.ini left in _UpdateDownload before the check creates that folder again.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            LogSessionHeader();
            CreateLauncherMutexes();
            Log("RootPath: " + _rootPath);
            Log("LauncherPath: " + _config.LauncherPath);
            Log("ConfigPath: " + _config.ConfigPath);
            Log("BaseUpdateUrl: " + _config.BaseUpdateUrl);
            Log("LatestUrl: " + _config.LatestUrl());
            Log("AllowedTopLevel: " + _config.AllowedTopLevel);
            Log("AllowedRootFiles: " + _config.AllowedRootFiles);
            Log("ProtectedPaths: " + _config.ProtectedPaths);
            // With showMessage set to true, a failed root shows a message box. A false result
            // disables Play and makes CheckForUpdatesAsync return at once.
            _rootOk = ValidateClientRoot(true);
            Log("ValidateClientRoot: " + (_rootOk ? "OK" : "ERROR"));

            CleanUpdateWorkFolders();
            LoadClientSettingsToUi();
            RefreshLocalVersionLabel();
            SetButtons(_rootOk);
            SetupDragEvents();

            await RecoverLauncherFilesAsync();
            LoadVisualAssets();
            // Runs on a thread-pool thread because it downloads synchronously. Its Log calls
            // marshal to the UI thread, and the await keeps the update check from starting until
            // the merge has finished.
            await Task.Factory.StartNew(delegate () { NormalizeSecurityConfigFromHost(); });
            Log("AllowedTopLevel normalizado: " + _config.AllowedTopLevel);
            Log("AllowedRootFiles normalizado: " + _config.AllowedRootFiles);
            Log("ProtectedPaths normalizado: " + _config.ProtectedPaths);

            CleanUpdateWorkFolders();
            await CheckForUpdatesAsync(false);
        }

        /// <summary>
        /// Sets TLS 1.2 and 1.1 process-wide for the WebClient downloads and turns off the
        /// 100-continue handshake. Any exception is swallowed, so startup continues with the
        /// runtime defaults.
        /// </summary>
        private void ConfigureNetwork()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
                ServicePointManager.Expect100Continue = false;
            }
            catch { }
        }

        /// <summary>
        /// LoadVisualAssets runs first, while picLogo and btnPlay are still null. This call can
        /// therefore only set the icon and background; the logo and play images load on the second
        /// call from MainForm_Load.
        /// </summary>
        private void BuildUi()
        {
            this.Text = "CyviTix";
            this.ClientSize = new Size(956, 521);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.BackColor = Color.Black;
            this.Font = new Font("Georgia", 8.5f, FontStyle.Regular);


            LoadVisualAssets();
            BuildTopButtons();
            BuildLogo();
            BuildSettingsPanel();
            BuildProgressPanel();
            BuildRightMenu();
            BuildPlayButton();
            BuildLogPanel();
            BuildBlinkTimer();
            BuildSettingsCollapseTimer();
            BuildProgressCollapseTimer();
        }

        /// <summary>
        /// Each asset has its own try block, so a broken file does not stop the others. The old
        /// image is disposed before it is replaced, because this method runs twice and each Image
        /// holds a GDI handle.
        /// </summary>
        private void LoadVisualAssets()
        {
            // Icono de ventana/barra de tareas desde Launcher/Assets:
            // logo.ico primero, si no existe entonces favicon.ico.
            try
            {
                string icoPath = Path.Combine(_config.AssetsPath, "logo.ico");
                if (!File.Exists(icoPath))
                    icoPath = Path.Combine(_config.AssetsPath, "favicon.ico");

                if (File.Exists(icoPath))
                    this.Icon = new Icon(icoPath);
            }
            catch { }

            try
            {
                string backgroundPath = Path.Combine(_config.AssetsPath, "launcher_background.png");
                if (File.Exists(backgroundPath))
                {
                    if (this.BackgroundImage != null)
                        this.BackgroundImage.Dispose();

                    this.BackgroundImage = LoadImageUnlocked(backgroundPath);
                    this.BackgroundImageLayout = ImageLayout.Stretch;
                }
            }
            catch { }

            try
            {
                if (picLogo != null)
                {
                    string logoPath = Path.Combine(_config.AssetsPath, "logo.png");
                    if (File.Exists(logoPath))
                    {
                        if (picLogo.Image != null)
                            picLogo.Image.Dispose();

                        picLogo.Image = LoadImageUnlocked(logoPath);
                    }
                }
            }
            catch { }

            try
            {
                if (btnPlay != null)
                {
                    string playPath = Path.Combine(_config.AssetsPath, "jugar.png");
                    if (File.Exists(playPath))
                    {
                        if (btnPlay.BackgroundImage != null)
                            btnPlay.BackgroundImage.Dispose();

                        btnPlay.BackgroundImage = LoadImageUnlocked(playPath);
                        btnPlay.BackgroundImageLayout = ImageLayout.Stretch;
                        btnPlay.Text = "";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Image.FromStream needs its stream to stay open for the image's lifetime. Copying into a
        /// new Bitmap lets the stream close and leaves the file unlocked. FileShare.ReadWrite
        /// allows the open even when another process has the file open for writing.
        /// </summary>
        private Image LoadImageUnlocked(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Image original = Image.FromStream(fs))
            {
                return new Bitmap(original);
            }
        }

        private void BuildTopButtons()
        {
            // Despite the gear glyph, this top button toggles the log panel; the settings box has
            // its own gear button.
            btnLog = CreateTopButton("⚙", 846, 4, 31, 27);
            btnLog.Click += delegate { ToggleLog(); };
            this.Controls.Add(btnLog);

            btnMinimize = CreateTopButton("_", 883, 4, 31, 27);
            btnMinimize.Click += delegate { this.WindowState = FormWindowState.Minimized; };
            this.Controls.Add(btnMinimize);

            btnClose = CreateTopButton("X", 919, 4, 31, 27);
            btnClose.BackColor = Color.FromArgb(145, 5, 5);
            btnClose.Click += delegate { this.Close(); };
            this.Controls.Add(btnClose);
        }

        private void BuildLogo()
        {
            picLogo = new PictureBox();
            picLogo.Location = new Point(15, 12);
            picLogo.Size = new Size(250, 52);
            picLogo.BackColor = Color.Transparent;
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.Controls.Add(picLogo);
        }

        private Button CreateTopButton(string text, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(45, 45, 45);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(90, 20, 20);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(130, 0, 0);
            b.BackColor = Color.FromArgb(45, 45, 45);
            b.ForeColor = Color.White;
            b.Font = new Font("Arial", 9, FontStyle.Bold);
            return b;
        }

        private void BuildSettingsPanel()
        {
            pnlSettings = new Panel();
            pnlSettings.Location = GetSettingsPanelLocation(false);
            pnlSettings.Size = new Size(SettingsCollapsedWidth, SettingsCollapsedHeight);
            pnlSettings.BackColor = Color.FromArgb(155, 0, 0, 0);
            // MouseLeave fires on a panel as soon as the cursor moves onto one of its child
            // controls. So leaving does not collapse the panel directly; it starts a timer that
            // collapses only once the cursor is really outside the panel.
            pnlSettings.MouseEnter += delegate { ExpandSettingsPanel(); };
            pnlSettings.MouseLeave += delegate { StartSettingsCollapseCheck(); };
            this.Controls.Add(pnlSettings);

            // Cerrado: aparece solo "⚙ config" a la izquierda.
            // Abierto: se despliega reutilizando este mismo boton.
            btnSettingsPanelGear = new Button();
            btnSettingsPanelGear.Text = "⚙ config";
            btnSettingsPanelGear.Location = new Point(4, 4);
            btnSettingsPanelGear.Size = new Size(104, 34);
            btnSettingsPanelGear.TextAlign = ContentAlignment.MiddleLeft;
            btnSettingsPanelGear.Padding = new Padding(0);
            btnSettingsPanelGear.UseCompatibleTextRendering = true;
            btnSettingsPanelGear.FlatStyle = FlatStyle.Flat;
            btnSettingsPanelGear.FlatAppearance.BorderColor = Color.FromArgb(210, 65, 20);
            btnSettingsPanelGear.FlatAppearance.BorderSize = 1;
            btnSettingsPanelGear.FlatAppearance.MouseOverBackColor = Color.FromArgb(120, 120, 20, 0);
            btnSettingsPanelGear.FlatAppearance.MouseDownBackColor = Color.FromArgb(170, 180, 40, 0);
            btnSettingsPanelGear.BackColor = Color.FromArgb(135, 15, 5, 0);
            btnSettingsPanelGear.ForeColor = Color.WhiteSmoke;
            btnSettingsPanelGear.Font = new Font("Arial", 12, FontStyle.Bold);
            btnSettingsPanelGear.Cursor = Cursors.Hand;
            // The gear button covers most of the collapsed panel. The panel's own MouseEnter does
            // not fire when the cursor enters straight over a child, so the button needs its own
            // handler.
            btnSettingsPanelGear.MouseEnter += delegate { ExpandSettingsPanel(); };
            pnlSettings.Controls.Add(btnSettingsPanelGear);

            Label lblResolution = CreateLabel("RESOLUCION", 8, 6, 140, 18, Color.Red, true);
            pnlSettings.Controls.Add(lblResolution);

            cboResolution = new ComboBox();
            cboResolution.DropDownStyle = ComboBoxStyle.DropDownList;
            // If the saved resolution is not in this list, LoadClientSettingsToUi falls back to
            // index 1, which is "1024x768".
            cboResolution.Items.AddRange(new object[] { "800x600", "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080" });
            cboResolution.Location = new Point(8, 24);
            cboResolution.Size = new Size(145, 22);
            cboResolution.FlatStyle = FlatStyle.Flat;
            // Each settings control saves the whole config on change. During
            // LoadClientSettingsToUi these saves are suppressed by _loadingSettings.
            cboResolution.SelectedIndexChanged += delegate { SaveSettingsFromUi(); };
            pnlSettings.Controls.Add(cboResolution);

            Label lblLang = CreateLabel("IDIOMA", 170, 6, 90, 18, Color.Red, true);
            pnlSettings.Controls.Add(lblLang);

            cboLanguage = new ComboBox();
            cboLanguage.DropDownStyle = ComboBoxStyle.DropDownList;
            cboLanguage.Items.AddRange(new object[] { "SPN", "ENG", "POR" });
            cboLanguage.Location = new Point(170, 24);
            cboLanguage.Size = new Size(82, 22);
            cboLanguage.FlatStyle = FlatStyle.Flat;
            cboLanguage.SelectedIndexChanged += delegate { SaveSettingsFromUi(); };
            pnlSettings.Controls.Add(cboLanguage);

            chkWindowMode = CreateCheckBox("Modo ventana", 8, 50, 120, 22);
            chkWindowMode.CheckedChanged += delegate { SaveSettingsFromUi(); };
            pnlSettings.Controls.Add(chkWindowMode);

            chkMusic = CreateCheckBox("Musica", 8, 74, 90, 22);
            chkMusic.CheckedChanged += delegate { SaveSettingsFromUi(); };
            pnlSettings.Controls.Add(chkMusic);

            chkSound = CreateCheckBox("Sonido", 120, 74, 90, 22);
            chkSound.CheckedChanged += delegate { SaveSettingsFromUi(); };
            pnlSettings.Controls.Add(chkSound);

            Label lblUser = CreateLabel("Usuario", 8, 101, 55, 18, Color.WhiteSmoke, false);
            pnlSettings.Controls.Add(lblUser);

            txtUser = new TextBox();
            txtUser.Location = new Point(65, 98);
            txtUser.Size = new Size(120, 20);
            txtUser.BorderStyle = BorderStyle.FixedSingle;
            txtUser.BackColor = Color.FromArgb(20, 20, 20);
            txtUser.ForeColor = Color.White;
            txtUser.Leave += delegate { SaveSettingsFromUi(); };
            txtUser.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Enter saves at once. SuppressKeyPress stops the key from reaching the
                // single-line box, which would otherwise beep.
                if (e.KeyCode == Keys.Return)
                {
                    SaveSettingsFromUi();
                    e.SuppressKeyPress = true;
                }
            };
            pnlSettings.Controls.Add(txtUser);

            // The version label sits at y 123, just above the spot (y 140) where the gear button
            // moves when the box is expanded.
            lblVersion = CreateLabel("Version local: 0", 8, 123, 280, 18, Color.WhiteSmoke, false);
            pnlSettings.Controls.Add(lblVersion);

            // Called last so that every option control created above starts hidden and the panel
            // starts at its collapsed size.
            SetSettingsPanelExpanded(false);
        }


        private void BuildProgressPanel()
        {
            pnlProgress = new Panel();
            // Unlike the settings box, the progress box starts expanded, so the startup check is
            // visible from the start.
            pnlProgress.Location = GetProgressPanelLocation(true);
            pnlProgress.Size = new Size(ProgressExpandedWidth, ProgressExpandedHeight);
            pnlProgress.BackColor = Color.FromArgb(155, 0, 0, 0);
            pnlProgress.MouseEnter += delegate { ExpandProgressPanel(); };
            pnlProgress.MouseLeave += delegate { StartProgressCollapseCheck(); };
            pnlProgress.Paint += ProgressPanel_Paint;
            this.Controls.Add(pnlProgress);

            // Cerrado: igual que el recuadro de configuracion, solo muestra una linea.
            lblProgressCollapsed = CreateLabel("Cliente actualizado", 0, 0, ProgressCollapsedWidth, ProgressCollapsedHeight, Color.WhiteSmoke, true);
            lblProgressCollapsed.TextAlign = ContentAlignment.MiddleCenter;
            lblProgressCollapsed.Cursor = Cursors.Hand;
            lblProgressCollapsed.MouseEnter += delegate { ExpandProgressPanel(); };
            pnlProgress.Controls.Add(lblProgressCollapsed);

            Label lblTitle = CreateLabel("PROGRESO", 20, 18, 100, 20, Color.Red, true);
            pnlProgress.Controls.Add(lblTitle);

            // btnUpdate and lblUpdateStatus share the rectangle 214,12,94,33. When the box is
            // expanded, UpdateProgressActionVisibility shows exactly one of them: the button only
            // when an update can be pressed, and the label with the same text otherwise.
            btnUpdate = CreateMenuButton("REVISANDO", 214, 12, 94, 33);
            btnUpdate.Font = new Font("Georgia", 8.5f, FontStyle.Bold);
            btnUpdate.Click += btnUpdate_Click;
            pnlProgress.Controls.Add(btnUpdate);

            // Sin botón: mismo recuadro del botón, pero texto fijo. Solo "ACTUALIZAR" pulsa.
            lblUpdateStatus = CreateLabel("REVISANDO", 214, 12, 94, 33, Color.WhiteSmoke, true);
            lblUpdateStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblUpdateStatus.BackColor = Color.FromArgb(135, 15, 5, 0);
            // Draws a 1px border that matches the menu buttons' flat border. The rectangle is one
            // pixel smaller than the label because DrawRectangle also fills the right and bottom
            // edge pixels.
            lblUpdateStatus.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Color.FromArgb(210, 65, 20), 1f))
                {
                    Rectangle rect = new Rectangle(0, 0, lblUpdateStatus.Width - 1, lblUpdateStatus.Height - 1);
                    e.Graphics.DrawRectangle(pen, rect);
                }
            };
            pnlProgress.Controls.Add(lblUpdateStatus);

            progressTotal = new RedProgressBar();
            progressTotal.Location = new Point(20, 55);
            progressTotal.Size = new Size(287, 8);
            progressTotal.Minimum = 0;
            progressTotal.Maximum = 100;
            pnlProgress.Controls.Add(progressTotal);

            lblFile = CreateLabel("Esperando actualizacion...", 20, 82, 287, 18, Color.WhiteSmoke, false);
            pnlProgress.Controls.Add(lblFile);

            SetProgressPanelExpanded(true);
            UpdateProgressActionVisibility();
        }

        /// <summary>
        /// Each menu button opens a URL from the config. OpenUrl does nothing for a blank value, so
        /// an unset URL makes the click a no-op.
        /// </summary>
        private void BuildRightMenu()
        {
            btnWeb = CreateMenuButton("WEB", 810, 105, 112, 37);
            btnWeb.Click += delegate { OpenUrl(_config.WebUrl); };
            this.Controls.Add(btnWeb);

            btnDiscord = CreateMenuButton("DISCORD", 810, 166, 112, 37);
            btnDiscord.Font = new Font("Georgia", 8, FontStyle.Regular);
            btnDiscord.Click += delegate { OpenUrl(_config.DiscordUrl); };
            this.Controls.Add(btnDiscord);

            btnRanking = CreateMenuButton("RANKING", 810, 227, 112, 37);
            btnRanking.Font = new Font("Georgia", 8, FontStyle.Regular);
            btnRanking.Click += delegate { OpenUrl(_config.RankingUrl); };
            this.Controls.Add(btnRanking);

            btnShop = CreateMenuButton("WEB SHOP", 810, 288, 112, 37);
            btnShop.Font = new Font("Georgia", 8, FontStyle.Regular);
            btnShop.Click += delegate { OpenUrl(_config.ShopUrl); };
            this.Controls.Add(btnShop);
        }

        private void BuildPlayButton()
        {
            btnPlay = new Button();
            btnPlay.Text = "JUGAR";
            btnPlay.Location = new Point(723, 418);
            btnPlay.Size = new Size(199, 95);
            btnPlay.FlatStyle = FlatStyle.Flat;
            btnPlay.FlatAppearance.BorderColor = Color.FromArgb(255, 55, 15);
            btnPlay.FlatAppearance.BorderSize = 0;
            btnPlay.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 120, 10, 0);
            btnPlay.FlatAppearance.MouseDownBackColor = Color.FromArgb(100, 160, 15, 0);
            btnPlay.BackColor = Color.Transparent;
            btnPlay.ForeColor = Color.White;
            btnPlay.Font = new Font("Georgia", 29, FontStyle.Bold);
            btnPlay.Click += btnPlay_Click;
            this.Controls.Add(btnPlay);
        }

        private void BuildLogPanel()
        {
            pnlLog = new Panel();
            pnlLog.Location = new Point(54, 64);
            pnlLog.Size = new Size(585, 265);
            pnlLog.BackColor = Color.FromArgb(190, 0, 0, 0);
            pnlLog.Visible = false;
            this.Controls.Add(pnlLog);
            pnlLog.BringToFront();

            Label lbl = CreateLabel("LOG DEL LAUNCHER", 10, 8, 200, 18, Color.Red, true);
            pnlLog.Controls.Add(lbl);

            txtLog = new TextBox();
            txtLog.Location = new Point(10, 32);
            txtLog.Size = new Size(565, 220);
            txtLog.Multiline = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.ReadOnly = true;
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.BackColor = Color.FromArgb(10, 10, 10);
            txtLog.ForeColor = Color.WhiteSmoke;
            txtLog.Font = new Font("Consolas", 8, FontStyle.Regular);
            pnlLog.Controls.Add(txtLog);
        }

        /// <summary>
        /// Every 550 ms the update button swaps between a highlight and its base colors. The timer
        /// stops itself through StopBlink once there is no pending update or an update has started,
        /// which also restores the base colors.
        /// </summary>
        private void BuildBlinkTimer()
        {
            blinkTimer = new System.Windows.Forms.Timer();
            blinkTimer.Interval = 550;
            blinkTimer.Tick += delegate
            {
                if (!_hasPendingUpdate || _updating)
                {
                    StopBlink();
                    return;
                }
                _blinkOn = !_blinkOn;
                btnUpdate.BackColor = _blinkOn ? Color.FromArgb(190, 115, 15, 0) : Color.FromArgb(135, 15, 5, 0);
                btnUpdate.ForeColor = _blinkOn ? Color.Gold : Color.WhiteSmoke;
            };
        }



        private void BuildSettingsCollapseTimer()
        {
            settingsCollapseTimer = new System.Windows.Forms.Timer();
            settingsCollapseTimer.Interval = 250;
            settingsCollapseTimer.Tick += delegate
            {
                if (pnlSettings == null)
                    return;

                // Cursor.Position is in screen coordinates, so it is converted to panel
                // coordinates before the hit test. While the cursor stays inside, the timer keeps
                // ticking every 250 ms and the panel stays open.
                Point pointInPanel = pnlSettings.PointToClient(Cursor.Position);
                bool mouseInside = pnlSettings.ClientRectangle.Contains(pointInPanel);

                if (!mouseInside)
                {
                    settingsCollapseTimer.Stop();
                    SetSettingsPanelExpanded(false);
                }
            };
        }

        /// <summary>
        /// Stopping the timer first keeps a pending collapse check from closing the panel right
        /// after the cursor re-enters it.
        /// </summary>
        private void ExpandSettingsPanel()
        {
            if (settingsCollapseTimer != null)
                settingsCollapseTimer.Stop();
            SetSettingsPanelExpanded(true);
        }

        private void StartSettingsCollapseCheck()
        {
            if (settingsCollapseTimer != null)
                settingsCollapseTimer.Start();
        }

        /// <summary>
        /// Anchors the box to the bottom edge: y = client height - box height - margin, clamped at
        /// 0. On the 521-pixel client area this gives 471 collapsed and 335 expanded.
        /// </summary>
        private Point GetSettingsPanelLocation(bool expanded)
        {
            int height = expanded ? SettingsExpandedHeight : SettingsCollapsedHeight;
            int y = this.ClientSize.Height - height - SettingsBottomMargin;
            if (y < 0) y = 0;
            return new Point(SettingsLeft, y);
        }

        /// <summary>
        /// The flag is stored even before the panel exists. SuspendLayout and ResumeLayout batch
        /// the move, resize and visibility changes into one layout pass.
        /// </summary>
        private void SetSettingsPanelExpanded(bool expanded)
        {
            _settingsExpanded = expanded;
            if (pnlSettings == null)
                return;

            pnlSettings.SuspendLayout();
            pnlSettings.Location = GetSettingsPanelLocation(expanded);
            pnlSettings.Size = expanded ? new Size(SettingsExpandedWidth, SettingsExpandedHeight) : new Size(SettingsCollapsedWidth, SettingsCollapsedHeight);

            // Se ocultan solo los controles internos de opciones; el boton ⚙ config queda como control fijo.
            foreach (Control c in pnlSettings.Controls)
                if (!object.ReferenceEquals(c, btnSettingsPanelGear))
                    c.Visible = expanded;

            if (btnSettingsPanelGear != null)
            {
                btnSettingsPanelGear.Visible = true;
                // Shrinks the gear to 86 wide, narrower than the 104 set at build time. When
                // expanded, it moves to y 140 below the version label; when collapsed, it stays at
                // the top left.
                btnSettingsPanelGear.Size = new Size(86, 34);
                btnSettingsPanelGear.Location = expanded ? new Point(4, 140) : new Point(4, 4);
                btnSettingsPanelGear.BringToFront();
            }

            pnlSettings.ResumeLayout();
            pnlSettings.BringToFront();
        }

        private void BuildProgressCollapseTimer()
        {
            progressCollapseTimer = new System.Windows.Forms.Timer();
            progressCollapseTimer.Interval = 250;
            // Besides the cursor test, the progress box stays open while an update is pending,
            // checking or updating. The timer stops either way, so the box then stays open until
            // the next leave or until the code collapses it after a check or update.
            progressCollapseTimer.Tick += delegate
            {
                if (pnlProgress == null)
                    return;

                Point pointInPanel = pnlProgress.PointToClient(Cursor.Position);
                bool mouseInside = pnlProgress.ClientRectangle.Contains(pointInPanel);

                if (!mouseInside)
                {
                    progressCollapseTimer.Stop();

                    // Mientras se comprueba o se actualiza, conviene dejar visible el progreso.
                    if (!_hasPendingUpdate && !_checking && !_updating)
                        SetProgressPanelExpanded(false);
                }
            };
        }

        private void ExpandProgressPanel()
        {
            if (progressCollapseTimer != null)
                progressCollapseTimer.Stop();
            SetProgressPanelExpanded(true);
        }

        private void StartProgressCollapseCheck()
        {
            if (progressCollapseTimer != null)
                progressCollapseTimer.Start();
        }

        private Point GetProgressPanelLocation(bool expanded)
        {
            int height = expanded ? ProgressExpandedHeight : ProgressCollapsedHeight;
            int y = this.ClientSize.Height - height - ProgressBottomMargin;
            if (y < 0) y = 0;
            return new Point(ProgressLeft, y);
        }

        /// <summary>
        /// This is called from the RunUpdateAsync worker thread as well, so it first re-dispatches
        /// itself to the UI thread and only then touches controls.
        /// </summary>
        private void SetProgressPanelExpanded(bool expanded)
        {
            if (this.InvokeRequired)
            {
                InvokeIfRequired(delegate () { SetProgressPanelExpanded(expanded); });
                return;
            }

            _progressExpanded = expanded;
            if (pnlProgress == null)
                return;

            pnlProgress.SuspendLayout();
            pnlProgress.Location = GetProgressPanelLocation(expanded);
            pnlProgress.Size = expanded ? new Size(ProgressExpandedWidth, ProgressExpandedHeight) : new Size(ProgressCollapsedWidth, ProgressCollapsedHeight);

            // When expanded, this loop makes both btnUpdate and lblUpdateStatus visible.
            // UpdateProgressActionVisibility below then hides whichever one does not apply.
            foreach (Control c in pnlProgress.Controls)
                if (!object.ReferenceEquals(c, lblProgressCollapsed))
                    c.Visible = expanded;

            if (lblProgressCollapsed != null)
            {
                lblProgressCollapsed.Visible = !expanded;
                lblProgressCollapsed.Location = new Point(0, 0);
                lblProgressCollapsed.Size = new Size(ProgressCollapsedWidth, ProgressCollapsedHeight);
                // Every expand or collapse resets the collapsed text to "Cliente actualizado",
                // replacing whatever SetButtonText last put there.
                lblProgressCollapsed.Text = "Cliente actualizado";
                lblProgressCollapsed.ForeColor = Color.WhiteSmoke;
                lblProgressCollapsed.BringToFront();
            }

            pnlProgress.ResumeLayout();
            UpdateProgressActionVisibility();
            pnlProgress.Invalidate();
            pnlProgress.BringToFront();
        }

        /// <summary>
        /// The orange outline is drawn only in the collapsed state. In the expanded state the panel
        /// has no border of its own.
        /// </summary>
        private void ProgressPanel_Paint(object sender, PaintEventArgs e)
        {
            if (!_progressExpanded)
            {
                using (Pen pen = new Pen(Color.FromArgb(210, 65, 20), 1f))
                {
                    Rectangle rect = new Rectangle(0, 0, pnlProgress.Width - 1, pnlProgress.Height - 1);
                    e.Graphics.DrawRectangle(pen, rect);
                }
            }
        }

        private void UpdateProgressActionVisibility()
        {
            if (btnUpdate == null || lblUpdateStatus == null)
                return;

            // Example: after a failed check, _hasPendingUpdate is false, so canPress is false and
            // the box shows the "SIN CONEXION" label instead of a button. After a check that finds
            // packages, it shows the pressable "ACTUALIZAR" button.
            bool canPress = _rootOk && _hasPendingUpdate && !_checking && !_updating;

            btnUpdate.Enabled = canPress;
            btnUpdate.Visible = _progressExpanded && canPress;

            lblUpdateStatus.Visible = _progressExpanded && !canPress;
            lblUpdateStatus.ForeColor = Color.WhiteSmoke;
            lblUpdateStatus.BringToFront();
        }

        private Label CreateLabel(string text, int x, int y, int w, int h, Color color, bool bold)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y);
            l.Size = new Size(w, h);
            l.BackColor = Color.Transparent;
            l.ForeColor = color;
            l.Font = new Font("Georgia", 8, bold ? FontStyle.Bold : FontStyle.Regular);
            return l;
        }

        /// <summary>
        /// Check boxes get the same semi-transparent black as the panels, so they blend in over the
        /// background image.
        /// </summary>
        private CheckBox CreateCheckBox(string text, int x, int y, int w, int h)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Location = new Point(x, y);
            c.Size = new Size(w, h);
            c.BackColor = Color.FromArgb(155, 0, 0, 0);
            c.ForeColor = Color.WhiteSmoke;
            c.Font = new Font("Georgia", 7.5f, FontStyle.Regular);
            c.FlatStyle = FlatStyle.Standard;
            c.CheckAlign = ContentAlignment.MiddleLeft;
            c.TextAlign = ContentAlignment.MiddleLeft;
            c.ThreeState = false;
            c.AutoCheck = true;
            c.Enabled = true;
            c.TabStop = true;
            c.Cursor = Cursors.Hand;
            return c;
        }

        private Button CreateMenuButton(string text, int x, int y, int w, int h)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(210, 65, 20);
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(120, 120, 20, 0);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(170, 180, 40, 0);
            b.BackColor = Color.FromArgb(135, 15, 5, 0);
            b.ForeColor = Color.WhiteSmoke;
            b.Font = new Font("Georgia", 9, FontStyle.Regular);
            return b;
        }

        private void SetupDragEvents()
        {
            // Only the form background and the logo start a drag. A press on any other control is
            // handled by that control.
            this.MouseDown += Drag_MouseDown;
            if (picLogo != null)
                picLogo.MouseDown += Drag_MouseDown;
        }

        private void Drag_MouseDown(object sender, MouseEventArgs e)
        {
            // Only presses in the top 72 pixels of the client area act as a title bar. The
            // position is taken from Cursor.Position instead of e.Location because the sender may
            // be the logo, whose event coordinates are relative to itself.
            if (e.Button == MouseButtons.Left && this.PointToClient(Cursor.Position).Y <= 72)
            {
                // user32.dll no existe fuera de Windows (Mono): sin arrastre, pero sin cerrar el launcher.
                try
                {
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
                }
                catch { }
            }
        }

        private void ToggleLog()
        {
            _logVisible = !_logVisible;
            pnlLog.Visible = _logVisible;
            if (_logVisible)
                pnlLog.BringToFront();
        }

        /// <summary>
        /// The finally block clears _loadingSettings even if filling a control throws, so later
        /// edits are still saved. An unknown language falls back to "SPN", and a null user name
        /// becomes an empty box.
        /// </summary>
        private void LoadClientSettingsToUi()
        {
            _loadingSettings = true;
            try
            {
                if (cboResolution.Items.Contains(_config.Resolution))
                    cboResolution.SelectedItem = _config.Resolution;
                else
                    cboResolution.SelectedIndex = 1;

                if (cboLanguage.Items.Contains(_config.Language))
                    cboLanguage.SelectedItem = _config.Language;
                else
                    cboLanguage.SelectedItem = "SPN";

                chkWindowMode.Checked = _config.WindowMode;
                chkMusic.Checked = _config.Music;
                chkSound.Checked = _config.Sound;
                txtUser.Text = _config.DefaultUser ?? "";

                chkWindowMode.BringToFront();
                chkMusic.BringToFront();
                chkSound.BringToFront();
                cboResolution.BringToFront();
                cboLanguage.BringToFront();
                txtUser.BringToFront();
            }
            finally
            {
                _loadingSettings = false;
            }
        }

        /// <summary>
        /// The root is valid only when the main exe is in the launcher's folder and, if
        /// RequireDataFolder is set, a Data folder is next to it. Startup calls this with a message
        /// box; RunUpdateAsync repeats the check silently before touching files.
        /// </summary>
        private bool ValidateClientRoot(bool showMessage)
        {
            if (!File.Exists(Path.Combine(_rootPath, _config.MainExe)))
            {
                string msg = "El launcher debe estar en la misma carpeta que " + _config.MainExe + ".";
                Log(msg);
                if (showMessage)
                    MessageBox.Show(msg, "Ubicacion incorrecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (_config.RequireDataFolder && !Directory.Exists(Path.Combine(_rootPath, "Data")))
            {
                string msg = "No se encontro la carpeta Data junto al launcher. Por seguridad no se actualizara esta ubicacion.";
                Log(msg);
                if (showMessage)
                    MessageBox.Show(msg, "Raiz del cliente no validada", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each of the five asset names, a missing file in Launcher/Assets is first copied from
        /// the package's root Assets folder. If it is still missing, it is downloaded from the host
        /// on a worker thread. A failed download is logged and the loop moves on; the outer catch
        /// covers only directory creation and copy errors.
        /// </summary>
        private async Task RecoverLauncherFilesAsync()
        {
            try
            {
                if (!Directory.Exists(_config.LauncherPath))
                    Directory.CreateDirectory(_config.LauncherPath);

                if (!Directory.Exists(_config.AssetsPath))
                    Directory.CreateDirectory(_config.AssetsPath);

                string[] assets = new string[] { "launcher_background.png", "jugar.png", "logo.png", "logo.ico", "favicon.ico" };
                foreach (string asset in assets)
                {
                    string local = Path.Combine(_config.AssetsPath, asset);
                    if (!File.Exists(local))
                    {
                        // Inicializacion desde carpeta Assets del paquete.
                        string initial = Path.Combine(_rootPath, "Assets", asset);
                        if (File.Exists(initial))
                        {
                            File.Copy(initial, local, true);
                            Log("Archivo de launcher restaurado desde Assets local: " + asset);
                        }
                    }

                    if (!File.Exists(local))
                    {
                        try
                        {
                            await Task.Factory.StartNew(delegate ()
                            {
                                DownloadFile(_config.AssetUrl(asset), local);
                            });
                            Log("Archivo de launcher recuperado desde hosting: " + asset);
                        }
                        catch
                        {
                            Log("No se pudo recuperar archivo de launcher: " + asset);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("No se pudo verificar carpeta Launcher: " + ex.Message);
            }
        }
        /// <summary>
        /// Example: if LoadPendingPackages returns packages for versions 4 and 5 and only 4 is
        /// Required, then _remoteInfo is the version 5 entry and _forceUpdate is true, so Play will
        /// install both packages before launching.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool userRequested)
        {
            // When the root is invalid, this returns before touching any state, so the buttons
            // keep the disabled state set during Load.
            if (_checking || _updating || !_rootOk)
                return;

            _checking = true;
            StopBlink();
            SetButtons(false);
            SetButtonText("REVISANDO");
            SetProgressPanelExpanded(true);
            SetProgress(5, "Revisando actualizacion...");

            try
            {
                string temp = Path.Combine(_config.LauncherPath, "_UpdateDownload");
                if (!Directory.Exists(temp))
                    Directory.CreateDirectory(temp);

                string latestPath = Path.Combine(temp, "latest.ini");

                Log("Descargando latest.ini desde: " + _config.LatestUrl());
                Log("Destino latest.ini: " + latestPath);

                await Task.Factory.StartNew(delegate ()
                {
                    DownloadFile(_config.LatestUrl(), latestPath);
                });

                Log("latest.ini descargado correctamente. Bytes: " + new FileInfo(latestPath).Length);

                // The package list is built against the current local version, so after a partial
                // update only the packages not yet saved are listed.
                _pendingPackages = RemoteUpdateInfo.LoadPendingPackages(latestPath, _config.LocalVersion);
                _hasPendingUpdate = _pendingPackages.Count > 0;
                _remoteInfo = _hasPendingUpdate ? _pendingPackages[_pendingPackages.Count - 1] : null;
                _forceUpdate = false;
                foreach (RemoteUpdateInfo item in _pendingPackages)
                {
                    if (item.Required)
                        _forceUpdate = true;
                    Log("Pending Package: Version=" + item.Version + ", Type=" + item.Type + ", File=" + item.File + ", Required=" + (item.Required ? "1" : "0"));
                }

                if (_remoteInfo != null)
                {
                    Log("Remote Version: " + _remoteInfo.Version);
                    Log("Remote File: " + _remoteInfo.File);
                    Log("Remote Sha256: " + _remoteInfo.Sha256);
                    Log("Remote Type: " + _remoteInfo.Type);
                    Log("Remote Required/ForceUpdate: " + (_forceUpdate ? "1" : "0"));
                }

                if (_hasPendingUpdate)
                {
                    SetProgressPanelExpanded(true);
                    SetProgress(15, _forceUpdate ? "Actualizacion obligatoria pendiente: " + _remoteInfo.Version : "Actualizacion disponible: " + _remoteInfo.Version);
                    SetButtonText("ACTUALIZAR");
                    StartBlink();
                    Log("Actualizacion pendiente. Local: " + _config.LocalVersion + " Remota: " + _remoteInfo.Version + " Paquetes pendientes: " + _pendingPackages.Count + " Obligatoria: " + (_forceUpdate ? "SI" : "NO"));
                }
                else
                {
                    SetProgress(100, "Cliente actualizado.");
                    SetButtonText("LISTO");
                    SetProgressPanelExpanded(false);
                    Log("Cliente actualizado. Version: " + _config.LocalVersion);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including network or parse errors, clears all pending state. This
                // leaves Play usable without an update, which the status text tells the user.
                _remoteInfo = null;
                if (_pendingPackages != null)
                    _pendingPackages.Clear();
                _hasPendingUpdate = false;
                _forceUpdate = false;
                SetProgressPanelExpanded(true);
                SetProgress(0, "No se pudo revisar update. Puedes jugar.");
                SetButtonText("SIN CONEXION");
                Log("No se pudo revisar actualizacion: " + ex.Message);
                LogException(ex);
            }
            finally
            {
                // Runs on every path, so a failed check never leaves _checking set or the buttons
                // disabled.
                _checking = false;
                SetButtons(true);
            }
        }

        /// <summary>
        /// When the last check found nothing or failed, the button first checks again. The update
        /// runs only if that check yields pending packages.
        /// </summary>
        private async void btnUpdate_Click(object sender, EventArgs e)
        {
            if (_updating)
                return;

            if (_remoteInfo == null || !_hasPendingUpdate)
                await CheckForUpdatesAsync(true);

            if (_remoteInfo != null && _hasPendingUpdate)
                await RunUpdateAsync();
        }

        /// <summary>
        /// Play needs a user name, then saves the settings and writes the client config. A forced
        /// update must succeed before the game starts; an optional one only shows a note and the
        /// game starts anyway.
        /// </summary>
        private async void btnPlay_Click(object sender, EventArgs e)
        {
            if (_updating)
                return;

            if (!EnsureUserNameBeforePlay())
                return;

            SaveSettingsFromUi();
            ApplyClientConfig();

            if (_hasPendingUpdate && _forceUpdate)
            {
                SetProgress(15, "Update obligatorio. Actualizando antes de jugar...");
                bool ok = await RunUpdateAsync();
                if (!ok)
                    return;
            }
            else if (_hasPendingUpdate && !_forceUpdate)
            {
                SetProgress(progressTotal.Value, "Update disponible. Puedes actualizar manualmente.");
            }

            StartGame();
        }

        /// <summary>
        /// Runs the whole update on a thread-pool task. All control changes inside go through
        /// helpers that use InvokeIfRequired. The result is true after a completed update or a
        /// launcher hand-off, and false after any exception.
        /// </summary>
        private Task<bool> RunUpdateAsync()
        {
            // Se marca en el hilo de UI, antes de que arranque la tarea, para que un segundo clic no inicie otra.
            _updating = true;
            return Task<bool>.Factory.StartNew(delegate ()
            {
                try
                {
                    StopBlink();
                    SetButtons(false);
                    SetButtonText("DESCARGANDO");
                    SetProgressPanelExpanded(true);

                    if (!ValidateClientRoot(false))
                        throw new Exception("Ubicacion del launcher no valida.");

                    // Prefers the full pending list and falls back to the single _remoteInfo. With
                    // neither, the update fails before any download.
                    if (_remoteInfo == null && (_pendingPackages == null || _pendingPackages.Count == 0))
                        throw new Exception("No existe informacion remota de actualizacion.");

                    List<RemoteUpdateInfo> packages = new List<RemoteUpdateInfo>();
                    if (_pendingPackages != null && _pendingPackages.Count > 0)
                        packages.AddRange(_pendingPackages);
                    else if (_remoteInfo != null)
                        packages.Add(_remoteInfo);

                    bool hasGamePackage = false;
                    foreach (RemoteUpdateInfo item in packages)
                    {
                        if (item.IsGamePackage)
                        {
                            hasGamePackage = true;
                            break;
                        }
                    }

                    // The game must be closed only when some package is a game package;
                    // launcher-only updates go ahead while the game runs.
                    if (hasGamePackage && IsGameRunning())
                        throw new Exception("Cierra " + _config.MainExe + " antes de actualizar archivos del juego.");

                    // Aplica idioma/resolucion/opciones del cliente ANTES de actualizar/jugar.
                    SaveSettingsFromUi();
                    ApplyClientConfig();

                    string downloadDir = Path.Combine(_config.LauncherPath, "_UpdateDownload");
                    if (!Directory.Exists(downloadDir))
                        Directory.CreateDirectory(downloadDir);

                    int packageIndex = 0;
                    foreach (RemoteUpdateInfo info in packages)
                    {
                        packageIndex++;
                        string zipPath = Path.Combine(downloadDir, info.File);
                        // info.File comes from latest.ini, so its resolved path must stay inside
                        // the download folder. Example: with the folder
                        // ...\Launcher\_UpdateDownload, a name of "..\x.zip" resolves to
                        // ...\Launcher\x.zip, fails the prefix test and aborts the update.
                        if (!IsPathInsideFolder(downloadDir, zipPath))
                            throw new Exception("Nombre de paquete no valido en latest.ini: " + info.File);

                        // Each package restarts the bar at 10 with a counter prefix such as "(2/3)
                        // file.zip". The applier's Progress events move the bar after that.
                        SetProgress(10, "(" + packageIndex + "/" + packages.Count + ") " + info.File);
                        Log("Iniciando paquete " + packageIndex + "/" + packages.Count + ": Version=" + info.Version + ", Type=" + info.Type + ", File=" + info.File);
                        Log("Update ZIP URL: " + _config.UpdateZipUrl(info.File));
                        Log("Update ZIP destino: " + zipPath);

                        DownloadFile(_config.UpdateZipUrl(info.File), zipPath);

                        Log("ZIP descargado correctamente. Bytes: " + new FileInfo(zipPath).Length);

                        SetButtonText("VALIDANDO");
                        string localZipSha = HashHelper.Sha256File(zipPath);
                        Log("SHA256 esperado latest.ini: " + info.Sha256);
                        Log("SHA256 descargado local: " + localZipSha);

                        // The hashes are compared without regard to case, and the expected value
                        // is trimmed. A mismatch throws before anything is extracted, and the
                        // finally block then deletes the download folder with the bad ZIP.
                        if (!localZipSha.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                            throw new Exception("SHA256 incorrecto. El ZIP descargado no coincide con latest.ini. Archivo: " + info.File);

                        // A launcher package ends the run here. It stages the helper, closes the
                        // form and returns true, so later packages in the list are not processed
                        // and no local version is saved on this path.
                        if (info.IsLauncherPackage)
                        {
                            SetButtonText("LAUNCHER");
                            Log("Paquete Type=Launcher detectado. Preparando autoactualizacion con LauncherUpdater.exe.");

                            LauncherSelfUpdate launcherUpdate = new LauncherSelfUpdate(_rootPath, _config);
                            launcherUpdate.Log += Log;
                            launcherUpdate.StageAndLaunchHelper(zipPath, info);

                            SetProgress(100, "Launcher actualizado. Reiniciando...");
                            Log("Self-update preparado. Cerrando launcher para que LauncherUpdater.exe reemplace archivos y reabra la aplicacion.");

                            // Close must run on the UI thread, so it is marshalled there. If Close
                            // throws, Application.Exit is used instead.
                            InvokeIfRequired(delegate ()
                            {
                                try { this.Close(); }
                                catch { Application.Exit(); }
                            });

                            return true;
                        }

                        SetButtonText("APLICANDO");

                        UpdatePackageApplier applier = new UpdatePackageApplier(_rootPath, _config);
                        applier.Log += Log;
                        applier.Progress += delegate (int percent, string file)
                        {
                            SetProgress(percent, "(" + packageIndex + "/" + packages.Count + ") " + file);
                        };

                        Log("Aplicando paquete ZIP como Type=Game...");
                        applier.Apply(zipPath);
                        Log("Paquete ZIP aplicado sin errores.");

                        // The version is saved after each package, so if a later package fails,
                        // the next check starts after the last one that was applied.
                        _config.SaveLocalVersion(info.Version);
                        RefreshLocalVersionLabel();
                    }

                    // Saves the last package's version once more after the loop; for a list of
                    // game packages this equals the value already saved in the last iteration.
                    if (packages.Count > 0)
                        _config.SaveLocalVersion(packages[packages.Count - 1].Version);
                    RefreshLocalVersionLabel();
                    _hasPendingUpdate = false;
                    _forceUpdate = false;
                    if (_pendingPackages != null)
                        _pendingPackages.Clear();
                    _remoteInfo = null;
                    SetProgress(100, "Actualizacion completada.");
                    SetButtonText("LISTO");
                    SetProgressPanelExpanded(false);
                    Log("Actualizacion completada correctamente.");
                    return true;
                }
                catch (Exception ex)
                {
                    Log("ERROR: " + ex.Message);
                    LogException(ex);
                    SetProgressPanelExpanded(true);
                    // Keeps the bar where it stopped and shows the error text in the box, which is
                    // forced open.
                    SetProgress(progressTotal.Value, "Error: " + ex.Message);
                    SetButtonText("ERROR");
                    return false;
                }
                finally
                {
                    // Runs on success, on failure and on the launcher hand-off return, so the work
                    // folders are always removed and _updating is always cleared.
                    CleanUpdateWorkFolders();
                    _updating = false;
                    SetButtons(true);
                }
            });
        }

        /// <summary>
        /// Removes _UpdateTemp and _UpdateDownload under the launcher folder. It runs twice at
        /// startup and after every update attempt.
        /// </summary>
        private void CleanUpdateWorkFolders()
        {
            try
            {
                Log("Limpiando carpetas temporales de update.");

                // _UpdateTemp queda dentro de Launcher por compatibilidad,
                // pero siempre se limpia despues de una actualizacion validada/fallida.
                SafeDeleteDirectory(Path.Combine(_config.LauncherPath, "_UpdateTemp"));
                SafeDeleteDirectory(Path.Combine(_config.LauncherPath, "_UpdateDownload"));
            }
            catch (Exception ex)
            {
                Log("No se pudo limpiar temporales: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes only paths strictly below LauncherPath. The trailing separator is added so the
        /// prefix test rejects both LauncherPath itself and a sibling such as "LauncherX".
        /// Attributes are reset first because Directory.Delete fails on read-only files, and every
        /// error is swallowed.
        /// </summary>
        private void SafeDeleteDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                    return;

                string root = Path.GetFullPath(_config.LauncherPath);
                string target = Path.GetFullPath(path);

                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;

                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return;

                foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);

                Directory.Delete(target, true);
            }
            catch { }
        }

        /// <summary>
        /// Uses the same prefix test as SafeDeleteDirectory. Both paths are made absolute first, so
        /// any ".." parts are resolved before the comparison.
        /// </summary>
        private bool IsPathInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            string target = Path.GetFullPath(path);
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// WebClient.DownloadFile blocks the calling thread until the file is written, so callers
        /// run this inside tasks. It creates the destination folder, overwrites an existing file,
        /// and lets any exception reach the caller.
        /// </summary>
        private void DownloadFile(string url, string destination)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "TalbeDor/1.0");
                Log("HTTP GET: " + url);

                string folder = Path.GetDirectoryName(destination);
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                wc.DownloadFile(url, destination);
                Log("Descarga OK: " + destination);
            }
        }

        /// <summary>
        /// RunUpdateAsync calls this from a worker thread, so the controls are read on the UI
        /// thread. The flag is checked again inside the delegate because it may have changed before
        /// the delegate runs. Each call saves the whole config.
        /// </summary>
        private void SaveSettingsFromUi()
        {
            if (_loadingSettings || _config == null)
                return;

            InvokeIfRequired(delegate ()
            {
                if (_loadingSettings || _config == null)
                    return;

                if (cboResolution.SelectedItem != null)
                    _config.Resolution = Convert.ToString(cboResolution.SelectedItem);
                if (cboLanguage.SelectedItem != null)
                    _config.Language = Convert.ToString(cboLanguage.SelectedItem).ToUpperInvariant();

                _config.Music = chkMusic.Checked;
                _config.Sound = chkSound.Checked;
                _config.WindowMode = chkWindowMode.Checked;
                _config.DefaultUser = txtUser.Text.Trim();
                _config.Save();

                Log("Configuracion launcher guardada: Resolution=" + _config.Resolution + ", Language=" + _config.Language + ", WindowMode=" + (_config.WindowMode ? "1" : "0") + ", Music=" + (_config.Music ? "1" : "0") + ", Sound=" + (_config.Sound ? "1" : "0") + ", User=" + _config.DefaultUser);
            });
        }

        /// <summary>
        /// Writes the saved settings into the client's own configuration through MuClientConfig. A
        /// failure is only logged, so it never blocks the update or the game start.
        /// </summary>
        private void ApplyClientConfig()
        {
            try
            {
                MuClientConfig cfg = new MuClientConfig();
                cfg.Log = Log;
                cfg.Save(_rootPath, _config.MainExe, _config.Resolution, _config.Language, _config.Music, _config.Sound, _config.WindowMode, _config.DefaultUser);
                Log("Configuracion del cliente aplicada en Regedit.");
            }
            catch (Exception ex)
            {
                Log("No se pudo escribir configuracion del cliente: " + ex.Message);
            }
        }

        /// <summary>
        /// A name is accepted when it is not blank and is not the placeholder "NombreUsuario" in
        /// any case. Otherwise a modal dialog asks for one; the using blocks dispose the dialog and
        /// its controls afterward.
        /// </summary>
        private bool EnsureUserNameBeforePlay()
        {
            string user = txtUser.Text.Trim();
            if (!string.IsNullOrWhiteSpace(user) && !string.Equals(user, "NombreUsuario", StringComparison.OrdinalIgnoreCase))
                return true;

            using (Form f = new Form())
            using (Label lbl = new Label())
            using (TextBox txt = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                f.Text = "Usuario";
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(360, 130);
                f.BackColor = Color.FromArgb(25, 25, 25);
                f.ForeColor = Color.WhiteSmoke;
                f.ShowInTaskbar = false;

                lbl.Text = "Ingresa tu nombre de usuario antes de jugar:";
                lbl.Location = new Point(15, 15);
                lbl.Size = new Size(330, 20);
                lbl.ForeColor = Color.WhiteSmoke;

                txt.Location = new Point(18, 45);
                txt.Size = new Size(320, 22);
                txt.BackColor = Color.FromArgb(10, 10, 10);
                txt.ForeColor = Color.White;
                txt.BorderStyle = BorderStyle.FixedSingle;

                ok.Text = "Aceptar";
                ok.Location = new Point(175, 88);
                ok.Size = new Size(78, 27);
                ok.DialogResult = DialogResult.OK;

                cancel.Text = "Cancelar";
                cancel.Location = new Point(260, 88);
                cancel.Size = new Size(78, 27);
                cancel.DialogResult = DialogResult.Cancel;

                f.Controls.Add(lbl);
                f.Controls.Add(txt);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                DialogResult result = f.ShowDialog(this);
                string value = txt.Text.Trim();

                // Cancel, closing the dialog, or a value that is only spaces (trimmed to empty)
                // all reject the start and return focus to the user box.
                if (result != DialogResult.OK || string.IsNullOrWhiteSpace(value))
                {
                    SetProgress(progressTotal.Value, "Debes ingresar usuario antes de jugar.");
                    txtUser.Focus();
                    return false;
                }

                txtUser.Text = value;
                SaveSettingsFromUi();
                return true;
            }
        }

        /// <summary>
        /// Shows "0" when the config is missing or LocalVersion is blank, and otherwise shows the
        /// trimmed version.
        /// </summary>
        private void RefreshLocalVersionLabel()
        {
            InvokeIfRequired(delegate ()
            {
                string current = "0";
                if (_config != null && !string.IsNullOrWhiteSpace(_config.LocalVersion))
                    current = _config.LocalVersion.Trim();
                lblVersion.Text = "Version local: " + current;
            });
        }

        /// <summary>
        /// Processes are first found by file name, then matched by full executable path, so a
        /// same-named exe from another folder does not count. A process whose MainModule cannot be
        /// read is skipped, each Process is disposed, and any outer failure reports false.
        /// </summary>
        private bool IsGameRunning()
        {
            try
            {
                string exe = Path.GetFullPath(Path.Combine(_rootPath, _config.MainExe));
                string name = Path.GetFileNameWithoutExtension(_config.MainExe);
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        string path = Path.GetFullPath(p.MainModule.FileName);
                        if (string.Equals(path, exe, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            return false;
        }

        private void StartGame()
        {
            try
            {
                string exe = Path.Combine(_rootPath, _config.MainExe);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                // The working directory is set to the client root so the game finds its files by
                // relative path. The launcher then minimizes.
                psi.WorkingDirectory = _rootPath;
                Process.Start(psi);
                SetProgress(progressTotal.Value, "Juego iniciado: " + _config.MainExe);
                this.WindowState = FormWindowState.Minimized;
            }
            catch (Exception ex)
            {
                SetProgress(progressTotal.Value, "No se pudo iniciar main.exe.");
                Log("No se pudo iniciar juego: " + ex.Message);
            }
        }
        private void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = url;
                // With UseShellExecute set, the URL is opened by the system's default handler
                // rather than run as a program.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Clamps the percent to the 0 to 100 range set in BuildProgressPanel; for example, 120
        /// becomes 100 and -5 becomes 0.
        /// </summary>
        private void SetProgress(int percent, string file)
        {
            InvokeIfRequired(delegate ()
            {
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;
                progressTotal.Value = percent;
                lblFile.Text = file;
            });
        }

        /// <summary>
        /// Writes the same status text to the update button, the status label and the collapsed
        /// line. The only difference is that "LISTO" appears in the collapsed line as "Cliente
        /// actualizado".
        /// </summary>
        private void SetButtonText(string text)
        {
            InvokeIfRequired(delegate ()
            {
                if (btnUpdate != null)
                {
                    btnUpdate.Text = text;
                    btnUpdate.ForeColor = Color.WhiteSmoke;
                }

                if (lblUpdateStatus != null)
                {
                    lblUpdateStatus.Text = text;
                    lblUpdateStatus.ForeColor = Color.WhiteSmoke;
                }

                if (lblProgressCollapsed != null)
                {
                    lblProgressCollapsed.Text = text.Equals("LISTO", StringComparison.OrdinalIgnoreCase) ? "Cliente actualizado" : text;
                    lblProgressCollapsed.ForeColor = Color.WhiteSmoke;
                }

                UpdateProgressActionVisibility();
            });
        }

        private void SetButtons(bool enabled)
        {
            InvokeIfRequired(delegate ()
            {
                // Play needs both the enabled request and a valid root, while the link buttons
                // follow the request alone.
                bool allow = enabled && _rootOk;
                btnPlay.Enabled = allow;
                btnWeb.Enabled = enabled;
                btnDiscord.Enabled = enabled;
                btnRanking.Enabled = enabled;
                btnShop.Enabled = enabled;
                UpdateProgressActionVisibility();
            });
        }

        private void StartBlink()
        {
            InvokeIfRequired(delegate ()
            {
                // Resets the phase so the first tick turns the highlight on. Starting a timer that
                // is already running is skipped.
                _blinkOn = false;
                if (blinkTimer != null && !blinkTimer.Enabled)
                    blinkTimer.Start();
            });
        }

        private void StopBlink()
        {
            InvokeIfRequired(delegate ()
            {
                if (blinkTimer != null) blinkTimer.Stop();
                if (btnUpdate != null)
                {
                    btnUpdate.BackColor = Color.FromArgb(135, 15, 5, 0);
                    btnUpdate.ForeColor = Color.WhiteSmoke;
                }
                UpdateProgressActionVisibility();
            });
        }

        private void CreateLauncherMutexes()
        {
            CreateSingleLauncherMutex("CyviTix26", "local", ref _launcherMutexLocal, ref _launcherMutexLocalCreated);
        }

        /// <summary>
        /// Creates the named mutex with initial ownership. A false CreatedNew means another process
        /// already holds that name; this is only logged and startup continues. A second call is a
        /// no-op once the field is set.
        /// </summary>
        private void CreateSingleLauncherMutex(string mutexName, string label, ref Mutex mutexRef, ref bool createdNewRef)
        {
            try
            {
                if (mutexRef != null)
                    return;

                mutexRef = new Mutex(true, mutexName, out createdNewRef);
                Log("Mutex " + label + " creado: " + mutexName + " | CreatedNew=" + createdNewRef);
            }
            catch (Exception ex)
            {
                Log("ERROR creando mutex " + label + " (" + mutexName + "): " + ex.Message);
            }
        }

        private void ReleaseLauncherMutexes()
        {
            ReleaseSingleLauncherMutex("local", ref _launcherMutexLocal, ref _launcherMutexLocalCreated);
        }

        /// <summary>
        /// ReleaseMutex is called only when this process created the mutex and so owns it; the
        /// handle is disposed either way. The finally block clears both fields even if the release
        /// throws.
        /// </summary>
        private void ReleaseSingleLauncherMutex(string label, ref Mutex mutexRef, ref bool createdNewRef)
        {
            try
            {
                if (mutexRef == null)
                    return;

                if (createdNewRef)
                    mutexRef.ReleaseMutex();

                mutexRef.Dispose();
                Log("Mutex " + label + " liberado.");
            }
            catch (Exception ex)
            {
                Log("ERROR liberando mutex " + label + ": " + ex.Message);
            }
            finally
            {
                mutexRef = null;
                createdNewRef = false;
            }
        }

        /// <summary>
        /// Releases the mutex on every close, including the close that follows a launcher
        /// self-update hand-off.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ReleaseLauncherMutexes();
            base.OnFormClosed(e);
        }

        private void LogSessionHeader()
        {
            try
            {
                string path = GetLogFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(path, Environment.NewLine + "========== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Launcher iniciado ==========" + Environment.NewLine);
            }
            catch { }
        }

        private void LogException(Exception ex)
        {
            if (ex == null)
                return;
            Log("EXCEPTION TYPE: " + ex.GetType().FullName);
            Log("EXCEPTION DETAIL: " + ex.ToString());
        }

        /// <summary>
        /// Falls back to root\Launcher when there is no config or its LauncherPath is blank, so
        /// logging still has a target.
        /// </summary>
        private string GetLogFilePath()
        {
            return Path.Combine(_config != null && !string.IsNullOrWhiteSpace(_config.LauncherPath) ? _config.LauncherPath : Path.Combine(_rootPath, "Launcher"), "launcher.log");
        }

        /// <summary>
        /// Each message goes to the log file and then to the on-screen log. A file error is
        /// ignored, so the on-screen line is still added.
        /// </summary>
        private void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message;
            try
            {
                string path = GetLogFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.AppendAllText(path, line + Environment.NewLine);

                FileInfo fi = new FileInfo(path);
                // After the append, a file over 1 MiB (1048576 bytes) is renamed to
                // launcher_old.log, replacing the previous one. A new file starts with a note, so
                // at most two log files exist.
                if (fi.Exists && fi.Length > 1048576L)
                {
                    string old = Path.Combine(fi.DirectoryName, "launcher_old.log");
                    if (File.Exists(old))
                        File.Delete(old);
                    File.Move(path, old);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - Log rotado. Ver launcher_old.log" + Environment.NewLine);
                }
            }
            catch { }

            InvokeIfRequired(delegate ()
            {
                // txtLog is null until BuildLogPanel runs, so messages logged before then reach
                // only the file.
                if (txtLog != null)
                    txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + " - " + message + Environment.NewLine);
            });
        }

        /// <summary>
        /// Control.Invoke is synchronous, so a worker thread that calls this waits until the UI
        /// thread has run the action.
        /// </summary>
        private void InvokeIfRequired(Action action)
        {
            if (this.InvokeRequired)
                this.Invoke(action);
            else
                action();
        }

        /// <summary>
        /// Downloads security_policy.ini next to the launcher assets and reads three lists from its
        /// [Security] section. Each host list is merged into the matching local list; entries are
        /// only added, never removed. The config is saved only if something was added, and any
        /// failure keeps the local values.
        /// </summary>
        private void NormalizeSecurityConfigFromHost()
        {
            bool changed = false;
            try
            {
                string securityUrl = CombineUrlLocal(_config.LauncherAssetsUrl, "security_policy.ini");
                string tempDir = Path.Combine(_config.LauncherPath, "_UpdateDownload");
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);
                string tempFile = Path.Combine(tempDir, "security_policy.ini");

                Log("Descargando security_policy.ini desde: " + securityUrl);
                DownloadFile(securityUrl, tempFile);

                string hostAllowedTopLevel = ReadIniValueLocal(tempFile, "Security", "AllowedTopLevel", "");
                string hostAllowedRootFiles = ReadIniValueLocal(tempFile, "Security", "AllowedRootFiles", "");
                string hostProtectedPaths = ReadIniValueLocal(tempFile, "Security", "ProtectedPaths", "");

                // The non-short-circuit | makes all three merges run even after the first one
                // reports a change.
                changed = changed | MergeCsvValues(ref _config.AllowedTopLevel, hostAllowedTopLevel);
                changed = changed | MergeCsvValues(ref _config.AllowedRootFiles, hostAllowedRootFiles);
                changed = changed | MergeCsvValues(ref _config.ProtectedPaths, hostProtectedPaths);

                if (changed)
                {
                    _config.Save();
                    Log("launcher_config.ini normalizado desde host.");
                    Log("AllowedTopLevel: " + _config.AllowedTopLevel);
                    Log("AllowedRootFiles: " + _config.AllowedRootFiles);
                    Log("ProtectedPaths: " + _config.ProtectedPaths);
                }
                else
                    Log("launcher_config.ini ya estaba normalizado.");
            }
            catch (Exception ex)
            {
                Log("No se pudo normalizar seguridad desde host. Se mantiene configuracion local. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: "base/dir" and "x.ini" give "base/dir/x.ini", and "base/dir/" gives the same
        /// result. A blank base returns the file name alone.
        /// </summary>
        private string CombineUrlLocal(string baseUrl, string fileName)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return fileName;
            baseUrl = baseUrl.Trim();
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            return baseUrl + fileName;
        }

        /// <summary>
        /// Reads a value from a simple INI file. Lines are trimmed; blank lines and lines starting
        /// with ';' or '#' are skipped, and a [name] line sets the current section. Within the
        /// wanted section, the first key that matches without regard to case wins. Example:
        /// "AllowedTopLevel = Data, Music" yields "Data, Music".
        /// </summary>
        private string ReadIniValueLocal(string iniPath, string section, string key, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(iniPath) || !File.Exists(iniPath)) return defaultValue;
            string current = "";
            string[] lines = File.ReadAllLines(iniPath);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = (lines[i] ?? "").Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) continue;
                int pos = line.IndexOf('=');
                // A line without '=' or with '=' as its first character has no key and is ignored.
                if (pos <= 0) continue;
                string iniKey = line.Substring(0, pos).Trim();
                string value = line.Substring(pos + 1).Trim();
                if (string.Equals(iniKey, key, StringComparison.OrdinalIgnoreCase))
                    return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Builds the set of local entries, trimmed and de-duplicated without regard to case, then
        /// appends host entries not already present. The local string is rewritten only when
        /// something was added. Example: local "Data, music" and host "Music,Sound" become
        /// "Data,music,Sound" and return true.
        /// </summary>
        private bool MergeCsvValues(ref string localCsv, string hostCsv)
        {
            if (string.IsNullOrWhiteSpace(hostCsv)) return false;
            List<string> values = new List<string>();
            bool changed = false;

            if (!string.IsNullOrWhiteSpace(localCsv))
            {
                string[] oldValues = localCsv.Split(new char[] { ',' });
                for (int i = 0; i < oldValues.Length; i++)
                {
                    string v = (oldValues[i] ?? "").Trim();
                    if (v.Length > 0 && !ContainsIgnoreCase(values, v)) values.Add(v);
                }
            }

            string[] hostValues = hostCsv.Split(new char[] { ',' });
            for (int i = 0; i < hostValues.Length; i++)
            {
                string v = (hostValues[i] ?? "").Trim();
                if (v.Length == 0) continue;
                if (!ContainsIgnoreCase(values, v))
                {
                    values.Add(v);
                    changed = true;
                }
            }

            if (changed)
                localCsv = string.Join(",", values.ToArray());

            return changed;
        }

        /// <summary>
        /// A linear scan with case-insensitive comparison; the lists it checks are short
        /// comma-separated settings.
        /// </summary>
        private bool ContainsIgnoreCase(List<string> values, string value)
        {
            foreach (string v in values)
                if (string.Equals(v, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
