/*
 * Main launcher window. It builds a sidebar and three pages inside _content, and ShowPage keeps
 * exactly one page visible. The play page runs the flow from version list to install to launch. At
 * startup the form loads settings from the default home, derives data paths and a Launcher from
 * them, and on Shown loads the version list off the UI thread. ApplyFilter narrows _all by the
 * kind chips and search text into the owner-drawn list, and each selection change redraws the
 * header, details and play button. PlayAsync checks the name, installs through
 * InstallSelectedAsync, builds the launch command and passes it to StartGame. A non-null
 * _installCts marks an install in progress and blocks other installs and launches.
 */
using System.Drawing.Drawing2D;
using System.Threading;
using MythosLauncher.Core;

namespace MythosLauncher;

// Main form: sidebar navigation (PLAY / SETTINGS / CONSOLE ...), play page with version list.
internal partial class MainForm : Form
{
    private LauncherSettings _settings;
    /// <summary>
    /// _home always points at the default home and holds the settings file. _paths follows the
    /// configured data folder and is replaced when the storage settings change.
    /// </summary>
    private readonly LauncherPaths _home;
    private LauncherPaths _paths;
    /// <summary>
    /// Recreated by CreateLauncher whenever _paths, the API address or parallelism change.
    /// </summary>
    private Launcher _launcher;
    private Panel _playPage, _consolePage, _settingsPage;
    /// <summary>
    /// The running game process, or null when none has been started or the last one has exited.
    /// </summary>
    private GameProcess? _game;
    /// <summary>
    /// Id of the version _game runs; DrawVersionItem uses it to mark that row RUNNING.
    /// </summary>
    private string? _gameId;
    /// <summary>
    /// Non-null only while InstallSelectedAsync runs. It serves both as the in-progress flag and as
    /// the way to cancel.
    /// </summary>
    private CancellationTokenSource? _installCts;

    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    private readonly NavButton _navPlay = new("Play", "▶");
    private readonly NavButton _navSettings = new("Settings", "⚙");
    private readonly NavButton _navConsole = new("Console", "≡");

    // Play page
    private List<ListedVersion> _all = [];
    private readonly ListBox _list = new();
    private readonly TextBox _search = Theme.Input(width: 200);
    private readonly RichTextBox _details = new();
    /// <summary>
    /// Error text from the last refresh. When it is non-empty and nothing is selected, the header
    /// shows "Offline" with this text.
    /// </summary>
    private string _listError = "";
    private Chip _chipMythos = null!, _chipRel = null!, _chipSnap = null!, _chipOld = null!;
    private Panel _header = null!, _updateStrip = null!;
    private Label _updateText = null!;
    private TextBox _username = null!;
    private ComboBox _server = null!;
    private Label _status = null!, _statusDetail = null!;
    private MProgress _progress = null!;
    private MButton _play = null!, _verify = null!, _openGameDir = null!;
    /// <summary>
    /// Download speed sampling: when the current sample started, the bytes done at that time, and
    /// the last computed bytes per second.
    /// </summary>
    private DateTime _speedT0;
    private long _speedB0;
    private double _speed;

    public MainForm()
    {
        // The default home is used without a data override, so the settings file is found the same
        // way whatever data folder is configured.
        _home = new LauncherPaths(LauncherPaths.DefaultHome(), null);
        _settings = LauncherSettings.Load(_home.SettingsFile);
        // The data folder comes from the settings; an empty value means the default location.
        _paths = new LauncherPaths(_home.Home, _settings.DataDir);
        _launcher = CreateLauncher();

        Text = "Mythos Launcher";
        Icon = Theme.AppIcon();
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 720);
        MinimumSize = new Size(980, 620);
        DoubleBuffered = true;

        // All pages are built before the sidebar; BuildConsolePage also starts the log timer.
        _playPage = BuildPlayPage();
        _consolePage = BuildConsolePage();
        _settingsPage = BuildSettingsPage();
        _content.Controls.Add(_playPage);
        _content.Controls.Add(_consolePage);
        _content.Controls.Add(_settingsPage);

        // Content is added before the sidebar. Later-added controls dock first, so the sidebar
        // takes its left strip and the content fills the rest.
        Controls.Add(_content);
        Controls.Add(BuildSidebar());

