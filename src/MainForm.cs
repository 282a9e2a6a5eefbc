/*
 * Runs the whole launcher from one borderless window. It fetches server info off the UI thread and
 * may replace its own executable. It then scans the install folder against a manifest and offers
 * folder choice, install, update or play through one main button whose meaning follows the Mode
 * field. Background work runs in Task.Run or the thread pool and reports back to the UI through
 * BeginInvoke, while a 40 ms timer animates the button pulse and polls the sync progress. Starting
 * the game writes realm settings, starts a proxy, applies control settings and hides the window. A
 * guard task then watches the game and scrubs and restores the launcher when it exits.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Reflection;

namespace LanroLio {
	// Animated borderless launcher: a backdrop with readability veils, a glass news card, a glowing
	// play button and a shimmering progress bar.
	class MainForm : Form {
		/// <summary>
		/// WM_NCLBUTTONDOWN with HTCAPTION tells Windows the left button went down on the caption,
		/// which lets Drag move this borderless window as if a title bar had been grabbed.
		/// </summary>
		const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
		/// <summary>
		/// Used for the window Region in OnResize and, one pixel smaller, for the painted border
		/// path, so the outline sits just inside the clipped shape.
		/// </summary>
		const int CornerRadius = 8;
		/// <summary>
		/// Height of the darkened top band. Layout_ also uses it to centre the realm pill
		/// vertically and as the base of the hero zone.
		/// </summary>
		const int TopBar = 56;

		// controls
		Label wordmark, heroTitle, heroSub, status, detail, dirLabel, maint, siteLink, accountLink;
		Pill realmPill, verPill;
		Glass newsCard, bottom;
		FlowLayoutPanel newsFlow;
		SlimBar bar;
		GlowButton mainBtn, cancelBtn, gearBtn;
		ContextMenuStrip menu;
		ToolStripMenuItem miFolder, miVerify, miLog, miClose, miCtrl;
		ToolStripMenuItem miGfxFog, miGfxSharp, miGfxRender;
		Label winMin, winClose;
		/// <summary>
		/// _tray is created lazily by EnsureTray. _game is set by PlayNow and set back to null by
		/// the guard task or by FormClosing; while it is non-null and running, closing and
		/// minimizing behave differently.
		/// </summary>
		NotifyIcon _tray;
		Process _game;
		/// <summary>
		/// Ticks on the UI thread, so Tick can touch controls directly.
		/// </summary>
		System.Windows.Forms.Timer timer;
		/// <summary>
		/// Phase of the play-button pulse; it grows by 0.04 on every tick.
		/// </summary>
		double anim;
		Image backdrop;

		// state
		ServerInfo info;
		/// <summary>
		/// Fetched on the first StartSync and reused by later scans, downloads and GameExe.
		/// </summary>
		Manifest manifest;
		/// <summary>
		/// Replaced on every scan; holds the Missing list and the progress snapshot P that
		/// RenderProgress reads.
		/// </summary>
		Sync sync;
		/// <summary>
		/// Non-null only while a scan or download runs; Idle sets it back to null, and both the
		/// Pause button and FormClosing cancel through it.
		/// </summary>
		CancellationTokenSource cts;
		/// <summary>
		/// Decides what MainAction does and whether Tick pulses the button or animates the bar.
		/// </summary>
		Mode mode = Mode.Loading;
		/// <summary>
		/// Set when the server info fetch throws; MainAction clears it before retrying BeginLoad.
		/// </summary>
		bool offline;
		string[] args;
		/// <summary>
		/// Set on the UI thread and cleared in BeginInvoke callbacks from worker threads; the tools
		/// menu reads it to disable Controls… while preparation runs, and Play reads it to avoid
		/// starting a second preparation.
		/// </summary>
		volatile bool ctrlBusy;
		/// <summary>
		/// Same pattern for Graphics+ installs; while set, the three package menu items are
		/// disabled.
		/// </summary>
		volatile bool gfxBusy;

		/// <summary>
		/// Loading while info is fetched, NeedFolder before a folder is chosen,
		/// Install/Update/Ready after a scan, Busy during scan or download, Error after a failure
		/// or a stop.
		/// </summary>
		enum Mode { Loading, NeedFolder, Install, Update, Ready, Busy, Error }

		/// <summary>
		/// Drag calls these two imports together to hand the mouse over to the window manager's
		/// move loop.
		/// </summary>
		[DllImport("user32.dll")] static extern bool ReleaseCapture();
		[DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);

		// minimizing puts the launcher in the tray instead of on the taskbar
		void EnsureTray() {
			// Idempotent: the icon and its menu are built once and reused by every later minimize.
			if (_tray != null) return;
			_tray = new NotifyIcon();
			// Falls back to the stock application icon both when the form has none and when
			// reading it throws.
			try { _tray.Icon = Icon ?? System.Drawing.SystemIcons.Application; } catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
			// The tooltip is fixed when the icon is first built, so it only shows the server name
			// if info was already loaded by then.
			_tray.Text = (info != null ? info.Name : "LanroLio") + " Launcher";
			_tray.Visible = false;
			_tray.MouseDoubleClick += (s, e) => RestoreFromTray();
			var cm = new ContextMenuStrip();
			cm.Renderer = new GlowMenuRenderer();
			cm.BackColor = Theme.Menu; cm.ForeColor = Theme.Text;
			cm.Font = Theme.F(9.5f);
			cm.ShowImageMargin = false;
			var open = new ToolStripMenuItem("Open LanroLio"); open.ForeColor = Theme.Text;
			open.Click += (s, e) => RestoreFromTray();
			var quit = new ToolStripMenuItem("Quit"); quit.ForeColor = Theme.Text;
			// Quit goes through Close so FormClosing still asks about a running download or game.
			quit.Click += (s, e) => { Close(); };
			cm.Items.Add(open);
			cm.Items.Add(quit);
			_tray.ContextMenuStrip = cm;
		}

		void MinimizeToTray() {
			// The icon is made visible before the window hides, so the launcher is never without
			// both a window and a tray entry.
			EnsureTray();
			_tray.Visible = true;
			// ShowInTaskbar first: on Mono setting it re-creates the window and shows it again.
			ShowInTaskbar = false;
			Hide();
			try {
				// The balloon is only shown while the game runs, since only then does the hidden
				// launcher need to explain itself; any failure showing it is ignored.
				if (_game != null && !_game.HasExited)
					_tray.ShowBalloonTip(2500, "LanroLio", "Still running while you play — double-click to open. Closing it closes the game.", ToolTipIcon.Info);
			} catch { }
		}

		void RestoreFromTray() {
			// Reverses MinimizeToTray: the window is shown and put back on the taskbar before
			// being restored and activated, and the tray icon is hidden last.
			Show();
			ShowInTaskbar = true;
			WindowState = FormWindowState.Normal;
			Activate();
			BringToFront();
			if (_tray != null) _tray.Visible = false;
		}
		/// <summary>
		/// True when "--auto" is among the arguments; such a run skips the controls page and the
		/// close prompts, starts downloads on its own and closes itself when up to date or on
		/// failure.
		/// </summary>
		bool Auto { get { return args != null && Array.IndexOf(args, "--auto") >= 0; } }

		/// <summary>
		/// Returns null for a missing or empty resource and for any load failure, so callers must
		/// handle null (the backdrop falls back to a gradient, the logo is left out).
		/// </summary>
		static Image Res(string name) {
			try {
				// The stream is left open: an image read from a stream needs it for as long as the
				// image is drawn.
				var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
				return s == null || s.Length == 0 ? null : Image.FromStream(s);
			} catch { return null; }
		}

		/// <summary>
		/// The arguments are kept for Auto and for the "--play" check in AfterScan.
		/// </summary>
		public MainForm(string[] a) {
			args = a;
			// Loaded before anything else because Build reads CloseOnPlay and InstallDir and the
			// Shown handler reads InputMode.
			Settings.Load();
			// Unhandled UI-thread exceptions are logged and shown in the status line; the inner
			// try keeps a failing SetStatus from raising again inside the handler.
			Application.ThreadException += (s, e) => {
				Log.Write("UI exception: " + e.Exception);
				try { SetStatus("Error: " + e.Exception.Message, Theme.Bad); } catch { }
			};

			// All drawing goes through OnPaintBackground with double buffering, and ResizeRedraw
			// repaints the whole window because the cover-fit backdrop depends on its size.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Text = "LanroLio Launcher";
			FormBorderStyle = FormBorderStyle.None;
			ClientSize = new Size(1040, 680);
			MinimumSize = new Size(940, 630);
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = Theme.Bg;
			ForeColor = Theme.Text;
			Font = Theme.F(10.0f);
			// The form icon is taken from the running executable; on failure the default stays.
			try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
			backdrop = Res("bg.jpg");

			Build();

			// 40 ms gives about 25 updates a second for the pulse, shimmer and progress text.
			timer = new System.Windows.Forms.Timer { Interval = 40 };
			timer.Tick += (s, e) => Tick();
			timer.Start();

			Shown += (s, e) => {
				// The controls page runs first, on its own; loading only follows once the
				// player has chosen (or closed it).
				if (Settings.InputMode.Length == 0 && !Auto) AskControls(true);
				// AskControls shows a modal dialog, so the load only starts after it is closed.
				BeginLoad();
			};
			FormClosing += (s, e) => {
				// Only a running scan or download is asked about; cancelling the token lets the
				// worker stop at its next check.
				if (mode == Mode.Busy && cts != null) {
					if (!Auto && MessageBox.Show(this, "A download is running. Stop it and close? (You can resume later.)",
						"LanroLio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
					cts.Cancel();
				}
				// Closing the launcher while the game is up closes the game too, with confirmation.
				// The anti-cheat guard only works while both run, so leaving the game open with the
				// launcher gone would be a hole in it.
				if (_game != null && !_game.HasExited) {
					// Auto runs skip the question and close the game without asking.
					if (!Auto && MessageBox.Show(this, "The game is running.\r\n\r\nClosing the launcher will also close the game - the anti-cheat has to keep running while you play.\r\n\r\nClose both?",
						"LanroLio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { e.Cancel = true; return; }
					// A failed kill is only logged, and the realm cleanup below still runs.
					try { _game.Kill(); } catch (Exception x) { Log.Write("kill game on close: " + x.Message); }
					// Kill() skips the exit cleanup that removes the realm pointers and stops the proxy
					try { if (sync != null) { sync.StopRealmProxy(); sync.ScrubRealm(); } } catch (Exception x) { Log.Write("scrub on close: " + x.Message); }
					// Cleared here so the guard task's later checks and a second close do not
					// treat the game as running.
					_game = null;
					Log.Write("launcher closed while playing -> game killed + realm scrubbed");
				}
				// Disposed so the icon does not stay in the notification area after the process
				// ends.
				if (_tray != null) { try { _tray.Visible = false; _tray.Dispose(); } catch { } _tray = null; }
				Log.Write("launcher closing (mode " + mode + ")");
			};
			// A manual minimize goes to the tray; while the game runs only when the player left the
			// tray option on, since PlayNow minimizes the window when it is off.
			Resize += (s, e) => { if (WindowState == FormWindowState.Minimized && (_game == null || Settings.CloseOnPlay)) MinimizeToTray(); };
		}

		/// <summary>
		/// Layers, bottom to top: backdrop or fallback gradient, a vertical veil, a left-edge veil,
		/// the top band, a rule under the band and the rounded border.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
			var g = e.Graphics;
			// the backdrop, cover-fit to the window
			if (backdrop != null) {
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				// Cover-fit: with a 1920×1080 image (r1 ≈ 1.78) in a 1040×680 window (r2 ≈ 1.53),
				// r1 > r2, so the image is drawn 680 high and about 1209 wide at x ≈ -84, cropping
				// equally left and right.
				double r1 = (double)backdrop.Width / backdrop.Height, r2 = (double)Width / Height;
				var dst = r1 > r2 ? new Rectangle((int)(-(Height * r1 - Width) / 2), 0, (int)(Height * r1), Height)
					: new Rectangle(0, (int)(-(Width / r1 - Height) / 2), Width, (int)(Width / r1));
				g.DrawImage(backdrop, dst);
			} else {
				// Used when the backdrop resource is missing or could not be loaded.
				using (var b = new LinearGradientBrush(ClientRectangle, Color.FromArgb(20, 22, 34), Theme.Bg, 60f))
					g.FillRectangle(b, ClientRectangle);
			}
			// readability veils: darker towards the bottom, and from the left edge
			using (var veil = new LinearGradientBrush(ClientRectangle,
				Color.FromArgb(120, 6, 7, 12),
				Color.FromArgb(238, 6, 7, 12), 90f))
				g.FillRectangle(veil, ClientRectangle);
			// The veil spans the left half, fading from alpha 150 at the edge to transparent;
			// Math.Max(1, …) keeps the brush rectangle non-empty, since a gradient brush cannot be
			// built on a zero-width rectangle.
			using (var edgeVeil = new LinearGradientBrush(
				new Rectangle(0, 0, Math.Max(1, Width / 2), Height),
				Color.FromArgb(150, 6, 7, 12),
				Color.FromArgb(0, 6, 7, 12), 0f))
				g.FillRectangle(edgeVeil, 0, 0, Width / 2, Height);

			// top bar band
			using (var band = new SolidBrush(Color.FromArgb(150, 6, 7, 12)))
				g.FillRectangle(band, 0, 0, Width, TopBar);
			// ornamental rule under the top bar
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// Antialiasing is switched on just before so the rule and the rounded border below are
			// drawn smooth.
			Theme.GoldRule(g, 18, Width - 18, TopBar, true);
			// border
			using (var path = Theme.Round(new Rectangle(1, 1, Width - 3, Height - 3), CornerRadius - 1))
			using (var pen = new Pen(Color.FromArgb(210, Theme.AccentLo), 1.5f))
				g.DrawPath(pen, path);
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			// The Region is only rebuilt when both sides exceed 16 pixels; below that the previous
			// Region is kept.
			if (Width > 16 && Height > 16) {
				using (var path = Theme.Round(new Rectangle(0, 0, Width, Height), CornerRadius))
					Region = new Region(path);
			}
			// The whole window is repainted because the backdrop crop and the veils all depend on
			// the new size.
			Invalidate();
		}

		void Drag(object s, MouseEventArgs e) {
			// ReleaseCapture ends the capture the control took on mouse down, so the faked caption
			// click can start the system move loop; only the left button drags.
			if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); }
		}

		/// <summary>
		/// Every label made here drags the window, so clicking on plain text still moves it; TLink
		/// and the window buttons unhook Drag so their clicks work.
		/// </summary>
		Label TLabel(string text, float size, FontStyle style, Color color) {
			var l = new Label { Text = text, Font = Theme.F(size, style), ForeColor = color, BackColor = Color.Transparent, AutoSize = true };
			l.MouseDown += Drag;
			return l;
		}

		Label TLink(string text, EventHandler click) {
			var l = TLabel(text, 9.5f, FontStyle.Bold, Theme.Gold);
			l.Cursor = Cursors.Hand;
			// Without this the mouse-down would start a window move and the Click would never
			// fire.
			l.MouseDown -= Drag;
			l.MouseEnter += (s, e) => l.ForeColor = Theme.AccentHi;
			l.MouseLeave += (s, e) => l.ForeColor = Theme.Gold;
			l.Click += click;
			return l;
		}

		/// <summary>
		/// A plain, non-primary GlowButton of the given size, used for the gear and Pause buttons.
		/// </summary>
		GlowButton Ghost(String text, int w, int h) { return new GlowButton { Text = text, Size = new Size(w, h) }; }

		/// <summary>
		/// Creates every control once and wires events; positions are left to Layout_, which runs
		/// at the end and on later size or visibility changes.
		/// </summary>
		void Build() {
			MouseDown += Drag;

			// wordmark with the round brand mark beside it
			var mark = Res("logo.png");
			// The wordmark moves from x 24 to x 64 when the logo is present, leaving room for the
			// 32 px mark at x 22.
			int wordX = 24;
			if (mark != null) {
				var mk = new PictureBox { Image = mark, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent,
					Bounds = new Rectangle(22, 12, 32, 32) };
				mk.MouseDown += Drag;
				Controls.Add(mk);
				wordX = 64;
			}
			wordmark = TLabel("LANROLIO", 16f, FontStyle.Bold, Theme.Accent);
			wordmark.Font = Theme.Serif(16f, FontStyle.Bold);
			wordmark.Location = new Point(wordX, 14);
			realmPill = new Pill();
			realmPill.SetContent("CONNECTING…", Theme.Muted);
			winMin = TLabel("—", 12f, FontStyle.Regular, Theme.Muted);
			winMin.Cursor = Cursors.Hand; winMin.MouseDown -= Drag; winMin.Click += (s, e) => { MinimizeToTray(); };
			winClose = TLabel("✕", 12f, FontStyle.Regular, Theme.Muted);
			winClose.Cursor = Cursors.Hand; winClose.MouseDown -= Drag; winClose.Click += (s, e) => Close();
			winMin.MouseEnter += (s, e) => winMin.ForeColor = Theme.Text;
			winMin.MouseLeave += (s, e) => winMin.ForeColor = Theme.Muted;
			winClose.MouseEnter += (s, e) => winClose.ForeColor = Theme.Bad;
			winClose.MouseLeave += (s, e) => winClose.ForeColor = Theme.Muted;
			Controls.AddRange(new Control[] { wordmark, realmPill, winMin, winClose });

			// Hidden at first; AfterInfo shows it during maintenance, and its VisibleChanged
			// handler re-runs Layout_, which moves the hero zone down from 8 to 44 pixels below
			// the top bar.
			maint = new Label {
				Text = "⚠   The server is under maintenance right now — it may be unavailable for a while.",
				Font = Theme.F(9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 26, 0), BackColor = Theme.Warn,
				TextAlign = ContentAlignment.MiddleCenter, Visible = false, Height = 30
			};
			Controls.Add(maint);

			// hero
			verPill = new Pill();
			verPill.Fill = Color.FromArgb(150, 30, 20, 8);
			verPill.Edge = Color.FromArgb(90, 255, 170, 90);
			verPill.ForeColor = Theme.Gold;
			// This text and the version TrySelfUpdate compares against are separate literals, so
			// both have to change together.
			verPill.SetContent("LAUNCHER v1.0.39", Color.Empty);
			heroTitle = TLabel("CONQUEST OF AZEROTH", 30f, FontStyle.Bold, Color.FromArgb(255, 240, 200));
			heroTitle.Font = Theme.Serif(30f, FontStyle.Bold);
			heroSub = TLabel("Wrath of the Lich King  ·  3.3.5a", 12.5f, FontStyle.Regular, Theme.Text);
			heroSub.Font = Theme.Serif(12.5f, FontStyle.Regular);
			// Until server info arrives, or when it never does, the links fall back to the
			// configured server URL.
			siteLink = TLink("Website ↗", (s, e) => Open(info != null ? info.Site : Settings.ServerUrl));
			// The fallback appends "register" to ServerUrl with no separator added.
			accountLink = TLink("Create account ↗", (s, e) => Open(info != null ? info.Register : Settings.ServerUrl + "register"));
			Controls.AddRange(new Control[] { verPill, heroTitle, heroSub, siteLink, accountLink });

			// news card
			newsCard = new Glass();
			newsCard.Padding = new Padding(16, 12, 12, 14);
			var newsHeader = TLabel("LATEST NEWS", 10f, FontStyle.Bold, Theme.Accent);
			newsHeader.Font = Theme.Serif(10f, FontStyle.Bold);
			newsHeader.Dock = DockStyle.Top;
			newsHeader.AutoSize = false;
			newsHeader.Height = 24;
			newsFlow = new FlowLayoutPanel {
				Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
				AutoScroll = true, BackColor = Color.Transparent
			};
			// The fill-docked list is added before the top-docked header; WinForms docks in
			// reverse order of the collection, so the header takes its strip first and the list
			// fills the rest.
			newsCard.Controls.Add(newsFlow);
			newsCard.Controls.Add(newsHeader);
			Controls.Add(newsCard);

			// tools menu
			menu = new ContextMenuStrip();
			menu.Renderer = new GlowMenuRenderer();
			menu.BackColor = Theme.Menu; menu.ForeColor = Theme.Text;
			menu.Font = Theme.F(9.5f);
			menu.ShowImageMargin = false;
			miFolder = MenuItem("Game folder…", (s, e) => ChooseFolder(true));
			miVerify = MenuItem("Verify game files", (s, e) => StartSync(true));
			miLog = MenuItem("Open log", (s, e) => { try { Process.Start("notepad.exe", Log.File_); } catch { } });
			// The click itself does nothing; CheckOnClick flips the check and the CheckedChanged
			// handler below saves the setting.
			miClose = MenuItem("Minimize to tray when the game starts", (s, e) => { });
			miClose.CheckOnClick = true;
			miClose.Checked = Settings.CloseOnPlay;
			miClose.CheckedChanged += (s, e) => { Settings.CloseOnPlay = miClose.Checked; Settings.Save(); };
			miGfxFog = MenuItem(GraphicsPlus.Fog.Label, (s, e) => ToggleGraphicsPlus(GraphicsPlus.Fog));
			miGfxSharp = MenuItem(GraphicsPlus.Sharpen.Label, (s, e) => ToggleGraphicsPlus(GraphicsPlus.Sharpen));
			miGfxRender = MenuItem(GraphicsPlus.Renderer.Label, (s, e) => ToggleGraphicsPlus(GraphicsPlus.Renderer));
			// Check marks are re-read from the game folder each time the menu opens, so changes
			// made outside the launcher show up; the items are disabled while an install runs or
			// when no folder is set.
			menu.Opening += (s, e) => {
				bool idle = !gfxBusy && Settings.InstallDir.Length > 0;
				miGfxFog.Checked = GraphicsPlus.Fog.IsInstalled(Settings.InstallDir);
				miGfxFog.Enabled = idle;
				miGfxSharp.Checked = GraphicsPlus.Sharpen.IsInstalled(Settings.InstallDir);
				miGfxSharp.Enabled = idle;
				miGfxRender.Checked = GraphicsPlus.Renderer.IsInstalled(Settings.InstallDir);
				miGfxRender.Enabled = idle;
			};
			miCtrl = MenuItem("Controls…", (s, e) => AskControls(false));
			menu.Opening += (s, e) => {
				// "&&" shows a literal ampersand, since a single "&" in menu text marks a
				// mnemonic.
				miCtrl.Text = "Controls:  " + (PlayControls.IsController ? "Game controller" : "Mouse && keyboard") + "…";
				miCtrl.Enabled = !ctrlBusy;
			};
			menu.Items.AddRange(new ToolStripItem[]{miFolder, miVerify, new ToolStripSeparator(), miGfxFog, miGfxSharp, miGfxRender, miCtrl, miClose, new ToolStripSeparator(), miLog});

			// bottom action bar
			bottom = new Glass();
			bottom.Fill = Theme.SurfaceStrong;
			bottom.Radius = 5;
			gearBtn = Ghost("⚙", 44, 44);
			gearBtn.Font = Theme.F(15f);
			gearBtn.ForeColor = Theme.Muted;
			// Opened upward from the gear because the action bar sits at the bottom of the window.
			gearBtn.Click += (s, e) => menu.Show(gearBtn, new Point(0, -6), ToolStripDropDownDirection.AboveRight);
			status = TLabel("Connecting…", 14f, FontStyle.Bold, Theme.Text);
			status.Font = Theme.Serif(14f, FontStyle.Bold);
			// Fixed heights with ellipsis keep long messages from resizing the bar; Layout_ sets
			// the widths.
			status.AutoSize = false; status.Height = 28; status.AutoEllipsis = true;
			detail = TLabel("", 9.0f, FontStyle.Regular, Theme.Muted);
			detail.AutoSize = false; detail.Height = 20; detail.AutoEllipsis = true;
			dirLabel = TLabel("", 8.0f, FontStyle.Regular, Theme.Faint);
			dirLabel.AutoSize = false; dirLabel.Height = 16; dirLabel.AutoEllipsis = true;
			bar = new SlimBar();
			mainBtn = new GlowButton { Primary = true, Text = "PLAY" };
			mainBtn.Font = Theme.Serif(17f, FontStyle.Bold);
			mainBtn.Size = new Size(232, 64);
			mainBtn.Click += (s, e) => MainAction();
			cancelBtn = Ghost("Pause", 100, 42);
			cancelBtn.Visible = false;
			// Cancelling here makes the download worker take its cancelled path, which turns the
			// main button into RESUME.
			cancelBtn.Click += (s, e) => { if (cts != null) cts.Cancel(); };
			bottom.Controls.AddRange(new Control[] { gearBtn, status, detail, dirLabel, bar, mainBtn, cancelBtn });
			Controls.Add(bottom);

			// Layout_ re-runs whenever something that affects positions changes: window size, the
			// banner, the Pause button, the realm pill width or the wrapped title height.
			Resize += (s, e) => Layout_();
			maint.VisibleChanged += (s, e) => Layout_();
			cancelBtn.VisibleChanged += (s, e) => Layout_();
			realmPill.SizeChanged += (s, e) => Layout_();
			heroTitle.SizeChanged += (s, e) => Layout_();
			Layout_();
		}

		ToolStripMenuItem MenuItem(string text, EventHandler click) {
			var m = new ToolStripMenuItem(text);
			m.ForeColor = Theme.Text;
			m.Click += click;
			return m;
		}

		// First-run / switching page: pick how you play.
		void AskControls(bool firstRun) {
			using (var d = new ControlsDialog(Settings.InputMode, firstRun)) {
				// A cancelled dialog or an empty choice changes nothing, except on the first run
				// when no mode was ever stored.
				if (d.ShowDialog(this) != DialogResult.OK || d.Choice.Length == 0) {
					if (firstRun && Settings.InputMode.Length == 0) {
						// closing it counts as "play any way you like"; otherwise the page comes back
						// every start and it reads as the launcher being stuck
						Settings.InputMode = PlayControls.Keyboard;
						Settings.Save();
					}
					return;
				}
				// Only a confirmed, non-empty choice is applied.
				SetControls(d.Choice);
			}
		}

		// Takes effect straight away.
		void SetControls(string mode) {
			// The choice is saved and logged even when unchanged, so the log shows every
			// confirmation.
			bool changed = Settings.InputMode != mode;
			Settings.InputMode = mode;
			Settings.Save();
			Log.Write("controls: " + mode + (changed ? "" : " (unchanged)"));
			// Settings are only written into the game folder when one has been chosen; a failure
			// is logged and does not stop the switch.
			if (Settings.InstallDir.Length > 0) {
				try { PlayControls.Apply(Settings.InstallDir, PlayControls.IsController, true, Log.Write); }
				catch (Exception x) { Log.Write("controls apply: " + x.Message); }
			}
			// A null continuation means the player asked from the menu, so PrepareController ends
			// with a result dialog instead of starting the game.
			if (PlayControls.IsController) PrepareController(null);
		}

		// Runs off the UI thread and says what it is doing. Only used for controller play.
		void PrepareController(Action then) {
			// Nothing to do when the helper is ready and the runtime is present; the continuation
			// runs at once on the UI thread.
			if (PlayControls.WoWpadXReady && PlayControls.VcRuntimePresent()) {
				if (then != null) then();
				return;
			}
			// the runtime is only offered when it is missing
			bool wantVc = !PlayControls.VcRuntimePresent();
			if (wantVc && MessageBox.Show(this,
				"The controller helper (WoWpadX) needs the Microsoft Visual C++ runtime, which is not installed on this PC.\r\n\r\nDownload it from Microsoft and install it now? Windows will ask for permission.",
				"Game controller", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) wantVc = false;

			ctrlBusy = true;
			// The current status is saved so it can be put back once preparation ends.
			string prevS = status.Text; var prevC = status.ForeColor;
			SetStatus("Preparing controller support…", Theme.Text);
			// Downloads and installs run on a pool thread; each step has its own try, so a runtime
			// failure does not skip the helper step.
			ThreadPool.QueueUserWorkItem(_ => {
				string err = null;
				try {
					if (wantVc) PlayControls.InstallVcRuntime(Log.Write);
				} catch (Exception x) { err = "Visual C++ runtime: " + x.Message; Log.Write("controls vc: " + x.Message); }
				try {
					PlayControls.EnsureWoWpadX(Log.Write);
				} catch (Exception x) {
					// Errors from both steps are joined with a line break into one message.
					err = (err == null ? "" : err + "\r\n") + "WoWpadX: " + x.Message;
					Log.Write("controls wowpadx: " + x.Message);
				}
				try {
					// Results go back to the UI thread; if posting fails, for example because the
					// window is gone, the busy flag is still cleared.
					BeginInvoke((MethodInvoker)(() => {
						ctrlBusy = false;
						SetStatus(prevS, prevC);
						if (err != null) {
							MessageBox.Show(this, "Controller support is not complete:\r\n" + err +
								"\r\n\r\nYou can still play with mouse and keyboard; the launcher tries again the next time you press Play.",
								"Game controller", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						} else if (then == null) {
							MessageBox.Show(this, "Controller support is ready.\r\n\r\n"
								+ "- Plug in the controller before you press Play; WoWpadX starts with the game and closes with it.\r\n"
								+ "- The ConsolePort addon is switched on for your characters. In game, /cp opens its settings.\r\n"
								+ "- Play in Windowed or Windowed (Maximized) mode (System > Graphics in the game options).",
								"Game controller", MessageBoxButtons.OK, MessageBoxIcon.Information);
						}
						// The continuation runs after the error dialog too, so Play still starts
						// the game when preparation fails.
						if (then != null) then();
					}));
				} catch { ctrlBusy = false; }
			});
		}

		/// <summary>
		/// One menu click installs or removes a package. Every check and question happens on the UI
		/// thread before any change, and only the install itself runs in the background.
		/// </summary>
		void ToggleGraphicsPlus(GfxPackage pkg) {
			string dir = Settings.InstallDir;
			// The dialog title is the label up to the first double-space-parenthesis, so a label
			// "A  (b)" gives "A"; a label without that separator is used whole.
			string title = pkg.Label.Split(new[] { "  (" }, StringSplitOptions.None)[0];
			// Packages go next to the game executable, so they are refused until the game is
			// installed.
			if (dir.Length == 0 || !File.Exists(Path.Combine(dir, GameExe()))) {
				MessageBox.Show(this, "Install the game first, then you can add " + title + ".", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// Refused while the game runs, since the package is loaded when the game starts.
			if (_game != null && !_game.HasExited) {
				MessageBox.Show(this, "Please close the game first - " + title + " is loaded when the game starts.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// An installed package toggles to removal after confirmation; the method returns
			// either way.
			if (pkg.IsInstalled(dir)) {
				if (MessageBox.Show(this, "Remove " + title + "?\r\n\r\nThe game goes back to its normal look. You can add it again any time.",
					title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
				try {
					pkg.Uninstall(dir, Log.Write);
					MessageBox.Show(this, title + " removed.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
				} catch (Exception x) {
					Log.Write("graphics+ remove: " + x.Message);
					MessageBox.Show(this, "Could not remove " + title + ": " + x.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				return;
			}
			bool dxvk = GraphicsPlus.ForeignD3D9(dir);
			// Sharpen and Renderer both need the d3d9.dll slot, so they are refused while another
			// tool holds it; Fog only gets a note further down.
			if ((pkg == GraphicsPlus.Sharpen || pkg == GraphicsPlus.Renderer) && dxvk) {
				MessageBox.Show(this, "DXVK (or another graphics tool) is using the game's d3d9.dll slot, and " + title + " needs that same slot.\r\n\r\nRun Disable-DXVK.bat in your game folder first, then try again.",
					title, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// Each conflicting package is asked about in turn before any is removed, so a No
			// leaves everything as it was.
			var others = GraphicsPlus.Conflict(pkg, dir);
			foreach (GfxPackage other in others) {
				string otherTitle = other.Label.Split(new[] { "  (" }, StringSplitOptions.None)[0];
				if (MessageBox.Show(this, otherTitle + " is installed, and it cannot be used together with " + title + ".\r\n\r\nRemove " + otherTitle + " and install " + title + " instead?",
					title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			}
			foreach (GfxPackage other in others) {
				// If removing a conflicting package fails, the install is abandoned, so two
				// conflicting packages are never left in place together.
				try { other.Uninstall(dir, Log.Write); }
				catch (Exception x) {
					Log.Write("graphics+ swap: " + x.Message);
					MessageBox.Show(this, "Could not remove " + other.Label.Split(new[] { "  (" }, StringSplitOptions.None)[0] + ": " + x.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			// Each package gets its own description in the final confirmation.
			string ask;
			if (pkg == GraphicsPlus.Renderer) {
				ask = "Add " + title + "?\r\n\r\n- Volumetric atmosphere and light rays, ground mist, better water (reflections, foam), rain and snow with depth, softer shadows - it only changes how the game looks.\r\n- Needs a reasonable graphics card. In game: F11 turns it on and off, F7 opens its tuning window.\r\n- It replaces Graphics+ Fog and cannot run together with Graphics+ Sharpen; you can remove it again from this menu.\r\n- Some antivirus programs warn about its loader (d3d9.dll). It is safe; if your antivirus removes it, the game simply looks normal again.";
			} else if (pkg == GraphicsPlus.Fog) {
				ask = "Add " + title + "?\r\n\r\n- Volumetric fog, light shafts and Classic-style zone fog - it only changes how the game looks.\r\n- Pre-tuned by LanroLio - nothing to set up.\r\n- Needs a reasonable graphics card; you can remove it again from this menu.\r\n- Some antivirus programs warn about its loader (version.dll). It is safe; if your antivirus removes it, the fog simply stays off.";
			} else {
				ask = "Add " + title + "?\r\n\r\n- SMAA anti-aliasing (cleaner edges) and AMD CAS sharpening (a crisper image), powered by ReShade.\r\n- Pre-tuned by LanroLio - nothing to set up. A small ReShade banner may show when the game starts.\r\n- Light on performance; you can remove it again from this menu.\r\n- Some antivirus programs warn about ReShade's loader (d3d9.dll). It is safe; if your antivirus removes it, the effect simply stays off.";
			}
			// For Fog a foreign d3d9 tool is a warning, not a refusal.
			if (pkg == GraphicsPlus.Fog && dxvk)
				ask += "\r\n\r\nNote: DXVK is turned on in your game folder. The fog needs normal DirectX 9 - run Disable-DXVK.bat in the game folder, or the fog may not show.";
			if (MessageBox.Show(this, ask, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

			// Packages are fetched from the server site when known, otherwise from the configured
			// server URL.
			string site = info != null && info.Site.Length > 0 ? info.Site : Settings.ServerUrl;
			string prevS = status.Text; var prevC = status.ForeColor;
			gfxBusy = true;
			SetStatus("Installing " + title + "...", Theme.Text);
			ThreadPool.QueueUserWorkItem(_ => {
				string err = null, build = null;
				// Install returns the build string shown in the success message; its exception
				// text becomes the failure message.
				try { build = pkg.Install(dir, site, Log.Write); }
				catch (Exception x) { err = x.Message; Log.Write("graphics+ install: " + x.Message); }
				try {
					BeginInvoke((MethodInvoker)(() => {
						gfxBusy = false;
						SetStatus(prevS, prevC);
						if (err == null)
							MessageBox.Show(this, title + " installed (build " + build + ").\r\n\r\nStart the game to see it.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
						else
							MessageBox.Show(this, title + " could not be installed:\r\n" + err + "\r\n\r\nNothing in your game folder was changed.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}));
				} catch { gfxBusy = false; }
			});
		}

		/// <summary>
		/// Computes every position from the client size, top bar first, then the action bar, the
		/// news column and the hero text stacked upward above the bar.
		/// </summary>
		void Layout_() {
			int cw = ClientSize.Width, ch = ClientSize.Height;

			winClose.Location = new Point(cw - winClose.Width - 24, 16);
			winMin.Location = new Point(winClose.Left - winMin.Width - 12, 16);
			realmPill.Location = new Point(winMin.Left - realmPill.Width - 18, (TopBar - realmPill.Height) / 2);
			maint.Bounds = new Rectangle(22, 62, cw - 44, 30);
			// 56 + 8 = 64 normally; 56 + 44 = 100 when the maintenance banner is shown.
			int heroZoneTop = TopBar + (maint.Visible ? 44 : 8);

			// bottom bar
			int barH = 122;
			// The bar is 122 high and 20 above the bottom; in a 680 px client it starts at 538.
			bottom.Bounds = new Rectangle(22, ch - barH - 20, cw - 44, barH);

			// news column on the right
			int newsW = Math.Max(280, Math.Min(370, cw * 34 / 100));
			// News width is 34% of the client, clamped to 280–370: 1040 gives 353, 940 gives 319,
			// and anything from 1089 up gives 370. Its height fills down to 14 px above the bar
			// (538 − 64 − 14 = 460).
			newsCard.Bounds = new Rectangle(cw - 22 - newsW, heroZoneTop, newsW, bottom.Top - heroZoneTop - 14);

			// hero text bottom-left, above the bar
			verPill.Location = new Point(36, heroZoneTop + 6);
			int leftX = 36;
			// The hero stacks upward from here: links 40 px above the bar, the subtitle 12 px
			// above the links, the title 6 px above the subtitle.
			int linkY = bottom.Top - 40;
			siteLink.Location = new Point(leftX, linkY);
			accountLink.Location = new Point(siteLink.Right + 22, linkY);
			heroSub.Location = new Point(leftX, linkY - heroSub.Height - 12);
			// Capping the title width makes it wrap before it reaches the news card; height 0
			// leaves it unbounded, and the resulting SizeChanged re-runs Layout_ so the taller
			// title moves up.
			heroTitle.MaximumSize = new Size(newsCard.Left - leftX - 24, 0);
			heroTitle.Location = new Point(leftX, heroSub.Top - heroTitle.Height - 6);

			// bar internals: gear · status stack · big play button
			int bw = bottom.Width, bh = bottom.Height;
			gearBtn.Location = new Point(20, (bh - gearBtn.Height) / 2);
			mainBtn.Location = new Point(bw - mainBtn.Width - 22, (bh - mainBtn.Height) / 2);
			cancelBtn.Location = new Point(mainBtn.Left - cancelBtn.Width - 14, (bh - cancelBtn.Height) / 2);
			int statusX = gearBtn.Right + 20;
			// The status column ends 24 px before the Pause button when it is visible, otherwise
			// before the main button, and keeps at least 80 px.
			int statusRight = (cancelBtn.Visible ? cancelBtn.Left : mainBtn.Left) - 24;
			int statusW = Math.Max(80, statusRight - statusX);
			status.Bounds = new Rectangle(statusX, 18, statusW, 28);
			detail.Bounds = new Rectangle(statusX, 48, statusW, 20);
			bar.Bounds = new Rectangle(statusX, 76, statusW, 12);
			dirLabel.Bounds = new Rectangle(statusX, 94, statusW, 16);

			// news cards follow the flow width
			foreach (Control c in newsFlow.Controls) c.Width = Math.Max(200, newsFlow.ClientSize.Width - 6);
		}

		// ---- animation ----
		void Tick() {
			// anim grows by 1.0 per second at the 40 ms interval.
			anim += 0.04;
			// The button only pulses when it is enabled and its mode invites a click.
			bool pulse = mainBtn.Enabled && (mode == Mode.Ready || mode == Mode.Install || mode == Mode.Update || mode == Mode.NeedFolder);
			// p swings between 0 and 1 with a period of 2π / 1.8 ≈ 3.5 s, and is 0 when not
			// pulsing.
			double p = pulse ? 0.5 + 0.5 * Math.Sin(anim * 1.8) : 0;
			// The button is only repainted when the pulse moved by more than 0.01 or has to be
			// reset to 0, so an idle button is not redrawn on every tick.
			if (Math.Abs(p - mainBtn.Pulse) > 0.01 || (!pulse && mainBtn.Pulse != 0)) {
				mainBtn.Pulse = p;
				mainBtn.Invalidate();
			}
			if (mode == Mode.Busy) {
				bar.Active = true;
				// The shimmer advances 7 px per tick while busy, and the progress text is
				// refreshed on the same tick.
				bar.Shimmer += 7;
				bar.Invalidate();
				RenderProgress();
			} else if (bar.Active) { bar.Active = false; bar.Invalidate(); }
		}

		/// <summary>
		/// Empty URLs are ignored and start failures are logged, so a bad link never raises into
		/// the UI.
		/// </summary>
		static void Open(string url) { try { if (!string.IsNullOrEmpty(url)) Process.Start(url); } catch (Exception x) { Log.Write("open " + url + ": " + x.Message); } }

		void SetStatus(string s, Color c) { status.Text = s; status.ForeColor = c; }

		// ---- load server info first ----
		void BeginLoad() {
			// The main button is disabled until AfterInfo decides what it does.
			mode = Mode.Loading;
			SetStatus("Connecting to the server…", Theme.Muted);
			mainBtn.Enabled = false;
			mainBtn.Text = "PLAY";
			// The fetch runs on a worker thread and stores info there; AfterInfo is then posted to
			// the UI thread whether the fetch worked or not.
			Task.Run(() => {
				try {
					info = ServerInfo.Fetch(Settings.ServerUrl);
					Log.Write("info ok: realm " + info.RealmName + " launcher " + info.LauncherVersion + " manifest " + info.ManifestFiles + " files");
				} catch (Exception x) {
					Log.Write("info failed: " + x.Message);
					offline = true;
				}
				BeginInvoke((Action)AfterInfo);
			});
		}

		void AfterInfo() {
			// Offline, the game can still be played if its executable is found; otherwise the
			// button becomes RETRY, which MainAction turns into a fresh BeginLoad.
			if (offline || info == null) {
				SetStatus("Cannot reach the server.", Theme.Bad);
				detail.Text = "Check your internet connection or that the server is online. You can still start the game if it is installed.";
				realmPill.SetContent("OFFLINE", Theme.Bad);
				Layout_();
				RenderNews();
				if (Settings.InstallDir.Length > 0 && File.Exists(Path.Combine(Settings.InstallDir, GameExe()))) {
					mode = Mode.Ready; mainBtn.Text = "PLAY"; mainBtn.Enabled = true;
				} else { mode = Mode.Error; mainBtn.Text = "RETRY"; mainBtn.Enabled = true; }
				UpdateDirLabel();
				// An unattended run cannot do anything offline, so it ends here.
				if (Auto) Close();
				return;
			}
			// The server's name replaces the built-in wordmark and window title.
			wordmark.Text = info.Name.ToUpperInvariant();
			Text = info.Name + " Launcher";
			realmPill.SetContent(info.Maintenance ? "MAINTENANCE" : "REALM " + info.RealmName.ToUpperInvariant(), info.Maintenance ? Theme.Warn : Theme.Good);
			Layout_();
			maint.Visible = info.Maintenance;
			RenderNews();

			// the launcher updates itself before anything else
			if (TrySelfUpdate()) return;

			// stale Graphics+ packages are updated in the background; a failure is logged and
			// never blocks the launcher
			string gdir = Settings.InstallDir, gsite = info.Site.Length > 0 ? info.Site : Settings.ServerUrl;
			// Stale Graphics+ packages are only refreshed when a folder is set and no game is
			// running; the folder and site are copied first so the worker uses the values from
			// this moment.
			if (gdir.Length > 0 && (_game == null || _game.HasExited)) {
				ThreadPool.QueueUserWorkItem(_ => {
					foreach (GfxPackage pkg in GraphicsPlus.All) {
						try { pkg.UpdateIfStale(gdir, gsite, Log.Write); }
						catch (Exception x) { Log.Write("graphics+ auto-update " + pkg.Id + ": " + x.Message); }
					}
				});
			}
			// Without a folder the button asks for one; the needed space is shown from the
			// server's manifest size.
			if (Settings.InstallDir.Length == 0) {
				mode = Mode.NeedFolder;
				SetStatus("Choose where to install the game.", Theme.Text);
				detail.Text = "About " + Fmt(info.ManifestBytes) + " of free disk space is needed. An existing Conquest of Azeroth client folder can be reused.";
				mainBtn.Text = "CHOOSE FOLDER";
				mainBtn.Enabled = true;
				UpdateDirLabel();
				return;
			}
			UpdateDirLabel();
			// With a folder set, a quick scan starts right away.
			StartSync(false);
		}

		/// <summary>
		/// Order of preference: the manifest's exe, then the first known client exe that exists,
		/// then LanroLio.exe as the default name.
		/// </summary>
		string GameExe() {
			// The manifest is null until the first scan, so before that a file probe in the
			// install folder decides the executable name.
			if (manifest != null && manifest.Exe.Length > 0) return manifest.Exe;
			foreach (string exe in new[] { "LanroLio.exe", "Ascension.exe", "Wow.exe" })
				if (Settings.InstallDir.Length > 0 && File.Exists(Path.Combine(Settings.InstallDir, exe))) return exe;
			return "LanroLio.exe";
		}

		// ---- news ----
		void RenderNews() {
			// Layout is suspended while the list is rebuilt, so cards are laid out once at the
			// end.
			newsFlow.SuspendLayout();
			newsFlow.Controls.Clear();
			// Cards take the list width minus 6 px, but never less than 200.
			int w = Math.Max(200, newsFlow.ClientSize.Width - 6);
			if (info == null) {
				// Offline shows a single highlighted note instead of news.
				newsFlow.Controls.Add(NewsItem("Offline", "", "The server could not be reached. News will appear when you are back online.", w, true));
			} else {
				if (info.Announcement.Length > 0)
					newsFlow.Controls.Add(NewsItem(info.Announcement, "", "", w, true));
				if (info.News.Count == 0)
					newsFlow.Controls.Add(NewsItem("No news yet", "", "Check back soon.", w, false));
				// Each news entry is read as title, date and body at indexes 0, 1 and 2.
				foreach (string[] n in info.News) newsFlow.Controls.Add(NewsItem(n[0], n[1], n[2], w, false));
			}
			newsFlow.ResumeLayout();
		}

		/// <summary>
		/// Builds a card whose height is summed from its parts: title, optional date, optional body
		/// and optional link line, plus a 12 px bottom margin.
		/// </summary>
		Control NewsItem(string title, string date, string body, int width, bool highlight) {
			var card = new Glass();
			card.Fill = highlight ? Color.FromArgb(175, 44, 30, 10) : Theme.Card;
			card.Radius = 4;
			card.Width = width;
			card.Margin = new Padding(0, 0, 0, 12);
			card.TopHighlight = false;
			Color accent = highlight ? Theme.Accent : Theme.AccentLo;
			int pad = 18, yy = 13;
			// Text width leaves 18 px on the left and 16 on the right: a 300 px card gives 266,
			// never less than 60.
			int inner = Math.Max(60, width - pad - 16);
			// news cards open the website; the highlighted note has nothing to open and stays inert
			bool clickable = !highlight && info != null && info.Site.Length > 0;
			string url = info != null ? info.Site : Settings.ServerUrl;
			var t = TLabel(title, 12f, FontStyle.Bold, highlight ? Theme.AccentHi : Theme.Accent);
			t.Font = Theme.Serif(12f, FontStyle.Bold);
			t.AutoSize = false; t.Width = inner;
			t.Location = new Point(pad, 13);
			// The title height is measured with word wrap at the text width, up to 300 px, so long
			// titles take several lines.
			t.Height = TextRenderer.MeasureText(title, t.Font, new Size(inner, 300), TextFormatFlags.WordBreak).Height;
			yy = 13 + t.Height + 4;
			Label d = null;
			if (date.Length > 0) {
				// Dates take a fixed 18 px row.
				d = TLabel(PrettyDate(date), 8f, FontStyle.Bold, Theme.Muted);
				d.Location = new Point(pad, yy);
				yy += 18;
			}
			Label b = null;
			if (body.Length > 0) {
				b = TLabel(body, 9.5f, FontStyle.Regular, Color.FromArgb(208, 202, 188));
				b.AutoSize = false; b.Width = inner;
				b.Location = new Point(pad, yy);
				// Body height is measured the same way, up to 900 px, plus 2 px.
				b.Height = TextRenderer.MeasureText(body, b.Font, new Size(inner, 900), TextFormatFlags.WordBreak).Height + 2;
				yy += b.Height + 6;
			}
			Label more = null;
			if (clickable) {
				more = TLabel("Read on the website  →", 8.5f, FontStyle.Bold, Theme.Accent);
				more.Location = new Point(pad, yy);
				yy += 18;
			}
			card.Height = yy + 12;
			// The accent strip runs from 14 px below the top to 14 px above the bottom, and is at
			// least 10 px tall.
			var strip = new Panel { BackColor = accent, Bounds = new Rectangle(7, 14, 3, Math.Max(10, card.Height - 28)) };
			card.Controls.Add(strip);
			card.Controls.Add(t);
			if (d != null) card.Controls.Add(d);
			if (b != null) card.Controls.Add(b);
			if (more != null) card.Controls.Add(more);
			if (clickable) {
				// Hover and click are wired on the card and on every child, so the hover colour
				// holds while the pointer crosses labels and a click on any text opens the site.
				Color baseFill = card.Fill, hotFill = Color.FromArgb(218, 30, 38, 58);
				EventHandler open = (s, e) => Open(url);
				EventHandler enter = (s, e) => { card.Fill = hotFill; card.Invalidate(); if (more != null) more.ForeColor = Theme.AccentHi; };
				EventHandler leave = (s, e) => { card.Fill = baseFill; card.Invalidate(); if (more != null) more.ForeColor = Theme.Accent; };
				card.Cursor = Cursors.Hand;
				card.Click += open;
				card.MouseEnter += enter;
				card.MouseLeave += leave;
				foreach (Control c in card.Controls) {
					c.Cursor = Cursors.Hand;
					// Children drop Drag so a click on the card text opens the link instead of
					// moving the window.
					c.MouseDown -= Drag;
					c.Click += open;
					c.MouseEnter += enter;
					c.MouseLeave += leave;
				}
			}
			// Widths follow later card resizes, but heights stay as measured when the card was
			// built.
			card.Resize += (s, e) => {
				t.Width = card.Width - pad - 16;
				if (b != null) b.Width = card.Width - pad - 16;
			};
			return card;
		}

		static string PrettyDate(string s) {
			DateTime dt;
			// A yyyy-MM-dd date becomes abbreviated month, day and four-digit year in the
			// invariant culture; any other text is returned unchanged.
			if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				return dt.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
			return s;
		}

		// ---- launcher self-update: replaces our own exe, then relaunches ----
		// Returns true when an update was started (the launcher exits and the new one starts).
		bool TrySelfUpdate() {
			try {
				// All three of version, URL and hash must be present.
				if (info.LauncherVersion.Length == 0 || info.LauncherUrl.Length == 0 || info.LauncherSha.Length == 0) return false;
				if (!Newer(info.LauncherVersion, "1.0.39")) return false;
				string me = Application.ExecutablePath;
				string mine;
				using (var sha = SHA256.Create()) using (var fs = File.OpenRead(me))
					mine = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
				// Matching hashes mean this executable is already the published one, even if the
				// version strings differ.
				if (mine == info.LauncherSha.ToLowerInvariant()) return false;		// already current
				SetStatus("Updating the launcher to " + info.LauncherVersion + " …", Theme.Text);
				// The download and helper script go to a per-user folder under local application
				// data.
				string tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanroLio", "update");
				Directory.CreateDirectory(tmp);
				// the version ends up in a file name inside a cmd script, so only plain characters pass
				string safeVersion = Regex.Replace(info.LauncherVersion, "[^0-9A-Za-z.]", "");
				string newExe = Path.Combine(tmp, "LanroLio-Launcher-" + safeVersion + ".exe");
				// Http.UserAgent instead of .NET's default one
				using (var wc = new WebClient()) { wc.Headers["User-Agent"] = Http.UserAgent; wc.DownloadFile(info.LauncherUrl, newExe); }
				string got;
				using (var sha = SHA256.Create()) using (var fs = File.OpenRead(newExe))
					got = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
				// A download whose hash differs is not used; startup continues with the current
				// launcher.
				if (got != info.LauncherSha.ToLowerInvariant()) { Log.Write("launcher update checksum mismatch"); return false; }
				// a cmd helper swaps the file once this process is gone, then starts the new launcher
				string script = Path.Combine(tmp, "lanrolio-launcher-update.cmd");
				// The script waits a second and retries the copy until this executable is no
				// longer locked, starts the new launcher, then deletes the download and itself
				// (%~f0 is the script's own full path).
				File.WriteAllText(script,
					"@echo off\r\n:retry\r\ntimeout /t 1 /nobreak >nul\r\ncopy /y \"" + newExe + "\" \"" + me + "\" >nul || goto retry\r\nstart \"\" \"" + me + "\"\r\ndel \"" + newExe + "\"\r\ndel \"%~f0\"\r\n");
				Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
				Log.Write("launcher self-update to " + info.LauncherVersion + " started");
				// The process exits right after starting the helper; returning true stops
				// AfterInfo from going further.
				Application.Exit();
				return true;
			} catch (Exception x) { Log.Write("self-update failed: " + x.Message); return false; }
		}

		// a.b.c compare so 1.0.10 > 1.0.9
		static bool Newer(string a, string b) { try { return new Version(a.Trim()) > new Version(b.Trim()); } catch { return string.CompareOrdinal(a, b) > 0; } }

		// ---- folder ----
		void UpdateDirLabel() { dirLabel.Text = Settings.InstallDir.Length > 0 ? "Installed in  " + Settings.InstallDir : "No game folder chosen yet."; }

		bool ChooseFolder(bool rescan) {
			using (var d = new FolderBrowserDialog()) {
				d.Description = "Choose the folder for the game. A new empty folder is fine; an existing Conquest of Azeroth / Ascension client folder is reused (only changed files are downloaded).";
				d.ShowNewFolderButton = true;
				// The default folder is Games\LanroLio on the drive holding Program Files, or on
				// C:\ when no root is found; it is created so the dialog can open there.
				string start = Settings.InstallDir.Length > 0 ? Settings.InstallDir : Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) ?? "C:\\", "Games\\LanroLio");
				try { if (!Directory.Exists(start)) Directory.CreateDirectory(start); d.SelectedPath = start; } catch { }
				if (d.ShowDialog(this) != DialogResult.OK) return false;
				string chosen = d.SelectedPath;
				// The space check is skipped when server info is missing or the folder already
				// holds a known client.
				if (info != null && !File.Exists(Path.Combine(chosen, "LanroLio.exe")) && !File.Exists(Path.Combine(chosen, "Ascension.exe"))) {
					long free = Sync.FreeBytes(chosen);
					// The drive needs the manifest size plus 2 GiB (2L << 30 = 2,147,483,648
					// bytes); a 20 GiB game needs 22 GiB free. A negative result means the free
					// space is unknown, and no question is asked.
					if (free >= 0 && free < info.ManifestBytes + (2L << 30)) {
						if (MessageBox.Show(this, "Only " + Fmt(free) + " free on that drive, but the game needs about " + Fmt(info.ManifestBytes) + ".\r\n\r\nUse this folder anyway?", "LanroLio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
					}
				}
				Settings.InstallDir = chosen;
				Settings.Save();
				UpdateDirLabel();
				// With rescan, a newly chosen folder is checked at once.
				if (rescan && info != null) StartSync(false);
				return true;
			}
		}

		// ---- scan ----
		void StartSync(bool fullVerify) {
			// Without a folder the button goes back to CHOOSE FOLDER; without server info nothing
			// happens.
			if (info == null || Settings.InstallDir.Length == 0) { if (info != null) { mode = Mode.NeedFolder; mainBtn.Text = "CHOOSE FOLDER"; mainBtn.Enabled = true; } return; }
			mode = Mode.Busy;
			mainBtn.Enabled = false;
			cancelBtn.Visible = true;
			miVerify.Enabled = false; miFolder.Enabled = false;
			bar.Value = 0;
			SetStatus(fullVerify ? "Verifying every file…" : "Checking the game files…", Theme.Text);
			// Each scan gets a new token source, so an earlier Pause cannot cancel it.
			cts = new CancellationTokenSource();
			var ct = cts.Token;
			Log.Write("scan start (" + (fullVerify ? "full verify" : "quick") + ") in " + Settings.InstallDir);
			Task.Run(() => {
				try {
					// The manifest is downloaded once per launcher run and reused by later scans.
					if (manifest == null) {
						manifest = Manifest.Fetch(info.ManifestUrl);
						Log.Write("manifest: " + manifest.Files.Count + " files, exe " + manifest.Exe);
					}
					sync = new Sync(Settings.InstallDir, manifest, info);
					// A full verify first clears the saved state, so every file is checked again.
					if (fullVerify) sync.ClearState();
					sync.Scan(ct, fullVerify);
					Log.Write("scan done: " + sync.Missing.Count + " missing/changed files, " + Fmt(sync.MissingBytes));
					BeginInvoke((Action)AfterScan);
				} catch (OperationCanceledException) {
					Log.Write("scan cancelled");
					// A stopped scan leaves Error mode with CONTINUE, which MainAction turns into
					// a new quick scan.
					BeginInvoke((Action)(() => { mode = Mode.Error; SetStatus("Stopped.", Theme.Muted); mainBtn.Text = "CONTINUE"; Idle(); }));
				} catch (Exception x) {
					Log.Write("scan: " + x);
					// Auto runs close on a scan failure.
					BeginInvoke((Action)(() => { mode = Mode.Error; SetStatus("Could not check the game files: " + x.Message, Theme.Bad); mainBtn.Text = "RETRY"; Idle(); if (Auto) Close(); }));
				}
			});
		}

		/// <summary>
		/// Re-enables the controls a background run disabled and drops the token source; each
		/// result handler calls it before setting the new mode.
		/// </summary>
		void Idle() {
			mainBtn.Enabled = true;
			cancelBtn.Visible = false;
			miVerify.Enabled = true; miFolder.Enabled = true;
			cts = null;
		}

		void AfterScan() {
			Idle();
			// Fresh means the game executable is not in the folder yet.
			bool fresh = !File.Exists(Path.Combine(Settings.InstallDir, manifest.Exe));
			if (sync.Missing.Count == 0) {
				mode = Mode.Ready;
				mainBtn.Text = "PLAY";
				bar.Value = 1000;
				// Realm files are written as soon as the game is up to date; a failure is only
				// logged.
				try { sync.ConfigureRealm(); Log.Write("realm files written"); } catch (Exception x) { Log.Write("realm config: " + x.Message); }
				SetStatus("Ready to play", Theme.Good);
				detail.Text = "The game is up to date  ·  " + manifest.Files.Count + " files, " + Fmt(manifest.TotalBytes);
				// "--play" launches right after a clean scan; an Auto run with nothing to do
				// closes instead.
				if (args != null && Array.IndexOf(args, "--play") >= 0) { Play(); return; }
				if (Auto) { Log.Write("auto: up to date, exiting"); Close(); return; }
			} else if (fresh && sync.Missing.Count > manifest.Files.Count / 2) {
				mode = Mode.Install;
				mainBtn.Text = "INSTALL";
				bar.Value = 0;
				SetStatus("Ready to install", Theme.Text);
				detail.Text = Fmt(sync.MissingBytes) + " to download into " + Settings.InstallDir + "  ·  you can pause and resume at any time";
				long free = Sync.FreeBytes(Settings.InstallDir);
				// When free space is known and too small, the status asks for another folder; an
				// Auto run closes here.
				if (free >= 0 && free < sync.MissingBytes) {
					SetStatus("Not enough free space: " + Fmt(free) + " free, " + Fmt(sync.MissingBytes) + " needed. Choose another folder.", Theme.Bad);
					if (Auto) { Close(); return; }
				} else if (Auto) { StartDownload(); return; }
			} else {
				mode = Mode.Update;
				mainBtn.Text = "UPDATE";
				SetStatus("Update available", Theme.Warn);
				detail.Text = sync.Missing.Count + " file(s) changed, " + Fmt(sync.MissingBytes) + " to download";
				// Auto runs start the download for updates as well as installs.
				if (Auto) StartDownload();
			}
		}

		// ---- actions ----
		void MainAction() {
			switch (mode) {
				case Mode.NeedFolder: ChooseFolder(true); break;
				case Mode.Error:
					// RETRY after a failed server fetch reloads everything; any other Error
					// retries the scan.
					if (offline && info == null) { offline = false; BeginLoad(); }
					else StartSync(false);
					break;
				case Mode.Install:
				case Mode.Update:
					StartDownload();
					break;
				case Mode.Ready:
					Play();
					break;
				default: break;
			}
		}

		/// <summary>
		/// Needs a sync with a Missing list, so it only follows a scan that reached AfterScan.
		/// </summary>
		void StartDownload() {
			mode = Mode.Busy;
			mainBtn.Enabled = false;
			cancelBtn.Visible = true;
			miVerify.Enabled = false; miFolder.Enabled = false;
			SetStatus("Downloading…", Theme.Text);
			cts = new CancellationTokenSource();
			var ct = cts.Token;
			Log.Write("download start: " + sync.Missing.Count + " files, " + Fmt(sync.MissingBytes));
			Task.Run(() => {
				try {
					// After downloading, a quick rescan runs and AfterScan decides again, so a
					// finished download ends in Ready through the same path.
					sync.Download(ct);
					Log.Write("download done");
					sync.Scan(ct, false);
					BeginInvoke((Action)AfterScan);
				} catch (OperationCanceledException) {
					Log.Write("download paused");
					// A paused download goes to Update mode, so RESUME calls StartDownload again.
					BeginInvoke((Action)(() => { Idle(); mode = Mode.Update; mainBtn.Text = "RESUME"; SetStatus("Paused", Theme.Muted); detail.Text = "Press Resume to continue where you left off."; }));
				} catch (Exception x) {
					Log.Write("download: " + x);
					BeginInvoke((Action)(() => {
						Idle(); mode = Mode.Update; mainBtn.Text = "RETRY";
						// Only the first line of the error text is shown in the status.
						SetStatus("Download problem: " + x.Message.Split('\r')[0], Theme.Bad);
						detail.Text = "Press Retry — finished files are kept.";
						if (Auto) Close();
					}));
				}
			});
		}

		void Play() {
			// Controller players get preparation first, unless one is already running.
			if (PlayControls.IsController && !PlayControls.WoWpadXReady && !ctrlBusy) {
				PrepareController(() => PlayNow());
				return;
			}
			PlayNow();
		}

		void PlayNow() {
			try {
				string exe = Path.Combine(Settings.InstallDir, GameExe());
				// Stops before touching realm settings when the executable is missing.
				if (!File.Exists(exe)) { SetStatus("Game executable not found: " + exe, Theme.Bad); return; }
				// Realm settings and the proxy are set up before the game starts; failures are
				// logged and the game still starts.
				if (sync != null) {
					try { sync.ConfigureRealm(); } catch (Exception x) { Log.Write("realm config: " + x.Message); }
					try { sync.StartRealmProxy(); } catch (Exception x) { Log.Write("realm proxy: " + x.Message); }
				}
				try { PlayControls.Apply(Settings.InstallDir, PlayControls.IsController, false, Log.Write); } catch (Exception x) { Log.Write("controls apply: " + x.Message); }
				// A helper start failure shows a warning but does not stop the launch.
				if (PlayControls.IsController) try {
					PlayControls.StartWoWpadX(Log.Write);
				}
					catch (Exception x) { Log.Write("controls start: " + x.Message); SetStatus("Controller helper did not start: " + x.Message, Theme.Warn); }
				var psi = new ProcessStartInfo(exe);
				psi.WorkingDirectory = Settings.InstallDir;
				// Started through the shell with the install folder as working directory.
				psi.UseShellExecute = true;
				Process game = Process.Start(psi);
				_game = game;
				Log.Write("game started: " + exe);
				// Mode is set back to Ready so the button plays again once the launcher returns.
				mode = Mode.Ready;

				// the guard watches in its own task; the launcher hides while the game runs
				// and comes back once it has exited
				if (Settings.CloseOnPlay) MinimizeToTray();
				else WindowState = FormWindowState.Minimized;
				// Copies for the guard task, taken now so a later scan or folder change does not
				// change what gets cleaned up.
				Sync s = sync;
				// Without server info the guard uses default rules.
				GuardRules rules = info != null ? info.Guard : GuardRules.Defaults();
				string dir = Settings.InstallDir;
				IntPtr iconHandle = IntPtr.Zero;
				try { if (Icon != null) iconHandle = Icon.Handle; } catch { }
				Log.Write("guard: " + (rules.Enabled ? "watching (" + rules.Processes.Count + " programs, " + rules.Modules.Count + " modules)" : "disabled by server"));
				Task.Run(() => {
					string detection = null;
					// A non-null result is treated as the detection text. If the guard throws, the
					// task waits for the game to exit so cleanup still happens after the game
					// ends.
					try { detection = Guard.Watch(game, dir, rules, Log.Write, "LanroLio", iconHandle); }
					catch (Exception x) { Log.Write("guard loop: " + x.Message); try { if (game != null) game.WaitForExit(); } catch { } }
					_game = null;
					// After the game ends, the realm proxy is stopped and the realm settings are
					// scrubbed, and the controller helper is stopped and the control settings
					// applied again.
					try { if (s != null) { s.StopRealmProxy(); s.ScrubRealm(); } Log.Write("game exited, realm files cleared, proxy stopped"); } catch (Exception x) { Log.Write("scrub: " + x.Message); }
					PlayControls.StopWoWpadX(Log.Write);
					try { PlayControls.Apply(dir, PlayControls.IsController, false, Log.Write); } catch (Exception x) { Log.Write("controls apply: " + x.Message); }
					try {
						// Both outcomes bring the window back; a detection also explains why the
						// game was closed.
						BeginInvoke((Action)(() => {
							if (detection != null) {
								RestoreFromTray();
								SetStatus("Game closed by the guard", Theme.Bad);
								detail.Text = detection + "  ·  close it and press Play again";
								MessageBox.Show(this, "The game was closed because a cheat, debugger or injection tool was detected:\r\n\r\n" + detection + "\r\n\r\nClose that program and press Play again.", "LanroLio Guard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
							} else {
								RestoreFromTray();
								SetStatus("Ready to play", Theme.Good);
							}
						}));
					} catch { }
				});
			} catch (Exception x) { Log.Write("play: " + x); SetStatus("Could not start the game: " + x.Message, Theme.Bad); }
		}

		void RenderProgress() {
			// Only runs while busy and a sync exists.
			if (mode != Mode.Busy || sync == null) return;
			Progress p = sync.P;
			// The total is at least 1 to avoid division by zero. The bar counts in thousandths:
			// 250 MB done of 1000 MB gives 250.
			long total = Math.Max(1, p.BytesTotal);
			bar.Value = (int)Math.Min(1000, p.BytesDone * 1000 / total);
			// Scanning shows a file count; downloading shows bytes, percent, speed and time left.
			if (p.Phase == "scanning") {
				SetStatus("Checking the game files…  " + p.FilesDone + " / " + p.FilesTotal, Theme.Text);
				detail.Text = p.Current;
			} else if (p.Phase == "downloading") {
				string eta = "";
				// The time left is only shown above 1 byte per second with bytes remaining: 5,400
				// s shows as "1h 30m", 90 s as "1m 30s", 45 s as "45s".
				if (p.Speed > 1 && p.BytesTotal > p.BytesDone) {
					double secs = (p.BytesTotal - p.BytesDone) / p.Speed;
					eta = secs > 3600 ? string.Format("{0:0}h {1:00}m", Math.Floor(secs / 3600), Math.Floor((secs % 3600) / 60))
						: (secs > 60 ? string.Format("{0:0}m {1:00}s", Math.Floor(secs / 60), Math.Floor(secs % 60)) : string.Format("{0:0}s", secs));
				}
				SetStatus(string.Format("Downloading…  {0} / {1}  ({2:0.0}%)", Fmt(p.BytesDone), Fmt(p.BytesTotal), p.BytesDone * 100.0 / total), Theme.Text);
				detail.Text = string.Format("{0} of {1} files  ·  {2}/s{3}  ·  {4}", p.FilesDone, p.FilesTotal, Fmt((long)p.Speed), eta.Length > 0 ? "  ·  about " + eta + " left" : "", p.Current);
			}
		}

		/// <summary>
		/// Uses binary units: 1,610,612,736 bytes is "1.50 GB", 1023 is "1023 B", and a negative
		/// size such as unknown free space is "?".
		/// </summary>
		static string Fmt(long b) {
			if (b < 0) return "?";
			if (b >= (1L << 30)) return string.Format("{0:0.00} GB", b / 1073741824.0);
			if (b >= (1L << 20)) return string.Format("{0:0.0} MB", b / 1048576.0);
			if (b >= (1L << 10)) return string.Format("{0:0} KB", b / 1024.0);
			return b + " B";
		}
	}
}
