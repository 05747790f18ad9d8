/*
 * Runs the built program as a child process under mono for its command-line modes: self-test,
 * export-menu test and screenshots. Each run gets XDG_DATA_HOME pointed at the test folder.
 * In-process tests also check which page and highlighted tab each start screen opens, and that
 * closing the window saves.
 */
using System.Diagnostics;

namespace WeekTraceV2.Tests;

public class ProgramTests : UiTest
{
    /// <summary>
    /// Starts the assembly under mono with the test data home, then requires an exit within 60
    /// seconds and no standard output before returning the exit code. Output is read to the end
    /// before waiting, so a full pipe cannot block the child.
    /// </summary>
    private int Run(string arguments)
    {
        var start = new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\" {arguments}") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Home;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "the program did not exit");
        Assert.Equal("", output);
        return process.ExitCode;
    }

    [Fact]
    public void StartOpensTheCurrentWeekGoalsAndClosingSaves()
    {
        var form = Open();
        Assert.IsType<WeeklyTaskPage>(Page(form));
        // The active tab is shown by the accent background.
        Assert.Equal(Theme.Accent, Find<Button>(form, button => button.Text == "周目标").BackColor);
        // Opening alone saves a record for the current week, starting on its Monday.
        var week = Saved().Weeks.Single();
        Assert.Equal(MainForm.StartOfWeek(DateTime.Today), week.StartDate);
        Assert.Equal($"WEEK {week.WeekNumber}", Find<Label>(form, label => label.Text.StartsWith("WEEK")).Text);

        Click(form, "＋ 新增一行");
        Find<GoalRow>(form).Controls.OfType<TextBox>().Single().Text = "关窗前";
        // Closing saves at once, without waiting for the save timer.
        form.Close();
        Assert.Equal("关窗前", Saved().Weeks.Single().GoalItems.Single().Text);
    }

    [Fact]
    public void SelfTestExitsZero() => Assert.Equal(0, Run("--self-test"));

    [Fact]
    public void ExportMenuTestExitsZero() => Assert.Equal(0, Run("--export-menu-test"));

    [Fact]
    public void ScreenshotWritesThePngOfTheWindowOrOfTheWeekOneDialog()
    {
        var window = Path.Combine(Home, "review.png");
        Assert.Equal(0, Run($"--screenshot \"{window}\" --screen review"));
        // The window screenshot is at least 1440×900.
        using (var image = Image.FromFile(window)) Assert.True(image.Width >= 1440 && image.Height >= 900);

        var dialog = Path.Combine(Home, "weekone.png");
        Assert.Equal(0, Run($"--screenshot \"{dialog}\" --screen weekone"));
        // The WEEK 1 dialog is shot on its own, so its width lies between 360 and 600.
        using (var image = Image.FromFile(dialog)) Assert.True(image.Width is >= 360 and < 600);
    }

    [Theory]
    [InlineData("longterm", typeof(LongTermPage), "长期目标")]
    [InlineData("review", typeof(WeekReviewPage), "周复盘")]
    [InlineData("fri", typeof(DailyPage), "星期五")]
    public void ScreenSwitchOpensThatScreen(string screen, Type page, string heading)
    {
        var form = Open(screen);
        Assert.IsType(page, Page(form));
        Assert.Contains(All(Page(form)!).OfType<Label>(), label => label.Text.StartsWith(heading));
    }

    [Fact]
    public void DayScreenOpensTodayWithItsBadge()
    {
        var form = Open("day");
        // DayOfWeek counts Sunday as 0. Adding 6 mod 7 makes Monday 0 and Sunday 6, e.g. Wednesday
        // (3) gives 9 % 7 = 2.
        var name = MainForm.DayNames[((int)DateTime.Today.DayOfWeek + 6) % 7];
        Assert.Equal(Theme.Accent, Find<Button>(form, button => button.Text == name).BackColor);
        Assert.Contains(All(Page(form)!).OfType<Label>(), label => label.Text == "今天");
    }
}
