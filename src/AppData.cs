/*
 * Defines the saved data (weekly goals, day plans, long-term domains and settings) as data
 * contracts, repairs loaded data through a chain of Normalize calls, and builds the page that
 * edits a week's goal list. AppData.Normalize walks the settings, every week and every domain;
 * each week makes sure it holds one DayRecord per given day key and turns older text fields into
 * item lists. WeeklyTaskPage keeps its rows in the same order as the week's GoalItems, writes each
 * edit straight into the matching TaskItem and reports changes through the callback it was given.
 * TaskRowOrdering turns a drag position into a new index.
 */
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace WeekTraceV2;

[DataContract]
public sealed class TaskItem
{
    /// <summary>
    /// A new item gets a 32-hex-digit id without dashes; TaskItemExtensions.Normalize gives one
    /// again to a loaded item whose id is blank.
    /// </summary>
    [DataMember] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [DataMember] public string Text { get; set; } = "";
    [DataMember] public bool IsDone { get; set; }
}

[DataContract]
public sealed class DayRecord
{
    [DataMember] public string Key { get; set; } = "";
    [DataMember] public string Output { get; set; } = "";
    [DataMember] public string Review { get; set; } = "";
    [DataMember] public List<TaskItem> PlanItems { get; set; } = new();
    [DataMember] public int PlanPanelHeight { get; set; } = 245;

    /// <summary>
    /// Replaces null strings and lists with empty ones so callers need no null checks, and
    /// normalizes each plan item.
    /// </summary>
    public void Normalize()
    {
        Key ??= "";
        Output ??= "";
        Review ??= "";
        PlanItems ??= [];
        foreach (var item in PlanItems) item.Normalize();
        // Keeps the height within 150–800: 0 or 900 becomes 245, while 150 and 800 stay as they
        // are.
        if (PlanPanelHeight is < 150 or > 800) PlanPanelHeight = 245;
    }
}

[DataContract]
public sealed class WeekRecord
{
    [DataMember] public string Id { get; set; } = "";
    [DataMember] public int WeekNumber { get; set; }
    [DataMember] public DateTime StartDate { get; set; }
    [DataMember] public DateTime EndDate { get; set; }
    [DataMember] public string Goals { get; set; } = "";
    [DataMember] public List<TaskItem> GoalItems { get; set; } = new();
    [DataMember] public List<DayRecord> Days { get; set; } = new();
    [DataMember] public string WeekReview { get; set; } = "";

    /// <summary>
    /// Returns the first day with this key, or creates, appends and returns a new one, so asking
    /// for a missing day also adds it to Days.
    /// </summary>
    public DayRecord GetDay(string key)
    {
        var found = Days.FirstOrDefault(item => item.Key == key);
        if (found != null) return found;
        found = new DayRecord { Key = key };
        Days.Add(found);
        return found;
    }

    /// <summary>
    /// dayKeys lists the days every week must hold; any that are absent are created.
    /// </summary>
    public void Normalize(IEnumerable<string> dayKeys)
    {
        Id ??= "";
        Goals ??= "";
        WeekReview ??= "";
        GoalItems ??= [];
        Days ??= [];
        // The older multi-line Goals text is split into items only while there are no items yet.
        // For example, "  第一件\r\n\r\n第二件 ##已完成##\r\n" gives the lines "第一件" and "第二件 ##已完成##"; the
        // blank lines are dropped and each line is trimmed.
        if (GoalItems.Count == 0 && !string.IsNullOrWhiteSpace(Goals))
            GoalItems = Goals.Replace("\r\n", "\n").Split('\n')
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => new TaskItem { Text = line.Trim() })
                .ToList();
        foreach (var item in GoalItems)
        {
            item.Normalize();
            // An item carrying the ##已完成## marker loses it, is trimmed again and is marked done,
            // so the second line above becomes "第二件" with IsDone true.
            if (item.Text.Contains("##已完成##", StringComparison.Ordinal))
            {
                item.Text = item.Text.Replace("##已完成##", "").Trim();
                item.IsDone = true;
            }
        }
        // GetDay adds any missing day before that day is normalized.
        foreach (var key in dayKeys) GetDay(key).Normalize();
        // Goals is rebuilt from the item texts, one per line and without markers; on later loads
        // the items already exist, so this text is not split again.
        Goals = string.Join(Environment.NewLine, GoalItems.Select(item => item.Text));
    }
}

