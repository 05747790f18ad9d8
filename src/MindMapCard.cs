/*
 * A bordered card that edits one DomainRecord: its index and name, its primary goal in an accent
 * box, and a scrolling list of child goals joined to that box by drawn lines. Every edit writes
 * straight into the record, calls SyncLegacyText and raises ValueChanged. Adding or deleting a
 * child rebuilds all rows through BuildChildren. OnResize places the fixed parts, LayoutChildren
 * stacks the rows 48 px apart, and OnPaint draws lines to the rows currently visible. Rename and
 * delete are only raised as events; the owner acts on them and can then call RefreshDomainName or
 * SetIndex.
 */
using System.Drawing;

namespace WeekTraceV2;

internal sealed class MindMapCard : LinePanel
{
    public event EventHandler? ValueChanged;
    public event EventHandler? RenameRequested;
    public event EventHandler? DeleteRequested;
    /// <summary>
    /// Shared with the owner and changed in place by every edit.
    /// </summary>
    private readonly DomainRecord _domain;
    private readonly Label _indexLabel;
    private readonly Label _domainLabel;
    private readonly Panel _primaryPanel;
    private readonly TextBox _primaryEditor;
    private readonly Panel _childViewport;
    /// <summary>
    /// Mirrors ChildGoals by position. In each row, Controls[0] is the editor and Controls[1] the
    /// number label, following the AddRange order in BuildChildren.
    /// </summary>
    private readonly List<LinePanel> _childPanels = [];
    private Button? _addButton;

