/*
 * Queues game and launcher output from any thread and writes it into the console box on the UI
 * thread, colouring each line by log level and cutting old text once the box passes a size cap. It
 * also tracks one game run from start to exit. ConsoleAppend only enqueues; FlushLog, driven every
 * 120 ms by _logTimer, is the only code that writes to _log. StartGame hooks the GameProcess
 * output and exit events, and the exit is marshalled back with BeginInvoke to OnGameExited, which
 * shows normal or crash state and clears _game and _gameId. BuildConsolePage must run before
 * StartGame, because it creates the state label and buttons that StartGame and OnGameExited
 * update.
 */
using MythosLauncher.Core;

namespace MythosLauncher;

// Game console: live (colorized) game output, crash reports, state

internal partial class MainForm
{
    /// <summary>
    /// Read-only output box; FlushLog is the only writer, apart from the Clear button.
    /// </summary>
    private readonly RichTextBox _log = new();
    private Label _gameState = null!;
    private MButton _kill = null!, _crashBtn = null!;
    /// <summary>
    /// Path returned by LatestCrashReport after a crash. It is null until then and is reset to null
    /// at each StartGame.
    /// </summary>
    private string? _lastCrashReport;
    /// <summary>
    /// Lines waiting for FlushLog, each with its colour already chosen. A concurrent queue is used
    /// because output events can arrive on other threads.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(string text, Color color)> _pending = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so FlushLog can use _log directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _logTimer = new() { Interval = 120 };
    /// <summary>
    /// When the box grows past this many characters, the oldest text is removed until three
    /// quarters of the cap remain.
    /// </summary>
    private const int MaxLogChars = 1_500_000;

