namespace WeekTraceV2;

/// <summary>
/// A flat button that paints three horizontal bars in ForeColor on BackColor.
/// </summary>
internal sealed class MenuBarsButton : Button
{
    public MenuBarsButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var brush = new SolidBrush(ForeColor);
        // Three 2-px bars, 5 px apart, centred in the button.
        var width = Width / 2;
        var x = (Width - width) / 2;
        var y = Height / 2 - 6;
        for (var i = 0; i < 3; i++) e.Graphics.FillRectangle(brush, x, y + i * 5, width, 2);
    }
}