    public MindMapCard(int index, DomainRecord domain)
    {
        _domain = domain;
        BorderLeft = BorderRight = BorderBottom = BorderTop = true;
        BackColor = Theme.Paper;
        // Formatted as two digits, so 3 shows as "03".
        _indexLabel = new Label { Text = index.ToString("00"), Font = Theme.MonoSmall, ForeColor = Theme.Accent, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _domainLabel = new Label { Text = domain.Name, Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
        var menu = new ContextMenuStrip { Font = Theme.ChineseSmall, ShowImageMargin = false };
        menu.Items.Add("重命名").Click += (_, _) => RenameRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add("删除").Click += (_, _) => DeleteRequested?.Invoke(this, EventArgs.Empty);
        _domainLabel.ContextMenuStrip = menu;
        _primaryPanel = new Panel { BackColor = Theme.Accent };
        _primaryEditor = new TextBox { Text = domain.PrimaryGoal, Multiline = true, BorderStyle = BorderStyle.None, BackColor = Theme.Accent, ForeColor = Theme.LightText, Font = Theme.Chinese, ScrollBars = ScrollBars.None };
        _primaryEditor.TextChanged += (_, _) => { _domain.PrimaryGoal = _primaryEditor.Text; _domain.SyncLegacyText(); ValueChanged?.Invoke(this, EventArgs.Empty); };
        _primaryPanel.Controls.Add(_primaryEditor);
        _childViewport = new Panel { BackColor = Theme.Paper, AutoScroll = true };
        // Repaints the card so the connecting lines follow the rows when the list scrolls.
        _childViewport.Scroll += (_, _) => Invalidate();
        Controls.AddRange([_indexLabel, _domainLabel, _primaryPanel, _childViewport]);
        BuildChildren();
    }

    public void SetIndex(int index) => _indexLabel.Text = index.ToString("00");
    public void RefreshDomainName() => _domainLabel.Text = _domain.Name;

    private void BuildChildren()
    {
        _childViewport.SuspendLayout();
        // Clear alone does not dispose the removed controls, so the old rows and the add button
        // are disposed first.
        foreach (var old in _childViewport.Controls.Cast<Control>().ToList()) old.Dispose();
        _childViewport.Controls.Clear();
        _childPanels.Clear();
        for (var i = 0; i < _domain.ChildGoals.Count; i++)
        {
            // A per-iteration copy, so each row's handlers keep their own position.
            var index = i;
            var row = new LinePanel { BorderBottom = true, BackColor = Theme.Paper };
            var mark = new Label { Text = (i + 1).ToString("00"), Font = Theme.MonoSmall, ForeColor = Theme.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
            var editor = new TextBox { Text = _domain.ChildGoals[i], BorderStyle = BorderStyle.None, BackColor = Theme.Paper, ForeColor = Theme.Ink, Font = Theme.ChineseSmall };
            // The bounds check stops a handler from writing past the list after it has shrunk.
            editor.TextChanged += (_, _) => { if (index >= _domain.ChildGoals.Count) return; _domain.ChildGoals[index] = editor.Text; _domain.SyncLegacyText(); ValueChanged?.Invoke(this, EventArgs.Empty); };
            var menu = new ContextMenuStrip { Font = Theme.ChineseSmall, ShowImageMargin = false };
            // Removes by position and rebuilds, which renumbers the rows: deleting 02 of three
            // makes the old 03 become 02.
            menu.Items.Add("删除").Click += (_, _) => { if (index >= _domain.ChildGoals.Count) return; _domain.ChildGoals.RemoveAt(index); _domain.SyncLegacyText(); BuildChildren(); ValueChanged?.Invoke(this, EventArgs.Empty); };
            row.ContextMenuStrip = menu;
            editor.ContextMenuStrip = menu;
            mark.ContextMenuStrip = menu;
            row.Controls.AddRange([editor, mark]);
            _childPanels.Add(row);
            _childViewport.Controls.Add(row);
        }
        _addButton = Theme.FlatButton("＋ 添加子目标");
        _addButton.Font = Theme.ChineseSmall;
        _addButton.ForeColor = Theme.Accent;
        // Appends an empty goal, rebuilds, then focuses the new last row's editor so typing can
        // start at once.
        _addButton.Click += (_, _) => { _domain.ChildGoals.Add(""); _domain.SyncLegacyText(); BuildChildren(); ValueChanged?.Invoke(this, EventArgs.Empty); if (_childPanels.Count > 0) _childPanels[^1].Controls[0].Focus(); };
        _childViewport.Controls.Add(_addButton);
        _childViewport.ResumeLayout();
        // Runs after ResumeLayout so the rows are sized against the viewport's current client
        // area.
        LayoutChildren();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        const int left = 122;
        const int primaryLeft = left + 26;
        // With Width 1000, (1000-122)/3 = 292 lies inside 270–330, so childLeft = 148+292+54 = 494
        // and the viewport is max(220, 1000-494-26) = 480 wide.
        var primaryWidth = Math.Clamp((Width - left) / 3, 270, 330);
        var childLeft = primaryLeft + primaryWidth + 54;
        _indexLabel.Bounds = new Rectangle(22, 22, 80, 22);
        _domainLabel.Bounds = new Rectangle(22, 54, 100, 34);
        _primaryPanel.Bounds = new Rectangle(primaryLeft, 20, primaryWidth, 88);
        _primaryEditor.Bounds = new Rectangle(18, 18, primaryWidth - 36, 54);
        _childViewport.Bounds = new Rectangle(childLeft, 14, Math.Max(220, Width - childLeft - 26), Math.Max(100, Height - 28));
        LayoutChildren();
    }

    private void LayoutChildren()
    {
        // Returns until both exist; _addButton is only set inside BuildChildren.
        if (_childViewport is null || _addButton is null) return;
        // Predicts the vertical scrollbar from the content height. For example, three rows need
        // 3*48+42 = 186 px, so a 150 px viewport loses the scrollbar's width.
        var hasVertical = _domain.ChildGoals.Count * 48 + 42 > _childViewport.ClientSize.Height;
        var width = Math.Max(180, _childViewport.ClientSize.Width - 3 - (hasVertical ? SystemInformation.VerticalScrollBarWidth : 0));
        for (var i = 0; i < _childPanels.Count; i++)
        {
            var panel = _childPanels[i];
            panel.Bounds = new Rectangle(0, i * 48, width, 48);
            // The editor sits 14 px in and leaves room on the right for the number label, which is
            // placed at width-52.
            panel.Controls[0].Bounds = new Rectangle(14, 13, Math.Max(60, width - 74), 23);
            panel.Controls[1].Bounds = new Rectangle(width - 52, 0, 38, 47);
        }
        var y = _childPanels.Count * 48 + 8;
        _addButton.Bounds = new Rectangle(0, y, 116, 32);
        _childViewport.AutoScrollMinSize = new Size(0, y + 34);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_childPanels.Count == 0) return;
        using var pen = new Pen(Theme.Accent, 1);
        var primaryRight = _primaryPanel.Right;
        var primaryCenter = _primaryPanel.Top + _primaryPanel.Height / 2;
        var fanX = primaryRight + 28;
        // Row centres are turned into card coordinates. A row's Top already moves with the scroll
        // offset. Rows scrolled out of view are dropped so no line points outside the viewport.
        var yValues = _childPanels
            .Select(panel => _childViewport.Top + panel.Top + panel.Height / 2)
            .Where(y => y >= _childViewport.Top && y <= _childViewport.Bottom)
            .ToList();
        if (yValues.Count == 0) return;
        e.Graphics.DrawLine(pen, primaryRight, primaryCenter, fanX, primaryCenter);
        // The vertical spine runs from the primary box's centre to the farthest visible row on
        // either side, so it also reaches rows above the box.
        e.Graphics.DrawLine(pen, fanX, Math.Min(primaryCenter, yValues[0]), fanX, Math.Max(primaryCenter, yValues[^1]));
        // Each branch ends at the viewport's left edge, next to its row.
        foreach (var y in yValues) e.Graphics.DrawLine(pen, fanX, y, _childViewport.Left, y);
    }
}
