/*
 * Builds three editing pages that bind WinForms controls directly to record objects and call a
 * supplied change callback after each edit. The daily page stacks a title, a resizable plan list,
 * a drag bar and two side-by-side notes, and places them by hand on every resize. Adding or
 * deleting a plan item rebuilds the whole row list from the day's items, while reordering moves
 * the existing row and item in place. The weekly review page wraps a single note, and the
 * long-term page keeps one card per domain and shares the scroll area's height among them.
 */
namespace WeekTraceV2;

internal sealed class DailyPage : Panel
{
    private readonly DayRecord _day;
    private readonly bool _readOnly;
    private readonly Action _changed;
    private readonly Label _title;
    private readonly Panel _plan;
    private readonly FlowLayoutPanel _rows;
    private readonly HorizontalResizer _resizer;
    private readonly TableLayoutPanel _lower;
    /// <summary>
    /// Working height of the plan box. It is written back to the day record only in CommitHeight,
    /// so drag steps change nothing persisted until the drag finishes or a reset is requested.
    /// </summary>
    private int _planHeight;

    public DailyPage(WeekRecord week, int dayIndex, bool readOnly, Action changed)
    {
        _day = week.GetDay(MainForm.DayKeys[dayIndex]);
        _readOnly = readOnly;
        _changed = changed;
        _planHeight = _day.PlanPanelHeight;
        BackColor = Theme.Paper;
        Padding = new Padding(40, 20, 40, 30);

        var date = week.StartDate.AddDays(dayIndex);
        _title = new Label
        {
            Text = $"{MainForm.DayNames[dayIndex]} · {date:MM.dd}",
            Font = Theme.ChineseTitle,
            ForeColor = Theme.Ink,
            AutoSize = false,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The badge appears only when this page's date is the current calendar day.
        if (date.Date == DateTime.Today)
        {
            var today = new Label
            {
                Text = "今天",
                Font = Theme.ChineseSmall,
                ForeColor = Theme.Accent,
                BackColor = Theme.AccentSoft,
                AutoSize = false,
                Size = new Size(42, 23),
                TextAlign = ContentAlignment.MiddleCenter
            };
            _title.Controls.Add(today);
            // Puts the badge 9 px past the measured title text, but never further right than x =
            // 230. For example, text 180 px wide puts the badge at x = 189.
            _title.Resize += (_, _) => today.Location = new Point(Math.Min(230, TextRenderer.MeasureText(_title.Text, _title.Font).Width + 9), 11);
        }

        _plan = new LinePanel
        {
            BorderTop = true,
            BorderBottom = true,
            BorderLeft = true,
            BorderRight = true,
            BackColor = Theme.Line,
            Padding = new Padding(1)
        };
        var planHeader = new LinePanel { Dock = DockStyle.Top, Height = 50, BorderBottom = true, BackColor = Theme.Paper };
        planHeader.Controls.Add(new Label
        {
            Text = "计划",
            Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold),
            ForeColor = Theme.Ink,
            AutoSize = false,
            Bounds = new Rectangle(20, 0, 100, 49),
            TextAlign = ContentAlignment.MiddleLeft
        });
        if (!readOnly)
        {
            var add = Theme.OutlineButton("＋ 新增一行");
            add.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            add.Size = new Size(116, 38);
            // This location is only a starting value, because the Resize handler below keeps the
            // button 128 px from the header's right edge.
            add.Location = new Point(1000, 6);
            add.Click += (_, _) => AddTask();
            planHeader.Controls.Add(add);
            planHeader.Resize += (_, _) => add.Left = planHeader.ClientSize.Width - 128;
        }
        _rows = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12, 0, 7, 0),
            BackColor = Theme.Paper
        };
        // The rows are widened by hand on every resize, because a top-down FlowLayoutPanel without
        // wrapping does not stretch its children.
        _rows.Resize += (_, _) => ResizeRows();
        _plan.Controls.Add(_rows);
        // The header is added after the fill list because WinForms docks controls in reverse
        // z-order. The last-added Top header claims its strip first, and the Fill list takes what
        // is left.
        _plan.Controls.Add(planHeader);

        _resizer = new HorizontalResizer { Enabled = !readOnly };
        // Each drag step adds its delta to the working height and lays the page out again at once.
        // LayoutSections clamps the result.
        _resizer.Dragged += (_, delta) =>
        {
            _planHeight += delta;
            LayoutSections();
        };
        _resizer.DragFinished += (_, _) => CommitHeight();
        // A reset restores 245 px and persists it immediately, without waiting for a drag to
        // finish.
        _resizer.ResetRequested += (_, _) =>
        {
            _planHeight = 245;
            LayoutSections();
            CommitHeight();
        };

        _lower = new TableLayoutPanel
        {
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Theme.Paper,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // The fixed 18 px middle column is a gutter between two equal halves.
        _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 18));
        _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _lower.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var output = new BorderedNote("输出", _day.Output) { Dock = DockStyle.Fill, Margin = Padding.Empty, ReadOnly = readOnly };
        var review = new BorderedNote("复盘", _day.Review) { Dock = DockStyle.Fill, Margin = Padding.Empty, ReadOnly = readOnly };
        output.ValueChanged += (_, _) =>
        {
            _day.Output = output.TextValue;
            _changed();
        };
        review.ValueChanged += (_, _) =>
        {
            _day.Review = review.TextValue;
            _changed();
        };
        _lower.Controls.Add(output, 0, 0);
        _lower.Controls.Add(review, 2, 0);

        Controls.AddRange(new Control[] { _title, _plan, _resizer, _lower });
        Resize += (_, _) => LayoutSections();
        RebuildRows();
    }

    /// <summary>
    /// Appends a new item, reports the change, then rebuilds the rows with the new item's id so
    /// that its row receives focus.
    /// </summary>
    private void AddTask()
    {
        var item = new TaskItem();
        _day.PlanItems.Add(item);
        _changed();
        RebuildRows(item.Id);
    }

    private void RebuildRows(string? focusId = null)
    {
        _rows.SuspendLayout();
        // Old rows are disposed before the collection is cleared, then new rows are created and
        // numbered from the current item order.
        foreach (var old in _rows.Controls.Cast<Control>().ToList()) old.Dispose();
        _rows.Controls.Clear();
        GoalRow? focused = null;
        for (var i = 0; i < _day.PlanItems.Count; i++)
        {
            var item = _day.PlanItems[i];
            var row = new GoalRow(item.Text, i + 1, item.IsDone, removable: true)
            {
                Margin = Padding.Empty,
                Tag = item,
                ReorderEnabled = !_readOnly,
                ReadOnly = _readOnly
            };
            // Each handler captures its own item and writes the row's text and done state straight
            // into it.
            row.ValueChanged += (_, _) =>
            {
                item.Text = row.TextValue;
                item.IsDone = row.IsDone;
                _changed();
            };
            row.ReorderMoved += (_, screenY) => MoveRow(row, screenY);
            // During a drag, MoveRow reorders the list without reporting anything. The change
            // callback fires once, when the drag ends.
            row.ReorderFinished += (_, _) => _changed();
            row.DeleteRequested += (_, _) => DeleteTask(item);
            _rows.Controls.Add(row);
            if (item.Id == focusId) focused = row;
        }
        _rows.ResumeLayout();
        ResizeRows();
        if (focused != null)
        {
            // If the row already has a handle, focusing is queued with BeginInvoke so that it runs
            // after pending messages; otherwise it is called directly.
            if (focused.IsHandleCreated) focused.BeginInvoke(focused.FocusEditor);
            else focused.FocusEditor();
        }
    }

    private void MoveRow(GoalRow row, int screenY)
    {
        // Row indices match item indices because RebuildRows creates the rows in list order. Both
        // lists are then moved to the same new index, so they stay aligned, and Renumber refreshes
        // the shown numbers.
        var oldIndex = _rows.Controls.GetChildIndex(row);
        var newIndex = TaskRowOrdering.FindInsertionIndex(_rows, row, screenY);
        if (newIndex == oldIndex) return;

        var item = (TaskItem)row.Tag!;
        _day.PlanItems.Remove(item);
        _day.PlanItems.Insert(newIndex, item);
        _rows.Controls.SetChildIndex(row, newIndex);
        TaskRowOrdering.Renumber(_rows);
        _rows.PerformLayout();
    }

    private void DeleteTask(TaskItem item)
    {
        if (_readOnly) return;
        // Remove returns false when the item is already gone, and in that case nothing is reported
        // or rebuilt.
        if (!_day.PlanItems.Remove(item)) return;
        _changed();
        RebuildRows();
    }

    private void CommitHeight()
    {
        _day.PlanPanelHeight = _planHeight;
        _changed();
    }

    private void ResizeRows()
    {
        // Example: a client width of 800, minus the 19 px of horizontal padding and a 17 px
        // visible scrollbar, gives rows 764 px wide. The width never drops below 100.
        var width = Math.Max(100, _rows.ClientSize.Width - _rows.Padding.Horizontal - (_rows.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
        foreach (Control control in _rows.Controls) control.Width = width;
    }

    private void LayoutSections()
    {
        // Space left after the vertical padding (50) and the 44 px title.
        var available = ClientSize.Height - Padding.Vertical - 44;
        // Below 360 px nothing is moved, so the bounds from the last larger size remain.
        if (available < 360) return;
        // The upper bound leaves room for the 18 px resizer and the 190 px minimum notes area.
        // Example: a client height of 700 gives available = 606 and a maximum of 398, so a dragged
        // height of 500 becomes 398.
        _planHeight = Math.Clamp(_planHeight, 150, Math.Max(150, available - 208));
        var width = Math.Max(200, ClientSize.Width - Padding.Horizontal);
        var x = Padding.Left;
        var y = Padding.Top;
        _title.Bounds = new Rectangle(x, y, width, 44);
        y += 44;
        _plan.Bounds = new Rectangle(x, y, width, _planHeight);
        y += _planHeight;
        _resizer.Bounds = new Rectangle(x, y, width, 18);
        y += 18;
        // The notes take the remaining height, but never less than 190 px, even if that runs past
        // the bottom padding.
        _lower.Bounds = new Rectangle(x, y, width, Math.Max(190, ClientSize.Height - Padding.Bottom - y));
        ResizeRows();
    }
}

internal sealed class WeekReviewPage : Panel
{
    public WeekReviewPage(WeekRecord week, bool readOnly, Action changed)
    {
        // No button text is passed, so the button returned through the second out value is
        // discarded.
        var content = PageLayout.Create("周复盘", out var body, out _, null);
        content.Dock = DockStyle.Fill;
        Controls.Add(content);
        var note = new BorderedNote("这一周", week.WeekReview)
        {
            Dock = DockStyle.Fill,
            ReadOnly = readOnly
        };
        note.ValueChanged += (_, _) =>
        {
            week.WeekReview = note.TextValue;
            changed();
        };
        body.Controls.Add(note);
    }
}

internal sealed class LongTermPage : Panel
{
    private readonly List<DomainRecord> _domains;
    private readonly Action _changed;
    private readonly Panel _stack;
    /// <summary>
    /// Holds the cards in domain order, parallel to the children of _stack. LayoutCards sizes and
    /// numbers the cards from this list.
    /// </summary>
    private readonly List<MindMapCard> _cards = [];

    public LongTermPage(List<DomainRecord> domains, Action changed)
    {
        _domains = domains;
        _changed = changed;
        var content = PageLayout.Create("长期目标", out var body, out var add, "＋ 新增领域");
        content.Dock = DockStyle.Fill;
        Controls.Add(content);
        _stack = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Paper
        };
        body.Controls.Add(_stack);
        _stack.Resize += (_, _) => LayoutCards();
        add.Click += (_, _) => AddDomain();
        RebuildCards();
    }

    private void AddDomain()
    {
        using var prompt = new TextPromptForm("新增领域", "");
        // If the dialog is cancelled or the name is blank, the domain list is left unchanged.
        if (prompt.ShowDialog(FindForm()) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Value)) return;
        _domains.Add(new DomainRecord { Name = prompt.Value });
        _changed();
        RebuildCards();
    }

    private void RebuildCards()
    {
        _stack.SuspendLayout();
        foreach (var old in _stack.Controls.Cast<Control>().ToList()) old.Dispose();
        _stack.Controls.Clear();
        _cards.Clear();
        for (var i = 0; i < _domains.Count; i++)
        {
            var domain = _domains[i];
            var card = new MindMapCard(i + 1, domain);
            card.ValueChanged += (_, _) => _changed();
            // A rename updates the existing card in place instead of rebuilding every card.
            card.RenameRequested += (_, _) => RenameDomain(domain, card);
            card.DeleteRequested += (_, _) => DeleteDomain(domain);
            _cards.Add(card);
            _stack.Controls.Add(card);
        }
        _stack.ResumeLayout();
        LayoutCards();
    }

    private void RenameDomain(DomainRecord domain, MindMapCard card)
    {
        using var prompt = new TextPromptForm("重命名领域", domain.Name);
        if (prompt.ShowDialog(FindForm()) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Value)) return;
        domain.Name = prompt.Value;
        card.RefreshDomainName();
        _changed();
    }

    private void DeleteDomain(DomainRecord domain)
    {
        // The domain is removed and the cards rebuilt only after the user confirms with OK.
        if (MessageBox.Show(FindForm(), $"删除“{domain.Name}”？", "WEEKTRACE", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        _domains.Remove(domain);
        _changed();
        RebuildCards();
    }

    private void LayoutCards()
    {
        if (_cards.Count == 0) return;
        const int gap = 14;
        // Example: a client height of 600 with three cards and a gap of 14 gives (600 − 28) / 3 =
        // 190, which is raised to the 220 minimum. The total is then 3 × 220 + 28 = 688, which
        // exceeds 600, so scrolling turns on and the scrollbar width is taken off the card width.
        var height = Math.Max(220, (_stack.ClientSize.Height - gap * (_cards.Count - 1)) / _cards.Count);
        var total = height * _cards.Count + gap * (_cards.Count - 1);
        _stack.AutoScrollMinSize = new Size(0, total);
        var width = Math.Max(520, _stack.ClientSize.Width - (total > _stack.ClientSize.Height ? SystemInformation.VerticalScrollBarWidth : 0));
        // Cards are placed in client coordinates, so the layout starts at the current scroll
        // offset (zero or negative) to keep the cards in place while the panel is scrolled.
        var y = _stack.AutoScrollPosition.Y;
        for (var i = 0; i < _cards.Count; i++)
        {
            // Numbers are reassigned on each layout, so they follow the current list order after a
            // deletion.
            _cards[i].SetIndex(i + 1);
            _cards[i].Bounds = new Rectangle(0, y, width, height);
            y += height + gap;
        }
    }
}
