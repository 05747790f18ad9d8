namespace WeekTraceV2;

/// <summary>
/// One checklist row: a drag handle, the row's number, a done box and a one-line editor, with a ×
/// button when the row is removable. Right-click 删除 asks for the row to be deleted.
/// </summary>
internal sealed class GoalRow : LinePanel
{
    public event EventHandler? ValueChanged;
    public event EventHandler<int>? ReorderMoved;
    public event EventHandler? ReorderFinished;
    public event EventHandler? DeleteRequested;
    private readonly Label _handle;
    private readonly Label _number;
    private readonly CheckBox _done;
    private readonly TextBox _editor;
    private readonly Button? _remove;
    private int _index;
    private bool _readOnly;
    private bool _dragging;

    public GoalRow(string text, int index, bool isDone, bool removable)
    {
        Height = 46;
        BorderBottom = true;
        BackColor = Theme.Paper;
        _handle = new Label { Text = "⋮⋮", Font = Theme.MonoSmall, ForeColor = Theme.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.SizeNS, Visible = false };
        _number = new Label { Font = Theme.MonoSmall, ForeColor = Theme.Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _done = new CheckBox { Checked = isDone, Text = "", BackColor = Theme.Paper, Cursor = Cursors.Hand };
        _editor = new TextBox { Text = text, BorderStyle = BorderStyle.None, BackColor = Theme.Paper, ForeColor = Theme.Ink, Font = Theme.Chinese };
        Index = index;
        // Handlers are attached after the initial values, so building a row raises no change.
        _editor.TextChanged += (_, _) => ValueChanged?.Invoke(this, EventArgs.Empty);
        _done.CheckedChanged += (_, _) => ValueChanged?.Invoke(this, EventArgs.Empty);
        // The handle keeps the mouse capture while it is dragged, so the pointer's screen Y is
        // reported even after the row has moved away from under it.
        _handle.MouseDown += (_, e) => _dragging = e.Button == MouseButtons.Left && ReorderEnabled && !_readOnly;
        _handle.MouseMove += (_, _) => { if (_dragging) ReorderMoved?.Invoke(this, MousePosition.Y); };
        _handle.MouseUp += (_, _) =>
        {
            if (!_dragging) return;
            _dragging = false;
            ReorderFinished?.Invoke(this, EventArgs.Empty);
        };
        var menu = new ContextMenuStrip { Font = Theme.ChineseSmall, ShowImageMargin = false };
        menu.Items.Add("删除").Click += (_, _) => DeleteRequested?.Invoke(this, EventArgs.Empty);
        menu.Opening += (_, e) => e.Cancel = _readOnly;
        ContextMenuStrip = _handle.ContextMenuStrip = _number.ContextMenuStrip = _editor.ContextMenuStrip = menu;
        // Mono gives a text box its own edit menu, which would hide 删除 on the editor.
        _editor.ContextMenu = null;
        Controls.AddRange([_handle, _number, _done, _editor]);
        if (removable)
        {
            _remove = Theme.FlatButton("×");
            _remove.ForeColor = Theme.Muted;
            _remove.Click += (_, _) => DeleteRequested?.Invoke(this, EventArgs.Empty);
            Controls.Add(_remove);
        }
        LayoutParts();
    }

    public string TextValue => _editor.Text;
    public bool IsDone => _done.Checked;

    public int Index
    {
        get => _index;
        set { _index = value; _number.Text = value.ToString("00"); }
    }

    public bool ReorderEnabled
    {
        get => _handle.Visible;
        set => _handle.Visible = value;
    }

    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            _readOnly = value;
            _editor.ReadOnly = value;
            _done.Enabled = !value;
            if (_remove != null) _remove.Visible = !value;
        }
    }

    public void FocusEditor()
    {
        _editor.Focus();
        _editor.SelectionStart = _editor.TextLength;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutParts();
    }

    private void LayoutParts()
    {
        // The constructor sets the height before the parts exist.
        if (_editor is null) return;
        var right = _remove is null ? 8 : 44;
        _handle.Bounds = new Rectangle(0, 0, 24, Height - 1);
        _number.Bounds = new Rectangle(26, 0, 32, Height - 1);
        _done.Bounds = new Rectangle(60, (Height - 20) / 2, 20, 20);
        _editor.Bounds = new Rectangle(90, (Height - 24) / 2 + 2, Math.Max(40, Width - 90 - right), 24);
        if (_remove != null) _remove.Bounds = new Rectangle(Width - 40, (Height - 32) / 2, 32, 32);
    }
}
