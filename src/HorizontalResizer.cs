namespace WeekTraceV2;

/// <summary>
/// The bar between a day's plan and its notes. Dragging reports the vertical movement since the
/// last report, releasing ends the drag and a double-click asks for the default height.
/// </summary>
internal sealed class HorizontalResizer : Control
{
    public event EventHandler<int>? Dragged;
    public event EventHandler? DragFinished;
    public event EventHandler? ResetRequested;
    private int? _lastY;

    public HorizontalResizer()
    {
        Height = 18;
        Cursor = Cursors.SizeNS;
        BackColor = Theme.Paper;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Screen coordinates, because the bar itself moves while it is dragged.
        if (Enabled && e.Button == MouseButtons.Left) _lastY = MousePosition.Y;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var y = MousePosition.Y;
        if (_lastY is not int last || y == last) return;
        _lastY = y;
        Dragged?.Invoke(this, y - last);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_lastY is null) return;
        _lastY = null;
        DragFinished?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        if (Enabled) ResetRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Line, 2);
        e.Graphics.DrawLine(pen, Width / 2 - 20, Height / 2, Width / 2 + 20, Height / 2);
    }
}
