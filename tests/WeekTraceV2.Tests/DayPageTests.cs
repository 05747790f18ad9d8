/*
 * Tests the day page: its plan rows and its output and review notes are saved for that day only.
 * The plan panel's height is changed by dragging the HorizontalResizer and reset by
 * double-clicking it, and it stays between 150 and the available height less 208. Saves are
 * awaited through the SAVING/SAVED label.
 */
namespace WeekTraceV2.Tests;

public class DayPageTests : UiTest
{
    /// <summary>
    /// Finds the BorderedNote that holds a control titled with the given text, and returns its
    /// single TextBox. This tells the output note from the review note.
    /// </summary>
    private static TextBox NoteEditor(Form form, string title) =>
        All(Find<BorderedNote>(form, note => All(note).Any(control => control.Text == title))).OfType<TextBox>().Single();

    [Fact]
    public void PlanRowsNotesAndThePlanHeightAreSaved()
    {
        var form = Open("tue");
        Click(form, "＋ 新增一行");
        Click(form, "＋ 新增一行");
        var rows = All(form).OfType<GoalRow>().ToList();
        rows[0].Controls.OfType<TextBox>().Single().Text = "上午";
        rows[1].Controls.OfType<TextBox>().Single().Text = "下午";
        // Deleting the first row with × must leave only the second row's text in the saved plan.
        Find<Button>(rows[0], button => button.Text == "×").PerformClick();
        NoteEditor(form, "输出").Text = "写了两页";
        NoteEditor(form, "复盘").Text = "还行";
        WaitSaved(form);
        var day = Saved().Weeks.Single().GetDay("tue");
        Assert.Equal(["下午"], day.PlanItems.Select(item => item.Text));
        Assert.Equal(("写了两页", "还行"), (day.Output, day.Review));

        var resizer = Find<HorizontalResizer>(form);
        var top = resizer.Top;
        // The 9 px offset is meant to land on the point where Drag presses, so the pointer moves
        // 40 px, and the resizer follows by the same 40 px.
        Drag(resizer, resizer.PointToScreen(Point.Empty).Y + 9 + 40);
        Assert.Equal(top + 40, resizer.Top);
        WaitSaved(form);
        // The height is kept per day: Tuesday goes from 245 to 285, and Monday keeps 245.
        Assert.Equal(285, Saved().Weeks.Single().GetDay("tue").PlanPanelHeight);
        Assert.Equal(245, Saved().Weeks.Single().GetDay("mon").PlanPanelHeight);

        // A double-click puts the resizer back and saves the height of 245 again.
        Call(resizer, "OnDoubleClick", EventArgs.Empty);
        Assert.Equal(top, resizer.Top);
        WaitSaved(form);
        Assert.Equal(245, Saved().Weeks.Single().GetDay("tue").PlanPanelHeight);
    }

    [Fact]
    public void PlanHeightStaysBetween150AndTheAvailableHeightLess208()
    {
        var week = new WeekRecord { StartDate = MainForm.StartOfWeek(DateTime.Today) };
        using var host = new Form { ClientSize = new Size(600, 460), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
        // Day index 0 is Monday, so the clamped height is read from the "mon" record.
        var page = new DailyPage(week, 0, false, () => { }) { Dock = DockStyle.Fill };
        host.Controls.Add(page);
        host.Show();
        var resizer = Find<HorizontalResizer>(page);
        // 460 less the padding (50) and the title (44) leaves 366; the plan may grow to 158.
        Drag(resizer, resizer.PointToScreen(Point.Empty).Y + 100);
        Assert.Equal(158, week.GetDay("mon").PlanPanelHeight);
        Drag(resizer, resizer.PointToScreen(Point.Empty).Y - 100);
        // Dragging far up stops at the lower bound of 150.
        Assert.Equal(150, week.GetDay("mon").PlanPanelHeight);

        // A disabled resizer ignores both the double-click reset and dragging, so the height stays
        // at 150.
        resizer.Enabled = false;
        Call(resizer, "OnDoubleClick", EventArgs.Empty);
        Drag(resizer, resizer.PointToScreen(Point.Empty).Y + 100);
        Assert.Equal(150, week.GetDay("mon").PlanPanelHeight);
    }
}
