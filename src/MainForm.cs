/*
 * Main window of a weekly planner. It loads the stored data, makes sure a record exists for the
 * current Monday-based week, builds a sidebar, a header and a tab strip, and shows one page view
 * at a time. Four fields drive every repaint: `_section`, `_tab`, `_selectedWeek` and
 * `_archiveEditing`. `RenderAll` rebuilds the sidebar list, header text, tab highlighting and the
 * content view from them. Page views get `MarkDirty` as their change callback, which restarts a
 * 500 ms timer; the timer, closing the form, Ctrl+S and export all call `SaveNow`. Week numbers
 * count whole weeks from the Monday of the configured week-one date.
 */
namespace WeekTraceV2;

public sealed class MainForm : Form
{
    /// <summary>
    /// Monday-first order. An index into this array is a day tab index and a `DayRecord` key, and
    /// `DayOfWeek` maps onto it with `(value + 6) % 7`.
    /// </summary>
    internal static readonly string[] DayKeys = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];
    /// <summary>
    /// Parallel to `DayKeys` by index.
    /// </summary>
    internal static readonly string[] DayNames = ["星期一", "星期二", "星期三", "星期四", "星期五", "星期六", "星期日"];

    private readonly DataStore _store = new();
    private readonly AppData _data;
    /// <summary>
    /// Debounce timer: each `MarkDirty` restarts it, so a burst of edits produces one save 500 ms
    /// after the last one.
    /// </summary>
    private readonly System.Windows.Forms.Timer _saveTimer = new() { Interval = 500 };
    /// <summary>
    /// When set, the onboarding tip is never shown.
    /// </summary>
    private readonly bool _screenshotMode;

    private readonly Panel _sidebar;
    private readonly Panel _main;
    private readonly Panel _content;
    private readonly Panel _tabs;
    private readonly FlowLayoutPanel _history;
    private readonly Label _pageTitle;
    private readonly Label _pageRange;
    private readonly Label _saveLabel;
    private readonly Button _longTermButton;
    private readonly Button _weekButton;
    private readonly Button _editArchiveButton;
    private readonly Button _exportButton;
    private readonly Button _menuButton;
    private readonly Button _weekOneButton;
    private readonly ContextMenuStrip _exportMenu;
    private readonly List<Button> _tabButtons = [];

    /// <summary>
    /// `_section` is "week" or "longterm". `_tab` is "week", "review" or a day key, matching the
    /// `Tag` strings on the tab buttons.
    /// </summary>
    private string _section = "week";
    private string _tab = "week";
    private WeekRecord _selectedWeek;
    private Control? _activeView;
    /// <summary>
    /// True while `RenderAll` runs, so change callbacks fired while views are being built do not
    /// start a save.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Lets a past week's pages be edited. `OpenWeek` and `OpenLongTerm` reset it, so archives
    /// reopen read-only.
    /// </summary>
    private bool _archiveEditing;
    private OnboardingTip? _onboardingTip;

    public MainForm(bool screenshotMode = false, string? startScreen = null)
    {
        _screenshotMode = screenshotMode;
        Text = "WEEKTRACE / 周迹";
        ClientSize = new Size(1440, 900);
        MinimumSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Paper;
        ForeColor = Theme.Ink;
        Font = Theme.Chinese;
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        // If the executable's icon cannot be extracted, the form keeps its default icon.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }
        // Order matters: weeks are renumbered against the saved week-one date before the current
        // week is looked up. `BuildSidebar` reads `_selectedWeek.WeekNumber`, so `_selectedWeek`
        // must be set first.
        _data = _store.Load(DayKeys);
        RecalculateWeeks();
        _selectedWeek = EnsureCurrentWeek();

        // The builders use out parameters so they can assign readonly fields, which may only be
        // set in the constructor.
        _sidebar = BuildSidebar(out _history, out _longTermButton, out _weekButton, out _weekOneButton);
        _main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper };
        _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper };
        _tabs = BuildTabs();
        var header = BuildHeader(out _pageTitle, out _pageRange, out _saveLabel, out _editArchiveButton, out _exportButton, out _menuButton);
        _exportMenu = BuildExportMenu();
        // WinForms docks the most recently added child first. The header therefore takes the top
        // edge, the tabs sit under it and the content fills the rest. The sidebar, added after
        // `_main`, claims the left edge before `_main` fills.
        _main.Controls.Add(_content);
        _main.Controls.Add(_tabs);
        _main.Controls.Add(header);
        Controls.Add(_main);
        Controls.Add(_sidebar);

        // Stopping the timer first turns the tick into a one-shot save.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveNow(); };
        // Flushes any edit still waiting on the debounce timer.
        FormClosing += (_, _) => { _saveTimer.Stop(); SaveNow(); };
        // The export menu is not a child control, so it is disposed explicitly.
        FormClosed += (_, _) => _exportMenu.Dispose();
        KeyDown += HandleShortcut;
        if (_data.Settings.SidebarCollapsed) ApplySidebarState(true);

        // Accepted start screens are "longterm", "week", "review", a day key such as "tue", or
        // "day" for today's tab; anything else opens the week goals tab.
        if (string.Equals(startScreen, "longterm", StringComparison.OrdinalIgnoreCase))
        {
            OpenLongTerm();
        }
        else if (string.Equals(startScreen, "week", StringComparison.OrdinalIgnoreCase))
        {
            OpenWeek(_selectedWeek, "week");
        }
        else if (string.Equals(startScreen, "review", StringComparison.OrdinalIgnoreCase))
        {
            OpenWeek(_selectedWeek, "review");
        }
        else if (!string.IsNullOrWhiteSpace(startScreen) && DayKeys.Contains(startScreen, StringComparer.OrdinalIgnoreCase))
        {
            OpenWeek(_selectedWeek, DayKeys.First(key => key.Equals(startScreen, StringComparison.OrdinalIgnoreCase)));
        }
        else if (string.Equals(startScreen, "day", StringComparison.OrdinalIgnoreCase))
        {
            // Maps today to a Monday-first index. For example, Sunday (0) gives (0+6)%7 = 6, which
            // is "sun"; Monday (1) gives 0, which is "mon".
            OpenWeek(_selectedWeek, DayKeys[((int)DateTime.Today.DayOfWeek + 6) % 7]);
        }
        else
        {
            OpenWeek(_selectedWeek, "week");
        }
        // Runs once the window is visible, so focus can land on a control and `ClientSize` is
        // final when the tip is placed.
        Shown += (_, _) =>
        {
            if (_section == "longterm") _longTermButton.Focus();
            ShowOnboardingOnce();
        };
    }

    private Panel BuildSidebar(out FlowLayoutPanel history, out Button longTerm, out Button week, out Button weekOneButton)
    {
        var sidebar = new LinePanel
        {
            Dock = DockStyle.Left,
            Width = 236,
            BackColor = Theme.PaperAlt,
            BorderRight = true
        };

        var title = new Label { Text = "WEEKTRACE", Font = new Font("Courier New", 12, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = false, Bounds = new Rectangle(28, 28, 145, 23) };
        var zh = new Label { Text = "周迹", Font = Theme.ChineseSmall, ForeColor = Theme.Muted, AutoSize = false, Bounds = new Rectangle(28, 53, 100, 23) };
        var collapse = new MenuBarsButton { BackColor = Theme.Accent, ForeColor = Theme.LightText, Bounds = new Rectangle(192, 29, 32, 32) };
        collapse.Click += (_, _) => ToggleSidebar();

        longTerm = SideButton("长期目标", 96);
        week = SideButton($"WEEK {_selectedWeek.WeekNumber}", 142);
        week.Font = new Font("Courier New", 10.5f, FontStyle.Bold);
        longTerm.Click += (_, _) => OpenLongTerm();
        // Always jumps to today's week, creating it if the date has moved into a new week since
        // startup.
        week.Click += (_, _) => OpenWeek(EnsureCurrentWeek(), "week");

        var archive = new Label
        {
            Text = "ARCHIVE / 历史",
            Font = Theme.Mono,
            ForeColor = Theme.Muted,
            AutoSize = false,
            Bounds = new Rectangle(32, 205, 182, 28),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Its height is recalculated in the sidebar's `Resize` handler below.
        history = new FlowLayoutPanel { Location = new Point(20, 240), Size = new Size(204, 420), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        history.AutoScroll = true;
        history.BackColor = Color.Transparent;
        history.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        var originArea = new LinePanel
        {
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            Location = new Point(20, 680),
            Size = new Size(204, 52),
            BorderTop = true,
            BorderBottom = true,
            BackColor = Theme.PaperAlt
        };
        weekOneButton = Theme.FlatButton("周迹起点");
        weekOneButton.Dock = DockStyle.Fill;
        weekOneButton.TextAlign = ContentAlignment.MiddleLeft;
        weekOneButton.Padding = new Padding(8, 0, 0, 0);
        weekOneButton.Font = new Font("Microsoft YaHei UI", 10f);
        weekOneButton.Click += (_, _) => EditWeekOne();
        originArea.Controls.Add(weekOneButton);

        sidebar.Controls.AddRange(new Control[] { title, zh, collapse, longTerm, week, archive, history, originArea });
        var historyPanel = history;
        // Keeps the week-one area 76 px above the bottom edge but no higher than y=380, and
        // stretches the history list to 16 px above it (at least 80). Example: a client height of
        // 900 puts the area at 824, giving a history height of 824-240-16 = 568.
        sidebar.Resize += (_, _) =>
        {
            originArea.Bounds = new Rectangle(20, Math.Max(380, sidebar.ClientSize.Height - 76), Math.Max(120, sidebar.ClientSize.Width - 40), 52);
            historyPanel.Height = Math.Max(80, originArea.Top - historyPanel.Top - 16);
        };
        return sidebar;

        // Shared layout for the two fixed sidebar entries; `top` is the y position.
        Button SideButton(string text, int top)
        {
            var button = Theme.FlatButton(text);
            button.Bounds = new Rectangle(20, top, 204, 40);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(13, 0, 0, 0);
            return button;
        }
    }

    private Panel BuildHeader(out Label title, out Label range, out Label saved, out Button edit, out Button export, out Button menu)
    {
        var header = new LinePanel
        {
            Dock = DockStyle.Top,
            Height = 108,
            BorderBottom = true,
            BackColor = Theme.Paper
        };
        // Hidden until the sidebar is collapsed; it then replaces the sidebar's own collapse
        // button.
        menu = new MenuBarsButton { BackColor = Theme.Accent, ForeColor = Theme.LightText, Bounds = new Rectangle(14, 33, 38, 38), Visible = false };
        menu.Click += (_, _) => ToggleSidebar();
        title = new Label { Font = Theme.MonoLarge, ForeColor = Theme.Ink, AutoSize = false, Bounds = new Rectangle(40, 29, 480, 36) };
        range = new Label { Font = Theme.Mono, ForeColor = Theme.Muted, AutoSize = false, Bounds = new Rectangle(40, 67, 480, 25) };
        export = Theme.OutlineButton("导出");
        export.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        export.Size = new Size(72, 40);
        export.Location = new Point(1092, 33);
        export.Click += (_, _) => ShowExportMenu();
        edit = Theme.FlatButton("编辑");
        edit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        edit.Size = new Size(62, 38);
        edit.Location = new Point(1018, 34);
        edit.Visible = false;
        // Toggling re-renders, which rebuilds the content view with the opposite read-only flag.
        edit.Click += (_, _) =>
        {
            _archiveEditing = !_archiveEditing;
            RenderAll();
        };
        saved = new Label { Text = "SAVED", Font = Theme.MonoSmall, ForeColor = Theme.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Right, Size = new Size(80, 34), Location = new Point(926, 36) };
        var exportControl = export;
        var editControl = edit;
        var savedControl = saved;
        // Lays out export, edit and status right to left. A header width of 1204 gives export
        // 1092, edit 1018 and saved 926, which are the initial positions.
        header.Resize += (_, _) =>
        {
            exportControl.Left = header.ClientSize.Width - 112;
            editControl.Left = exportControl.Left - 74;
            savedControl.Left = editControl.Left - 92;
        };
        header.Controls.AddRange(new Control[] { menu, title, range, saved, edit, export });
        return header;
    }

    private Panel BuildTabs()
    {
        var tabs = new LinePanel { Dock = DockStyle.Top, Height = 48, BorderBottom = true, BackColor = Theme.Paper };
        // Nine tabs: index 0 is week goals, indices 1–7 map to `DayKeys[i-1]`, and index 8 is the
        // review.
        string[] labels = ["周目标", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六", "星期日", "周复盘"];
        for (var i = 0; i < labels.Length; i++)
        {
            var button = Theme.OutlineButton(labels[i]);
            button.Size = new Size(i == 8 ? 82 : 76, 41);
            button.Location = new Point(40 + i * 81, 7);
            button.Tag = i == 8 ? "review" : i == 0 ? "week" : DayKeys[i - 1];
            // Only switches the tab. The selected week and archive-edit state carry over.
            button.Click += (sender, _) =>
            {
                _section = "week";
                _tab = (string)((Button)sender).Tag;
                RenderAll();
            };
            _tabButtons.Add(button);
            tabs.Controls.Add(button);
        }
        return tabs;
    }

    /// <summary>
    /// Every navigation to a week goes through here; it clears archive editing so the week opens
    /// read-only unless it is the current one.
    /// </summary>
    private void OpenWeek(WeekRecord week, string tab)
    {
        _selectedWeek = week;
        _section = "week";
        _tab = tab;
        _archiveEditing = false;
        RenderAll();
    }

    private void OpenLongTerm()
    {
        _section = "longterm";
        _archiveEditing = false;
        RenderAll();
        _longTermButton.Focus();
    }

    /// <summary>
    /// `_loading` stays set for the whole rebuild, even if a step throws, and is cleared by the
    /// finally block.
    /// </summary>
    private void RenderAll()
    {
        _loading = true;
        try
        {
            RenderSidebar();
            RenderHeader();
            RenderTabs();
            RenderContent();
        }
        finally
        {
            _loading = false;
        }
    }

    private void RenderSidebar()
    {
        ApplySideState(_longTermButton, _section == "longterm");
        // The fixed week button lights up only for today's week; archived weeks are highlighted in
        // the history list instead.
        ApplySideState(_weekButton, _section == "week" && IsCurrentWeek(_selectedWeek));
        _weekButton.Text = $"WEEK {EnsureCurrentWeek().WeekNumber}";
        _history.SuspendLayout();
        // `Controls.Clear` does not dispose controls, so the old buttons are disposed first.
        foreach (var old in _history.Controls.Cast<Control>().ToList()) old.Dispose();
        _history.Controls.Clear();
        // Lists every week except the current one, newest first.
        foreach (var week in _data.Weeks.Where(item => !IsCurrentWeek(item)).OrderByDescending(item => item.StartDate))
        {
            var button = Theme.FlatButton($"WEEK {week.WeekNumber}");
            button.Font = Theme.Mono;
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Size = new Size(184, 38);
            button.Margin = new Padding(0, 0, 0, 3);
            // Matched by `Id` (the Monday date string), not by reference.
            if (_section == "week" && _selectedWeek.Id == week.Id) ApplySideState(button, true);
            button.Click += (_, _) => OpenWeek(week, "week");
            _history.Controls.Add(button);
        }
        _history.ResumeLayout();
        _weekOneButton.AccessibleDescription = $"当前 WEEK 1 起始日：{StartOfWeek(_data.Settings.WeekOne):yyyy.MM.dd}";
    }

    private void RenderHeader()
    {
        if (_section == "longterm")
        {
            _pageTitle.Text = "LONG TERM";
            _pageRange.Text = "长期目标";
            _editArchiveButton.Visible = false;
        }
        else
        {
            _pageTitle.Text = $"WEEK {_selectedWeek.WeekNumber}";
            _pageRange.Text = $"{_selectedWeek.StartDate:yyyy.MM.dd}—{_selectedWeek.EndDate:yyyy.MM.dd}";
            // Only past (or future) weeks offer the edit toggle; the current week is always
            // editable.
            _editArchiveButton.Visible = !IsCurrentWeek(_selectedWeek);
            _editArchiveButton.Text = _archiveEditing ? "完成" : "编辑";
        }
        _exportButton.Visible = true;
    }

    private void RenderTabs()
    {
        // The day tabs apply only to week pages.
        _tabs.Visible = _section == "week";
        for (var i = 0; i < _tabButtons.Count; i++)
        {
            // Exactly the button whose `Tag` equals `_tab` is drawn active; an unrecognised `_tab`
            // leaves none active.
            var active = (string)_tabButtons[i].Tag! == _tab;
            _tabButtons[i].Enabled = true;
            _tabButtons[i].BackColor = active ? Theme.Accent : Theme.Paper;
            _tabButtons[i].ForeColor = active ? Theme.LightText : Theme.Ink;
            _tabButtons[i].FlatAppearance.BorderColor = active ? Theme.Accent : Theme.Line;
            _tabButtons[i].FlatAppearance.MouseOverBackColor = active ? Theme.Accent : Color.FromArgb(251, 247, 238);
        }
    }

    private void RenderContent()
    {
        _content.SuspendLayout();
        // The previous view is disposed before removal, for the same reason as in `RenderSidebar`.
        _activeView?.Dispose();
        _content.Controls.Clear();
        // Any week other than the current one is read-only unless archive editing is on.
        var readOnly = !IsCurrentWeek(_selectedWeek) && !_archiveEditing;
        Control view;
        if (_section == "longterm")
        {
            view = new LongTermPage(_data.Domains, MarkDirty);
        }
        else if (_tab == "week")
        {
            view = new WeeklyTaskPage(_selectedWeek, readOnly, MarkDirty);
        }
        else if (_tab == "review")
        {
            view = new WeekReviewPage(_selectedWeek, readOnly, MarkDirty);
        }
        else
        {
            // An unknown tab key gives `IndexOf` = -1, which is clamped to 0 (Monday).
            var dayIndex = Math.Max(0, Array.IndexOf(DayKeys, _tab));
            view = new DailyPage(_selectedWeek, dayIndex, readOnly, MarkDirty);
        }
        view.Dock = DockStyle.Fill;
        _content.Controls.Add(view);
        _activeView = view;
        _content.ResumeLayout(true);
    }

    private void MarkDirty()
    {
        // Ignores change notifications raised while views are being constructed.
        if (_loading) return;
        _saveLabel.Text = "SAVING";
        _saveLabel.ForeColor = Theme.Accent;
        // Stop then Start resets the interval, so the countdown begins again from the latest edit.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        // Legacy text fields are refreshed before every write so the saved file carries both
        // forms.
        SyncLegacyFields();
        if (_store.Save(_data))
        {
            _saveLabel.Text = "SAVED";
            _saveLabel.ForeColor = Theme.Muted;
        }
        else
        {
            _saveLabel.Text = "SAVE ERROR";
            _saveLabel.ForeColor = Theme.Accent;
        }
    }

    private void SyncLegacyFields()
    {
        foreach (var week in _data.Weeks)
        {
            // Rebuilds the plain `Goals` text as one line per goal item, in list order.
            week.Goals = string.Join(Environment.NewLine, week.GoalItems.Select(item => item.Text));
        }
        foreach (var domain in _data.Domains)
        {
            domain.SyncLegacyText();
        }
    }

    private void ShowOnboardingOnce()
    {
        // The flag is set and saved before the tip appears, so it shows at most once even if the
        // app closes without a later save.
        if (_screenshotMode || _data.Settings.OnboardingSeen) return;
        _data.Settings.OnboardingSeen = true;
        SaveNow();
        // Placed 334 px from the right edge and 156 px from the bottom, and anchored there on
        // resize.
        _onboardingTip = new OnboardingTip { Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Location = new Point(ClientSize.Width - 334, ClientSize.Height - 156) };
        // Dismissing removes and disposes the tip and drops the reference.
        _onboardingTip.Dismissed += (_, _) =>
        {
            Controls.Remove(_onboardingTip);
            _onboardingTip.Dispose();
            _onboardingTip = null;
        };
        Controls.Add(_onboardingTip);
        _onboardingTip.BringToFront();
    }

    private void EditWeekOne()
    {
        // The dialog starts at the Monday of the current week-one date.
        using var dialog = new WeekOneForm(StartOfWeek(_data.Settings.WeekOne));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var start = StartOfWeek(dialog.Value);
        // Any date in the same Monday-based week counts as no change.
        if (start == StartOfWeek(_data.Settings.WeekOne)) return;
        _data.Settings.WeekOne = start;
        // Renumbers every stored week against the new origin before saving and redrawing.
        RecalculateWeeks();
        MarkDirty();
        SaveNow();
        RenderAll();
    }

    private void ToggleSidebar()
    {
        // Passing the current visibility as the collapsed flag flips the state: a visible sidebar
        // collapses.
        ApplySidebarState(_sidebar.Visible);
        _data.Settings.SidebarCollapsed = !_sidebar.Visible;
        MarkDirty();
    }

    private void ApplySidebarState(bool collapsed)
    {
        _sidebar.Visible = !collapsed;
        _menuButton.Visible = collapsed;
        // Shifts the title right so it clears the menu button at x=14, which is 38 px wide.
        _pageTitle.Left = collapsed ? 64 : 40;
        _pageRange.Left = _pageTitle.Left;
    }

    private void ShowExportMenu()
    {
        // Opens the menu 2 px below the export button's lower edge.
        _exportMenu.Show(_exportButton, new Point(0, _exportButton.Height + 2));
    }

    private ContextMenuStrip BuildExportMenu()
    {
        var menu = new ContextMenuStrip { Font = new Font("Microsoft YaHei UI", 10) };
        menu.ShowImageMargin = false;
        menu.BackColor = Theme.Paper;
        menu.Items.Add("导出当前周记录").Click += (_, _) => ExportSelection(false);
        menu.Items.Add("导出全部记录").Click += (_, _) => ExportSelection(true);
        return menu;
    }

    internal void ExerciseExportMenuForTest()
    {
        // Repeated open/close cycles must not dispose the menu.
        for (var i = 0; i < 3; i++)
        {
            ShowExportMenu();
            // `DoEvents` lets the menu process its pending open and close messages between steps.
            Application.DoEvents();
            _exportMenu.Close();
            Application.DoEvents();
            if (_exportMenu.IsDisposed) throw new ObjectDisposedException(nameof(ContextMenuStrip));
        }
    }

    private void ExportSelection(bool allRecords)
    {
        // Writes pending edits first so the export reflects them.
        SaveNow();
        using var dialog = new SaveFileDialog
        {
            Title = allRecords ? "导出全部记录" : "导出当前周记录",
            FileName = allRecords ? $"weektrace-all-{DateTime.Today:yyyyMMdd}" : $"week-{_selectedWeek.WeekNumber}",
            Filter = "Markdown (*.md)|*.md|JSON (*.json)|*.json",
            FilterIndex = 1
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The format comes from the chosen file's extension, not the filter index: ".json" in
            // any case selects JSON, and every other name is written as Markdown.
            var json = Path.GetExtension(dialog.FileName).Equals(".json", StringComparison.OrdinalIgnoreCase);
            if (allRecords)
            {
                ExportWriter.WriteAll(dialog.FileName, _data, json);
            }
            else
            {
                ExportWriter.WriteWeek(dialog.FileName, _selectedWeek, json);
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Receives keys before the focused control because the form sets `KeyPreview`.
    /// </summary>
    private void HandleShortcut(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.S)
        {
            SaveNow();
            // Stops the key from also reaching the focused control.
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.E)
        {
            ShowExportMenu();
            e.SuppressKeyPress = true;
        }
        else if (e.Control && e.KeyCode == Keys.B)
        {
            ToggleSidebar();
            e.SuppressKeyPress = true;
        }
    }

    private WeekRecord EnsureCurrentWeek() => EnsureWeek(StartOfWeek(DateTime.Today));

    /// <summary>
    /// The week's `Id` is its Monday as yyyy-MM-dd. An existing record is returned as is; otherwise
    /// a new week with seven empty days is added and saved straight away.
    /// </summary>
    private WeekRecord EnsureWeek(DateTime start)
    {
        var id = start.ToString("yyyy-MM-dd");
        var existing = _data.Weeks.FirstOrDefault(week => week.Id == id);
        if (existing is not null) return existing;
        var week = new WeekRecord
        {
            Id = id,
            StartDate = start,
            EndDate = start.AddDays(6),
            WeekNumber = CalculateWeekNumber(start),
            Days = DayKeys.Select(key => new DayRecord { Key = key }).ToList()
        };
        _data.Weeks.Add(week);
        // This save does not touch the SAVED label.
        _store.Save(_data);
        return week;
    }

    /// <summary>
    /// Snaps each stored start date to its Monday, then rebuilds the end date, `Id` and number from
    /// it, so changing week one renumbers everything.
    /// </summary>
    private void RecalculateWeeks()
    {
        foreach (var week in _data.Weeks)
        {
            week.StartDate = StartOfWeek(week.StartDate);
            week.EndDate = week.StartDate.AddDays(6);
            week.Id = week.StartDate.ToString("yyyy-MM-dd");
            week.WeekNumber = CalculateWeekNumber(week.StartDate);
            week.Normalize(DayKeys);
        }
    }

    /// <summary>
    /// Whole weeks from the origin Monday, plus one. A start 14 days after the origin gives
    /// floor(2)+1 = 3; a start 7 days before gives floor(-1)+1 = 0, so earlier weeks get zero or
    /// negative numbers.
    /// </summary>
    private int CalculateWeekNumber(DateTime start)
    {
        var origin = StartOfWeek(_data.Settings.WeekOne.Date);
        return (int)Math.Floor((start.Date - origin).TotalDays / 7) + 1;
    }

    /// <summary>
    /// Monday-based and time-stripped: Sunday steps back 6 days, Monday 0, Wednesday 2.
    /// </summary>
    internal static DateTime StartOfWeek(DateTime date)
    {
        var offset = ((int)date.DayOfWeek + 6) % 7;
        return date.Date.AddDays(-offset);
    }

    /// <summary>
    /// Compares only the start date with today's Monday.
    /// </summary>
    private bool IsCurrentWeek(WeekRecord week) => week.StartDate.Date == StartOfWeek(DateTime.Today).Date;

    /// <summary>
    /// Active buttons take the accent fill; inactive ones are transparent with a soft accent on
    /// hover.
    /// </summary>
    private static void ApplySideState(Button button, bool active)
    {
        button.BackColor = active ? Theme.Accent : Color.Transparent;
        button.ForeColor = active ? Theme.LightText : Theme.Ink;
        button.FlatAppearance.MouseOverBackColor = active ? Theme.Accent : Theme.AccentSoft;
    }
}
