/*
 * Builds the settings page as a two-column table of labelled rows and moves values between its
 * controls and the shared LauncherSettings. LoadSettingsIntoForm fills the controls from the
 * stored settings. It copies the server entries into _editServers, so edits on the page change
 * nothing until they are saved. ApplySettingsAsync validates the input, writes every field back,
 * saves the file and rebuilds the play page's server list. When the data folder, API address or
 * download parallelism changed, it also recreates the paths and the launcher and reloads the
 * version list. Section and Row append one table row per call, so call order is the order on
 * screen.
 */
using MythosLauncher.Core;

namespace MythosLauncher;

internal partial class MainForm
{
    private TextBox _setName = null!, _setJava = null!, _setJvm = null!, _setData = null!, _setApi = null!, _setSrvName = null!, _setSrvAddr = null!;
    private TrackBar _setRam = null!;
    private Label _setRamLabel = null!, _setApiResult = null!;
    private RadioButton _setPerVersion = null!, _setShared = null!;
    private CheckBox _setHide = null!;
    private NumericUpDown _setW = null!, _setH = null!, _setPar = null!;
    private ListBox _setServers = null!;
    /// <summary>
    /// Working copy of the server list. The add and remove buttons change it, and only
    /// ApplySettingsAsync copies it into the settings.
    /// </summary>
    private List<ServerEntry> _editServers = [];

    private Panel BuildSettingsPage()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
        var scroll = new Panel { Dock = DockStyle.Fill };
        scroll.AutoScroll = true;
        scroll.BackColor = Theme.Bg;
        scroll.Padding = new Padding(28, 18, 28, 18);