[DataContract]
public sealed class DomainRecord
{
    [DataMember] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [DataMember] public string Name { get; set; } = "未命名";
    [DataMember] public string Text { get; set; } = "";
    [DataMember] public string PrimaryGoal { get; set; } = "";
    [DataMember] public List<string> ChildGoals { get; set; } = new();

    /// <summary>
    /// Fills in a blank Id or Name and, for a domain that has only its older Text, splits that text
    /// into goals.
    /// </summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id)) Id = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(Name)) Name = "未命名";
        Text ??= "";
        PrimaryGoal ??= "";
        ChildGoals ??= [];
        // Text is split only when both goal fields are empty, so existing goals are kept. For
        // example, "主目标\r\n\r\n子目标一\r\n子目标二" gives PrimaryGoal "主目标" and the two child goals, in
        // order.
        if (string.IsNullOrWhiteSpace(PrimaryGoal) && ChildGoals.Count == 0 && !string.IsNullOrWhiteSpace(Text))
        {
            var lines = Text.Replace("\r\n", "\n").Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => line.Trim()).ToList();
            if (lines.Count > 0)
            {
                PrimaryGoal = lines[0];
                ChildGoals = lines.Skip(1).ToList();
            }
        }
        // Text is rewritten afterwards in every case, so it mirrors the goals even when nothing
        // was split.
        SyncLegacyText();
    }

    /// <summary>
    /// Joins the primary and child goals one per line, skipping blank ones; a domain with no goals
    /// gets an empty Text.
    /// </summary>
    public void SyncLegacyText() => Text = string.Join(Environment.NewLine, new[] { PrimaryGoal }.Concat(ChildGoals).Where(value => !string.IsNullOrWhiteSpace(value)));
}

[DataContract]
public sealed class AppSettings
{
    [DataMember] public DateTime WeekOne { get; set; } = new(2025, 12, 29);
    [DataMember] public bool OnboardingSeen { get; set; }
    [DataMember] public bool SidebarCollapsed { get; set; }
}

[DataContract]
public sealed class AppData
{
    [DataMember] public AppSettings Settings { get; set; } = new();
    [DataMember] public List<WeekRecord> Weeks { get; set; } = new();
    [DataMember] public List<DomainRecord> Domains { get; set; } = new();

    /// <summary>
    /// A new data set starts with three named domains, each with its own new id, and no weeks.
    /// </summary>
    public static AppData CreateDefault() => new()
    {
        Settings = new AppSettings(),
        Domains = [new DomainRecord { Name = "工作" }, new DomainRecord { Name = "健身" }, new DomainRecord { Name = "阅读" }]
    };

    public void Normalize(IEnumerable<string> dayKeys)
    {
        Settings ??= new AppSettings();
        // Any year before 2000, including year 1 of a default DateTime, is treated as unset and
        // replaced by the default start.
        if (Settings.WeekOne.Year < 2000) Settings.WeekOne = new DateTime(2025, 12, 29);
        Weeks ??= [];
        Domains ??= [];
        // Every week is given the same day keys.
        foreach (var week in Weeks) week.Normalize(dayKeys);
        foreach (var domain in Domains) domain.Normalize();
    }
}

internal static class TaskItemExtensions
{
    /// <summary>
    /// An extension method, because TaskItem declares no methods of its own; DayRecord and
    /// WeekRecord call it as item.Normalize().
    /// </summary>
    public static void Normalize(this TaskItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString("N");
        item.Text ??= "";
    }
}

