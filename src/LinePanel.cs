namespace WeekTraceV2;

/// <summary>
/// A panel that draws 1-px lines in Theme.Line on the edges that are switched on. The constructor
/// leaves the size alone: subclasses read their own fields in OnResize, which are set only after it.
/// </summary>
internal class LinePanel : Panel
{
    private bool _left, _right, _top, _bottom;

    public LinePanel()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public bool BorderLeft { get => _left; set { _left = value; Invalidate(); } }
    public bool BorderRight { get => _right; set { _right = value; Invalidate(); } }
    public bool BorderTop { get => _top; set { _top = value; Invalidate(); } }
    public bool BorderBottom { get => _bottom; set { _bottom = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Line, 1);
        var right = Width - 1;
        var bottom = Height - 1;
        if (_left) e.Graphics.DrawLine(pen, 0, 0, 0, bottom);
        if (_right) e.Graphics.DrawLine(pen, right, 0, right, bottom);
        if (_top) e.Graphics.DrawLine(pen, 0, 0, right, 0);
        if (_bottom) e.Graphics.DrawLine(pen, 0, bottom, right, bottom);
    }
}
