namespace WeekTraceV2;

/// <summary>
/// A bordered box with its title in a header strip and a multi-line, word-wrapping editor below.
/// </summary>
internal sealed class BorderedNote : LinePanel
{
    public event EventHandler? ValueChanged;
    private readonly TextBox _editor;

    public BorderedNote(string title, string text)
    {
        BorderLeft = BorderRight = BorderTop = BorderBottom = true;
        BackColor = Theme.Paper;
        Padding = new Padding(1);
        var header = new LinePanel { Dock = DockStyle.Top, Height = 50, BorderBottom = true, BackColor = Theme.Paper };
        header.Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold),
            ForeColor = Theme.Ink,
            AutoSize = false,
            Bounds = new Rectangle(20, 0, 200, 49),
            TextAlign = ContentAlignment.MiddleLeft
        });
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 12, 12), BackColor = Theme.Paper };
        _editor = new TextBox { Text = text, Multiline = true, WordWrap = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, BackColor = Theme.Paper, ForeColor = Theme.Ink, Font = Theme.Chinese };
        // Attached after the text is set, so only the user's edits are reported.
        _editor.TextChanged += (_, _) => ValueChanged?.Invoke(this, EventArgs.Empty);
        body.Controls.Add(_editor);
        // The body is added before the header so that docking gives the header the top strip.
        Controls.Add(body);
        Controls.Add(header);
    }

    public bool ReadOnly
    {
        get => _editor.ReadOnly;
        set => _editor.ReadOnly = value;
    }

    public string TextValue => _editor.Text;
}