        _navPlay.Click += (_, _) => ShowPage(_playPage);
        _navConsole.Click += (_, _) => ShowPage(_consolePage);
        // The form is reloaded from the settings on every visit, so unsaved edits from an earlier
        // visit are dropped.
        _navSettings.Click += (_, _) => { LoadSettingsIntoForm(); ShowPage(_settingsPage); };
        ShowPage(_playPage);

        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        Load += (_, _) =>
        {
            // Fit the minimum size (DPI scale-up) to the screen and keep the window on-screen
            var wa = Screen.FromControl(this).WorkingArea;
            // Shrinks the minimum size so it fits the screen's working area with a 20-pixel
            // margin.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width - 20),
                                   Math.Min(MinimumSize.Height, wa.Height - 20));
            // A window larger than the working area is shrunk to fit and centred on it.
            if (Width > wa.Width - 20 || Height > wa.Height - 20)
            {
                Size = new Size(Math.Min(Width, wa.Width - 20), Math.Min(Height, wa.Height - 20));
                Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
            }
        };
        // The first load passes refresh: false; the refresh button and storage changes pass true.
        Shown += async (_, _) => await RefreshVersionsAsync(refresh: false);
        FormClosing += OnClosingForm;
    }

    /// <summary>
    /// Parallelism is clamped to 1..64. Launcher log messages go to the console with a "[launcher]
    /// " prefix in the muted colour.
    /// </summary>
    private Launcher CreateLauncher() =>
        new(_paths, Platform.Current, _settings.ApiUrl, Math.Clamp(_settings.ParallelDownloads, 1, 64))
            { Log = s => ConsoleAppend("[launcher] " + s, Theme.Muted) };

    private Control BuildSidebar()
    {
        var side = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = Theme.Sidebar };
        var logo = new Panel { Dock = DockStyle.Top, Height = 132, BackColor = Theme.Sidebar };
        var img = Theme.Logo();
        logo.Paint += (_, e) =>
        {
            var g = e.Graphics;
            Theme.Hq(g);
            int box = Theme.S(52), hx = Theme.S(20);
            // Centres the logo vertically, then moves it up slightly.
            int boxTop = (logo.Height - box) / 2 - Theme.S(6);
            if (img != null) g.DrawImage(img, new Rectangle(hx, boxTop, box, box));
            using var title = new Font("Segoe UI", 17, FontStyle.Bold);
            var ts = TextRenderer.MeasureText(g, "MYTHOS", title, Size.Empty, Theme.T);
            int tx = hx + box + Theme.S(8), ty = boxTop + Theme.S(2);
            TextRenderer.DrawText(g, "MYTHOS", title, new Point(tx, ty), Theme.Gold, Theme.T);
            TextRenderer.DrawText(g, "L A U N C H E R", Theme.Small, new Point(tx + Theme.S(3), ty + ts.Height), Theme.Muted, Theme.T);
            // Divider
            using var div = new Pen(Theme.Border);
            // Divider line near the bottom of the logo area, inset by the same margin on both
            // sides.
            g.DrawLine(div, hx, logo.Height - Theme.S(20), side.Width - hx, logo.Height - Theme.S(20));
        };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Theme.Sidebar };
        var folderBtn = new MButton("Open launcher folder", MButton.Kind.Ghost)
            { Font = Theme.Small, Location = new Point(12, 8), Size = new Size(186, 26) };
        folderBtn.Click += (_, _) => OpenPath(_paths.Data);
        var ver = Theme.Label($"v1.0.0  ·  {Platform.Current.Os}-{Platform.Current.Arch}", Theme.Small, Theme.Dim);
        ver.Location = new Point(22, 42);
        bottom.Controls.Add(folderBtn);
        bottom.Controls.Add(ver);

        // New items must dock before the logo/bottom bar (docking works last-added-first).
        side.Controls.Add(_navSettings);
        side.Controls.Add(_navConsole);
        side.Controls.Add(_navPlay);
        side.Controls.Add(logo);
        side.Controls.Add(bottom);
        return side;
    }
    private void ShowPage(Panel page)
    {
        // Shows only the requested page and hides all others.
        foreach (Control c in _content.Controls) c.Visible = c == page;
        _navPlay.Active = page == _playPage;
        _navConsole.Active = page == _consolePage;
        _navSettings.Active = page == _settingsPage;
        // Opening the console resets its badge: LIVE while a game runs, empty otherwise.
        if (page == _consolePage) _navConsole.Badge = _game != null && !_game.HasExited ? "LIVE" : "";
    }

    // -- Folder/file helpers -----------------------------------------------

    private static void OpenPath(string path)
    {
        try
        {
            // The folder is created first, so opening a folder that does not exist yet still
            // works.
            Directory.CreateDirectory(path);
            // UseShellExecute hands the path to the system shell, which opens it with its default
            // handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Mythos Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static void OpenFile(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Mythos Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private bool SaveSettings()
    {
        // Save errors are written to the console and reported as false instead of being thrown.
        try { _settings.Save(_home.SettingsFile); return true; }
        catch (Exception ex) { ConsoleAppend("[launcher] could not save settings: " + ex.Message, Theme.Red); return false; }
    }

    private void OnClosingForm(object? s, FormClosingEventArgs e)
    {
        // If a download is running and the user does not answer Yes, closing is cancelled.
        if (_installCts != null &&
            MessageBox.Show("A download is in progress. Cancel it and quit?", "Mythos Launcher",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // Cancels any download, then stores whatever is typed in the name box, valid or not, and
        // saves.
        _installCts?.Cancel();
        _settings.Username = _username.Text.Trim();
        SaveSettings();
    }

    // ==== page: PLAY (version list + details + install/play) ==============

    private ListedVersion? Selected => _list.SelectedItem as ListedVersion;

    private Panel BuildPlayPage()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(18, 14, 18, 14) };

        // -- Left: version list -------------------------------------------
        var left = new Panel { Dock = DockStyle.Left, Width = 400, BackColor = Theme.Bg };

        var chips = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, BackColor = Theme.Bg, WrapContents = false };
        _chipMythos = new Chip("Mythos", Theme.Gold, true);
        // The Mythos chip always starts checked and is not stored; the other three chips come from
        // the settings.
        _chipRel = new Chip("Releases", Theme.Green, _settings.ShowReleases);
        _chipSnap = new Chip("Snapshots", Theme.Orange, _settings.ShowSnapshots);
        _chipOld = new Chip("Beta / Alpha", Theme.Blue, _settings.ShowOld);
        foreach (var c in new[] { _chipMythos, _chipRel, _chipSnap, _chipOld })
        {
            // Any chip change writes the three stored filter flags and reapplies the filter.
            c.CheckedChanged += (_, _) =>
            {
                // Reflect chips into settings
                _settings.ShowReleases = _chipRel.Checked;
                _settings.ShowSnapshots = _chipSnap.Checked;
                _settings.ShowOld = _chipOld.Checked;
                ApplyFilter();
            };
            chips.Controls.Add(c);
        }

        // Search + refresh
        var search = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Bg, Padding = new Padding(0, 6, 0, 6) };
        _search.Dock = DockStyle.Fill;
        _search.PlaceholderText = "Search versions (e.g. 1.20, 26.3, mythos)";
        _search.TextChanged += (_, _) => ApplyFilter();
        var refresh = new MButton("↻", MButton.Kind.Secondary)
            { Dock = DockStyle.Right, Width = 36, Font = new Font("Segoe UI Symbol", 11) };
        refresh.Click += async (_, _) => await RefreshVersionsAsync(refresh: true);
        new ToolTip().SetToolTip(refresh, "Refresh version lists");
        search.Controls.Add(_search);
        search.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 6, BackColor = Theme.Bg });
        search.Controls.Add(refresh);

        _list.Dock = DockStyle.Fill;
        _list.BorderStyle = BorderStyle.None;
        _list.BackColor = Theme.Panel;
        _list.ForeColor = Theme.Text;
        _list.DrawMode = DrawMode.OwnerDrawFixed;
        // Item height is capped at 255, the largest height a ListBox accepts for fixed-height
        // items.
        _list.ItemHeight = Math.Min(255, Theme.S(48));
        _list.IntegralHeight = false;
        _list.DrawItem += DrawVersionItem;
        _list.SelectedIndexChanged += (_, _) => OnSelectionChanged();
        // Double-clicking a version behaves like pressing PLAY.
        _list.DoubleClick += async (_, _) => await PlayAsync();

        var listFrame = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = new Padding(1) };
        listFrame.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawRectangle(p, 0, 0, listFrame.Width - 1, listFrame.Height - 1); };
        listFrame.Controls.Add(_list);

        // fill, then search, then chips (child list → reverse of docking order)
        left.Controls.Add(listFrame);
        left.Controls.Add(search);
        left.Controls.Add(chips);

        // -- Right: details -------------------------------------------------
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(18, 0, 0, 0) };
        var detailTitle = Theme.Label("WHAT'S NEW", Theme.Bold, Theme.Gold);
        detailTitle.Dock = DockStyle.Top;
        detailTitle.AutoSize = false;
        detailTitle.Height = 36;
        detailTitle.TextAlign = ContentAlignment.MiddleLeft;

        var detailFrame = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = new Padding(16, 12, 12, 12) };
        detailFrame.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawRectangle(p, 0, 0, detailFrame.Width - 1, detailFrame.Height - 1); };
        _details.Dock = DockStyle.Fill;
        _details.BorderStyle = BorderStyle.None;
        _details.BackColor = Theme.Panel;
        _details.ForeColor = Theme.Text;
        _details.ReadOnly = true;
        _details.Font = Theme.Body;
        _details.DetectUrls = true;
        // Detected links are opened through the shell.
        _details.LinkClicked += (_, e) => { if (e.LinkText != null) OpenFile(e.LinkText); };
        detailFrame.Controls.Add(_details);

        var actionRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, BackColor = Theme.Bg, Padding = new Padding(0, 10, 0, 0), WrapContents = false };
        _verify = new MButton("Install / verify files", MButton.Kind.Secondary) { Width = 170 };
        _verify.Click += async (_, _) => await InstallOnlyAsync();
        _openGameDir = new MButton("Open game folder", MButton.Kind.Secondary) { Width = 150 };
        _openGameDir.Click += (_, _) => { if (Selected is { } v) OpenPath(_launcher.GameDirFor(v.Id, _settings)); };
        actionRow.Controls.Add(_verify);
        actionRow.Controls.Add(_openGameDir);

        // fill, then the button row under it, then the title above (child-list order rule)
        right.Controls.Add(detailFrame);
        right.Controls.Add(actionRow);
        right.Controls.Add(detailTitle);

        body.Controls.Add(right);
        body.Controls.Add(left);

        // -- Header (banner) --------------------------------------------------
        _header = new BufferedPanel { Dock = DockStyle.Top, Height = 132, BackColor = Theme.Bg };
        _header.Paint += PaintHeader;
        _header.Resize += (_, _) => _header.Invalidate();

        // Update strip
        _updateStrip = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(58, 42, 20), Visible = false, Padding = new Padding(18, 0, 12, 0) };
        _updateText = Theme.Label("", Theme.Bold, Theme.GoldHi);
        _updateText.Dock = DockStyle.Fill;
        _updateText.AutoSize = false;
        _updateText.TextAlign = ContentAlignment.MiddleLeft;
        var updBtn = new MButton("Get update", MButton.Kind.Secondary) { Dock = DockStyle.Right, Width = 120 };
        updBtn.Click += (_, _) => SelectLatestEdition();
        _updateStrip.Controls.Add(_updateText);
        _updateStrip.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 4, BackColor = _updateStrip.BackColor });
        _updateStrip.Controls.Add(updBtn);

        // The Fill body is added first. The bottom bar, header and update strip dock before it,
        // and the strip, added last, ends up at the very top above the header.
        page.Controls.Add(body);
        page.Controls.Add(BuildBottomBar());
        page.Controls.Add(_header);
        page.Controls.Add(_updateStrip);
        return page;
    }

    private Control BuildBottomBar()
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Theme.Panel, Padding = new Padding(18, 14, 18, 14) };
        bar.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawLine(p, 0, 0, bar.Width, 0); };

        // Places a caption above a control and keeps the control as wide as its cell.
        Panel Block(string caption, Control c)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Margin = new Padding(0, 0, 16, 0) };
            var l = Theme.Label(caption, Theme.Small, Theme.Muted);
            l.Location = new Point(0, Theme.S(2));
            c.Location = new Point(0, Theme.S(24));
            c.Width = p.Width;
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            p.Controls.Add(l);
            p.Controls.Add(c);
            p.Resize += (_, _) => c.Width = p.Width;
            return p;
        }

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = Theme.Panel,
        };
        // Fixed widths for the name, server and play cells; the status column takes the rest.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _username = Theme.Input(_settings.Username, 220);
        _username.PlaceholderText = "Username (3-16 chars)";
        _username.Font = new Font("Segoe UI", 11);
        _username.MaxLength = 16;
        // The text turns red while the typed name is invalid; an empty box stays in the normal
        // colour.
        _username.TextChanged += (_, _) =>
            _username.ForeColor = LauncherSettings.IsValidUsername(_username.Text.Trim()) || _username.Text.Length == 0
                ? Theme.Text : Theme.Red;

        _server = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Field, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10.5f) };
        FillServerCombo();
        // Choosing a server stores its address as the quick-join target and saves at once. The
        // main-menu entry stores an empty address.
        _server.SelectedIndexChanged += (_, _) => { _settings.QuickJoin = (_server.SelectedItem as ServerEntry)?.Address ?? ""; SaveSettings(); };

        // status panel
        var statusPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Margin = new Padding(0, 0, 16, 0) };
        _status = Theme.Label("Loading versions…", Theme.Bold, Theme.Text);
        _status.AutoSize = false;
        _status.Dock = DockStyle.Top;
        _status.Height = 22;
        _status.AutoEllipsis = true;
        _progress = new MProgress { Dock = DockStyle.Top, Height = 8 };
        _statusDetail = Theme.Label("", Theme.Small, Theme.Muted);
        _statusDetail.AutoSize = false;
        _statusDetail.Dock = DockStyle.Top;
        _statusDetail.Height = 22;
        _statusDetail.AutoEllipsis = true;
        _statusDetail.TextAlign = ContentAlignment.MiddleLeft;
        statusPanel.Controls.Add(_statusDetail);
        statusPanel.Controls.Add(_progress);
        statusPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 4, BackColor = Theme.Panel });
        statusPanel.Controls.Add(_status);

        // play button
        _play = new MButton("PLAY", MButton.Kind.Primary)
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Radius = 8,
        };
        _play.Click += async (_, _) =>
        {
            // While an install runs, the button shows CANCEL and cancels the install instead of
            // playing.
            if (_installCts != null) { _installCts.Cancel(); return; }
            await PlayAsync();
        };

        grid.Controls.Add(Block("PLAYER NAME", _username), 0, 0);
        grid.Controls.Add(Block("JOIN SERVER ON START", _server), 1, 0);
        grid.Controls.Add(statusPanel, 2, 0);
        grid.Controls.Add(_play, 3, 0);
        bar.Controls.Add(grid);
        return bar;
    }

    private void FillServerCombo()
    {
        _server.Items.Clear();
        // The first entry has an empty address, which means starting at the main menu.
        _server.Items.Add(new ServerEntry { Name = "Main menu (don't join)", Address = "" });
        foreach (var srv in _settings.Servers) _server.Items.Add(srv);
        int idx = 0;
        // The search skips the main-menu entry; if no saved server matches the quick-join address,
        // index 0 stays selected.
        for (int i = 1; i < _server.Items.Count; i++)
            if (_server.Items[i] is ServerEntry se && se.Address.Equals(_settings.QuickJoin, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        _server.SelectedIndex = idx;
    }

    private void PaintHeader(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Theme.Hq(g);
        Rectangle bounds = _header.ClientRectangle;
        var v = Selected;
        bool isMythos = v?.Kind == VersionKind.Mythos;

        // Background gradient with starlight flecks
        using (var bg = new LinearGradientBrush(bounds,
                   isMythos ? Color.FromArgb(74, 44, 120) : Color.FromArgb(44, 34, 64),
                   Theme.Bg, LinearGradientMode.Horizontal))
            g.FillRectangle(bg, bounds);
        // A fixed seed puts the dots at the same places on every repaint, for a given header size.
        var rnd = new Random(7);
        for (int i = 0; i < 90; i++)
        {
            int x = rnd.Next(bounds.Width), y = rnd.Next(bounds.Height);
            int a = rnd.Next(40, 160), sz = rnd.Next(1, 3);
            // Every seventh dot is gold, and the rest are white with a random transparency.
            using var sb = new SolidBrush(Color.FromArgb(a, i % 7 == 0 ? Theme.Gold : Color.White));
            g.FillEllipse(sb, x, y, sz, sz);
        }
        // Soft fade to the panel below
        int fadeH = Theme.S(40);
        // Fades the bottom band from transparent to the page background, blending the banner into
        // the page.
        using (var fade = new LinearGradientBrush(new Rectangle(0, bounds.Height - fadeH, bounds.Width, fadeH),
                   Color.FromArgb(0, Theme.Bg), Theme.Bg, 90f))
            g.FillRectangle(fade, 0, bounds.Height - fadeH + 1, bounds.Width, fadeH);

        // With no selection, the header shows "Offline" plus the error when the last refresh
        // failed, otherwise a prompt to pick a version.
        if (v == null)
        {
            TextRenderer.DrawText(g, _listError.Length > 0 ? "Offline" : "Select a version", Theme.H1,
                new Point(Theme.S(24), Theme.S(30)), Theme.Text, Theme.T);
            if (_listError.Length > 0)
                TextRenderer.DrawText(g, _listError, Theme.Body, new Point(Theme.S(24) + 2, Theme.S(76)), Theme.Red, Theme.T);
            return;
        }

        // Version tile: rounded, kind-colored, with the kind glyph
        Color kindCol = Theme.KindColor(v.Kind);
        var tile = new Rectangle(Theme.S(24), (bounds.Height - Theme.S(64)) / 2 - Theme.S(4), Theme.S(64), Theme.S(64));
        using var tilePath = Theme.Round(tile, Theme.S(14));
        using var grad = new LinearGradientBrush(tile, Color.FromArgb(90, kindCol), Color.FromArgb(30, kindCol), 90f);
        g.FillPath(grad, tilePath);
        using var tilePen = new Pen(kindCol, 2);
        g.DrawPath(tilePen, tilePath);
        using var gf = new Font("Segoe UI", 26, FontStyle.Bold);
        TextRenderer.DrawText(g, Theme.KindGlyph(v.Kind), gf, tile, kindCol,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // Title + badges
        int tx = tile.Right + Theme.S(18), ty = tile.Y - Theme.S(6);
        // Mythos entries are assumed to carry an Edition and use its display name; other versions
        // show the game id.
        string title = isMythos ? v.Edition!.DisplayName : "Minecraft " + v.Id;
        TextRenderer.DrawText(g, title, Theme.H1, new Point(tx, ty), Theme.Text, Theme.T);
        var ts = TextRenderer.MeasureText(g, title, Theme.H1, Size.Empty, Theme.T);

        // Badges start to the right of the title, and each one moves the next along by the width
        // Pill returns plus 8.
        int bx = tx + ts.Width + Theme.S(14), by0 = ty + ts.Height / 2;
        if (isMythos) bx += Theme.Pill(g, "MYTHOS", Theme.Bold, bx, by0, Theme.Gold, Color.FromArgb(36, 22, 8)) + 8;
        // The update badge replaces the installed badge; at most one of the two is drawn.
        if (v.UpdateAvailable) bx += Theme.Pill(g, "UPDATE AVAILABLE", Theme.Bold, bx, by0, Theme.Purple, Color.White) + 8;
        else if (v.Installed) Theme.Pill(g, "INSTALLED", Theme.Bold, bx, by0, Color.FromArgb(36, 74, 48), Theme.Green);

        string sub = isMythos
            ? $"Built on Minecraft {v.Edition!.Base}   ·   released {v.Released.LocalDateTime:MMM d, yyyy}   ·   {v.Id}"
            : $"{Theme.KindName(v.Kind)}   ·   released {v.Released.LocalDateTime:MMM d, yyyy}";
        TextRenderer.DrawText(g, sub, Theme.Body, new Point(tx + 2, ty + ts.Height + Theme.S(6)), Theme.Muted, Theme.T);
    }

    // Versions list item
    private void DrawVersionItem(object? sender, DrawItemEventArgs e)
    {
        // Guards against an index of -1 or one past the current items, which can occur while the
        // list is being refilled.
        if (e.Index < 0 || e.Index >= _list.Items.Count) return;
        var v = (ListedVersion)_list.Items[e.Index];
        Graphics g = e.Graphics;
        Theme.Hq(g);
        Rectangle r = e.Bounds;
        bool selected = (e.State & DrawItemState.Selected) != 0;

        // Alternating row colours; the selected row uses the selection colour instead.
        using (var bg = new SolidBrush(selected ? Theme.Select : (e.Index % 2 == 0 ? Theme.Panel : Color.FromArgb(38, 30, 52))))
            g.FillRectangle(bg, r);
        // A thin gold bar marks the left edge of the selected row.
        if (selected) using (var gold = new SolidBrush(Theme.Gold)) g.FillRectangle(gold, r.X, r.Y, 3, r.Height);

        Color accent = Theme.KindColor(v.Kind);

        int d = Theme.S(30);
        var dot = new Rectangle(r.X + Theme.S(14), r.Y + (r.Height - d) / 2, d, d);
        // The Mythos dot is filled solid; other kinds get a faint fill of their kind colour.
        using (var db = new SolidBrush(Color.FromArgb(v.Kind == VersionKind.Mythos ? 255 : 50, accent)))
            g.FillEllipse(db, dot);
        using (var dp = new Pen(accent, 1.5f)) g.DrawEllipse(dp, dot);
        TextRenderer.DrawText(g, Theme.KindGlyph(v.Kind), Theme.Bold, dot,
            v.Kind == VersionKind.Mythos ? Color.FromArgb(36, 22, 8) : accent,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        string title = v.Kind == VersionKind.Mythos ? v.Edition!.DisplayName : v.Id;
        string sub = v.Kind == VersionKind.Mythos
            ? $"Minecraft {v.Edition!.Base}  ·  {v.Released.LocalDateTime:yyyy-MM-dd}"
            : $"{Theme.KindName(v.Kind)}  ·  {v.Released.LocalDateTime:yyyy-MM-dd}";
        TextRenderer.DrawText(g, title, Theme.Bold, new Point(dot.Right + Theme.S(12), r.Y + Theme.S(7)),
            v.Kind == VersionKind.Mythos ? Theme.GoldHi : Theme.Text, Theme.T);
        TextRenderer.DrawText(g, sub, Theme.Small, new Point(dot.Right + Theme.S(12), r.Y + Theme.S(27)), Theme.Muted, Theme.T);

        // Right badges
        int right = r.Right - Theme.S(12);
        void RightPill(string text, Color bgC, Color fg)
        {
            // Each pill's width is its text width plus padding, followed by a small gap before the
            // next pill.
            int w = TextRenderer.MeasureText(g, text, Theme.Small, Size.Empty, Theme.T).Width + Theme.S(12);
            right -= w;
            Theme.Pill(g, text, Theme.Small, right, r.Y + r.Height / 2, bgC, fg);
            right -= Theme.S(6);
        }
        if (v.UpdateAvailable) RightPill("UPDATE", Theme.Purple, Color.White);
        else if (v.Installed) RightPill("✓ INSTALLED", Color.FromArgb(36, 64, 46), Theme.Green);
        if (v.Kind == VersionKind.Mythos) RightPill("MYTHOS", Theme.Gold, Color.FromArgb(36, 22, 8));
        if (_game != null && !_game.HasExited && _gameId == v.Id) RightPill("RUNNING", Theme.Green, Color.Black);
    }

    // -- Actions ---------------------------------------------------------

    private async Task RefreshVersionsAsync(bool refresh)
    {
        // The marquee progress runs while the lists load.
        SetStatus("Loading versions…", "Mojang manifest + Mythos Edition API", null, true);
        try
        {
            // Loading runs on the thread pool. If it throws, the list is emptied and the exception
            // message becomes the offline text.
            _all = await Task.Run(() => _launcher.ListAsync(refresh));
            // An empty result with no exception is also treated as offline, with a generic
            // message.
            _listError = _all.Count == 0 ? "Could not load any version list. Check your internet connection." : "";
        }
        catch (Exception ex) { _listError = ex.Message; _all = []; }

        ApplyFilter();
        int editionCount = _all.Count(v => v.Kind == VersionKind.Mythos);
        SetStatus(_all.Count == 0 ? "Offline" : "Ready",
            _all.Count == 0 ? _listError : $"{_all.Count - editionCount} Minecraft versions · {editionCount} Mythos Edition build(s)", 0, false);

        ShowUpdateStrip();
        _header.Invalidate();
    }

    private void ShowUpdateStrip()
    {
        var upd = _launcher.Editions.UpdateAvailable();
        _updateStrip.Visible = upd != null;
        if (upd != null)
        {
            var cur = _launcher.Editions.AllInstalled().FirstOrDefault();
            // Adds "(you have …)" when the first installed edition differs from the update.
            // Otherwise, including when nothing is installed, it adds "(rebuilt)".
            _updateText.Text = "✦  " + upd.DisplayName + " is available"
                + (cur != null && cur.Id != upd.Id ? "  (you have " + cur.Edition + ")" : "  (rebuilt)")
                + " — " + FirstLine(upd.Changelog);
        }
    }

    private static string FirstLine(string s)
    {
        // A null changelog gives an empty string. Only the first line is kept, trimmed. Example: a
        // 150-character line becomes its first 107 characters plus "…".
        s = (s ?? "").Split('\n')[0].Trim();
        // For display, cap the length so the banner stays on one line at large DPI
        return s.Length <= 110 ? s : s[..107] + "…";
    }

    private void ApplyFilter()
    {
        // The selection to restore: the current version, else the last version from the settings,
        // else an empty id.
        string? keep = Selected?.Id ?? (string.IsNullOrEmpty(_settings.LastVersion) ? "" : _settings.LastVersion);
        string q = _search.Text.Trim();
        var filtered = _all.Where(v =>
        {
            // Every kind other than Mythos, Release and Snapshot is governed by the Beta / Alpha
            // chip.
            bool kindOk = v.Kind switch
            {
                VersionKind.Mythos => _chipMythos.Checked,
                VersionKind.Release => _chipRel.Checked,
                VersionKind.Snapshot => _chipSnap.Checked,
                _ => _chipOld.Checked,
            };
            if (!kindOk) return false;
            if (q.Length == 0) return true;
            // The search matches the version id or the title, ignoring case.
            return v.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                || v.Title.Contains(q, StringComparison.OrdinalIgnoreCase);
        }).ToArray();

        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Items.AddRange(filtered);
        _list.EndUpdate();

        // Tries the kept id first, then the first Mythos entry, then the first row. When nothing
        // is selectable, OnSelectionChanged is called directly so the details and header are
        // cleared.
        int idx = Array.FindIndex(filtered, v => v.Id == keep);
        if (idx < 0) idx = Array.FindIndex(filtered, v => v.Kind == VersionKind.Mythos);
        if (idx < 0 && filtered.Length > 0) idx = 0;
        if (idx >= 0) _list.SelectedIndex = idx;
        else OnSelectionChanged();
    }

    private void SelectLatestEdition()
    {
        // Shows Mythos entries and clears the search, then selects the build that UpdateAvailable
        // reports. If it is not in the list, the selection ApplyFilter made stays.
        _chipMythos.Checked = true;
        _search.Text = "";
        ApplyFilter();
        var upd = _launcher.Editions.UpdateAvailable();
        for (int i = 0; i < _list.Items.Count; i++)
            if (((ListedVersion)_list.Items[i]).Id == upd?.Id) { _list.SelectedIndex = i; return; }
    }

    private void OnSelectionChanged()
    {
        var v = Selected;
        _header.Invalidate();
        UpdatePlayButton();
        _details.Clear();
        if (v == null) return;
        // Remembered in the settings in memory; it reaches the file on the next save.
        _settings.LastVersion = v.Id;

        if (v.Kind == VersionKind.Mythos)
        {
            var e = v.Edition!;
            var inst = _launcher.Editions.GetInstalled(e.Id);
            Write(e.DisplayName + "\n", Theme.H2, Theme.Gold);
            Write($"Released {e.Released.LocalDateTime:dddd, MMMM d, yyyy HH:mm}\n\n", Theme.Small, Theme.Muted);
            // Lines starting with "-" or "*" become bullets. Example: "- Fixed lag" becomes "  •
            // Fixed lag".
            foreach (var line in (e.Changelog ?? "No changelog.").Replace("\r", "").Split('\n'))
                Write((line.TrimStart().StartsWith("-") || line.TrimStart().StartsWith("*") ? "  • " + line.TrimStart('-', '*', ' ') : line) + "\n");
            Write("\n");
            Write("BUILD\n", Theme.Bold, Theme.Gold);
            // Overlay size is shown in KB with no decimals. Example: 204,800 bytes shows as 200
            // KB.
            Write($"Edition id:\t{e.Id}\nBase version:\tMinecraft {e.Base} (official jar from Mojang, patched locally)\nOverlay:\t{e.Size / 1024.0:F0} KB  ·  sha1 {e.Sha1}\n",
                  Theme.Small, Theme.Muted);
            // Shows the first ten characters of the installed overlay hash, in orange when a newer
            // build exists.
            if (inst != null) Write($"Installed:\t{inst.Installed.LocalDateTime:yyyy-MM-dd HH:mm} (overlay {inst.OverlaySha1[..10]}…)\n", Theme.Small, v.UpdateAvailable ? Theme.Orange : Theme.Green);
            if (v.UpdateAvailable) Write("\nA newer build is available — press UPDATE & PLAY.\n", Theme.Bold, Theme.GoldHi);
        }
        else
        {
            Write("Minecraft " + v.Id + "\n", Theme.H2, Theme.Text);
            Write($"{Theme.KindName(v.Kind)} · released {v.Released.LocalDateTime:MMMM d, yyyy}\n\n", Theme.Small, Theme.Muted);
            Write(v.Kind switch
            {
                VersionKind.Release => "Official Minecraft release.",
                VersionKind.Snapshot => "Development snapshot: may be unstable. Back up your worlds.",
                VersionKind.OldBeta => "Classic beta version from Minecraft's early history.",
                _ => "Very early alpha build. Some features (like multiplayer) may not work.",
            } + "\n\n");
            Write("Game files come straight from Mojang's servers and are verified by SHA-1. The launcher installs the Java runtime this version needs automatically.\n\n", Theme.Small, Theme.Muted);
            // The wiki link is added only for releases and snapshots, with the id escaped for use
            // in a URL.
            if (v.Kind is VersionKind.Release or VersionKind.Snapshot)
                Write("Changelog: https://minecraft.wiki/w/Java_Edition_" + Uri.EscapeDataString(v.Id) + "\n", Theme.Small, Theme.Purple);
            Write("\n" + (v.Installed ? "✓ Installed" : "Not installed yet — PLAY downloads it (first time can take a few minutes).") + "\n",
                  Theme.Bold, v.Installed ? Theme.Green : Theme.Muted);
        }
        // Scrolls the details back to the top after they are rebuilt.
        _details.SelectionStart = 0;
        _details.ScrollToCaret();
        _list.Invalidate();
    }

    /// <summary>
    /// Moves the selection to the end so the font and colour apply to the text appended next.
    /// </summary>
    private void Write(string text, Font? font = null, Color? color = null)
    {
        _details.SelectionStart = _details.TextLength;
        _details.SelectionFont = font ?? Theme.Body;
        _details.SelectionColor = color ?? Theme.Text;
        _details.AppendText(text);
    }

    /// <summary>
    /// Sets the button by state: CANCEL during an install, a disabled PLAYING while a game runs,
    /// otherwise a label based on the selected version's install and update state.
    /// </summary>
    private void UpdatePlayButton()
    {
        var v = Selected;
        bool running = _game != null && !_game.HasExited;
        if (_installCts != null)
        {
            _play.Text = "CANCEL";
            _play.Enabled = true;
            // The game-folder button is left as it was during an install.
            _verify.Enabled = false;
            return;
        }
        _verify.Enabled = v != null;
        _openGameDir.Enabled = v != null;
        if (running) { _play.Text = "PLAYING"; _play.Enabled = false; return; }
        _play.Enabled = v != null;
        _play.Text = v == null ? "PLAY"
            : v.UpdateAvailable ? "UPDATE & PLAY"
            : v.Installed ? "PLAY" : "INSTALL & PLAY";
    }

    /// <summary>
    /// A null progress leaves the bar's value unchanged; the marquee flag is always applied.
    /// </summary>
    private void SetStatus(string text, string detail, double? progress, bool marquee, Color? color = null)
    {
        _status.Text = text;
        _status.ForeColor = color ?? Theme.Text;
        _statusDetail.Text = detail;
        _progress.Marquee = marquee;
        if (progress is { } p) _progress.Value = p;
    }

    /// <summary>
    /// Called on the UI thread, since the Progress object was created there. Updates with a
    /// download but no file count are ignored.
    /// </summary>
    private void OnInstallProgress(InstallProgress p)
    {
        if (p.Download is { } d && d.FilesTotal > 0)
        {
            DateTime now = DateTime.UtcNow;
            // Starts a new speed sample after at least one second, or when the byte count falls
            // back, as happens when a new download stage begins.
            if ((now - _speedT0).TotalSeconds >= 1.0 || d.BytesDone < _speedB0)
            {
                // The speed is computed only when an earlier sample exists and bytes did not
                // decrease. Example: 10 MB more after 2 s gives 5 MB/s.
                if (_speedT0 != default && d.BytesDone >= _speedB0)
                    _speed = (d.BytesDone - _speedB0) / Math.Max(0.001, (now - _speedT0).TotalSeconds);
                _speedT0 = now;
                _speedB0 = d.BytesDone;
            }
            // Progress is measured by bytes when the total is known, otherwise by files. Example:
            // 30 of 120 files shows 25%.
            double frac = d.BytesTotal > 0
                ? (double)d.BytesDone / d.BytesTotal
                : d.FilesDone / (double)d.FilesTotal;
            SetStatus(
                $"{p.Stage}  {frac * 100:F0}%",
                $"{d.FilesDone:N0} / {d.FilesTotal:N0} files  ·  {d.BytesDone / 1048576.0:F1} / {d.BytesTotal / 1048576.0:F1} MB" +
                (_speed > 0 ? $"  ·  {_speed / 1048576.0:F1} MB/s" : ""),
                frac, false);
        }
        else if (p.Download == null)
        {
            // Stages without download details show the stage name with a marquee.
            SetStatus(p.Stage, "", null, true);
        }
    }

    private bool ValidateUsername()
    {
        string name = _username.Text.Trim();
        if (!LauncherSettings.IsValidUsername(name))
        {
            MessageBox.Show("Choose a player name first: 3-16 characters, letters, digits or _.", "Mythos Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _username.Focus();
            return false;
        }
        // A valid name is stored and saved before the install starts.
        _settings.Username = name;
        SaveSettings();
        return true;
    }

    /// <summary>Install the selected version if needed/broken, reporting progress.</summary>
    private async Task<InstalledVersion?> InstallSelectedAsync(ListedVersion v)
    {
        // Set before UpdatePlayButton so the button switches to CANCEL.
        _installCts = new CancellationTokenSource();
        UpdatePlayButton();
        // Resetting the start time means the first progress update only starts a sample and does
        // not compute a speed.
        _speedT0 = default;
        _speed = 0;
        var progress = new Progress<InstallProgress>(OnInstallProgress);
        var ct = _installCts.Token;
        // A blank Java path becomes null, meaning automatic runtime selection.
        string? java = string.IsNullOrWhiteSpace(_settings.JavaPath) ? null : _settings.JavaPath;
        ConsoleAppend("[launcher] preparing " + v.Id + " …", Theme.Gold);
        try
        {
            // The token goes both to Task.Run and to InstallAsync, so cancelling can stop the work
            // before it starts or while it runs.
            var inst = await Task.Run(() => _launcher.InstallAsync(v.Id, progress, java, ct), ct);
            // Updates the listed entry in place, so the list, header and play button show it as
            // installed without a refresh.
            v.Installed = true;
            if (v.Kind == VersionKind.Mythos)
            {
                v.UpdateAvailable = false;
                ShowUpdateStrip();
            }
            return inst;
        }
        catch (OperationCanceledException)
        {
            SetStatus("Cancelled", "Download cancelled. Already downloaded files are kept.", 0, false, Theme.Orange);
            return null;
        }
        catch (Exception ex)
        {
            SetStatus("Install failed", ex.Message, 0, false, Theme.Red);
            ConsoleAppend("[launcher] install failed: " + ex, Theme.Red);
            MessageBox.Show("Could not install " + v.Id + ":\n\n" + ex.Message, "Mythos Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the in-progress flag is always cleared
            // and the UI is unblocked.
            _installCts?.Dispose();
            _installCts = null;
            UpdatePlayButton();
            _list.Invalidate();
            _header.Invalidate();
        }
    }

    private async Task InstallOnlyAsync()
    {
        var v = Selected;
        // Ignored with no selection or while another install runs.
        if (v == null || _installCts != null) return;
        var inst = await InstallSelectedAsync(v);
        if (inst != null)
        {
            SetStatus(v.Id + " is ready", "All files downloaded and verified.", 1, false, Theme.Green);
            // Redraws the details so they show the new installed state.
            OnSelectionChanged();
        }
    }

    private async Task PlayAsync()
    {
        var v = Selected;
        if (v == null || _installCts != null) return;
        // A running game blocks a second launch.
        if (_game != null && !_game.HasExited) return;
        if (!ValidateUsername()) return;

        var inst = await InstallSelectedAsync(v);
        if (inst == null) return;

        // Rebuilds the details, since the install changed the installed and update flags.
        OnSelectionChanged();
        try
        {
            // Uses the chosen server's address only when it is non-empty; the main-menu entry
            // gives null.
            string? join = (_server.SelectedItem as ServerEntry) is { Address.Length: > 0 } se ? se.Address : null;
            _settings.QuickJoin = join ?? "";
            // Building the command can throw; the failure is shown in the status bar, the console
            // and a message box.
            var cmd = _launcher.BuildCommand(inst, _settings, join ?? "");
            SetStatus("Starting " + (v.Kind == VersionKind.Mythos ? v.Edition!.DisplayName : "Minecraft " + v.Id) + "…",
                      join != null ? "Joining " + join + " as " + _settings.Username : "Playing as " + _settings.Username, 1, true, Theme.Gold);
            StartGame(cmd, v);
        }
        catch (Exception ex)
        {
            SetStatus("Launch failed", ex.Message, 0, false, Theme.Red);
            ConsoleAppend("[launcher] launch failed: " + ex, Theme.Red);
            MessageBox.Show("Could not start the game:\n\n" + ex.Message, "Mythos Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ==== page: SETTINGS (fields) ==========================================

    private static int TotalRamMb()
    {
        try
        {
            // Memory available to the process as reported by the GC, in MB, never less than 2048.
            // If the call throws, 16384 is assumed. Example: 8 GB reported gives 8192.
            long minMb = 2048;
            var info = GC.GetGCMemoryInfo();
            return (int)Math.Max(minMb, info.TotalAvailableMemoryBytes / (1024 * 1024));
        }
        catch { return 16384; }
    }
}