        // The grid sizes itself to its rows inside the auto-scrolling panel, so a long page gets a
        // scrollbar.
        var grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Bg,
            Location = new Point(28, 18),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 620));

        void Section(string title)
        {
            var l = Theme.Label(title.ToUpperInvariant(), Theme.Bold, Theme.Gold);
            // The first section has no top margin; each later section gets a 22-pixel gap above
            // it.
            l.Margin = new Padding(0, grid.RowCount == 0 ? 0 : 22, 0, 8);
            grid.Controls.Add(l);
            // A section heading spans both columns, so it takes a whole row.
            grid.SetColumnSpan(l, 2);
            grid.RowCount++;
        }
        void Row(string label, Control c, string? hint = null)
        {
            var l = Theme.Label(label, Theme.Body, Theme.Text);
            l.Margin = new Padding(0, 7, 0, 6);
            Control ctl = c;
            // With a hint, the control and the hint text are stacked top to bottom in a panel, and
            // that panel becomes the right-hand cell.
            if (hint != null)
            {
                var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Bg, WrapContents = false, Margin = new Padding(0) };
                c.Margin = new Padding(0, 3, 0, 0);
                col.Controls.Add(c);
                var h = Theme.Label(hint, Theme.Small, Theme.Dim);
                // Width 600 with height 0 lets the hint wrap onto more lines instead of widening
                // the column.
                h.MaximumSize = new Size(600, 0);
                h.Margin = new Padding(0, 3, 0, 6);
                col.Controls.Add(h);
                ctl = col;
            }
            else c.Margin = new Padding(0, 3, 0, 6);
            // The label goes into the left column and the control into the right, filling one row.
            grid.Controls.Add(l);
            grid.Controls.Add(ctl);
            grid.RowCount++;
        }

        // Player
        Section("Player");
        _setName = Theme.Input(width: 240);
        _setName.MaxLength = 16;
        Row("Username", _setName, "Offline name (3-16 letters, digits or _). Your UUID is derived from it, like on offline-mode servers.");

        // Memory & Java
        Section("Memory & Java");
        // Available memory is capped at 32 GB for the slider range.
        int totalMb = Math.Min(32768, TotalRamMb());
        // Each slider step is 512 MB, and the maximum is at least 2 steps. Example: 16,384 MB
        // gives a maximum of 32 steps, which is 16 GB.
        _setRam = new TrackBar { Minimum = 1, Maximum = Math.Max(2, totalMb / 512), TickFrequency = 2, Width = 420, BackColor = Theme.Bg, LargeChange = 2, SmallChange = 1 };
        _setRamLabel = Theme.Label("", Theme.H2, Theme.Gold);
        // Converts steps to GB with one decimal. Example: 7 steps is 7 × 512 / 1024 = 3.5 GB.
        _setRam.ValueChanged += (_, _) => _setRamLabel.Text = (_setRam.Value * 512 / 1024.0).ToString("0.#") + " GB";
        Row("Maximum RAM", Line([_setRam, _setRamLabel]), $"Recommended: 4 GB for modern versions, 2 GB for old ones. This PC has {TotalRamMb() / 1024.0:0.#} GB.");

        _setJava = Theme.Input(width: 440);
        _setJava.PlaceholderText = "Automatic (Mojang Java runtime matching each version)";
        var browseJava = new MButton("Browse…", MButton.Kind.Secondary) { Width = 90, Height = 26 };
        browseJava.Click += (_, _) =>
        {
            // The first filter shows only files named java.exe, javaw.exe or java; the second
            // shows everything.
            using var dlg = new OpenFileDialog { Filter = "Java|java.exe;javaw.exe;java|All files|*.*", Title = "Select java.exe" };
            if (dlg.ShowDialog(this) == DialogResult.OK) _setJava.Text = dlg.FileName;
        };
        Row("Java executable", Line([_setJava, browseJava]), "Leave empty: each version gets the exact runtime Mojang ships for it (Java 8 for old versions, Java 25 for 26.x).");

        _setJvm = Theme.Input(width: 540);
        _setJvm.PlaceholderText = "e.g. -XX:+UseG1GC";
        Row("Extra JVM arguments", _setJvm);

        // Game
        Section("Game");
        // Both radio buttons sit in the same container, so checking one unchecks the other.
        _setPerVersion = new RadioButton { Text = "Separate folder per version (instances\\<version>)", AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Bg };
        _setShared = new RadioButton { Text = "One shared folder for all versions (game)", AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Bg };
        var radios = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0) };
        radios.Controls.Add(_setPerVersion);
        radios.Controls.Add(_setShared);
        Row("Game folder", radios, "Worlds, options, resource packs and screenshots live in the game folder.");

        // The minimum stays at the default 0, which the hint defines as the game's own window
        // size.
        _setW = new NumericUpDown { Maximum = 7680, Width = 80, BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        _setH = new NumericUpDown { Maximum = 4320, Width = 80, BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        Row("Window size", Line([_setW, Theme.Label("×"), _setH]), "0 × 0 = Minecraft's default.");

        _setHide = new CheckBox { Text = "Minimize the launcher while the game runs", AutoSize = true, ForeColor = Theme.Text, BackColor = Theme.Bg };
        Row("Launcher", _setHide);

        // Servers
        Section("Servers");
        _setServers = new ListBox { Width = 440, Height = 110, BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
        // Selecting an entry copies its name and address into the edit boxes, ready for update or
        // removal.
        _setServers.SelectedIndexChanged += (_, _) =>
        {
            if (_setServers.SelectedItem is ServerEntry se)
            {
                _setSrvName.Text = se.Name;
                _setSrvAddr.Text = se.Address;
            }
        };
        _setSrvName = Theme.Input(width: 150);
        _setSrvName.PlaceholderText = "Name";
        _setSrvAddr = Theme.Input(width: 240);
        _setSrvAddr.PlaceholderText = "host:port";
        var addSrv = new MButton("Add / update", MButton.Kind.Secondary) { Width = 110, Height = 26 };
        var delSrv = new MButton("Remove", MButton.Kind.Secondary) { Width = 80, Height = 26 };
        // An empty address does nothing. An entry with the same address, compared
        // case-insensitively, is updated. Otherwise the selected entry is updated if its name
        // matches the typed name, which lets its address change. Failing both, a new entry is
        // added. Example: select "Home" at a.host, keep the name, type b.host, and that entry
        // moves to b.host.
        addSrv.Click += (_, _) =>
        {
            string addr = _setSrvAddr.Text.Trim();
            if (addr.Length == 0) return;
            var existing = _editServers.FirstOrDefault(x => x.Address.Equals(addr, StringComparison.OrdinalIgnoreCase))
                ?? (_setServers.SelectedItem as ServerEntry is { } cur && cur.Name == _setSrvName.Text.Trim() ? cur : null);
            if (existing != null) { existing.Name = _setSrvName.Text.Trim(); existing.Address = addr; }
            else _editServers.Add(new ServerEntry { Name = _setSrvName.Text.Trim(), Address = addr });
            RefreshServerList();
        };
        // Removal works by reference, because RefreshServerList fills the list with the same
        // objects held in _editServers.
        delSrv.Click += (_, _) => { if (_setServers.SelectedItem is ServerEntry se) { _editServers.Remove(se); RefreshServerList(); } };
        Row("Server list", _setServers, "Added to Minecraft's multiplayer list. Pick one under JOIN SERVER ON START to connect automatically.");
        // A row with an empty label holds the edit boxes and buttons under the list.
        Row("", Line([_setSrvName, _setSrvAddr, addSrv, delSrv]));

        // Storage / updater
        Section("Storage & updates");
        _setData = Theme.Input(width: 440);
        // The placeholder shows the default home folder that an empty value falls back to.
        _setData.PlaceholderText = _home.Home;
        var browseData = new MButton("Browse…", MButton.Kind.Secondary) { Width = 90, Height = 26 };
        browseData.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Folder for versions, libraries, assets, Java runtimes and game folders" };
            if (dlg.ShowDialog(this) == DialogResult.OK) _setData.Text = dlg.SelectedPath;
        };
        Row("Data folder", Line([_setData, browseData]),
            "Empty = " + _home.Home + ". Put a file named portable.txt next to MythosLauncher.exe to keep everything beside the exe instead.");

        // The range matches the 1..64 clamp used when loading this value and when creating the
        // launcher.
        _setPar = new NumericUpDown { Minimum = 1, Maximum = 64, Width = 70, BackColor = Theme.Field, ForeColor = Theme.Text };
        _setPar.BorderStyle = BorderStyle.FixedSingle;
        Row("Parallel downloads", _setPar);

        _setApi = Theme.Input(width: 440);
        var test = new MButton("Test", MButton.Kind.Secondary) { Width = 70, Height = 26 };
        _setApiResult = Theme.Label("", Theme.Small, Theme.Muted);
        // Downloads the typed address with a fresh HTTP client and parses it as an edition
        // manifest. Any failure, whether network, address or parsing, shows its message in red.
        test.Click += async (_, _) =>
        {
            _setApiResult.Text = "Checking…";
            _setApiResult.ForeColor = Theme.Muted;
            try
            {
                using var http = Downloader.CreateHttp();
                var m = EditionManifest.Parse(await http.GetStringAsync(_setApi.Text.Trim()));
                _setApiResult.Text = $"OK — {m.Editions.Count} build(s), latest {m.Latest}";
                _setApiResult.ForeColor = Theme.Green;
            }
            catch (Exception ex)
            {
                _setApiResult.Text = "Failed: " + ex.Message;
                _setApiResult.ForeColor = Theme.Red;
            }
        };
        Row("Mythos Edition API", Line([_setApi, test, _setApiResult]),
            "Default: https://editions.example/api/edition/manifest");

        // Save / reset
        var save = new MButton("Save settings", MButton.Kind.Primary) { Width = 180, Height = 40, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        save.Click += async (_, _) => await ApplySettingsAsync();
        var discard = new MButton("Discard changes", MButton.Kind.Secondary) { Width = 140, Height = 40 };
        // Discarding reloads every control from the stored settings, dropping unsaved edits.
        discard.Click += (_, _) => LoadSettingsIntoForm();
        var btns = Line([save, discard]);
        btns.Margin = new Padding(0, 26, 0, 20);
        // An empty label fills the left cell so the buttons land in the right column.
        grid.Controls.Add(new Label { AutoSize = true });
        grid.Controls.Add(btns);
        grid.RowCount++;

        scroll.Controls.Add(grid);
        page.Controls.Add(scroll);
        return page;
        // Lays controls out in one non-wrapping row. Each control's own margin is replaced by an
        // 8-pixel right gap.
        static FlowLayoutPanel Line(Control[] cs)
        {
            var p = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Bg, WrapContents = false, Margin = new Padding(0) };
            foreach (var c in cs) { c.Margin = new Padding(0, 0, 8, 0); p.Controls.Add(c); }
            return p;
        }
    }

    private void RefreshServerList()
    {
        _setServers.Items.Clear();
        foreach (var s in _editServers) _setServers.Items.Add(s);
    }

    private void LoadSettingsIntoForm()
    {
        // A non-blank name in the play page's box wins over the stored one, so a name typed there
        // but not yet saved shows here.
        _setName.Text = _username.Text.Trim().Length > 0 ? _username.Text.Trim() : _settings.Username;
        // Converts MB to 512 MB steps, clamped to the slider's range. Example: 3000 MB becomes 5
        // steps, shown as 2.5 GB.
        _setRam.Value = Math.Clamp(_settings.RamMb / 512, _setRam.Minimum, _setRam.Maximum);
        _setRamLabel.Text = (_setRam.Value * 512 / 1024.0).ToString("0.#") + " GB";
        _setJava.Text = _settings.JavaPath;
        _setJvm.Text = _settings.ExtraJvmArgs;
        _setPerVersion.Checked = _settings.PerVersionGameDir;
        _setShared.Checked = !_settings.PerVersionGameDir;
        _setW.Value = Math.Clamp(_settings.Width, 0, 7680);
        _setH.Value = Math.Clamp(_settings.Height, 0, 4320);
        _setHide.Checked = _settings.CloseOnLaunch;
        // Copies each entry so that edits on this page do not change the stored servers before
        // saving.
        _editServers = _settings.Servers.Select(x => new ServerEntry { Name = x.Name, Address = x.Address }).ToList();
        RefreshServerList();
        _setData.Text = _settings.DataDir; // empty = default
        _setPar.Value = Math.Clamp(_settings.ParallelDownloads, 1, 64);
        _setApi.Text = _settings.ApiUrl;
        _setApiResult.Text = "";
    }

    private async Task ApplySettingsAsync()
    {
        string name = _setName.Text.Trim();
        // An empty name passes and clears the stored name; a non-empty name must pass
        // IsValidUsername.
        if (name.Length > 0 && !LauncherSettings.IsValidUsername(name))
        {
            MessageBox.Show("Username must be 3-16 characters: letters, digits or _.", "Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_setJava.Text.Trim().Length > 0 && !File.Exists(_setJava.Text.Trim()))
        {
            MessageBox.Show("The Java executable does not exist.", "Settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // These three values feed the paths and launcher rebuilt below, so they are refused while
        // _installCts marks a running download.
        bool storageChanged = _settings.DataDir != _setData.Text.Trim()
            || _settings.ApiUrl != _setApi.Text.Trim()
            || _settings.ParallelDownloads != (int)_setPar.Value;
        if (storageChanged && _installCts != null)
        {
            MessageBox.Show("Wait for the current download to finish before changing storage or API settings.", "Settings");
            return;
        }

        _settings.Username = name;
        _username.Text = name;
        _settings.RamMb = _setRam.Value * 512;
        _settings.JavaPath = _setJava.Text.Trim();
        _settings.ExtraJvmArgs = _setJvm.Text.Trim();
        _settings.PerVersionGameDir = _setPerVersion.Checked;
        _settings.Width = (int)_setW.Value;
        _settings.Height = (int)_setH.Value;
        _settings.CloseOnLaunch = _setHide.Checked;
        // Copied again so later edits to _editServers do not leak into the saved settings.
        _settings.Servers = _editServers.Select(x => new ServerEntry { Name = x.Name, Address = x.Address }).ToList();
        // The quick-join address is cleared when no saved server has it any more.
        if (_settings.Servers.All(x => !x.Address.Equals(_settings.QuickJoin, StringComparison.OrdinalIgnoreCase))) _settings.QuickJoin = "";
        _settings.DataDir = _setData.Text.Trim();
        _settings.ParallelDownloads = (int)_setPar.Value;
        // An empty API field falls back to the built-in default manifest address.
        _settings.ApiUrl = _setApi.Text.Trim().Length > 0 ? _setApi.Text.Trim() : "https://editions.example/api/edition/manifest";

        // The settings are applied in memory even when saving the file fails; the failure is shown
        // in the status bar.
        var saved = SaveSettings();
        // Rebuilds the play page's server choices from the new list.
        FillServerCombo();
        if (saved) SetStatus("Settings saved", "", null, false, Theme.Green);
        else SetStatus("Could not save settings", "See the Console page", null, false, Theme.Red);

        if (storageChanged)
        {
            // The new paths and launcher pick up the new data folder, API address and parallelism,
            // and the version list is then fetched fresh.
            _paths = new LauncherPaths(_home.Home, _settings.DataDir);
            _launcher = CreateLauncher();
            ShowPage(_playPage);
            await RefreshVersionsAsync(refresh: true);
        }
        else ShowPage(_playPage);
    }
}
