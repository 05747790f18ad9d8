/*
 * Tests TaskRowOrdering on three adjacent GoalRows in a top-down FlowLayoutPanel.
 * FindInsertionIndex turns a screen Y into a drop position by comparing it with the midpoints of
 * the rows other than the one being dragged. Renumber gives rows 1-based numbers in their current
 * control order.
 */
namespace WeekTraceV2.Tests;

public class TaskRowOrderingTests
{
    [Fact]
    public void TheInsertionIndexFollowsRowMidpointsAndRenumberingFollowsTheOrder()
    {
        using var host = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        host.Controls.Add(panel);
        // Rows numbered 1 to 3 with no margin, so each row starts where the one above ends.
        var rows = Enumerable.Range(1, 3).Select(index => new GoalRow("", index, false, false) { Margin = Padding.Empty }).ToArray();
        panel.Controls.AddRange(rows);
        host.Show();
        int Midpoint(GoalRow row) => row.PointToScreen(Point.Empty).Y + row.Height / 2;

        // Dragging the last row: above the first row's midpoint gives 0, and the midpoint itself
        // already counts as below, giving 1.
        Assert.Equal(0, TaskRowOrdering.FindInsertionIndex(panel, rows[2], Midpoint(rows[0]) - 1));
        Assert.Equal(1, TaskRowOrdering.FindInsertionIndex(panel, rows[2], Midpoint(rows[0])));
        // Dragging the first row: the other rows are counted without it, so passing only the
        // second row's midpoint gives 1. Any point far below gives 2, the last position.
        Assert.Equal(1, TaskRowOrdering.FindInsertionIndex(panel, rows[0], Midpoint(rows[2]) - 1));
        Assert.Equal(2, TaskRowOrdering.FindInsertionIndex(panel, rows[0], Midpoint(rows[2]) + 500));

        // Moving the third row to the front and renumbering in control order gives it 1, the first
        // row 2, and the second row 3.
        panel.Controls.SetChildIndex(rows[2], 0);
        TaskRowOrdering.Renumber(panel);
        Assert.Equal([2, 3, 1], rows.Select(row => row.Index));

        panel.Controls.Clear();
        panel.Controls.Add(rows[0]);
        // A lone row always gets index 0.
        Assert.Equal(0, TaskRowOrdering.FindInsertionIndex(panel, rows[0], 0));
    }
}