/// <summary>
/// A bordered tip box whose button only raises Dismissed; hiding or removing the tip is left to
/// whoever handles that event.
/// </summary>
internal sealed class OnboardingTip : LinePanel
{
    public event EventHandler? Dismissed;

    public OnboardingTip()
    {
        Size = new Size(310, 132);
        BackColor = Theme.PaperAlt;
        BorderLeft = BorderRight = BorderBottom = BorderTop = true;
        Font = new Font("DengXian", 10);
        Controls.Add(new Label
        {
            Text = "长期目标可以按领域整理。\r\n右键领域名称，就能重命名或删除。",
            Font = new Font("DengXian", 10.5f),
            ForeColor = Theme.Muted,
            AutoSize = false,
            Bounds = new Rectangle(22, 20, 266, 58)
        });
        var close = Theme.FlatButton("知道了");
        close.Font = new Font("DengXian", 9.5f);
        close.ForeColor = Theme.Muted;
        close.Bounds = new Rectangle(216, 88, 72, 28);
        close.Click += (_, _) => Dismissed?.Invoke(this, EventArgs.Empty);
        Controls.Add(close);
    }
}

internal static class PageLayout
{
    /// <summary>
    /// Builds a page with a 58-px heading strip above a body that fills the rest, and hands the
    /// body back for content; action is the heading's button, or null when actionText is null or
    /// empty.
    /// </summary>
    public static Panel Create(string heading, out Panel body, out Button? action, string? actionText)
    {
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(40, 24, 40, 30), BackColor = Theme.Paper };
        var head = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Paper };
        head.Controls.Add(new Label { Text = heading, Font = Theme.ChineseTitle, ForeColor = Theme.Ink, AutoSize = false, Bounds = new Rectangle(0, 3, 260, 42) });
        action = null;
        if (!string.IsNullOrEmpty(actionText))
        {
            var button = Theme.OutlineButton(actionText);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The starting x only places the button until the first resize; the Resize handler
            // then keeps it flush with the right edge.
            button.Location = new Point(1000, 0);
            head.Controls.Add(button);
            head.Resize += (_, _) => button.Left = head.ClientSize.Width - button.Width;
            action = button;
        }
        body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Paper };
        // The body is added first so that docking gives the heading the top strip and the body the
        // remaining space.
        root.Controls.Add(body);
        root.Controls.Add(head);
        return root;
    }
}

internal sealed class WeeklyTaskPage : Panel
{
    private readonly WeekRecord _week;
    private readonly bool _readOnly;
    private readonly Action _changed;
    private readonly FlowLayoutPanel _rows;

