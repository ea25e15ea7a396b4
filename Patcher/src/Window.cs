/*
 * Draws a borderless launcher window by hand and drives its update check. A 33 ms timer advances
 * the ember particles and eases the shown progress toward the real fraction, then asks for a
 * repaint, and OnPaint renders everything from fields. Once the window is shown, a
 * BackgroundWorker fetches the manifest and runs the Updater while a thread-pool item fetches
 * invite counts; both only write fields (news, status, fraction, community) that the next paint
 * reads. Finished turns the worker's outcome into an open portal, a close-and-relaunch, or a
 * delayed screenshot. Hover and click both map points to a Hot zone through At, so what lights up
 * is what a click acts on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The patcher's window, drawn by hand on a borderless form.
//
//   Background   sfondo.jpg  scaled to cover, darkened at the top and the bottom
//   Embers       rise off the hearth
//   Emblem       logo.png  floats at the top
//   Rails        settings / site at the head, MIN | X at the right
//   News         panel with notices
//   Plate        status, progress, credit
//   PLAY         a portal: dim while it waits, it pulses and bursts when it is ready
//   TALK         the Discord panel, with live counts
class Window : Form
{
	/// <summary>
	/// Every rectangle below, the backdrop bitmap and the screenshot are laid out in these pixel
	/// units, so changing W or H means moving the boxes too.
	/// </summary>
	const int W = 1100, H = 640;
	/// <summary>
	/// None doubles as the zone where a left press starts a window drag.
	/// </summary>
	enum Hot { None, Play, Settings, Discord, Site, Min, Close, Credit }

	/// <summary>
	/// Shorthand for Program.S, read afresh on each use; the colour fields below instead read
	/// Program.S once, when the type initializes.
	/// </summary>
	static Skin K { get { return Program.S; } }
	// The tile only has a reason to exist once there is somewhere to go.
	static bool CommunityOn { get { return K.showCommunity && (K.discordInvite != "" || Program.Preview); } }

	static readonly Color Gold = Skin.Hex(Program.S.gold);
	static readonly Color Bronze = Skin.Hex(Program.S.bronze);
	static readonly Color Night = Skin.Hex(Program.S.night);
	static readonly Color Cream = Skin.Hex(Program.S.cream);
	static readonly Color Blurple = Skin.Hex(Program.S.accent);
	static readonly Color FireColor = Skin.Hex(Program.S.fire);
	/// <summary>
	/// Night moved 7% toward white; for example, a Night of (10,10,20) gives (27,27,36) after
	/// truncation.
	/// </summary>
	static readonly Color Panel = Mix(Night, Color.White, 0.07);

	/// <summary>
	/// The same rectangles are both drawn in OnPaint and tested in At, so a plate's outline is
	/// exactly its clickable area.
	/// </summary>
	static readonly Rectangle PlayBox = new Rectangle(418, 478, 264, 78);
	static readonly Rectangle SettingsBox = new Rectangle(20, 18, 170, 38);
	static readonly Rectangle SiteBox = new Rectangle(200, 18, 136, 38);
	static readonly Rectangle MinBox = new Rectangle(1004, 18, 36, 36);
	static readonly Rectangle CloseBox = new Rectangle(1046, 18, 36, 36);
	static readonly Rectangle NewsBox = new Rectangle(22, 418, 358, 158);
	static readonly Rectangle DiscordBox = new Rectangle(720, 418, 358, 158);
	/// <summary>
	/// JoinBox sits inside DiscordBox and is never hit-tested on its own, so a click on it counts
	/// as a click on the whole tile.
	/// </summary>
	static readonly Rectangle JoinBox = new Rectangle(738, 520, 322, 40);
	static readonly Rectangle CreditBox = new Rectangle(846, 587, 232, 20);

	/// <summary>
	/// Positions and sizes are in pixels, velocities in pixels per tick, and life and age are
	/// counted in timer ticks.
	/// </summary>
	class Ember { public float x, y, vx, vy, size, life, age; }
	// The pinpricks that rise off the hearth.

	static Color Mix(Color a, Color b, double t)
	{
		// Blends each channel linearly and truncates, dropping alpha so the result is opaque;
		// Mix(Black, White, 0.5) gives (127,127,127).
		return Color.FromArgb(
			(int)(a.R + (b.R - a.R) * t),
			(int)(a.G + (b.G - a.G) * t),
			(int)(a.B + (b.B - a.B) * t));
	}

	static Image Logo()
	{
		// A logo.png beside the program wins over the built-in one.
		var file = Path.Combine(Program.Here, "logo.png");
		// The bytes are copied into a Bitmap so the image depends neither on the file nor on the
		// stream, which are both released; any failure falls through to the embedded resource.
		try
		{
			if (File.Exists(file))
				using (var raw = new MemoryStream(File.ReadAllBytes(file)))
				using (var held = Image.FromStream(raw))
					return new Bitmap(held);
		}
		catch (Exception) { }

		return Res("logo.png");
	}

	static Image Res(string name)
	{
		// The name must match an embedded manifest resource name exactly.
		return Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(name));
	}

	// Only the UI thread touches the controls. The worker and the thread pool only set fields and
	// ask for a repaint.
	readonly string dir;
	/// <summary>
	/// When set, the window stays invisible and Finished saves a capture to this path, then closes.
	/// </summary>
	readonly string shot;
	readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
	/// <summary>
	/// A Windows Forms timer, so Tick runs on the UI thread; 33 ms is about thirty frames a second.
	/// </summary>
	readonly Timer clock = new Timer { Interval = 33 };
	/// <summary>
	/// All animation phases are computed from this clock rather than from tick counts, so a late
	/// tick does not slow the waves.
	/// </summary>
	readonly Stopwatch time = Stopwatch.StartNew();
	readonly Random random = new Random();
	readonly List<Ember> embers = new List<Ember>();
	readonly Bitmap back;            // the night sky is always the same pixels: paint it once, blit it each frame
	readonly Image logo = Logo();

	/// <summary>
	/// The worker replaces this list whole and never edits it, so paint walks one complete list.
	/// </summary>
	List<News> news = new List<News>();
	string status = Program.S.connectText;
	/// <summary>
	/// Written from the thread pool and read by paint; null hides the counts line.
	/// </summary>
	volatile string community;
	/// <summary>
	/// fraction is the true progress from 0 to 1; shown is the eased copy that Step moves toward it
	/// and the bar draws.
	/// </summary>
	double fraction;
	double shown;
	/// <summary>
	/// Seconds on the stopwatch when the portal opened, or -1 before; the flash and the ripple are
	/// timed from it.
	/// </summary>
	double readyAt = -1;
	/// <summary>
	/// restart makes FormClosing relaunch the program.
	/// </summary>
	bool restart, ready;            // ready: the work is over and the portal is open
	/// <summary>
	/// Time of the last repaint request from the download callback, used to throttle them.
	/// </summary>
	DateTime last = DateTime.MinValue;
	Hot hot;
	/// <summary>
	/// The mouse's offset inside the window at the press; non-null only while a drag is under way.
	/// </summary>
	Point? drag;

	readonly Font big = new Font(Program.S.fontTitle, 25f, FontStyle.Bold);
	readonly Font title = new Font(Program.S.fontTitle, 13f, FontStyle.Bold);
	readonly Font label = new Font(Program.S.fontBody, 10f, FontStyle.Bold);
	readonly Font small = new Font(Program.S.fontBody, 9.5f);

	public Window(string dir, Point? pos, string shot)
	{
		this.dir = dir;
		this.shot = shot;
		// With a screenshot path the window is fully transparent and left off the taskbar, so the
		// capture runs unseen.
		if (shot != null) { Opacity = 0; ShowInTaskbar = false; }

		Text = Program.S.name;
		FormBorderStyle = FormBorderStyle.None;
		ClientSize = new Size(W, H);
		DoubleBuffered = true;
		KeyPreview = true;
		BackColor = Night;
		Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
		// A null pos centres the window; otherwise its top-left corner goes to that screen point.
		if (pos == null) StartPosition = FormStartPosition.CenterScreen;
		else { StartPosition = FormStartPosition.Manual; Location = pos.Value; }

		// The window region takes the cut-corner shape so the corners are transparent and take no
		// clicks; the 18 matches the frame drawn last in OnPaint.
		using (var shape = Cut(new Rectangle(0, 0, W, H), 18)) Region = new Region(shape);
		back = Backdrop();
		// Each ember is pre-aged to a random point of its life and moved up to match, so the first
		// frame shows a scattered field instead of all starting together; with embers off the loop
		// runs zero times.
		for (int i = 0; i < (K.embers ? 90 : 0); i++) { var e = Spawn(); e.age = (float)random.NextDouble() * e.life; e.y += e.vy * e.age; embers.Add(e); }

		// State advances before the repaint, so each frame shows the newest step.
		clock.Tick += (s, e) => { Step(); Invalidate(); };
		worker.DoWork += Work;
		worker.ProgressChanged += (s, e) => Invalidate();
		worker.RunWorkerCompleted += Finished;
		// The work starts only once the window is on screen, and the timer starts first so the
		// animation runs during the fetch.
		Shown += (s, e) =>
		{
			clock.Start();
			worker.RunWorkerAsync();
			// Counts are fetched alongside the update; preview skips it because Work fills in
			// sample counts.
			System.Threading.ThreadPool.QueueUserWorkItem(delegate { if (!Program.Preview) community = Community(); });
		};
		// The corner is saved first, as "x,y" for ParsePoint, so the relaunch opens where this one was;
		// a minimised window has no corner worth keeping, and before the install folder exists there
		// is nowhere to keep it.
		// The relaunch passes "--server " followed by Program.Server.
		FormClosing += delegate
		{
			if (Directory.Exists(dir) && WindowState == FormWindowState.Normal) File.WriteAllText(Path.Combine(dir, "posizione_finestra.txt"), Location.X + "," + Location.Y);
			if (restart) Process.Start(Assembly.GetExecutingAssembly().Location, "--server " + Program.Server);
		};
	}

	protected override CreateParams CreateParams
	{
		// Borderless forms lack the minimise style; adding it lets the taskbar minimise and
		// restore the window.
		get { CreateParams cp = base.CreateParams; cp.Style |= 0x00020000; // WS_MINIMIZEBOX
			return cp; }
	}

	static Bitmap Backdrop()
	{
		// A premultiplied format is the fastest for GDI+ to blit, which matters as it is copied
		// every frame.
		var pic = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
		using (var g = Graphics.FromImage(pic))
		using (var photo = Res("sfondo.jpg"))
		{
			g.InterpolationMode = InterpolationMode.HighQualityBicubic;
			// The larger ratio makes the picture cover both sides, and the overhang is centred; a
			// 1920×1080 picture scales by 0.593 to 1138 wide, losing 19 px at each side.
			float scale = Math.Max((float)W / photo.Width, (float)H / photo.Height);
			g.DrawImage(photo, (W - photo.Width * scale) / 2, (H - photo.Height * scale) / 2, photo.Width * scale, photo.Height * scale);
			// Each brush rectangle starts a pixel before and ends at the edge of its fill, so the
			// gradient's span covers every filled row; the top fades from alpha 190 to clear over
			// 130 px.
			using (var top = new LinearGradientBrush(new Rectangle(0, 0, W, 131), Color.FromArgb(190, Night), Color.FromArgb(0, Night), 90))
				g.FillRectangle(top, 0, 0, W, 130);
			// The lower half darkens toward alpha 245 at the bottom, under the panels, status line
			// and bar.
			using (var bottom = new LinearGradientBrush(new Rectangle(0, 329, W, 312), Color.FromArgb(0, Night), Color.FromArgb(245, Night), 90))
				g.FillRectangle(bottom, 0, 330, W, 310);
		}
		return pic;
	}

	// Online and member counts of the invite. Asked for off the main thread:
	// the page must never be able to make the button sit still.
	static string Community()
	{
		// A null result leaves the tile shown with no counts line.
		if (String.IsNullOrEmpty(K.discordInvite)) return null;
		try
		{
			using (var web = new WebClient())
			{
				web.Headers[HttpRequestHeader.UserAgent] = "AegisPatcher";
				// A network error, bad JSON or a missing key all throw and end in the catch, so
				// any failure just hides the counts.
				var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
					web.DownloadString("https://discord.com/api/v9/invites/" + K.discordInvite + "?with_counts=true"));
				int members = Convert.ToInt32(body["approximate_member_count"]);
				int online = Convert.ToInt32(body["approximate_presence_count"]);
				if (members < 10) return null;   // A near-empty room is better left a secret.
				// For 312 online and 5000 members this yields "312 online   |   5000 members",
				// with no thousands separator.
				return online + " online" + "   |   " + members + " members";
			}
		}
		catch (Exception) { return null; }
	}

	Ember Spawn()
	{
		// Embers start between y 380 and 650, partly below the 640-pixel edge, and climb 0.5 to 2
		// px a tick while drifting at most 0.35 px sideways.
		return new Ember
		{
			x = (float)random.NextDouble() * W,
			y = 380 + (float)random.NextDouble() * 270,       // The sky above the rails stays empty night.
			vx = (float)(random.NextDouble() - 0.5) * 0.7f,
			vy = -(0.5f + (float)random.NextDouble() * 1.5f),
			// Mostly specks, a few embers worth looking at: cubing the draw keeps most of them small.
			size = 1.2f + (float)Math.Pow(random.NextDouble(), 3) * 3.6f,
			life = 90 + random.Next(220)
		};
	}

	// The UI thread's half: nothing here is called by another thread, so nothing needs a lock.
	void Step()
	{
		// Dead or off-screen embers are replaced in place, so the count stays fixed from the
		// constructor on.
		for (int i = 0; i < embers.Count; i++)
		{
			var e = embers[i];
			e.age++;
			// A sine sway of up to 0.45 px a tick, phase-shifted by index so neighbours don't move
			// in step.
			e.x += e.vx + (float)Math.Sin((e.age + i * 17) / 19.0) * 0.45f;
			e.y += e.vy;
			if (e.age > e.life || e.y < -5) embers[i] = Spawn();
		}
		// Each tick closes 18% of the gap: from 0 toward 1, shown is 0.18 after one tick and about
		// 0.86 after ten.
		shown += (fraction - shown) * 0.18;               // The bar glides; it should never teleport.
	}

	// Runs on the worker: no controls here. What it learns goes into fields until the window repaints.
	void Work(object sender, DoWorkEventArgs e)
	{
		// Preview returns false, so Finished takes the nothing-to-update branch and opens the
		// portal even with no game file.
		if (Program.Preview)
		{
			// Somewhere to look at the window when no one has been able to reach the server.
			news = new List<News> {
				new News { en = "Welcome! This is how your news will look." },
				new News { en = "Patch 1.2: new dungeon and balance changes." },
				new News { en = "Weekend event: double drops." }
			};
			community = "312 online" + "   |   " + "5,000 members";
			e.Result = false;
			return;
		}

		// Thrown exceptions reach Finished as e.Error; this one is not a WebException, so its
		// message is shown and the portal stays shut.
		if (String.IsNullOrEmpty(Program.S.publicKey) || String.IsNullOrEmpty(Program.S.patchUrl))
			throw new InvalidDataException("skin.json needs patchUrl and publicKey. Run Publisher.exe once.");

		var manifest = Updater.Fetch();
		// News is kept when the manifest has none, and the progress report only triggers a repaint
		// so news appears before any download.
		news = manifest.news ?? news;
		worker.ReportProgress(0);

		// An update writes into the game before it finishes; that needs the game to be shut, and worth saying so.
		if (GameRunning()) throw new IOException(Program.T(
			"Chiudi il gioco, poi riapri il patcher.", "Close the game, then reopen the patcher."));

		// Run's result is cast to bool in Finished, where true means close and relaunch.
		e.Result = new Updater(dir).Run(manifest, delegate(string name, long done, long total)
		{
			// A total of zero counts as done rather than dividing by zero.
			fraction = total > 0 ? (double)done / total : 1;
			// Sizes over 100000 bytes show whole mebibytes by shifting right 20 bits: 5,000,000 of
			// 20,000,000 reads "4 / 19 MB".
			status = total > 100000 ? name + "   " + (done >> 20) + " / " + (total >> 20) + " MB" : name;
			if ((DateTime.Now - last).TotalMilliseconds > 100) { last = DateTime.Now; worker.ReportProgress(0); }
		});
		// At most ten repaints a second.
	}

	bool GameRunning()
	{
		// Matches processes by the game's file name without extension, then by path so a
		// same-named program elsewhere is ignored.
		foreach (var other in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Program.Game)))
		{
			// Only our own client, not some other copy that happens to be running.
			try { if (other.MainModule.FileName.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; }
			catch (Win32Exception) { return true; }                         // Admin's, so it is playing.
			catch (InvalidOperationException) { }                           // Just left.
		}
		return false;
	}

	// The worker is done; from here on only the UI thread talks.
	void Finished(object sender, RunWorkerCompletedEventArgs e)
	{
		// The game file is checked after the work, so the portal only opens on a file that is
		// really there.
		bool present = File.Exists(Path.Combine(dir, Program.Game));
		// Only a WebException with the game present still allows play; every other error shows its
		// message with the portal shut.
		if (e.Error != null)
		{
			// Refused, closed mid-way, or simply not home yet: none of them takes the game away.
			status = e.Error is WebException ? Program.T("Sito non raggiungibile: aggiornamenti non controllati.", "Website unreachable: updates not checked.") : e.Error.Message;
			ready = present && e.Error is WebException;
		}
		else if ((bool)e.Result)
		{
			// A true result skips the portal and the screenshot: the window closes and FormClosing
			// relaunches.
			restart = true;
			Close();
			return;
		}
		else
		{
			fraction = 1;
			status = Program.S.readyText;
			// On success the portal opens if the game exists, or always in preview.
			ready = present || Program.Preview;
		}

		if (ready) readyAt = time.Elapsed.TotalSeconds;   // The flash and the burst answer a find, not a miss.
		Invalidate();

		if (shot != null)
		{
			var timer = new Timer { Interval = 3000 };    // Give it a few frames to finish drawing.
			// The capture is taken whether or not the portal opened, and the window then closes.
			timer.Tick += delegate { timer.Stop(); using (var pic = new Bitmap(W, H)) { DrawToBitmap(pic, new Rectangle(0, 0, W, H)); pic.Save(shot); } Close(); };
			timer.Start();
		}
	}

	void Play()
	{
		// Both Enter and a click land here, so both are gated on ready.
		if (!ready) return;
		// The window closes only when the game started; a failure stays open with its message in
		// the status line.
		try { Process.Start(new ProcessStartInfo(Path.Combine(dir, Program.Game), Program.S.gameArgs) {
			WorkingDirectory = dir, UseShellExecute = true }); Close(); }
		catch (Win32Exception ex) { status = ex.Message; }
	}

	void Open(string what)
	{
		// Shell execute lets the same call run the settings tool or open a web address in the
		// default browser.
		try { Process.Start(new ProcessStartInfo(what) { WorkingDirectory = dir, UseShellExecute = true }); }
		catch (Win32Exception ex) { status = ex.Message; }
	}

	/// <summary>
	/// Checked against the disk on each call, so a tool that appears later lights up without a
	/// restart.
	/// </summary>
	bool HasConfig { get { return K.settingsExe != "" && File.Exists(Path.Combine(dir, K.settingsExe)); } }

	Hot At(Point p)
	{
		// The first match wins, so this order settles overlaps; Settings and Site only exist when
		// named, the same test OnPaint draws them by.
		if (CloseBox.Contains(p)) return Hot.Close;
		if (CreditBox.Contains(p)) return Hot.Credit;
		if (MinBox.Contains(p)) return Hot.Min;
		if (K.settingsExe != "" && SettingsBox.Contains(p)) return Hot.Settings;
		if (K.siteLabel != "" && SiteBox.Contains(p)) return Hot.Site;
		if (PlayBox.Contains(p)) return Hot.Play;
		if (CommunityOn && DiscordBox.Contains(p)) return Hot.Discord;
		return Hot.None;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// The window follows the cursor minus the grab offset, keeping that point under the
		// pointer: a press at (500,300) with the cursor at (900,500) puts the window at (400,200).
		if (drag != null) { Location = new Point(Cursor.Position.X - drag.Value.X, Cursor.Position.Y - drag.Value.Y); return; }

		hot = At(e.Location);
		// The hand shows only where a click acts: on Play only once ready, on Settings only when
		// the tool exists.
		Cursor = (hot != Hot.None && (hot != Hot.Play || ready) && (hot != Hot.Settings || HasConfig)) ? Cursors.Hand : Cursors.Default;
	}

	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = Hot.None; }

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		// Presses on a control never start a drag, so buttons cannot move the window.
		if (e.Button == MouseButtons.Left && At(e.Location) == Hot.None) drag = e.Location;
		// The window has no title bar, so the only way to move its position is the art itself.
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		// Ending a drag swallows the release, so letting go over a control does not trigger it.
		if (drag != null) { drag = null; return; }
		if (e.Button != MouseButtons.Left) return;
		switch (At(e.Location))
		{
			case Hot.Close: Close(); break;
			case Hot.Min: WindowState = FormWindowState.Minimized; break;
			// Each case repeats its own check, as At tests labels and names but not whether the
			// file or address exists.
			case Hot.Settings: if (HasConfig) Open(Path.Combine(dir, K.settingsExe)); break;
			case Hot.Site: if (K.siteUrl != "") Open(K.siteUrl); break;
			case Hot.Discord: if (CommunityOn) Open("https://discord.gg/" + K.discordInvite); break;
			case Hot.Play: Play(); break;
			case Hot.Credit: if (K.creditUrl != "") Open(K.creditUrl); break;
		}
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// KeyPreview, set in the constructor, lets the form see these keys first.
		if (e.KeyCode == Keys.Return) Play();
		if (e.KeyCode == Keys.Escape) Close();
	}

	// A rectangle with its corners cut off.
	static GraphicsPath Cut(Rectangle r, int c)
	{
		var p = new GraphicsPath();
		// Corners are cut c pixels along each edge; Rectangle(0,0,1100,640) with 18 starts at
		// (18,0), then (1082,0) and (1100,18).
		p.AddPolygon(new[] { new Point(r.Left + c, r.Top), new Point(r.Right - c, r.Top), new Point(r.Right, r.Top + c),
			new Point(r.Right, r.Bottom - c), new Point(r.Right - c, r.Bottom), new Point(r.Left + c, r.Bottom),
			new Point(r.Left, r.Bottom - c), new Point(r.Left, r.Top + c) });
		return p;
	}

	static void Glow(Graphics g, float x, float y, float rx, float ry, Color color, int alpha)
	{
		using (var shape = new GraphicsPath())
		{
			shape.AddEllipse(x - rx, y - ry, rx * 2, ry * 2);
			using (var wash = new PathGradientBrush(shape))
			{
				// Alpha is clamped because callers pass waving values; a brazier's 85 + 35 ×
				// flicker spans 50 to 120, and the portal's can exceed 140.
				wash.CenterColor = Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color);
				wash.SurroundColors = new[] { Color.FromArgb(0, color) };
				g.FillPath(wash, shape);
			}
		}
	}

	static void Plate(Graphics g, Rectangle r, Color fill, Color edge, int cut)
	{
		using (var shape = Cut(r, cut))
		using (var fade = new SolidBrush(fill))
		using (var rim = new Pen(edge, 1.4f))
		{
			g.FillPath(fade, shape);
			g.DrawPath(rim, shape);
		}
	}

	static void Write(Graphics g, string text, Font font, Color color, RectangleF box, StringAlignment align)
	{
		// One line, vertically centred, with an ellipsis when the text does not fit.
		using (var ink = new SolidBrush(color))
		using (var fmt = new StringFormat(StringFormatFlags.NoWrap) { Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
			g.DrawString(text, font, ink, box, fmt);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		// Drawing order is stacking order: backdrop, glows, embers, emblem, rails, panels, portal,
		// text, bar, and finally the frame.
		Graphics g = e.Graphics;
		double seconds = time.Elapsed.TotalSeconds;
		g.DrawImageUnscaled(back, 0, 0);

		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

		// Braziers along the walls, with a heart at the centre.
		// Each glows entry gives x, y and radius, converted to floats on every frame.
		float[][] glows = K.glows.Select(v => new[] { (float)v[0], (float)v[1], (float)v[2] }).ToArray();
		for (int i = 0; i < glows.Length; i++)
		{
			// Two slow waves plus one quick one: a brazier, not a strobe.
			double flicker = Math.Sin(seconds * 9 + i * 2.1) * 0.5 + Math.Sin(seconds * 15.7 + i) * 0.3 + Math.Sin(seconds * 3.3 + i * 4) * 0.2;
			float glowR = glows[i][2] * (float)(1 + flicker * 0.12);
			Glow(g, glows[i][0], glows[i][1], glowR, glowR * 0.85f, FireColor, 85 + (int)(flicker * 35));
		}

		// The ring wakes up when there is somewhere to go, not earlier.
		double flash = ready ? Math.Min(1, (seconds - readyAt) / 1.2) : shown * 0.5;
		// With no portal position no ring is drawn; its radii run from 90 by 95 up to 200 by 195.
		if (K.portal != null) Glow(g, K.portal[0], K.portal[1], 90 + (float)(flash * 110), 95 + (float)(flash * 100), FireColor, 45 + (int)(flash * 80 + Math.Sin(seconds * 2) * 15));

		// Embers fade in as they rise and fade out before they die.
		foreach (var ember in embers)
		{
			// Fades in over the first 20 ticks and out over the last 40: age 10 gives 0.5, and ten
			// ticks before death 0.25.
			float life = Math.Min(1, Math.Min(ember.age / 20, (ember.life - ember.age) / 40));
			if (life <= 0) continue;
			Glow(g, ember.x, ember.y, ember.size * 3.2f, ember.size * 3.2f, FireColor, (int)(110 * life));
			using (var ink = new SolidBrush(Color.FromArgb((int)(235 * life), Mix(FireColor, Color.White, 0.55))))
				g.FillEllipse(ink, ember.x - ember.size / 2, ember.y - ember.size / 2, ember.size, ember.size * 1.3f);
		}

		g.InterpolationMode = InterpolationMode.HighQualityBilinear;

		// Emblem: the crest, floating at the top with a drop shadow.
		float size = 262;
		// The emblem keeps its aspect ratio at 262 px wide and bobs 3 px up and down.
		float scale = (float)logo.Height / logo.Width;
		float height = size * scale;
		float bob = (float)Math.Sin(seconds * 1.4) * 3;
		Glow(g, W / 2, 14 + height / 2, 190, 115, Color.Black, 150);
		g.DrawImage(logo, W / 2 - size / 2, 12 + bob, size, height);

		// The rail's controls, each one its own plate.
		// The cog shows whenever a settings tool is named; it stays dim until the file exists.
		bool config = HasConfig;
		if (K.settingsExe != "")
		{
			// The hover highlight only shows when the tool exists, matching the cursor rule in
			// OnMouseMove.
			Plate(g, SettingsBox, Color.FromArgb(hot == Hot.Settings && config ? 230 : 165, Panel.R, Panel.G, Panel.B), hot == Hot.Settings && config ? Gold : Bronze, 9);
			Gear(g, SettingsBox.X + 24, SettingsBox.Y + 19, config ? Gold : Bronze);
			Write(g, K.settingsLabel, label, config ? Cream : Color.FromArgb(140, 128, 112), new RectangleF(SettingsBox.X + 40, SettingsBox.Y, SettingsBox.Width - 44, SettingsBox.Height), StringAlignment.Center);
		}
		if (K.siteLabel != "")
		{
			Plate(g, SiteBox, Color.FromArgb(hot == Hot.Site ? 230 : 165, Panel.R, Panel.G, Panel.B), hot == Hot.Site ? Gold : Bronze, 9);
			Write(g, K.siteLabel, label, Cream, SiteBox, StringAlignment.Center);
		}
		Plate(g, MinBox, Color.FromArgb(hot == Hot.Min ? 230 : 140, Panel.R, Panel.G, Panel.B), hot == Hot.Min ? Gold : Bronze, 8);
		Plate(g, CloseBox, hot == Hot.Close ? Color.FromArgb(235, 150, 34, 24) : Color.FromArgb(140, Panel.R, Panel.G, Panel.B), hot == Hot.Close ? Gold : Bronze, 8);
		using (var glyph = new Pen(Cream, 1.8f))
		{
			g.DrawLine(glyph, MinBox.X + 12, MinBox.Y + 19, MinBox.X + 24, MinBox.Y + 19);
			g.DrawLine(glyph, CloseBox.X + 12, CloseBox.Y + 12, CloseBox.X + 24, CloseBox.Y + 24);
			g.DrawLine(glyph, CloseBox.X + 24, CloseBox.Y + 12, CloseBox.X + 12, CloseBox.Y + 24);
		}

		// News
		if (K.showNews)
		{
			Plate(g, NewsBox, Color.FromArgb(205, Panel.R, Panel.G, Panel.B), Color.FromArgb(170, Bronze), 14);
			Write(g, K.newsTitle, title, Gold, new RectangleF(NewsBox.X + 14, NewsBox.Y + 8, 330, 28), StringAlignment.Near);
			int y = NewsBox.Y + 46;
			// At most three items of 36 px each, which fits the 158-pixel panel below its title.
			foreach (var item in news.Take(3))
			{
				using (var dot = new SolidBrush(Gold)) g.FillPolygon(dot, new[] { new Point(NewsBox.X + 20, y + 3), new Point(NewsBox.X + 25, y + 9), new Point(NewsBox.X + 20, y + 15), new Point(NewsBox.X + 15, y + 9) });
				using (var ink = new SolidBrush(Cream))
				using (var fmt = new StringFormat { Trimming = StringTrimming.EllipsisWord })
					g.DrawString(Program.Italian ? item.it : item.en, small, ink, new RectangleF(NewsBox.X + 34, y, 312, 35), fmt);
				y += 36;
			}
		}

		// Discord
		bool discordHot = hot == Hot.Discord;
		if (CommunityOn)
		{
			if (discordHot) Glow(g, DiscordBox.X + 179, DiscordBox.Y + 79, 230, 120, Blurple, 120);
			Plate(g, DiscordBox, Color.FromArgb(220, 24, 22, 46), discordHot ? Color.FromArgb(160, 170, 255) : Color.FromArgb(180, Blurple), 14);
			Mascot(g, DiscordBox.X + 42, DiscordBox.Y + 42, (float)Math.Sin(seconds * 2.2) * 2.5f);
			Write(g, K.communityTitle, title, Color.White, new RectangleF(DiscordBox.X + 78, DiscordBox.Y + 14, 270, 28), StringAlignment.Near);
			Write(g, K.communityText, small, Color.FromArgb(196, 200, 240), new RectangleF(DiscordBox.X + 78, DiscordBox.Y + 42, 275, 22), StringAlignment.Near);

			// The volatile field is read once, so the null test and the drawing see the same
			// value.
			string online = community;
			if (online != null)
			{
				using (var dot = new SolidBrush(Color.FromArgb(67, 220, 128))) g.FillEllipse(dot, DiscordBox.X + 81, DiscordBox.Y + 72, 8, 8);
				Write(g, online, small, Color.White, new RectangleF(DiscordBox.X + 93, DiscordBox.Y + 65, 255, 22), StringAlignment.Near);
			}

			Plate(g, JoinBox, discordHot ? Color.FromArgb(112, 125, 255) : Blurple, Color.FromArgb(150, 160, 255), 10);
			Write(g, K.joinText, label, Color.White, JoinBox, StringAlignment.Center);
		}

		// Play: the portal. It turns gold when it is open, and only then may it be pressed.
		bool press = ready && hot == Hot.Play;
		if (ready)
		{
			double pulse = (Math.Sin(seconds * 3) + 1) / 2;
			Glow(g, W / 2, PlayBox.Y + PlayBox.Height / 2, 190 + (float)pulse * 30, 80 + (float)pulse * 14, FireColor, press ? 215 : 120 + (int)(pulse * 60));
			// Ripple
			double age = (seconds - readyAt) / 0.9;
			if (age < 1) using (var ring = new Pen(Color.FromArgb((int)(220 * (1 - age)), Mix(FireColor, Color.White, 0.5)), 3f))
				g.DrawEllipse(ring, W / 2 - (float)age * 600, PlayBox.Y + PlayBox.Height / 2 - (float)age * 330, (float)age * 1200, (float)age * 660);
		}

		using (var cut = Cut(PlayBox, 30))
		using (var body = new LinearGradientBrush(PlayBox, ready ? (press ? Mix(FireColor, Color.White, 0.25) : FireColor) : Mix(Night, Bronze, 0.3), ready ? Mix(FireColor, Night, 0.72) : Mix(Night, Bronze, 0.1), 90))
		using (var rim = new Pen(ready ? Gold : Bronze, 2.5f))
		using (var gleam = new Pen(Color.FromArgb(ready ? 150 : 60, Mix(FireColor, Color.White, 0.6))))
		{
			g.FillPath(body, cut);
			if (ready)
			{
				// A sheen sweeping across the portal: it makes the thing read as hot and open.
				float sweepX = PlayBox.X - 90 + (float)((seconds % 3.2) / 3.2) * (PlayBox.Width + 496);
				g.SetClip(cut);
				using (var spark = new SolidBrush(Color.FromArgb(55, 255, 255, 230)))
					g.FillPolygon(spark, new[] { new PointF(sweepX, PlayBox.Bottom), new PointF(sweepX + 34, PlayBox.Y), new PointF(sweepX + 60, PlayBox.Y), new PointF(sweepX + 26, PlayBox.Bottom) });
				g.ResetClip();
			}
			g.DrawPath(rim, cut);
			using (var inner = Cut(Rectangle.Inflate(PlayBox, -6, -6), 26)) g.DrawPath(gleam, inner);
		}

		// Before the download starts, and after a failure, the wait text shows; 0.427 shows "42%".
		string action = ready ? K.playText : (fraction > 0 && fraction < 1 ? (int)(fraction * 100) + "%" : K.waitText);
		// A dark copy two pixels lower serves as the text's shadow.
		Write(g, action, big, Color.FromArgb(120, 0, 0, 0), new RectangleF(PlayBox.X, PlayBox.Y + 4, PlayBox.Width, PlayBox.Height), StringAlignment.Center);
		Write(g, action, big, ready ? Mix(Cream, Color.White, 0.6) : Bronze, new RectangleF(PlayBox.X, PlayBox.Y + 2, PlayBox.Width, PlayBox.Height), StringAlignment.Center);
		Write(g, K.creditText, small, Color.FromArgb(hot == Hot.Credit ? 255 : 190, Cream), CreditBox, StringAlignment.Far);
		Write(g, status, small, Cream, new RectangleF(22, 586, W - 44, 20), StringAlignment.Center);

		var bar = new Rectangle(22, 612, W - 44, 12);
		Plate(g, bar, Color.FromArgb(220, Panel.R, Panel.G, Panel.B), Bronze, 5);
		// The inner width is 1052 px, so a shown of 0.5 fills 526; fills of 4 px or less are
		// skipped.
		int fill = (int)((bar.Width - 4) * Math.Min(1, Math.Max(0, shown)));
		if (fill > 4)
		{
			// The gradient spans the whole bar, so a growing fill reveals more of a fixed heat
			// scale.
			using (var heat = new LinearGradientBrush(new Rectangle(bar.X, bar.Y, bar.Width, bar.Height), Mix(FireColor, Night, 0.6), Mix(FireColor, Color.White, 0.3), 0f))
				g.FillRectangle(heat, bar.X + 2, bar.Y + 2, fill, bar.Height - 4);
			// A glow at the tip of the bar.
			Glow(g, bar.X + 2 + fill, bar.Y + 6, 26, 16, Color.FromArgb(255, 220, 140), 220);
		}

		// The frame around everything.
		using (var frame = Cut(new Rectangle(0, 0, W - 1, H - 1), 18))
		using (var edge = new Pen(Bronze, 2)) g.DrawPath(edge, frame);
	}

	// A small cog for the settings plate.
	static void Gear(Graphics g, int x, int y, Color color)
	{
		// A ring of radius 6 with eight teeth at 45° steps, each running from radius 6 to 10.
		using (var ink = new Pen(color, 3))
		{
			g.DrawEllipse(ink, x - 6, y - 6, 12, 12);
			for (int i = 0; i < 8; i++)
			{
				double a = i * Math.PI / 4;
				g.DrawLine(ink, x + (float)Math.Cos(a) * 6, y + (float)Math.Sin(a) * 6, x + (float)Math.Cos(a) * 10, y + (float)Math.Sin(a) * 10);
			}
		}
	}

	// A round badge in the accent colour with a white face and two eyes.
	static void Mascot(Graphics g, float x, float y, float bob)
	{
		// The bob moves the whole badge vertically; OnPaint passes a sine of ±2.5 px.
		y += bob;
		using (var face = new SolidBrush(Blurple))
			g.FillEllipse(face, x - 26, y - 26, 52, 52);
		using (var paper = new SolidBrush(Color.White))
		using (var inked = new SolidBrush(Blurple))
		{
			using (var ears = new GraphicsPath())
			{
				ears.AddClosedCurve(new[] { new PointF(x - 9, y - 12), new PointF(x, y - 10), new PointF(x + 9, y - 12),
					new PointF(x + 17, y + 8), new PointF(x + 8, y + 13), new PointF(x, y + 9), new PointF(x - 8, y + 13), new PointF(x - 17, y + 8) }, 0.35f);
				g.FillPath(paper, ears);
			}
			g.FillEllipse(inked, x - 10, y - 3, 7, 8);
			g.FillEllipse(inked, x + 3, y - 3, 7, 8);
		}
	}
}
