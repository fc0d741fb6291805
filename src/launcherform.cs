/*
 * A launcher window builds a fixed layout (news pane, client status column, footer with a play
 * button) and starts an update check once it is first shown. The check runs on a BackgroundWorker,
 * and its callbacks pass manifest version, news and status text back to the UI thread through UI.
 * When it finishes, the resolved jar path replaces the default. Play starts the bundled javaw with
 * that jar, and a 1.5 second timer polls the process to re-enable Play after it exits. The
 * updating flag stops checks from overlapping and keeps Play disabled while one runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class LauncherForm : Form
{
	private readonly string baseDirectory, updateDirectory, updateUrl;
	private readonly RichTextBox news = new RichTextBox();
	private readonly Label state = new Label(), version = new Label(), hint = new Label();
	private readonly Button play = new Button(), refresh = new Button();
	private readonly ProgressBar progress = new ProgressBar();
	private readonly Timer clientTimer = new Timer { Interval = 1500 };
	private readonly Color gold = Color.FromArgb(224, 177, 91);
	/// <summary>
	/// Starts as app/Salaria.jar under the base directory, is replaced by the value Resolve returns
	/// after a check that finishes without an exception, and is read by Play.
	/// </summary>
	private string jar;
	/// <summary>
	/// Null until a launch succeeds, and null again once the timer sees the process has exited and
	/// disposes it.
	/// </summary>
	private Process client;
	/// <summary>
	/// True from the start of CheckUpdates until its worker completes; the timer reads it so it
	/// cannot re-enable Play during a check.
	/// </summary>
	private bool updating;

	internal LauncherForm(string baseDirectory, string updateDirectory, string updateUrl)
	{
		this.baseDirectory = baseDirectory;
		this.updateDirectory = updateDirectory;
		this.updateUrl = updateUrl;
		jar = Path.Combine(baseDirectory, "app", "Salaria.jar");
		Text = "Salaria Launcher";
		ClientSize = new Size(940, 650);
		MinimumSize = new Size(860, 640);
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Color.FromArgb(17, 17, 17);
		ForeColor = Color.FromArgb(225, 224, 219);
		Font = new Font("Segoe UI", 10f);
		AutoScaleMode = AutoScaleMode.Dpi;
		// If the manifest resource is missing, the form keeps its default icon.
		using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherIcon")) if (icon != null) Icon = new Icon(icon);

		var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
		// The hero gets a fixed 228 pixels and the footer 104; the centre row takes whatever
		// height is left.
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 228));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
		Controls.Add(root);
		root.Controls.Add(new LauncherHero { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);

		var center = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(28, 0, 28, 12), Margin = Padding.Empty };
		center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
		center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
		root.Controls.Add(center, 0, 1);

		var newsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18), BackColor = Color.FromArgb(25, 25, 24), Margin = new Padding(0, 0, 16, 0) };
		center.Controls.Add(newsPanel, 0, 0);
		news.Dock = DockStyle.Fill;
		news.BackColor = newsPanel.BackColor;
		news.ForeColor = ForeColor;
		news.BorderStyle = BorderStyle.None;
		news.ReadOnly = true;
		news.DetectUrls = true;
		news.Font = Font;
		news.ScrollBars = RichTextBoxScrollBars.Vertical;
		// Only absolute https links are opened through the shell, and a failed launch is swallowed
		// so a bad link cannot end the launcher.
		news.LinkClicked += delegate(object sender, LinkClickedEventArgs e)
		{
			Uri uri;
			if (Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri) && uri.Scheme == "https")
				try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch (Exception) { }
		};
		newsPanel.Controls.Add(news);
		// The heading is added after the news box so the Top-docked label claims its strip and the
		// Fill-docked box takes the rest.
		newsPanel.Controls.Add(new Label { Text = "LATEST NEWS", ForeColor = gold, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Dock = DockStyle.Top, Height = 35 });

		var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(8, 12, 0, 0) };
		right.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
		right.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
		right.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
		right.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
		right.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
		right.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
		right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		center.Controls.Add(right, 1, 0);
		right.Controls.Add(new Label { Text = "GAME CLIENT", ForeColor = gold, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f, FontStyle.Bold) }, 0, 0);
		state.Text = "Preparing your client...";
		state.Dock = DockStyle.Fill;
		state.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
		right.Controls.Add(state, 0, 1);
		version.Text = "Bundled client";
		version.Dock = DockStyle.Fill;
		version.ForeColor = Color.FromArgb(170, 168, 159);
		right.Controls.Add(version, 0, 2);
		progress.Dock = DockStyle.Top;
		progress.Height = 6;
		progress.Style = ProgressBarStyle.Marquee;
		right.Controls.Add(progress, 0, 3);
		StyleButton(refresh, "Check for updates", false);
		refresh.Dock = DockStyle.Top;
		refresh.Height = 36;
		refresh.Click += delegate { CheckUpdates(); };
		right.Controls.Add(refresh, 0, 4);
		hint.Text = "Updates are checked whenever you open the launcher.";
		hint.Dock = DockStyle.Fill;
		hint.ForeColor = Color.FromArgb(157, 155, 146);
		hint.Font = new Font("Segoe UI", 9f);
		right.Controls.Add(hint, 0, 5);

		var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(28, 18, 28, 22), Margin = Padding.Empty, BackColor = Color.FromArgb(23, 22, 20) };
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
		footer.Controls.Add(new Label { Text = "SALARIA\nA world waiting to be explored.", ForeColor = Color.FromArgb(177, 169, 149), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
		StyleButton(play, "PLAY SALARIA", true);
		play.Dock = DockStyle.Fill;
		// Play stays disabled until the first update check completes and decides which jar to use.
		play.Enabled = false;
		play.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
		play.Click += delegate { Play(); };
		footer.Controls.Add(play, 1, 0);
		root.Controls.Add(footer, 0, 2);

		// This placeholder stays visible if the manifest brings no news, because ShowNews ignores
		// null or empty arrays.
		ShowNews(new[] { new NewsItem { title = "Welcome to Salaria", body = "Get the latest client updates and announcements here. Click Play Salaria when your client is ready." } });
		// The check starts on Shown, after the window handle exists, so the BeginInvoke calls in
		// UI are not dropped.
		Shown += delegate { CheckUpdates(); };
		clientTimer.Tick += delegate
		{
			// Play comes back only when no check is running; otherwise the check's completion
			// handler sets it.
			if (client != null && client.HasExited)
			{
				client.Dispose();
				client = null;
				play.Text = "PLAY SALARIA";
				play.Enabled = !updating;
			}
		};
		clientTimer.Start();
	}

	private void StyleButton(Button button, string text, bool primary)
	{
		button.Text = text;
		button.FlatStyle = FlatStyle.Flat;
		button.Cursor = Cursors.Hand;
		button.BackColor = primary ? gold : Color.FromArgb(35, 33, 28);
		button.ForeColor = primary ? Color.FromArgb(32, 23, 12) : gold;
		button.FlatAppearance.BorderColor = Color.FromArgb(100, 81, 47);
		button.FlatAppearance.BorderSize = 1;
		button.UseVisualStyleBackColor = false;
	}

	private void UI(Action action)
	{
		// Updates from the worker thread are posted, not waited on. They are dropped if the form
		// is gone or has no handle, and an InvalidOperationException from a handle lost between
		// the test and the call is ignored.
		if (IsDisposed || Disposing || !IsHandleCreated) return;
		try { BeginInvoke(action); } catch (InvalidOperationException) { }
	}

	private void ShowNews(NewsItem[] items)
	{
		if (items == null || items.Length == 0) return;
		news.Clear();
		// At most 12 entries are read, and null entries still count toward that limit; with 15
		// items where item 3 is null, 11 are shown.
		for (int i = 0; i < Math.Min(items.Length, 12); i++)
		{
			var item = items[i];
			if (item == null) continue;
			// Each field is capped (title 160, date 80, body 6000 characters) so one long entry
			// cannot swamp the pane.
			Append(Trim(item.title, 160) + "\n", 13f, FontStyle.Bold, Color.FromArgb(239, 224, 194));
			if (!string.IsNullOrWhiteSpace(item.date)) Append(Trim(item.date, 80) + "\n", 8.5f, FontStyle.Regular, Color.FromArgb(155, 148, 132));
			Append(Trim(item.body, 6000) + "\n", 10f, FontStyle.Regular, ForeColor);
			Uri uri;
			// The link line follows the same absolute-https rule as the click handler, so every
			// shown link can be opened.
			if (Uri.TryCreate(item.url, UriKind.Absolute, out uri) && uri.Scheme == "https") Append(uri.AbsoluteUri + "\n", 9f, FontStyle.Regular, gold);
			Append("\n", 8f, FontStyle.Regular, ForeColor);
		}
		// After appending, the caret returns to the start so the newest content is shown from the
		// top.
		news.SelectionStart = 0;
		news.ScrollToCaret();
	}

	/// <summary>
	/// A null input gives an empty string, and longer text is cut to its first characters; a
	/// 200-character title becomes 160.
	/// </summary>
	private static string Trim(string text, int length) { return text == null ? "" : text.Substring(0, Math.Min(text.Length, length)); }

	private void Append(string text, float size, FontStyle style, Color color)
	{
		// Collapsing the selection at the end makes the font and colour below apply only to the
		// appended text.
		news.SelectionStart = news.TextLength;
		news.SelectionLength = 0;
		// Mono's RichTextBox keeps the selection Font object itself rather than a copy, so it is not
		// disposed here.
		news.SelectionFont = new Font("Segoe UI", size, style);
		news.SelectionColor = color;
		news.AppendText(text);
	}

	private void CheckUpdates()
	{
		// A second click or event during a running check returns here without starting another
		// worker.
		if (updating) return;
		updating = true;
		play.Enabled = false;
		refresh.Enabled = false;
		progress.Visible = true;
		state.Text = "Checking for updates...";
		// Both callbacks may fire on the worker thread, so each is wrapped in UI; status text is
		// cut to 120 characters.
		var updater = new ClientUpdater(updateDirectory, null, delegate(UpdateManifest manifest) { UI(delegate
		{
			version.Text = "Client " + Trim(manifest.version, 40);
			ShowNews(manifest.news);
		}); }, delegate(string text) { UI(delegate { state.Text = Trim(text, 120); }); });
		var worker = new BackgroundWorker();
		// Resolve gets the current jar as its fallback, and its return value becomes the jar Play
		// will use.
		worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = updater.Resolve(updateUrl, jar); };
		worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
		{
			worker.Dispose();
			// If the form was closed during the check, no controls are touched.
			if (IsDisposed || Disposing) return;
			updating = false;
			refresh.Enabled = true;
			progress.Visible = false;
			// When Resolve threw, jar keeps its earlier value, so the saved client can still be
			// launched.
			if (e.Error == null) jar = (string)e.Result;
			state.Text = client != null && !client.HasExited ? "Game is running" : "Ready to play";
			// The failure hint shows either when Resolve threw or when the updater recorded a
			// LastError while still returning.
			hint.Text = (e.Error != null || updater.LastError != null) ? "Update check unavailable. Your saved client is ready to play." : "Your client is up to date.";
			// Play stays disabled while a game launched earlier is still running; the timer
			// re-enables it on exit.
			play.Enabled = client == null || client.HasExited;
		};
		worker.RunWorkerAsync();
	}

	private void Play()
	{
		// If starting the process throws, client and the button keep their previous state and the
		// message goes to a dialog.
		try
		{
			// The bundled runtime's javaw runs the jar (quoted for paths with spaces) with main
			// class Application, from the base directory.
			client = Process.Start(new ProcessStartInfo
			{
				FileName = Path.Combine(baseDirectory, "runtime", "bin", "javaw.exe"),
				Arguments = "-Djpackage.app-version=1.0.0 -cp \"" + jar + "\" Application",
				WorkingDirectory = baseDirectory,
				UseShellExecute = false
			});
			play.Text = "GAME RUNNING";
			play.Enabled = false;
			state.Text = "Game is running";
		}
		catch (Exception ex) { MessageBox.Show(this, ex.Message, "Salaria could not start", MessageBoxButtons.OK, MessageBoxIcon.Error); }
	}

	protected override void Dispose(bool disposing)
	{
		// Disposing the Process object releases only the handle; a running game keeps running
		// after the launcher closes.
		if (disposing)
		{
			clientTimer.Dispose();
			if (client != null) client.Dispose();
		}
		base.Dispose(disposing);
	}
}