    public WeeklyTaskPage(WeekRecord week, bool readOnly, Action changed)
    {
        _week = week;
        _readOnly = readOnly;
        _changed = changed;
        // A read-only page passes no button text, so it gets no add button.
        var root = PageLayout.Create("周目标", out var body, out var add, readOnly ? null : "＋ 新增一行");
        root.Dock = DockStyle.Fill;
        Controls.Add(root);
        _rows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Paper, Padding = Padding.Empty };
        body.Controls.Add(_rows);
        _rows.Resize += (_, _) => ResizeRows();
        if (add != null) add.Click += (_, _) => AddTask();
        RebuildRows();
    }

    private void AddTask()
    {
        var item = new TaskItem();
        _week.GoalItems.Add(item);
        _changed();
        RebuildRows(item.Id);
    }

    /// <summary>
    /// Throws away every row and builds one per goal item in list order, so a row's position equals
    /// its item's index; focusId names the item whose editor gets focus afterwards.
    /// </summary>
    private void RebuildRows(string? focusId = null)
    {
        _rows.SuspendLayout();
        // Old rows are disposed, not just removed, so their controls and window handles are
        // released.
        foreach (var old in _rows.Controls.Cast<Control>().ToList()) old.Dispose();
        _rows.Controls.Clear();
        GoalRow? focused = null;
        for (var index = 0; index < _week.GoalItems.Count; index++)
        {
            var item = _week.GoalItems[index];
            var row = new GoalRow(item.Text, index + 1, item.IsDone, false)
            {
                Margin = Padding.Empty,
                Tag = item,
                ReorderEnabled = !_readOnly,
                ReadOnly = _readOnly
            };
            // Each handler captures its own item, so an edit goes straight into that TaskItem.
            row.ValueChanged += (_, _) =>
            {
                item.Text = row.TextValue;
                item.IsDone = row.IsDone;
                _changed();
            };
            // Moves are not reported during a drag; ReorderFinished calls the change callback once
            // when the drag ends.
            row.ReorderMoved += (_, screenY) => MoveRow(row, screenY);
            row.ReorderFinished += (_, _) => _changed();
            row.DeleteRequested += (_, _) => DeleteTask(item);
            _rows.Controls.Add(row);
            if (item.Id == focusId) focused = row;
        }
        _rows.ResumeLayout();
        ResizeRows();
        if (focused != null)
        {
            // When the row already has a handle, focusing is posted so that it runs after the
            // current layout and event handling.
            if (focused.IsHandleCreated) focused.BeginInvoke(new Action(focused.FocusEditor));
            else focused.FocusEditor();
        }
    }

    /// <summary>
    /// Moves the item to the same index in GoalItems and among the row controls, keeping both
    /// orders equal, then renumbers the rows.
    /// </summary>
    private void MoveRow(GoalRow row, int screenY)
    {
        var from = _rows.Controls.GetChildIndex(row);
        var to = TaskRowOrdering.FindInsertionIndex(_rows, row, screenY);
        if (to == from) return;

        var item = (TaskItem)row.Tag!;
        _week.GoalItems.Remove(item);
        _week.GoalItems.Insert(to, item);
        _rows.Controls.SetChildIndex(row, to);
        TaskRowOrdering.Renumber(_rows);
        _rows.PerformLayout();
    }

    private void DeleteTask(TaskItem item)
    {
        // Remove returns false for an item that is already gone, so a repeated request does
        // nothing.
        if (_readOnly || !_week.GoalItems.Remove(item)) return;
        _changed();
        RebuildRows();
    }

    private void ResizeRows()
    {
        // Rows fill the visible width, less the scrollbar width when it shows, and are never
        // narrower than 100 px.
        var width = Math.Max(100, _rows.ClientSize.Width - (_rows.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
        foreach (Control control in _rows.Controls) control.Width = width;
    }
}

internal static class TaskRowOrdering
{
    /// <summary>
    /// Counts the other rows whose vertical midpoint is at or above the pointer; that count is the
    /// index the moving row should take. For example, with rows A, B and C, A being dragged and the
    /// pointer between B's and C's midpoints, the result is 1.
    /// </summary>
    public static int FindInsertionIndex(FlowLayoutPanel rows, GoalRow moving, int screenY)
    {
        var target = 0;
        for (var index = 0; index < rows.Controls.Count; index++)
        {
            if (rows.Controls[index] is not GoalRow row || row == moving) continue;
            var rowMidpoint = row.PointToScreen(Point.Empty).Y + row.Height / 2;
            if (screenY < rowMidpoint) break;
            target++;
        }
        // Clamped to a valid child index; the moving row is itself in the list, so Count is at
        // least 1.
        return Math.Clamp(target, 0, rows.Controls.Count - 1);
    }

    /// <summary>
    /// Sets each row's shown number from its position, starting at 1.
    /// </summary>
    public static void Renumber(FlowLayoutPanel rows)
    {
        for (var index = 0; index < rows.Controls.Count; index++)
            if (rows.Controls[index] is GoalRow row) row.Index = index + 1;
    }
}
