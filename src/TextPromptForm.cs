namespace WeekTraceV2;

/// <summary>
/// A small dialog that asks for one line of text; Value is the text, trimmed.
/// </summary>
internal sealed class TextPromptForm : Form
{
    private readonly TextBox _box;

    public TextPromptForm(string title, string value)
    {
        _box = new TextBox { Text = value, Font = Theme.Chinese };
        BuildDialog(this, title, _box);
    }

    public string Value => _box.Text.Trim();

    /// <summary>
    /// Lays out a fixed dialog: the input on top, then 确定 and 取消, which Enter and Esc also press.
    /// </summary>
    internal static void BuildDialog(Form form, string title, Control input)
    {
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ClientSize = new Size(360, 132);
        form.BackColor = Theme.Paper;
        form.ForeColor = Theme.Ink;
        form.Font = Theme.Chinese;
        input.Bounds = new Rectangle(24, 24, 312, 30);
        var ok = Theme.OutlineButton("确定");
        ok.Bounds = new Rectangle(164, 78, 80, 34);
        ok.DialogResult = DialogResult.OK;
        var cancel = Theme.OutlineButton("取消");
        cancel.Bounds = new Rectangle(256, 78, 80, 34);
        cancel.DialogResult = DialogResult.Cancel;
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Controls.AddRange([input, ok, cancel]);
    }
}
