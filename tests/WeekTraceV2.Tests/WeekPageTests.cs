/*
 * Tests the main window and the weekly goals page. They cover the sidebar and header texts, each
 * tab's page, collapsing the sidebar, and the full life of goal rows: add, type, tick, drag to
 * reorder, delete. They also check that an archived week stays read-only until its edit button is
 * pressed, and that the week review is saved. Changes are confirmed by reading the data file after
 * the save timer has run.
 */
namespace WeekTraceV2.Tests;

public class WeekPageTests : UiTest
{
    private static TextBox Editor(GoalRow row) => row.Controls.OfType<TextBox>().Single();
    private static List<GoalRow> Rows(Form form) => All(form).OfType<GoalRow>().ToList();

    [Fact]
    public void MainWindowShowsSidebarHeaderAndEachTabOpensItsPage()
    {
        var form = Open();
        var week = Saved().Weeks.Single();
        var texts = All(form).Select(control => control.Text).ToList();
        // The header shows the week's dates as yyyy.MM.dd joined by an em dash.
        foreach (var text in new[] { "WEEKTRACE", "长期目标", $"WEEK {week.WeekNumber}", "ARCHIVE / 历史", "周迹起点", "SAVED", "导出", $"{week.StartDate:yyyy.MM.dd}—{week.EndDate:yyyy.MM.dd}" })
            Assert.Contains(text, texts);
        // Ten tabs: weekly goals, the seven day names, then the week review. Each page's heading
        // starts with its tab's text.
        string[] tabs = ["周目标", .. MainForm.DayNames, "周复盘"];
        foreach (var tab in tabs)
        {
            Click(form, tab);
            var page = Page(form)!;
            Assert.Equal(tab == "周目标" ? typeof(WeeklyTaskPage) : tab == "周复盘" ? typeof(WeekReviewPage) : typeof(DailyPage), page.GetType());
            Assert.Contains(All(page).OfType<Label>(), label => label.Text.StartsWith(tab));
        }
    }

    [Fact]
    public void SidebarCollapsesAndTheChoiceIsKept()
    {
        var form = Open();
        LinePanel Sidebar() => Find<LinePanel>(form, panel => panel.Dock == DockStyle.Left);
        // Only the visible MenuBarsButton is pressed.
        Find<MenuBarsButton>(form, button => button.Visible).PerformClick();
        Assert.False(Sidebar().Visible);
        Find<MenuBarsButton>(form, button => button.Visible).PerformClick();
        Assert.True(Sidebar().Visible);
        // Ctrl+B collapses the sidebar too, and the choice is saved with the settings.
        Key(form, Keys.Control | Keys.B);
        Assert.False(Sidebar().Visible);
        WaitSaved(form);
        form.Close();

        form = Open();
        // A new window starts with the sidebar collapsed, as saved.
        Assert.False(Sidebar().Visible);
        Assert.True(Saved().Settings.SidebarCollapsed);
    }

    [Fact]
    public void GoalsAreAddedTypedTickedReorderedAndDeleted()
    {
        var form = Open();
        foreach (var text in new[] { "一", "二", "三" })
        {
            Click(form, "＋ 新增一行");
            // Waits for the new row to take focus before typing into it.
            WaitFor(() => Rows(form).Last().ContainsFocus);
            Editor(Rows(form).Last()).Text = text;
        }
        Rows(form)[1].Controls.OfType<CheckBox>().Single().Checked = true;
        WaitSaved(form);
        // Text and IsDone are joined, so one list checks both order and ticks.
        Assert.Equal(["一False", "二True", "三False"], Saved().Weeks.Single().GoalItems.Select(item => item.Text + item.IsDone));

        var third = Rows(form)[2];
        // The third row's first control is dragged to 5 px inside the first row. It lands on top
        // and is renumbered 1.
        Drag(third.Controls[0], Rows(form)[0].PointToScreen(Point.Empty).Y + 5);
        Assert.Equal(["三", "一", "二"], Rows(form).Select(row => Editor(row).Text));
        Assert.Equal(1, third.Index);
        WaitSaved(form);
        Assert.Equal(["三", "一", "二"], Saved().Weeks.Single().GoalItems.Select(item => item.Text));

        // Item 0 of a row's context menu deletes the row.
        Rows(form)[1].ContextMenuStrip!.Items[0].PerformClick();
        WaitSaved(form);
        Assert.Equal(["三", "二"], Saved().Weeks.Single().GoalItems.Select(item => item.Text));
    }

    [Fact]
    public void AnArchivedWeekIsReadOnlyUntilEdit()
    {
        var store = new DataStore(DataFolder);
        var data = store.Load(MainForm.DayKeys);
        var start = MainForm.StartOfWeek(DateTime.Today).AddDays(-7);
        // A week starting seven days before this week's Monday becomes an archived week.
        var old = new WeekRecord { Id = start.ToString("yyyy-MM-dd"), StartDate = start, EndDate = start.AddDays(6), GoalItems = [new TaskItem { Text = "旧目标" }] };
        data.Weeks.Add(old);
        store.Save(data);

        var form = Open();
        var archive = Find<FlowLayoutPanel>(form, panel => panel.Controls.OfType<Button>().Any());
        Assert.Single(archive.Controls);
        // The only archive button is labelled one number below the current week.
        Assert.Equal($"WEEK {Saved().Weeks.Single(week => week.Id != old.Id).WeekNumber - 1}", archive.Controls[0].Text);
        var weekButton = (Button)archive.Controls[0];
        weekButton.PerformClick();
        // The list is built anew on every render, and the old buttons are disposed.
        Assert.True(weekButton.IsDisposed);
        var row = Find<GoalRow>(form);
        // In an archived week the row and its editor are read-only, and there is no add button.
        Assert.True(row.ReadOnly && Editor(row).ReadOnly);
        Assert.DoesNotContain(All(form).OfType<Button>(), button => button.Text == "＋ 新增一行");
        // Deleting from the menu does nothing while read-only.
        row.ContextMenuStrip!.Items[0].PerformClick();
        Assert.Single(All(form).OfType<GoalRow>());

        // The edit button makes the week editable, and its label turns to 完成.
        Click(form, "编辑");
        Assert.Equal("完成", Find<Button>(form, button => button.Text == "完成").Text);
        Editor(Find<GoalRow>(form)).Text = "改过";
        WaitSaved(form);
        // The edit is saved into the archived week's record, not the current one.
        Assert.Equal("改过", Saved().Weeks.Single(week => week.Id == old.Id).GoalItems.Single().Text);
    }

    [Fact]
    public void WeekReviewIsSaved()
    {
        var form = Open("review");
        // The review note's only TextBox is found inside the first BorderedNote on the review
        // page.
        Find<BorderedNote>(form).Controls.Cast<Control>().SelectMany(All).OfType<TextBox>().Single().Text = "这周不错";
        WaitSaved(form);
        Assert.Equal("这周不错", Saved().Weeks.Single().WeekReview);
    }
}