    private Panel BuildConsolePage()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(18, 14, 18, 18), Visible = false };

        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Bg };
        var title = Theme.Label("Game console", Theme.H2, Theme.Text);
        title.Location = new Point(0, 0);
        _gameState = Theme.Label("No game running", Theme.Body, Theme.Muted);
        _gameState.Location = new Point(0, 30);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 640, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Bg, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        _kill = new MButton("Stop game", MButton.Kind.Danger) { Width = 110, Enabled = false };
        _kill.Click += (_, _) =>
        {
            // Confirmation is asked only while the process is alive. Killing it raises the exit
            // event, which then runs OnGameExited.
            if (_game != null && !_game.HasExited &&
                MessageBox.Show("Force-close Minecraft? Unsaved progress may be lost.", "Mythos Launcher",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) _game.Kill();
        };
        _crashBtn = new MButton("Open crash report", MButton.Kind.Secondary) { Width = 150, Visible = false };
        _crashBtn.Click += (_, _) => { if (_lastCrashReport != null) OpenFile(_lastCrashReport); };
        var copy = new MButton("Copy log", MButton.Kind.Secondary) { Width = 96 };
        copy.Click += (_, _) => { if (_log.TextLength > 0) Clipboard.SetText(_log.Text); };
        var clear = new MButton("Clear", MButton.Kind.Secondary) { Width = 80 };
        clear.Click += (_, _) => _log.Clear();
        var open = new MButton("Game folder", MButton.Kind.Secondary) { Width = 110 };
        open.Click += (_, _) =>
        {
            // Picks a folder in this order: the running game's folder, then the selected version's
            // folder as the launcher computes it, then the data folder. OpenPath creates the
            // folder if it is missing.
            string? dir = _game?.GameDir;
            var selected = Selected;
            dir ??= selected != null ? _launcher.GameDirFor(selected.Id, _settings) : _paths.Data;
            OpenPath(dir);
        };
        actions.Controls.AddRange(new Control[] { _kill, _crashBtn, copy, clear, open });

        head.Controls.Add(title);
        head.Controls.Add(_gameState);
        head.Controls.Add(actions);

        var frame = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 12, 22), Padding = new Padding(10) };
        // Draws a one-pixel border; Width - 1 and Height - 1 keep the right and bottom edges
        // inside the panel.
        frame.Paint += (_, e) =>
        {
            using var p = new Pen(Theme.Border);
            e.Graphics.DrawRectangle(p, 0, 0, frame.Width - 1, frame.Height - 1);
        };
        _log.Dock = DockStyle.Fill;
        _log.BorderStyle = BorderStyle.None;
        _log.BackColor = frame.BackColor;
        _log.ForeColor = Color.FromArgb(216, 208, 228);
        _log.Font = Theme.Mono;
        _log.ReadOnly = true;
        _log.WordWrap = false;
        _log.HideSelection = false;
        frame.Controls.Add(_log);

        page.Controls.Add(frame);
        page.Controls.Add(head);

        _logTimer.Tick += (_, _) => FlushLog();
        _logTimer.Start();
        return page;
    }

    // Thread-safe: buffer and append on the UI thread (RichTextBox appends are slow in volume)
    private void ConsoleAppend(string text, Color? color = null)
    {
        // The colour is fixed at enqueue time, from LineColor unless a colour is passed. An empty
        // string still becomes a blank line once FlushLog adds the newline.
        _pending.Enqueue((text, color ?? LineColor(text)));
    }

    /// <summary>
    /// Returns red for ERROR or FATAL tags, lines starting with Exception, crash notices and stack
    /// frames that start with a tab and "at ". WARN tags give orange, and everything else gets the
    /// default console text colour. Example: "[main/WARN]: x" is orange.
    /// </summary>
    private static Color LineColor(string s)
    {
        if (s.Contains("/ERROR]") || s.Contains("/FATAL]") || s.StartsWith("Exception") ||
            s.Contains("Game crashed") || s.StartsWith("\tat ")) return Theme.Red;
        if (s.Contains("/WARN]")) return Theme.Orange;
        return Color.FromArgb(216, 208, 228);
    }

    private void FlushLog()
    {
        if (_pending.IsEmpty) return;
        if (!_log.Visible) // Mono drops the colours of text added to a hidden box: hold the newest lines, no more than the box keeps
        {
            // Each queued line counts as its length plus one for the newline it will get. The
            // oldest lines are dropped until the total is no more than MaxLogChars.
            for (var chars = _pending.Sum(i => i.text.Length + 1); chars > MaxLogChars && _pending.TryDequeue(out var old);)
                chars -= old.text.Length + 1;
            return;
        }
        _log.SuspendLayout();
        int n = 0;
        // Appends at most 2000 lines per tick so one tick cannot stall the UI. Any remaining lines
        // wait for the next tick; the short-circuit means no line is dequeued once the count is
        // reached.
        while (n++ < 2000 && _pending.TryDequeue(out var item))
        {
            // Moving the empty selection to the end makes SelectionColor apply to the text
            // appended next.
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _log.SelectionColor = item.color;
            _log.AppendText(item.text + "\n");
        }
        // Keep the console bounded
        if (_log.TextLength > MaxLogChars)
        {
            // Selects everything before the last 1,125,000 characters. Example: at 1,600,000
            // characters, the first 475,000 are removed.
            _log.Select(0, _log.TextLength - (MaxLogChars - MaxLogChars / 4));
            _log.ReadOnly = false;
            _log.SelectedText = "";
            _log.ReadOnly = true;
        }
        // Moves the caret to the end and scrolls, so the newest output stays in view after each
        // flush.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
        _log.ResumeLayout();
    }

    // -- Launch / game lifecycle --------------------------------------------

    private void StartGame(LaunchCommand cmd, ListedVersion v)
    {
        // Clears the previous run's crash report and hides its button before a new run starts.
        _lastCrashReport = null;
        _crashBtn.Visible = false;
        // Passing null lets LineColor pick the colour; this writes a blank separator line before
        // the run header.
        ConsoleAppend("", null);
        ConsoleAppend($"[launcher] ===== {v.Title} as {_settings.Username} =====", Theme.Gold);
        ConsoleAppend("[launcher] java: " + cmd.Java, Theme.Muted);
        ConsoleAppend("[launcher] game dir: " + cmd.WorkingDirectory, Theme.Muted);

        var gp = GameProcess.Start(cmd, null);
        _game = gp;
        _gameId = v.Id;
        // Game output lines get their colour from LineColor.
        gp.Output += line => ConsoleAppend(line);
        gp.Exited += (code, crashed) =>
        {
            // Exited may fire off the UI thread. BeginInvoke queues OnGameExited on the UI thread
            // without blocking the caller.
            BeginInvoke((Action)(() => OnGameExited(gp, v, code, crashed)));
        };

        _gameState.Text = $"Running {v.Title}  ·  pid {gp.Pid}";
        _gameState.ForeColor = Theme.Green;
        _kill.Enabled = true;
        _navConsole.Badge = "LIVE";
        _navConsole.Invalidate();
        UpdatePlayButton();
        _list.Invalidate();
        SetStatus("Playing " + v.Title, $"{_settings.Username} · pid {gp.Pid} · output in Console", 1, false, Theme.Green);

        // The launcher is minimised while playing; OnGameExited restores it only if it is still
        // minimised.
        if (_settings.CloseOnLaunch) WindowState = FormWindowState.Minimized;
    }

    private void OnGameExited(GameProcess gp, ListedVersion v, int code, bool crashed)
    {
        // Writes out pending output right away, before the exit state is shown.
        FlushLog();
        _kill.Enabled = false;
        _navConsole.Badge = crashed ? "CRASH" : "";
        _navConsole.Invalidate();

        if (_settings.CloseOnLaunch && WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;

        if (crashed)
        {
            // LatestCrashReport may return null. In that case the button stays hidden and the
            // messages leave out the report path.
            _lastCrashReport = gp.LatestCrashReport();
            _crashBtn.Visible = _lastCrashReport != null;
            _gameState.Text = $"{v.Title} crashed (exit code {code})" + (_lastCrashReport != null ? " — crash report saved" : "");
            _gameState.ForeColor = Theme.Red;
            ConsoleAppend($"[launcher] game crashed with exit code {code}" +
                          (_lastCrashReport != null ? ", report: " + _lastCrashReport : ""), Theme.Red);
            SetStatus("Minecraft crashed", $"Exit code {code}. See the Console page for the log" +
                      (_lastCrashReport != null ? " and crash report." : "."), 0, false, Theme.Red);
            ShowPage(_consolePage);
            Activate();
        }
        else
        {
            _gameState.Text = v.Title + " closed normally";
            _gameState.ForeColor = Theme.Muted;
            ConsoleAppend("[launcher] game exited normally", Theme.Muted);
            SetStatus("Ready", "Last session: " + v.Title, 0, false);
        }
        // Cleared before the play button and list refresh, so they no longer show the game as
        // running.
        _game = null;
        _gameId = null;
        UpdatePlayButton();
        _list.Invalidate();
    }
}
